/*
 * Runs the steel cut commands end to end. Each test builds HEA 200 beams on skeleton lines through
 * the Create Beam dialog. It then either drives a cut dialog or calls CutCommandService directly.
 * Results are checked by reading the beams back and looking at the split and extrude features the
 * cuts leave. The helpers turn Inventor's centimetre geometry into assembly millimetres by
 * applying the occurrence transformation and multiplying by ten, so every expected number is in
 * mm. A button press is judged by the list of message texts it showed, which is empty when it
 * showed none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services.Steel;
using GalnoNia.UI;
using Inventor;
using Xunit;
using static GalnoNia.Tests.Frames;

namespace GalnoNia.Tests;

public class CutTests
{
    // The portal, a beam at mid height stopping 500 mm short of the right column, a beam running into
    // the top beam's middle, and a 200 x 100 rectangle in the top beam's web plane (mm).
    private static readonly string[] Frame = Frames.Portal.Concat(new[]
    {
        "0 0 1500 3500 0 1500", "2000 -2000 3000 2000 0 3000",
        "1900 0 2950 2100 0 2950", "2100 0 3050 2100 0 2950", "2100 0 3050 1900 0 3050", "1900 0 2950 1900 0 3050"
    }).ToArray();

    /// <summary>
    /// ToList runs inside Ui.Run, so the deferred enumeration of the cut records finishes there and
    /// not after the call returns.
    /// </summary>
    private static List<BeamCutService.CutRecord> Cuts(ComponentOccurrence occurrence) =>
        Ui.Run(() => new BeamCutService().ListCuts(Read(occurrence)).ToList());

    /// <summary>
    /// Cut records name their related beam by this referenced document path, so tests compare
    /// RelatedBeam against it.
    /// </summary>
    private static string File(ComponentOccurrence occurrence) => occurrence.ReferencedDocumentDescriptor.FullDocumentName;

    // A split's plane in the assembly (mm): a point on it and the normal towards the side kept.
    private static (V3 Point, V3 Normal) PlaneOf(ComponentOccurrence occurrence, PartFeature feature) => Ui.Run(() =>
    {
        // Only face and miter cuts come through here; their feature is a split whose tool is a
        // work plane, and any other feature fails the cast.
        var plane = (WorkPlane)((SplitFeature)feature).SplitTool;
        // The coordinates are copied into new Inventor objects so that TransformBy can carry them
        // from part space into assembly space.
        var point = new Inventor.Point(plane.Origin.X, plane.Origin.Y, plane.Origin.Z);
        var normal = new Vector(plane.Normal.X, plane.Normal.Y, plane.Normal.Z);
        point.TransformBy(occurrence.Transformation);
        normal.TransformBy(occurrence.Transformation);
        // Only the point is scaled from cm to mm, for example 390 cm becomes 3900; the normal is a
        // direction, so it is only rotated and keeps unit length.
        return (new V3(point.X * 10, point.Y * 10, point.Z * 10), new V3(normal.X, normal.Y, normal.Z));
    });

    // Per cut of the beam, the arcs of its sketch; and an arc's centre in the assembly (mm).
    private static List<List<SketchArc>> Arcs(ComponentOccurrence beam) => Cuts(beam)
        .Select(c => Ui.Run(() => ((PlanarSketch)((ExtrudeFeature)c.Feature).Profile.Parent).Entities.OfType<SketchArc>().ToList())).ToList();

    /// <summary>
    /// An arc centre is a 2D sketch point, so SketchToModelSpace lifts it into part space before
    /// the occurrence transform and the cm to mm scaling.
    /// </summary>
    private static V3 Centre(ComponentOccurrence beam, SketchArc arc) => Ui.Run(() =>
    {
        var centre = arc.Sketch.SketchToModelSpace(arc.Geometry.Center);
        centre.TransformBy(beam.Transformation);
        return new V3(centre.X * 10, centre.Y * 10, centre.Z * 10);
    });

    /// <summary>
    /// Compares the three components as one tuple after rounding each to the given number of
    /// decimals, so a failure shows the whole point; arc centres use 1 because the cope sizes are
    /// shown to 0.1 mm.
    /// </summary>
    private static void Near(V3 e, V3 a, int digits = 3) =>
        Assert.Equal((Math.Round(e.X, digits), Math.Round(e.Y, digits), Math.Round(e.Z, digits)), (Math.Round(a.X, digits), Math.Round(a.Y, digits), Math.Round(a.Z, digits)));

    /// <summary>
    /// Dialogs keep each input control in the Tag of its caption label, so a field is found by its
    /// visible caption; the cast throws if the Tag holds another control type.
    /// </summary>
    private static T Field<T>(Control root, string caption) where T : Control =>
        Ui.Run(() => (T)Ui.Find<Label>(root, caption).Tag);

    /// <summary>
    /// The tests tick a list's box, such as "Beams to cut", before picking occurrences for it.
    /// </summary>
    private static void Set(Control root, string caption, decimal value) => Ui.Run(() => Field<NumericUpDown>(root, caption).Value = value);

    private static void Tick(Control root, string caption, bool on = true) => Ui.Run(() => Field<CheckBox>(root, caption).Checked = on);

    /// <summary>
    /// The group caption is trimmed before comparing, and First throws if no group box has that
    /// text.
    /// </summary>
    private static Control Group(Form form, string text) => Ui.Run(() => Ui.Controls(form).OfType<GroupBox>().First(g => g.Text.Trim() == text));

    /// <summary>
    /// The licence is entered on every build. The result holds only the occurrences added by this
    /// Create Beam run, and each line text selects the "3D sketch line" row that contains it.
    /// </summary>
    private static List<ComponentOccurrence> Build(Host host, params string[] lines)
    {
        host.Activate();
        return host.CreateBeams("EN 10365 HEA", "HEA 200", lines);
    }

    /// <summary>
    /// A new CutCommandService for each call, run through Ui.Run, for tests that bypass the
    /// dialogs.
    /// </summary>
    private static T Run<T>(Func<CutCommandService, T> body) => Ui.Run(() => body(new CutCommandService()));

    [Fact]
    public void FaceCutTrimsAndLengthensThePickedBeamsAtAFace()
    {
        // The appended line rises 1000 mm over 3000 mm, a 1:3 slope. b[0] and b[1] are the
        // columns, b[2] is the top beam, b[3] is the mid-height beam and b[4] is the sloped one.
        using var host = new Host(Frame.Append("500 0 2000 3500 0 3000").ToArray());
        var b = Build(host, "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –", "(0, 0, 1500)", "(500, 0, 2000)");
        var form = host.Open<FaceCutForm>("Face cut");
        // Validation comes one step at a time: first the missing face, then the missing beams.
        Assert.Equal(new[] { "Face cut: Pick the face to cut against." }, Frames.Press(form, "+"));
        // The right column's face towards the frame.
        host.PickRows("Face", "of " + b[1].Name + ": planar, normal (-1, 0, 0), centre (3905,");
        Assert.Equal(new[] { "Face cut: Pick at least one beam to cut." }, Frames.Press(form, "+"));
        Tick(form, "Beams to cut");
        host.PickRows("Occurrence", b[2].Name, b[3].Name, b[4].Name);
        Tick(form, "Extend beam to face");
        Set(form, "Gap [mm]", 5);
        // The three picked beams are cut in one press, and the message counts them.
        Assert.Equal(new[] { "Face cut: 3 beams were cut." }, Frames.Press(form, "+"));

        // The short beam now reaches 1 cm plus the gap past the face, and so does the top edge of the
        // 1:3 sloped one, 95 mm off its axis; the long one is not shortened.
        Assert.Equal(3920, Read(b[3]).MaterialEnd.X * 10, 3);
        // The sloped axis runs along (3, 0, 1)/√10, so a point 95 mm off it towards the top lies
        // 95/√10 ≈ 30.04 mm further back in X. The axis end must therefore reach 3920 + 30.04 ≈
        // 3950.04.
        Assert.Equal(3920 + 95 / Math.Sqrt(10), Read(b[4]).MaterialEnd.X * 10, 3);
        Assert.Equal(4000, Read(b[2]).LengthCm * 10, 3);
        foreach (var beam in new[] { b[2], b[3], b[4] })
        {
            var cut = Assert.Single(Cuts(beam));
            Assert.Equal("Face cut", cut.CutType);
            Assert.StartsWith("Face cut ", cut.Name);
            // 5 mm in front of the face; the side the face looks towards stays.
            var (point, normal) = PlaneOf(beam, cut.Feature);
            // The face sits at 4000 − 95 = 3905, and the gap of 5 puts the plane at 3900; it is
            // parallel to the face, so X alone fixes it.
            Assert.Equal(3900, point.X, 3);
            Near(new V3(-1, 0, 0), normal);
        }
    }

    [Fact]
    public void FaceCutAtTheStartEndLeavesTheCutAtTheFarEndInPlace()
    {
        // One beam at 1 m height between the columns, cut first against the right column's inner
        // face and then against the left's.
        using var host = new Host(Frames.Portal.Append("500 0 1000 3500 0 1000").ToArray());
        var b = Build(host, "(0, 0, 0)", "(4000, 0, 0)", "(500, 0, 1000)");
        var form = host.Open<FaceCutForm>("Face cut");
        Tick(form, "Extend beam to face");
        // Right column face x = 3905 with gap 3, then left column face x = 95 with gap 4.
        foreach (var (column, face, gap) in new[] { (b[1], "normal (-1, 0, 0), centre (3905,", 3), (b[0], "normal (1, 0, 0), centre (95,", 4) })
        {
            host.PickRows("Face", "of " + column.Name + ": planar, " + face);
            Tick(form, "Beams to cut");
            host.PickRows("Occurrence", b[2].Name);
            Set(form, "Gap [mm]", gap);
            Assert.Equal(new[] { "Face cut: One beam was cut." }, Frames.Press(form, "+"));
        }

        // Grown at both ends; the split made at the far end first stays at the right column's face.
        Assert.Equal((81.0, 3837.0), (Math.Round(Read(b[2]).MaterialStart.X * 10, 3), Math.Round(Read(b[2]).LengthCm * 10, 3)));
        // Start 95 − 4 − 10 = 81 and end 3905 + 3 + 10 = 3918 give 3837 mm. The planes sit the gap
        // in front of each face, at 3902 and 99, and are listed in the order they were made.
        Assert.Equal(new[] { 3902.0, 99.0 }, Cuts(b[2]).Select(c => Math.Round(PlaneOf(b[2], c.Feature).Point.X, 3)));
    }

    [Fact]
    public void MiterCutCutsBothBeamsOfACornerOnTheSharedPlane()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var form = host.Open<MiterCutForm>("Miter cut");
        // The beams are picked before the list box is ticked; the valid corner is cut and shows no
        // message.
        host.PickRows("Occurrence", b[0].Name, b[2].Name);
        Assert.Empty(Frames.Press(form, "+"));
        Tick(form, "Beams");
        host.PickRows("Occurrence", b[0].Name, b[1].Name);
        // The two columns share no corner, so they are refused, and each beam keeps its single
        // cut.
        Assert.Equal(new[] { "Miter cut: These two beams run parallel, so their axes never meet." }, Frames.Press(form, "+"));

        // Both lengthened until the outer flange, 95 mm off the axis, is 1 cm across the plane, and
        // cut on the bisecting plane through the corner; each keeps its own side and names the other.
        double s = Math.Sqrt(0.5);
        // The plane crosses the axis at 45°, so 10 mm across it is 10/s ≈ 14.14 mm along the axis.
        // That gives a column of 3000 + 95 + 14.14 ≈ 3109.14 mm and a top beam starting at x ≈
        // −109.14.
        Assert.Equal(3000 + 95 + 10 / s, Read(b[0]).LengthCm * 10, 2);
        Assert.Equal(-95 - 10 / s, Read(b[2]).MaterialStart.X * 10, 2);
        foreach (var (beam, other, normal) in new[] { (b[0], b[2], new V3(-s, 0, -s)), (b[2], b[0], new V3(s, 0, s)) })
        {
            var cut = Assert.Single(Cuts(beam));
            Assert.Equal(("Miter cut", File(other)), (cut.CutType, cut.RelatedBeam));
            var plane = PlaneOf(beam, cut.Feature);
            Near(normal, plane.Normal);
            // A zero signed distance from the corner (0, 0, 3000) means the plane passes through
            // it.
            Assert.Equal(0, V3.Dot(plane.Point - new V3(0, 0, 3000), normal), 3);
            // Every corner of the lengthened end, the outer edge too, lies past the plane.
            var r = Read(beam);
            // The end lying further against the normal is the one that crossed the plane; it is
            // scaled from cm to mm.
            var end = (V3.Dot(r.MaterialStart - r.MaterialEnd, normal) < 0 ? r.MaterialStart : r.MaterialEnd) * 10;
            foreach (var (w, h) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) })
                Assert.True(V3.Dot(end + r.Width * (w * r.SectionWidthCm * 5) + r.Height * (h * r.SectionHeightCm * 5) - plane.Point, normal) < 0);
        }
    }

    [Fact]
    public void CopeCutNotchesTheBeamWhereItRunsIntoTheOther()
    {
        using var host = new Host(Frame);
        // b[0] is the top beam and b[1] the beam that runs from y = −2000 into its web; b[1] is
        // picked first, so it is the one cut.
        var b = Build(host, "(0, 0, 3000) –", "(2000, -2000, 3000)");
        var form = host.Open<CopeCutForm>("Cope cut");
        host.PickRows("Occurrence", b[1].Name, b[0].Name);
        Assert.Empty(Frames.Press(form, "Calculate default values"));
        var first = Group(form, "First side - where the beams clash");
        var second = Group(form, "Second side - the opposite face");
        // Reads a side's height and width, in that order.
        decimal[] Sizes(Control side) => Ui.Run(() => new[] { Field<NumericUpDown>(side, "Height [mm]").Value, Field<NumericUpDown>(side, "Width [mm]").Value });
        // Calculate default values switched the second side on, because both faces clash.
        Assert.True(Ui.Run(() => Field<CheckBox>(second, "Side is active").Checked));
        // The top beam's flange and root fillet (10 + 18 mm) reach down into the secondary beam, which runs to the
        // middle of its web; the stand-in samples the fillet's arc, so 20.9 mm of that is measured.
        Assert.Equal(new[] { 20.9m, 96.8m }, Sizes(first));
        // The joint is the same on both faces, so the second side gets the same sizes.
        Assert.Equal(Sizes(first), Sizes(second));
        // Both flanges 200 x 100 x 10 and the web 6.5 x 170 x 3.25 are shared, and where the root fillets meet.
        Assert.Contains("Two beams picked; the first is the one cut. They share 407614 mm3, on both faces.", Ui.Run(() => Ui.Controls(form).OfType<Label>().Select(l => l.Text).ToList()));

        // Square notches 5 mm high (7 with the gap) leave 3 mm of each flange inside, 200 x 96.75 mm each, and the fillets.
        Ui.Run(() => Ui.Controls(first).OfType<RadioButton>().First().Checked = true);
        Set(first, "Height [mm]", 5);
        Set(second, "Height [mm]", 5);
        Assert.Equal(new[] { "Cope cut: The notch was cut, but 119070 mm3 of this beam is still inside the other one. Press Calculate default values to size it against the joint, and switch the second side on if both faces are in the way." }, Frames.Press(form, "+"));
        host.PickRows("Occurrence", b[1].Name, b[0].Name);
        Assert.Empty(Frames.Press(form, "Calculate default values"));
        Assert.Equal(new[] { 20.9m, 96.8m }, Sizes(first));
        // The third corner option gives the first side the relief hole checked below.
        Ui.Run(() => Ui.Controls(first).OfType<RadioButton>().ElementAt(2).Checked = true);
        Assert.Empty(Frames.Press(form, "Execute"));

        // Trimmed back to the web face, then notched on both sides at that end: the first side with a
        // relief hole (its arc centred on the inner corner), the second square.
        var beam = Read(b[1]);
        // The beam starts at y = −2000 and ends at the web face y = −3.25, a length of 1996.75 mm.
        Assert.Equal(2000 - 3.25, beam.LengthCm * 10, 2);
        var cuts = Cuts(b[1]);
        Assert.Equal(4, cuts.Count);
        Assert.All(cuts, c => Assert.Equal(("Cope cut", File(b[0])), (c.CutType, c.RelatedBeam)));
        var arcs = Arcs(b[1]);
        // Cuts are listed in the order made, and the test takes indexes 2 and 3 as the first and
        // second side of the last notch.
        Assert.Empty(arcs[3]);
        // x is the beam axis. y is the web face, less the 96.8 width and the 2 mm gap. z is the
        // top of the top beam, 3000 + 95, less the 20.9 height and the gap.
        Near(new V3(2000, -(3.25 + 96.8 + 2), 3095 - 20.9 - 2), Centre(b[1], Assert.Single(arcs[2])), 1);
    }

    [Fact]
    public void ContourCutCutsAlongAPickedContourWithEachDirectionAndExtent()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(0, 0, 3000) –");
        var form = host.Open<ContourCutForm>("Contour cut");
        Assert.Equal(new[] { "Contour cut: Pick the contour to cut along." }, Frames.Press(form, "+"));
        // Two of the lines start at (2100, 0, 3050), so their end coordinates tell them apart.
        host.PickRows("3D sketch line", "(1900, 0, 2950) –", "(2100, 0, 3050) – (2100", "(2100, 0, 3050) – (1900", "(1900, 0, 2950) – (1900");
        Assert.Equal(new[] { "Contour cut: Pick at least one beam to cut." }, Frames.Press(form, "+"));
        Frames.Choose(form, "Distance");
        // A zero distance is refused only after a beam is picked, since validation reports the
        // missing beams first.
        Set(form, "Distance [mm]", 0);
        Tick(form, "Beams to cut");
        host.PickRows("Occurrence", b[0].Name);
        Assert.Equal(new[] { "Contour cut: A cut measured by distance needs a distance greater than zero." }, Frames.Press(form, "+"));
        Set(form, "Distance [mm]", 50);
        // The custom vector is set through its Y and Z fields. Its Y is 1, and the rectangle lies
        // in the plane y = 0.
        Set(form, "Y", 1);
        Set(form, "Z", 0);
        // Each direction and extent pair is picked anew and cuts the beam once.
        foreach (var (direction, extent) in new[] { ("Custom vector", "Distance"), ("Normal to contour", "To next face"), ("Normal to contour", "Through all") })
        {
            Frames.Choose(form, direction);
            Frames.Choose(form, extent);
            Tick(form, "Beams to cut");
            host.PickRows("Occurrence", b[0].Name);
            Assert.Equal(new[] { "Contour cut: One beam was cut." }, Frames.Press(form, "+"));
        }
        // The top beam's axis runs along X, inside the rectangle's plane y = 0, so this direction
        // is refused and adds no cut.
        Frames.Choose(form, "Along beam axis");
        Tick(form, "Beams to cut");
        host.PickRows("Occurrence", b[0].Name);
        Assert.Equal(new[] { "Contour cut: The cutting direction lies in the contour's own plane, so the contour flattens to a line. Pick another direction." },
            Frames.Press(form, "+"));

        var cuts = Cuts(b[0]);
        Assert.Equal(3, cuts.Count);
        Assert.All(cuts, c => Assert.Equal("Contour cut", c.CutType));
        var extrudes = cuts.Select(c => Assert.IsType<ExtrudeFeature>(c.Feature)).ToList();
        // The extents are read back by enum name, in the order the cuts were made.
        Assert.Equal(new[] { "Distance", "ToNext", "ThroughAll" }, extrudes.Select(e => e.Definition.Extent.ToString()));
    }

    [Fact]
    public void RemoveCutListsTheCutsOfAPickedBeamAndRemovesThem()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var part = ((PartDocument)b[2].ReferencedDocumentDescriptor.ReferencedDocument).ComponentDefinition;
        // The counts are taken before any cut, to show that removing the cuts also removes the
        // work planes and sketches they added.
        int planes = Ui.Run(() => part.WorkPlanes.Count), sketches = Ui.Run(() => part.Sketches.Count);
        // Two miters on the top beam, one against each column; the returned counts are discarded.
        Run(s => s.MiterCut(b[0], b[2], new MiterCutOptions()) + s.MiterCut(b[1], b[2], new MiterCutOptions()));
        var form = host.Open<RemoveCutForm>("Remove cut");
        host.PickRows("Occurrence", b[2].Name);
        var list = Ui.Run(() => Ui.Controls(form).OfType<ListView>().Single());
        // Sub-item 1 holds the cut type and sub-item 2 the related beam. The expected name is the
        // occurrence name before its ":" suffix.
        var rows = Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " / " + i.SubItems[2].Text).ToList());
        Assert.Equal(new[] { "Miter cut / " + b[0].Name.Split(':')[0], "Miter cut / " + b[1].Name.Split(':')[0] }, rows);
        Assert.Empty(Frames.Press(form, "Remove selected"));
        // After Remove selected, only the miter against the right column is left.
        Assert.Equal(File(b[1]), Assert.Single(Cuts(b[2])).RelatedBeam);
        Assert.Empty(Frames.Press(form, "Remove all"));
        Assert.Empty(Cuts(b[2]));
        // With every cut gone, the part has exactly the planes and sketches it started with.
        Assert.Equal((planes, sketches), Ui.Run(() => (part.WorkPlanes.Count, part.Sketches.Count)));
        Assert.Equal(new[] { "Remove cuts: That beam has no GalnoNia cuts on it." }, Frames.Press(form, "+"));
    }

    [Fact]
    public void DeleteBeamRemovesTheCutsItCausedOnItsNeighbours()
    {
        using var host = new Host(Frame);
        // b[0] is the top beam, b[1] the beam running into it, and b[2] the left column.
        var b = Build(host, "(0, 0, 3000) –", "(2000, -2000, 3000)", "(0, 0, 0)");
        var part = ((PartDocument)b[1].ReferencedDocumentDescriptor.ReferencedDocument).ComponentDefinition;
        int planes = Ui.Run(() => part.WorkPlanes.Count), sketches = Ui.Run(() => part.Sketches.Count);
        // The cope with its second side on puts two cuts on b[1], and the miter joins the column
        // to b[0].
        Run(s => s.CopeCut(b[1], b[0], new CopeCutOptions { SecondActive = true }) + s.MiterCut(b[2], b[0], new MiterCutOptions()));
        Assert.Equal(2, Cuts(b[1]).Count);
        var form = host.Open<DeleteBeamForm>("Delete Beam");
        host.PickRows("Occurrence", b[0].Name);
        // Execute shows two dialogs: Yes answers the first and the second lambda the next.
        Assert.Equal(2, Frames.Press(form, "Execute", Frames.Yes, _ => true).Count);
        Assert.Empty(Cuts(b[1]));
        Assert.Empty(Cuts(b[2]));
        Assert.Equal((planes, sketches), Ui.Run(() => (part.WorkPlanes.Count, part.Sketches.Count)));
    }

    [Fact]
    public void FaceCutKeepsTheSideTheFaceLooksTowardsSetBackByTheGap()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(4000, 0, 0)", "(0, 0, 3000) –");
        // This is the right column's face pointing −X whose range box starts at 390.5 cm, which is
        // 3905 mm, the face towards the frame.
        var flat = Ui.Run(() => b[0].SurfaceBodies[1].Faces.Cast<Face>()
            .First(f => f.Geometry is Plane p && p.Normal.X < -0.99 && Math.Abs(f.Evaluator.RangeBox.MinPoint.X - 390.5) < 1e-6));
        // A transient cylinder supplies a face that is not flat, without adding anything to the
        // assembly.
        var round = Ui.Run(() => host.App.TransientBRep.CreateSolidCylinderCone(host.App.TransientGeometry.CreatePoint(0, 0, 0),
            host.App.TransientGeometry.CreatePoint(0, 0, 1), 1, 1, 1).Faces.Cast<Face>().First(f => f.SurfaceType == SurfaceTypeEnum.kCylinderSurface));
        var beams = new List<ComponentOccurrence> { b[1] };
        Assert.Equal("The cutting face must be flat.",
            Assert.Throws<InvalidOperationException>(() => Run(s => s.FaceCut(round, beams, new FaceCutOptions()))).Message);
        Assert.Equal("Pick at least one beam to cut.",
            Assert.Throws<InvalidOperationException>(() => Run(s => s.FaceCut(flat, new List<ComponentOccurrence>(), new FaceCutOptions()))).Message);
        // With Invert, the +X side beyond the face is kept, and the plane moves the gap behind the
        // face: 3905 + 5 = 3910.
        Run(s => s.FaceCut(flat, beams, new FaceCutOptions { Invert = true, GapMm = 5 }));
        var (point, normal) = PlaneOf(b[1], Cuts(b[1])[0].Feature);
        Assert.Equal(3910, point.X, 3);
        Near(new V3(1, 0, 0), normal);
    }

    [Fact]
    public void MiterPlaneSwingsToTheForcedAngleAndSharesTheGap()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(0, 0, 0)", "(0, 0, 3000) –");
        // The corner is the left column's top and the top beam's start. The 30° swing gives the
        // normal (−0.5, 0, −√0.75).
        Run(s => s.MiterCut(b[0], b[1], new MiterCutOptions { ForceAngle = true, AngleDeg = 30, GapMm = 4, LengthenBeams = false }));
        var normal = new V3(-0.5, 0, -Math.Sqrt(0.75));
        foreach (var (beam, n) in new[] { (b[0], normal), (b[1], -normal) })
        {
            var plane = PlaneOf(beam, Assert.Single(Cuts(beam)).Feature);
            Near(n, plane.Normal);
            // The 4 mm gap is shared, so each plane lies 2 mm off the corner along its own kept
            // normal.
            Assert.Equal(2, V3.Dot(plane.Point - new V3(0, 0, 3000), n), 3);
        }
        // With LengthenBeams off, the column keeps its 3000 mm.
        Assert.Equal(3000, Read(b[0]).LengthCm * 10, 3);
    }

    [Fact]
    public void CopeFallsBackToFlangeSizesAndLengthensTheEndThatMeetsTheReference()
    {
        using var host = new Host(Frame);
        // b[1] is the mid-height beam, which stops 500 mm short of the right column b[0], so the
        // two do not clash.
        var b = Build(host, "(4000, 0, 0)", "(0, 0, 1500)");
        // Apart, the sizes come from the reference's flange: tf + r high, b/2 + r wide.
        var fit = Run(s => s.CalculateDefaults(b[1], b[0], 0));
        Assert.False(fit.Found);
        // With HEA 200 values tf 10, r 18 and b 200, the height is 10 + 18 = 28 and the width 100
        // + 18 = 118.
        Assert.Equal((28.0, 118.0), (fit.Top.HeightMm, fit.Top.WidthMm));

        // Lengthened to the column's axis, then trimmed back to its face, and notched there: a
        // rounded corner keeps its arc inset by the radius, a square one has none.
        var options = new CopeCutOptions
        {
            First = new CopeSide { HeightMm = 30, WidthMm = 40, Corner = CopeCorner.Radius, CornerRadiusMm = 5 },
            Second = new CopeSide { HeightMm = 30, WidthMm = 40 },
            SecondActive = true, GapMm = 0
        };
        Assert.Equal(2, Run(s => s.CopeCut(b[1], b[0], options)));
        // With no gap, the end stops exactly at the column face, 4000 − 95.
        Assert.Equal(3905, Read(b[1]).MaterialEnd.X * 10, 2);
        var arcs = Arcs(b[1]);
        Assert.Empty(arcs[1]);
        // The notch corner lies 40 mm back from the face and 30 mm down from the top at 1500 + 95.
        // The arc centre sits 5 mm, its radius, inside that corner.
        Near(new V3(3905 - 40 + 5, 0, 1500 + 95 - 30 + 5), Centre(b[1], Assert.Single(arcs[0])), 1);
    }

    [Fact]
    public void ContourChainsTheCurvesOffsetsThemAndClosesAnOpenChainPastTheBeam()
    {
        using var host = new Host(Frame);
        var b = Build(host, "(0, 0, 3000) –");
        var beam = Read(b[0]);
        // The first five sketch lines are the portal and the two extra beams, so Skip(5) leaves
        // the rectangle's four.
        var lines = Ui.Run(() => host.Assembly().ComponentDefinition.Sketches3D[1].SketchLines3D.Cast<object>().Skip(5).ToList());
        ContourProfile Profile(IEnumerable<object> picks, ContourCutOptions options) => Ui.Run(() => ContourGeometry.Build(picks.ToList(), beam, options));
        (double, double) Size(ContourLoop loop)
        {
            var u = loop.Segments.SelectMany(s => new[] { s.Start.U, s.End.U }).ToList();
            var v = loop.Segments.SelectMany(s => new[] { s.Start.V, s.End.V }).ToList();
            return (Math.Round((u.Max() - u.Min()) * 10, 3), Math.Round((v.Max() - v.Min()) * 10, 3));
        }

        // Four lines drawn in any order and sense make one closed loop; a gap grows it on every side.
        var loop = Assert.Single(Profile(lines, new ContourCutOptions()).Loops);
        Assert.Equal(4, loop.Segments.Count);
        // Each segment ends where the next one starts, wrapping round, so the loop is closed and
        // runs one way.
        for (int i = 0; i < 4; i++)
            Assert.Equal((0.0, 0.0), (Math.Round(loop.Segments[i].End.U - loop.Segments[(i + 1) % 4].Start.U, 6), Math.Round(loop.Segments[i].End.V - loop.Segments[(i + 1) % 4].Start.V, 6)));
        var sizes = new[] { Size(loop), Size(Profile(lines, new ContourCutOptions { GapMm = 5 }).Loops[0]) };
        // The order of U and V is not fixed, so either orientation of the 200 × 100 rectangle
        // passes.
        Assert.Contains(sizes[0], new[] { (200.0, 100.0), (100.0, 200.0) });
        // A 5 mm gap on every side adds 10 mm to each extent.
        Assert.Equal((sizes[0].Item1 + 10, sizes[0].Item2 + 10), sizes[1]);
        // Invert keeps the island: a boundary round the beam goes first.
        Assert.Equal(2, Profile(lines, new ContourCutOptions { Invert = true }).Loops.Count);

        // Two lines of an open corner are one chain, closed past the beam.
        var open = Assert.Single(Profile(lines.Take(2), new ContourCutOptions()).Loops);
        // Closing the open corner past the beam adds segments beyond the two picked lines.
        Assert.True(open.Segments.Count > 2);
        // The first start meets the last end, so the chain is closed.
        Assert.Equal(open.Segments[0].Start.U, open.Segments.Last().End.U, 6);
        Assert.Equal(open.Segments[0].Start.V, open.Segments.Last().End.V, 6);
    }
}
