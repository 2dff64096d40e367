using System;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Cutting a beam so it fits around another beam. "Calculate default values"
/// sizes the notch from where the two beams meet. A notch can be cut into
/// either side or both, and each side carries height, width, corner style and
/// radius.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CopeCutForm : ConnectionDialogBase
{
    /// <summary>
    /// Key under which the last options run are stored and reloaded, so the dialog reopens with the
    /// previous sizes.
    /// </summary>
    private const string MemoryKey = "CopeCutSides";

    /// <summary>
    /// Order matters: Chosen casts the checked index straight to CopeCorner, and Restore indexes
    /// back into this array, so the entries must line up with the enum values.
    /// </summary>
    private static readonly (string Caption, DialogControls.CornerGlyph Glyph)[] Corners =
    {
        ("Square corner", DialogControls.CornerGlyph.Square),
        ("Rounded corner", DialogControls.CornerGlyph.Radius),
        ("Relief hole", DialogControls.CornerGlyph.ReliefHole)
    };

    private readonly CutCommandService _cuts = new CutCommandService();
    private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();
    private readonly ToolTip _tips = new ToolTip();

    /// <summary>
    /// One preview per dialog, drawn in a translucent red so the notch stands out against the
    /// model.
    /// </summary>
    private readonly TransientPreview _preview = new TransientPreview(
        "GalnoNiaCopePreview", "GalnoNia Preview (Cut)",
        new[] { "Red", "Red (Flat)", "Smooth Red" },
        0.55, ((byte)210, (byte)70, (byte)60));

    private SelectionBinding _beamBinding;
    private SideFields _first;
    private SideFields _second;
    private NumericUpDown _gap;
    private CheckBox _lengthen;
    private Button _defaults;
    private CopeFit _fit;

    /// <summary>
    /// Inventor has to be handed an open dialog before selection is switched on,
    /// so the panels go in first and the picker starts once the window is showing.
    /// </summary>
    public CopeCutForm()
        : base("Cope cut", 660)
    {
        // Groups are added in the order they appear, top to bottom; the side groups must exist
        // before SyncSides and RestoreLastUsed touch them.
        AddGroup(BuildSelectionGroup());
        _first = BuildSideGroup("First side - where the beams clash", out var firstPanel, active: true);
        AddGroup(firstPanel);
        _second = BuildSideGroup("Second side - the opposite face", out var secondPanel, active: false);
        AddGroup(secondPanel);
        AddGroup(BuildOptionsGroup());

        // The preview is attached before anything can call RefreshPreview with two beams picked.
        AttachPreview();
        // Restoring flips check boxes, which fires SyncSides and RefreshPreview; both tolerate a
        // half-built form.
        RestoreLastUsed();
        SyncSides();
        RefreshPreview();
    }

    /// <inheritdoc />
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Selection starts only once the window is showing, as the class comment above the
        // constructor explains.
        _beamBinding.Start();
    }

    /// <inheritdoc />
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The session, the preview and the tooltips are let go here so no picker, preview graphics
        // or tooltip window outlive the dialog.
        _beamSession.Dispose();
        _preview.Dispose();
        _tips.Dispose();
        base.OnFormClosed(e);
    }

    /// <inheritdoc />
    protected override bool RunCommand()
    {
        if (_beamSession.SelectedMembers.Count < 2)
        {
            ShowWarning("Pick the beam to cut, then the beam it has to fit around.");
            return false;
        }

        try
        {
            // Picking stops and the preview is cleared before the cut, so neither works on the
            // model while it changes.
            _beamBinding.Stop();
            _preview.ClearAndRefresh();

            var options = ReadOptions();

            // The first picked beam is the one cut; the second is the one it has to fit around.
            _cuts.CopeCut(_beamSession.SelectedMembers[0], _beamSession.SelectedMembers[1],
                options, out var leftOver);

            // The selection is cleared and picking restarted so the next pair can be picked
            // without reopening the dialog.
            _beamBinding.ClearSelection();
            // Options are saved only after a cut that did not throw.
            DialogMemory.Save(MemoryKey, options);
            _beamBinding.Start();

            // More than 1 mm3 still shared counts as a notch too small; anything at or below that
            // is taken as touching only.
            if (leftOver > 1.0)
            {
                ShowWarning(
                    $"The notch was cut, but {Math.Round(leftOver)} mm3 of this beam is still inside the "
                    + "other one. Press Calculate default values to size it against the joint, and "
                    + "switch the second side on if both faces are in the way.");
            }

            return true;
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
            // Picking stopped for the cut starts again, so the pair can be changed and run again.
            _beamBinding.Start();
            return false;
        }
    }

    /// <summary>
    /// The workpiece and the beam it fits around, in that order.
    /// </summary>
    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup(
            "Select both beams",
            DialogControls.GroupHeight(2) + 38);

        var beamToggle = DialogControls.AddToggleRow(group, "Beams", 0);
        _defaults = DialogControls.AddButtonRow(group, string.Empty, 1, "Calculate default values");
        // Measuring on demand shows a warning when the beams do not touch, unlike the silent fill
        // on selection.
        _defaults.Click += (_, _) => ApplyCalculatedDefaults();
        var noteLabel = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2);

        _beamBinding = new SelectionBinding(this, _beamSession, beamToggle, noteLabel, Describe);
        // Handler order matters: the fields are filled from the measurement first, so the preview
        // that follows draws the new sizes.
        _beamBinding.Changed += (_, _) => OfferMeasuredDefaults();
        _beamBinding.Changed += (_, _) => RefreshPreview();
        _beamBinding.UpdateStatus();
        return group;
    }

    /// <summary>
    /// One side of the cope: whether it is cut at all, its size and its corner.
    /// </summary>
    private SideFields BuildSideGroup(string caption, out GroupBox group, bool active)
    {
        group = DialogControls.CreateGroup(caption, DialogControls.GroupHeight(5));

        var row = 0;
        // The second side starts switched off; only the first is cut unless the user or a
        // measurement turns the second on.
        var activeBox = DialogControls.AddCheckRow(group, "Side is active", row++, active);
        // Both SyncSides and RefreshPreview are hooked, so the greying and the preview follow the
        // check box.
        activeBox.CheckedChanged += (_, _) => SyncSides();
        var height = DialogControls.AddNumericRow(
            group, "Height [mm]", row++, 0m, 2000m, 1m, 2);
        height.Value = 20m;
        var width = DialogControls.AddNumericRow(
            group, "Width [mm]", row++, 0m, 2000m, 1m, 2);
        width.Value = 20m;
        var corner = DialogControls.AddGlyphChoiceRow(group, "Corner", row++, _tips, Corners);
        var radius = DialogControls.AddNumericRow(
            group, "Corner radius [mm]", row, 0m, 500m, 1m, 2);
        radius.Value = 10m;

        foreach (var option in corner)
        {
            // Each corner button resyncs so the radius row greys out when Square is picked.
            option.CheckedChanged += (_, _) => SyncSides();
        }

        foreach (var value in new[] { height, width, radius })
        {
            value.ValueChanged += (_, _) => RefreshPreview();
        }

        activeBox.CheckedChanged += (_, _) => RefreshPreview();

        return new SideFields
        {
            Active = activeBox,
            Height = height,
            Width = width,
            Corner = corner,
            Radius = radius
        };
    }

    private Control BuildOptionsGroup()
    {
        var group = DialogControls.CreateGroup(
            "Options",
            DialogControls.GroupHeight(2) + 40);

        _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 0, 0m, 1000m, 1m, 2);
        _gap.Value = 2m;
        _lengthen = DialogControls.AddCheckRow(group, "Lengthen beam if needed", 1, true);
        _gap.ValueChanged += (_, _) => RefreshPreview();
        _lengthen.CheckedChanged += (_, _) => RefreshPreview();

        DialogControls.AddNote(group,
            "The gap is clearance: it opens the notch out so the two do not touch.",
            DialogControls.RowTop(2) + 2);
        return group;
    }

    /// <summary>
    /// A side that is switched off is greyed out and does not take part. A square
    /// corner has no radius, so that field is greyed until another corner is chosen.
    /// </summary>
    private void SyncSides()
    {
        void Sync(SideFields fields)
        {
            // SyncSides runs from check box events while the constructor is still building the
            // side groups, before both fields are assigned.
            if (fields == null)
            {
                return;
            }

            var on = fields.Active.Checked;
            DialogControls.SetRowEnabled(fields.Height, on);
            DialogControls.SetRowEnabled(fields.Width, on);
            foreach (var option in fields.Corner)
            {
                DialogControls.SetRowEnabled(option, on);
            }

            // The radius row is enabled only for a side that is on and has a corner other than
            // Square.
            DialogControls.SetRowEnabled(fields.Radius,
                on && Chosen(fields) != CopeCorner.Square);
        }

        Sync(_first);
        Sync(_second);
        RefreshPreview();
    }

    /// <summary>
    /// Returns the index of the first checked corner button as a CopeCorner; with none checked it
    /// falls back to Square.
    /// </summary>
    private static CopeCorner Chosen(SideFields fields)
    {
        for (var i = 0; i < fields.Corner.Length; i++)
        {
            if (fields.Corner[i].Checked)
            {
                return (CopeCorner)i;
            }
        }

        return CopeCorner.Square;
    }

    /// <summary>
    /// The pair is measured only once two beams are picked.
    /// </summary>
    private string Describe()
    {
        // Describe has a side effect: it refreshes _fit, which OfferMeasuredDefaults and
        // RefreshPreview then use.
        var count = _beamSession.SelectedMembers.Count;
        if (count < 2)
        {
            // The old measurement is dropped so it is not applied to a new, incomplete pair.
            _fit = null;
            return count == 0
                ? "Pick the beam to cut."
                : "One beam picked - pick the one it fits around.";
        }

        _fit = TryMeasure();
        // Picks beyond the second are ignored; the note says so.
        var prefix = count == 2 ? "Two beams picked; the first is the one cut. " :
            $"{count} beams picked; the first two are used. ";
        if (_fit == null || !_fit.Found)
        {
            return prefix + "They do not touch, so the sizes come from the section tables.";
        }

        return prefix + $"They share {Math.Round(_fit.SharedVolumeMm3)} mm3, "
            + (_fit.BothSides ? "on both faces." : "on one face.");
    }

    /// <summary>
    /// The preview sits on the active assembly, if there is one.
    /// </summary>
    private void AttachPreview()
    {
        try
        {
            if (AddInContext.App.ActiveDocument is Inventor.AssemblyDocument asm)
            {
                _preview.Attach(asm);
            }
        }
        catch
        {
            // No assembly open: the command still cuts, there is just no preview.
        }
    }

    private void RefreshPreview()
    {
        // Runs during construction, so it copes with the session or preview not yet being set;
        // with fewer than two beams the preview is emptied.
        if (_beamSession == null || _beamSession.SelectedMembers.Count < 2)
        {
            _preview?.ClearAndRefresh();
            return;
        }

        try
        {
            // A failed preview is cleared rather than shown, so the dialog stays usable.
            _preview.ShowOutlines(_cuts.PreviewCopeCut(_beamSession.SelectedMembers[0],
                _beamSession.SelectedMembers[1], ReadOptions(), _fit));
        }
        catch
        {
            _preview.ClearAndRefresh();
        }
    }

    private CopeCutOptions ReadOptions()
    {
        return new CopeCutOptions
        {
            First = ReadSide(_first),
            Second = ReadSide(_second),
            FirstActive = _first.Active.Checked,
            SecondActive = _second.Active.Checked,
            GapMm = (double)_gap.Value,
            LengthenBeam = _lengthen.Checked
        };
    }

    private void RestoreLastUsed()
    {
        var last = DialogMemory.Load<CopeCutOptions>(MemoryKey);
        if (last == null)
        {
            return;
        }

        Restore(_first, last.First);
        Restore(_second, last.Second);
        // The sides are switched on or off after their values are restored; the check box events
        // then resync the rows and the preview.
        _first.Active.Checked = last.FirstActive;
        _second.Active.Checked = last.SecondActive;
        _lengthen.Checked = last.LengthenBeam;
        // Set clamps to the field's range, so a stored value out of range cannot throw.
        Set(_gap, last.GapMm);
    }

    private static CopeSide ReadSide(SideFields fields)
    {
        return new CopeSide
        {
            HeightMm = (double)fields.Height.Value,
            WidthMm = (double)fields.Width.Value,
            Corner = Chosen(fields),
            CornerRadiusMm = (double)fields.Radius.Value
        };
    }

    private static void Restore(SideFields fields, CopeSide side)
    {
        if (side == null)
        {
            return;
        }

        Set(fields.Height, side.HeightMm);
        Set(fields.Width, side.WidthMm);
        Set(fields.Radius, side.CornerRadiusMm);

        // A stored corner outside the button range is ignored and the current choice stays.
        var index = (int)side.Corner;
        if (index >= 0 && index < fields.Corner.Length)
        {
            fields.Corner[index].Checked = true;
        }
    }

    /// <summary>
    /// Measures the two picked beams and fills the sides from the result. When
    /// they do not touch, the user is told so.
    /// </summary>
    private void ApplyCalculatedDefaults()
    {
        if (_beamSession.SelectedMembers.Count < 2)
        {
            ShowWarning("Pick the beam to cut and the beam it has to fit around first.");
            return;
        }

        try
        {
            // Measured directly, not through TryMeasure, so a failed measurement reaches the catch
            // below instead of reading as beams that do not touch.
            _fit = _cuts.CalculateDefaults(_beamSession.SelectedMembers[0],
                _beamSession.SelectedMembers[1], (double)_gap.Value);
            if (!Fill(_fit))
            {
                ShowWarning("Those two do not touch, so there is nothing to measure. "
                    + "The numbers offered are the ones the other member's flange calls for.");
            }
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
        }
    }

    /// <summary>
    /// Once a pair is picked and measured, the fields are filled from that
    /// measurement.
    /// </summary>
    private void OfferMeasuredDefaults()
    {
        if (_fit != null)
        {
            Fill(_fit);
        }
    }

    private CopeFit TryMeasure()
    {
        try
        {
            // The gap is passed in because it opens the notch out, so it changes the measured
            // sizes.
            return _cuts.CalculateDefaults(_beamSession.SelectedMembers[0],
                _beamSession.SelectedMembers[1], (double)_gap.Value);
        }
        catch
        {
            // A failed measurement counts as no measurement.
            return null;
        }
    }

    /// <summary>
    /// Fills the sides from a measurement. The first side takes the measured
    /// face; the second is switched on only when both faces are in the way.
    /// Returns whether the beams touch.
    /// </summary>
    private bool Fill(CopeFit fit)
    {
        if (fit == null)
        {
            return false;
        }

        // The one-sided result is preferred, then top, then bottom; with none of them the fields
        // are left alone.
        var stated = fit.OneSide ?? fit.Top ?? fit.Bottom;
        if (stated == null)
        {
            return fit.Found;
        }

        _first.Active.Checked = true;
        Set(_first.Height, stated.HeightMm);
        Set(_first.Width, stated.WidthMm);

        // The second side is switched on only when the measurement finds both faces in the way.
        _second.Active.Checked = fit.BothSides;
        if (fit.BothSides)
        {
            // The second side takes whichever face the first one did not.
            var other = fit.TopIsTheOne ? fit.Bottom : fit.Top;
            Set(_second.Height, other.HeightMm);
            Set(_second.Width, other.WidthMm);
        }

        SyncSides();
        return fit.Found;
    }

    private static void Set(NumericUpDown field, double? value)
    {
        if (!value.HasValue)
        {
            return;
        }

        // Clamps into the field range before assigning, because NumericUpDown throws on an
        // out-of-range Value; for example 2500 into a 0–2000 field becomes 2000.
        field.Value = Math.Min(field.Maximum, Math.Max(field.Minimum, (decimal)value.Value));
    }

    /// <summary>
    /// One side of the detail: whether it is cut at all, its size, and the shape
    /// its corner is left with.
    /// </summary>
    private sealed class SideFields
    {
        public CheckBox Active { get; init; }
        public NumericUpDown Height { get; init; }
        public NumericUpDown Width { get; init; }
        public RadioButton[] Corner { get; init; }
        public NumericUpDown Radius { get; init; }
    }
}
