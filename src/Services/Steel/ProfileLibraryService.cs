/*
 * Builds the steel profile catalog from three sources in a fixed order: the embedded JSON
 * resource, then Content Center families (from a cached index or a full scan), then an optional
 * custom JSON file whose path comes from the settings. A built catalog is kept in a static field
 * shared by all instances and tagged with the custom path it was built with. Each instance also
 * keeps its own reference, which it uses until it calls Reload. Family and size lookups ignore
 * letter case and throw InvalidOperationException when nothing matches.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public sealed class ProfileLibraryService
{
    private const string EmbeddedResourceName = "GalnoNia.Resources.SteelProfiles.json";
    private const string CacheFolderName = "GalnoNia";
    private const string CacheFileName = "ContentCenterProfilesCache.json";

    private static readonly object CatalogLock = new();
    /// <summary>
    /// Shared across instances and guarded by CatalogLock; _sharedCustomLibraryPath records which
    /// custom path built it.
    /// </summary>
    private static IReadOnlyList<SteelProfileFamily>? _sharedFamilies;
    private static string? _sharedCustomLibraryPath;

    private readonly ProfileLibrarySettingsService _settings = new();
    /// <summary>
    /// This instance's snapshot; other instances reloading do not replace it.
    /// </summary>
    private IReadOnlyList<SteelProfileFamily>? _families;

    public IReadOnlyList<SteelProfileFamily> GetFamilies()
    {
        EnsureLoaded();
        return _families!;
    }

    /// <summary>
    /// Clears only the shared cache and this instance's snapshot, so other instances keep their old
    /// lists until they reload themselves.
    /// </summary>
    public void Reload()
    {
        lock (CatalogLock)
        {
            _sharedFamilies = null;
        }
        _families = null;
        EnsureLoaded();
    }

    public string GetCustomLibraryPath() => _settings.GetCustomLibraryPath();

    /// <summary>
    /// A settings write error propagates from here, and Reload is then skipped.
    /// </summary>
    public void SetCustomLibraryPath(string path)
    {
        _settings.SetCustomLibraryPath(path);
        Reload();
    }

    /// <summary>
    /// Clears cached Content Center profiles and reloads the catalog.
    /// Returns the number of families in the catalog after reloading.
    /// </summary>
    public int RefreshContentCenter()
    {
        try
        {
            // Deleting the index forces the next build into the full Content Center scan, which
            // writes a fresh index; if the delete fails, the old index is reused.
            var cachePath = GetCacheFilePath();
            if (File.Exists(cachePath)) File.Delete(cachePath);
        }
        catch { }

        Reload();
        // The count covers all families in the catalog, including embedded and custom ones.
        return _families?.Count ?? 0;
    }

    public SteelProfileFamily GetFamily(string familyId)
    {
        EnsureLoaded();
        foreach (var family in _families!)
        {
            if (string.Equals(family.Id, familyId, StringComparison.OrdinalIgnoreCase))
                return family;
        }
        // Only reached when no family id matches; with duplicate ids the earlier family in the
        // catalog wins.
        throw new InvalidOperationException($"Profile family not found: {familyId}");
    }

    public SteelProfileSize GetSize(string familyId, string designation)
    {
        var family = GetFamily(familyId);
        foreach (var size in family.Sizes)
        {
            if (string.Equals(size.Designation, designation, StringComparison.OrdinalIgnoreCase))
                return size;
        }
        throw new InvalidOperationException($"Designation \"{designation}\" was not found in family {familyId}.");
    }

    private void EnsureLoaded()
    {
        // The fast path needs no lock because it reads only this instance's field.
        if (_families is not null) return;

        lock (CatalogLock)
        {
            // The shared catalog is reused only when the current settings path equals the tagged
            // path, ignoring case; each such check reads the settings file again.
            if (_sharedFamilies is not null
                && string.Equals(_sharedCustomLibraryPath, _settings.GetCustomLibraryPath(), StringComparison.OrdinalIgnoreCase))
            {
                _families = _sharedFamilies;
                return;
            }

            // The path is read before the build, so a settings change during the build leaves the
            // catalog tagged with the older path, and the next instance rebuilds.
            var customLibraryPath = _settings.GetCustomLibraryPath();
            // Building under the lock makes concurrent instances wait for one build. If the
            // embedded resource is missing, the exception propagates and leaves the shared cache
            // unchanged.
            _families = BuildCatalog();
            _sharedFamilies = _families;
            _sharedCustomLibraryPath = customLibraryPath;
        }
    }

    private IReadOnlyList<SteelProfileFamily> BuildCatalog()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Unlike ConnectionStandards, a missing embedded library throws here rather than yielding
        // an empty catalog.
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException("Embedded steel profile library was not found.");
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        var catalog = JsonSerializer.Deserialize<SteelProfileCatalog>(json, jsonOptions);
        // A null catalog starts an empty list; the copy is then extended by the two appends below.
        var families = new List<SteelProfileFamily>(catalog?.Families ?? new List<SteelProfileFamily>());
        AppendContentCenterFamilies(families);
        // Custom families come last, so a custom family whose id already exists earlier is never
        // returned by GetFamily.
        AppendCustomLibrary(families, jsonOptions);
        return families;
    }

    /// <summary>
    /// Appends Autodesk Content Center families. A family is cataloged from the on-disk index
    /// without reading any parts; its sizes are filled in lazily. When no cache exists yet,
    /// every family is read once to build it.
    /// </summary>
    private static void AppendContentCenterFamilies(List<SteelProfileFamily> families)
    {
        try
        {
            var source = new ContentCenterProfileSource(null);
            var index = ReadCachedIndex();
            // When the index has entries, only deferred families are created, IsAvailable is not
            // checked, and entries for which no family is created are skipped.
            if (index.Count > 0)
            {
                foreach (var entry in index)
                {
                    var family = source.CreateDeferredFamily(
                        entry.Category, entry.DisplayName, entry.Standard, entry.SectionType);
                    if (family is not null) families.Add(family);
                }
                return;
            }

            // Cold start: no cached index. One pass over all Content Center families, then the
            // index lets later catalog builds read from the cache only.
            if (!source.IsAvailable) return;
            // The full scan runs only when the cache yields no entries and the source is
            // available; otherwise nothing is added and no index is written.
            var loaded = source.LoadFamilies();
            foreach (var family in loaded)
                families.Add(family);
            WriteCachedIndex(source, loaded);
        }
        catch
        {
            // Content Center indexing is optional; the embedded library is the fallback.
        }
    }

    /// <summary>
    /// Any read or parse error returns an empty list, which makes AppendContentCenterFamilies fall
    /// back to the full scan.
    /// </summary>
    private static List<ContentCenterIndexEntry> ReadCachedIndex()
    {
        try
        {
            var path = GetCacheFilePath();
            if (!File.Exists(path)) return new List<ContentCenterIndexEntry>();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
            };
            return JsonSerializer.Deserialize<List<ContentCenterIndexEntry>>(File.ReadAllText(path), options)
                ?? new List<ContentCenterIndexEntry>();
        }
        catch { return new List<ContentCenterIndexEntry>(); }
    }

    private static void WriteCachedIndex(ContentCenterProfileSource source, IReadOnlyList<SteelProfileFamily> families)
    {
        try
        {
            var entries = new List<ContentCenterIndexEntry>();
            foreach (var family in families)
            {
                var category = source.CategoryKeyFor(family.Id);
                var displayName = source.DisplayNameFor(family.Id);
                // Families without a category key or display name are left out of the index, so
                // they will be missing from catalogs built from the cache.
                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(displayName)) continue;
                entries.Add(new ContentCenterIndexEntry
                {
                    Category = category,
                    DisplayName = displayName,
                    Standard = family.Standard,
                    SectionType = family.SectionType,
                });
            }
            // When nothing qualifies, no file is written, so the next build scans again.
            if (entries.Count == 0) return;

            var path = GetCacheFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
            };
            File.WriteAllText(path, JsonSerializer.Serialize(entries, options));
        }
        catch { }
    }

    /// <summary>
    /// Same folder as the profile library settings, inside the user's application-data directory.
    /// </summary>
    private static string GetCacheFilePath()
        => Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CacheFolderName),
            CacheFileName);

    private void AppendCustomLibrary(List<SteelProfileFamily> families, JsonSerializerOptions jsonOptions)
    {
        var path = _settings.GetCustomLibraryPath();
        // A blank path or a file that does not exist adds nothing; a malformed file is also
        // ignored by the catch below.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        try
        {
            var customCatalog = JsonSerializer.Deserialize<SteelProfileCatalog>(File.ReadAllText(path), jsonOptions);
            if (customCatalog?.Families is not null)
                families.AddRange(customCatalog.Families);
        }
        catch
        {
            // Keep the standard library usable when a custom JSON file is malformed.
        }
    }

    /// <summary>One family in the Content Center cache: display name plus the key needed
    /// to reopen it.</summary>
    private sealed class ContentCenterIndexEntry
    {
        /// <summary>
        /// The Category and DisplayName pair is what CreateDeferredFamily receives to recreate the
        /// family.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Standard { get; set; } = string.Empty;
        public SteelProfileSectionType SectionType { get; set; }
    }

    private sealed class SteelProfileCatalog
    {
        public List<SteelProfileFamily> Families { get; set; } = new();
    }
}
