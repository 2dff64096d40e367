/*
 * Cuts picked beams against a picked planar face, with invert, extend and gap options that are
 * remembered between uses. Two selection sessions, one for the face and one for the beams, share a
 * single status label and one Describe callback. Their toggles are mutually exclusive, so only one
 * session picks at a time. Selection begins on the face when the form is shown. Each run stops
 * both sessions, cuts, clears both selections, stores the options and restarts on the face.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Cuts beams against a face: the cutting direction and extending the beam to the face.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FaceCutForm : ConnectionDialogBase
{
    private const string MemoryKey = "FaceCut";

    private readonly CutCommandService _cuts = new(null);
    private readonly PlanarFaceSelectionSession _faceSession = new();
    private readonly BeamMemberSelectionSession _beamSession = new();
    /// <summary>
    /// Both bindings are created in BuildSelectionGroup, and both write to the same status label.
    /// </summary>
    private SelectionBinding _faceBinding;
    private SelectionBinding _beamBinding;
    private CheckBox _invert;
    private CheckBox _extend;
    private NumericUpDown _gap;

    public FaceCutForm() : base("Face cut", 360)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildOptionsGroup());
        RestoreLastUsed();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Only the face session starts here. Its toggle going on runs the exclusion handler, which
        // keeps the beam toggle off.
        _faceBinding.Start(reportModally: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _faceSession.Dispose();
        _beamSession.Dispose();
        base.OnFormClosed(e);
    }

    protected override bool RunCommand()
    {
        // The face is checked before the beams, so with neither picked the user is asked for the
        // face first.
        if (!_faceSession.HasSelection)
        {
            ShowWarning("Pick the face to cut against.");
            return false;
        }

        if (_beamSession.SelectedMembers.Count == 0)
        {
            ShowWarning("Pick at least one beam to cut.");
            return false;
        }

        try
        {
            _faceBinding.Stop();
            // Both sessions are stopped so that neither one picks during the cut. Each Stopped
            // event queues an untick, and the queued call skips any session that is active again
            // by the time it runs.
            _beamBinding.Stop();
            var options = ReadOptions();
            var cut = _cuts.FaceCut(_faceSession.SelectedFace, _beamSession.SelectedMembers, options);
            _beamBinding.ClearSelection();
            // Beams are cleared before the face. Each clear refreshes the shared status, so after
            // the second clear it reads "no face, no beams yet".
            _faceBinding.ClearSelection();

            DialogMemory.Save(MemoryKey, options);
            ShowInfo(cut == 1 ? "One beam was cut." : cut + " beams were cut.");
            // Restarting on the face sets its toggle, and the exclusion handler turns the beam
            // toggle off, which is the state a new cut begins in.
            _faceBinding.Start(reportModally: false);
            return true;
        }
        catch (Exception exception)
        {
            ShowWarning(exception.Message);
            // Selection stopped for the cut starts again on the face, so the picks can be changed.
            _faceBinding.Start(reportModally: false);
            return false;
        }
    }

    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Select face and beams", DialogControls.GroupHeight(2) + 38);

        var faceToggle = DialogControls.AddToggleRow(group, "Cutting face", 0);
        var beamToggle = DialogControls.AddToggleRow(group, "Beams to cut", 1);
        var status = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2, 32);

        _faceBinding = new SelectionBinding(this, _faceSession, faceToggle, status, Describe);
        _beamBinding = new SelectionBinding(this, _beamSession, beamToggle, status, Describe);

        // Only one session is active on a shared status line at a time; starting one ends the other.
        faceToggle.CheckedChanged += (_, _) => { if (faceToggle.Checked) beamToggle.Checked = false; };
        // SelectionBinding's own CheckedChanged handler was attached first, so ticking the beam
        // toggle starts the beam session and then this handler unticks the face toggle. That
        // untick makes the face binding stop its session. A programmatic Start goes through the
        // same path, because Start sets Checked to true.
        beamToggle.CheckedChanged += (_, _) => { if (beamToggle.Checked) faceToggle.Checked = false; };

        // One call is enough: both bindings use the same label and Describe, so the face binding
        // fills the line for both.
        _faceBinding.UpdateStatus();
        return group;
    }

    private Control BuildOptionsGroup()
    {
        var group = DialogControls.CreateGroup("Options", DialogControls.GroupHeight(3) + 40);

        _invert = DialogControls.AddCheckRow(group, "Invert cutting direction", 0, false);
        _extend = DialogControls.AddCheckRow(group, "Extend beam to face", 1, false);
        _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 2, 0M, 1000M, 1M, 2);

        DialogControls.AddNote(group, "The side the face looks towards is the side that stays.", DialogControls.RowTop(3) + 2, 32);
        return group;
    }

    private string Describe()
    {
        string face = _faceSession.HasSelection ? "face picked" : "no face";
        int beams = _beamSession.SelectedMembers.Count;
        // For example, a picked face and three beams give "face picked, 3 beam(s)", while nothing
        // picked gives "no face, no beams yet".
        string count = beams == 0 ? "no beams yet" : beams + " beam(s)";
        return face + ", " + count;
    }

    private FaceCutOptions ReadOptions()
    {
        return new FaceCutOptions
        {
            Invert = _invert.Checked,
            ExtendToFace = _extend.Checked,
            GapMm = (double)_gap.Value
        };
    }

    private void RestoreLastUsed()
    {
        var last = DialogMemory.Load<FaceCutOptions>(MemoryKey);
        if (last == null)
            return;

        _invert.Checked = last.Invert;
        _extend.Checked = last.ExtendToFace;
        // Clamped because NumericUpDown.Value throws when set outside Minimum and Maximum. A
        // stored gap of 1500 becomes the control's maximum, and -5 becomes its minimum.
        _gap.Value = Math.Min(_gap.Maximum, Math.Max(_gap.Minimum, (decimal)last.GapMm));
    }
}
