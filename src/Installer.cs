using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace WeltaTro;

/// <summary>
/// Installs one copy of PritaLix for every user on the computer:
///
///   - puts the app in a fixed, all-users folder
///     (default %ProgramFiles%\PeltaTo\PritaLix),
///   - adds a Start-menu entry for every user and, when asked, a shortcut on
///     the public desktop (%PUBLIC%\Desktop),
///   - registers the uninstaller under HKLM, so it appears in Settings > Apps
///     for all accounts.
/// </summary>
internal static class Installer
{
    public const string ExeName = "PritaLix.exe";

    private const string ArpKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PritaLix";

    /// <summary>Embedded payload that the setup program writes to disk.</summary>
    private const string PayloadResource = "payload.PritaLix.exe.deflate";

    private static readonly string LogFile =
        Path.Combine(Path.GetTempPath(), "PritaLix-Setup.log");

    /// <summary>Product name shown in shortcuts and in Settings.</summary>
    public static string ProductName => "PritaLix";

    public static string Publisher => "PeltaTo";

    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "1.0.0" : v.ToString(3);
        }
    }

    /// <summary>Recommended folder for an every-user install.</summary>
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "PeltaTo", "PritaLix");

    public static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                     "Programs", $"{ProductName}.lnk");

    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                     $"{ProductName}.lnk");

    public static string ExeIn(string dir) => Path.Combine(dir, ExeName);

    /// <summary>True when a copy is already in the given folder.</summary>
    public static bool IsInstalled(string dir) => File.Exists(ExeIn(dir));

    public static void Install(string dir, bool desktopShortcut, bool startMenuShortcut, Action<string> report)
    {
        report("Stopping any running copy of PritaLix…");
        StopApp(dir);

        report($"Creating {dir}");
        Directory.CreateDirectory(dir);

        report($"Installing PritaLix {Version}…");
        ExtractPayload(ExeIn(dir));

        report("Creating shortcuts…");
        MakeShortcut(StartMenuLink, dir, startMenuShortcut);
        MakeShortcut(DesktopLink, dir, desktopShortcut);

        report("Registering with Windows…");
        RegisterUninstallEntry(dir);

        report($"PritaLix {Version} is installed.");
    }

    public static void Launch(string dir)
    {
        Process.Start(new ProcessStartInfo(ExeIn(dir)) {
            UseShellExecute = true,
            WorkingDirectory = dir,
        });
    }

    /// <summary>Runs the app's own uninstaller, which cleans up all shortcuts.</summary>
    public static bool Uninstall(string dir)
    {
        string exe = ExeIn(dir);
        if (!File.Exists(exe)) return false;
        Process.Start(new ProcessStartInfo(exe, "--uninstall") {
            UseShellExecute = false,
            WorkingDirectory = dir,
        });
        return true;
    }

    public static void Log(string message)
    {
        try { File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}"); }
        catch { /* logging is best-effort */ }
    }

    // ------------------------------------------------------------------
    // Steps
    // ------------------------------------------------------------------

    /// <summary>
    /// Writes PritaLix.exe from the embedded, compressed copy of the app.
    /// </summary>
    private static void ExtractPayload(string targetPath)
    {
        // Use the copy baked in at build time; a payload file that sits next
        // to the setup program serves only a build without one.
        string beside = Path.Combine(AppContext.BaseDirectory, "payload", "PritaLix.exe.deflate");
        Stream? source = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
            ?? (File.Exists(beside) ? File.OpenRead(beside) : null);
        if (source == null)
            throw new InvalidOperationException(
                "Installer payload is missing (rebuild with build.ps1).");

        using var payload = source;
        string temp = targetPath + ".new";
        using (var output = File.Create(temp))
        using (var deflate = new DeflateStream(payload, CompressionMode.Decompress)) {
            deflate.CopyTo(output);
        }

        // The running copy holds the file open; on an update it is moved
        // aside (Windows allows renaming a running .exe) and deleted
        // afterwards where possible.
        string aside = targetPath + ".old";
        for (int attempt = 0;; attempt++) {
            try {
                if (File.Exists(targetPath)) File.Move(targetPath, aside, overwrite: true);
                File.Move(temp, targetPath, overwrite: true);
                break;
            } catch (Exception) when (attempt < 40) {
                Log($"File still in use, retrying ({attempt + 1})");
                Thread.Sleep(250);
            }
        }
        try { File.Delete(aside); } catch { /* retried on the next install */ }
    }

    private static void MakeShortcut(string linkPath, string dir, bool create)
    {
        if (!create) { DeleteFile(linkPath); return; }
        string? parent = Path.GetDirectoryName(linkPath);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        ShellLink.Create(
            linkPath: linkPath,
            targetPath: ExeIn(dir),
            arguments: string.Empty,
            workingDirectory: dir,
            description: $"{ProductName} - lighting and fan control",
            iconPath: ExeIn(dir));
    }

    private static void RegisterUninstallEntry(string dir)
    {
        long kb = new FileInfo(ExeIn(dir)).Length / 1024;
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(ArpKey, writable: true)
            ?? throw new InvalidOperationException("Could not write the uninstall entry.");

        key.SetValue("DisplayName", ProductName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", Version, RegistryValueKind.String);
        key.SetValue("Publisher", Publisher, RegistryValueKind.String);
        key.SetValue("InstallLocation", dir, RegistryValueKind.String);
        key.SetValue("DisplayIcon", $"{ExeIn(dir)},0", RegistryValueKind.String);
        key.SetValue("UninstallString", $"\"{ExeIn(dir)}\" --uninstall", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{ExeIn(dir)}\" --uninstall --quiet", RegistryValueKind.String);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
        key.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("URLInfoAbout", "https://support.example/PritaLix/", RegistryValueKind.String);
    }

    /// <summary>
    /// Stops any running copy. Several processes may be alive at once, so all
    /// of them are stopped, more than once because a process can be mid-exit
    /// when it is first seen.
    /// </summary>
    private static void StopApp(string dir)
    {
        string dirPrefix = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
        for (int pass = 0; pass < 3; pass++) {
            bool any = false;
            foreach (var running in Process.GetProcessesByName("PritaLix")) {
                try {
                    string? path = running.MainModule?.FileName;
                    if (path != null &&
                        !path.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    any = true;
                    running.Kill();
                    running.WaitForExit(5000);
                } catch { /* already gone, or another user's copy */ }
            }
            if (!any) return;
            Thread.Sleep(500);
        }
    }

    private static void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
    }
}
