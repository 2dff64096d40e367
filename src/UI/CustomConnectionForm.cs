/*
 * Places a taught connection between two picked beams. Two selection sessions hold the cross beam
 * and the end beam. Each session is driven by a binding whose Changed event rebuilds the list of
 * matches the service returns for the pair. Picking a cross beam while no end beam is held hands
 * picking over to the end beam. The filter checkbox widens matching to near matches; it and the
 * trim and bolt options are restored on open and saved after each placement that succeeds. Running
 * the command places the selected match's definition, then re-arms cross-beam picking.
 */
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;
using ComponentOccurrence = Inventor.ComponentOccurrence;

namespace GalnoNia.UI;

/// <summary>
/// Joins two beams with a connection which was taught rather than designed.
/// Pick the cross beam and the end beam, read the list of connections which
/// have been recorded for this pair, and place one.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CustomConnectionForm : ConnectionDialogBase
{
    /// <summary>
    /// Key under which the three option checkboxes are stored between openings of the dialog and
    /// loaded again.
    /// </summary>
    private const string MemoryKey = "CustomConnection";

    private SelectionBinding _crossBinding;
    private SelectionBinding _endBinding;
    private CheckBox _endToggle;
    private ListBox _matches;
    private Label _summary;
    private CheckBox _filter;
    private CheckBox _applyTrim;
    private CheckBox _placeBolts;

    private readonly CustomConnectionService _custom = new CustomConnectionService();
    /// <summary>
    /// Each session holds the members picked through its binding, but only the first member of each
    /// is used as the pair.
    /// </summary>
    private readonly BeamMemberSelectionSession _crossSession = new BeamMemberSelectionSession();
    private readonly BeamMemberSelectionSession _endSession = new BeamMemberSelectionSession();

    public CustomConnectionForm()
        : base("Build custom connection", 560)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildSuggestionsGroup());
        AddGroup(BuildFilterGroup());

        // Runs after BuildFilterGroup has attached the filter's CheckedChanged handler, so
        // restoring a different filter value already triggers a refresh.
        RestoreLastUsed();

        // The Changed handlers are attached only after restoring, so restoring options never runs
        // OnPickChanged.
        _crossBinding.Changed += delegate { OnPickChanged(handOver: true); };
        _endBinding.Changed += delegate { OnPickChanged(handOver: false); };

        // The cast picks the ToolStripStatusLabel overload; a bare null would pick the message one.
        // Both bindings share one readout, so updating one shows the initial text for both.
        _crossBinding.UpdateStatus((ToolStripStatusLabel)null);
        // Until both beams are picked, this only puts the pick-both-beams prompt in the summary.
        RefreshMatches();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Picking starts only once the form is visible, and it starts with the cross beam.
        _crossBinding.Start(false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The sessions are owned by this form, so they are disposed here when it closes.
        _crossSession.Dispose();
        _endSession.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Returns true only after a placement. Each early exit returns false after a warning, and so
    /// does any exception from placing.
    /// </summary>
    protected override bool RunCommand()
    {
        if (!TryGetPair(out var cross, out var end))
        {
            ShowWarning("Pick the cross beam and then the end beam.");
            return false;
        }

        var match = _matches.SelectedItem as CustomConnectionMatch;
        if (match is null)
        {
            // An empty list and an item that is not selected get different prompts.
            ShowWarning(
                _matches.Items.Count == 0
                    ? "No taught connection fits this pair. Teach one from a joint you have already built, or turn the filter on to see near matches."
                    : "Choose a connection from the list.");
            return false;
        }

        try
        {
            // Picking is stopped before the service places parts, and the cross beam is armed again
            // afterwards, whether placing succeeded or not.
            _crossBinding.Stop();
            _endBinding.Stop();

            var options = ReadOptions();
            // The service reports the number of parts placed, and a count of 1 gets the singular
            // message.
            int placed = _custom.Place(cross, end, match.Definition, options);

            // Selections are cleared and options saved only when Place returns. If it throws, the
            // picked pair stays and the options saved before are kept.
            _crossBinding.ClearSelection();
            _endBinding.ClearSelection();
            DialogMemory.Save(MemoryKey, options);

            ShowInfo(placed == 1 ? "One part was placed." : $"{placed} parts were placed.");

            // Re-arms the cross beam so the next joint can be picked straight away.
            _crossBinding.Start(false);
            return true;
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
            _crossBinding.Start(false);
            return false;
        }
    }

    /* ---------- groups ---------- */

    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Selection", DialogControls.GroupHeight(2) + 38);

        var crossToggle = DialogControls.AddToggleRow(group, "Cross beam", 0);
        _endToggle = DialogControls.AddToggleRow(group, "End beam", 1);

        var readout = DialogControls.AddNote(group, string.Empty,
            DialogControls.RowTop(2) + 2, 32);

        // Both bindings write to the same readout through Describe, which reports both sessions,
        // so either binding shows the whole state.
        _crossBinding = new SelectionBinding(this, _crossSession, crossToggle, readout, Describe);
        _endBinding = new SelectionBinding(this, _endSession, _endToggle, readout, Describe);

        // Checking one toggle unchecks the other, so only one beam is picked at a time; unchecking
        // a toggle does nothing to the other.
        crossToggle.CheckedChanged += delegate { if (crossToggle.Checked) _endToggle.Checked = false; };
        _endToggle.CheckedChanged += delegate { if (_endToggle.Checked) crossToggle.Checked = false; };

        return group;
    }

    private void OnPickChanged(bool handOver)
    {
        RefreshMatches();

        // Hands over only when the change came from the cross binding with a member held, no end
        // beam is picked yet, and the cross session is still active.
        if (handOver && _crossSession.SelectedMembers.Count > 0 && _endSession.SelectedMembers.Count == 0 && _crossSession.IsActive)
        {
            // Posted with BeginInvoke, so the toggle switches after the current Changed
            // notification has returned.
            BeginInvoke(new Action(delegate { _endToggle.Checked = true; }));
        }
    }

    private Control BuildSuggestionsGroup()
    {
        var group = DialogControls.CreateGroup("Matching connections", 226);

        _matches = new ListBox
        {
            Location = new System.Drawing.Point(8, 22),
            Size = new System.Drawing.Size(284, 116),
            IntegralHeight = false
        };
        _matches.SelectedIndexChanged += delegate { UpdateSummary(); };
        group.Controls.Add(_matches);

        _summary = DialogControls.AddNote(group, string.Empty, 142, 44);

        var forget = new Button
        {
            Text = "Forget this connection",
            Location = new System.Drawing.Point(8, 190),
            Size = new System.Drawing.Size(284, 24)
        };
        forget.Click += OnForget;
        group.Controls.Add(forget);

        return group;
    }

    private Control BuildFilterGroup()
    {
        const int rows = 3;
        var group = DialogControls.CreateGroup("AI Connection Filter", DialogControls.GroupHeight(rows) + 56);

        _filter = DialogControls.AddCheckRow(group, "Enable AI Connection", 0, @checked: false);
        _applyTrim = DialogControls.AddCheckRow(group, "Apply the taught trim", 1, @checked: true);
        _placeBolts = DialogControls.AddCheckRow(group, "Place bolts", 2, @checked: true);

        // Toggling the filter queries the service again, which switches between exact profile
        // matches and near matches.
        _filter.CheckedChanged += delegate { RefreshMatches(); };

        DialogControls.AddNote(group,
            "With the filter on, every taught joint is scored against this pair instead of " +
            "only the exact profile matches being listed.",
            DialogControls.RowTop(rows) + 2, 46);

        return group;
    }

    /* ---------- behaviour ---------- */

    private void RefreshMatches()
    {
        // Name of the definition selected now, kept so it can be selected again after the list is
        // rebuilt.
        var previous = (_matches.SelectedItem as CustomConnectionMatch)?.Definition?.Name;

        // EndUpdate runs in finally, so the list is redrawn even on the early returns below.
        _matches.BeginUpdate();
        _matches.Items.Clear();

        try
        {
            if (!TryGetPair(out var cross, out var end))
            {
                _summary.Text = "Pick both beams to see what has been taught for them.";
                return;
            }

            foreach (var match in _custom.Match(cross, end, nearMatches: _filter.Checked))
            {
                _matches.Items.Add(match);
            }

            if (_matches.Items.Count == 0)
            {
                // With the filter on, an empty result means nothing has been taught at all. With
                // it off, it only means no exact profile match exists.
                _summary.Text = _filter.Checked
                    ? "Nothing has been taught yet. Build a joint, then record it with Learn custom connection."
                    : "No taught joint uses both of these profiles. Turn the filter on to see what else there is.";
                return;
            }

            // Falls back to the first item when the previous name is gone. For example, previous
            // "A" with a new list of B, A gives index 1, while a list of B, C gives index 0.
            int keep = 0;
            for (int i = 0; i < _matches.Items.Count; i++)
            {
                if (_matches.Items[i] is CustomConnectionMatch m &&
                    string.Equals(m.Definition.Name, previous, StringComparison.Ordinal))
                {
                    keep = i;
                    break;
                }
            }

            _matches.SelectedIndex = keep;
        }
        catch (Exception ex)
        {
            // A failure from matching is shown in the summary rather than in a dialog.
            _summary.Text = ex.Message;
        }
        finally
        {
            _matches.EndUpdate();
            // UpdateSummary returns at once when nothing is selected, so any prompt or error set
            // above stays in place.
            UpdateSummary();
        }
    }

    private void UpdateSummary()
    {
        var match = _matches.SelectedItem as CustomConnectionMatch;
        if (match is null)
        {
            return;
        }

        var definition = match.Definition;
        // Trim text appears only above 0.01 mm. The 0.# format shows 12.0 as 12 and 7.5 as 7.5.
        string trim = definition.EndTrimMm > 0.01
            ? $", trims {definition.EndTrimMm:0.#} mm off the end beam"
            : string.Empty;

        _summary.Text =
            $"Taught on {definition.EndDesignation} into {definition.CrossDesignation} at " +
            $"{definition.AngleDeg:0.#} degrees{trim}. Fit {match.Score}%.";
    }

    private void OnForget(object sender, EventArgs e)
    {
        if (!(_matches.SelectedItem is CustomConnectionMatch match))
        {
            ShowWarning("Choose the connection to forget.");
            return;
        }

        var answer = MessageBox.Show(this,
            $"Forget \"{match.Definition.Name}\"? Joints already placed from it are left alone; " +
            "only the template goes.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        // The rebuilt list no longer holds the deleted name, so the first remaining item becomes
        // selected.
        _custom.Library.Delete(match.Definition);
        RefreshMatches();
    }

    private bool TryGetPair(out ComponentOccurrence cross, out ComponentOccurrence end)
    {
        // Only the first member of each session counts, and the pair is complete only when both
        // are present.
        cross = _crossSession.SelectedMembers.Count > 0 ? _crossSession.SelectedMembers[0] : null;
        end = _endSession.SelectedMembers.Count > 0 ? _endSession.SelectedMembers[0] : null;
        return cross is not null && end is not null;
    }

    private string Describe()
    {
        string crossText = _crossSession.SelectedMembers.Count > 0 ? "cross beam picked" : "no cross beam";
        string endText = _endSession.SelectedMembers.Count > 0 ? "end beam picked" : "no end beam";
        return $"{crossText}, {endText}";
    }

    /// <summary>
    /// SuggestNearMatches mirrors the filter, so the saved options also bring back the filter
    /// state.
    /// </summary>
    private CustomConnectionOptions ReadOptions()
    {
        return new CustomConnectionOptions
        {
            SuggestNearMatches = _filter.Checked,
            ApplyTrim = _applyTrim.Checked,
            PlaceBolts = _placeBolts.Checked
        };
    }

    private void RestoreLastUsed()
    {
        // A null load, such as on first use, leaves the checkbox defaults set in BuildFilterGroup.
        var saved = DialogMemory.Load<CustomConnectionOptions>(MemoryKey);
        if (saved is null)
        {
            return;
        }

        _filter.Checked = saved.SuggestNearMatches;
        _applyTrim.Checked = saved.ApplyTrim;
        _placeBolts.Checked = saved.PlaceBolts;
    }
}
