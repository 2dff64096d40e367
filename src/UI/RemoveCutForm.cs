/*
 * Lists the cut features on one picked beam and removes the chosen ones. A pick is read into a
 * PlacedBeam through the profile library, and every change to the selection rebuilds the record
 * list and the ListView together, with each row tagged with its record. The command button and
 * both remove buttons all go through Remove. Remove stops picking while it works, deletes the cuts
 * through the cut service, then reloads the list and restarts picking if it had been running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Core;
using Inventor;
using GalnoNia.Services;
using GalnoNia.Services.Steel;
using Path = System.IO.Path;

namespace GalnoNia.UI;

/// <summary>
/// Removing cut features from a beam, picked from the beam's own list of cuts.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RemoveCutForm : ConnectionDialogBase
{
    private readonly ProfileLibraryService _profileLibrary = new ProfileLibraryService();
    private readonly BeamCutService _cuts = new BeamCutService();
    private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();
    /// <summary>
    /// Holds the same records as the rows of _list, in the same order; Reload rebuilds both
    /// together, and "Remove all" reads from here rather than from the list.
    /// </summary>
    private readonly List<BeamCutService.CutRecord> _records = new List<BeamCutService.CutRecord>();

    private SelectionBinding _beamBinding;
    private ListView _list;
    private Button _removeSelected;
    private Button _removeAll;
    /// <summary>
    /// Stays null until Reload reads the first pick as a PlacedBeam; Remove refuses to run while it
    /// is null, and Describe uses it to tell whether a beam is loaded.
    /// </summary>
    private PlacedBeam _beam;

    /// <inheritdoc />
    public RemoveCutForm()
        : base("Remove cuts", 430)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildCutListGroup());

        // Reload fills _list, so this handler is hooked only after both groups have been built.
        _beamBinding.Changed += (_, _) => Reload();
        _beamBinding.UpdateStatus();
        // The list and _records start empty, so both buttons begin disabled until a beam with cuts
        // is loaded.
        UpdateButtons();
    }

    /// <inheritdoc />
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _beamBinding.Start();
    }

    /// <inheritdoc />
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _beamSession.Dispose();
        base.OnFormClosed(e);
    }

    /// <inheritdoc />
    protected override bool RunCommand()
    {
        // ToList takes a fixed copy of the highlighted rows before Remove starts, because Reload
        // inside Remove clears the list.
        return Remove(SelectedRecords().ToList());
    }

    /// <summary>
    /// One beam at a time: only the first picked beam has its cuts listed.
    /// </summary>
    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Select beam", DialogControls.GroupHeight(1) + 38);
        var beamToggle = DialogControls.AddToggleRow(group, "Beam with cuts", 0);
        var noteLabel = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2);

        _beamBinding = new SelectionBinding(this, _beamSession, beamToggle, noteLabel, Describe);
        return group;
    }

    /// <summary>
    /// The list shows each cut's name, its type and the related beam it was cut with.
    /// </summary>
    private Control BuildCutListGroup()
    {
        var group = DialogControls.CreateGroup("Cuts on the selected beam", 190);

        _list = new ListView
        {
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            HideSelection = false,
            Location = new System.Drawing.Point(8, 20),
            Size = new System.Drawing.Size(284, 116)
        };
        _list.Columns.Add("Cut", 110);
        _list.Columns.Add("Type", 70);
        _list.Columns.Add("Related beam", 110);
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        group.Controls.Add(_list);

        _removeSelected = new Button
        {
            Text = "Remove selected",
            Location = new System.Drawing.Point(8, 144),
            Size = new System.Drawing.Size(134, 24)
        };
        _removeSelected.Click += (_, _) => Remove(SelectedRecords().ToList());

        _removeAll = new Button
        {
            Text = "Remove all",
            Location = new System.Drawing.Point(150, 144),
            Size = new System.Drawing.Size(92, 24)
        };
        _removeAll.Click += (_, _) => Remove(_records.ToList());

        group.Controls.Add(_removeSelected);
        group.Controls.Add(_removeAll);
        return group;
    }

    /// <summary>
    /// Lazily yields the records behind the highlighted rows and skips any row whose Tag is not a
    /// CutRecord.
    /// </summary>
    private IEnumerable<BeamCutService.CutRecord> SelectedRecords()
    {
        foreach (ListViewItem item in _list.SelectedItems)
        {
            if (item.Tag is BeamCutService.CutRecord record)
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// Removes the given cuts from the selected beam, one at a time, then reloads
    /// the list.
    /// </summary>
    private bool Remove(IReadOnlyList<BeamCutService.CutRecord> records)
    {
        if (_beam == null)
        {
            ShowWarning("Pick a beam first.");
            return false;
        }

        if (records == null || records.Count == 0)
        {
            ShowWarning(_records.Count == 0
                ? "That beam has no GalnoNia cuts on it."
                : "Select the cut to remove in the list.");
            return false;
        }

        // Picking is restarted in the finally block only if it was running before, so picking that
        // the user switched off stays off.
        var wasActive = _beamBinding.IsActive;
        _beamBinding.Stop();
        var removed = 0;

        try
        {
            // Back to front, so the indices of the ones still to go do not move.
            for (var i = records.Count - 1; i >= 0; i--)
            {
                // A cut the service does not remove returns false and is not counted; only a total
                // of zero is reported, so three picked with one removed still returns true with no
                // warning.
                if (_cuts.RemoveCut(_beam, records[i].Feature))
                {
                    removed++;
                }
            }
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
            return false;
        }
        finally
        {
            // Runs after an exception as well, so the list shows whatever cuts were already gone
            // before the failure.
            Reload();
            if (wasActive)
            {
                _beamBinding.Start();
            }
        }

        if (removed == 0)
        {
            ShowWarning("Those cuts could not be removed.");
            return false;
        }

        return true;
    }

    private void Reload()
    {
        _records.Clear();
        _list.Items.Clear();
        // Cleared first, so an empty selection or a failed TryRead leaves Remove refusing and
        // Describe reporting that no beam is loaded.
        _beam = null;

        // Only the first picked beam is listed.
        var occurrence = _beamSession.SelectedMembers.Count > 0 ? _beamSession.SelectedMembers[0] : null;
        if (occurrence != null && PlacedBeam.TryRead(occurrence, _profileLibrary, out var placed))
        {
            _beam = placed;
            try
            {
                _records.AddRange(_cuts.ListCuts(placed));
            }
            catch (Exception ex)
            {
                // If listing fails, the beam stays set with no records, and the error appears in
                // the status note instead of a message box.
                _beamBinding.UpdateStatus(ex.Message);
            }
        }

        foreach (var record in _records)
        {
            var item = new ListViewItem(record.Name) { Tag = record };
            item.SubItems.Add(record.CutType);
            // Only the related beam's file name, without folder or extension, is shown.
            item.SubItems.Add(Path.GetFileNameWithoutExtension(record.RelatedBeam));
            _list.Items.Add(item);
        }

        if (_list.Items.Count > 0)
        {
            // The first row is selected straight away so that "Remove selected" or the command can
            // act on it at once.
            _list.Items[0].Selected = true;
        }

        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Returns early while the buttons do not exist yet.
        if (_removeSelected == null)
        {
            return;
        }

        _removeSelected.Enabled = _list.SelectedItems.Count > 0;
        _removeAll.Enabled = _records.Count > 0;
    }

    private string Describe()
    {
        if (_beam == null)
        {
            // With no beam loaded, the note tells apart a picker waiting for a pick from one that
            // is switched off.
            return _beamSession.IsActive ? "Pick a beam to see its cuts." : "Selection is off.";
        }

        return _records.Count == 0
            ? "No GalnoNia cuts on that beam."
            : $"{_records.Count} cut(s) on that beam.";
    }
}
