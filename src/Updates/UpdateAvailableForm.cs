/*
 * Presents an available update with its version and release notes, and records the user's decision
 * in Choice for the caller to read after the dialog closes. Install closes with OK, while Later
 * and Skip both close with Cancel. Callers therefore have to read Choice, not DialogResult, to
 * tell Later from Skip.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Updates
{
    /// <summary>
    /// Offers a newer version: install it now, be reminded later or skip this version.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class UpdateAvailableForm : Form
    {
        /// <summary>
        /// Later is the default, so closing with the title-bar button, which runs no click handler,
        /// counts as a reminder rather than a skip or an install.
        /// </summary>
        public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

        public UpdateAvailableForm(UpdateInfo info)
        {
            Text = "ValneRo Frames";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 310);
            Font = new Font("Segoe UI", 9f);

            Label heading = new Label
            {
                Text = "A new version is available",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 18)
            };
            Label versions = new Label
            {
                Text = "Installed: " + UpdateService.CurrentVersion() + Environment.NewLine +
                       "Available: " + info.Version,
                AutoSize = true,
                Location = new Point(20, 54)
            };
            // Read-only and scrollable, so long release notes fit inside the fixed-size dialog.
            TextBox notes = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(20, 100),
                Size = new Size(440, 90),
                Text = FormatNotes(info.Notes)
            };
            Label warning = new Label
            {
                Text = "Inventor will close to replace the add-in files, then reopen." + Environment.NewLine +
                       "Save your work, and close any other Inventor version that is open.",
                ForeColor = Color.FromArgb(190, 70, 0),
                AutoSize = true,
                Location = new Point(20, 202)
            };
            Button install = new Button
            {
                Text = "Install now",
                Size = new Size(120, 30),
                Location = new Point(20, 262),
                DialogResult = DialogResult.OK
            };
            Button later = new Button
            {
                Text = "Remind me later",
                Size = new Size(130, 30),
                Location = new Point(196, 262),
                DialogResult = DialogResult.Cancel
            };
            Button skip = new Button
            {
                Text = "Skip this version",
                Size = new Size(126, 30),
                Location = new Point(334, 262)
            };

            // Each click handler sets Choice; the modal dialog closes after the handler returns,
            // using the button's DialogResult.
            install.Click += (_, _) => Choice = UpdateChoice.Install;
            later.Click += (_, _) => Choice = UpdateChoice.Later;
            skip.Click += (_, _) =>
            {
                Choice = UpdateChoice.Skip;
                // Skip has no DialogResult of its own, so setting the form's value here is what
                // closes the dialog.
                DialogResult = DialogResult.Cancel;
            };

            Controls.AddRange(new Control[] { heading, versions, notes, warning, install, later, skip });
            AcceptButton = install;
            // Escape acts as Remind me later and Enter as Install now.
            CancelButton = later;
            GalnoNia.UI.DialogTheme.Apply(this);
        }

        private static string FormatNotes(string raw)
        {
            // Blank or null notes get fixed text. Otherwise "**Fixed** `x`\r\nOK" becomes "Fixed
            // x" and "OK" on separate lines. Converting \r\n before lone \r keeps one Windows line
            // break from becoming two, and the final \r\n is what a multiline TextBox needs to
            // break lines.
            if (string.IsNullOrWhiteSpace(raw))
                return "No release notes for this version.";

            // Normalise line endings and drop the markdown emphasis the catalogue may carry.
            return raw.Replace("\r\n", "\n")
                      .Replace("\r", "\n")
                      .Replace("**", "")
                      .Replace("`", "")
                      .Replace("\n", "\r\n");
        }
    }
}
