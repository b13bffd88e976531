/*
 * The jobs that go through service control (the stubs/cmd.exe stand-in, its state laid in the
 * services folder) and the update policy: status, Block Updates, Enable Updates and their guards.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IxmeVio.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Both arrays use Desk's "name start-type STATE" form. The start types in Running
        /// (wuauserv demand, bits and dosvc delayed-auto) are the ones Enable Updates puts back,
        /// and Blocked is exactly what Block Updates leaves behind.
        /// </summary>
        static readonly string[] Running = { "wuauserv demand RUNNING", "bits delayed-auto RUNNING", "dosvc delayed-auto RUNNING" };
        static readonly string[] Blocked = { "wuauserv disabled STOPPED", "bits disabled STOPPED", "dosvc disabled STOPPED" };

        /// <summary>Clicks the button and waits until the worker has given the buttons back.</summary>
        static List<string> Click(WinUpdateForm form, string button)
        {
            // The button is found once, so the done check polls the same instance the click went
            // to.
            Button b = Desk.Find<Button>(form, button);
            return Desk.Act(() => b.PerformClick(), () => b.Enabled);
        }

        static string Log(WinUpdateForm form)
        {
            // The summary ends its lines as the runtime does, the status with "\r\n": both read as "\n".
            return Desk.Find<TextBox>(form, "===").Text.Replace("\r\n", "\n");
        }

        [Fact]
        public void StatusFollowsServicesAndPolicyAndRefreshes()
        {
            Desk.Reset(Blocked);
            Desk.SetPolicy(1);
            using (WinUpdateForm form = Desk.Open())
            {
                // Find asserts as it searches, so a missing or differently worded status label
                // fails here. All three services disabled with NoAutoUpdate = 1 reads as
                // PROTECTED.
                Desk.Find<Label>(form, "Status: PROTECTED (Windows Updates are BLOCKED)");
                Assert.Contains("Windows Update (wuauserv)  : Disabled (Stopped)", Log(form));
                Assert.Contains("Group Policy (NoAutoUpdate): Blocked (1)", Log(form));
                Assert.Contains("Run on Startup             : Disabled", Log(form));
                Assert.Contains("Admin Privileges           : Yes", Log(form));

                // These changes are made behind the window's back, so the label and summary only
                // change after Refresh Status reads services and policy again.
                Desk.SetService("wuauserv demand RUNNING");
                Desk.SetPolicy(0);
                Desk.Menu(form, "File", "Refresh Status").PerformClick();
                Desk.Find<Label>(form, "Status: ACTIVE (Windows Updates are ENABLED)");
                Assert.Contains("Windows Update (wuauserv)  : Enabled (Running)", Log(form));
                Assert.Contains("Group Policy (NoAutoUpdate): Allowed (0)", Log(form));

                // The policy key stays but its value goes, and the summary then reports Not Set
                // rather than a number.
                Registry.LocalMachine.OpenSubKey(Desk.PolicyPath, true).DeleteValue("NoAutoUpdate");
                Desk.Menu(form, "File", "Refresh Status").PerformClick();
                Assert.Contains("Group Policy (NoAutoUpdate): Not Set", Log(form));
            }
        }

        [Fact]
        public void BlockDisablesAndStopsEverythingTicked()
        {
            Desk.Reset(Running);
            using (WinUpdateForm form = Desk.Open())
            {
                Assert.Empty(Click(form, "Block Updates"));
                Assert.Equal("disabled STOPPED", Desk.Service("wuauserv"));
                Assert.Equal("disabled STOPPED", Desk.Service("bits"));
                Assert.Equal("disabled STOPPED", Desk.Service("dosvc"));
                // Desk.Policy returns the boxed value, so this passes only for an int 1. The next
                // line checks it was written as a DWord and not as a string.
                Assert.Equal(1, Desk.Policy());
                Assert.Equal(RegistryValueKind.DWord, Registry.LocalMachine.OpenSubKey(Desk.PolicyPath).GetValueKind("NoAutoUpdate"));
                Desk.Find<Label>(form, "Status: PROTECTED");
                // The report has one [OK] line per ticked component, in the order wuauserv, BITS,
                // dosvc, policy. A blank line follows, and then the status summary, which is
                // rebuilt after the job.
                Assert.StartsWith("=== BLOCKING WINDOWS UPDATES ===\n" +
                                  "[OK] Windows Update (wuauserv) stopped & disabled.\n" +
                                  "[OK] BITS stopped & disabled.\n" +
                                  "[OK] Delivery Optimization (dosvc) disabled.\n" +
                                  "[OK] Registry Policy 'NoAutoUpdate = 1' applied.\n\n" +
                                  "=== CURRENT SYSTEM STATUS ===\n" +
                                  "Windows Update (wuauserv)  : Disabled (Stopped)", Log(form));
                Desk.Find<Label>(form, "Windows Updates blocked.");
            }
        }

        [Fact]
        public void BlockSkipsAMissingDosvcAndWarnsOfAMissingBits()
        {
            Desk.Reset(Running);
            // A missing dosvc is skipped without a log line or a dialog. A missing bits, tried
            // next, does raise a warning.
            Desk.RemoveService("dosvc");
            using (WinUpdateForm form = Desk.Open())
            {
                Assert.Empty(Click(form, "Block Updates"));
                Assert.Equal("disabled STOPPED", Desk.Service("bits"));
                Assert.DoesNotContain("dosvc", Log(form));

                // wuauserv is set running again, so the second block also shows that it is still
                // disabled even though bits fails.
                Desk.SetService("wuauserv demand RUNNING");
                Desk.RemoveService("bits");
                string warning = Assert.Single(Click(form, "Block Updates"));
                Assert.StartsWith("Partial Warning - IxdaLio", warning);
                Assert.Contains("• BITS service could not be disabled.", warning);
                Assert.Equal("disabled STOPPED", Desk.Service("wuauserv"));
            }
        }

        /// <summary>
        /// Enable puts every start type back, but it starts only wuauserv and bits; dosvc stays
        /// STOPPED.
        /// </summary>
        [Fact]
        public void EnableRestoresStartTypesStartsServicesAndRemovesThePolicy()
        {
            Desk.Reset(Blocked);
            Desk.SetPolicy(1);
            using (WinUpdateForm form = Desk.Open())
            {
                Assert.Empty(Click(form, "Enable Updates"));
                Assert.Equal("demand RUNNING", Desk.Service("wuauserv"));
                Assert.Equal("delayed-auto RUNNING", Desk.Service("bits"));
                Assert.Equal("delayed-auto STOPPED", Desk.Service("dosvc"));
                // Null here means the NoAutoUpdate value is gone, whether or not its key remains.
                Assert.Null(Desk.Policy());
                Desk.Find<Label>(form, "Status: ACTIVE");
                Assert.StartsWith("=== ENABLING WINDOWS UPDATES ===\n" +
                                  "[OK] Windows Update (wuauserv) enabled & started.\n" +
                                  "[OK] BITS restored.\n" +
                                  "[OK] Delivery Optimization (dosvc) restored.\n" +
                                  "[OK] Registry Policy 'NoAutoUpdate' removed.\n\n" +
                                  "=== CURRENT SYSTEM STATUS ===\n" +
                                  "Windows Update (wuauserv)  : Enabled (Running)\n" +
                                  "Group Policy (NoAutoUpdate): Not Set", Log(form));
            }
        }

        [Fact]
        public void OnlyTickedComponentsChangeAndNoneTickedIsRefused()
        {
            Desk.Reset(Running);
            using (WinUpdateForm form = Desk.Open())
            {
                Desk.Find<CheckBox>(form, "Windows Update Service").Checked = false;
                Desk.Find<CheckBox>(form, "Background Transfer").Checked = false;
                Desk.Find<CheckBox>(form, "Group Policy Registry Lock").Checked = false;
                // With nothing ticked, the job refuses through a dialog before it touches
                // anything, so the policy is still unset afterwards.
                string refusal = Assert.Single(Click(form, "Block Updates"));
                Assert.Contains("Please select at least one component.", refusal);
                Assert.Null(Desk.Policy());

                Desk.Find<CheckBox>(form, "Group Policy Registry Lock").Checked = true;
                // With only the policy ticked, the policy value is written while all three service
                // files keep their Running states.
                Assert.Empty(Click(form, "Block Updates"));
                Assert.Equal(1, Desk.Policy());
                Assert.Equal("demand RUNNING", Desk.Service("wuauserv"));
                Assert.Equal("delayed-auto RUNNING", Desk.Service("bits"));
                Assert.Equal("delayed-auto RUNNING", Desk.Service("dosvc"));
            }
        }
    }
}
