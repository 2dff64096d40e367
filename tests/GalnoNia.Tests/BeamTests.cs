using System.IO;
using System.Linq;
using GalnoNia.Services.Steel;
using GalnoNia.UI;
using Inventor;
using Xunit;

namespace GalnoNia.Tests;

public class BeamTests
{
    private static PlacedBeam Read(ComponentOccurrence occurrence) =>
        Ui.Run(() => PlacedBeam.TryRead(occurrence, new ProfileLibraryService(), out var beam) ? beam : null);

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
        Assert.Empty(Frames.Press(form, "+"));
        Assert.True(Ui.Run(() => form.Visible));
        Assert.Contains("3D sketch line", host.Window.PickRows.First());

        var beams = host.Occurrences();
        Assert.Equal(2, beams.Count);
        foreach (var occurrence in beams)
        {
            PlacedBeam beam = Read(occurrence);
            Assert.Equal("HEA 200", beam.Size.Designation);
            Assert.Equal(3000, beam.LengthCm * 10, 3);
            Assert.Equal(0, beam.MaterialStart.Z, 3);
            string file = occurrence.ReferencedDocumentDescriptor.FullDocumentName;
            Assert.Equal(Path.Combine(host.Folder, "Members"), Path.GetDirectoryName(file));
            Assert.True(File.Exists(file));
            var part = (PartDocument)occurrence.ReferencedDocumentDescriptor.ReferencedDocument;
            Assert.Equal("Steel, Mild", part.ActiveMaterial.DisplayName);
            Assert.Equal("HEA 200", part.PropertySets["Inventor User Defined Properties"]["GalnoNia.Designation"].Value);
            Assert.Contains("Designation = HEA 200", host.Window.ModelText);
        }
        Assert.Equal(0, Read(beams[1]).MaterialStart.X - 400, 3);
    }

    [Fact]
    public void CreateBeamNeedsASavedAssembly()
    {
        using var host = new Host();
        host.Activate();
        Ui.Run(() =>
        {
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
        Ui.Run(() => tabs.SelectedIndex = 1);
        host.PickRows("Occurrence", beams[0].Name);
        Frames.Choose(tabs.TabPages[1], "IPE 300");
        Assert.Empty(Frames.Press(form, "+"));
        var now = host.Occurrences();
        Assert.DoesNotContain(beams[0], now);
        Assert.False(File.Exists(oldFile));
        Assert.Equal(new[] { "IPE 200", "IPE 300" }, now.Select(o => Read(o).Size.Designation).OrderBy(d => d));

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
        var shown = Frames.Press(form, "+", Frames.Yes, _ => true);
        Assert.True(shown.Count == 2, string.Join("\n", shown));
        Assert.Equal("Delete beam: Delete the 2 selected beams?", shown[0]);
        Assert.Equal("Delete beam: 2 beams were deleted.", shown[1]);
        Assert.Equal(new[] { beams[2] }, host.Occurrences());
        Assert.False(File.Exists(file));
    }
}
