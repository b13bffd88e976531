/*
 * Runs a single Windows Forms window that reads and changes whether the OS update machinery can
 * run. Service changes go through sc and net commands in hidden cmd.exe processes, while the
 * update policy and the per-user startup entry are written directly to the registry. The
 * constructor builds every control, then calls CheckStatus to fill the banner and log. The Block
 * and Enable buttons call ApplyAction, which does its slow work on a background thread and
 * marshals back to the UI thread to refresh the status and re-enable the buttons. The startup
 * checkbox writes to the registry the moment it is toggled, separately from the buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxmeVio
{
    /// <summary>
    /// Main window and program entry point, holding every control as a field so the status and
    /// action methods can update them after construction.
    /// </summary>
    public class WinUpdateForm : Form
    {
        private CheckBox chkWuauserv, chkBits, chkRegistry, chkStartup;
        private Button btnBlock, btnEnable;
        private TextBox txtLog;
        private Label lblStatus, lblCurrentState, lblOsInfo;
        /// <summary>
        /// Loaded once in the constructor and shared with the about dialog; it stays null if both
        /// icon sources fail.
        /// </summary>
        private Icon appIcon = null;
        /// <summary>
        /// Guards ApplyAction against a second run while a worker thread is still changing
        /// services; it is set and cleared only on the UI thread.
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER, so enabling startup affects only the current
        /// account and needs no elevation.
        /// </summary>
        private const string StartupRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupAppName = "IxmeVio";

        public WinUpdateForm()
        {
            // A logo.ico in the current working directory takes priority over the icon embedded in
            // the executable, and any load failure leaves appIcon null without stopping startup.
            try
            {
                if (File.Exists("logo.ico")) appIcon = new Icon("logo.ico");
                else appIcon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch { }

            this.Text = "IxdaLio - Windows Update Blocker";
            this.Size = new System.Drawing.Size(495, 610);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.White;
            if (appIcon != null) this.Icon = appIcon;

            MenuStrip menuStrip = new MenuStrip();
            menuStrip.BackColor = Color.White;
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            ToolStripMenuItem refreshItem = new ToolStripMenuItem("Refresh Status");
            refreshItem.Click += (s, e) => CheckStatus();
            ToolStripMenuItem exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => this.Close();
            fileMenu.DropDownItems.Add(refreshItem);
            fileMenu.DropDownItems.Add(exitItem);

            ToolStripMenuItem aboutMenu = new ToolStripMenuItem("About");
            aboutMenu.Click += (s, e) => {
                using (AboutForm af = new AboutForm(appIcon)) {
                    af.ShowDialog(this);
                }
            };

            menuStrip.Items.Add(fileMenu);
            menuStrip.Items.Add(aboutMenu);
            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);

            Panel headerPanel = new Panel();
            headerPanel.BackColor = Color.FromArgb(15, 45, 95);
            // The header starts at y 24 so it sits just below the menu strip instead of being
            // covered by it.
            headerPanel.Location = new Point(0, 24);
            headerPanel.Size = new System.Drawing.Size(495, 68);
            this.Controls.Add(headerPanel);

            Label lblTitle = new Label();
            lblTitle.Text = "IXDALIO";
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            lblTitle.Location = new Point(20, 10);
            lblTitle.AutoSize = true;
            headerPanel.Controls.Add(lblTitle);

            Label lblSubTitle = new Label();
            lblSubTitle.Text = "Windows Update Blocker & Controller (Free Edition)";
            lblSubTitle.UseMnemonic = false;
            lblSubTitle.ForeColor = Color.FromArgb(200, 215, 240);
            lblSubTitle.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblSubTitle.Location = new Point(22, 40);
            lblSubTitle.AutoSize = true;
            headerPanel.Controls.Add(lblSubTitle);

            lblOsInfo = new Label();
            lblOsInfo.Text = "OS: " + GetWindowsVersion();
            lblOsInfo.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            lblOsInfo.ForeColor = Color.FromArgb(60, 70, 85);
            lblOsInfo.Location = new Point(24, 102);
            lblOsInfo.Size = new System.Drawing.Size(430, 20);
            this.Controls.Add(lblOsInfo);

            lblCurrentState = new Label();
            lblCurrentState.Text = "Checking Windows Update status...";
            lblCurrentState.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblCurrentState.BackColor = Color.FromArgb(240, 244, 248);
            lblCurrentState.ForeColor = Color.FromArgb(15, 45, 95);
            lblCurrentState.TextAlign = ContentAlignment.MiddleLeft;
            lblCurrentState.Padding = new Padding(10, 0, 0, 0);
            lblCurrentState.Location = new Point(24, 128);
            lblCurrentState.Size = new System.Drawing.Size(428, 32);
            this.Controls.Add(lblCurrentState);

            Label lblSelectTitle = new Label();
            lblSelectTitle.Text = "Select components to control:";
            lblSelectTitle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblSelectTitle.ForeColor = Color.FromArgb(30, 30, 30);
            lblSelectTitle.Location = new Point(24, 172);
            lblSelectTitle.AutoSize = true;
            this.Controls.Add(lblSelectTitle);

            // Control Checkboxes
            chkWuauserv = CreateCheckBox("Windows Update Service (wuauserv)", 26, 202, true);
            // This single box controls both the BITS service and, where it exists, the dosvc
            // service.
            chkBits = CreateCheckBox("Background Transfer & Delivery (BITS / DoSvc)", 26, 228, true);
            chkRegistry = CreateCheckBox("Group Policy Registry Lock (Disable Auto-Update)", 26, 254, true);

            // Startup Checkbox
            chkStartup = CreateCheckBox("Run on Windows Startup (Keep Protection Active)", 26, 280, IsStartupEnabled());
            // The handler is attached only after Checked has been set from the registry, so
            // building the box does not rewrite the Run key; every later click writes or deletes
            // the entry at once.
            chkStartup.CheckedChanged += (s, e) => ToggleStartup(chkStartup.Checked);

            this.Controls.Add(chkWuauserv);
            this.Controls.Add(chkBits);
            this.Controls.Add(chkRegistry);
            this.Controls.Add(chkStartup);

            btnBlock = new Button();
            btnBlock.Text = "Block Updates";
            btnBlock.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnBlock.BackColor = Color.FromArgb(15, 45, 95);
            btnBlock.ForeColor = Color.White;
            btnBlock.FlatStyle = FlatStyle.Flat;
            btnBlock.FlatAppearance.BorderSize = 0;
            btnBlock.Location = new Point(24, 318);
            btnBlock.Size = new System.Drawing.Size(208, 38);
            btnBlock.Cursor = Cursors.Hand;
            btnBlock.Click += (s, e) => ApplyAction(true);
            this.Controls.Add(btnBlock);

            btnEnable = new Button();
            btnEnable.Text = "Enable Updates";
            btnEnable.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnEnable.BackColor = Color.FromArgb(242, 247, 255);
            btnEnable.ForeColor = Color.FromArgb(15, 45, 95);
            btnEnable.FlatStyle = FlatStyle.Flat;
            btnEnable.FlatAppearance.BorderColor = Color.FromArgb(15, 45, 95);
            btnEnable.FlatAppearance.BorderSize = 1;
            btnEnable.Location = new Point(244, 318);
            btnEnable.Size = new System.Drawing.Size(208, 38);
            btnEnable.Cursor = Cursors.Hand;
            btnEnable.Click += (s, e) => ApplyAction(false);
            this.Controls.Add(btnEnable);

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.TabStop = false;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            txtLog.BackColor = Color.FromArgb(248, 250, 252);
            txtLog.ForeColor = Color.FromArgb(35, 35, 35);
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.Location = new Point(24, 368);
            txtLog.Size = new System.Drawing.Size(428, 165);
            this.Controls.Add(txtLog);

            lblStatus = new Label();
            // The elevation check here only chooses the hint text and colour, and ApplyAction
            // checks again before it changes anything.
            lblStatus.Text = IsAdmin() ? "Running as Administrator (Full Access)." : "Tip: Right-click -> Run as Administrator for full control.";
            lblStatus.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            lblStatus.ForeColor = IsAdmin() ? Color.FromArgb(40, 140, 60) : Color.FromArgb(180, 80, 0);
            lblStatus.Location = new Point(24, 542);
            lblStatus.Size = new System.Drawing.Size(428, 20);
            this.Controls.Add(lblStatus);

            // CheckStatus has to run last because it writes to lblCurrentState and txtLog, which
            // must already exist.
            CheckStatus();
            this.ActiveControl = btnBlock;
        }

        private CheckBox CreateCheckBox(string text, int x, int y, bool isChecked)
        {
            return new CheckBox() {
                Text = text, UseMnemonic = false, Checked = isChecked,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(40, 40, 40), Location = new Point(x, y), AutoSize = true
            };
        }

        /// <summary>
        /// Builds a readable OS description from the CurrentVersion registry values and falls back
        /// to the runtime's version string if the key is missing or any read throws.
        /// </summary>
        private string GetWindowsVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string prod = key.GetValue("ProductName") != null ? key.GetValue("ProductName").ToString() : "Windows";
                        string disp = key.GetValue("DisplayVersion") != null ? key.GetValue("DisplayVersion").ToString() : "";
                        // DisplayVersion is preferred, and ReleaseId is used only when
                        // DisplayVersion is absent or empty.
                        if (string.IsNullOrEmpty(disp) && key.GetValue("ReleaseId") != null) disp = key.GetValue("ReleaseId").ToString();
                        string bld = key.GetValue("CurrentBuild") != null ? key.GetValue("CurrentBuild").ToString() : "0";

                        int bNum = 0;
                        int.TryParse(bld, out bNum);
                        // Relabels systems that still report the older product name. For example,
                        // ProductName "Windows 10 Pro" with CurrentBuild "22631" parses to 22631,
                        // which is at least 22000, so the result becomes "Windows 11 Pro". A
                        // non-numeric build leaves bNum at 0 and the name unchanged.
                        if (bNum >= 22000 && prod.Contains("Windows 10")) prod = prod.Replace("Windows 10", "Windows 11");

                        string arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                        // With no display version the parentheses are left out, giving for example
                        // "Windows 11 Pro [Build 22631] - 64-bit".
                        string versionStr = !string.IsNullOrEmpty(disp) ? $" ({disp})" : "";
                        return $"{prod}{versionStr} [Build {bld}] - {arch}";
                    }
                }
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Tests whether the current process token is in the local Administrators role, and reports
        /// false on any error.
        /// </summary>
        private bool IsAdmin()
        {
            try {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal pr = new WindowsPrincipal(id);
                return pr.IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// Reports only that a value with this name exists in the Run key. It does not check that
        /// the stored path points to this executable.
        /// </summary>
        private bool IsStartupEnabled()
        {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupRegPath, false)) {
                    if (key != null && key.GetValue(StartupAppName) != null) return true;
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Writes the executable path in quotes so a path containing spaces still starts correctly
        /// at logon. Removing an entry that is already absent does nothing, because DeleteValue is
        /// called with throwOnMissingValue set to false. If the Run key itself is missing, nothing
        /// is written and no message appears.
        /// </summary>
        private void ToggleStartup(bool enable)
        {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupRegPath, true)) {
                    if (key != null) {
                        if (enable) key.SetValue(StartupAppName, "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                        else key.DeleteValue(StartupAppName, false);
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show("Failed to update Windows Startup setting:\n" + ex.Message, "IxdaLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Treats the service as present unless the sc query output contains "1060", so an empty
        /// result from a failed RunCmd also counts as present.
        /// </summary>
        private bool ServiceExists(string serviceName)
        {
            return !RunCmd("sc query " + serviceName).Contains("1060");
        }

        /// <summary>
        /// Runs on the UI thread and waits for two sc processes, then replaces the whole log text.
        /// The banner depends only on the start type of wuauserv; the policy value and the BITS
        /// state appear in the log but never change the banner.
        /// </summary>
        private void CheckStatus()
        {
            string wuaInfo = RunCmd("sc qc wuauserv");
            // sc qc prints the configured start type, and any occurrence of DISABLED in its
            // output, in any case, marks updates as blocked.
            bool isDisabled = wuaInfo.ToUpper().Contains("DISABLED");
            string registryState = "Not Set";
            try {
                using (RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU")) {
                    if (policyKey != null) {
                        object val = policyKey.GetValue("NoAutoUpdate");
                        // Only the string "1" counts as blocked, so a value such as 2 is shown as
                        // "Allowed (0)" and a missing value or key stays "Not Set".
                        if (val != null) registryState = val.ToString() == "1" ? "Blocked (1)" : "Allowed (0)";
                    }
                }
            } catch { }

            if (isDisabled) {
                lblCurrentState.Text = "Status: PROTECTED (Windows Updates are BLOCKED)";
                lblCurrentState.BackColor = Color.FromArgb(225, 245, 230);
                lblCurrentState.ForeColor = Color.FromArgb(25, 110, 45);
            } else {
                lblCurrentState.Text = "Status: ACTIVE (Windows Updates are ENABLED)";
                lblCurrentState.BackColor = Color.FromArgb(255, 238, 235);
                lblCurrentState.ForeColor = Color.FromArgb(180, 40, 40);
            }

            // Running means the service is running now, separate from whether its start type is
            // disabled.
            string runState = RunCmd("sc query wuauserv").Contains("RUNNING") ? "Running" : "Stopped";
            txtLog.Text = $"=== CURRENT SYSTEM STATUS ===\r\n" +
                          $"Windows Update (wuauserv)  : {(isDisabled ? "Disabled" : "Enabled")} ({runState})\r\n" +
                          $"Group Policy (NoAutoUpdate): {registryState}\r\n" +
                          $"Run on Startup             : {(IsStartupEnabled() ? "Enabled" : "Disabled")}\r\n" +
                          $"Admin Privileges           : {(IsAdmin() ? "Yes" : "No (Limited)")}";
        }

        /// <summary>
        /// Validates the state, then copies the choices and hands the service and registry work to
        /// a background thread so the window keeps responding while net and sc commands wait.
        /// </summary>
        private void ApplyAction(bool block)
        {
            // A click that arrives while a worker is still running is ignored rather than queued.
            if (isBusy) return;
            if (!IsAdmin()) {
                MessageBox.Show("Please right-click the app and select 'Run as administrator' to modify Windows Update services and policies.", 
                                "Administrator Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The startup box is not part of this check, because it acts on its own when toggled.
            if (!chkWuauserv.Checked && !chkBits.Checked && !chkRegistry.Checked) {
                MessageBox.Show("Please select at least one component.", "IxdaLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            isBusy = true;
            btnBlock.Enabled = false;
            btnEnable.Enabled = false;
            lblStatus.Text = block ? "Blocking Windows Updates, please wait..." : "Enabling Windows Updates, please wait...";

            // The checkbox values are read here on the UI thread because the worker thread must
            // not touch controls.
            bool doWua = chkWuauserv.Checked;
            bool doBits = chkBits.Checked;
            bool doReg = chkRegistry.Checked;

            Thread worker = new Thread(delegate () {
                StringBuilder sb = new StringBuilder();
                List<string> errors = new List<string>();

                sb.AppendLine(block ? "=== BLOCKING WINDOWS UPDATES ===" : "=== ENABLING WINDOWS UPDATES ===");

                if (doWua) {
                    if (block) {
                        // The net stop result is ignored, and success is judged only by whether
                        // the sc config output contains SUCCESS.
                        RunCmd("net stop wuauserv /y");
                        string res = RunCmd("sc config wuauserv start= disabled");
                        if (res.ToUpper().Contains("SUCCESS")) sb.AppendLine("[OK] Windows Update (wuauserv) stopped & disabled.");
                        else { sb.AppendLine("[WARN] wuauserv could not be disabled."); errors.Add("Windows Update Service (wuauserv) could not be disabled."); }
                    } else {
                        // The start type is changed before starting the service, because net start
                        // cannot start a service whose start type is still disabled.
                        string res = RunCmd("sc config wuauserv start= demand");
                        RunCmd("net start wuauserv");
                        if (res.ToUpper().Contains("SUCCESS")) sb.AppendLine("[OK] Windows Update (wuauserv) enabled & started.");
                        else { sb.AppendLine("[WARN] wuauserv could not be enabled."); errors.Add("Windows Update Service (wuauserv) could not be enabled."); }
                    }
                }

                if (doBits) {
                    if (block) {
                        RunCmd("net stop bits /y");
                        string res = RunCmd("sc config bits start= disabled");
                        // A BITS failure is logged only through the errors list, and dosvc results
                        // are never added to errors, so they cannot trigger the warning box.
                        if (res.ToUpper().Contains("SUCCESS")) sb.AppendLine("[OK] BITS stopped & disabled."); else errors.Add("BITS service could not be disabled.");
                        if (ServiceExists("dosvc")) {
                            RunCmd("net stop dosvc /y");
                            string res2 = RunCmd("sc config dosvc start= disabled");
                            if (res2.ToUpper().Contains("SUCCESS")) sb.AppendLine("[OK] Delivery Optimization (dosvc) disabled.");
                        }
                    } else {
                        // Restoring sets delayed-auto, not the manual start used for wuauserv.
                        string res = RunCmd("sc config bits start= delayed-auto");
                        RunCmd("net start bits");
                        if (res.ToUpper().Contains("SUCCESS")) sb.AppendLine("[OK] BITS restored."); else errors.Add("BITS service could not be restored.");
                        if (ServiceExists("dosvc")) {
                            RunCmd("sc config dosvc start= delayed-auto");
                            // This line is logged whatever the sc result was.
                            sb.AppendLine("[OK] Delivery Optimization (dosvc) restored.");
                        }
                    }
                }

                if (doReg) {
                    try {
                        // CreateSubKey creates any missing part of the policy path and opens it
                        // for writing. When enabling, the key is left in place and only the value
                        // is removed, which CheckStatus then reports as Not Set.
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU")) {
                            if (key != null) {
                                if (block) {
                                    key.SetValue("NoAutoUpdate", 1, RegistryValueKind.DWord);
                                    sb.AppendLine("[OK] Registry Policy 'NoAutoUpdate = 1' applied.");
                                } else {
                                    key.DeleteValue("NoAutoUpdate", false);
                                    sb.AppendLine("[OK] Registry Policy 'NoAutoUpdate' removed.");
                                }
                            }
                        }
                    } catch (Exception ex) {
                        sb.AppendLine("[ERROR] Registry update failed: " + ex.Message);
                        errors.Add("Registry Policy failed: " + ex.Message);
                    }
                }

                // The worker may finish after the window has closed, so it only marshals back when
                // the form still exists; Invoke blocks until the UI thread has run the delegate. The
                // window can still close after that check or while Invoke waits, and Invoke then
                // throws, which is ignored because there is no window left to update.
                if (!this.IsDisposed) {
                    try { this.Invoke((MethodInvoker)delegate () {
                        // CheckStatus replaces txtLog first, and the action summary is then put in
                        // front of that fresh status, so the newest result shows at the top.
                        CheckStatus();
                        txtLog.Text = sb.ToString() + "\r\n" + txtLog.Text;
                        lblStatus.Text = block ? "Windows Updates blocked." : "Windows Updates enabled.";
                        btnBlock.Enabled = true;
                        btnEnable.Enabled = true;
                        // isBusy is cleared and the buttons re-enabled before any warning appears,
                        // so the window is usable again even while the warning box is open.
                        this.isBusy = false;

                        if (errors.Count > 0) {
                            MessageBox.Show("Some settings could not be applied:\n\n• " + string.Join("\n• ", errors.ToArray()), 
                                            "Partial Warning - IxdaLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }); } catch (Exception) when (this.IsDisposed || this.Disposing || !this.IsHandleCreated) { }
                }
            });
            // As a background thread, the worker does not keep the process alive after the window
            // closes.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs the command through cmd /c in a hidden window. It reads all of standard output and
        /// then all of standard error, and returns both joined, stdout first. Any failure to start
        /// the process returns an empty string, which the callers' SUCCESS, RUNNING and 1060 checks
        /// treat as failed, not running and present.
        /// </summary>
        private string RunCmd(string command)
        {
            try {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command);
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (Process process = Process.Start(psi)) {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit(); return output;
                }
            } catch { return ""; }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, for example for
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the main window closes, which ends the process.
            System.Windows.Forms.Application.Run(new WinUpdateForm());
        }
    }
}
