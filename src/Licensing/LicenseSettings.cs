/*
 * Holds the licensing constants and reads or writes the license key in the Windows registry, under
 * one subkey path in both the current-user and local-machine hives.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace GalnoNia.Licensing
{
    [SupportedOSPlatform("windows")]
    public static class LicenseSettings
    {
        public const string ApplicationId = "YOUR_APPLICATION_ID";
        public const string PlaceholderApplicationId = "00000000-0000-0000-0000-000000000000";
        public const string ApiUrl = "https://licensing.frames.example/api/";
        public const string RegistryPath = "SOFTWARE\\ValneRo\\Frames";
        public const string KeyValueName = "key";

        public static bool IsConfigured =>
            !string.Equals(ApplicationId, PlaceholderApplicationId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the stored license key, preferring the user's key over the machine-wide one.
        /// </summary>
        public static string ReadStoredKey()
        {
            // The current user is tried first. A missing subkey, a non-string or blank value, or
            // an exception while reading moves on to the machine-wide hive, and null is returned
            // when neither hive has a key.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using RegistryKey key = root.OpenSubKey(RegistryPath);
                    if (key?.GetValue(KeyValueName) is string value && !string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
                catch
                {
                }
            }
            return null;
        }

        public static void SaveUserKey(string licenseKey)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // Writes only to the current-user hive and creates the subkey when it is absent; a
            // null key throws at Trim.
            key.SetValue(KeyValueName, licenseKey.Trim(), RegistryValueKind.String);
        }
    }
}
