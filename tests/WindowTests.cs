/*
 * The window's own jobs, driven as a user drives them: it opens with its controls, names the OS,
 * keeps the startup entry, shows About and closes from File > Exit.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IxmeVio.Tests
{
    /// <summary>
    /// Opens the main window on a freshly reset machine and drives its non-service parts as a user
    /// would, checking labels, boxes, menus and the Run registry value. The OS test rewrites the
    /// CurrentVersion values and opens a new window after each change, because the OS line comes
    /// out different once those values change. The startup test shows the box both writes the Run
    /// value and is set from it when a window opens.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void OpensWithItsControlsAndTheAdministratorHint()
        {
            // All three services are stopped but none is disabled, and no policy is set, so the
            // status reads ACTIVE.
            Desk.Reset("wuauserv demand STOPPED", "bits delayed-auto STOPPED", "dosvc delayed-auto STOPPED");
            using (WinUpdateForm form = Desk.Open())
            {
                Assert.NotNull(Desk.Menu(form, "File", "Refresh Status"));
                Assert.NotNull(Desk.Menu(form, "About"));
                Desk.Find<Label>(form, "IXDALIO");
                Desk.Find<Label>(form, "OS: ");
                Desk.Find<Label>(form, "Status: ACTIVE");
                Assert.True(Desk.Find<CheckBox>(form, "Windows Update Service (wuauserv)").Checked);
                Assert.True(Desk.Find<CheckBox>(form, "Background Transfer & Delivery").Checked);
                Assert.True(Desk.Find<CheckBox>(form, "Group Policy Registry Lock").Checked);
                Assert.False(Desk.Find<CheckBox>(form, "Run on Windows Startup").Checked);
                Desk.Find<Button>(form, "Block Updates");
                Desk.Find<Button>(form, "Enable Updates");
                Desk.Find<TextBox>(form, "=== CURRENT SYSTEM STATUS ===");
                // The tests run as root, whom Mono counts as Administrator.
                Desk.Find<Label>(form, "Running as Administrator (Full Access).");
            }
        }

        [Fact]
        public void OsLineReadsCurrentVersion()
        {
            // The label's suffix follows the OS bitness as the runtime reports it, so the expected
            // text is built the same way.
            string arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            Desk.Reset();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Desk.VersionPath))
            {
                // With CurrentBuild 22631 the label shows Windows 11 Pro although ProductName says
                // Windows 10 Pro. DisplayVersion 23H2 is shown in place of ReleaseId 2009.
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("DisplayVersion", "23H2");
                key.SetValue("ReleaseId", "2009");
                key.SetValue("CurrentBuild", "22631");
            }
            using (WinUpdateForm form = Desk.Open())
                Desk.Find<Label>(form, "OS: Windows 11 Pro (23H2) [Build 22631] - " + arch);

            // Without DisplayVersion, ReleaseId 2009 fills the brackets, and build 19045 keeps the
            // Windows 10 name as given.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Desk.VersionPath))
            {
                key.DeleteValue("DisplayVersion");
                key.SetValue("CurrentBuild", "19045");
                key.SetValue("ProductName", "Windows 10 Home");
            }
            using (WinUpdateForm form = Desk.Open())
                Desk.Find<Label>(form, "OS: Windows 10 Home (2009) [Build 19045] - " + arch);

            // With no CurrentVersion key at all, the label falls back to the runtime's whole OS
            // version string.
            Registry.LocalMachine.DeleteSubKeyTree(Desk.VersionPath);
            using (WinUpdateForm form = Desk.Open())
                Assert.Equal("OS: " + Environment.OSVersion.VersionString, Desk.Find<Label>(form, "OS: ").Text);
        }

        [Fact]
        public void StartupBoxWritesAndDeletesTheRunValue()
        {
            Desk.Reset();
            using (WinUpdateForm form = Desk.Open())
            {
                CheckBox box = Desk.Find<CheckBox>(form, "Run on Windows Startup");
                // Ticking writes the quoted executable path as the IxmeVio value under HKCU Run,
                // and unticking deletes that value.
                box.Checked = true;
                Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(Desk.RunPath).GetValue("IxmeVio"));
                box.Checked = false;
                Assert.Null(Registry.CurrentUser.OpenSubKey(Desk.RunPath).GetValue("IxmeVio"));
            }
            // A value pointing at another program still ticks the box when a window opens.
            Registry.CurrentUser.OpenSubKey(Desk.RunPath, true).SetValue("IxmeVio", "\"elsewhere.exe\"");
            using (WinUpdateForm form = Desk.Open())
                Assert.True(Desk.Find<CheckBox>(form, "Run on Windows Startup").Checked);
        }

        [Fact]
        public void AboutShowsItsTextAndOkClosesIt()
        {
            Desk.Reset();
            using (WinUpdateForm form = Desk.Open())
            {
                // About opens modally, so PerformClick returns only after Act's timer has answered
                // it with OK; no done check is needed.
                var dialogs = Desk.Act(() => Desk.Menu(form, "About").PerformClick());
                string about = Assert.Single(dialogs);
                foreach (string text in new[] { "IXDALIO", "Windows Update Blocker Utility v1.0", "• Data Recovery",
                                                "https://vendor-site.example", "Support Email:", "All Rights Reserved." })
                    Assert.Contains(text, about);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is AboutForm);
            }
        }

        [Fact]
        public void FileExitClosesTheWindow()
        {
            Desk.Reset();
            // There is no using block here, because Exit must dispose the form itself for
            // IsDisposed to pass.
            WinUpdateForm form = Desk.Open();
            Desk.Menu(form, "File", "Exit").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
