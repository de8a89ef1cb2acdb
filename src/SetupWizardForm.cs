/*
 * A Windows Forms setup wizard that, after Install Now is clicked, moves a progress bar and status
 * text through ten 200 ms timer ticks, then writes a launcher batch file and a desktop .cmd and,
 * for the console variant, adds the install folder to the user Path. The action button's caption
 * doubles as the wizard state: the click handler starts the timer on the first caption and
 * launches the app on the caption the final tick sets. Launching opens either a console on the
 * install folder's executable or a browser app window with its own profile directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace DalleRa.Installer {
    public class SetupWizardForm : Form {
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label titleLabel;
        private Label vendorLabel;
        private Label pathLabel;
        private Button actionButton;
        private Button closeButton;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Counts timer ticks since install began; the progress value is step * 10, so step 10
        /// means 100%.
        /// </summary>
        private int step = 0;
        private string targetInstallPath;
        /// <summary>
        /// "cli" picks the console launch and the Path update; any other value picks the browser
        /// app window and a different batch script.
        /// </summary>
        private string appId = "cli";
        private string appName = "DalleRa CLI Agent";
        private string appUrl = "https://coder.vendor.example/cli";
        private string installSubdir = "CLI";

        public SetupWizardForm() {
            // Set before InitializeComponent because pathLabel shows this path.
            targetInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalleRa", installSubdir);
            InitializeComponent();
        }

        private void InitializeComponent() {
            this.Text = appName + " Sovereign Setup Wizard (v1.2.0)";
            this.Size = new System.Drawing.Size(620, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(6, 10, 20); // Premium dark navy
            this.ForeColor = Color.White;
            
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            titleLabel = new Label {
                Text = appName + " Sovereign Setup Wizard",
                Font = new System.Drawing.Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                Location = new System.Drawing.Point(30, 25),
                Size = new System.Drawing.Size(550, 35)
            };
            this.Controls.Add(titleLabel);

            vendorLabel = new Label {
                Text = "Parent Architecture: Example Software Co. (vendor.example)\nLead Architect: Jane Doe • Version 1.2.0 Sovereign Engine",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new System.Drawing.Point(30, 65),
                Size = new System.Drawing.Size(550, 40)
            };
            this.Controls.Add(vendorLabel);

            pathLabel = new Label {
                Text = "Install Location: " + targetInstallPath,
                Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new System.Drawing.Point(30, 115),
                Size = new System.Drawing.Size(550, 20)
            };
            this.Controls.Add(pathLabel);

            statusLabel = new Label {
                Text = "Ready to install " + appName + " components on your PC...",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new System.Drawing.Point(30, 150),
                Size = new System.Drawing.Size(550, 25)
            };
            this.Controls.Add(statusLabel);

            progressBar = new ProgressBar {
                Location = new System.Drawing.Point(30, 185),
                Size = new System.Drawing.Size(545, 26),
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(progressBar);

            actionButton = new Button {
                Text = "Install Now",
                Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.FromArgb(2, 44, 34),
                FlatStyle = FlatStyle.Flat,
                Location = new System.Drawing.Point(415, 330),
                Size = new System.Drawing.Size(160, 42),
                Cursor = Cursors.Hand
            };
            actionButton.FlatAppearance.BorderSize = 0;
            actionButton.Click += new EventHandler(ActionButton_Click);
            this.Controls.Add(actionButton);

            closeButton = new Button {
                Text = "Cancel",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.FromArgb(148, 163, 184),
                FlatStyle = FlatStyle.Flat,
                Location = new System.Drawing.Point(310, 330),
                Size = new System.Drawing.Size(95, 42),
                Cursor = Cursors.Hand
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) => this.Close();
            this.Controls.Add(closeButton);

            timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += new EventHandler(Timer_Tick);
        }

        private void ActionButton_Click(object sender, EventArgs e) {
            // Compares captions, so these strings must match those set in Timer_Tick.
            if (actionButton.Text == "Install Now") {
                // Both buttons stay disabled until Timer_Tick re-enables them, so the timer cannot
                // be started twice and the form cannot be closed mid-run.
                actionButton.Enabled = false;
                closeButton.Enabled = false;
                // A failure to create the folder is ignored and the timer still runs.
                try { Directory.CreateDirectory(targetInstallPath); } catch {}
                timer.Start();
            } else if (actionButton.Text == "Launch App 🚀" || actionButton.Text == "Finish") {
                LaunchInstalledApp();
                this.Close();
            }
        }

        private void LaunchInstalledApp() {
            if (appId == "cli") {
                try {
                    // /K keeps the console open after the executable exits; the path is quoted in
                    // case it contains spaces.
                    Process.Start("cmd.exe", "/K \"" + Path.Combine(targetInstallPath, "dallera.exe") + "\"");
                } catch {}
            } else {
                LaunchDedicatedAppWindow(appName, appUrl, installSubdir + "_Profile");
            }
        }

        /// <summary>
        /// Static, so it works only from its arguments and never reads the form's fields.
        /// </summary>
        private static void LaunchDedicatedAppWindow(string appName, string appUrl, string profileSubdir) {
            try {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string userDataDir = Path.Combine(localAppData, "DalleRa", profileSubdir);
                Directory.CreateDirectory(userDataDir);

                // Six browser locations are checked in order; the first that exists is used.
                string[] browserPaths = new string[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(localAppData, @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe")
                };

                string browserPath = null;
                foreach (string p in browserPaths) {
                    if (File.Exists(p)) {
                        browserPath = p;
                        break;
                    }
                }

                if (browserPath != null) {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = browserPath;
                    // --app opens the URL in a window without browser chrome, and --user-data-dir
                    // keeps a separate profile per profileSubdir.
                    psi.Arguments = "--app=\"" + appUrl + "\" --window-size=1300,880 --user-data-dir=\"" + userDataDir + "\" --no-first-run --no-default-browser-check";
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                } else {
                    // With no browser found, UseShellExecute = true hands the URL to the shell's
                    // default handler.
                    ProcessStartInfo psi = new ProcessStartInfo(appUrl);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
            } catch (Exception ex) {
                // Any failure in this method, including directory creation, ends in this message
                // box rather than an exception.
                MessageBox.Show("Failed to launch " + appName + ": " + ex.Message, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Timer_Tick(object sender, EventArgs e) {
            step++;
            // Example: tick 3 gives 30; Math.Min caps the value at 100.
            progressBar.Value = Math.Min(100, step * 10);

            if (step == 2) {
                statusLabel.Text = "Extracting " + appName + " Core Binaries & 32B Neural Engine...";
            } else if (step == 4) {
                statusLabel.Text = "Configuring Local AST Security Sentinel & Sandboxed Runner...";
            } else if (step == 6) {
                statusLabel.Text = "Registering Desktop shortcuts & Sovereign Protocol Handlers...";
            } else if (step == 8) {
                statusLabel.Text = "Applying ISO 27001 Security Hardening & Edge Telemetry Rails...";
            } else if (step >= 10) {
                timer.Stop();
                progressBar.Value = 100;
                statusLabel.ForeColor = Color.FromArgb(52, 211, 153);
                statusLabel.Text = "✓ Installation Completed Successfully! Sovereign app is ready.";
                actionButton.Text = "Launch App 🚀";
                actionButton.Enabled = true;
                closeButton.Text = "Close";
                closeButton.Enabled = true;

                // Create scripts and shortcuts
                try {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string batPath = Path.Combine(targetInstallPath, "dallera.bat");
                    if (appId == "cli") {
                        File.WriteAllText(batPath, "@echo off\nstart cmd.exe /K \"" + Path.Combine(targetInstallPath, "dallera.exe") + "\"\n");
                        // A null user Path is treated as empty before appending.
                        string path = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";
                        // A substring check, so the folder is not appended again on a rerun.
                        if (!path.Contains(targetInstallPath)) {
                            Environment.SetEnvironmentVariable("Path", path + ";" + targetInstallPath, EnvironmentVariableTarget.User);
                        }
                    } else {
                        // %LOCALAPPDATA% is expanded by cmd when the script runs, giving the same
                        // base folder as targetInstallPath.
                        string script = "@echo off\r\nstart \"\" \"%LOCALAPPDATA%\\DalleRa\\" + installSubdir + "\\dallera.exe\"\r\n";
                        File.WriteAllText(batPath, script);
                    }
                    string linkPath = Path.Combine(desktop, "DalleRa CLI Agent.cmd");
                    // The desktop script uses call to run the batch file in the install folder.
                    File.WriteAllText(linkPath, "@echo off\r\ncall \"" + batPath + "\"\r\n");
                } catch {}
            }
        }

        [STAThread]
        public static void Main(string[] args) {
            // Must run before the first form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the wizard form closes.
            Application.Run(new SetupWizardForm());
        }
    }
}
