/*
 * Imports the user32 window functions for Utray, with window handles passed as int. Together they
 * allow walking from GetDesktopWindow through its child windows, reading each title and bringing
 * one forward.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Utray
{
    public class NativeWin32
    {
        /// <summary>
        /// These values are the GetWindow commands for the next window and the first child.
        /// </summary>
        public enum GetWindow_Cmd
        {
            GW_HWNDNEXT = 2,
            GW_CHILD = 5
        }

        [DllImport("user32.dll")]
        public static extern int GetDesktopWindow();
        [DllImport("user32.dll")]
        public static extern int GetWindow(int hWnd, int uCmd);
        [DllImport("user32.dll")]
        public static extern int IsWindowVisible(int hWnd);
        [DllImport("user32.dll")]
        public static extern int GetWindowText(int hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(int hWnd);
    }
}
