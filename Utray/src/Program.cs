/*
 * Utray's entry point, plus the native imports it shares for BIOS area access, storage functions
 * and Bluetooth functions. Main builds Form1 and runs it only if the constructor did not already
 * dispose it, and it shows any exception in a message box.
 */
using System;
using System.Windows.Forms;

namespace Utray
{
    static class Program
    {
        public static string TPM_User_PWD_Str;
        /// <summary>
        /// Get_Mem_info passes 0 here and reads the stored length and bytes from the array.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("BIOSTPM.dll", EntryPoint = "GBTPMBIOS")]
        public static extern unsafe int GBTPMBIOS(byte* array, int r_w);
        [System.Runtime.InteropServices.DllImportAttribute("Storage.dll", EntryPoint = "GBFunc")]
        public static extern unsafe int GBFunc(int Var1, int Var2, char* Param1, int Param2);
        /// <summary>
        /// Same export name as the storage import; only the DLL differs.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("BT_Socket.dll", EntryPoint = "GBFunc")]
        public static extern unsafe int GBFunc_BT(int Var1, int Var2, char* Param1, byte* Param2);
        /// <summary>
        /// The main entry point of the tray program.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Form1 form = new Form1();
                if (!form.IsDisposed)
                    Application.Run(form);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
    }
}
