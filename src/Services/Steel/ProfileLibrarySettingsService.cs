/*
 * Stores the custom profile library path in a small JSON file inside the user's application-data
 * folder. Reading never throws: a missing, unreadable or malformed file yields an empty string.
 * Writing creates the folder, overwrites the file and lets I/O errors reach the caller. Nothing is
 * cached, so every read goes to disk.
 */
using System.IO;
using System.Text.Json;

namespace GalnoNia.Services.Steel;

public sealed class ProfileLibrarySettingsService
{
    private const string FolderName = "GalnoNia";
    private const string FileName = "ProfileLibrarySettings.json";

    public string GetCustomLibraryPath()
    {
        try
        {
            var filePath = GetFilePath();
            if (!File.Exists(filePath)) return string.Empty;
            var json = File.ReadAllText(filePath);
            // Default options are used here, so property names match only in their exact case.
            var settings = JsonSerializer.Deserialize<Settings>(json);
            return settings?.CustomLibraryPath ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public void SetCustomLibraryPath(string path)
    {
        // A null path is stored as an empty string, the same value a reader gets when nothing is
        // set.
        var settings = new Settings { CustomLibraryPath = path ?? string.Empty };
        var filePath = GetFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string GetFilePath() =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName), FileName);

    private sealed class Settings
    {
        public string CustomLibraryPath { get; set; } = string.Empty;
    }
}
