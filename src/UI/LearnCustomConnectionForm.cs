/*
 * Records a taught connection from a joint already built between two beams. The cross, end and
 * additional beam bindings share one readout, external components have their own, and
 * OnlyOneAtATime keeps just one of the four pick toggles on. Every change to the beam picks
 * rebuilds two checked lists: the connections found on the end beam and the additional beams, and
 * the cuts on the end beam. The user's earlier ticks are kept by row text. Running the command
 * needs the pair and a name; it stops all picking, turns the ticked rows and extra picks into a
 * selection, and hands it to Teach before reloading and re-arming the cross beam.
 */
using GalnoNia.Models.Steel;
using GalnoNia.Services.Steel;
using ComponentOccurrence = Inventor.ComponentOccurrence;

namespace GalnoNia.UI;

/// <summary>
/// Records a connection between two beams that was designed in Inventor: pick
/// the pair, tick off the connections and cuts that make it up, give it a name.
/// From then on that pair can be joined again without anyone designing it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LearnCustomConnectionForm : ConnectionDialogBase
{
    private SelectionBinding _crossBinding;
    private SelectionBinding _endBinding;
    private SelectionBinding _extraBinding;
    private SelectionBinding _externalBinding;

    private CheckBox _crossToggle;
    private CheckBox _endToggle;
    private CheckBox _extraToggle;

    private CheckedListBox _connectionList;
    private CheckedListBox _cutList;
    private TextBox _name;

    /// <summary>
    /// The connection, cut and profile services feed the lists in Reload, while only the custom
    /// service stores what is learnt.
    /// </summary>
    private readonly CustomConnectionService _custom = new CustomConnectionService();
    private readonly ConnectionService _connections = new ConnectionService();
    private readonly BeamCutService _cuts = new BeamCutService();
    private readonly ProfileLibraryService _profiles = new ProfileLibraryService();

    /// <summary>
    /// The three beam sessions drive the lists, and the component session is read only when
    /// teaching.
    /// </summary>
    private readonly BeamMemberSelectionSession _crossSession = new BeamMemberSelectionSession();
    private readonly BeamMemberSelectionSession _endSession = new BeamMemberSelectionSession();
    private readonly BeamMemberSelectionSession _extraSession = new BeamMemberSelectionSession();
    private readonly ComponentSelectionSession _externalSession = new ComponentSelectionSession();

    public LearnCustomConnectionForm()
        : base("Learn custom connection", 620)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildConnectionsGroup());
        AddGroup(BuildCutsGroup());
        AddGroup(BuildExternalGroup());
        AddGroup(BuildNameGroup());

        // The external binding gets no Changed handler, so picking components does not reload the
        // lists.
        _crossBinding.Changed += delegate { OnPickChanged(handOver: true); };
        _endBinding.Changed += delegate { OnPickChanged(handOver: false); };
        _extraBinding.Changed += delegate { OnPickChanged(handOver: false); };

        // There are two readouts, so each gets its first text: one shared by the three beam
        // bindings, one for the external binding.
        _crossBinding.UpdateStatus((ToolStripStatusLabel)null);
        _externalBinding.UpdateStatus((ToolStripStatusLabel)null);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Picking begins with the cross beam once the form is shown.
        _crossBinding.Start(false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // All four sessions belong to this form and are disposed when it closes.
        _crossSession.Dispose();
        _endSession.Dispose();
        _extraSession.Dispose();
        _externalSession.Dispose();
        base.OnFormClosed(e);
    }

    protected override bool RunCommand()
    {
        if (!TryGetPair(out var cross, out var end))
        {
            ShowWarning("Pick the cross beam and then the end beam of the joint.");
            return false;
        }

        // A name made only of spaces is rejected; any other name goes to Teach as typed.
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            ShowWarning("Give the connection a name so it can be found again.");
            return false;
        }

        try
        {
            // An exception from ReadSelection or Teach after this point lands in the catch, which
            // re-arms only the cross beam.
            StopPicking();

            var selection = ReadSelection();

            var definition = _custom.Teach(cross, end, _name.Text, selection);

            ShowInfo($"Learnt \"{definition.Name}\": {definition.Describe()}.");
            // The name is cleared but the picks stay, so Reload rebuilds the rows for the pair
            // just taught.
            _name.Clear();

            Reload();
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
        const int rows = 3;
        var group = DialogControls.CreateGroup("Selection", DialogControls.GroupHeight(rows) + 38);

        _crossToggle = DialogControls.AddToggleRow(group, "Cross beam", 0);
        _endToggle = DialogControls.AddToggleRow(group, "End beam", 1);
        _extraToggle = DialogControls.AddToggleRow(group, "Additional beams", 2);

        var readout = DialogControls.AddNote(group, string.Empty,
            DialogControls.RowTop(rows) + 2, 32);

        // All three beam bindings share this readout, and Describe prompts for whichever beam is
        // still missing.
        _crossBinding = new SelectionBinding(this, _crossSession, _crossToggle, readout, Describe);
        _endBinding = new SelectionBinding(this, _endSession, _endToggle, readout, Describe);
        _extraBinding = new SelectionBinding(this, _extraSession, _extraToggle, readout, Describe);

        return group;
    }

    private Control BuildConnectionsGroup()
    {
        Control group = DialogControls.CreateGroup("Connections", 154);
        // Rows added later are ConnectionRow objects, whose text is also the key Reload keeps tick
        // state by.
        _connectionList = NewList();
        group.Controls.Add(_connectionList);
        DialogControls.AddNote(group,
            "Everything standing on the beams picked above. Untick what is not part of this joint.",
            118, 32);
        return group;
    }

    private Control BuildCutsGroup()
    {
        Control group = DialogControls.CreateGroup("Cuts", 152);
        _cutList = NewList();
        group.Controls.Add(_cutList);
        DialogControls.AddNote(group,
            "Cuts on the end beam. Ticked ones are re-cut when the joint is placed.",
            118, 32);
        return group;
    }

    private Control BuildExternalGroup()
    {
        const int rows = 1;
        var group = DialogControls.CreateGroup("External parts", DialogControls.GroupHeight(rows) + 38);

        var toggle = DialogControls.AddToggleRow(group, "Components", 0);

        var readout = DialogControls.AddNote(group, string.Empty,
            DialogControls.RowTop(rows) + 2, 32);

        _externalBinding = new SelectionBinding(this, _externalSession, toggle, readout, DescribeExternal);

        // Runs here because it needs the three beam toggles made in BuildSelectionGroup, so the
        // order of groups in the constructor matters.
        OnlyOneAtATime(_crossToggle, _endToggle, _extraToggle, toggle);
        return group;
    }

    private Control BuildNameGroup()
    {
        var group = DialogControls.CreateGroup("Name", DialogControls.GroupHeight(1));

        _name = new TextBox
        {
            Location = new System.Drawing.Point(8, DialogControls.RowTop(0)),
            Width = 284
        };
        group.Controls.Add(_name);
        return group;
    }

    /// <summary>
    /// CheckOnClick lets a single click tick or untick a row.
    /// </summary>
    private static CheckedListBox NewList()
    {
        return new CheckedListBox
        {
            Location = new System.Drawing.Point(8, 20),
            Size = new System.Drawing.Size(284, 94),
            IntegralHeight = false,
            CheckOnClick = true
        };
    }

    /// <summary>
    /// Gives each toggle a handler that unchecks every other toggle in the set whenever it becomes
    /// checked.
    /// </summary>
    private static void OnlyOneAtATime(params CheckBox[] toggles)
    {
        foreach (var toggle in toggles)
        {
            // Each handler captures its own toggle, so it knows which box raised it. Setting
            // the others to false re-enters those handlers, but they return at once because they
            // are unchecked.
            toggle.CheckedChanged += delegate
            {
                if (!toggle.Checked)
                {
                    return;
                }

                foreach (var other in toggles)
                {
                    if (!ReferenceEquals(other, toggle))
                    {
                        other.Checked = false;
                    }
                }
            };
        }
    }

    private void OnPickChanged(bool handOver)
    {
        Reload();

        // Only a change from the cross binding can hand over; changes to the end and additional
        // beams pass false.
        if (handOver && _crossSession.SelectedMembers.Count > 0 && _endSession.SelectedMembers.Count == 0 && _crossSession.IsActive)
        {
            BeginInvoke(new Action(delegate { _endToggle.Checked = true; }));
        }
    }

    /* ---------- behaviour ---------- */

    private void Reload()
    {
        // Tick state is remembered as row text before the lists are cleared: connections that were
        // unticked and cuts that were ticked. New connections therefore arrive ticked and new cuts
        // unticked, while rows whose text is unchanged keep the user's choice.
        var untickedConnections = Ticked(_connectionList, wanted: false);
        var tickedCuts = Ticked(_cutList, wanted: true);

        _connectionList.BeginUpdate();
        _cutList.BeginUpdate();

        try
        {
            _connectionList.Items.Clear();
            _cutList.Items.Clear();

            // Without both beams the lists stay empty. Only the end beam is used below, not the
            // cross beam.
            if (!TryGetPair(out _, out var end))
            {
                return;
            }

            foreach (var connection in FindConnections(end))
            {
                var row = new ConnectionRow(connection);
                _connectionList.Items.Add(row, !untickedConnections.Contains(row.ToString()));
            }

            // Cuts are listed only when the end beam can be read as a placed beam through the
            // profile library; otherwise the cut list stays empty.
            if (PlacedBeam.TryRead(end, _profiles, out var beam))
            {
                foreach (var cut in _cuts.ListCuts(beam))
                {
                    var row = new CutRow(cut);
                    _cutList.Items.Add(row, tickedCuts.Contains(row.ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from finding connections or cuts show as a warning, and finally still ends
            // both list updates.
            ShowWarning(ex.Message);
        }
        finally
        {
            _connectionList.EndUpdate();
            _cutList.EndUpdate();
        }
    }

    private List<ConnectionInfo> FindConnections(ComponentOccurrence end)
    {
        // Starts with the end beam's connections as returned, then appends those of each
        // additional beam whose Id is not yet gathered. For example, ids A, B on the end beam and
        // B, C on an extra beam give A, B, C.
        var gathered = new List<ConnectionInfo>(_connections.FindConnections(end));

        foreach (var beam in _extraSession.SelectedMembers)
        {
            foreach (var connection in _connections.FindConnections(beam))
            {
                if (!gathered.Exists(delegate(ConnectionInfo known) { return known.Id == connection.Id; }))
                {
                    gathered.Add(connection);
                }
            }
        }

        return gathered;
    }

    /// <summary>
    /// Collects the text of every row whose checked state equals wanted. With row X ticked and row
    /// Y unticked, wanted false gives {Y}. A null list gives an empty set.
    /// </summary>
    private static HashSet<string> Ticked(CheckedListBox list, bool wanted)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (list is null)
        {
            return keys;
        }

        for (int i = 0; i < list.Items.Count; i++)
        {
            if (list.GetItemChecked(i) == wanted)
            {
                keys.Add(list.Items[i].ToString());
            }
        }

        return keys;
    }

    /// <summary>
    /// Turns ticked rows into connection ids and cut names, then adds every additional beam and
    /// every external component that was picked.
    /// </summary>
    private CustomConnectionSelection ReadSelection()
    {
        var selection = new CustomConnectionSelection();

        for (int i = 0; i < _connectionList.Items.Count; i++)
        {
            if (_connectionList.GetItemChecked(i) && _connectionList.Items[i] is ConnectionRow row)
            {
                selection.ConnectionIds.Add(row.Connection.Id);
            }
        }

        for (int i = 0; i < _cutList.Items.Count; i++)
        {
            if (_cutList.GetItemChecked(i) && _cutList.Items[i] is CutRow row)
            {
                selection.CutNames.Add(row.Cut.Name);
            }
        }

        // Throws only when connections are listed and none is ticked; an empty list lets teaching
        // go on with no connection ids. RunCommand catches the throw and shows it as a warning.
        if (selection.ConnectionIds.Count == 0 && _connectionList.Items.Count > 0)
        {
            throw new InvalidOperationException("No connection is ticked, so there would be nothing to learn.");
        }

        selection.AdditionalBeams.AddRange(_extraSession.SelectedMembers);
        selection.ExternalParts.AddRange(_externalSession.Selected);

        return selection;
    }

    private bool TryGetPair(out ComponentOccurrence cross, out ComponentOccurrence end)
    {
        // Only the first member of each session is used, and the pair needs both.
        cross = _crossSession.SelectedMembers.Count > 0 ? _crossSession.SelectedMembers[0] : null;
        end = _endSession.SelectedMembers.Count > 0 ? _endSession.SelectedMembers[0] : null;
        return cross is not null && end is not null;
    }

    private void StopPicking()
    {
        _crossBinding.Stop();
        _endBinding.Stop();
        _extraBinding.Stop();
        _externalBinding.Stop();
    }

    private string Describe()
    {
        // Prompts step by step: the cross beam first, then the end beam, then the count of
        // additional beams.
        if (_crossSession.SelectedMembers.Count == 0)
        {
            return "Pick the cross beam - the one the joint frames into.";
        }

        if (_endSession.SelectedMembers.Count == 0)
        {
            return "Pick the end beam - the one carrying the connection.";
        }

        int extra = _extraSession.SelectedMembers.Count;
        return extra == 0
            ? "Both beams picked. Add more beams if the joint stands on them too."
            : $"Both beams picked, plus {extra} more.";
    }

    private string DescribeExternal()
    {
        int count = _externalSession.Selected.Count;
        // Counts of 0 and 1 get their own wording, and larger counts are shown as a number.
        return count switch
        {
            0 => "Optional: parts of this joint that GalnoNia did not make.",
            1 => "One extra part will be learnt with the joint.",
            _ => $"{count} extra parts will be learnt with the joint."
        };
    }

    /* ---------- list rows ---------- */

    private sealed class ConnectionRow
    {
        public ConnectionRow(ConnectionInfo connection)
        {
            Connection = connection;
        }

        public ConnectionInfo Connection { get; }

        public override string ToString()
        {
            // This text is both what the list shows and the key Reload keeps tick state by, with
            // the Id cut short by Shorten.
            return $"{Connection.Describe()} [{Shorten(Connection.Id)}]";
        }

        private static string Shorten(string id)
        {
            // Ids that are null, empty or at most eight characters pass unchanged, while
            // abcdef123456 becomes abcdef12.
            return string.IsNullOrEmpty(id) || id.Length <= 8 ? id : id.Substring(0, 8);
        }
    }

    private sealed class CutRow
    {
        public CutRow(BeamCutService.CutRecord cut)
        {
            Cut = cut;
        }

        public BeamCutService.CutRecord Cut { get; }

        public override string ToString()
        {
            // Puts the cut type before the name when there is one, otherwise shows the name alone;
            // Reload also keeps ticks by this text.
            return string.IsNullOrEmpty(Cut.CutType) ? Cut.Name : $"{Cut.CutType} - {Cut.Name}";
        }
    }
}
