/*
 * Entry point for setup: parses the arguments, then shows the usage box, installs silently without
 * a window, or opens the setup form. The exit code is 1 only when a silent install throws; every
 * other path returns 0.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WeltaTro;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var options = Options.Parse(args);

        // Help is checked first, so it wins over /S and every other switch.
        if (options.Help) {
            MessageBox.Show(
                $"PritaLix Setup {Installer.Version}\n\n" +
                "  PritaLix-Setup.exe                 normal setup window\n" +
                "  PritaLix-Setup.exe /S              silent (no window, no desktop shortcut)\n" +
                "  PritaLix-Setup.exe /S /desktop     silent, with a desktop shortcut\n" +
                "  PritaLix-Setup.exe /S /dir=\"D:\\Apps\\PritaLix\"\n" +
                "  PritaLix-Setup.exe /S /launch      silent, start the app afterwards\n\n" +
                $"Default folder: {Installer.DefaultDir}\n" +
                $"Log: {Path.Combine(Path.GetTempPath(), "PritaLix-Setup.log")}",
                "PritaLix Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Silent mode runs without a window.
        if (options.Silent) return RunSilent(options);

        using var form = new SetupForm(options);
        Application.Run(form);
        return 0;
    }

    // ------------------------------------------------------------------
    // Silent mode
    // ------------------------------------------------------------------

    private static int RunSilent(Options options)
    {
        // An empty or whitespace folder value falls back to the default all-users folder.
        string dir = string.IsNullOrWhiteSpace(options.Dir)
            ? Installer.DefaultDir
            : options.Dir;
        try {
            Installer.Log($"Silent install {Installer.Version} -> {dir}");
            // Silent mode always adds the Start-menu entry and adds a desktop shortcut only with
            // /desktop. Progress messages go to the log file instead of a window.
            Installer.Install(dir,
                              desktopShortcut: options.Desktop ?? false,
                              startMenuShortcut: true,
                              report: Installer.Log);
            if (options.Launch == true) Installer.Launch(dir);
            return 0;
        } catch (Exception ex) {
            // The failure is only logged, so a caller sees nothing but exit code 1.
            Installer.Log($"Silent install failed: {ex}");
            return 1;
        }
    }
}
