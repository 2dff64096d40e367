// Stand-in for Inventor's Content Center API (Inventor cannot run here): a small in-memory catalogue of steel shapes and fasteners; members are built and saved as parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Inventor;

public partial class Application
{
    private ContentCenter _contentCenter;

    public ContentCenter ContentCenter => _contentCenter ??= new ContentCenter(this);
}

public partial class ContentCenter
{
    internal ContentCenter(Application application)
    {
        Application = application;
        TreeViewTopNode = new ContentTreeViewNode(this, "Content Center", null);
        // This stub's Content Center tree holds only the fixed catalogue that
        // ContentCatalogue.Fill adds here, while Inventor builds its tree from the Content Center
        // libraries that are installed and configured.
        ContentCatalogue.Fill(TreeViewTopNode);
    }

    public ContentTreeViewNode TreeViewTopNode { get; }

    internal Application Application { get; }

    // Members created so far: full file name -> the row it was made from.
    internal Dictionary<string, ContentTableRow> CreatedMembers { get; } = new Dictionary<string, ContentTableRow>(StringComparer.OrdinalIgnoreCase);

    // The folder member files are saved under.
    internal string MemberFolder => Path.Combine(Path.GetTempPath(), "Inventor Stand-in", "Content Center Files");

    // The node at a category path below the top node, or null.
    internal ContentTreeViewNode FindNode(params string[] path)
    {
        var node = TreeViewTopNode;
        foreach (var segment in path)
        {
            node = node?.ChildNodes.Items.Find(child => string.Equals(child.DisplayName, segment, StringComparison.OrdinalIgnoreCase));
        }

        return node;
    }
}

public partial class ContentTreeViewNode
{
    private readonly ContentCenter _center;

    internal ContentTreeViewNode(ContentCenter center, string displayName, ContentTreeViewNode parent)
    {
        _center = center;
        DisplayName = displayName;
        Parent = parent;
    }

    public string DisplayName { get; }

    internal ContentTreeViewNode Parent { get; }

    public ContentTreeViewNodes ChildNodes { get; } = new ContentTreeViewNodes();

    public ContentFamiliesEnumerator Families { get; } = new ContentFamiliesEnumerator();

    // The child category of that name, created if missing.
    internal ContentTreeViewNode Child(string displayName)
    {
        var child = ChildNodes.Items.Find(node => string.Equals(node.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
        if (child == null)
        {
            child = new ContentTreeViewNode(_center, displayName, this);
            ChildNodes.Items.Add(child);
        }

        return child;
    }

    internal ContentFamily AddFamily(string displayName, string standard, string standardOrganization)
    {
        var family = new ContentFamily(_center, this, displayName, standard, standardOrganization);
        Families.Items.Add(family);
        return family;
    }

    // The category names from below the top node down to this node.
    internal List<string> CategoryPath
    {
        get
        {
            var names = new List<string>();
            for (var node = this; node?.Parent != null; node = node.Parent)
            {
                names.Insert(0, node.DisplayName);
            }

            return names;
        }
    }
}

public partial class ContentTreeViewNodes : IEnumerable
{
    internal ContentTreeViewNodes()
    {
    }

    internal List<ContentTreeViewNode> Items { get; } = new List<ContentTreeViewNode>();

    /// <summary>
    /// Count is internal in this stub, so code outside this assembly cannot read it, whereas
    /// Inventor's ContentTreeViewNodes exposes Count publicly.
    /// </summary>
    internal int Count => Items.Count;

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class ContentFamiliesEnumerator : IEnumerable
{
    internal ContentFamiliesEnumerator()
    {
    }

    internal List<ContentFamily> Items { get; } = new List<ContentFamily>();

    /// <summary>
    /// Count is internal in this stub, whereas Inventor's ContentFamiliesEnumerator exposes Count
    /// publicly.
    /// </summary>
    internal int Count => Items.Count;

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class ContentFamily
{
    private readonly ContentCenter _center;

    internal ContentFamily(ContentCenter center, ContentTreeViewNode node, string displayName, string standard, string standardOrganization)
    {
        _center = center;
        Node = node;
        DisplayName = displayName;
        Standard = standard;
        StandardOrganization = standardOrganization;
    }

    internal ContentTreeViewNode Node { get; }

    public string DisplayName { get; }

    public string Standard { get; }

    public string StandardOrganization { get; }

    public ContentTableColumns TableColumns { get; } = new ContentTableColumns();

    public ContentTableRows TableRows { get; } = new ContentTableRows();

    internal ContentTableColumn AddColumn(string internalName, string displayHeading)
    {
        var column = new ContentTableColumn(internalName, displayHeading);
        TableColumns.Items.Add(column);
        return column;
    }

    // One cell per column, in column order.
    internal ContentTableRow AddRow(params string[] cells)
    {
        if (cells.Length != TableColumns.Items.Count) throw new ArgumentException($"A row of {DisplayName} needs {TableColumns.Items.Count} cells.");
        var row = new ContentTableRow(this, cells);
        TableRows.Items.Add(row);
        return row;
    }

    // The file name a member of this row gets: <temp>/Inventor Stand-in/Content Center Files/<categories>/<family>/<designation>.ipt
    // (or FileName when given).
    // A fastener row is built as a part (bolt: hex head and shank along +X, the head behind X = 0; washer: ring;
    // nut: hex with its bore) and saved there, unless this session already made it; the name is recorded in
    // ContentCenter.CreatedMembers.
    public string CreateMember(ContentTableRow Row, out object FailureReason, out object FailureMessage, ContentMemberRefreshEnum Refresh, bool CustomInput, string FileName, object Options, object CustomMemberInputs)
    {
        // Refresh, CustomInput, Options and CustomMemberInputs are ignored in this stub. When no
        // FileName is given, the member goes under the user's temp folder, not the Content Center
        // Files folder that Inventor takes from its options or project.
        FailureReason = null;
        FailureMessage = null;
        if (Row == null || !TableRows.Items.Contains(Row))
        {
            FailureReason = "kInvalidRow";
            FailureMessage = "The row does not belong to family " + DisplayName + ".";
            return string.Empty;
        }

        string fileName = FileName;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            var parts = new List<string> { _center.MemberFolder };
            parts.AddRange((Node?.CategoryPath ?? new List<string>()).Select(SafeName));
            parts.Add(SafeName(DisplayName));
            parts.Add(SafeName(Row.Designation) + ".ipt");
            fileName = System.IO.Path.Combine(parts.ToArray());
        }

        if (!_center.CreatedMembers.ContainsKey(fileName) || !File.Exists(fileName))
            BuildMember(Row, fileName);
        _center.CreatedMembers[fileName] = Row;
        return fileName;
    }

    private void BuildMember(ContentTableRow row, string fileName)
    {
        double Mm(string heading) => double.TryParse(row.Cell(heading), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v / 10 : 0;
        var part = (PartDocument)_center.Application.Documents.Add(DocumentTypeEnum.kPartDocumentObject, string.Empty, false);
        double d = Mm("Nominal Diameter");
        // Only fastener rows can be modelled here, and only as simple extrusions. A row that has
        // none of these columns makes CreateMember throw, which includes every structural shape
        // row in this catalogue; Inventor can generate members of any family.
        if (row.Cell("Nominal Length") != null)
        {
            Extrude(part, Mm("Head Height"), false, Mm("Width Across Flats"), 0);
            Extrude(part, Mm("Nominal Length"), true, 0, d / 2);
        }
        else if (row.Cell("Outside Diameter") != null)
            Extrude(part, Mm("Height"), true, 0, Mm("Outside Diameter") / 2, Mm("Inside Diameter") / 2);
        else if (row.Cell("Width Across Flats") != null)
            Extrude(part, Mm("Head Height"), true, Mm("Width Across Flats"), 0, d / 2);
        else
            throw new InvalidOperationException("The stand-in builds fasteners only, not " + DisplayName + ".");
        part.PropertySets["Design Tracking Properties"]["Description"].Value = DisplayName + " " + row.Designation;
        part.SaveAs(fileName, false);
        part.Close(true);
    }

    // One new body on the YZ plane: a hexagon (across flats) or a circle, with an optional bore.
    private static void Extrude(PartDocument part, double length, bool positive, double acrossFlats, double radius, double bore = 0)
    {
        var definition = part.ComponentDefinition;
        var sketch = definition.Sketches.Add(definition.WorkPlanes[1]);
        if (acrossFlats > 0)
        {
            // Corners at 30° + k·60°, so no flat of the hexagon faces straight up or down.
            var corners = Enumerable.Range(0, 6).Select(i => i * Math.PI / 3 + Math.PI / 6)
                .Select(a => new Point2d(acrossFlats / Math.Sqrt(3) * Math.Cos(a), acrossFlats / Math.Sqrt(3) * Math.Sin(a))).ToList();
            var first = sketch.SketchLines.AddByTwoPoints(corners[0], corners[1]);
            var last = first;
            for (int i = 2; i < 6; i++)
                last = sketch.SketchLines.AddByTwoPoints(last.EndSketchPoint, corners[i]);
            sketch.SketchLines.AddByTwoPoints(last.EndSketchPoint, first.StartSketchPoint);
        }
        else
            sketch.SketchCircles.AddByCenterRadius(new Point2d(0, 0), radius);
        if (bore > 0)
            sketch.SketchCircles.AddByCenterRadius(new Point2d(0, 0), bore);
        var extrude = definition.Features.ExtrudeFeatures.CreateExtrudeDefinition(sketch.Profiles.AddForSolid(true), PartFeatureOperationEnum.kNewBodyOperation);
        extrude.SetDistanceExtent(length, positive ? PartFeatureExtentDirectionEnum.kPositiveExtentDirection : PartFeatureExtentDirectionEnum.kNegativeExtentDirection);
        definition.Features.ExtrudeFeatures.Add(extrude);
    }

    private static string SafeName(string text)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var chars = text.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim();
        return safe.Length == 0 ? "_" : safe;
    }
}

public partial class ContentTableColumns : IEnumerable
{
    internal ContentTableColumns()
    {
    }

    internal List<ContentTableColumn> Items { get; } = new List<ContentTableColumn>();

    /// <summary>
    /// Count is internal in this stub, whereas Inventor's ContentTableColumns exposes Count
    /// publicly.
    /// </summary>
    internal int Count => Items.Count;

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class ContentTableColumn
{
    internal ContentTableColumn(string internalName, string displayHeading)
    {
        InternalName = internalName;
        DisplayHeading = displayHeading;
    }

    public string DisplayHeading { get; }

    public string InternalName { get; }
}

public partial class ContentTableRows : IEnumerable
{
    internal ContentTableRows()
    {
    }

    internal List<ContentTableRow> Items { get; } = new List<ContentTableRow>();

    public int Count => Items.Count;

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class ContentTableRow
{
    private readonly string[] _cells;

    internal ContentTableRow(ContentFamily family, string[] cells)
    {
        Family = family;
        _cells = (string[])cells.Clone();
    }

    internal ContentFamily Family { get; }

    // Column is 1-based.
    public string GetCellValue(int Column, object Unused)
    {
        if (Column < 1 || Column > _cells.Length) throw new ArgumentException($"There is no column {Column}.");
        return _cells[Column - 1];
    }

    // The cell under a column's internal name or display heading, or null.
    internal string Cell(string heading)
    {
        var columns = Family.TableColumns.Items;
        int index = columns.FindIndex(c => string.Equals(c.InternalName, heading, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = columns.FindIndex(c => string.Equals(c.DisplayHeading, heading, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? null : _cells[index];
    }

    internal string Designation => Cell("Size Designation") ?? string.Empty;
}

// The catalogue the stand-in's Content Center starts with: a few real metric sizes per family
// (dimensions in mm, as the Content Center tables publish them).
internal static class ContentCatalogue
{
    internal static void Fill(ContentTreeViewNode top)
    {
        var shapes = top.Child("Structural Shapes");
        var fasteners = top.Child("Fasteners");

        // I-sections: h, b, web s, flange t, root radius r.
        var iBeams = shapes.Child("I-Beams");
        AddISections(iBeams.AddFamily("DIN 1025-5", "DIN 1025-5", "DIN"), "IPE", new[,]
        {
            { 80, 80, 46, 3.8, 5.2, 5 },
            { 100, 100, 55, 4.1, 5.7, 7 },
            { 120, 120, 64, 4.4, 6.3, 7 },
            { 140, 140, 73, 4.7, 6.9, 7 },
            { 160, 160, 82, 5.0, 7.4, 9 },
            { 180, 180, 91, 5.3, 8.0, 9 },
            { 200, 200, 100, 5.6, 8.5, 12 },
            { 220, 220, 110, 5.9, 9.2, 12 },
            { 240, 240, 120, 6.2, 9.8, 15 },
            { 270, 270, 135, 6.6, 10.2, 15 },
            { 300, 300, 150, 7.1, 10.7, 15 },
        });
        AddISections(iBeams.AddFamily("DIN 1025-3", "DIN 1025-3", "DIN"), "HEA", new[,]
        {
            { 100, 96, 100, 5.0, 8.0, 12 },
            { 120, 114, 120, 5.0, 8.0, 12 },
            { 140, 133, 140, 5.5, 8.5, 12 },
            { 160, 152, 160, 6.0, 9.0, 15 },
            { 180, 171, 180, 6.0, 9.5, 15 },
            { 200, 190, 200, 6.5, 10.0, 18 },
            { 240, 230, 240, 7.5, 12.0, 21 },
        });
        AddISections(iBeams.AddFamily("DIN 1025-2", "DIN 1025-2", "DIN"), "HEB", new[,]
        {
            { 100, 100, 100, 6.0, 10.0, 12 },
            { 120, 120, 120, 6.5, 11.0, 12 },
            { 140, 140, 140, 7.0, 12.0, 12 },
            { 160, 160, 160, 8.0, 13.0, 15 },
            { 200, 200, 200, 9.0, 15.0, 18 },
            { 240, 240, 240, 10.0, 17.0, 21 },
        });

        // Channels: h, b, web s, flange t, root radius r1, toe radius r2.
        var upn = shapes.Child("Channels").AddFamily("DIN 1026-1", "DIN 1026-1", "DIN");
        Columns(upn, ("DESIGNATION", "Size Designation"), ("G_H", "h"), ("G_W", "b"), ("G_T1", "s"), ("G_T", "t"), ("G_IR", "r1"), ("G_ER", "r2"));
        foreach (var (h, b, s, t, r1, r2) in new[]
                 {
                     (80, 45, 6.0, 8.0, 8.0, 4.0),
                     (100, 50, 6.0, 8.5, 8.5, 4.5),
                     (120, 55, 7.0, 9.0, 9.0, 4.5),
                     (140, 60, 7.0, 10.0, 10.0, 5.0),
                     (160, 65, 7.5, 10.5, 10.5, 5.5),
                     (200, 75, 8.5, 11.5, 11.5, 6.0),
                 })
        {
            Row(upn, "UPN " + h, h, b, s, t, r1, r2);
        }

        // Equal angles: leg a, thickness t, root radius r1, toe radius r2.
        var angles = shapes.Child("Angles").AddFamily("EN 10056-1", "EN 10056-1", "EN");
        Columns(angles, ("DESIGNATION", "Size Designation"), ("G_H", "a"), ("G_T", "t"), ("G_IR", "r1"), ("G_ER", "r2"));
        foreach (var (a, t, r1, r2) in new[]
                 {
                     (40, 4.0, 6.0, 3.0),
                     (50, 5.0, 7.0, 3.5),
                     (60, 6.0, 8.0, 4.0),
                     (70, 7.0, 9.0, 4.5),
                     (80, 8.0, 10.0, 5.0),
                     (100, 10.0, 12.0, 6.0),
                 })
        {
            Row(angles, $"L {a}x{a}x{Text(t)}", a, t, r1, r2);
        }

        // Square and rectangular hollow sections share one family: h, b, wall t.
        var tubes = shapes.Child("Square/Rectangular Tubes").AddFamily("EN 10219-2", "EN 10219-2", "EN");
        Columns(tubes, ("DESIGNATION", "Size Designation"), ("G_H", "h"), ("G_W", "b"), ("G_T", "t"));
        foreach (var (h, b, t) in new[]
                 {
                     (40, 40, 3.0), (50, 50, 4.0), (60, 60, 4.0), (80, 80, 5.0), (100, 100, 6.0),
                     (80, 40, 4.0), (100, 50, 5.0), (120, 60, 5.0), (150, 100, 6.0),
                 })
        {
            Row(tubes, $"{(h == b ? "SHS" : "RHS")} {h}x{b}x{Text(t)}", h, b, t);
        }

        // Circular hollow sections: outside diameter D, wall t.
        var chs = shapes.Child("Round Tubes").AddFamily("EN 10219-2 CHS", "EN 10219-2", "EN");
        Columns(chs, ("DESIGNATION", "Size Designation"), ("G_D", "D"), ("G_T", "t"));
        foreach (var (d, t) in new[] { (48.3, 3.2), (60.3, 4.0), (76.1, 4.0), (88.9, 5.0), (114.3, 5.0) })
        {
            Row(chs, $"CHS {Text(d)}x{Text(t)}", d, t);
        }

        // Round bars: diameter D.
        var bars = shapes.Child("Round Bars").AddFamily("EN 10060", "EN 10060", "EN");
        Columns(bars, ("DESIGNATION", "Size Designation"), ("G_D", "D"));
        foreach (var d in new[] { 10, 12, 16, 20, 25, 30 })
        {
            Row(bars, "RD " + d, d);
        }

        // Hex head bolts: d, width across flats s, head height k, thread length b; one row per length.
        var bolts = fasteners.Child("Bolts").Child("Hex Head");
        AddBolts(bolts.AddFamily("DIN EN 14399-4", "DIN EN 14399-4", "DIN"), new[]
        {
            (12, 22.0, 8.0, 21.0, 35, 100),
            (16, 27.0, 10.0, 26.0, 40, 130),
            (20, 32.0, 13.0, 31.0, 45, 160),
            (24, 41.0, 15.0, 36.0, 55, 200),
            (27, 46.0, 17.0, 39.0, 60, 200),
            (30, 50.0, 19.0, 42.0, 70, 200),
        }, fullyThreaded: false);
        AddBolts(bolts.AddFamily("ISO 4014", "ISO 4014", "ISO"), new[]
        {
            (8, 13.0, 5.3, 22.0, 35, 80),
            (10, 16.0, 6.4, 26.0, 40, 100),
            (12, 18.0, 7.5, 30.0, 45, 120),
            (16, 24.0, 10.0, 38.0, 55, 150),
            (20, 30.0, 12.5, 46.0, 65, 160),
            (24, 36.0, 15.0, 54.0, 80, 200),
        }, fullyThreaded: false);
        AddBolts(bolts.AddFamily("ISO 4017", "ISO 4017", "ISO"), new[]
        {
            (8, 13.0, 5.3, 0.0, 16, 80),
            (10, 16.0, 6.4, 0.0, 20, 100),
            (12, 18.0, 7.5, 0.0, 25, 120),
            (16, 24.0, 10.0, 0.0, 30, 150),
            (20, 30.0, 12.5, 0.0, 40, 160),
        }, fullyThreaded: true);

        // Plain washers: d, inside diameter d1, outside diameter d2, height h.
        var washers = fasteners.Child("Washers").Child("Plain");
        AddWashers(washers.AddFamily("DIN EN 14399-6", "DIN EN 14399-6", "DIN"), new[]
        {
            (12, 13.0, 24.0, 3.0), (16, 17.0, 30.0, 4.0), (20, 21.0, 37.0, 4.0),
            (24, 25.0, 44.0, 4.0), (27, 28.0, 50.0, 5.0), (30, 31.0, 56.0, 5.0),
        });
        AddWashers(washers.AddFamily("ISO 7089", "ISO 7089", "ISO"), new[]
        {
            (8, 8.4, 16.0, 1.6), (10, 10.5, 20.0, 2.0), (12, 13.0, 24.0, 2.5),
            (16, 17.0, 30.0, 3.0), (20, 21.0, 37.0, 3.0), (24, 25.0, 44.0, 4.0),
        });

        // Hex nuts: d, width across flats s, nut height m (published as "Head Height").
        var nuts = fasteners.Child("Nuts").Child("Hex");
        AddNuts(nuts.AddFamily("DIN EN 14399-4", "DIN EN 14399-4", "DIN"), new[]
        {
            (12, 22.0, 10.0), (16, 27.0, 13.0), (20, 32.0, 16.0),
            (24, 41.0, 20.0), (27, 46.0, 22.0), (30, 50.0, 24.0),
        });
        AddNuts(nuts.AddFamily("ISO 4032", "ISO 4032", "ISO"), new[]
        {
            (8, 13.0, 6.8), (10, 16.0, 8.4), (12, 18.0, 10.8),
            (16, 24.0, 14.8), (20, 30.0, 18.0), (24, 36.0, 21.5),
        });
    }

    private static void AddISections(ContentFamily family, string prefix, double[,] rows)
    {
        Columns(family, ("DESIGNATION", "Size Designation"), ("G_H", "h"), ("G_W", "b"), ("G_T1", "s"), ("G_T", "t"), ("G_IR", "r"));
        for (int i = 0; i < rows.GetLength(0); i++)
        {
            Row(family, prefix + " " + Text(rows[i, 0]), rows[i, 1], rows[i, 2], rows[i, 3], rows[i, 4], rows[i, 5]);
        }
    }

    private static void AddBolts(ContentFamily family, (int D, double S, double K, double B, int MinLength, int MaxLength)[] sizes, bool fullyThreaded)
    {
        Columns(family, ("DESIGNATION", "Size Designation"), ("ND", "Nominal Diameter"), ("NLG", "Nominal Length"),
            ("B", "Thread Length"), ("S", "Width Across Flats"), ("K", "Head Height"));
        foreach (var size in sizes)
        {
            for (int length = size.MinLength; length <= size.MaxLength; length += length < 100 ? 5 : 10)
            {
                double thread = fullyThreaded ? length : Math.Min(size.B, length);
                Row(family, $"M{size.D} x {length}", size.D, length, thread, size.S, size.K);
            }
        }
    }

    private static void AddWashers(ContentFamily family, (int D, double D1, double D2, double H)[] sizes)
    {
        Columns(family, ("DESIGNATION", "Size Designation"), ("ND", "Nominal Diameter"), ("D1", "Inside Diameter"),
            ("D2", "Outside Diameter"), ("H", "Height"));
        foreach (var size in sizes)
        {
            Row(family, Text(size.D), size.D, size.D1, size.D2, size.H);
        }
    }

    private static void AddNuts(ContentFamily family, (int D, double S, double M)[] sizes)
    {
        Columns(family, ("DESIGNATION", "Size Designation"), ("ND", "Nominal Diameter"), ("S", "Width Across Flats"), ("M", "Head Height"));
        foreach (var size in sizes)
        {
            Row(family, "M" + size.D, size.D, size.S, size.M);
        }
    }

    private static void Columns(ContentFamily family, params (string InternalName, string DisplayHeading)[] columns)
    {
        foreach (var column in columns)
        {
            family.AddColumn(column.InternalName, column.DisplayHeading);
        }
    }

    private static void Row(ContentFamily family, string designation, params double[] values)
    {
        var cells = new string[values.Length + 1];
        cells[0] = designation;
        for (int i = 0; i < values.Length; i++)
        {
            cells[i + 1] = Text(values[i]);
        }

        family.AddRow(cells);
    }

    private static string Text(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
