/*
 * Serves read-only connection presets from a JSON resource embedded in the assembly. The resource
 * is parsed into two static lists, angle connections and end plates, on first use, under a lock.
 * Every public lookup goes through Angles() or EndPlates(), which call Load first, so the methods
 * can be called in any order. Names are matched with case-insensitive ordinal comparison, and the
 * Endplate and Miterplate keys share the end-plate list. Each request builds new option or preset
 * objects from the stored entries, and a missing or unreadable resource yields empty lists instead
 * of an exception.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services;

/// <summary>
/// Loads standard connection presets, bundled in ConnectionStandards.json.
/// </summary>
public static class ConnectionStandards
{
    /// <summary>
    /// Manifest name of the embedded JSON; if no resource has this name, Load gets a null stream
    /// and both lists stay empty.
    /// </summary>
    private const string EmbeddedResourceName = "GalnoNia.Resources.ConnectionStandards.json";

    /// <summary>
    /// These keys select which list Names and IsStandard search; any other key yields no names.
    /// </summary>
    public const string AngularConnectionKey = "AngularConnection";
    public const string EndplateKey = "Endplate";
    public const string MiterplateKey = "Miterplate";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Lock serialises Load; _angles being non-null marks loading as finished, and Load assigns
    /// both lists together.
    /// </summary>
    private static readonly object Lock = new();
    private static IReadOnlyList<AngleStandard>? _angles;
    private static IReadOnlyList<EndplateStandard>? _endPlates;

    /// <summary>Names available for a standards list, or empty when that list has none defined.</summary>
    public static IReadOnlyList<string> Names(string key)
    {
        // Keys match in any letter case, so "angularconnection" also selects the angle list.
        if (string.Equals(key, AngularConnectionKey, StringComparison.OrdinalIgnoreCase))
            return Angles().Select(a => a.Name!).ToList();
        // Miterplate has no list of its own and reuses the end-plate entries.
        if (string.Equals(key, EndplateKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, MiterplateKey, StringComparison.OrdinalIgnoreCase))
            return EndPlates().Select(p => p.Name!).ToList();
        return Array.Empty<string>();
    }

    /// <summary>True when <paramref name="name"/> is one of this list's standard entries.</summary>
    public static bool IsStandard(string key, string name)
        => !string.IsNullOrWhiteSpace(name)
           && Names(key).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Full parameter set for an angle-connection preset name.</summary>
    public static AngularConnectionOptions? LoadAngle(string name)
    {
        // A null, empty or blank name returns null before Load runs.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // With duplicate names the first entry in file order wins; no match returns null.
        return Angles().FirstOrDefault(
            a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.ToOptions();
    }

    /// <summary>
    /// All end-plate presets of the standards list, for the endplate dialog's built-in dropdown
    /// (<paramref name="doubled"/> picks the DoublePlateGroup variant of each size).
    /// </summary>
    public static IReadOnlyList<EndplatePreset> EndplatePresets(bool doubled = false)
        => EndPlates().Select(p => p.ToPreset(doubled)).ToList();

    /// <summary>Full parameter set for an endplate preset name.</summary>
    public static EndplateOptions? LoadEndplate(string name, bool doubled = false)
    {
        // The doubled flag passes through to ToOptions and ends up as EndplateOptions.DoublePlate.
        if (string.IsNullOrWhiteSpace(name)) return null;
        return EndPlates().FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.ToOptions(doubled);
    }

    /// <summary>Plate profile designation of an endplate preset, for icon sizing.</summary>
    public static string? EndplateProfile(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Returns null both for an unknown name and for an entry that has no Designation.
        return EndPlates().FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Designation;
    }

    private static IReadOnlyList<AngleStandard> Angles()
    {
        Load();
        // The null-forgiving operator holds because Load assigns both lists before any return or
        // exception.
        return _angles!;
    }

    private static IReadOnlyList<EndplateStandard> EndPlates()
    {
        Load();
        return _endPlates!;
    }

    private static void Load()
    {
        // The lock is taken on every call, even after loading has finished, and the check inside
        // it decides whether any work is left.
        lock (Lock)
        {
            // Once set, even to an empty array, the lists are never read again, so a failed load
            // stays empty for the rest of the process.
            if (_angles is not null) return;

            // Empty defaults are assigned before reading, so an early return or a caught exception
            // still leaves both lists non-null and marks loading as done.
            _angles = Array.Empty<AngleStandard>();
            _endPlates = Array.Empty<EndplateStandard>();
            try
            {
                using var stream = typeof(ConnectionStandards).Assembly.GetManifestResourceStream(EmbeddedResourceName);
                if (stream is null) return;
                using var reader = new StreamReader(stream);
                // Property names match in any letter case because of SerializerOptions.
                var file = JsonSerializer.Deserialize<StandardsFile>(reader.ReadToEnd(), SerializerOptions);
                if (file is null) return;
                // The casts give both operands of ?? a common type; a missing array in the JSON
                // becomes an empty list.
                _angles = (IReadOnlyList<AngleStandard>?)file.AngleConnections ?? Array.Empty<AngleStandard>();
                _endPlates = (IReadOnlyList<EndplateStandard>?)file.EndPlates ?? Array.Empty<EndplateStandard>();
            }
            catch
            {
                // A missing or malformed standards file leaves the lists empty.
            }
        }
    }

    // ---- Data ----

    private sealed class StandardsFile
    {
        public string? About { get; set; }
        public List<AngleStandard>? AngleConnections { get; set; }
        public List<EndplateStandard>? EndPlates { get; set; }
    }

    private sealed class EndplateStandard
    {
        public string? Name { get; set; }
        public string? Series { get; set; }
        public string? FamilyId { get; set; }
        public string? Designation { get; set; }
        public string? BoltThread { get; set; }
        public string? BoltStandard { get; set; }
        public string? BoltGrade { get; set; }
        public double ThicknessMm { get; set; }
        public double UpperMm { get; set; }
        public double LowerMm { get; set; }
        public double LeftMm { get; set; }
        public double RightMm { get; set; }
        public double HoleDiameterMm { get; set; }
        public double[]? RowDistancesMm { get; set; }
        public double[]? ColumnDistancesMm { get; set; }

        /// <summary>
        /// Joins the non-blank parts with single spaces in standard, thread, grade order; for
        /// example, standard "ISO 4017", no thread and grade "8.8" give "ISO 4017 8.8".
        /// </summary>
        public string BoltDesignation =>
            string.Join(" ", new[] { BoltStandard, BoltThread, BoltGrade }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

        public EndplatePreset ToPreset(bool doubled) => new()
        {
            Name = Name!,
            ProfileDesignation = Designation ?? string.Empty,
            BoltDesignation = BoltDesignation,
            Options = ToOptions(doubled),
        };

        /// <summary>
        /// Builds a new options object on each call. For example, rows [40, 80, 80] and columns
        /// [50] give RowCount 3, FirstRowOffsetMm 40, RowSpacingMm 80, ColumnCount 2 and
        /// ColumnSpacingMm 100. With no rows, both the count and the offsets are 0.
        /// </summary>
        public EndplateOptions ToOptions(bool doubled)
        {
            // A missing array in the JSON is treated as empty, so the counts below become 0.
            var rows = RowDistancesMm ?? Array.Empty<double>();
            var columns = ColumnDistancesMm ?? Array.Empty<double>();
            // Columns come in groups of two.
            return new EndplateOptions
            {
                ThicknessMm = ThicknessMm,
                UpperDistanceMm = UpperMm,
                LowerDistanceMm = LowerMm,
                LeftDistanceMm = LeftMm,
                RightDistanceMm = RightMm,
                HoleDiameterMm = HoleDiameterMm,
                RowCount = rows.Length,
                ColumnCount = columns.Length * 2,
                RowDistancesMm = (double[])rows.Clone(),
                ColumnDistancesMm = (double[])columns.Clone(),
                FirstRowOffsetMm = rows.Length > 0 ? rows[0] : 0,
                RowSpacingMm = rows.Length > 1 ? rows[1] : 0,
                ColumnSpacingMm = columns.Length > 0 ? columns[0] * 2 : 0,
                DoublePlate = doubled,
                PropagateHoles = false,
                PlaceBolts = true,
            };
        }
    }

    private sealed class AngleStandard
    {
        public string? Name { get; set; }
        public string? Series { get; set; }
        public string? BoltThread { get; set; }
        public string? BoltStandard { get; set; }
        public string? BoltGrade { get; set; }
        public string? FamilyId { get; set; }
        public string? Designation { get; set; }
        public double WidthMm { get; set; }
        public bool SingleAngle { get; set; }
        public bool SidesFlipped { get; set; }
        public StandardSide? First { get; set; }
        public StandardSide? Second { get; set; }

        /// <summary>
        /// A side missing from the JSON becomes a default AngularSideOptions, so First and Second
        /// are never null.
        /// </summary>
        public AngularConnectionOptions ToOptions() => new()
        {
            FamilyId = FamilyId,
            Designation = Designation,
            WidthMm = WidthMm,
            SingleAngle = SingleAngle,
            SidesFlipped = SidesFlipped,
            First = First?.ToOptions() ?? new AngularSideOptions(),
            Second = Second?.ToOptions() ?? new AngularSideOptions(),
        };
    }

    private sealed class StandardSide
    {
        public bool Welded { get; set; }
        public int RowCount { get; set; }
        public double RowDistanceMm { get; set; }
        public double GaugeFromHeelMm { get; set; }
        public int ColumnCount { get; set; }
        public double ColumnDistanceMm { get; set; }
        public double ToEdgeMm { get; set; }
        public double HoleDiameterMm { get; set; }
        public bool PlaceBolts { get; set; }

        /// <summary>
        /// Counts are clamped to at least 1, so a zero or negative RowCount or ColumnCount in the
        /// JSON becomes 1.
        /// </summary>
        public AngularSideOptions ToOptions() => new()
        {
            Welded = Welded,
            RowCount = Math.Max(1, RowCount),
            RowDistanceMm = RowDistanceMm,
            GaugeFromHeelMm = GaugeFromHeelMm,
            ColumnCount = Math.Max(1, ColumnCount),
            ColumnDistanceMm = ColumnDistanceMm,
            ToEdgeMm = ToEdgeMm,
            HoleDiameterMm = HoleDiameterMm,
            PlaceBolts = PlaceBolts,
        };
    }
}
