using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;
using GalnoNia.UI;
using Inventor;
using Xunit;
using static GalnoNia.Tests.Frames;

namespace GalnoNia.Tests;

public class PlateTests
{
    // The parts placed whose names start so: top-level ones and those inside weldments.
    private static List<ComponentOccurrence> Named(Host host, string prefix) => Ui.Run(() => host.Occurrences()
        .SelectMany(o => o.SubOccurrences.Count > 0 ? o.SubOccurrences.Cast<ComponentOccurrence>() : new[] { o })
        .Where(o => o.Name.StartsWith(prefix)).ToList());

    private static ComponentOccurrence Make(Host host, string category, string series, string size, string line)
    {
        var before = host.Occurrences();
        var form = host.Open<CreateBeamForm>("Create Beam");
        foreach (var item in new[] { category, series, size }) Frames.Choose(form, item);
        host.PickRows("3D sketch line", line);
        Assert.Empty(Frames.Press(form, "Execute"));
        Forget("CreateBeam"); // the next Create Beam starts on I-beams again, as Frames.CreateBeams expects
        return host.Occurrences().Except(before).Single();
    }


    private static double LengthMm(Host host, string name) => Read(Named(host, name).Single()).LengthCm * 10;

    // Where the part's origin is placed, in assembly space (mm).
    private static V3 At(ComponentOccurrence o) => Ui.Run(() => V3.From(o.Transformation.Translation) * 10);

    // From how low to how high (Z, mm) the part reaches.
    private static (double, double) SpanZ(ComponentOccurrence o) =>
        Ui.Run(() => { var b = o.SurfaceBodies[1].RangeBox; return (Math.Round(b.MinPoint.Z * 10, 3), Math.Round(b.MaxPoint.Z * 10, 3)); });

    // The n-th face of the member (numbered as the pick rows are), in assembly space.
    private static Face FaceOf(ComponentOccurrence o, int n) => Ui.Run(() => o.SurfaceBodies[1].Faces[n]);

    private static string Error(Action action) => Ui.Run(() => Assert.Throws<InvalidOperationException>(action).Message);

    // Diameters (mm) of the cylindrical faces of the part.
    private static List<double> Holes(ComponentOccurrence o) => Ui.Run(() => o.SurfaceBodies.Cast<SurfaceBody>().SelectMany(b => b.Faces.Cast<Face>())
        .Where(f => f.SurfaceType == SurfaceTypeEnum.kCylinderSurface).Select(f => Math.Round(((Cylinder)f.Geometry).Radius * 20, 3)).ToList());

    // Where the part's hole axes cross the plane square to them through the origin (mm).
    private static List<string> Axes(ComponentOccurrence o) => Ui.Run(() => o.SurfaceBodies.Cast<SurfaceBody>().SelectMany(b => b.Faces.Cast<Face>())
        .Select(f => f.Geometry).OfType<Cylinder>().Select(c => (p: V3.From(c.BasePoint), a: V3.From(c.AxisVector))).Select(h => h.p - h.a * V3.Dot(h.p, h.a))
        .Select(p => $"{Math.Round(p.X * 10, 2) + 0d} {Math.Round(p.Y * 10, 2) + 0d} {Math.Round(p.Z * 10, 2) + 0d}").Distinct().OrderBy(p => p).ToList());

    private static string Description(ComponentOccurrence o) => Ui.Run(() => (string)((PartDocument)o.ReferencedDocumentDescriptor.ReferencedDocument)
        .PropertySets["Design Tracking Properties"]["Description"].Value);

    // The spin boxes of a row label, or under a grid header ("Rows", "Columns").
    private static List<NumericUpDown> Fields(Control form, string label) => Ui.Run(() =>
    {
        var caption = Ui.Controls(form).OfType<Label>().First(l => l.Text == label);
        return caption.Parent.Controls.OfType<NumericUpDown>().Where(n => n.Bottom > caption.Top && (n.Top < caption.Bottom || Math.Abs(n.Left - caption.Left) < 30))
            .OrderBy(n => n.Top).ToList();
    });

    private static decimal Value(Control form, string label) => Ui.Run(() => Fields(form, label)[0].Value);

    private static void Set(Control form, string label, params decimal[] values) =>
        Ui.Run(() => { for (int i = 0; i < values.Length; i++) Fields(form, label)[i].Value = values[i]; });

    private static bool Tick(Control form, string text, bool on = true) => Ui.Run(() =>
    {
        var box = Ui.Controls(form).OfType<Label>().FirstOrDefault(l => l.Text == text)?.Tag as ButtonBase
            ?? Ui.Controls(form).OfType<ButtonBase>().First(c => c.Text == text || Equals(c.Tag, text));
        bool was = (box as CheckBox)?.Checked ?? ((RadioButton)box).Checked;
        if (box is CheckBox check) check.Checked = on; else ((RadioButton)box).Checked = true;
        return was;
    });

    private static string Note(Control form, string start) => Ui.Run(() => Ui.Controls(form).OfType<Label>().Select(l => l.Text).First(t => t.StartsWith(start)));

    private static void Forget(string key) => System.IO.File.Delete(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalnoNia", "LastUsed." + key + ".json"));

    [Fact]
    public void EndplateFillsDefaultsLoadsAStandardAndPlacesPlateBoltsAndHoles()
    {
        Forget("Endplate");
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var form = host.Open<EndplateForm>("Endplate");
        host.PickRows("Occurrence", beams[2].Name);
        host.PickRows("Face 1 of", beams[0].Name);
        Assert.Equal("Selected: HEA 200, face.", Note(form, "Selected"));
        // Defaults for the beam: a plate as thick as the flange, no holes - so bolts are refused.
        Assert.Equal(10m, Value(form, "Thickness [mm]"));
        Assert.StartsWith("End plate: Bolts need holes to go through.", Frames.Press(form, "+").Single());

        Frames.Choose(form, "HEA 200 - flush - 4 x M20");
        Assert.Empty(Frames.Press(form, "Load"));
        Assert.Equal("HEA 200 - flush - 4 x M20 on HEA 200: rows 45 / 120 from the top edge, columns 55 either side of the axis [mm].",
            Note(form, "HEA 200 - flush"));
        Tick(form, "Propagate holes");
        Assert.Empty(Frames.Press(form, "Execute"));

        var plate = Named(host, "EP-").Single();
        Assert.Equal(new[] { 22.0, 22, 22, 22 }, Holes(plate));
        // 4 bolts, each a screw, two washers and a nut, from the Content Center.
        Assert.Equal(4, Named(host, "M20 x 55").Count);
        // Each clamps the 15 mm plate (x 95 to 110) and the 10 mm flange behind the face: the head's
        // 4 mm washer on the plate's beam side, the nut's behind the flange.
        Assert.Equal(new[] { 85.0, 114 }, Named(host, "20:").Select(w => Math.Round(At(w).X, 3)).Distinct().OrderBy(x => x));
        Assert.Equal((8, 4), (Named(host, "20:").Count, Named(host, "M20:").Count));
        // Though they run back towards the beam, every part is placed by a right-handed frame, not a mirror.
        Assert.All(Named(host, "M20").Concat(Named(host, "20:")), o => Assert.True(Ui.Run(() =>
        { o.Transformation.GetCoordinateSystem(out _, out var x, out var y, out var z); return V3.Dot(V3.Cross(V3.From(x), V3.From(y)), V3.From(z)) > 0; })));
        // The beam is in a weldment with the plate and trimmed back to the column flange and plate.
        Assert.StartsWith("Weldment", Ui.Run(() => Named(host, beams[2].Name).Single().ParentOccurrence.Name));
        Assert.Equal(4000 - 95 - 15, LengthMm(host, beams[2].Name), 3);
        Assert.Contains("Type = Endplate", host.Window.ModelText);
        // The holes are carried into the column behind the face: the lower row (the upper one passes over its top),
        // besides the column's four root fillets (r 18 mm).
        Assert.Equal(new[] { 36.0, 36, 36, 36, 22, 22 }, Holes(host.Occurrences().Single(o => o.Name == beams[0].Name)));

        // The other column welded (a rib) and its weldment then moved 200 mm up: its holes still line up with the plate's,
        // besides the axes of its root fillets.
        var rib = host.Open<RibForm>("Rib");
        host.PickRows("Occurrence", beams[1].Name);
        Assert.Empty(Frames.Press(rib, "Execute"));
        Ui.Run(() => { var w = Named(host, beams[1].Name).Single().ParentOccurrence; var m = w.Transformation; m.SetTranslation(host.App.TransientGeometry.CreateVector(0, 0, 20), false); w.Transformation = m; });
        form = host.Open<EndplateForm>("Endplate");
        host.PickRows("Occurrence", beams[2].Name);
        host.PickRows("Face", beams[1].Name + ": planar, normal (-1, 0, 0), centre (3905,");
        Frames.Choose(form, "HEA 200 - flush - 4 x M20");
        Assert.Empty(Frames.Press(form, "Load"));
        Tick(form, "Propagate holes");
        // At the beam's far end too, Top lengthens the plate upwards and the rows are measured down from its top edge.
        Set(form, "Top offset [mm]", 40);
        Assert.Empty(Frames.Press(form, "Execute"));
        var far = Axes(Named(host, "EP-").Single(p => At(p).X > 2000));
        Assert.Equal(new[] { "0 55 2970", "0 -55 2970", "0 55 3090", "0 -55 3090" }, far);
        Assert.Equal(far.Concat(new[] { "3933 21.25 0", "3933 -21.25 0", "4067 21.25 0", "4067 -21.25 0" }), Axes(Named(host, beams[1].Name).Single()));
    }

    [Fact]
    public void EndplatePresetsAreSavedLoadedAndImported()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 3000) –");
        var form = host.Open<EndplateForm>("Endplate");
        host.PickRows("Occurrence", beams[0].Name);
        string name = "Mine " + Guid.NewGuid().ToString("N").Substring(0, 6);
        Set(form, "Thickness [mm]", 25);
        Ui.Run(() => Ui.Controls(form).OfType<ComboBox>().First().Text = name);
        Assert.Empty(Frames.Press(form, "Save"));
        Set(form, "Thickness [mm]", 8);
        Frames.Choose(form, name);
        Assert.Empty(Frames.Press(form, "Load"));
        Assert.Equal(25m, Value(form, "Thickness [mm]"));

        string csv = Path.Combine(host.Folder, "plates.csv");
        System.IO.File.WriteAllLines(csv, new[] { "Profile,Name,Thickness,Rows", "HEA 200," + name + " csv,30,2" });
        var shown = Frames.Press(form, "...", dialog =>
        {
            if (!Ui.Controls(dialog).Any(c => c.Text == "File name:")) return false;
            Ui.Controls(dialog).OfType<ComboBox>().First(c => !c.Text.Contains("*.")).Text = csv;
            Ui.Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            return true;
        }, _ => true);
        Assert.Equal("End plate: 1 plate(s) imported.", shown.Last());
        Frames.Choose(form, name + " csv");
        Assert.Empty(Frames.Press(form, "Load"));
        Assert.Equal(30m, Value(form, "Thickness [mm]"));

        // A plates file that cannot be read is not written over: saving says so and leaves it as it was.
        Ui.Run(() => form.Close());
        string file = EndplatePresetService.GetFilePath(), kept = System.IO.File.ReadAllText(file), bad = "[{ \"Name\": \"Old\", \"Options\": { \"ThicknessMm\": \"thick\" } }]";
        System.IO.File.WriteAllText(file, bad);
        try
        {
            form = host.Open<EndplateForm>("Endplate");
            Ui.Run(() => Ui.Controls(form).OfType<ComboBox>().First().Text = name + " new");
            Assert.StartsWith("End plate: The saved plates in " + file + " could not be read", Assert.Single(Frames.Press(form, "Save")));
            Assert.Equal(bad, System.IO.File.ReadAllText(file));
        }
        finally { System.IO.File.WriteAllText(file, kept); }
    }

    [Fact]
    public void MiterplatePutsAPlateOnEachBeamTrimsBothAndBolts()
    {
        Forget("Miterplate");
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(0, 0, 3000) –", "(4000, 0, 0)");
        // One plate, on the right column: on the 45 degree mitre the column ends at the plate's
        // outer face, 10 mm from the joint; the beam keeps its own length, up to the joint.
        var form = host.Open<MiterplateForm>("Miterplate");
        host.PickRows("Occurrence", beams[2].Name, beams[1].Name);
        Assert.Empty(Frames.Press(form, "Execute"));
        Assert.Equal(3000 - 10 * Math.Sqrt(2), LengthMm(host, beams[2].Name), 3);
        Assert.Equal(4000, LengthMm(host, beams[1].Name), 3);

        form = host.Open<MiterplateForm>("Miterplate");
        Assert.Equal(new[] { "Miter plate: Pick the two beams that meet at the joint." }, Frames.Press(form, "+"));
        host.PickRows("Occurrence", beams[0].Name, beams[1].Name);
        Tick(form, "Doubleplate");
        Set(form, "Gap [mm]", 2);
        Tick(form, "Place bolts");
        Set(form, "Rows", 2);
        Set(form, "Columns", 2, 110);
        Assert.Empty(Frames.Press(form, "Execute"));

        var plates = Named(host, "MP-").Where(p => At(p).X < 2000).ToList();
        Assert.Equal(2, plates.Count);
        Assert.All(plates, p => Assert.Equal(4, Holes(p).Count));
        Assert.Equal(2, plates.Select(p => Ui.Run(() => p.ParentOccurrence.Name)).Distinct().Count()); // each in its beam's weldment
        // The beam keeps the weldment the first joint gave it, so no weldment is left without its member.
        Assert.All(host.Occurrences().Where(o => o.Name.StartsWith("Weldment")), w => Assert.NotNull(Ui.Run(() => WeldmentService.TryGetMember(w))));
        Assert.Equal(4, Named(host, "M16 x").Count);
        // The plates meet at the joint with just the gap between them: the column ends 2 + 10 mm
        // from the joint, the beam 10 mm.
        Assert.Equal(2, (At(plates[0]) - At(plates[1])).Length, 3);
        Assert.Equal(3000 - 12 * Math.Sqrt(2), LengthMm(host, beams[0].Name), 3);
        Assert.Equal(4000 - 10 * Math.Sqrt(2), LengthMm(host, beams[1].Name), 3);
        // The bolts clamp both plates and the gap (2 x 10 + 2 mm): their 4 mm washers lie on the
        // second plate's outer face and the first's, measured from the joint across the mitre.
        var washers = Named(host, "16:").Select(w => Math.Round((At(w).X + At(w).Z - 3000) / Math.Sqrt(2), 3));
        Assert.Equal(new[] { -12.0, 14.0 }, washers.Distinct().OrderBy(d => d));

        // Deleting the connection through the beam picked second takes both plates and the bolts
        // and gives both beams their length back.
        var delete = host.Open<DeleteConnectionForm>("Delete connection");
        host.PickRows("Occurrence", beams[1].Name);
        Assert.Empty(Frames.Press(delete, "Remove selected"));
        Assert.Equal((1, 0), (Named(host, "MP-").Count, Named(host, "M16 x").Count));
        Assert.Equal((3000.0, 4000.0), (Math.Round(LengthMm(host, beams[0].Name), 3), Math.Round(LengthMm(host, beams[1].Name), 3)));

        // A standard loaded brings its bolted double plates and keeps the joint's 2 mm gap and the flipped bolts.
        form = host.Open<MiterplateForm>("Miterplate");
        Tick(form, "Doubleplate", false);
        Tick(form, "Create holes only");
        Tick(form, "Flip direction");
        Frames.Choose(form, "HEA 200 - flush - 4 x M20");
        Assert.Empty(Frames.Press(form, "Load"));
        Assert.Equal((true, 2m, false, true), (Tick(form, "Doubleplate", false), Value(form, "Gap [mm]"), Tick(form, "Create holes only"), Tick(form, "Flip direction")));
    }

    [Fact]
    public void BaseplateSitsUnderTheColumnWithAShearStub()
    {
        Forget("Baseplate");
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)");
        // A stub with no profile is refused before any plate is placed.
        Assert.StartsWith("Pick a profile", Error(() => new ConnectionService().PlaceBaseplate(beams[0], null, new BaseplateOptions { Plate = new EndplateOptions(), PlaceShearStub = true })));
        Assert.Empty(Named(host, "BP-"));
        var form = host.Open<BaseplateForm>("Baseplate");
        host.PickRows("Occurrence", beams[0].Name);
        Tick(form, "Create holes only");
        Set(form, "Thickness [mm]", 20);
        Set(form, "Offset [mm]", 50);
        Tick(form, "Doubleplate");
        Tick(form, "Place shear stub");
        Frames.Choose(form, "HEA");
        Frames.Choose(form, "HEA 100");
        Set(form, "Length [mm]", 100);
        Assert.Empty(Frames.Press(form, "Execute"));

        var plates = Named(host, "BP-");
        Assert.All(plates, p => Assert.StartsWith("Base plate 200x190x20 mm", Description(p)));
        // The offset lengthens the column at its lower end; the plates move down with it, outside
        // the column: the first against its end, the second below, the stub from the underside.
        Assert.Equal(3000 + 50, LengthMm(host, beams[0].Name), 3);
        Assert.Equal((-50.0, 3000.0), SpanZ(Named(host, beams[0].Name).Single()));
        Assert.Equal(new[] { (-90.0, -70.0), (-70.0, -50.0) }, plates.Select(SpanZ).OrderBy(z => z));
        Assert.Equal((-190.0, -90.0), SpanZ(Named(host, "").Single(o => Description(o).Contains("HEA 100"))));
    }

    [Fact]
    public void RibsGoInsideTheProfileWithTheChosenTypeAndCorner()
    {
        Forget("Rib");
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 3000) –");
        var form = host.Open<RibForm>("Rib");
        host.PickRows("Occurrence", beams[0].Name);
        Tick(form, "Half rib");
        Tick(form, "Radius");
        Assert.Empty(Frames.Press(form, "+"));
        // The beam now sits in a weldment: picked through it, the next ribs join the same weldment.
        Assert.True(Ui.Run(() => host.App.CommandManager.ActiveInteraction.IsRunning)); // picking goes on after "+"
        host.PickRows("Face 3 of", beams[0].Name);
        Assert.Empty(Frames.Press(form, "Execute"));
        var ribs = Named(host, "RB-");
        Assert.Equal(4, ribs.Count);
        Assert.Single(host.Occurrences().Where(o => o.Name.StartsWith("Weldment")));
        // Half the pocket between the flanges (less 2 mm gaps), from the web to the flange tip.
        Assert.All(ribs, r => Assert.StartsWith("Rib 96.8x83x", Description(r)));
        // The radius corners follow the root radius (18 mm) where web meets flange.
        Assert.All(ribs, r => Assert.Equal(new double[] { 36, 36 }, Holes(r)));
    }

    [Fact]
    public void GussetIsWeldedToTheTargetAndBoltedToTheCutBackSource()
    {
        Forget("Gusset");
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var form = host.Open<GussetForm>("Gusset");
        host.PickRows("Face 1 of", beams[2].Name);
        host.PickRows("Face 1 of", beams[0].Name);
        Tick(form, "Cut beam back");
        Tick(form, "Propagate holes");
        Assert.Empty(Frames.Press(form, "Execute"));
        var plate = Named(host, "GP-").Single();
        Assert.Equal(Ui.Run(() => plate.ParentOccurrence), Ui.Run(() => Named(host, beams[0].Name).Single().ParentOccurrence));
        Assert.NotEmpty(Holes(plate));
        Assert.Equal(Holes(plate).Count, Named(host, "M16 x").Count);
        // Cut back at its start, the beam is drilled on the plate's hole axes (besides the axes of its root fillets).
        Assert.Equal(4000 - 95 - 10, LengthMm(host, beams[2].Name), 3);
        var fillets = new[] { "0 21.25 2933", "0 -21.25 2933", "0 21.25 3067", "0 -21.25 3067" };
        Assert.Equal(fillets.Concat(Axes(plate)), Axes(beams[2]));

        // In an assembly not yet saved the command stops before the beam is cut back at its other end.
        string saved = Ui.Run(() => host.Assembly().FullFileName);
        Ui.Run(() => host.Assembly().FullFileName = "");
        form = host.Open<GussetForm>("Gusset");
        host.PickRows("Face 1 of", beams[2].Name);
        host.PickRows("Face 9 of", beams[1].Name);
        Assert.Equal(new[] { "Gusset plate: Save the assembly before creating connections." }, Frames.Press(form, "Execute"));
        Assert.Equal(4000 - 95 - 10, LengthMm(host, beams[2].Name), 3);
        Ui.Run(() => { host.Assembly().FullFileName = saved; form.Close(); });

        // The switch is remembered; off, the beam is not drilled at its other end.
        form = host.Open<GussetForm>("Gusset");
        Assert.True(Tick(form, "Propagate holes", false));
        host.PickRows("Face 1 of", beams[2].Name);
        host.PickRows("Face 9 of", beams[1].Name);
        Assert.Empty(Frames.Press(form, "Execute"));
        Assert.Equal(2, Named(host, "GP-").Count);
        Assert.Equal(fillets.Concat(Axes(plate)), Axes(beams[2]));
    }

    [Fact]
    public void EachDialogSaysWhyAPickDoesNotFit()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(0, 0, 3000) –");
        var tube = Make(host, "Rectangular Tubes", "EN 10219 RHS", "RHS 100x50x4", "(4000, 0, 0)");
        var endplate = host.Open<EndplateForm>("Endplate");
        host.PickRows("Occurrence", beams[1].Name);
        host.PickRows("Face 2 of", beams[0].Name);
        Tick(endplate, "Create holes only");
        Assert.Equal(new[] { "End plate: The selected face does not face the end of the beam. Pick the face the beam runs into." },
            Frames.Press(endplate, "Execute"));
        Frames.Press(endplate, "Close");
        var baseplate = host.Open<BaseplateForm>("Baseplate");
        host.PickRows("Occurrence", beams[1].Name);
        Tick(baseplate, "Create holes only");
        Assert.StartsWith("Baseplate: This member is horizontal, so it has no lower end.", Frames.Press(baseplate, "Execute").Single());
        Frames.Press(baseplate, "Close");
        var rib = host.Open<RibForm>("Rib");
        host.PickRows("Occurrence", tube.Name);
        Assert.Equal(new[] { "Rib: Ribs go inside open profiles. This member is a Rhs, which has no pocket to stiffen." }, Frames.Press(rib, "Execute"));
    }

    [Fact]
    public void EndplateHolesFollowTheTableOrTheSpacingWithinTheEdgeDistance()
    {
        using var host = new Host(Frames.Portal.Append("0 -3.25 2500 0 -2000 2500").ToArray());
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(0, 0, 3000) –");
        var beam = Read(beams[1]);
        var face = FaceOf(beams[0], 1);
        var standard = ConnectionStandards.LoadEndplate("HEA 200 - flush - 4 x M20");
        var p = Ui.Run(() => EndplateGeometry.Compute(beam, face, standard));
        // 200 wide, 190 + 10 + 10 high, 15 thick; the beam ends at the plate.
        Assert.Equal((-10, 10, -10.5, 10.5), (p.MinXCm, p.MaxXCm, p.MinYCm, p.MaxYCm));
        Assert.Equal(400 - 9.5 - 1.5, p.NewBeamLengthCm, 6);
        Assert.Equal(new[] { (-5.5, 6.0), (5.5, 6.0), (-5.5, -6.0), (5.5, -6.0) }, p.HoleCentres.Select(c => (Math.Round(c.X, 6), Math.Round(c.Y, 6))));

        // Even spacing: 3 columns 120 apart close up to keep 27.5 mm edge distance on a 260 wide plate.
        // Double plates 2 mm apart: the bolts grip both, the gap and the 10 mm flange, heads on the beam side.
        var spaced = new EndplateOptions { ThicknessMm = 10, HoleDiameterMm = 22, RowCount = 1, FirstRowOffsetMm = 50, ColumnCount = 3, ColumnSpacingMm = 120, DoublePlate = true, GapMm = 2 };
        p = Ui.Run(() => EndplateGeometry.Compute(beam, face, spaced));
        Assert.True(p.SpacingWasReduced);
        Assert.Equal((3.2, 2.2), (Math.Round(p.GripCm, 6), Math.Round(p.BoltHeadAtCm, 6)));
        Assert.Equal(new[] { (-10.25, 7.5), (0, 7.5), (10.25, 7.5) }, p.HoleCentres.Select(c => (Math.Round(c.X, 6), Math.Round(c.Y, 6))));

        // An IPE 200 into the column's web: the plate spans the web's flat between the root fillets (134 mm), not the whole
        // column (190 mm), and the beam's 200 mm height, each with 30 mm more on either side.
        var ipe = Read(host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, -3.25, 2500)").Single());
        p = Ui.Run(() => EndplateGeometry.Compute(ipe, FaceOf(beams[0], 5), new EndplateOptions { ThicknessMm = 10 }));
        Assert.Equal((19.4, 26.0), (Math.Round(p.WidthCm, 6), Math.Round(p.HeightCm, 6)));
    }

    [Fact]
    public void PresetsAreReadByHeadingFromCsvAndFromTheStandards()
    {
        string csv = Path.GetTempFileName();
        System.IO.File.WriteAllLines(csv, new[] { "Rows\tName\tHoleDiameter\tProfile", "2,6\tA\t22,5\tIPE 200", "3\t\t18", "1\tB" });
        var read = EndplatePresetCsv.Read(csv);
        Assert.Equal(new[] { "A", "B" }, read.Select(r => r.Name));
        Assert.Equal((3, 22.5, "IPE 200"), (read[0].Options.RowCount, read[0].Options.HoleDiameterMm, read[0].ProfileDesignation));
        Assert.Equal(new EndplateOptions().HoleDiameterMm, read[1].Options.HoleDiameterMm);

        var standard = ConnectionStandards.EndplatePresets().Single(s => s.Name == "IPE 300 - extended - 8 x M20");
        Assert.Equal("IPE 300", standard.ProfileDesignation);
        Assert.Equal((4, 2, 20.0), (standard.Options.RowCount, standard.Options.ColumnCount, standard.Options.ThicknessMm));
        Assert.True(EndplateGeometry.HasHoleTable(standard.Options));
    }

    [Fact]
    public void PlateOutlineCutsChamfersRoundsAndNotchesCorners()
    {
        using var host = new Host();
        host.Activate();
        var p = new EndplatePlacement();
        PlateOutline.Corner C(double x, double y, double size = 0, PlateOutline.CornerShape shape = PlateOutline.CornerShape.Chamfer) => new(x, y, size, shape);
        Ui.Run(() => PlateOutline.Write(p, C(0, 0, 2), C(10, 0), C(10, 10), C(0, 10, 8)));
        // A chamfer is two points on the edges; a leg longer than half an edge is cut to the middle.
        Assert.Equal(new[] { (0.0, 2.0), (2.0, 0.0), (10.0, 0.0), (10.0, 10.0), (5.0, 10.0), (0.0, 5.0) }, p.Outline.Select(q => (q.X, q.Y)));

        Ui.Run(() => PlateOutline.Write(p, C(0, 0, 3, PlateOutline.CornerShape.Radius), C(10, 0), C(10, 10, 2, PlateOutline.CornerShape.ReliefHole), C(0, 10)));
        // The fillet is centred 3 in from both edges, the relief arc on the corner itself; they turn opposite ways.
        var arcs = p.OutlineSteps.Where(s => s.IsArc).Select(a => (Math.Round(a.Centre.X, 9), Math.Round(a.Centre.Y, 9), a.CounterClockwise));
        Assert.Equal(new[] { (3.0, 3.0, true), (10.0, 10.0, false) }, arcs);
    }

    [Fact]
    public void MiterPlatesSitOnTheBisectorAndBasePlatesUnderTheLowerEnd()
    {
        using var host = new Host(Frames.Portal.Append("3000 0 -400 5000 0 -200").ToArray());
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var miter = new MiterplateOptions { Plate = new EndplateOptions { ThicknessMm = 10 } };
        var r = Ui.Run(() => MiterplateGeometry.Compute(Read(beams[0]), Read(beams[2]), miter));
        Assert.Null(r.Second);
        // The plate faces back down the column on the plane bisecting the corner.
        var n = Ui.Run(() => { r.First.PrimaryTransform.GetCoordinateSystem(out _, out _, out _, out var z); return (z.X, z.Y, z.Z); });
        Assert.Equal((-0.707107, 0.0, -0.707107), (Math.Round(n.X, 6), Math.Round(n.Y, 6), Math.Round(n.Z, 6)));
        Assert.Equal(300 - Math.Sqrt(2), r.First.NewBeamLengthCm, 6);

        var baseplate = new BaseplateOptions { Plate = new EndplateOptions { ThicknessMm = 20 }, OffsetMm = 30, SwitchOffsetDirection = true };
        var b = Ui.Run(() => BaseplateGeometry.Compute(Read(beams[1]), null, baseplate));
        var at = Ui.Run(() => { b.PrimaryTransform.GetCoordinateSystem(out var o, out _, out _, out var z); return (o.Z, z.Z); });
        // The plate is drawn on its underside, 2 cm below the column's end, and extruded up to it.
        Assert.Equal((1.0, 1.0), (Math.Round(at.Item1, 9), Math.Round(at.Item2, 9)));
        Assert.Equal(297, b.NewBeamLengthCm, 6);
        Assert.StartsWith("This member is horizontal", Error(() => BaseplateGeometry.Compute(Read(beams[2]), null, baseplate)));
        // A manual angle of zero keeps the plate square to the column, though it stands on a face sloping 1 in 10.
        baseplate.UseManualAngle = true;
        var slope = host.CreateBeams("EN 10365 HEA", "HEA 200", "(3000, 0, -400)").Single();
        b = Ui.Run(() => BaseplateGeometry.Compute(Read(beams[1]), FaceOf(slope, 3), baseplate));
        Assert.Equal(1.0, Ui.Run(() => { b.PrimaryTransform.GetCoordinateSystem(out _, out _, out _, out var z); return Math.Round(z.Z, 9); }));
    }

    [Fact]
    public void RibsSitEitherSideOfTheWebAtTheChosenPlace()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var i = Read(host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 3000) –").Single());
        var both = Ui.Run(() => RibGeometry.Compute(i, null, new RibOptions()));
        Assert.Equal(new[] { (0.28, 5.0), (-5.0, -0.28) }, both.Select(p => (Math.Round(p.MinXCm, 9), Math.Round(p.MaxXCm, 9))));
        Assert.All(both, p => Assert.Equal((-8.95, 8.95), (Math.Round(p.MinYCm, 9), Math.Round(p.MaxYCm, 9))));
        var other = Ui.Run(() => RibGeometry.Compute(i, 100, new RibOptions { SingleRib = true, UseOtherSide = true, AdditionalOffsetMm = 50, Offset = RibOffset.FlushAfter }));
        Assert.True(other.Single().MaxXCm < 0);
        Assert.Equal(105, Ui.Run(() => { other[0].PrimaryTransform.GetCoordinateSystem(out var o, out _, out _, out _); return Math.Round(o.X, 9); }));
        Assert.StartsWith("That offset puts the rib 4100 mm along", Error(() => RibGeometry.Compute(i, 400, new RibOptions { AdditionalOffsetMm = 100 })));
    }

    [Fact]
    public void GussetRunsFromTheWeldAcrossTheBoltedFace()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 HEA", "HEA 200", "(0, 0, 0)", "(0, 0, 3000) –");
        var options = new GussetOptions { ColumnCount = 3 };
        var p = Ui.Run(() => GussetGeometry.Compute(FaceOf(beams[1], 1), FaceOf(beams[0], 1), options, Read(beams[1])));
        // Cut edge 60 + 2 x 70 + plate edge 40 mm past the weld, the beam's 200 mm plus 20 mm each side across.
        Assert.Equal((24.0, 24.0), (Math.Round(p.WidthCm, 6), Math.Round(p.HeightCm, 6)));
        Assert.Equal(3, p.HoleCentres.Count);
        Assert.StartsWith("These two faces are parallel", Error(() => GussetGeometry.Compute(FaceOf(beams[1], 1), FaceOf(beams[1], 3), options, null)));
    }
}
