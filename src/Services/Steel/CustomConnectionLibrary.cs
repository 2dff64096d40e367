using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// On-disk library of taught connections, as JSON files under the user's AppData folder.
/// Loading never throws: a corrupt or missing-file folder just shows an empty list.
/// </summary>
public sealed class CustomConnectionLibrary
{
    private const string FolderName = "GalnoNia";
    private const string LibraryName = "CustomConnections";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>The folder the definitions are read from, for showing the user.</summary>
    public string FolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName, LibraryName);

    /// <summary>Every readable definition, sorted by name. Silent on bad files.</summary>
    public IReadOnlyList<CustomConnectionDefinition> Load()
    {
        var loaded = new List<CustomConnectionDefinition>();
        try
        {
            if (!Directory.Exists(FolderPath))
            {
                return loaded;
            }

            foreach (string file in Directory.GetFiles(FolderPath, "*.json"))
            {
                try
                {
                    CustomConnectionDefinition? definition = JsonSerializer.Deserialize<CustomConnectionDefinition>(
                        File.ReadAllText(file), SerializerOptions);
                    if (definition is null)
                    {
                        continue;
                    }

                    definition.FilePath = file;
                    if (string.IsNullOrWhiteSpace(definition.Name))
                    {
                        // A file with no name inside is listed under its file name.
                        definition.Name = Path.GetFileNameWithoutExtension(file);
                    }

                    loaded.Add(definition);
                }
                catch
                {
                    // A single unreadable file shouldn't hide the rest of the library.
                }
            }
        }
        catch
        {
            // No library folder / not writable: just report whatever we found.
        }

        // Sorted after loading so the order does not depend on how the directory lists its files.
        loaded.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return loaded;
    }

    /// <summary>Writes (or overwrites) a definition; a taught connection needs a name to file it under.</summary>
    public void Save(CustomConnectionDefinition definition)
    {
        if (definition is null || string.IsNullOrWhiteSpace(definition.Name))
        {
            throw new InvalidOperationException("A taught connection needs a name.");
        }

        Directory.CreateDirectory(FolderPath);
        // A definition that came from disk keeps its own path even after a rename, so a rename
        // never leaves a second copy.
        string path = string.IsNullOrEmpty(definition.FilePath)
            ? Path.Combine(FolderPath, Sanitize(definition.Name) + ".json")
            : definition.FilePath;
        definition.FilePath = path;
        File.WriteAllText(path, JsonSerializer.Serialize(definition, SerializerOptions));
    }

    public bool Delete(CustomConnectionDefinition definition)
    {
        try
        {
            if (definition is null || string.IsNullOrEmpty(definition.FilePath) || !File.Exists(definition.FilePath))
            {
                return false;
            }

            File.Delete(definition.FilePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string Sanitize(string name)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            // Characters that are not allowed in file names become underscores; two names that
            // differ only in these map to the same file and the later save overwrites.
            name = name.Replace(invalid, '_');
        }

        return name.Trim();
    }
}
