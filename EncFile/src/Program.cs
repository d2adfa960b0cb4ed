/*
 * Starts the main form only when at least one command-line argument is given, storing the first
 * one in TPM_PWD, which Enc_Coding uses as the RSA key password. With no arguments it exits
 * without showing a window.
 */
using System;
using System.Windows.Forms;

using System.Runtime.InteropServices;


namespace EncFile
{
    static class Program
    {
        public static string TPM_PWD;

        /// <summary>
        /// Native export that Check_USB calls with selectors 0, 32, 33 and 34, a device index and a
        /// pinned 512-character buffer.
        /// </summary>
        [DllImport("Storage.dll")]
        public static unsafe extern int GBFunc(int Var1, int Var2, char* Param1, int Param2);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] Arges)
        {
            try
            {
                if (Arges.Length != 0)
                {
                    TPM_PWD = Arges[0];
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
                else
                {
                    return;
                }
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
            }
        }
    }
}
