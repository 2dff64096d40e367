/*
 * Decides whether the add-in may run in this session: a stored key is validated once, and when
 * there is no valid key the activation dialog is shown. The result is kept in a static flag, so
 * after one success no further server checks or prompts happen for the rest of the process.
 */
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalnoNia.Licensing
{
    [SupportedOSPlatform("windows")]
    public static class LicenseGate
    {
        private static bool _validThisSession;

        public static bool IsEnforced => true;

        /// <summary>
        /// Checks the stored key once per session and asks for a key when there is no valid one.
        /// </summary>
        public static bool EnsureLicense()
        {
            if (_validThisSession || !IsEnforced)
                return true;

            string storedKey = LicenseSettings.ReadStoredKey();
            if (!string.IsNullOrWhiteSpace(storedKey) && Validate(storedKey).IsValid)
            {
                _validThisSession = true;
                return true;
            }
            // A stored key that failed the check is passed on, so the dialog shows it for
            // correction.
            return PromptForKey(storedKey);
        }

        public static bool PromptForKey(string current = null)
        {
            using ActivateLicenseForm form = new ActivateLicenseForm(current ?? LicenseSettings.ReadStoredKey());
            if (form.ShowDialog() != DialogResult.OK)
                return false;

            // The dialog returns OK only after validating the key, so the key is saved and the
            // session marked valid without a second check.
            LicenseSettings.SaveUserKey(form.LicenseKey);
            _validThisSession = true;
            return true;
        }

        public static void ReportUsage()
        {
            if (IsEnforced)
                LicenseClient.ReportToolUsage(LicenseSettings.ReadStoredKey());
        }

        internal static LicenseValidationResult Validate(string key)
        {
            return Task.Run(() => LicenseClient.ValidateAsync(key)).GetAwaiter().GetResult();
        }
    }
}
