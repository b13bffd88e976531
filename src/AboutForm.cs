/*
 * Builds a fixed-size modal about dialog entirely in code, placing a title, a version line, a list
 * of offered services, a clickable web link, a support line, a notice and an OK button at absolute
 * pixel positions on a white background. The main form creates it with its own icon and shows it
 * with ShowDialog. Closing it through OK hands control back to that caller, which disposes it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeVio
{
    public class AboutForm : Form
    {
        /// <summary>
        /// appIcon may be null, and then the form keeps the default Windows Forms icon; the main
        /// form passes null when neither of its icon sources could be loaded.
        /// </summary>
        public AboutForm(Icon appIcon)
        {
            this.Text = "IxdaLio";
            this.Size = new System.Drawing.Size(430, 320);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            if (appIcon != null)
                this.Icon = appIcon;

            Label lblTitle = new Label();
            lblTitle.Text = "IXDALIO";
            lblTitle.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(15, 45, 95);
            lblTitle.Location = new Point(25, 20);
            lblTitle.AutoSize = true;
            this.Controls.Add(lblTitle);

            Label lblAppName = new Label();
            lblAppName.Text = "Windows Update Blocker Utility v1.0";
            // Mnemonics are turned off so any ampersand in the text is drawn literally instead of
            // being taken as an access-key marker.
            lblAppName.UseMnemonic = false;
            lblAppName.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblAppName.ForeColor = Color.FromArgb(40, 40, 40);
            lblAppName.Location = new Point(27, 52);
            lblAppName.AutoSize = true;
            this.Controls.Add(lblAppName);

            Label lblServices = new Label();
            // The embedded line breaks give four lines, and it is the fixed 360 by 75 size, not
            // AutoSize, that holds them in that block above the website row at y 170.
            lblServices.Text = "• Laptop / PC / Printer Repair\n• Data Recovery\n• Software Issue\n• AMC Support";
            lblServices.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblServices.ForeColor = Color.FromArgb(40, 40, 40);
            lblServices.Location = new Point(27, 85);
            lblServices.Size = new System.Drawing.Size(360, 75);
            this.Controls.Add(lblServices);

            Label lblWebsite = new Label();
            lblWebsite.Text = "Website:";
            lblWebsite.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblWebsite.Location = new Point(27, 170);
            lblWebsite.AutoSize = true;
            this.Controls.Add(lblWebsite);

            LinkLabel linkWeb = new LinkLabel();
            linkWeb.Text = "https://vendor-site.example";
            linkWeb.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            linkWeb.Location = new Point(85, 170);
            linkWeb.AutoSize = true;
            // The link opens through the shell's default handler, and any failure, such as having
            // no registered browser, is swallowed so the dialog simply stays open.
            linkWeb.LinkClicked += (s, e) => {
                try { Process.Start("https://vendor-site.example"); } catch { }
            };
            this.Controls.Add(linkWeb);

            Label lblEmail = new Label();
            lblEmail.Text = "Support Email: support@vendor-site.example";
            lblEmail.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblEmail.Location = new Point(27, 196);
            lblEmail.AutoSize = true;
            this.Controls.Add(lblEmail);

            Label lblRights = new Label();
            lblRights.Text = "© 2026 IxdaLio. All Rights Reserved.";
            lblRights.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            lblRights.ForeColor = Color.Gray;
            lblRights.Location = new Point(27, 235);
            lblRights.AutoSize = true;
            this.Controls.Add(lblRights);

            Button btnClose = new Button();
            btnClose.Text = "OK";
            btnClose.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            btnClose.Location = new Point(315, 232);
            btnClose.Size = new System.Drawing.Size(80, 28);
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);
            // With AcceptButton set, pressing Enter closes the dialog just as clicking OK does.
            this.AcceptButton = btnClose;
        }
    }
}
