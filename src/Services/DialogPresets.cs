using System.IO;
using System.Text.Json;

namespace GalnoNia.Services;

/// <summary>
/// Named parameter sets ("standards"/presets) the steel dialogs can save, index, load and delete —
/// per-user JSON files under Application Data.
/// </summary>
public static class DialogPresets
{
    private const string FolderName = "GalnoNia";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Saved preset names for <paramref name="key"/>, sorted.</summary>
    public static IReadOnlyList<string> Names(string key)
    {
        try
        {
            var folder = GetFolder(key);
            // A key with no folder yet means nothing has been saved under it, so the list is
            // empty.
            if (!Directory.Exists(folder)) return Array.Empty<string>();
            // Names come from file names after sanitizing, so a saved name with invalid characters
            // is listed with underscores in their place.
            return Directory.GetFiles(folder, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Select(name => name!)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Saves <paramref name="value"/> as preset <paramref name="name"/>, overwriting any existing one.</summary>
    public static bool Save<T>(string key, string name, T value) where T : class
    {
        if (string.IsNullOrWhiteSpace(name) || value is null) return false;
        try
        {
            // The name and key are sanitized, so names that differ only in invalid characters map
            // to the same file and overwrite each other.
            var path = GetPath(key, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Any failure to create the folder or write the file is reported as false, never
            // thrown.
            File.WriteAllText(path, JsonSerializer.Serialize(value, SerializerOptions));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Loads preset <paramref name="name"/>, or null when missing or unreadable.</summary>
    public static T? Load<T>(string key, string name) where T : class
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            var path = GetPath(key, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), SerializerOptions) : null;
        }
        catch { return null; }
    }

    public static bool Delete(string key, string name)
    {
        try
        {
            var path = GetPath(key, name);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    private static string GetFolder(string key)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            FolderName, "Presets", Sanitize(key));

    private static string GetPath(string key, string name)
        => Path.Combine(GetFolder(key), Sanitize(name) + ".json");

    /// <summary>Replaces characters not allowed in file names with underscores and trims the result.</summary>
    private static string Sanitize(string name)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return name.Trim();
    }
}
