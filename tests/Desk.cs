/*
 * What the tests share: a temporary machine for the program (its own registry store, the folder of
 * services that the stubs/cmd.exe stand-in serves, stubs/ first on PATH), and a user's hands on the
 * real windows: open them, find controls by their text, click, and answer modal dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one registry store and one services folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeVio.Tests
{
    static class Desk
    {
        public const string RunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string PolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        public const string VersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        static readonly string Root = Path.Combine(Path.GetTempPath(), "ixmevio-tests");
        static readonly string Services = Path.Combine(Root, "services");

        static Desk()
        {
            // What an earlier run left is cleared before anything reads it.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            // Mono keeps HKLM under MONO_REGISTRY_PATH; HKCU lies under HOME, which Mono reads once
            // when it starts, so its user store is pointed at the temporary folder directly.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "machine"));
            typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, Path.Combine(Root, "user"));
            Environment.SetEnvironmentVariable("STUB_SERVICES", Services);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe"))) dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Lays a fresh machine: an empty Run key as every Windows user has, no other keys, and the
        /// services given as "name start-type STATE" (for example "bits delayed-auto RUNNING").
        /// </summary>
        public static void Reset(params string[] services)
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE", false);
            Registry.CurrentUser.CreateSubKey(RunPath).Close();
            if (Directory.Exists(Services)) Directory.Delete(Services, true);
            Directory.CreateDirectory(Services);
            foreach (string line in services) SetService(line);
        }

        public static void SetService(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            File.WriteAllText(Path.Combine(Services, parts[0]), parts[1] + "\n");
        }

        public static string Service(string name)
        {
            return File.ReadAllText(Path.Combine(Services, name)).Trim();
        }

        public static void RemoveService(string name)
        {
            File.Delete(Path.Combine(Services, name));
        }

        public static object Policy()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyPath))
                return key == null ? null : key.GetValue("NoAutoUpdate");
        }

        public static void SetPolicy(int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyPath))
                key.SetValue("NoAutoUpdate", value, RegistryValueKind.DWord);
        }

        /// <summary>Opens the main window as Main does and lets it paint.</summary>
        public static WinUpdateForm Open()
        {
            WinUpdateForm form = new WinUpdateForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>The first control of type T, at any depth, whose text starts with the given one.</summary>
        public static T Find<T>(Control root, string text) where T : Control
        {
            T found = All(root).OfType<T>().FirstOrDefault(c => c.Text.StartsWith(text));
            Assert.True(found != null, "no " + typeof(T).Name + " \"" + text + "\" in " + root.Text);
            return found;
        }

        static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public static ToolStripMenuItem Menu(Form form, string name, string item = null)
        {
            ToolStripMenuItem menu = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == name);
            return item == null ? menu : menu.DropDownItems.OfType<ToolStripMenuItem>().Single(m => m.Text == item);
        }

        /// <summary>
        /// Does what a user does, then pumps messages until done holds. Each modal dialog that opens
        /// meanwhile is answered with OK, and its texts (title, controls, and the message that Mono's
        /// message box keeps in a field) are returned, one string a dialog.
        /// </summary>
        public static List<string> Act(Action act, Func<bool> done = null)
        {
            List<string> dialogs = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && answered.Add(f)).ToList())
                {
                    IEnumerable<string> fields = dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(dialog));
                    dialogs.Add(string.Join("\n", new[] { dialog.Text }.Concat(All(dialog).Select(c => c.Text)).Concat(fields)));
                    Find<Button>(dialog, "OK").PerformClick();
                }
            };
            timer.Start();
            try
            {
                act();
                DateTime until = DateTime.Now.AddSeconds(60);
                while (done != null && !done())
                {
                    Assert.True(DateTime.Now < until, "timed out waiting");
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            finally { timer.Dispose(); }
            return dialogs;
        }
    }
}
