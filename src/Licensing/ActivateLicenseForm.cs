/*
 * Modal dialog that collects a license key, checks it synchronously through LicenseGate.Validate,
 * and closes with OK only when the check reports the key valid. The accepted, trimmed key is
 * exposed in LicenseKey for the caller to store. On any other outcome the dialog either stays open
 * with the reason in the status label or closes with Cancel.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Licensing
{
    [SupportedOSPlatform("windows")]
    public sealed class ActivateLicenseForm : Form
    {
        private readonly TextBox _keyBox = new TextBox();
        private readonly Label _status = new Label();
        private readonly Button _activate = new Button();

        /// <summary>
        /// Stays empty until a key passes validation, and is set together with DialogResult.OK.
        /// </summary>
        public string LicenseKey { get; private set; } = string.Empty;

        public ActivateLicenseForm(string currentKey)
        {
            Text = "ValneRo Frames - License";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 200);

            Label heading = new Label
            {
                Text = "Activate ValneRo Frames",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 16)
            };
            Label explanation = new Label
            {
                Text = "Enter the license key you received from ValneRo. It is checked once per Inventor session.",
                AutoSize = false,
                Location = new Point(18, 48),
                Size = new Size(444, 36)
            };

            _keyBox.Location = new Point(18, 90);
            _keyBox.Size = new Size(444, 23);
            _keyBox.Font = new Font("Consolas", 9.5f);
            // Prefilled with the key already known, so the user can correct it instead of
            // retyping; a null key gives an empty box.
            _keyBox.Text = currentKey ?? string.Empty;

            _status.AutoSize = false;
            _status.Location = new Point(18, 120);
            _status.Size = new Size(444, 32);
            _status.ForeColor = Color.FromArgb(190, 60, 0);

            _activate.Text = "Activate";
            _activate.Size = new Size(96, 28);
            _activate.Location = new Point(262, 160);
            _activate.Click += Activate_Click;

            Button cancel = new Button
            {
                Text = "Cancel",
                Size = new Size(96, 28),
                Location = new Point(366, 160),
                DialogResult = DialogResult.Cancel
            };

            Controls.AddRange(new Control[] { heading, explanation, _keyBox, _status, _activate, cancel });
            // Enter runs Activate_Click; the Activate button has no DialogResult of its own, so
            // the dialog closes only when the handler sets one.
            AcceptButton = _activate;
            CancelButton = cancel;
            GalnoNia.UI.DialogTheme.Apply(this);
        }

        private void Activate_Click(object sender, EventArgs e)
        {
            // The key is trimmed before both the empty check and validation, so a key made only of
            // spaces is rejected here without contacting the server.
            string key = _keyBox.Text.Trim();
            if (key.Length == 0)
            {
                _status.Text = "Enter a license key.";
                return;
            }

            _status.Text = "Checking with the license server...";
            _activate.Enabled = false;
            UseWaitCursor = true;
            // Refresh paints the status text and the disabled button now, because Validate blocks
            // this thread until the server answers.
            Refresh();

            LicenseValidationResult result;
            try
            {
                result = LicenseGate.Validate(key);
            }
            finally
            {
                // These lines run even if Validate throws, so the button and cursor are restored
                // before the exception leaves the handler.
                UseWaitCursor = false;
                _activate.Enabled = true;
            }

            if (!result.IsValid)
            {
                _status.Text = result.Message;
                return;
            }

            LicenseKey = key;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
