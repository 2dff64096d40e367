/*
 * Collects beams through one selection session bound to a toggle, asks for confirmation, then
 * passes the picks and two option checkboxes to the cut service's beam deletion. Selection starts
 * once the form is shown. A run stops selection, deletes, clears the picks, stores the options and
 * starts selection again. The constructor builds both groups before restoring stored options,
 * because the restore writes into checkboxes those groups create. Closing the form disposes the
 * session.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Deletes beams: their part files can be removed from disk, and the cuts left on neighbouring
/// beams can be taken out with them.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeleteBeamForm : ConnectionDialogBase
{
    private const string MemoryKey = "DeleteBeam";

    private readonly CutCommandService _cuts = new(null);
    private readonly BeamMemberSelectionSession _beamSession = new();
    /// <summary>
    /// Assigned in BuildSelectionGroup rather than at declaration, because the binding needs the
    /// toggle and status label that the group creates.
    /// </summary>
    private SelectionBinding _beamBinding;
    private CheckBox _deleteFiles;
    private CheckBox _removeCuts;

    public DeleteBeamForm() : base("Delete beam", 300)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildOptionsGroup());
        // Must follow BuildOptionsGroup: the restore writes into _deleteFiles and _removeCuts,
        // which are null until that group is built.
        RestoreLastUsed();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Started here rather than in the constructor because the form now has a handle, which
        // SelectionBinding.Release needs before it can untick the toggle. With reportModally
        // false, a failure to start shows only in the red status line.
        _beamBinding.Start(reportModally: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _beamSession.Dispose();
        base.OnFormClosed(e);
    }

    protected override bool RunCommand()
    {
        int picked = _beamSession.SelectedMembers.Count;
        if (picked == 0)
        {
            ShowWarning("Pick the beams to delete.");
            return false;
        }

        // Button2 is the default, so pressing Enter answers No and nothing is deleted.
        var confirm = MessageBox.Show(
            this,
            picked == 1 ? "Delete the selected beam?" : "Delete the " + picked + " selected beams?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
            return false;

        try
        {
            _beamBinding.Stop();
            var options = ReadOptions();
            var deleted = _cuts.DeleteBeams(_beamSession.SelectedMembers, options);
            // Picks are cleared only after a successful delete. If an exception is thrown they
            // remain, so the same beams can be retried.
            _beamBinding.ClearSelection();

            // Options are stored only after a successful delete, so a failed run never replaces
            // the remembered settings.
            DialogMemory.Save(MemoryKey, options);
            // The message uses the count the service returns, which can differ from the number of
            // beams picked.
            ShowInfo(deleted == 1 ? "One beam was deleted." : deleted + " beams were deleted.");
            _beamBinding.Start(reportModally: false);
            return true;
        }
        catch (Exception exception)
        {
            ShowWarning(exception.Message);
            // Selection stopped for the delete starts again, so the picks can be changed.
            _beamBinding.Start(reportModally: false);
            return false;
        }
    }

    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Select beams", DialogControls.GroupHeight(1) + 38);
        var toggle = DialogControls.AddToggleRow(group, "Beam selection", 0);
        var status = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2, 32);

        // Describe is called on every SelectionChanged and after Start, Stop and ClearSelection,
        // so the status always reflects the current picks.
        _beamBinding = new SelectionBinding(this, _beamSession, toggle, status, Describe);
        _beamBinding.UpdateStatus();
        return group;
    }

    private Control BuildOptionsGroup()
    {
        var group = DialogControls.CreateGroup("Options", DialogControls.GroupHeight(2) + 40);

        _deleteFiles = DialogControls.AddCheckRow(group, "Also delete the part files", 0, true);
        _removeCuts = DialogControls.AddCheckRow(group, "Remove cuts on adjacent beams", 1, true);
        DialogControls.AddNote(group, "A part file still open or used elsewhere is left on disk.",
            DialogControls.RowTop(2) + 2, 32);
        return group;
    }

    private string Describe()
    {
        int picked = _beamSession.SelectedMembers.Count;
        // With no picks the text depends on the session: an active session gives "Pick the beams
        // to delete.", an inactive one gives "Selection is off.". Three picks give "3 beams
        // picked.".
        return picked switch
        {
            0 => _beamSession.IsActive ? "Pick the beams to delete." : "Selection is off.",
            1 => "One beam picked.",
            _ => picked + " beams picked."
        };
    }

    private DeleteBeamOptions ReadOptions()
    {
        return new DeleteBeamOptions
        {
            DeletePartFiles = _deleteFiles.Checked,
            RemoveCutsOnNeighbours = _removeCuts.Checked
        };
    }

    private void RestoreLastUsed()
    {
        // Null means nothing has been stored under this key, so the checkbox defaults from
        // BuildOptionsGroup stay.
        var last = DialogMemory.Load<DeleteBeamOptions>(MemoryKey);
        if (last == null)
            return;

        _deleteFiles.Checked = last.DeletePartFiles;
        _removeCuts.Checked = last.RemoveCutsOnNeighbours;
    }
}
