using GalnoNia.Core;

namespace GalnoNia.Services.Steel;

/// <summary>
/// The Inventor Content Center: category navigation, the design rows behind every catalogue family, and creation
/// of member part files from those rows.
///
/// References are resolved through live navigation just before use, and Type.Missing is passed for the optional
/// arguments.
/// </summary>
public sealed class ContentCenterService
{
    public static readonly string[] IBeams = ["Structural Shapes", "I-Beams"];
    public static readonly string[] Angles = ["Structural Shapes", "Angles"];
    public static readonly string[] Channels = ["Structural Shapes", "Channels"];
    public static readonly string[] Tees = ["Structural Shapes", "Tees"];
    public static readonly string[] SquareRectangularTubes = ["Structural Shapes", "Square/Rectangular Tubes"];
    public static readonly string[] RoundTubes = ["Structural Shapes", "Round Tubes"];
    public static readonly string[] RoundBars = ["Structural Shapes", "Round Bars"];
    public static readonly string[] HexBolts = ["Fasteners", "Bolts", "Hex Head"];
    public static readonly string[] PlainWashers = ["Fasteners", "Washers", "Plain"];
    public static readonly string[] HexNuts = ["Fasteners", "Nuts", "Hex"];

    /// <summary>
    /// Keyed by the joined category path, case-insensitively, so "Structural Shapes/I-Beams" and
    /// "structural shapes/i-beams" share one entry. Entries are never evicted, and an empty result
    /// is cached too.
    /// </summary>
    private readonly Dictionary<string, List<ContentFamilyRef>> _familyCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With these two values the root lookup waits up to 15 × 700 ms, about 10.5 seconds, before
    /// reporting no content.
    /// </summary>
    private const int WarmUpAttempts = 15;
    private const int WarmUpDelayMs = 700;

    /// <summary>False when the project has no content configured, in which case the catalogue is empty.</summary>
    public bool IsAvailable => GetTopNode() is not null;

    /// <summary>
    /// The root of the Content Center tree, retried briefly because it comes up lazily and can be empty for a
    /// moment even when the project has the libraries attached.
    /// </summary>
    private static Inventor.ContentTreeViewNode? GetTopNode()
    {
        // Every call retries, including each IsAvailable check, so an unconfigured project costs
        // the full wait each time.
        for (var attempt = 0; attempt < WarmUpAttempts; attempt++)
        {
            try
            {
                var top = AddInContext.App?.ContentCenter?.TreeViewTopNode;
                if (top is not null)
                {
                    return top;
                }
            }
            catch
            {
                // retry
            }

            // Blocks the calling thread, which is the host's thread when called from the add-in.
            Thread.Sleep(WarmUpDelayMs);
        }

        return null;
    }

    /// <summary>Families directly under a category path, for example ["Structural Shapes","I-Beams"].</summary>
    public IReadOnlyList<ContentFamilyRef> GetFamilies(params string[] categoryPath)
    {
        // A null path gives the key "", which FindNode always resolves to no node, so it caches as
        // an empty list.
        var key = string.Join("/", categoryPath ?? []);
        if (_familyCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var list = new List<ContentFamilyRef>();
        try
        {
            var node = FindNode(categoryPath);
            if (node is not null)
            {
                foreach (Inventor.ContentFamily family in node.Families)
                {
                    list.Add(new ContentFamilyRef(family));
                }
            }
        }
        catch
        {
            // empty catalogue
        }

        // Sorted by display name in the current culture so picker lists read alphabetically.
        // FindFamily matches by name and does not depend on this order.
        list.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        // A failed lookup is cached as an empty list. If the tree was not ready the first time,
        // the family stays missing for the life of this instance.
        _familyCache[key] = list;
        return list;
    }

    public ContentFamilyRef? FindFamily(string[] categoryPath, string displayName)
    {
        // The first case-insensitive display-name match wins if two families share a name.
        return GetFamilies(categoryPath).FirstOrDefault(family => string.Equals(family.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Design rows of a family with their size designation and any named numeric cells, read straight off the table.
    /// </summary>
    public IReadOnlyList<ContentRowRef> GetRows(ContentFamilyRef family, params string[] columnHeadings)
    {
        var rows = new List<ContentRowRef>();
        if (family?.Family is null)
        {
            return rows;
        }

        try
        {
            // Headings that match no column are left out of the map. GetNumber then returns 0 for
            // them rather than failing.
            var columnIndexes = MapColumns(family.Family, columnHeadings);
            // A family without this column gives index 0, so every designation reads as empty.
            var designationColumn = FindColumn(family.Family, "Size Designation");
            foreach (Inventor.ContentTableRow row in family.Family.TableRows)
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in columnIndexes)
                {
                    values[pair.Key] = ReadCell(row, pair.Value);
                }

                rows.Add(new ContentRowRef(row, ReadCell(row, designationColumn), values));
            }
        }
        catch
        {
            // A table that fails partway gives no rows, not a part of them taken as the whole.
            rows.Clear();
        }

        return rows;
    }

    /// <summary>
    /// Creates a standalone part document for one design row and returns its full file name, ready to be added to an
    /// assembly.
    /// </summary>
    public string CreateMember(ContentFamilyRef family, ContentRowRef row)
    {
        if (family?.Family is null || row?.Row is null)
        {
            // A missing family or row gives an empty file name rather than an exception. Callers
            // treat an empty name as failure.
            return string.Empty;
        }

        try
        {
            // Out-of-date member files are refreshed. Type.Missing fills the trailing optional
            // arguments.
            var result = family.Family.CreateMember(row.Row, out var memberError, out var memberMessage, Inventor.ContentMemberRefreshEnum.kRefreshOutOfDateParts, false, string.Empty, Type.Missing, Type.Missing);
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidOperationException($"Content Center could not create the member ({memberError}): {memberMessage}");
            }

            return result;
        }
        catch (InvalidOperationException)
        {
            // Rethrown unchanged so the error code and message from the empty-result case keep
            // their wording.
            throw;
        }
        catch (Exception exception)
        {
            // Any other host failure is rewrapped so callers only need to catch
            // InvalidOperationException.
            throw new InvalidOperationException("Content Center could not create the member: " + exception.Message);
        }
    }

    private static Inventor.ContentTreeViewNode? FindNode(string[]? categoryPath)
    {
        // An empty path returns no node rather than the root, so the root's own families are never
        // listed.
        if (categoryPath is null || categoryPath.Length == 0)
        {
            return null;
        }

        var current = GetTopNode();
        if (current is null)
        {
            return null;
        }

        foreach (var segment in categoryPath)
        {
            Inventor.ContentTreeViewNode? next = null;
            foreach (Inventor.ContentTreeViewNode child in current.ChildNodes)
            {
                // The first child whose display name matches, case-insensitively, is taken at each
                // level.
                if (string.Equals(child.DisplayName, segment, StringComparison.OrdinalIgnoreCase))
                {
                    next = child;
                    break;
                }
            }

            if (next is null)
            {
                return null;
            }

            current = next;
        }

        return current;
    }

    private static Dictionary<string, int> MapColumns(Inventor.ContentFamily family, string[]? headings)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (headings is null)
        {
            return result;
        }

        foreach (var heading in headings)
        {
            var index = FindColumn(family, heading);
            // Column indexes are 1-based, so 0 means not found.
            if (index > 0)
            {
                result[heading] = index;
            }
        }

        return result;
    }

    /// <summary>Columns are matched by internal name first, then by display heading.</summary>
    private static int FindColumn(Inventor.ContentFamily family, string heading)
    {
        // Indexes count from 1 to match the table's 1-based cell access.
        var index = 1;
        var byDisplayHeading = 0;
        foreach (Inventor.ContentTableColumn column in family.TableColumns)
        {
            // An internal-name match wins even if an earlier column already matched by display
            // heading. Otherwise the first display-heading match is used.
            if (string.Equals(column.InternalName, heading, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }

            if (byDisplayHeading == 0 && string.Equals(column.DisplayHeading, heading, StringComparison.OrdinalIgnoreCase))
            {
                byDisplayHeading = index;
            }

            index++;
        }

        return byDisplayHeading;
    }

    private static string ReadCell(Inventor.ContentTableRow row, int index)
    {
        if (index <= 0)
        {
            return string.Empty;
        }

        try
        {
            // A failed or null cell read gives an empty string, which parses to 0 downstream.
            return row.GetCellValue(index, Type.Missing) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>A row of the content catalogue: its size designation and any named numeric cells.</summary>
public sealed class ContentRowRef
{
    public ContentRowRef(Inventor.ContentTableRow row, string designation, IReadOnlyDictionary<string, string> values)
    {
        Row = row;
        Designation = designation ?? string.Empty;
        Values = values;
    }

    public Inventor.ContentTableRow Row { get; }
    public string Designation { get; }
    public IReadOnlyDictionary<string, string> Values { get; }

    /// <summary>
    /// Returns 0 for a missing heading or unparsable text, so a missing dimension cannot be told
    /// apart from a true zero. Parsing uses the invariant culture, so "12.5" reads as 12.5 in every
    /// locale.
    /// </summary>
    public double GetNumber(string heading)
    {
        return Values.TryGetValue(heading, out var text) && double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    public override string ToString() => Designation;
}

/// <summary>A named component family in the content catalogue (Standard, Organization, family name).</summary>
public sealed class ContentFamilyRef
{
    private int? _rowCount;

    public ContentFamilyRef(Inventor.ContentFamily family)
    {
        Family = family;
        DisplayName = TryRead(() => family.DisplayName);
        Standard = TryRead(() => family.Standard);
        StandardOrganization = TryRead(() => family.StandardOrganization);
    }

    public Inventor.ContentFamily Family { get; }
    public string DisplayName { get; }
    public string Standard { get; }
    public string StandardOrganization { get; }

    /// <summary>
    /// Counted once and cached, and a read failure is cached as 0.
    /// </summary>
    public int RowCount
    {
        get
        {
            if (_rowCount is not null)
            {
                return _rowCount.Value;
            }

            try
            {
                _rowCount = Family.TableRows.Count;
            }
            catch
            {
                _rowCount = 0;
            }

            return _rowCount.Value;
        }
    }

    public override string ToString() => DisplayName;

    /// <summary>
    /// A property that throws or returns null reads as empty, so constructing a reference never
    /// throws.
    /// </summary>
    private static string TryRead(Func<string?> read)
    {
        try
        {
            return read() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
