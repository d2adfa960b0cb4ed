/*
 * Tests the Utray tray program: start-up chip checks, the choice of menu, mounting and unmounting
 * of USB and Bluetooth keys, manual login, the BIOS password copy and the menu commands. The tests
 * drive the form through its notify icon's context menu (items matched by text), through WndProc
 * for device-change messages, and through reflection helpers for private fields and methods.
 * Results are read back from log files, registry values, dialog text and the public PSD_Flag and
 * TPM_USER_PWD fields. Work the form does after a call is awaited with Pump, with longer timeouts
 * for Bluetooth. Dispose closes the form after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Security.Tests.Program_Folder;

namespace Security.Tests
{
    public class UtrayTests : IDisposable
    {
        Utray.Form1 form;
        /// <summary>
        /// Log text showing tPSDLL.exe was started with the password, which these tests take as
        /// proof that a key was mounted.
        /// </summary>
        const string Mounted = "tPSDLL.exe /" + Password;

        void Start()
        {
            form = new Utray.Form1();
        }

        string Menu()
        {
            // Joins every item text so that a whole menu can be compared as one string.
            return string.Join("|", form.My_notifyIcon.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
        }

        void Click(string text)
        {
            form.My_notifyIcon.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == text).PerformClick();
        }

        /// <summary>
        /// Sends WM_DEVICECHANGE (0x219) with the event code in wParam. 0x8000 is DBT_DEVICEARRIVAL
        /// and 0x8004 is DBT_DEVICEREMOVECOMPLETE.
        /// </summary>
        void Device_Change(int change)
        {
            Message m = Message.Create(form.Handle, 0x219, (IntPtr)change, IntPtr.Zero);
            // WndProc is protected and is found on Form, but Invoke dispatches virtually, so
            // Utray.Form1's override handles the message.
            typeof(Form).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(form, new object[] { m });
        }

        /// <summary>Starts with a registered USB key in drive E: and lets a device change mount it.</summary>
        void Start_With_USB_Key(params object[] registry)
        {
            // The drive serial is always registered with value 1 first, and any extra name/value
            // pairs are appended after it.
            Register(new object[] { Serial, 1 }.Concat(registry).ToArray());
            USB_Key_Files();
            Start();
            Device_Change(0x8000);
            // 3 is the flag a mounted USB key reaches after an arrival message (see the mount
            // test).
            Assert.True(Pump(() => form.PSD_Flag == 3));
        }

        public void Dispose()
        {
            Close_Utray(form);
        }

        [Theory]
        [InlineData("chip=0\nstate1=2\nstate2=2\n", "Can't find TPM Chipset!")]
        [InlineData("chip=1\nstate1=1\n", "Please check TPM Chipset states!")]
        public void Start_Without_Usable_Chip_Says_So_And_Ends(string tpm, string messages)
        {
            // chip=0 should give "Can't find TPM Chipset!", and state1=1 with a chip should give
            // the states message.
            Reset(tpm: tpm);
            using (Dialogs dialogs = new Dialogs())
            {
                Run_Main(typeof(Utray.Form1));
                Assert.Equal(messages, dialogs.Text);
                // Neither failure may leave a Utray form open.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is Utray.Form1);
            }
        }

        [Theory]
        [InlineData("state2=1\nstate8=6", 1, "About...|Initialization Wizard...|Live Update...|Exit", "")]
        [InlineData("state2=2\nstate8=6", 0, "About...|Manual Login...|Configure Smart TPM Devices...", "Smart TPM disabled!")]
        [InlineData("state2=2\nstate8=6", 1, "About...|Manual Login...|Configure Smart TPM Devices...", "Configure Smart TPM devices...")]
        [InlineData("state2=2\nstate8=1", 1, "About...|Initialization Wizard...|Live Update...|Exit", "")]
        public void Start_Chooses_Menu_By_Owner_Setting_And_PSD(string states, int enabled, string menu, string tip)
        {
            // state2=1 gives the wizard menu. state2=2 with state8=6 gives the key menu. state2=2
            // with state8=1 falls back to the wizard menu.
            Reset(tpm: "chip=1\nstate1=2\n" + states + "\n");
            // TPMEnable 0 should give the "disabled" tip and the DICO icon; 1 should give UICO.
            Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm").SetValue("TPMEnable", enabled);
            Start();
            Assert.StartsWith(menu, Menu());
            Assert.Contains(tip, form.My_notifyIcon.BalloonTipText ?? "");
            Assert.Same(enabled == 1 ? form.UICO : form.DICO, form.My_notifyIcon.Icon);
            // The test itself created this key before Start, so null here means start-up deleted
            // it when state2 is 1.
            if (states.StartsWith("state2=1"))
                Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\Norrano\\Utpm"));
        }

        [Fact]
        public void USB_Key_Mounts_At_Start_And_On_Change_And_Unmounts_When_Removed()
        {
            Reset();
            Register(Serial, 1);
            USB_Key_Files();
            Start();
            // The restore uses the archive on the drive and the machine and user SIDs, here
            // S-1-5-21 and S-1-5-21-1001.
            Assert.Contains("RestoreUser E:\\" + File_Name("Utpmbackup.xml") + " S-1-5-21 S-1-5-21-1001", Log("tpm.log"));
            Assert.True(Pump(() => Log("programs.log").Contains(Mounted)));
            using (Dialogs dialogs = new Dialogs())
            {
                Click("View User Password");
                Assert.True(dialogs.Wait("Your TPM user password is:\"" + Password + "\""));
            }
            // An arrival message re-reads the key, so the password and flag 3 are set again.
            Device_Change(0x8000);
            Assert.True(Pump(() => form.TPM_USER_PWD == Password && form.PSD_Flag == 3));
            // usb.txt is emptied before the removal message so the drive is gone when it is
            // checked.
            File.WriteAllText("usb.txt", "");
            Device_Change(0x8004);
            Assert.True(Pump(() => form.PSD_Flag == 4));
            Assert.Contains("UnmountDrive PSD0 1", Log("tpm.log"));
            // Unmounting clears the password, and the menu offers manual login again.
            Assert.Equal("", form.TPM_USER_PWD);
            Assert.Contains("Manual Login...", Menu());
        }

        /// <summary>
        /// The cases are: an archive with no SIDs, a matching machine SID with a user SID other
        /// than S-1-5-21-1001, and text that is not XML.
        /// </summary>
        [Theory]
        [InlineData("<IFXBackupRestoreData />")]
        [InlineData("<IFXBackupRestoreData><MachineSID SID=\"S-1-5-21\"><UserSID SID=\"x\" /></MachineSID></IFXBackupRestoreData>")]
        [InlineData("not xml")]
        public void Bad_USB_Key_Archive_Is_Refused_And_Key_Marked_Bad(string archive)
        {
            Reset();
            Register(Serial, 1);
            USB_Key_Files(archive: archive);
            using (Dialogs dialogs = new Dialogs())
            {
                Start();
                Device_Change(0x8000);
                // The serial's registry value drops from 1 to 0, marking the key bad.
                Assert.True(Pump(() => (int)Reg(Serial) == 0));
                Assert.Contains("Please select correct user key file!", dialogs.Text);
                Assert.Contains("USB Key Fail! Please check your USB Key!", dialogs.Text);
                Assert.DoesNotContain("tPSDLL.exe", Log("programs.log"));
            }
        }

        [Fact]
        public void USB_Key_Decoded_With_Wrong_Serial_Is_Not_The_Password()
        {
            Reset();
            Register(Serial, 1);
            // PWD.dat is encoded with a serial other than the drive's, so decoding does not yield
            // the password.
            USB_Key_Files(key: "1111@@@@0000");
            using (Dialogs dialogs = new Dialogs())
            {
                Start();
                Assert.True(dialogs.Wait("Please insert correct USB Key"));
                Assert.DoesNotContain(Mounted, Log("programs.log"));
            }
        }

        [Theory]
        [InlineData("Other1", true)]
        [InlineData(Password, false)]
        public void BIOS_Copy_Is_Written_Anew_When_It_Differs(string stored, bool rewritten)
        {
            Reset(bios: "4096");
            // Builds a BIOS area filled with 0xEE: byte 0 is the length, byte 1 is 0, and each
            // character is stored plus the length. For example, "Other1" gives 6, 0, 'O'+6 and so
            // on.
            byte[] area = Enumerable.Repeat((byte)0xEE, 4096).ToArray();
            area[0] = (byte)stored.Length;
            area[1] = 0;
            for (int i = 0; i < stored.Length; i++)
                area[i + 2] = (byte)(stored[i] + stored.Length);
            File.WriteAllBytes("bios.bin", area);
            Start_With_USB_Key("R_BIOS", 1);
            byte[] now = File.ReadAllBytes("bios.bin");
            // After start the copy holds the 8-character password starting with 'T', stored as 8,
            // 0, 'T'+8.
            Assert.Equal(new byte[] { 8, 0, (byte)('T' + 8) }, now.Take(3));
            // Index 10 is the first byte past 8 stored characters. It stays 0xEE only when the
            // copy already matched and was left alone.
            Assert.Equal(rewritten, now[2 + 8] != 0xEE);
            Assert.Equal(rewritten, form.My_notifyIcon.BalloonTipText.StartsWith("Check backup data fail!"));
        }

        /// <summary>
        /// Bluetooth key files sit in Dir, prefixed by the device name, and the password is encoded
        /// with the MAC by default.
        /// </summary>
        void BT_Key_Files(string key = Mac)
        {
            File.WriteAllBytes(Dir + "\\MyPhone" + File_Name("PWD.dat"), Encode(key, Password));
            File.WriteAllText(Dir + "\\MyPhone" + File_Name("Utpmbackup.xml"), Archive);
        }

        [Fact]
        public void Bluetooth_Key_Mounts_When_Found_And_Unmounts_When_Gone()
        {
            // Both fields are 1: the device is authenticated and present.
            Reset(usb: "", bt: "MyPhone " + Mac + " 1 1\n");
            Register(Mac, 1);
            BT_Key_Files();
            Start();
            Assert.True(Pump(() => Log("programs.log").Contains(Mounted), 10000));
            Assert.Equal(1, form.PSD_Flag);
            // The log is deleted so that only the unmount that follows the device going away is
            // matched.
            File.Delete("tpm.log");
            File.WriteAllText("bt.txt", "MyPhone " + Mac + " 1 0\n");
            Assert.True(Pump(() => Log("tpm.log").Contains("UnmountDrive PSD0"), 15000));
            // Flag 1 marks a mounted Bluetooth key, and 2 marks it unmounted after it left.
            Assert.Equal(2, form.PSD_Flag);
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void Bluetooth_Key_Not_Authenticated_Is_Authenticated_Again_Or_Removed(DialogResult answer)
        {
            // A third field of 0 means not authenticated, so start-up asks whether to
            // re-authenticate.
            Reset(usb: "", bt: "MyPhone " + Mac + " 0 1\n");
            Register(Mac, 1);
            BT_Key_Files();
            using (Dialogs dialogs = new Dialogs(f => answer))
            {
                Start();
                Assert.True(dialogs.Wait("re-authenticated?"));
                if (answer == DialogResult.Yes)
                    Assert.True(Pump(() => Log("programs.log").Contains(Mounted), 10000));
                else
                    Assert.True(Pump(() => Reg(Mac) == null));
                // Yes authenticates again (" 1 1" in bt.txt) and mounts; No removes the MAC's
                // registry value instead.
                Assert.Equal(answer == DialogResult.Yes, Log("bt.txt").Contains(" 1 1"));
            }
        }

        [Fact]
        public void Bluetooth_Key_Decoded_With_Wrong_MAC_Is_Refused()
        {
            Reset(usb: "", bt: "MyPhone " + Mac + " 1 1\n");
            Register(Mac, 1);
            BT_Key_Files(key: "66:55:44:33:22:11");
            // Every dialog is answered No.
            using (Dialogs dialogs = new Dialogs(f => DialogResult.No))
            {
                Start();
                Assert.True(dialogs.Wait("Password Decode fail", 10000));
                Assert.True(Pump(() => (form.My_notifyIcon.BalloonTipText ?? "").StartsWith("Restore TPM fail")));
                Assert.DoesNotContain(Mounted, Log("programs.log"));
            }
        }

        /// <summary>
        /// Builds a dialog handler. For a PWD form it types each entry and clicks PWD_But, stopping
        /// once the form is closed or hidden, then closes it if it is still open and returns None.
        /// Any other dialog gets OK.
        /// </summary>
        static Func<Form, DialogResult> Enter(params string[] entries)
        {
            return f =>
            {
                if (f is Utray.PWD)
                    foreach (string entry in entries)
                    {
                        if (f.IsDisposed || !f.Visible) break;
                        Field<TextBox>(f, "Pwd_text").Text = entry;
                        Field<Button>(f, "PWD_But").PerformClick();
                    }
                if (f is Utray.PWD && !f.IsDisposed) f.Close();
                return f is Utray.PWD ? DialogResult.None : DialogResult.OK;
            };
        }

        [Theory]
        [InlineData("Please enter your TPM user password|Login fail,Please try again!", "", "wrong")]
        [InlineData("Please enter your user password!")]
        public void Manual_Login_Refuses_Empty_And_Wrong_Password(string messages, params string[] entries)
        {
            Reset();
            File.WriteAllText(Dir + "\\" + File_Name("PWDlogin.xml"), Archive);
            Start();
            using (Dialogs dialogs = new Dialogs(Enter(entries)))
            {
                Click("Manual Login...");
                // dialogs.Text holds each shown message on its own line, hence the '|' to newline
                // swap.
                Assert.Equal(messages.Replace('|', '\n'), dialogs.Text);
            }
            Assert.DoesNotContain("tPSDLL", Log("programs.log"));
        }

        [Fact]
        public void Manual_Login_Mounts_And_Logout_Forgets_The_Password()
        {
            Reset();
            File.WriteAllText(Dir + "\\" + File_Name("PWDlogin.xml"), Archive);
            Start();
            using (Dialogs dialogs = new Dialogs(Enter(Password)))
            {
                Click("Manual Login...");
                // Manual login restores from PWDlogin.xml in Dir rather than from a drive.
                Assert.Contains("RestoreUser " + Dir + "\\" + File_Name("PWDlogin.xml"), Log("tpm.log"));
                Assert.True(Pump(() => Log("programs.log").Contains(Mounted)));
                Assert.Contains("Manual Logout...", Menu());
                // 5 is the flag for a manual login.
                Assert.Equal(5, form.PSD_Flag);
                Click("View User Password");
                Assert.True(dialogs.Wait("Your TPM user password is:\"" + Password + "\""));
                Click("Manual Logout...");
                Assert.Contains("UnmountDrive PSD0", Log("tpm.log"));
                Assert.Equal("", form.TPM_USER_PWD);
                Click("View User Password");
                // Once logout has cleared the password, viewing it asks for a USB key instead.
                Assert.True(dialogs.Wait("Please insert your USB key!"));
            }
        }

        [Fact]
        public void Encrypt_Decrypt_Starts_EncFile_With_The_Password()
        {
            Reset();
            Start_With_USB_Key();
            Click("Encript/Decript File to Cloud");
            // Exactly one EncFile.exe must be running with the password as argument; it is then
            // killed so it does not outlive the test.
            Assert.True(Pump(() => Running("EncFile.exe", Password).Length == 1));
            foreach (int pid in Running("EncFile.exe")) Process.GetProcessById(pid).Kill();
        }

        [Theory]
        [InlineData("state2=1", "Initialization Wizard...", "IniTPM")]
        [InlineData("state2=2", "Configure Smart TPM Devices...", "ConfigTPM.exe")]
        [InlineData("state2=1", "Live Update...", "Updexe.exe /utpm")]
        public void Menu_Starts_Wizard_Configure_And_Live_Update(string owner, string item, string started)
        {
            Reset(tpm: "chip=1\nstate1=2\n" + owner + "\nstate8=6\n");
            Start();
            Click(item);
            // The wizard is started as a real IniTPM.exe process and killed afterwards. The other
            // commands show up in programs.log.
            if (started == "IniTPM")
            {
                Assert.True(Pump(() => Running("IniTPM.exe").Length > 0));
                foreach (int pid in Running("IniTPM.exe")) Process.GetProcessById(pid).Kill();
            }
            else
                Assert.True(Pump(() => Log("programs.log").Contains(started)));
        }

        [Fact]
        public void About_Shows_Company_And_Program()
        {
            Reset();
            Start();
            string text = "";
            // Records the text of every control on the About dialog before answering OK.
            using (new Dialogs(f => { text = string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text)); return DialogResult.OK; }))
                Click("About...");
            Assert.Equal("NORRANO UNITED INC.|Smart TPM program 1.0|OK", text);
        }

        [Fact]
        public void Exit_Ends_The_Program()
        {
            Reset();
            Start();
            // Application.Run blocks, so a Forms timer clicks Exit from inside the message loop
            // after 500 ms and disables itself so it fires once.
            Timer exit = new Timer { Interval = 500, Enabled = true };
            exit.Tick += (s, e) => { exit.Enabled = false; Click("Exit"); };
            Application.Run(form);
            // A null icon after the loop ends shows Exit cleared the tray icon.
            Assert.Null(form.My_notifyIcon.Icon);
        }

        [Fact]
        public void Power_Suspend_Stops_Checks_And_Resume_Restarts_The_Tray()
        {
            Reset();
            Start_With_USB_Key();
            // Check_POWER is called directly with a null sender. Suspend stops timer2, and Resume
            // restarts it and starts KillUTray.exe for Utray.exe.
            Call(form, "Check_POWER", null, new PowerModeChangedEventArgs(PowerModes.Suspend));
            Assert.False(Field<Timer>(form, "timer2").Enabled);
            Call(form, "Check_POWER", null, new PowerModeChangedEventArgs(PowerModes.Resume));
            Assert.True(Field<Timer>(form, "timer2").Enabled);
            Assert.True(Pump(() => Log("programs.log").Contains("KillUTray.exe Utray.exe")));
        }
    }
}
