/*
 * Tests the built setup in two ways: they run the built executable under mono as a child process,
 * and they call Options, Installer and SetupForm directly in this process. Each test instance gets
 * its own work folder from a field initializer, and Dispose deletes that folder afterwards. Setup
 * returns the child's exit code. LogOfThisRun then picks this test's part out of a log file that
 * every run shares. A test must call Setup before it reads the log, and it must install before it
 * uninstalls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WeltaTro;
using Xunit;

// Runs build/PritaLix-Setup.exe (made by build.ps1) under Mono as the README
// does, each in a fresh temporary folder; Mono's all-users folders are empty,
// so the links land relative to that folder. Needs an X display (xvfb-run).
public class SetupTests : IDisposable
{
    /// <summary>
    /// BaseDirectory ends in a separator, so the four ".." steps climb four folders from the test
    /// output folder before "build" is added.
    /// </summary>
    private static readonly string Build =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "build"));
    /// <summary>
    /// Every run and every test appends to this one file in the temp folder, so reads must be
    /// narrowed with LogOfThisRun.
    /// </summary>
    private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "PritaLix-Setup.log");

    /// <summary>
    /// xUnit builds a new instance for each test, so this initializer gives every test its own
    /// empty folder. The "N" format writes the Guid as 32 hex digits with no dashes.
    /// </summary>
    private readonly string work = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "PritaLix-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private string App => Path.Combine(work, "app");
    private string Exe => Installer.ExeIn(App);

    public void Dispose() => Directory.Delete(work, recursive: true);

    /// <summary>
    /// The arguments are joined with single spaces and no quoting, so a value containing a space
    /// would reach setup as two arguments.
    /// </summary>
    private int Setup(params string[] args)
    {
        var start = new ProcessStartInfo("mono",
            "\"" + Path.Combine(Build, "PritaLix-Setup.exe") + "\" " + string.Join(" ", args)) {
            UseShellExecute = false,
            WorkingDirectory = work,
        };
        // Setting this lets the child process load shared libraries from the build folder.
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Build;
        using var setup = Process.Start(start)!;
        // WaitForExit returns false after 60 seconds if setup is still running, which fails the
        // test before ExitCode is read.
        Assert.True(setup.WaitForExit(60000));
        return setup.ExitCode;
    }

    /// <summary>
    /// Because App is unique to this test, the text after the last "-&gt; App" marker belongs to
    /// this run. If the marker is missing, Last returns the whole log.
    /// </summary>
    private string LogOfThisRun() =>
        File.ReadAllText(LogFile).Split(new[] { $"-> {App}" }, StringSplitOptions.None).Last();

    [Fact]
    public void OptionsReadEveryForm()
    {
        foreach (string help in new[] { "/?", "/help", "--HELP" })
            Assert.True(Options.Parse([help]).Help);
        foreach (string silent in new[] { "/S", "/silent", "/quiet", "--silent" })
            Assert.True(Options.Parse([silent]).Silent);
        Assert.Null(Options.Parse(["/S"]).Desktop);
        Assert.True(Options.Parse(["/desktop", "/launch"]) is { Desktop: true, Launch: true });
        Assert.True(Options.Parse(["/nodesktop", "/nolaunch"]) is { Desktop: false, Launch: false });
        // Surrounding quotes are removed from the value, both in "/DIR=" and in the two-token
        // form.
        Assert.Equal("C:\\A B", Options.Parse(["/DIR=\"C:\\A B\""]).Dir);
        Assert.Equal("x", Options.Parse(["/D=x"]).Dir);
        // The "=" form is accepted for uppercase /D but not for lowercase /d, yet "/d x" as two
        // tokens is accepted.
        Assert.Null(Options.Parse(["/d=x"]).Dir);
        Assert.Equal("x", Options.Parse(["/dir", "\"x\""]).Dir);
        Assert.Equal("x", Options.Parse(["/d", "x"]).Dir);
        // A folder switch with no following value leaves Dir null.
        Assert.Null(Options.Parse(["/D"]).Dir);
    }

    [Fact]
    public void SilentInstallWritesTheAppLinksAndUninstallEntry()
    {
        // A payload file beside setup does not replace the embedded app.
        string beside = Directory.CreateDirectory(Path.Combine(Build, "payload")).FullName;
        // Three deflated bytes cannot equal the real app, so the byte comparison below shows that
        // the embedded payload was installed.
        using (var file = File.Create(Path.Combine(beside, "PritaLix.exe.deflate")))
        using (var deflate = new DeflateStream(file, CompressionMode.Compress))
            deflate.Write(new byte[] { 1, 2, 3 }, 0, 3);
        try { Assert.Equal(0, Setup("/S", "/desktop", $"/dir={App}")); }
        finally { Directory.Delete(beside, recursive: true); }

        Assert.Equal(File.ReadAllBytes(Path.Combine(Build, "PritaLix", "PritaLix.exe")), File.ReadAllBytes(Exe));
        // The first path is the Start-menu link and the second is the desktop link, both resolved
        // under the work folder.
        foreach (string link in new[] { Path.Combine(work, "Programs", "PritaLix.lnk"), Path.Combine(work, "PritaLix.lnk") }) {
            string text = File.ReadAllText(link);
            Assert.Contains($"Target={Exe}", text);
            Assert.Contains($"WorkingDirectory={App}", text);
            Assert.Contains("Description=PritaLix - lighting and fan control", text);
            Assert.Contains($"Icon={Exe},0", text);
        }
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PritaLix")!;
        Assert.Equal("PritaLix", key.GetValue("DisplayName"));
        Assert.Equal(Installer.Version, key.GetValue("DisplayVersion"));
        Assert.Equal("PeltaTo", key.GetValue("Publisher"));
        Assert.Equal(App, key.GetValue("InstallLocation"));
        Assert.Equal($"\"{Exe}\" --uninstall", key.GetValue("UninstallString"));
        Assert.Equal($"\"{Exe}\" --uninstall --quiet", key.GetValue("QuietUninstallString"));
        // The size is in whole kilobytes by integer division, so 5000 bytes gives 4.
        Assert.Equal((int)(new FileInfo(Exe).Length / 1024), key.GetValue("EstimatedSize"));
        Assert.Contains("PritaLix 1.0.0 is installed.", LogOfThisRun());
    }

    [Fact]
    public void UpdateReplacesTheAppAndRemovesTheDesktopLink()
    {
        Assert.Equal(0, Setup("/S", "/desktop", $"/dir={App}"));
        // The second run updates the same folder. It uses the "/D=" form, and "/nodesktop" removes
        // the desktop link.
        Assert.Equal(0, Setup("/S", "/nodesktop", $"/D={App}"));

        // Exactly one file must remain in the app folder, so setup leaves nothing else behind
        // there.
        Assert.Equal(new[] { Exe }, Directory.GetFiles(App));
        Assert.False(File.Exists(Path.Combine(work, "PritaLix.lnk")));
        Assert.True(File.Exists(Path.Combine(work, "Programs", "PritaLix.lnk")));
    }

    [Fact]
    public void SilentInstallThatCannotSucceedExitsOneAndLogs()
    {
        // A file at the app path stops the folder from being created.
        File.WriteAllText(App, "a file, not a folder");
        Assert.Equal(1, Setup("/S", $"/dir={App}"));
        Assert.Contains("Silent install failed", LogOfThisRun());
    }

    [Fact]
    public void UninstallRunsTheAppsUninstaller()
    {
        // A folder with no installed app gives false.
        Assert.False(Installer.Uninstall(work));
        Assert.Equal(0, Setup("/S", $"/dir={App}"));

        Assert.True(Installer.Uninstall(App));
        // The uninstaller runs in a separate process, so this polls for up to 100 × 100 ms, which
        // is 10 seconds.
        for (int i = 0; i < 100 && Installer.IsInstalled(App); i++) Thread.Sleep(100);
        Assert.False(Installer.IsInstalled(App));
    }

    [Fact]
    public void SilentInstallCanLaunchTheApp()
    {
        Assert.Equal(0, Setup("/S", "/launch", $"/dir={App}"));

        Process? app = null;
        // Under mono every process is named mono, so the app is found by reading each /proc
        // cmdline. Processes that cannot be read are skipped.
        for (int i = 0; i < 100 && app == null; i++, Thread.Sleep(100))
            app = Process.GetProcesses().FirstOrDefault(p => {
                try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Exe); } catch { return false; }
            });
        Assert.NotNull(app);
        app!.Kill();
    }

    [Fact]
    public void SetupWindowShowsTheFolderAndRefusesAnEmptyPath()
    {
        Directory.CreateDirectory(App);
        // With an exe already in the folder, the form should offer "Update".
        File.WriteAllText(Exe, "installed");
        string? path = null, button = null, warning = null;
        var ui = new Thread(() => {
            using var form = new SetupForm(Options.Parse([$"/dir={App}"]));
            var pathBox = form.Controls.OfType<TextBox>().Single();
            var install = form.Controls.OfType<Button>().Single(b => b.Text == "Update" || b.Text == "Install");
            // A modal message box blocks the Shown handler. This timer still ticks inside the
            // box's loop, so it reads the box's text and closes the box.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            int ticks = 0;
            timer.Tick += (_, _) => {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box != null) {
                    // The text is read by reflection from the message box's private field
                    // msgbox_text.
                    warning = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)
                        ?.GetValue(box) as string;
                    box.Close();
                } else if (warning != null || ++ticks == 50) {
                    timer.Stop();
                    form.Close();
                }
            };
            form.Shown += (_, _) => {
                // The initial values are saved before the path is cleared, then the install button
                // is clicked with an empty path.
                path = pathBox.Text;
                button = install.Text;
                timer.Start();
                pathBox.Text = "";
                install.PerformClick();
            };
            Application.Run(form);
        });
        // WinForms needs an STA thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60000));

        Assert.Equal(App, path);
        Assert.Equal("Update", button);
        Assert.Equal("That install folder is not a valid path.", warning);
    }
}
