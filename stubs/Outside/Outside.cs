// Stand-in for the outside programs that the three parts start (tPSDLL.exe, ConfigTPM.exe, Updexe.exe,
// UltraTPM.exe, KillUTray.exe, explorer.exe and the TPM vendor's platform wizard SpPlatformWizard.exe):
// the build copies this one program under each of those names. It does nothing but append its own name
// and arguments as one line to programs.log in the working folder.
using System;
using System.IO;

static class Outside
{
    static void Main(string[] args)
    {
        string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        File.AppendAllText("programs.log", name + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
