using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.UI;
using Inventor;

namespace GalnoNia.Tests;

/// <summary>Frames made as a user makes them: Create Beam on picked skeleton lines.</summary>
internal static class Frames
{
    /// <summary>Two columns 3 m high, 4 m apart, and the beam across their tops (mm).</summary>
    public static readonly string[] Portal = { "0 0 0 0 0 3000", "4000 0 0 4000 0 3000", "0 0 3000 4000 0 3000" };

    public static AssemblyDocument Assembly(this Host host) => (AssemblyDocument)host.App.ActiveDocument;

    /// <summary>The beam as the add-in reads it back, or null.</summary>
    public static GalnoNia.Services.Steel.PlacedBeam Read(ComponentOccurrence occurrence) =>
        Ui.Run(() => GalnoNia.Services.Steel.PlacedBeam.TryRead(occurrence, new GalnoNia.Services.Steel.ProfileLibraryService(), out var beam) ? beam : null);

    public static List<ComponentOccurrence> Occurrences(this Host host) =>
        Ui.Run(() => host.Assembly().ComponentDefinition.Occurrences.Cast<ComponentOccurrence>().ToList());

    /// <summary>Picks each listed row that starts with prefix and contains text, in turn.</summary>
    public static void PickRows(this Host host, string prefix, params string[] texts)
    {
        foreach (string text in texts)
        {
            int row = host.Window.PickRows.ToList().FindIndex(r => r.TrimStart().StartsWith(prefix) && r.Contains(text));
            Assert(row >= 0, "no pick row '" + prefix + "…" + text + "' in:\n" + string.Join("\n", host.Window.PickRows));
            Ui.Run(() => host.Window.Pick(row));
        }
    }

    /// <summary>Picks the n-th listed row that starts with prefix (0-based).</summary>
    public static void PickRow(this Host host, string prefix, int n)
    {
        var rows = host.Window.PickRows.Select((r, i) => (r, i)).Where(x => x.r.TrimStart().StartsWith(prefix)).ToList();
        Ui.Run(() => host.Window.Pick(rows[n].i));
    }

    /// <summary>Opens the command's dialog and returns it.</summary>
    public static T Open<T>(this Host host, string button) where T : Form
    {
        Xunit.Assert.Empty(host.Click(button));
        return Ui.Open<T>().Single();
    }

    /// <summary>Selects the item shown as text in whichever combo box of the form offers it.</summary>
    public static void Choose(Control root, string text) => Ui.Run(() =>
    {
        ComboBox combo = Ui.Controls(root).OfType<ComboBox>()
            .First(c => c.Items.Cast<object>().Any(i => i.ToString() == text));
        combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString() == text);
    });

    /// <summary>Clicks a button of the form; returns the dialogs that it showed, answered in turn.</summary>
    public static List<string> Press(Form form, string button, params Func<Form, bool>[] answers) =>
        Ui.Answering(() => Ui.Find<Button>(form, button).PerformClick(), answers);

    /// <summary>Answers a Yes/No message box with Yes.</summary>
    public static bool Yes(Form box)
    {
        box.DialogResult = DialogResult.Yes;
        box.Close();
        return true;
    }

    /// <summary>Creates beams of the given series and size on the skeleton lines whose rows contain the texts.</summary>
    public static List<ComponentOccurrence> CreateBeams(this Host host, string series, string size, params string[] lines)
    {
        var before = host.Occurrences();
        var form = host.Open<CreateBeamForm>("Create Beam");
        Choose(form, series);
        Choose(form, size);
        host.PickRows("3D sketch line", lines);
        Xunit.Assert.Empty(Press(form, "Execute"));
        return host.Occurrences().Where(o => !before.Contains(o)).ToList();
    }

    private static void Assert(bool condition, string message)
    {
        if (!condition)
            throw new Xunit.Sdk.XunitException(message);
    }
}
