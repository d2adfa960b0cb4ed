using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Security.Tests
{
    /// <summary>The test output folder, laid out as the program folder with the stand-ins, set up afresh by each test.</summary>
    static class Program_Folder
    {
        /// <summary>
        /// The trailing slash is trimmed so that Dir + "/registry" has no doubled separator and
        /// Path.GetDirectoryName(Dir) gives the parent folder.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        public const string Password = "TpmUser1";
        public const string Serial = "0000AAAA1111";
        public const string Mac = "00:11:22:33:44:55";
        public static string File_Name(string name) { return SystemInformation.ComputerName + "_" + SystemInformation.UserName + "_" + name; }
        public const string Archive = "<IFXBackupRestoreData><MachineSID Name=\"PC\" SID=\"S-1-5-21\"><UserSID SID=\"S-1-5-21-1000\" /><UserSID SID=\"S-1-5-21-1001\" /></MachineSID></IFXBackupRestoreData>";

        public static void Reset(string tpm = "chip=1\nstate1=2\nstate2=2\nstate3=2\nstate8=6\npassword=" + Password + "\ndrives=PSD0\n",
            string usb = "E " + Serial + "\n", string bt = null, string bios = "0")
        {
            Directory.SetCurrentDirectory(Dir);
            // Registry.CurrentUser is then stored under this folder, so the DeleteSubKeyTree below
            // clears only this test's data.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Dir + "/registry");
            Environment.SetEnvironmentVariable("WINDIR", Dir + "/Windows");
            // Deletes files whose names hold a backslash. On this system a Windows path such as
            // "E:\\" + name is written as a single file in the working folder.
            foreach (string f in Directory.GetFiles(Dir).Where(f => f.EndsWith(".log") || f.EndsWith(".dat") || f.EndsWith(".xml") || f.Contains("\\") || f.EndsWith("bios.bin")))
                File.Delete(f);
            // A path built as Dir + "\\" + name names a file in the parent folder, because the
            // backslash is not a separator here.
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Dir)).Where(f => f.StartsWith(Dir + "\\")))
                File.Delete(f);
            Write("tpm.txt", tpm);
            Write("usb.txt", usb);
            Write("bt.txt", bt);
            Write("bios.txt", bios);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Norrano", false);
        }

        static void Write(string name, string text)
        {
            if (text == null) File.Delete(name); else File.WriteAllText(name, text);
        }

        /// <summary>Registers keys as IniTPM does (values, then the UTPMOK count) and sets other Utpm values.</summary>
        public static void Register(params object[] name_values)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm");
            // Arguments come in name, value pairs. An odd count throws on the last name.
            for (int i = 0; i < name_values.Length; i += 2)
                key.SetValue((string)name_values[i], name_values[i + 1]);
            // Counted after the values are set. On an empty key, two values give UTPMOK = 3. A
            // second call also counts the existing UTPMOK.
            key.SetValue("UTPMOK", key.ValueCount + 1);
            key.Close();
        }

        public static object Reg(string name)
        {
            // Null when either the key or the value is missing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Norrano\\Utpm"))
                return key == null ? null : key.GetValue(name);
        }

        /// <summary>A USB key as IniTPM writes it: PWD.dat encoded with the serial, and the backup archive.</summary>
        public static void USB_Key_Files(string key = Serial, string archive = Archive)
        {
            // Encoded with the given key, which defaults to the drive serial. Passing another key
            // gives a PWD.dat that does not decode to Password.
            File.WriteAllBytes("E:\\" + File_Name("PWD.dat"), Encode(key, Password));
            File.WriteAllText("E:\\" + File_Name("Utpmbackup.xml"), archive);
        }

        public static byte[] Encode(string key, string password)
        {
            // PWD_Coding has no access modifier, so the copy in the IniTPM assembly is reached
            // through reflection.
            return (byte[])typeof(IniTPM.Form1).Assembly.GetType("PWD_Coding").GetMethod("encode").Invoke(null, new object[] { key, password });
        }

        public static string Log(string name)
        {
            return File.Exists(name) ? File.ReadAllText(name) : "";
        }

        /// <summary>The processes whose command line holds the program and the arguments given (Mono names them all mono-sgen).</summary>
        public static int[] Running(params string[] program_args)
        {
            // Numeric folders under /proc are process ids, and cmdline separates arguments with
            // NUL. Every requested string must end some argument.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
            {
                // A process can exit while its cmdline is being read.
                try { string[] args = File.ReadAllText("/proc/" + n + "/cmdline").Split('\0'); return program_args.All(a => args.Any(arg => arg.EndsWith(a))); }
                catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();
        }

        /// <summary>Stops a test's Utray window: its Bluetooth scan timer, its tray icon and the form.</summary>
        public static void Close_Utray(Utray.Form1 form)
        {
            if (form == null) return;
            if (form.BT_Timer != null) form.BT_Timer.Dispose();
            if (form.My_notifyIcon != null) form.My_notifyIcon.Visible = false;
            form.Dispose();
        }

        /// <summary>Pumps the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // DoEvents lets forms on the test thread handle messages. With the defaults the loop
            // runs about 400 rounds of 20 ms at most.
            while (!until() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            // Tested once more, so a condition that becomes true at the deadline still counts.
            return until();
        }

        /// <summary>Runs the Main of the program that holds the form type, with the start command's arguments (none for Utray).</summary>
        public static void Run_Main(Type form, string[] args = null)
        {
            // Invoked with null for a parameterless Main. Otherwise the array is wrapped as Main's
            // single argument.
            form.Assembly.GetType(form.Namespace + ".Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, args == null ? null : new object[] { args });
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }
    }

    /// <summary>
    /// Answers the dialogs that the programs open (message boxes, the password dialog, About) from any thread,
    /// and records the text of each message box.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Filled from the timer thread, so it is read and written only under its own lock.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        readonly Func<Form, DialogResult> answer;
        readonly HashSet<Form> seen = new HashSet<Form>();
        readonly System.Threading.Timer timer;

        public Dialogs(Func<Form, DialogResult> answer = null)
        {
            this.answer = answer ?? (f => DialogResult.OK);
            // First check after 300 ms, then every 150 ms on a thread-pool thread.
            timer = new System.Threading.Timer(_ => Check(), null, 300, 150);
        }

        public string Text { get { lock (Messages) return string.Join("\n", Messages); } }

        void Check()
        {
            Form[] forms;
            // OpenForms can change while it is copied. That tick is then skipped.
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return; }
            foreach (Form form in forms)
            {
                string type = form.GetType().Name;
                // seen.Add is false for a form already handled, so each dialog is answered at most
                // once.
                if ((type == "MessageBoxForm" || form.Modal) && form.Visible && seen.Add(form))
                {
                    if (type == "MessageBoxForm")
                        lock (Messages) Messages.Add(Program_Folder.Field<string>(form, "msgbox_text"));
                    // BeginInvoke runs the answer on the form's own thread. Returning None leaves
                    // the dialog open, so the answer function can act on it itself.
                    form.BeginInvoke((Action)(() => { DialogResult result = answer(form); if (result != DialogResult.None) form.DialogResult = result; }));
                }
            }
        }

        public bool Wait(string text, int ms = 8000)
        {
            // Pumps the calling thread so that dialogs it opened can be answered meanwhile.
            return Program_Folder.Pump(() => Text.Contains(text), ms);
        }

        public void Dispose() { timer.Dispose(); }
    }
}
