/*
 * Interactive setup window where the user picks a folder and options. Install runs
 * Installer.Install on a worker thread while the form shows progress; on success the app is
 * optionally launched and the form closes. The working flag, set through SetWorking, blocks
 * re-entry into install and uninstall and keeps the form open while an install runs. The
 * Install/Update label and the Uninstall button follow whether the typed folder already holds the
 * exe, which is rechecked on every text change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WeltaTro;

internal sealed class SetupForm : Form
{
    private readonly Options options;
    /// <summary>
    /// True from the start of an install until it succeeds or fails. The click handlers and the
    /// FormClosing handler read it.
    /// </summary>
    private bool working;

    private readonly TextBox pathBox = new();
    private readonly Button browseBtn = new();
    private readonly Button installBtn = new();
    private readonly Button cancelBtn = new();
    private readonly Button uninstallBtn = new();
    private readonly CheckBox desktopChk = new();
    private readonly CheckBox launchChk = new();
    private readonly ProgressBar progress = new();
    private readonly Label status = new();

    public SetupForm(Options options)
    {
        this.options = options;
        BuildUi();
        RefreshState();
    }

    private void BuildUi()
    {
        SuspendLayout();
        Text = "PritaLix Setup";
        ClientSize = new Size(560, 356);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 246, 248);
        Font = new Font("Segoe UI", 9.75f);

        // Uses the setup program's own icon; if extraction throws, the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* none */ }

        var header = new Panel {
            BackColor = Color.FromArgb(23, 24, 27),
            Bounds = new Rectangle(0, 0, 560, 88),
        };
        header.Controls.Add(new Label {
            Text = "PritaLix",
            Font = new Font("Segoe UI", 21f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(24, 14),
        });
        header.Controls.Add(new Label {
            Text = "Lighting and fan control  -  PeltaTo",
            Font = new Font("Segoe UI", 9.75f),
            ForeColor = Color.FromArgb(169, 175, 184),
            AutoSize = true,
            Location = new Point(27, 55),
        });
        Controls.Add(header);

        Controls.Add(new Label {
            Text = "Install for all users in:",
            AutoSize = true,
            Location = new Point(24, 104),
        });
        pathBox.Bounds = new Rectangle(24, 127, 438, 26);
        pathBox.BackColor = Color.White;
        // A folder passed with /dir or /D is preselected; otherwise the default all-users folder
        // is shown.
        pathBox.Text = options.Dir ?? Installer.DefaultDir;
        // Each edit re-checks the disk, so the button label and the Uninstall visibility stay
        // current.
        pathBox.TextChanged += (_, _) => RefreshState();
        Controls.Add(pathBox);

        browseBtn.Text = "Change...";
        browseBtn.Bounds = new Rectangle(470, 126, 66, 28);
        browseBtn.Click += BrowseClicked;
        Controls.Add(browseBtn);

        desktopChk.Text = "Create a desktop shortcut";
        desktopChk.AutoSize = true;
        // Unlike silent mode, the desktop shortcut and the launch both default to on here unless
        // /nodesktop or /nolaunch was passed.
        desktopChk.Checked = options.Desktop ?? true;
        desktopChk.Location = new Point(24, 170);
        Controls.Add(desktopChk);

        launchChk.Text = "Launch PritaLix when setup finishes";
        launchChk.AutoSize = true;
        launchChk.Checked = options.Launch ?? true;
        launchChk.Location = new Point(24, 196);
        Controls.Add(launchChk);

        status.AutoEllipsis = true;
        status.Bounds = new Rectangle(24, 232, 512, 20);
        status.ForeColor = Color.FromArgb(90, 96, 105);
        // Computed once for the initial path. Later edits update the buttons through RefreshState
        // but leave this text as it is.
        status.Text = Installer.IsInstalled(pathBox.Text)
            ? $"Already installed. Version {Installer.Version} will be replaced."
            : $"PritaLix {Installer.Version} will be installed for every user on this PC.";
        Controls.Add(status);

        progress.Bounds = new Rectangle(24, 258, 512, 10);
        progress.Style = ProgressBarStyle.Continuous;
        Controls.Add(progress);

        uninstallBtn.Text = "Uninstall";
        uninstallBtn.Bounds = new Rectangle(24, 300, 100, 32);
        uninstallBtn.FlatStyle = FlatStyle.System;
        uninstallBtn.Visible = false;
        uninstallBtn.Click += UninstallClicked;
        Controls.Add(uninstallBtn);

        installBtn.Bounds = new Rectangle(368, 300, 88, 32);
        installBtn.FlatStyle = FlatStyle.System;
        installBtn.Click += InstallClicked;
        Controls.Add(installBtn);

        cancelBtn.Text = "Cancel";
        cancelBtn.Bounds = new Rectangle(464, 300, 72, 32);
        cancelBtn.FlatStyle = FlatStyle.System;
        cancelBtn.Click += (_, _) => Close();
        Controls.Add(cancelBtn);

        AcceptButton = installBtn;
        CancelButton = cancelBtn;
        // Cancels every close request while an install runs.
        FormClosing += (_, e) => { if (working) e.Cancel = true; };

        ResumeLayout(false);
    }

    private void RefreshState()
    {
        // Checks the raw text rather than the full path that InstallClicked computes, so a
        // relative or padded path is checked as typed.
        bool installed = Installer.IsInstalled(pathBox.Text);
        installBtn.Text = installed ? "Update" : "Install";
        uninstallBtn.Visible = installed;
    }

    private void BrowseClicked(object? sender, EventArgs e)
    {
        using var browser = new FolderBrowserDialog {
            Description = "Choose the folder to install PritaLix into",
            ShowNewFolderButton = true,
            SelectedPath = pathBox.Text,
        };
        // The product name is appended to the chosen folder, so picking C:\Apps gives
        // C:\Apps\PritaLix.
        if (browser.ShowDialog(this) == DialogResult.OK)
            pathBox.Text = Path.Combine(browser.SelectedPath, Installer.ProductName);
    }

    private async void InstallClicked(object? sender, EventArgs e)
    {
        if (working) return;

        string dir;
        try {
            // Normalises the text to an absolute path. GetFullPath throws on an invalid path, so
            // bad input is rejected before anything on disk is touched.
            dir = Path.GetFullPath(pathBox.Text.Trim());
        } catch {
            MessageBox.Show(this, "That install folder is not a valid path.", "PritaLix",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetWorking(true);
        // The Progress object created here captures the UI context, so Report calls from the
        // worker thread update the status label on the UI thread.
        IProgress<string> report = new Progress<string>(message => status.Text = message);
        try {
            // The checkbox is read on the UI thread before Task.Run, so the worker never touches a
            // control.
            bool desktop = desktopChk.Checked;
            await Task.Run(() =>
                Installer.Install(dir, desktopShortcut: desktop, startMenuShortcut: true,
                                  report: message => {
                                      Installer.Log(message);
                                      report.Report(message);
                                  }));

            // Cleared before Close so that the FormClosing handler lets the form close.
            working = false;
            if (launchChk.Checked) {
                // A failed launch is ignored, so the install still counts as done.
                try { Installer.Launch(dir); } catch { /* the user can start it themselves */ }
            }
            DialogResult = DialogResult.OK;
            Close();
        } catch (Exception ex) {
            Installer.Log($"Setup failed: {ex}");
            MessageBox.Show(this, $"Setup failed:\n\n{ex.Message}", "PritaLix",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = $"Setup failed: {ex.Message}";
            // Re-enables the controls so the user can change the folder and try again.
            SetWorking(false);
        }
    }

    private void UninstallClicked(object? sender, EventArgs e)
    {
        // Closes only when the exe was found and its uninstaller was started; the form does not
        // wait for that process.
        if (!working && Installer.Uninstall(pathBox.Text))
            Close();
    }

    private void SetWorking(bool busy)
    {
        working = busy;
        progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        progress.MarqueeAnimationSpeed = busy ? 30 : 0;
        pathBox.Enabled = !busy;
        browseBtn.Enabled = !busy;
        desktopChk.Enabled = !busy;
        launchChk.Enabled = !busy;
        installBtn.Enabled = !busy;
        uninstallBtn.Enabled = !busy;
        cancelBtn.Enabled = !busy;
    }
}
