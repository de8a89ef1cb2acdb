/*
 * Drives the setup wizard form without a user by clicking its buttons by their text and checks
 * what the install leaves in the temp data and desktop folders. Install shows a form, starts the
 * install and pumps messages until the finish buttons appear. Tests that click Launch or Close
 * call PlaceMarkingExe after Install, because the script overwrites the installed dallera.exe
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DalleRa.Installer.Tests {
    // The tests stay in one class, so they never run in parallel: each points the process-wide
    // XDG_DATA_HOME (LocalApplicationData) and XDG_DESKTOP_DIR (DesktopDirectory) at its own
    // temp folder, which keeps the real home untouched.
    public class SetupWizardFormTests : IDisposable {
        /// <summary>
        /// A fresh GUID in "N" format gives each test instance its own folder, so leftovers from
        /// one test never reach another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dallera-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string installDir;
        private readonly string desktopDir;

        public SetupWizardFormTests() {
            // This must match where the wizard installs under LocalApplicationData, since the
            // asserts read the scripts from here.
            installDir = Path.Combine(root, "data", "DalleRa", "CLI");
            desktopDir = Path.Combine(root, "desktop");
            Directory.CreateDirectory(desktopDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktopDir);
        }

        public void Dispose() {
            // Cleanup errors are swallowed so a file still in use cannot fail an otherwise passing
            // test.
            try { Directory.Delete(root, true); } catch {}
        }

        private static Button FindButton(Form form, string text) {
            // Returns null when no button has that text, which is what PumpUntil polls on; throws
            // if two buttons share the text.
            return form.Controls.OfType<Button>().SingleOrDefault(b => b.Text == text);
        }

        /// <summary>
        /// Runs Windows message handling so the form's timers and handlers can advance; on timeout
        /// it returns silently and the caller's assert reports the failure.
        /// </summary>
        private static void PumpUntil(Func<bool> done, int seconds) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static SetupWizardForm Install(SetupWizardForm form) {
            form.Show();
            FindButton(form, "Install Now").PerformClick();
            // The launch button exists only once the install has finished.
            PumpUntil(() => FindButton(form, "Launch App 🚀") != null, 15);
            Assert.NotNull(FindButton(form, "Launch App 🚀"));
            return form;
        }

        // Puts stubs/ first on PATH and a script in the place of the installed dallera.exe (the
        // wizard ships none); the script leaves the returned file when it runs.
        private string PlaceMarkingExe() {
            // Climbs four directories up from the test output folder to reach stubs.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string mark = Path.Combine(root, "launched");
            string exe = Path.Combine(installDir, "dallera.exe");
            File.WriteAllText(exe, "#!/bin/sh\ntouch '" + mark + "'\n");
            // Waiting for chmod makes the script executable before any test clicks Launch.
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return mark;
        }

        [Fact]
        public void InstallNowRunsTheProgressAndWritesBothScripts() {
            SetupWizardForm form = new SetupWizardForm();
            // The label is found by its starting text, before the install rewrites it.
            Label status = form.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Ready to install"));
            var texts = new System.Collections.Generic.List<string>();
            // Records every status change so the number and order of progress steps can be
            // checked.
            status.TextChanged += (s, e) => texts.Add(status.Text);
            Install(form);

            Assert.NotNull(FindButton(form, "Close"));
            Assert.Equal(100, form.Controls.OfType<ProgressBar>().Single().Value);
            // Exactly five status updates are expected, the first beginning with Extracting.
            Assert.Equal(5, texts.Count);
            Assert.StartsWith("Extracting", texts[0]);
            Assert.Contains("Installation Completed", status.Text);
            string batPath = Path.Combine(installDir, "dallera.bat");
            Assert.Contains("cmd.exe /K \"" + Path.Combine(installDir, "dallera.exe") + "\"", File.ReadAllText(batPath));
            Assert.Contains("call \"" + batPath + "\"", File.ReadAllText(Path.Combine(desktopDir, "DalleRa CLI Agent.cmd")));
            form.Close();
        }

        [Fact]
        public void CancelClosesTheWizardAndInstallsNothing() {
            SetupWizardForm form = new SetupWizardForm();
            form.Show();
            FindButton(form, "Cancel").PerformClick();

            Assert.True(form.IsDisposed);
            Assert.False(Directory.Exists(installDir));
            Assert.Empty(Directory.GetFiles(desktopDir));
        }

        [Fact]
        public void InstallWithNoDesktopFolderStillCompletesAndWritesTheBat() {
            // Points the desktop at a folder that is never created, so only the bat can be
            // written.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "no-desktop"));
            SetupWizardForm form = Install(new SetupWizardForm());

            Assert.True(File.Exists(Path.Combine(installDir, "dallera.bat")));
            form.Close();
        }

        [Fact]
        public void LaunchAppRunsTheInstalledExeThroughCmdAndCloses() {
            SetupWizardForm form = Install(new SetupWizardForm());
            string mark = PlaceMarkingExe();
            FindButton(form, "Launch App 🚀").PerformClick();

            Assert.True(form.IsDisposed);
            // The launch runs in another process after the form is disposed, so the marker is
            // polled for.
            PumpUntil(() => File.Exists(mark), 15);
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void CloseAfterInstallClosesAndLaunchesNothing() {
            SetupWizardForm form = Install(new SetupWizardForm());
            string mark = PlaceMarkingExe();
            FindButton(form, "Close").PerformClick();

            Assert.True(form.IsDisposed);
            // A two-second window gives any unwanted launch time to leave its marker.
            PumpUntil(() => File.Exists(mark), 2);
            Assert.False(File.Exists(mark));
        }
    }
}
