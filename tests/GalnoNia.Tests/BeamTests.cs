/*
 * Tests for placing, changing and deleting steel members through the Create Beam and Delete Beam
 * dialogs, and for the rules underneath them: merging the profile catalogue, placement math,
 * orientation, part file naming and reading members back. Dialog tests pick rows with
 * Host.PickRows and press buttons with Frames.Press, which returns the texts shown. Inventor
 * geometry is in centimetres, while dialog options and stored properties are in millimetres. The
 * custom library path is a shared setting, so tests that set it clear it again in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services.Steel;
using GalnoNia.UI;
using Inventor;
using Xunit;
using static GalnoNia.Tests.Frames;

namespace GalnoNia.Tests;

public class BeamTests
{
    [Fact]
    public void CreateBeamPlacesAPartAlongEachPickedLine()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var form = host.Open<CreateBeamForm>("Create Beam");
        Frames.Choose(form, "EN 10365 HEA");
        Frames.Choose(form, "HEA 200");
        Frames.Choose(form, "Steel, Mild");

        // With no line picked the code's own warning; "+" then keeps the dialog open with picking on.
        Assert.Equal(new[] { "Beam: Turn on Line selection and pick one or more sketch lines in the graphics window." },
            Frames.Press(form, "+"));
        host.PickRows("3D sketch line", "(0, 0, 0)", "(4000, 0, 0)");
        // With lines picked, "+" shows no message, and the dialog and its picking interaction stay
        // running so more lines can be added.
        Assert.Empty(Frames.Press(form, "+"));
        Assert.True(Ui.Run(() => form.Visible));
        Assert.True(Ui.Run(() => host.App.CommandManager.ActiveInteraction.IsRunning));

        var beams = host.Occurrences();
        Assert.Equal(2, beams.Count);
        foreach (var occurrence in beams)
        {
            PlacedBeam beam = Read(occurrence);
            Assert.Equal("HEA 200", beam.Size.Designation);
            // LengthCm times 10 gives millimetres, so each beam is 3000 mm long.
            Assert.Equal(3000, beam.LengthCm * 10, 3);
            Assert.Equal(0, beam.MaterialStart.Z, 3);
            string file = occurrence.ReferencedDocumentDescriptor.FullDocumentName;
            // Part files are saved into the Members subfolder of the host folder.
            Assert.Equal(Path.Combine(host.Folder, "Members"), Path.GetDirectoryName(file));
            Assert.True(File.Exists(file));
            var part = (PartDocument)occurrence.ReferencedDocumentDescriptor.ReferencedDocument;
            Assert.Equal("Steel, Mild", part.ActiveMaterial.DisplayName);
            Assert.Equal("HEA 200", part.PropertySets["Inventor User Defined Properties"]["GalnoNia.Designation"].Value);
            Assert.Equal(3000.0, part.PropertySets["Inventor User Defined Properties"]["GalnoNia.LengthMm"].Value);
            // The profile rounds the four root corners (r = 18 mm): 53.83 cm2 of section, 300 cm long.
            Assert.Equal(new[] { 1.8, 1.8, 1.8, 1.8 }, ((PlanarSketch)part.ComponentDefinition.Sketches[1]).SketchArcs.Items.Select(a => Math.Round(a.Radius, 6)));
            // get_Volume returns cubic centimetres. About 53.83 cm2 times 300 cm gives roughly
            // 16149 cm3, checked to one decimal place.
            Assert.Equal(16149.4, part.ComponentDefinition.SurfaceBodies[1].get_Volume(0.001), 1);
            Assert.Contains("Designation = HEA 200", host.Window.ModelText);
        }
        // The second beam starts at X = 400 cm, which is the 4000 mm start of its picked line.
        Assert.Equal(0, Read(beams[1]).MaterialStart.X - 400, 3);

        // A family from a custom library chosen in the dialog builds at once, and again after "Refresh catalogue".
        string library = Path.Combine(host.Folder, "mine.json");
        // The custom family is a rectangular tube with h 90, b 50 and t 4, all in millimetres.
        File.WriteAllText(library, "{\"families\":[{\"id\":\"MYBOX\",\"name\":\"My box\",\"standard\":\"Own\",\"sectionType\":\"rhs\"," +
            "\"sizes\":[{\"designation\":\"MYBOX 90x50\",\"h\":90,\"b\":50,\"t\":4}]}]}");
        // Follow calls LinkLabel's protected OnLinkClicked through reflection, as a user click
        // would, inside Ui.Answering so that each answer handles the next dialog shown. It returns
        // the texts shown.
        List<string> Follow(Control page, string link, params Func<Form, bool>[] answers) => Ui.Answering(() =>
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Ui.Find<LinkLabel>(page, link), new object[] { null }), answers);
        try
        {
            // The file dialog: its file name box, then Open.
            Follow(form, "Custom library...", d =>
            {
                Ui.Controls(d).OfType<ComboBox>().ElementAt(1).Text = library;
                Ui.Find<Button>(d, "Open").PerformClick();
                return true;
            });
            // The same checks run twice: once right after the library is chosen, and again after
            // the Refresh link at the end of the first pass.
            foreach (string run in new[] { "chosen", "refreshed" })
            {
                Frames.Choose(form, "Rectangular Tubes");
                Frames.Choose(form, "Own My box");
                host.PickRows("3D sketch line", "(0, 0, 0)");
                Assert.Empty(Frames.Press(form, "+"));
                var box = host.Occurrences().Last();
                var range = Ui.Run(() => ((PartDocument)box.ReferencedDocumentDescriptor.ReferencedDocument).ComponentDefinition.SurfaceBodies[1].RangeBox);
                // RangeBox is in centimetres: 5 by 9 by 300 matches b 50, h 90 and a 3000 mm
                // length. Putting run in the tuple shows which pass failed.
                Assert.Equal((run, "MYBOX 90x50", 5.0, 9.0, 300.0), (run, Read(box).Size.Designation, range.MaxPoint.X - range.MinPoint.X,
                    range.MaxPoint.Y - range.MinPoint.Y, range.MaxPoint.Z - range.MinPoint.Z));
                Follow(form, "Refresh catalogue");
            }

            // A library file that lacks the chosen family: the builder's own message.
            Frames.Choose(form, "Rectangular Tubes");
            Frames.Choose(form, "Own My box");
            File.WriteAllText(library, "{\"families\":[]}");
            var tabs = Ui.Run(() => Ui.Controls(form).OfType<TabControl>().First());
            // The second page is selected while its Refresh link is followed, then the first page
            // is restored for picking.
            Ui.Run(() => tabs.SelectedIndex = 1);
            Follow(tabs.TabPages[1], "Refresh catalogue");
            Ui.Run(() => tabs.SelectedIndex = 0);
            host.PickRows("3D sketch line", "(0, 0, 0)");
            Assert.Equal(new[] { "Beam: Profile family not found: MYBOX" }, Frames.Press(form, "+"));

            // A library that cannot be read is reported, and the options still report later changes.
            var options = Ui.Run(() => Ui.Controls(form).OfType<BeamOptionsPanel>().First());
            int changed = 0;
            Ui.Run(() => options.OptionsChanged += (_, _) => changed++);
            // A null family entry makes the file unreadable. The failure is reported as a message
            // starting "Custom library: ".
            File.WriteAllText(library, "{\"families\":[null]}");
            Assert.StartsWith("Custom library: ", Follow(form, "Custom library...", d =>
            {
                Ui.Controls(d).OfType<ComboBox>().ElementAt(1).Text = library;
                Ui.Find<Button>(d, "Open").PerformClick();
                return true;
            }).Last());
            Frames.Choose(form, "(none)");
            // Exactly one change event after the failed load shows that the handler was still
            // attached.
            Assert.Equal(1, changed);
        }
        finally
        {
            // Clearing the path keeps the custom library away from later tests.
            Ui.Run(() => new ProfileLibraryService().SetCustomLibraryPath(""));
        }
    }

    [Fact]
    public void CreateBeamNeedsASavedAssembly()
    {
        using var host = new Host();
        host.Activate();
        Ui.Run(() =>
        {
            // The new assembly is never saved, which is what triggers the refusal.
            // TransientGeometry is in centimetres, so the line is 1000 mm long.
            var assembly = (AssemblyDocument)host.App.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject, "", true);
            var tg = host.App.TransientGeometry;
            assembly.ComponentDefinition.Sketches3D.Add().SketchLines3D.AddByTwoPoints(tg.CreatePoint(0, 0, 0), tg.CreatePoint(100, 0, 0));
        });
        var form = host.Open<CreateBeamForm>("Create Beam");
        host.PickRow("3D sketch line", 0);
        Assert.Equal(new[] { "Beam: Save the assembly before creating members." }, Frames.Press(form, "+"));
        Assert.Empty(host.Occurrences());
    }

    [Fact]
    public void ChangeRebuildsAndDeleteRemovesThePickedBeams()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 0)", "(4000, 0, 0)");
        string oldFile = beams[0].ReferencedDocumentDescriptor.FullDocumentName;

        var form = host.Open<CreateBeamForm>("Create Beam");
        var tabs = Ui.Run(() => Ui.Controls(form).OfType<System.Windows.Forms.TabControl>().First());
        // On the second page, picking an occurrence and choosing another size rebuilds it: the old
        // occurrence and its file go, and the other beam stays IPE 200.
        Ui.Run(() => tabs.SelectedIndex = 1);
        host.PickRows("Occurrence", beams[0].Name);
        Frames.Choose(tabs.TabPages[1], "IPE 300");
        Assert.Empty(Frames.Press(form, "+"));
        var now = host.Occurrences();
        Assert.DoesNotContain(beams[0], now);
        Assert.False(File.Exists(oldFile));
        Assert.Equal(new[] { "IPE 200", "IPE 300" }, now.Select(o => Read(o).Size.Designation).OrderBy(d => d));

        // On the third page, Execute deletes the picked beams with no confirmation or message.
        Ui.Run(() => tabs.SelectedIndex = 2);
        host.PickRows("Occurrence", now[0].Name, now[1].Name);
        string file = now[1].ReferencedDocumentDescriptor.FullDocumentName;
        Assert.Empty(Frames.Press(form, "Execute"));
        Assert.Empty(host.Occurrences());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void DeleteBeamRemovesBeamsPickedByMemberFaceOrEdge()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beams = host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 0)", "(4000, 0, 0)", "(0, 0, 3000) –");
        var form = host.Open<DeleteBeamForm>("Delete Beam");
        Assert.Equal(new[] { "Delete beam: Pick the beams to delete." }, Frames.Press(form, "+"));

        host.PickRows("Face", "of " + beams[0].Name);
        host.PickRows("Edge", "of " + beams[1].Name);
        string file = beams[1].ReferencedDocumentDescriptor.FullDocumentName;
        // Frames.Yes answers the confirmation, and the second answer closes the result message.
        var shown = Frames.Press(form, "+", Frames.Yes, _ => true);
        Assert.True(shown.Count == 2, string.Join("\n", shown));
        Assert.Equal("Delete beam: Delete the 2 selected beams?", shown[0]);
        Assert.Equal("Delete beam: 2 beams were deleted.", shown[1]);
        Assert.Equal(new[] { beams[2] }, host.Occurrences());
        Assert.False(File.Exists(file));
    }
}

public class BeamRuleTests
{
    /// <summary>
    /// Lines built here carry no plane normal unless a test sets one.
    /// </summary>
    private static BeamLine Line(double x1, double y1, double z1, double x2, double y2, double z2) =>
        new() { StartX = x1, StartY = y1, StartZ = z1, EndX = x2, EndY = y2, EndZ = z2 };

    [Fact]
    public void CatalogueJoinsItsSourcesAndNamesWhatIsMissing()
    {
        using var host = new Host();
        string custom = Path.Combine(host.Folder, "custom.json");
        Directory.CreateDirectory(host.Folder);
        // The custom file reuses the id IPE under another name and section type, to check which
        // source wins.
        File.WriteAllText(custom, "{\"families\":[{\"id\":\"IPE\",\"name\":\"Other\",\"sectionType\":\"flat\",\"sizes\":[]}," +
            "{\"id\":\"MY\",\"name\":\"Mine\",\"sectionType\":\"flat\",\"sizes\":[{\"designation\":\"FL 7x3\",\"b\":7,\"t\":3}]}]}");
        var library = new ProfileLibraryService();
        try
        {
            Ui.Run(() => library.SetCustomLibraryPath(custom));
            var families = Ui.Run(() => library.GetFamilies());
            // Embedded first, the host's Content Center next, the custom file last; the first id wins.
            Assert.Equal("IPE", families[0].Id);
            Assert.Equal(SteelProfileSectionType.I, library.GetFamily("ipe").SectionType);
            Assert.Contains(families, f => f.Standard.StartsWith("DIN"));
            // Designations are matched without regard to case.
            Assert.Equal(3, library.GetSize("MY", "fl 7X3").T);
            Assert.Equal("Profile family not found: NONE", Assert.Throws<System.InvalidOperationException>(() => library.GetFamily("NONE")).Message);
            Assert.Equal("Designation \"IPE 999\" was not found in family IPE.",
                Assert.Throws<System.InvalidOperationException>(() => library.GetSize("IPE", "IPE 999")).Message);

            File.WriteAllText(custom, "{ not json");
            Ui.Run(() => library.Reload());
            // After Reload, malformed JSON drops the custom families without throwing.
            Assert.DoesNotContain(library.GetFamilies(), f => f.Id == "MY");
        }
        finally
        {
            Ui.Run(() => library.SetCustomLibraryPath(""));
        }
    }

    [Fact]
    public void PlacementOffsetsFlipAndOrientTheSection()
    {
        using var host = new Host();
        var options = new BeamPlacementOptions { Flipped = true, StartOffsetLengthMm = 100, EndOffsetLengthMm = 50, OffsetHeightMm = 20 };
        BeamLine placed = Ui.Run(() => BeamPlacementMath.ApplyPlacementOffsets(Line(0, 0, 0, 100, 0, 0), options));
        // Flipped, the line runs from 100 to 0; the start grows back 10 cm, the end 5 cm; height moves along +Z.
        Assert.Equal(new double[] { 110, 0, 2, -5, 0, 2 }, new[] { placed.StartX, placed.StartY, placed.StartZ, placed.EndX, placed.EndY, placed.EndZ }.Select(v => System.Math.Round(v, 6)));

        var (along, depth, width) = Ui.Run(() => BeamPlacementMath.GetBasis(Line(0, 0, 0, 100, 0, 0), 90));
        // With 90 as the second argument, a line along +X gets depth along +Z and width along -Y.
        Assert.Equal(new double[] { 1, 0, 0, 0, 0, 1, 0, -1, 0 },
            new[] { along.X, along.Y, along.Z, depth.X, depth.Y, depth.Z, width.X, width.Y, width.Z }.Select(v => System.Math.Round(v, 9)));

        // A vertical line takes its width from the plane normal it carries, else from global X.
        var vertical = Line(0, 0, 0, 0, 0, 100);
        vertical.HasPlaneNormal = true;
        vertical.NormalY = 1;
        Assert.Equal(-1, Ui.Run(() => BeamPlacementMath.GetBasis(vertical, 0)).width.X, 9);
        Assert.Equal(1, Ui.Run(() => BeamPlacementMath.GetBasis(Line(0, 0, 0, 0, 0, 100), 0)).width.X, 9);
        // Converting Top to millimetres for a 200 mm section and describing it back gives Top
        // again.
        Assert.Equal(ParallelOffset.Top, BeamPlacementMath.DescribeParallelOffset(
            BeamPlacementMath.ParallelOffsetMm(ParallelOffset.Top, 200), 200, ParallelOffset.Top, ParallelOffset.Bottom));
    }

    [Fact]
    public void OrientationFillsOnlyACommonPlaneNormal()
    {
        var coplanar = BeamOrientationResolver.Resolve(new[] { Line(0, 0, 0, 0, 0, 300), Line(0, 0, 300, 400, 0, 300) });
        // Abs is used because the common normal of the two XZ-plane lines may point either way
        // along Y.
        Assert.All(coplanar, l => Assert.Equal(1, System.Math.Abs(l.NormalY), 9));
        var skew = BeamOrientationResolver.Resolve(new[] { Line(0, 0, 0, 0, 0, 300), Line(0, 0, 300, 400, 0, 300), Line(0, 0, 0, 0, 500, 0) });
        // Adding a line along Y means no single plane holds all three lines, so none of them gets
        // a normal.
        Assert.All(skew, l => Assert.False(l.HasPlaneNormal));
        var kept = Line(0, 0, 0, 100, 0, 0);
        kept.HasPlaneNormal = true;
        kept.NormalZ = 1;
        // The first line's preset +Z normal comes back as +Z.
        Assert.Equal(1, BeamOrientationResolver.Resolve(new[] { kept, Line(0, 0, 0, 0, 100, 0) })[0].NormalZ);
    }

    [Fact]
    public void PartNamesTakeTheFirstFreeNumber()
    {
        // A fresh folder name per run means no earlier files can take numbers.
        string folder = Path.Combine(Path.GetTempPath(), "galnonia-names-" + System.Guid.NewGuid().ToString("N"));
        Assert.Equal("HEA-200-001", PartFileNaming.Reserve(folder, "HEA 200"));
        // Writing here works only because Reserve created the folder.
        File.WriteAllText(Path.Combine(folder, "HEA-200-001.ipt"), "");
        Assert.Equal("HEA-200-002", PartFileNaming.Reserve(folder, "HEA 200"));
        // For example, "L/80x8" becomes "L-80x8-001": the slash is replaced like the space.
        Assert.Equal("L-80x8-001", PartFileNaming.Reserve(folder, "L/80x8"));
        Assert.Equal("Part-001", PartFileNaming.Reserve(folder, null));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void MembersReadBackTheirSourceLineAndOptions()
    {
        using var host = new Host(Frames.Portal);
        host.Activate();
        var beam = host.CreateBeams("EN 10365 IPE", "IPE 200", "(0, 0, 3000) –").Single();
        // The source line ends at X = 400 cm. The pattern yields null when TryReadMember fails,
        // which makes the assert false.
        Assert.True(Ui.Run(() => FrameStructureService.TryReadMember(beam, out var member) ? member : null) is { } read
            && read.SourceLine.EndX == 400 && read.Options.Designation == "IPE 200" && read.Standard == "EN 10365");

        // A placed part without the GalnoNia set is no member and reads as no beam.
        string file = beam.ReferencedDocumentDescriptor.FullDocumentName;
        // This reuses the member's own part file, so it is the occurrence, not the file, that
        // decides membership.
        var plain = Ui.Run(() => host.Assembly().ComponentDefinition.Occurrences.Add(file, host.App.TransientGeometry.CreateMatrix()));
        Assert.False(FrameStructureService.IsMember(plain));
        Assert.False(Ui.Run(() => PlacedBeam.TryRead(plain, new ProfileLibraryService(), out _)));
    }
}
