/*
 * Builds the About dialog, which shows the installed version, the Inventor host, the license state
 * and a link to the download page, plus a button that starts an update check. The host and license
 * lines are computed once, when the dialog is built. The helpers that compute them fall back to
 * fixed text instead of failing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Updates
{
    [SupportedOSPlatform("windows")]
    public sealed class AboutForm : Form
    {
        private const string ToolUrl = "https://tools.frames.example/tools/frames";

        public AboutForm()
        {
            Text = "About ValneRo Frames";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(440, 290);
            Font = new Font("Segoe UI", 9f);

            Label heading = new Label
            {
                Text = "ValneRo Frames  (beta)",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 18)
            };
            Label version = new Label
            {
                Text = "Version " + UpdateService.CurrentVersion(),
                Font = new Font("Segoe UI", 10f),
                AutoSize = true,
                Location = new Point(20, 52)
            };
            // The supported-version line is fixed text and is not derived from the running host.
            Label details = new Label
            {
                Text = "Running on: " + HostDescription() + Environment.NewLine +
                       "Supports Inventor 2025, 2026 and 2027." + Environment.NewLine +
                       "License: " + LicenseDescription() + Environment.NewLine +
                       Environment.NewLine +
                       "ValneRo Training and Consulting, Inc.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Location = new Point(20, 84)
            };
            LinkLabel downloads = new LinkLabel
            {
                Text = "Downloads, release notes and documentation",
                AutoSize = true,
                Location = new Point(20, 186)
            };
            downloads.LinkClicked += (_, _) => Open(ToolUrl);

            Button checkForUpdates = new Button
            {
                Text = "Check for updates",
                Size = new Size(150, 30),
                Location = new Point(20, 238)
            };
            checkForUpdates.Click += (_, _) =>
            {
                Close();
                UpdateCheck.CheckNow();
            };

            Button close = new Button
            {
                Text = "Close",
                Size = new Size(90, 30),
                Location = new Point(330, 238),
                DialogResult = DialogResult.OK
            };

            Controls.AddRange(new Control[] { heading, version, details, downloads, checkForUpdates, close });
            // Close serves for both Enter and Escape, and its DialogResult closes the dialog.
            AcceptButton = close;
            CancelButton = close;
            GalnoNia.UI.DialogTheme.Apply(this);
        }

        private static string HostDescription()
        {
            try
            {
                // The null-conditional operator handles a missing application object, which falls
                // through to the year-based name; any exception ends in "unknown".
                string displayName = GalnoNia.Core.AddInContext.App?.SoftwareVersion.DisplayName;
                if (!string.IsNullOrWhiteSpace(displayName))
                    return displayName;
                // Used when the host reports no display name.
                return "Autodesk Inventor " + GalnoNia.Core.InventorVersionInfo.Year.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        private static string LicenseDescription()
        {
            if (!GalnoNia.Licensing.LicenseGate.IsEnforced)
                return "not checked (developer build)";

            // Only the last six characters are shown: the key "ABCD-1234-WXYZ" appears as
            // "...4-WXYZ", and a key shorter than six characters is shown whole because Math.Max
            // keeps the start index at zero.
            string key = GalnoNia.Licensing.LicenseSettings.ReadStoredKey();
            if (!string.IsNullOrWhiteSpace(key))
                return "key ending in ..." + key.Substring(Math.Max(0, key.Length - 6));

            // Reached when neither registry hive holds a non-blank key.
            return "not activated";
        }

        private static void Open(string url)
        {
            try
            {
                // UseShellExecute has to be true for .NET to pass a URL to the default browser;
                // any failure to launch is ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
