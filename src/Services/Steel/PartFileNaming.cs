using System;
using System.IO;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Picks the file name a generated part will be saved under.
    /// </summary>
    public static class PartFileNaming
    {
        /// <summary>
        /// The first free <c>&lt;base&gt;-NNN</c>, counting from 001, such that no file
        /// with that name and extension already exists in the folder. Also creates the folder.
        /// </summary>
        public static string Reserve(string folder, string baseName, string extension = ".ipt")
        {
            Directory.CreateDirectory(folder);
            string stem = Sanitise(baseName);

            // Numbers run 001 to 9999; past 999 the name simply gets four digits.
            for (int number = 1; number <= 9999; number++)
            {
                string candidate = $"{stem}-{number:D3}";
                // Only the existence of the file is checked, so two callers racing on the same
                // folder can be handed the same name.
                if (!File.Exists(Path.Combine(folder, candidate + extension)))
                    return candidate;
            }

            throw new InvalidOperationException($"Too many parts named {stem} in {folder}.");
        }

        private static string Sanitise(string baseName)
        {
            // Spaces and invalid file-name characters all become hyphens, e.g. "HEA 200" gives
            // "HEA-200".
            string stem = (baseName ?? string.Empty).Replace(' ', '-');
            foreach (char invalid in Path.GetInvalidFileNameChars())
                stem = stem.Replace(invalid, '-');

            // A null or empty base name falls back to "Part".
            return string.IsNullOrEmpty(stem) ? "Part" : stem;
        }
    }
}
