using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Services.Steel;
using GalnoNia.UI;
using Inventor;
using Xunit;

namespace GalnoNia.Tests;

public class ConnectionTests : IDisposable
{
    private static readonly string Config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalnoNia");
    private readonly Dictionary<string, string> _saved = new();

    /// <summary>The portal, and two secondary beams running into the web of its top beam (mm).</summary>
    private static readonly string[] Floor = Frames.Portal.Concat(new[] { "2000 -2000 3000 2000 0 3000", "1000 -2000 3000 1000 0 3000" }).ToArray();

    public ConnectionTests()
    {
        // Each test starts from the dialogs' defaults; what was there is put back afterwards.
        foreach (string file in UserFiles())
        {
            _saved[file] = File.Exists(file) ? File.ReadAllText(file) : null;
            File.Delete(file);
        }
    }

    private static IEnumerable<string> UserFiles() =>
        new[] { "AngularConnection", "ManualBolting", "DeleteConnection", "CustomConnection", "Endplate", "CopeCutSides", "Miterplate" }.Select(k => Path.Combine(Config, "LastUsed." + k + ".json"));

    public void Dispose()
    {
        string folder = new CustomConnectionLibrary().FolderPath;
        if (Directory.Exists(folder))
        {
            foreach (string file in Directory.GetFiles(folder, "Test joint*.json"))
                File.Delete(file);
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        foreach (var (file, text) in _saved.Select(p => (p.Key, p.Value)))
            if (text == null) File.Delete(file); else File.WriteAllText(file, text);
    }

    /// <summary>Sets the check box of the last row with this caption.</summary>
    private static void Check(Form form, string caption, bool on) =>
        Ui.Run(() => ((CheckBox)Ui.Controls(form).OfType<Label>().Last(c => c.Text == caption).Tag).Checked = on);

    private static List<ComponentOccurrence> All(System.Collections.IEnumerable occurrences) =>
        occurrences.Cast<ComponentOccurrence>().SelectMany(o => new[] { o }.Concat(All(o.SubOccurrences))).ToList();

    /// <summary>Every occurrence at any depth, or those a connection of the given type tagged.</summary>
    private static List<ComponentOccurrence> Parts(Host host, string type = null) =>
        Ui.Run(() => All(host.Assembly().ComponentDefinition.Occurrences).Where(o => type == null || Tag(o, "Type") == type).ToList());

    private static List<string> Labels(Form form) => Ui.Run(() => Ui.Controls(form).OfType<Label>().Select(l => l.Text).ToList());

    private static string Tag(ComponentOccurrence o, string name)
    {
        try { return o.AttributeSets["GalnoNiaConnection"][name].Value as string; }
        catch { return null; }
    }

    /// <summary>A pair of cleats bolted to the web of the secondary beam and of the top beam, through the dialog: as set, or as a standard.</summary>
    private static void Angles(Host host, List<ComponentOccurrence> beams, string standard = null, int placed = 26)
    {
        var form = host.Open<AngularConnectionForm>("Angular connection");
        Assert.Equal(new[] { "Angle connection: Pick a face for each side of the connection." }, Frames.Press(form, "+"));
        if (standard == null)
            Check(form, "Welded to this side", false);
        else
        {
            Frames.Choose(form, standard);
            Assert.Empty(Frames.Press(form, "Load"));
            Assert.Contains(Labels(form), t => t.StartsWith("Loaded the standard " + standard + "."));
        }
        host.PickRows("Face", "of " + beams[1].Name + ": planar, normal (1, 0, 0), centre (2003.25,", "of " + beams[0].Name + ": planar, normal (0, -1, 0), centre (2000, -3.25,");
        Assert.Equal(new[] { "Angle connection: " + placed + " parts were placed." }, Frames.Press(form, "Execute"));
    }

    [Fact]
    public void AngularConnectionBoltsAPairOfCleatsToBothWebs()
    {
        using var host = new Host(Floor.Append("0 0 2500 4000 0 2500").ToArray());
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 3000) –", "(2000, -2000, 3000)");
        // The standard: L 100x10, both sides bolted with three M20 in 22 mm holes - three bolts through the pair and the
        // secondary web, three more through each cleat and the top beam's web.
        Angles(host, beams, "L 100x10 - 3 x M20", placed: 2 + 9 * 4);
        var parts = Parts(host, "Angle");
        Assert.Single(parts.Select(o => Tag(o, "Id")).Distinct());
        Assert.Equal(2, parts.Count(o => o.Name.StartsWith("AN-L-100x10")));
        Assert.Equal(9, parts.Count(o => o.Name.StartsWith("M20 x")));
        Assert.Equal(3, host.Window.PickRows.Count(r => r.Contains("of " + beams[1].Name + ": cylindrical, Ø 22 mm")));
        Assert.Equal(6, host.Window.PickRows.Count(r => r.Contains("of " + beams[0].Name + ": cylindrical, Ø 22 mm")));
        var folders = Ui.Run(() => host.Assembly().BrowserPanes.Cast<BrowserPaneObject>()
            .SelectMany(p => p.TopNode.BrowserFolders.Cast<BrowserFolder>()).Select(f => f.Name).ToList());
        Assert.Contains(folders, f => f.StartsWith("Angle connection"));

        // The defaults (a pair of L 80x8, two M16 through the pair and a beam's web) with the second side bolted to a
        // column's flange: two M16 through each cleat, gripping its leg and the flange only, 8 + 10.7 mm.
        File.Delete(UserFiles().First());
        var column = host.CreateBeams("EN 10365 IPE", "IPE 300", "(4000, 0, 0)");
        var beam = host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 2500)");
        var form = host.Open<AngularConnectionForm>("Angular connection");
        Check(form, "Welded to this side", false);
        host.PickRows("Face", "of " + beam[0].Name + ": planar, normal (0, 1, 0), centre (2000, 2.8,", "of " + column[0].Name + ": planar, normal (-1, 0, 0), centre (3850,");
        Assert.Equal(new[] { "Angle connection: 26 parts were placed." }, Frames.Press(form, "Execute"));
        Assert.Equal(new[] { "M16 x 45", "M16 x 45", "M16 x 45", "M16 x 45", "M16 x 50", "M16 x 50" }, Parts(host).Where(o => o.Name.StartsWith("M16 x")).Select(o => o.Name.Split(':')[0]).OrderBy(n => n));

        // The bolt picker reopens on the chosen screw family also when no organisation publishes it, under "Other".
        Ui.Run(() => host.App.ContentCenter.FindNode(ContentCenterService.HexBolts).AddFamily("Plain bolts", "Plain bolts", ""));
        Services.DialogMemory.Save("AngularConnection", new Models.Steel.AngularConnectionOptions
            { First = new Models.Steel.AngularSideOptions { BoltSelection = new Models.Steel.BoltSelection { ScrewFamily = "Plain bolts" } } });
        form = host.Open<AngularConnectionForm>("Angular connection");
        string picker = null;
        Frames.Press(form, "Assemble...", d => { picker = string.Join(" / ", Ui.Controls(d).OfType<ComboBox>().Take(2).Select(c => c.Text)); return true; });
        Assert.Equal("Other / Plain bolts", picker);
    }

    [Fact]
    public void BoltingPlacesAStackThroughEachMergedHole()
    {
        // Holes only: a pair of cleats drilled with the web of a beam that frames into a column's flange, welded to the column.
        using var host = new Host("0 0 0 0 0 3000", "100 0 2500 2000 0 2500");
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(100, 0, 2500)");
        var angles = host.Open<AngularConnectionForm>("Angular connection");
        Ui.Run(() => Ui.Find<RadioButton>(angles, "Create holes only").Checked = true);
        host.PickRows("Face", "Face 5 of " + beams[1].Name + ":", "Face 1 of " + beams[0].Name + ":");
        Assert.Equal(new[] { "Angle connection: 2 parts were placed." }, Frames.Press(angles, "Execute"));
        var form = host.Open<BoltingForm>("Bolting");
        Assert.Equal(new[] { "Manual Bolting: Select at least one hole to bolt." }, Frames.Press(form, "+"));
        // A face that is no hole is refused.
        host.PickRows("Face", "Face 1 of " + beams[1].Name + ":");
        Assert.Contains(Labels(form), t => t == "No holes selected. Pick the cylindrical face of each hole.");
        host.PickRows("Face", host.Window.PickRows.Where(r => r.Contains("cylindrical, Ø 18 mm")).Select(r => r.Trim()).ToArray());
        var list = Ui.Run(() => Ui.Controls(form).OfType<ListBox>().First().Items.Cast<string>().ToList());
        Assert.Equal(new[] { "Ø18 mm, grip 22.5 mm at (135, 11, 2465)", "Ø18 mm, grip 22.5 mm at (135, 11, 2535)" }, list.OrderBy(s => s));
        Assert.Empty(Frames.Press(form, "Execute"));
        var bolts = Parts(host, "ManualBolting");
        // Sized from the grip: M16 (hole less 2 mm) long enough for 22.5 mm, two washers and a nut each.
        Assert.Equal(new[] { "16", "16", "16", "16", "M16", "M16", "M16 x 50", "M16 x 50" }, bolts.Select(b => b.Name.Split(':')[0]).OrderBy(n => n));
        Assert.Single(bolts.Select(o => Tag(o, "Id")).Distinct());

        // Opened again, a holes-only side shows the diameter it was last placed with.
        NumericUpDown HolesOnlyDiameter() => Ui.Controls(angles).OfType<GroupBox>().First(g => g.Text.Trim() == "Bolts").Controls.OfType<NumericUpDown>().Single();
        angles = host.Open<AngularConnectionForm>("Angular connection");
        Ui.Run(() => HolesOnlyDiameter().Value = 20);
        host.PickRows("Face 5 of", beams[1].Name + ":");
        host.PickRows("Face 1 of", "/" + beams[0].Name + ":");
        Assert.Equal(new[] { "Angle connection: 2 parts were placed." }, Frames.Press(angles, "Execute"));
        angles = host.Open<AngularConnectionForm>("Angular connection");
        Assert.Equal(20m, Ui.Run(() => HolesOnlyDiameter().Value));
    }

    [Fact]
    public void DeleteConnectionListsAndRemovesTheConnectionsOfAPickedPart()
    {
        using var host = new Host(Corners);
        host.Activate();
        var beams = Endplate(host);
        var plate = Parts(host).Single(o => o.Name.StartsWith("EP-"));
        string file = plate.ReferencedDocumentDescriptor.FullDocumentName;
        Assert.Contains("LengthMm = 3890", host.Window.ModelText);
        var form = host.Open<DeleteConnectionForm>("Delete connection");
        Assert.Equal(new[] { "Delete connection: Pick a connection part or a connected beam first." }, Frames.Press(form, "+"));

        host.PickRows("Occurrence", plate.Name);
        var list = Ui.Run(() => Ui.Controls(form).OfType<ListView>().First().Items.Cast<ListViewItem>()
            .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList());
        // The plate and its four bolts of screw, two washers and nut.
        Assert.Equal(new[] { "Endplate (double) | " + Path.GetFileNameWithoutExtension(beams[1].ReferencedDocumentDescriptor.FullDocumentName) + " | 17" }, list);
        Check(form, "Also delete the part files", false);
        Assert.Empty(Frames.Press(form, "Remove selected"));
        Assert.Empty(Parts(host, "Endplate"));
        Assert.True(File.Exists(file));
        // The trimmed beam gets its length back.
        Assert.DoesNotContain("LengthMm = 3890", host.Window.ModelText);
        Assert.Equal(2, host.Window.ModelText.Split('\n').Count(l => l.Trim() == "LengthMm = 4000"));
    }

    /// <summary>Teaches the joint of beams[0] (cross) and beams[1] (end) through the Learn dialog, all cuts ticked.</summary>
    private static List<string> Learn(Host host, List<ComponentOccurrence> beams, string name, string connection = "Angle (double)")
    {
        var form = host.Open<LearnCustomConnectionForm>("Learn Custom Connection");
        Assert.Equal(new[] { "Learn custom connection: Pick the cross beam and then the end beam of the joint." }, Frames.Press(form, "+"));
        host.PickRows("Occurrence", beams[0].Name, beams[1].Name);
        var rows = Ui.Run(() => Ui.Controls(form).OfType<CheckedListBox>().First().CheckedItems.Cast<object>().Select(i => i.ToString()).ToList());
        Assert.Equal(connection, Assert.Single(rows).Split('[')[0].Trim());
        var cuts = Ui.Run(() => Ui.Controls(form).OfType<CheckedListBox>().Last());
        Ui.Run(() => { for (int i = 0; i < cuts.Items.Count; i++) cuts.SetItemChecked(i, true); });
        Ui.Run(() => Ui.Controls(form).OfType<TextBox>().Last().Text = name);
        return Frames.Press(form, "Execute");
    }

    [Fact]
    public void LearnCustomConnectionSavesTheTickedPartsAndCutsOfAJoint()
    {
        // The first secondary beam coped, then cleated web to web.
        using var host = new Host(Floor.Concat(new[] { "10000 0 0 10000 0 3000", "10000 0 3000 14000 0 3000" }).ToArray());
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 3000) –", "(2000, -2000, 3000)", "(1000, -2000, 3000)");
        var cope = host.Open<CopeCutForm>("Cope cut");
        host.PickRows("Occurrence", beams[1].Name, beams[0].Name);
        Assert.Empty(Frames.Press(cope, "Calculate default values"));
        Assert.Empty(Frames.Press(cope, "Execute"));
        Angles(host, beams);

        var shown = Learn(host, beams, "Test joint A");
        var definition = new CustomConnectionLibrary().Load().Single(d => d.Name == "Test joint A");
        Assert.Equal(new[] { "Learn custom connection: Learnt \"Test joint A\": " + definition.Describe() + "." }, shown);
        Assert.Equal(new[] { "HEA 200", "HEA 200" }, new[] { definition.CrossDesignation, definition.EndDesignation });
        Assert.Equal(90, definition.AngleDeg, 3);
        Assert.True(definition.HasBolts);
        var cleats = definition.Parts.Where(p => p.Kind == "Profile").ToList();
        Assert.Equal(new[] { "L 80x8", "L 80x8" }, cleats.Select(p => p.Designation));
        Assert.All(cleats, p => Assert.Equal(4, p.Bores.Count));
        // Both cope cuts, each read back from its sketch as one closed chain, each segment starting where the last ended.
        Assert.Equal(2, definition.Cuts.Count);
        foreach (var cut in definition.Cuts)
        {
            Assert.Equal("Cope cut", cut.CutType);
            Assert.Equal(new[] { cut.Loops.Count }, cut.LoopSizes);
            for (int i = 0; i < cut.Loops.Count; i++)
            {
                double[] a = cut.Loops[i], b = cut.Loops[(i + 1) % cut.Loops.Count];
                Assert.True(Math.Abs(a[3] - b[1]) < 1e-6 && Math.Abs(a[4] - b[2]) < 1e-6, "segment " + i + " does not reach the next");
            }
        }

        // Placed on the other secondary beam: the cuts are made again and the cleats rebuilt, its web and the top beam's
        // drilled where they were bolted to the first one's and the top beam, two bolts through the pair and the web and
        // two through each cleat and the top beam's web: 2 + 6 x 4 parts.
        var custom = host.Open<CustomConnectionForm>("Custom Connection");
        host.PickRows("Occurrence", beams[0].Name, beams[2].Name);
        Assert.Equal(new[] { "Build custom connection: 26 parts were placed." }, Frames.Press(custom, "Execute"));
        Assert.Equal(2, host.Window.PickRows.Count(r => r.Contains("of " + beams[2].Name + ": cylindrical, Ø 18 mm")));
        Assert.Equal(8, host.Window.PickRows.Count(r => r.Contains("of " + beams[0].Name + ": cylindrical, Ø 18 mm")));
        Assert.Equal(6, Parts(host, "Custom").Count(o => o.Name.StartsWith("M16 x 50")));
        var cuts = Ui.Run(() => PlacedBeam.TryRead(beams[2], new ProfileLibraryService(), out var beam) ? new BeamCutService().ListCuts(beam).ToList() : null);
        Assert.Equal(new[] { "Cope cut", "Cope cut" }, cuts.Select(c => c.CutType));
        Assert.Equal(2, Parts(host).Count(o => o.Name.StartsWith("CA-Test-joint-A")));

        // A double miter taught from its end beam learns that beam's own trim, at its start by the joint, though the
        // column's plate is met first.
        var knee = host.CreateBeams("EN 10365 HEA", "HEA 200", "(10000, 0, 0)", "(10000, 0, 3000) –");
        var miter = host.Open<MiterplateForm>("Miterplate");
        host.PickRows("Occurrence", knee[0].Name, knee[1].Name);
        Check(miter, "Doubleplate", true);
        Assert.Empty(Frames.Press(miter, "Execute"));
        Assert.Single(Learn(host, knee, "Test joint M", "Miterplate (double)"));
        definition = new CustomConnectionLibrary().Load().Single(d => d.Name == "Test joint M");
        Assert.Equal((14.14, true), (Math.Round(definition.EndTrimMm, 2), definition.TrimAtStart));
    }

    /// <summary>Two portals' corners, 6 m apart (mm); an end plate is built through its dialog on the first.</summary>
    private static readonly string[] Corners = { "0 0 0 0 0 3000", "0 0 2500 4000 0 2500", "6000 0 0 6000 0 3000", "6000 0 2500 10000 0 2500" };

    private static List<ComponentOccurrence> Endplate(Host host, params string[] lines)
    {
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", lines.Length > 0 ? lines : new[] { "(0, 0, 0)", "(0, 0, 2500) –", "(6000, 0, 0)", "(6000, 0, 2500) –" });
        Endplate(host, beams[1], beams[0]);
        return beams;
    }

    private static void Endplate(Host host, ComponentOccurrence beam, ComponentOccurrence column)
    {
        var plate = host.Open<EndplateForm>("Endplate");
        host.PickRows("Occurrence", beam.Name);
        host.PickRows("Face 1 of", column.Name);
        Frames.Choose(plate, "HEA 200 - flush - 4 x M20");
        Assert.Empty(Frames.Press(plate, "Load"));
        Check(plate, "Propagate holes", true);
        Assert.Empty(Frames.Press(plate, "Execute"));
    }

    [Fact]
    public void CustomConnectionPlacesATaughtEndplateJointOnAnotherPair()
    {
        using var host = new Host(Corners.Append("10000 0 0 10000 0 3000").ToArray());
        host.Activate();
        var beams = Endplate(host);
        Assert.Single(Learn(host, beams, "Test joint B", "Endplate (double)"));
        // The other pair's beam already sits in a weldment, with an end plate at its far end against a third column.
        Endplate(host, beams[3], host.CreateBeams("EN 10365 HEA", "HEA 200", "(10000, 0, 0)")[0]);

        var form = host.Open<CustomConnectionForm>("Custom Connection");
        Assert.Equal(new[] { "Build custom connection: Pick the cross beam and then the end beam." }, Frames.Press(form, "+"));
        host.PickRows("Occurrence", beams[2].Name, beams[3].Name);
        var list = Ui.Run(() => Ui.Controls(form).OfType<ListBox>().First());
        Assert.StartsWith("Test joint B", Ui.Run(() => list.SelectedItem.ToString()));
        Assert.Matches(@"^Build custom connection: \d+ parts were placed\.$", Assert.Single(Frames.Press(form, "+")));
        // The end beam trimmed as the taught one was, kept in its weldment with the new plate, no other weldment made; holes
        // drilled in the column, bolts through them.
        Assert.Contains("HEA-200-004:1 — ", host.Window.ModelText.Split(new[] { "Weldment-002:1" }, StringSplitOptions.None)[1]);
        Assert.DoesNotContain("Weldment-003", host.Window.ModelText);
        Assert.Contains("LengthMm = 3780", host.Window.ModelText);
        Assert.Equal(4, host.Window.PickRows.Count(r => r.Contains("of " + beams[2].Name + ": cylindrical, Ø 22 mm")));
        var placed = Parts(host, "Custom");
        Assert.Contains(placed, o => o.Name.StartsWith("CU-Test-joint-B"));
        Assert.Equal(4, placed.Count(o => o.Name.StartsWith("M20 x")));

        // Two parallel columns: the angle is 90° off, so the joint is only a near match, scored 100 less 1.5 a degree, at most 30.
        host.PickRows("Occurrence", beams[0].Name, beams[2].Name);
        Assert.Empty(Ui.Run(() => list.Items.Cast<object>().ToList()));
        Check(form, "Enable AI Connection", true);
        Assert.StartsWith("Test joint B", Ui.Run(() => list.SelectedItem.ToString()));
        Assert.Equal("Taught on HEA 200 into HEA 200 at 90 degrees, trims 110 mm off the end beam. Fit 70%.",
            Labels(form).Single(t => t.StartsWith("Taught on")));

        // Forget removes the definition from the library, after asking.
        Assert.Single(Frames.Press(form, "Forget this connection", Frames.Yes));
        Assert.DoesNotContain(new CustomConnectionLibrary().Load(), d => d.Name == "Test joint B");
        Assert.Empty(Ui.Run(() => list.Items.Cast<object>().ToList()));
    }

    [Fact]
    public void CustomConnectionPlacesAJointLearntAtAFarEndAtTheCornerOfABeamOfAnotherLength()
    {
        // Beams of 4000 and 3500 mm, each running into its column at its far end.
        using var host = new Host("4000 0 0 4000 0 3000", "0 0 2500 4000 0 2500", "9500 0 0 9500 0 3000", "6000 0 2500 9500 0 2500");
        host.Activate();
        var beams = Endplate(host, "(4000, 0, 0)", "(0, 0, 2500) –", "(9500, 0, 0)", "(6000, 0, 2500) –");
        Assert.Single(Learn(host, beams, "Test joint E", "Endplate (double)"));

        var form = host.Open<CustomConnectionForm>("Custom Connection");
        host.PickRows("Occurrence", beams[2].Name, beams[3].Name);
        Assert.Matches(@"^Build custom connection: \d+ parts were placed\.$", Assert.Single(Frames.Press(form, "+")));
        // Trimmed at its far end, the plate on the column's face there, only that flange drilled and bolted.
        Assert.Contains("LengthMm = 3390", host.Window.ModelText);
        var plate = Parts(host, "Custom").Single(o => o.Name.StartsWith("CU-Test-joint-E"));
        Assert.Equal((9390.0, 9405.0), Ui.Run(() => { var b = plate.SurfaceBodies[1].RangeBox; return (Math.Round(b.MinPoint.X * 10, 3), Math.Round(b.MaxPoint.X * 10, 3)); }));
        Assert.Equal(4, host.Window.PickRows.Count(r => r.Contains("of " + beams[2].Name + ": cylindrical, Ø 22 mm")));
        Assert.Equal(4, Parts(host, "Custom").Count(o => o.Name.StartsWith("M20 x")));
    }

    [Fact]
    public void CustomConnectionBoltsACleatJointLearntOnAColumnFlangeThroughTheNearFlangeOnly()
    {
        // Two IPE 200 beams, each running into an IPE 300 column's flange at its far end.
        using var host = new Host("4000 0 0 4000 0 3000", "0 0 2500 4000 0 2500", "10000 0 0 10000 0 3000", "6000 0 2500 10000 0 2500");
        host.Activate();
        var columns = host.CreateBeams("EN 10365 IPE", "IPE 300", "(4000, 0, 0)", "(10000, 0, 0)");
        var beams = host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 2500)", "(6000, 0, 2500)");
        // A pair of L 80x8 welded to the beam's web and bolted to the column's flange, two M16 through each.
        var form = host.Open<AngularConnectionForm>("Angular connection");
        Ui.Run(() => ((CheckBox)Ui.Controls(form).OfType<Label>().First(c => c.Text == "Welded to this side").Tag).Checked = true);
        Check(form, "Welded to this side", false);
        host.PickRows("Face", "of " + beams[0].Name + ": planar, normal (0, 1, 0), centre (2000, 2.8,", "of " + columns[0].Name + ": planar, normal (-1, 0, 0), centre (3850,");
        Assert.Equal(new[] { "Angle connection: 18 parts were placed." }, Frames.Press(form, "Execute"));
        Assert.Single(Learn(host, new List<ComponentOccurrence> { columns[0], beams[0] }, "Test joint F"));

        // Each bolt grips its cleat's leg and the near flange, 8 + 10.7 mm, not the column's far flange across the gap.
        var custom = host.Open<CustomConnectionForm>("Custom Connection");
        host.PickRows("Occurrence", columns[1].Name, beams[1].Name);
        Assert.Equal(new[] { "Build custom connection: 18 parts were placed." }, Frames.Press(custom, "Execute"));
        Assert.Equal(new[] { "M16 x 45", "M16 x 45", "M16 x 45", "M16 x 45" }, Parts(host, "Custom").Where(o => o.Name.StartsWith("M16 x")).Select(o => o.Name.Split(':')[0]));
    }

    [Fact]
    public void TheLibraryReadsWhatItWritesAndSkipsBadFiles()
    {
        var library = new CustomConnectionLibrary();
        library.Save(new Models.Steel.CustomConnectionDefinition { Name = "Test joint C/1", EndTrimMm = 15, Parts = { new() { Kind = "Plate", Outline = { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 0.0, 10 } } } } });
        File.WriteAllText(Path.Combine(library.FolderPath, "Test joint bad.json"), "{ not json");
        File.WriteAllText(Path.Combine(library.FolderPath, "Test joint D.json"), "{ \"EndTrimMm\": 5 }");
        // The unreadable file is skipped, the nameless one named after its file, and the list sorted by name.
        var loaded = library.Load().Where(d => d.Name.StartsWith("Test joint")).ToList();
        Assert.Equal(new[] { "Test joint C/1", "Test joint D" }, loaded.Select(d => d.Name));
        Assert.Equal(Path.Combine(library.FolderPath, "Test joint C_1.json"), loaded[0].FilePath);
        Assert.Equal(new[] { 15.0, 5 }, loaded.Select(d => d.EndTrimMm));
        Assert.Equal(new[] { 10.0, 0 }, loaded[0].Parts.Single().Outline[1]);
    }
}
