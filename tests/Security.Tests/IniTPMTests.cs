/*
 * Makes USB drives and Bluetooth devices into Smart TPM keys through the IniTPM form, then checks
 * what that leaves behind: files on the drive and in Dir, registry values and dialog text. Each
 * test calls Reset, builds and shows the form with Start, and fills fields and clicks buttons
 * looked up by field name. Make selects a device, supplies the password and archive path, and
 * clicks Make_But. Some tests then create a Utray form to check that it finds the new key and
 * starts tPSDLL.exe with the password.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Security.Tests.Program_Folder;

namespace Security.Tests
{
    public class IniTPMTests : IDisposable
    {
        IniTPM.Form1 form;
        Utray.Form1 utray;
        readonly Dialogs dialogs = new Dialogs();

        /// <summary>
        /// Looked up on every access, so rows added by Refresh_But are seen.
        /// </summary>
        ListView Devices { get { return Field<ListView>(form, "Device_List"); } }

        void Start()
        {
            form = new IniTPM.Form1();
            form.Show();
        }

        void Click(string button)
        {
            Field<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// An item of -1 selects nothing, which is how the missing-device message is reached.
        /// </summary>
        void Make(int item, string password = Password)
        {
            // The archive is rewritten before every click so the form finds it at the path set in
            // Archive_Text below.
            File.WriteAllText("archive.xml", Archive);
            if (item >= 0) Devices.Items[item].Selected = true;
            Field<TextBox>(form, "PWD_Text").Text = password;
            Field<TextBox>(form, "Archive_Text").Text = Dir + "/archive.xml";
            Click("Make_But");
        }

        void Start_Utray()
        {
            utray = new Utray.Form1();
        }

        /// <summary>
        /// Releases the dialog watcher, the form and any Utray form, so no window outlives its
        /// test.
        /// </summary>
        public void Dispose()
        {
            dialogs.Dispose();
            if (form != null) form.Dispose();
            Close_Utray(utray);
        }

        [Fact]
        public void Lists_USB_Storage_And_Bluetooth_Devices_And_Refreshes()
        {
            // "Gone" is left out of the list although its third field is 1, so listing follows the
            // last field, not the third.
            Reset(bt: "MyPhone " + Mac + " 0 1\nGone 11:11:11:11:11:11 1 0\n");
            Start();
            // Each row is its cells joined by "|": name, serial or MAC, and kind, with USB rows
            // before Bluetooth rows.
            Assert.Equal(new[] { "E|" + Serial + "|USB storage", "MyPhone|" + Mac + "|Bluetooth" },
                Devices.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
            // A second drive is added after start; after Refresh it is row 1, still ahead of the
            // Bluetooth row.
            File.WriteAllText("usb.txt", "E " + Serial + "\nF 0000BBBB2222\n");
            Click("Refresh_But");
            Assert.Equal(3, Devices.Items.Count);
            Assert.Equal("F", Devices.Items[1].Text);
        }

        /// <summary>
        /// A BIOS setting of "0" should leave R_BIOS at 0, and "4096" should set it to 1.
        /// </summary>
        [Theory]
        [InlineData("0", 0)]
        [InlineData("4096", 1)]
        public void USB_Key_Made_By_IniTPM_Is_Found_And_Mounted_By_Utray(string bios, int r_bios)
        {
            Reset(bios: bios);
            Start();
            Make(0);
            Assert.True(dialogs.Wait("E is now a Smart TPM key!"));
            // PWD.dat holds the password encoded with the drive serial, so the key only decodes on
            // that drive.
            Assert.Equal(Encode(Serial, Password), File.ReadAllBytes("E:\\" + File_Name("PWD.dat")));
            Assert.Equal(Archive, File.ReadAllText("E:\\" + File_Name("Utpmbackup.xml")));
            Assert.Equal(Archive, File.ReadAllText(Dir + "\\" + File_Name("PWDlogin.xml")));
            Assert.Equal(1, Reg(Serial));
            Assert.Equal(r_bios, Reg("R_BIOS"));
            Start_Utray();
            Assert.True(Pump(() => Log("programs.log").Contains("tPSDLL.exe /" + Password)));
        }

        [Fact]
        public void Bluetooth_Key_Made_By_IniTPM_Is_Found_And_Mounted_By_Utray()
        {
            Reset(usb: "", bt: "MyPhone " + Mac + " 0 1\n");
            Start();
            Make(0);
            Assert.True(dialogs.Wait("MyPhone is now a Smart TPM key!"));
            // Authenticating turns the device's third field from 0 to 1.
            Assert.Equal("MyPhone " + Mac + " 1 1\n", Log("bt.txt"));
            Assert.Equal(1, Reg(Mac));
            Start_Utray();
            Assert.True(Pump(() => Log("programs.log").Contains("tPSDLL.exe /" + Password), 10000));
        }

        [Fact]
        public void Bluetooth_Device_Gone_Is_Not_Authenticated_Nor_Made_A_Key()
        {
            Reset(usb: "", bt: "MyPhone " + Mac + " 0 1\n");
            Start();
            // bt.txt is rewritten after the list is built, so the device is gone (last field 0)
            // when Make runs.
            File.WriteAllText("bt.txt", "MyPhone " + Mac + " 0 0\n");
            Make(0);
            Assert.True(dialogs.Wait("Authenticate Fail!"));
            Assert.Null(Reg(Mac));
        }

        [Theory]
        [InlineData(-1, Password, "Please select a device!")]
        [InlineData(0, "", "Please enter your TPM user password and backup archive!")]
        public void Make_Key_Needs_Device_Password_And_Archive(int item, string password, string message)
        {
            Reset();
            Start();
            Make(item, password);
            Assert.True(dialogs.Wait(message));
            // A refused request registers nothing and writes no PWD.dat.
            Assert.Null(Reg(Serial));
            Assert.False(File.Exists("E:\\" + File_Name("PWD.dat")));
        }

        [Fact]
        public void Remove_Key_Unregisters_It_And_Recounts()
        {
            Reset();
            // Register takes name/value pairs; two other values stay registered, and after removal
            // UTPMOK reads 2.
            Register("R_BIOS", 0, Serial, 1, "Other", 1);
            Start();
            Devices.Items[0].Selected = true;
            Click("Remove_But");
            Assert.Null(Reg(Serial));
            Assert.Equal(2, Reg("UTPMOK"));
        }

        [Fact]
        public void CfgAutoBackup_Starts_The_Platform_Wizard()
        {
            Reset();
            // The switch is passed to the program's entry point instead of opening the form.
            Run_Main(typeof(IniTPM.Form1), new[] { "/CfgAutoBackup" });
            Assert.True(Pump(() => Log("programs.log").Contains("SpPlatformWizard.exe /CfgAutoBackup")));
        }
    }
}
