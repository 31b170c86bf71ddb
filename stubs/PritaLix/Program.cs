// Stand-in for PritaLix.exe, the publisher's lighting and fan control program,
// which is not part of this project: the payload that the setup installs.
// Run plainly it opens a window titled PritaLix. With --uninstall (and
// --uninstall --quiet; it asks no questions either way) it does what the
// real app's uninstaller does: removes the Start-menu and desktop shortcuts,
// the uninstall entry and its own PritaLix.exe.
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (Array.IndexOf(args, "--uninstall") < 0) {
            Application.Run(new Form { Text = "PritaLix" });
            return;
        }
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                                 "Programs", "PritaLix.lnk"));
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                                 "PritaLix.lnk"));
        Registry.LocalMachine.DeleteSubKeyTree(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PritaLix", throwOnMissingSubKey: false);
        File.Delete(Application.ExecutablePath);
    }
}
