/*
 * Miter-cuts the corner where two picked beams meet, using gap, lengthen and optional forced-angle
 * settings that are remembered between uses. One selection session collects the beams in pick
 * order, and the first two picks are the pair passed to the cut service. The angle field is
 * enabled only while "Force angle" is ticked, and both building the options and restoring them
 * keep that link. A successful run shows no message: it clears the picks, stores the options and
 * restarts selection for the next corner.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Cuts the corner between two beams at a miter angle, lengthening either beam if there is no material
/// where the cut lands.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MiterCutForm : ConnectionDialogBase
{
    private const string MemoryKey = "MiterCut";

    private readonly CutCommandService _cuts = new(null);
    private readonly BeamMemberSelectionSession _beamSession = new();
    private SelectionBinding _beamBinding;
    private NumericUpDown _gap;
    private CheckBox _lengthen;
    private CheckBox _forceAngle;
    /// <summary>
    /// Ignored unless _forceAngle is ticked, yet always read into the options.
    /// </summary>
    private NumericUpDown _angle;

    public MiterCutForm() : base("Miter cut", 350)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildOptionsGroup());
        RestoreLastUsed();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _beamBinding.Start(reportModally: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _beamSession.Dispose();
        base.OnFormClosed(e);
    }

    protected override bool RunCommand()
    {
        // Fewer than two picks fail this check. More than two pass, and only indices 0 and 1 are
        // used.
        if (_beamSession.SelectedMembers.Count < 2)
        {
            ShowWarning("Pick the two beams that meet at the corner.");
            return false;
        }

        try
        {
            _beamBinding.Stop();
            var options = ReadOptions();
            // Order matters: the angle is measured from the first beam picked, so swapping the two
            // picks changes the result.
            _cuts.MiterCut(_beamSession.SelectedMembers[0], _beamSession.SelectedMembers[1], options);
            // Cleared only after the cut succeeds. On an exception the pair stays picked, so it
            // can be adjusted or retried.
            _beamBinding.ClearSelection();

            DialogMemory.Save(MemoryKey, options);
            _beamBinding.Start(reportModally: false);
            return true;
        }
        catch (Exception exception)
        {
            ShowWarning(exception.Message);
            // Picking stopped for the cut starts again, so the pair can be changed.
            _beamBinding.Start(reportModally: false);
            return false;
        }
    }

    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Select both beams", DialogControls.GroupHeight(1) + 38);
        var toggle = DialogControls.AddToggleRow(group, "Beams", 0);
        var status = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2, 32);

        _beamBinding = new SelectionBinding(this, _beamSession, toggle, status, Describe);
        _beamBinding.UpdateStatus();
        return group;
    }

    private Control BuildOptionsGroup()
    {
        var group = DialogControls.CreateGroup("Options", DialogControls.GroupHeight(4) + 40);

        _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 0, 0M, 1000M, 1M, 2);
        _lengthen = DialogControls.AddCheckRow(group, "Lengthen beams if needed", 1, true);
        _forceAngle = DialogControls.AddCheckRow(group, "Force angle", 2, false);
        _angle = DialogControls.AddNumericRow(group, "Angle [deg]", 3, -180M, 180M, 5M, 1);
        // Default shown on first use. RestoreLastUsed overwrites it when options have been stored.
        _angle.Value = 45M;

        // Enables the angle row whenever the user ticks "Force angle" and disables it when they
        // untick.
        _forceAngle.CheckedChanged += (_, _) => DialogControls.SetRowEnabled(_angle, _forceAngle.Checked);
        // Applies the starting state directly, because the handler above runs only on a change.
        // The checkbox starts unticked, so the row starts disabled.
        DialogControls.SetRowEnabled(_angle, _forceAngle.Checked);

        DialogControls.AddNote(group, "The angle is measured from the first beam picked; 45 on a square corner is the bisector.", DialogControls.RowTop(4) + 2, 32);
        return group;
    }

    private string Describe()
    {
        int count = _beamSession.SelectedMembers.Count;
        // For example, one pick gives "One beam picked - pick the second." and four picks give "4
        // beams picked; the first two are used.".
        return count switch
        {
            0 => "Pick the first beam.",
            1 => "One beam picked - pick the second.",
            2 => "Two beams picked.",
            _ => count + " beams picked; the first two are used."
        };
    }

    private MiterCutOptions ReadOptions()
    {
        return new MiterCutOptions
        {
            GapMm = (double)_gap.Value,
            LengthenBeams = _lengthen.Checked,
            ForceAngle = _forceAngle.Checked,
            AngleDeg = (double)_angle.Value
        };
    }

    private void RestoreLastUsed()
    {
        var last = DialogMemory.Load<MiterCutOptions>(MemoryKey);
        if (last == null)
            return;

        // Clamped because setting Value outside the control's range throws. A stored gap above the
        // maximum becomes the maximum.
        _gap.Value = Math.Min(_gap.Maximum, Math.Max(_gap.Minimum, (decimal)last.GapMm));
        _lengthen.Checked = last.LengthenBeams;
        _forceAngle.Checked = last.ForceAngle;
        // Same clamp for the angle. A stored 200 degrees becomes the control's maximum and -270
        // its minimum.
        _angle.Value = Math.Min(_angle.Maximum, Math.Max(_angle.Minimum, (decimal)last.AngleDeg));
        // Needed because setting Checked above raises CheckedChanged only when the value changes.
        // A stored false on an already unticked box would otherwise skip the sync.
        DialogControls.SetRowEnabled(_angle, _forceAngle.Checked);
    }
}
