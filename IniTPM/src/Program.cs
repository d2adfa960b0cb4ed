/*
 * Entry point that lets only one instance run. With the /CfgAutoBackup argument it launches a
 * wizard whose path is read from the local-machine registry and passes that argument on. Otherwise
 * it shows Form1 and reports any exception in a message box.
 */
using System;
using System.Windows.Forms;

namespace IniTPM
{
    static class Program
    {
        public static int USB_Check;
        public static string PWD_STR;
        [System.Runtime.InteropServices.DllImportAttribute("BIOSTPM.dll", EntryPoint = "GBTPMBIOS")]
        public static extern unsafe int GBTPMBIOS(byte* array, int r_w);
        [System.Runtime.InteropServices.DllImportAttribute("Storage.dll", EntryPoint = "GBFunc")]
        public static extern unsafe int GBFunc(int Var1, int Var2, char* Param1, int Param2);
        [System.Runtime.InteropServices.DllImportAttribute("BT_Socket.dll", EntryPoint = "GBFunc")]
        public static extern unsafe int GBFunc_BT(int Var1, int Var2, char* Param1, byte* Param2);
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main(string[] Arges)
        {
            // The current process is included in the list, so a count above 1 means another
            // instance is already running.
            if (System.Diagnostics.Process.GetProcessesByName("IniTPM").Length > 1)
                return;

            if (Arges.Length > 0 && Arges[0].CompareTo("/CfgAutoBackup") == 0)
            {
                string Wiz_Path;
                System.Diagnostics.Process pro = new System.Diagnostics.Process();
                // When the key or value is missing, Get_Wiz_Path returns null. Start then throws,
                // and the catch below shows the message.
                Wiz_Path = Get_Wiz_Path("C_SpPlatformWizard1");
                pro.StartInfo.FileName = Wiz_Path;
                pro.StartInfo.Arguments = Arges[0];
                try
                {
                    pro.Start();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// The key is opened read-only and disposed at the end of the method. The null-conditional
        /// call turns a missing key into a null result.
        /// </summary>
        private static string Get_Wiz_Path(string Wiz_Name)
        {
            string Reg_Path = null;
            using Microsoft.Win32.RegistryKey main_Reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Infineon\\TPM Software", false);
            Reg_Path = (string)main_Reg?.GetValue(Wiz_Name);
            return Reg_Path;
        }
    }
}
