using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// The saved end cut plates, kept in the user's own settings folder so the
    /// plates are still there after an update or a rebuild.
    /// </summary>
    /// <remarks>
    /// All plates are kept in one JSON file, read and written together.
    /// </remarks>
    public sealed class EndplatePresetService
    {
        private const string FolderName = "GalnoNia";
        private const string FileName = "EndplatePresets.json";

        /// <summary>
        /// Null until first use; EnsureLoaded fills it once and later calls reuse the cached list.
        /// </summary>
        private List<EndplatePreset> _presets;

        /// <summary>Why the file could not be read, if it could not; the file is then not overwritten.</summary>
        private Exception _loadError;

        /// <summary>Every saved plate.</summary>
        public IReadOnlyList<EndplatePreset> GetAll()
        {
            EnsureLoaded();
            return _presets;
        }

        /// <summary>Plates for one profile.</summary>
        /// <remarks>A plate saved with no profile applies to every profile.</remarks>
        public IReadOnlyList<EndplatePreset> GetFor(string profileDesignation)
        {
            EnsureLoaded();
            // A blank profile returns every plate, not just the ones without a profile.
            if (string.IsNullOrWhiteSpace(profileDesignation)) return _presets;

            // A new list is built, so callers do not see later saves; GetAll and a blank GetFor
            // return the live list.
            return _presets
                .Where(preset => string.IsNullOrWhiteSpace(preset.ProfileDesignation)
                    || string.Equals(preset.ProfileDesignation, profileDesignation, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public EndplatePreset Find(string name)
        {
            EnsureLoaded();
            return _presets.FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Saves a plate, replacing one of the same name.</summary>
        public void Save(EndplatePreset preset)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            if (string.IsNullOrWhiteSpace(preset.Name)) throw new InvalidOperationException("Type a name for the plate before saving it.");

            EnsureLoaded();
            // Names match without case, so "EP1" replaces "ep1".
            _presets.RemoveAll(candidate => string.Equals(candidate.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            _presets.Add(preset);
            // Kept sorted by name so the file and every list come out in the same order.
            _presets.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
            Persist();
        }

        /// <summary>
        /// Adds plates from a CSV export, replacing any saved plate that shares a name.
        /// </summary>
        /// <returns>The number of plates read from the file.</returns>
        public int Import(string csvPath)
        {
            if (!File.Exists(csvPath)) throw new InvalidOperationException("No such file: " + csvPath);

            IReadOnlyList<EndplatePreset> imported = EndplatePresetCsv.Read(csvPath);
            // Checked before loading, so a bad file leaves the saved plates untouched.
            if (imported.Count == 0) throw new InvalidOperationException("No plates were read. Check the header row.");

            EnsureLoaded();
            foreach (EndplatePreset preset in imported)
            {
                // Within one import, a later row with a repeated name replaces an earlier one,
                // though the count still includes both.
                _presets.RemoveAll(own => string.Equals(own.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
                _presets.Add(preset);
            }
            _presets.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
            Persist();
            return imported.Count;
        }

        public void Delete(string name)
        {
            EnsureLoaded();
            if (_presets.RemoveAll(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
                Persist();
        }

        /// <summary>
        /// Where the plates are kept: %APPDATA%\GalnoNia\EndplatePresets.json.
        /// </summary>
        public static string GetFilePath() =>
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName), FileName);

        private void EnsureLoaded()
        {
            // A load that failed still leaves an empty list, so the file is not read again this
            // session.
            if (_presets != null) return;

            _presets = new List<EndplatePreset>();
            try
            {
                string path = GetFilePath();
                if (!File.Exists(path)) return;

                List<EndplatePreset> stored = JsonSerializer.Deserialize<List<EndplatePreset>>(File.ReadAllText(path), SerializerOptions);
                // Nameless entries are dropped because Find, Save and Delete all key on the name.
                if (stored != null) _presets.AddRange(stored.Where(preset => !string.IsNullOrWhiteSpace(preset.Name)));
            }
            catch (Exception ex)
            {
                // An unreadable file is treated as empty rather than stopping the panel, and is
                // kept as it is: Persist refuses to write over it.
                _loadError = ex;
            }
        }

        private void Persist()
        {
            string path = GetFilePath();
            if (_loadError != null)
                throw new InvalidOperationException("The saved plates in " + path + " could not be read (" + _loadError.Message
                    + "). Mend or move that file and try again; it was left as it is.");
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            // A whole-file rewrite of what was read and changed.
            File.WriteAllText(path, JsonSerializer.Serialize(_presets, SerializerOptions));
        }

        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
