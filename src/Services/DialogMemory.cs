namespace GalnoNia.Services
{
    using System;
    using System.IO;
    using System.Text.Json;

    /// <summary>
    /// Keeps the last options used in a command dialog between Inventor sessions.
    ///
    /// This writes a small JSON file per dialog: each form saves what the user
    /// actually chose and pre-fills from it on open. Callers validate the values,
    /// because a remembered fastener or material may since have been deleted.
    ///
    /// Failures here are swallowed on purpose. A missing or corrupt memory file
    /// must never stop a dialog from opening.
    /// </summary>
    public static class DialogMemory
    {
        private const string FolderName = "GalnoNia";

        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Saves the last-used values for a dialog. Called when the command runs
        /// successfully, so a cancelled dialog does not overwrite good defaults.
        /// </summary>
        public static void Save<T>(string key, T value) where T : class
        {
            // A blank key or null value saves nothing, rather than writing a file under a bad
            // name.
            if (string.IsNullOrWhiteSpace(key) || value == null) return;

            try
            {
                string path = GetPath(key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The file is overwritten whole each time, so keys missing from the new value are
                // dropped.
                File.WriteAllText(path, JsonSerializer.Serialize(value, SerializerOptions));
            }
            catch
            {
                // Remembering the defaults is a convenience, never a reason to fail the command.
            }
        }

        /// <summary>
        /// Returns the saved values for a dialog, or null when there is nothing
        /// saved yet or the file cannot be read.
        /// </summary>
        public static T Load<T>(string key) where T : class
        {
            if (string.IsNullOrWhiteSpace(key)) return null;

            try
            {
                string path = GetPath(key);
                // A missing file returns null, and callers then keep the built-in defaults.
                if (!File.Exists(path)) return null;

                // Property names are matched without regard to case, so a file edited by hand with
                // different casing still loads.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), SerializerOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the memory file for a dialog, returning its options to the
        /// built-in defaults.
        /// </summary>
        public static void Forget(string key)
        {
            try
            {
                string path = GetPath(key);
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // Nothing to forget is not an error.
            }
        }

        private static string GetPath(string key)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Keys are sanitised, so "Manual Bolting" and "ManualBolting" map to different files,
            // while two keys differing only in invalid characters can share one file.
            return Path.Combine(root, FolderName, "LastUsed." + Sanitize(key) + ".json");
        }

        private static string Sanitize(string key)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Each invalid file-name character becomes an underscore, so "A/B" is stored as
                // "LastUsed.A_B.json".
                key = key.Replace(c, '_');
            }
            return key;
        }
    }
}
