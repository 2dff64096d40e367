/*
 * Removes steel connections found on a component that the user picks, without deleting the beams
 * around them. A selection session reports the picked component, and ReloadConnections asks
 * ConnectionService for that component's connections. Those connections fill a list whose rows
 * carry the ConnectionInfo in their Tag, and the first row is pre-selected. Selecting rows
 * highlights their parts when highlighting is on. The command button, Remove selected and Remove
 * all all go through RemoveConnections, which stops the session, deletes each connection, then
 * clears the pick, reloads the list and restarts picking. The highlight and delete-files options
 * are remembered after a successful removal.
 */
namespace GalnoNia.UI
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.Versioning;
    using System.Windows.Forms;
    using GalnoNia;
    using GalnoNia.Core;
    using GalnoNia.Models.Steel;
    using GalnoNia.Services;
    using GalnoNia.Services.Steel;

    /// <summary>
    /// Removes connections without deleting the beams around them.
    ///
    /// With Connected part on, picking a component lists the connections
    /// found on it and highlights their parts.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class DeleteConnectionForm : ConnectionDialogBase
    {
        /// <summary>
        /// Saved as "LastUsed.DeleteConnection.json" by DialogMemory.
        /// </summary>
        private const string MemoryKey = "DeleteConnection";

        private CheckBox _selectionToggle;
        private Label _selectionStatus;
        private ListView _list;
        private Button _removeSelected;
        private Button _removeAll;
        private CheckBox _highlight;
        private CheckBox _deleteFiles;

        private readonly ConnectionService _connectionService = new ConnectionService();
        private readonly ConnectedPartSelectionSession _session = new ConnectedPartSelectionSession();
        private readonly OccurrenceHighlighter _highlighter = new OccurrenceHighlighter();
        /// <summary>
        /// Mirrors the rows of _list. Remove all and the button states read this list, not the list
        /// view.
        /// </summary>
        private readonly List<ConnectionInfo> _connections = new List<ConnectionInfo>();

        public DeleteConnectionForm()
            : base("Delete connection", 510)
        {
            _session.SelectionChanged += (_, _) => OnPickChanged();
            _session.Stopped += (_, _) => ReleaseToggle();

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildConnectionsGroup());
            AddGroup(BuildOptionsGroup());

            // This runs after the options group exists, because it sets _highlight and
            // _deleteFiles; the button update needs the list group built.
            RestoreLastUsed();
            UpdateStatus();
            UpdateButtons();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartSession(reportModally: false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposing both ends the picking and removes any highlights left on the model.
            _session.Dispose();
            _highlighter.Dispose();
            base.OnFormClosed(e);
        }

        protected override bool RunCommand()
        {
            // The command removes the rows selected in the list, just like Remove selected.
            return RemoveConnections(SelectedConnections().ToList());
        }

        // --- memory -----------------------------------------------------------

        private void RememberLastUsed()
        {
            // Written only after every listed connection was deleted without an exception.
            DialogMemory.Save(MemoryKey, new Dictionary<string, bool>
            {
                ["highlight"]   = _highlight.Checked,
                ["deleteFiles"] = _deleteFiles.Checked
            });
        }

        private void RestoreLastUsed()
        {
            Dictionary<string, bool> saved = DialogMemory.Load<Dictionary<string, bool>>(MemoryKey);
            if (saved == null) return;

            if (saved.TryGetValue("highlight",   out bool highlight))   _highlight.Checked   = highlight;
            if (saved.TryGetValue("deleteFiles", out bool deleteFiles)) _deleteFiles.Checked = deleteFiles;
        }

        // --- layout -----------------------------------------------------------

        private Control BuildSelectionGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Select part or beam", DialogControls.GroupHeight(1) + 38);

            _selectionToggle = DialogControls.AddToggleRow(group, "Connected part", 0);
            _selectionToggle.CheckedChanged += (_, _) =>
            {
                // StartSession sets the toggle to true itself; the re-entrant call returns early
                // because the session is then active.
                if (_selectionToggle.Checked) StartSession();
                else { _session.Stop(); UpdateStatus(); }
            };

            _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2, 32);
            return group;
        }

        private Control BuildConnectionsGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Connections found", 190);

            _list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                Location = new Point(8, 20),
                Size = new Size(284, 116)
            };
            _list.Columns.Add("Connection", 118);
            _list.Columns.Add("Beam", 60);
            _list.Columns.Add("Parts", 60);
            // Any change of row selection refreshes the buttons and the highlighting.
            _list.SelectedIndexChanged += (_, _) => OnListSelectionChanged();
            group.Controls.Add(_list);

            _removeSelected = new Button { Text = "Remove selected", Location = new Point(8, 144), Size = new Size(134, 24) };
            _removeSelected.Click += (_, _) => RemoveConnections(SelectedConnections().ToList());

            _removeAll = new Button { Text = "Remove all", Location = new Point(150, 144), Size = new Size(92, 24) };
            // A copy is passed because RemoveConnections reloads, and so clears, _connections.
            _removeAll.Click += (_, _) => RemoveConnections(_connections.ToList());

            group.Controls.Add(_removeSelected);
            group.Controls.Add(_removeAll);

            return group;
        }

        private Control BuildOptionsGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Options", DialogControls.GroupHeight(2) + 40);

            _highlight = DialogControls.AddCheckRow(group, "Highlight related parts", 0, @checked: true);
            // Turning highlighting off clears it at once, and turning it on shows the parts of the
            // rows already selected.
            _highlight.CheckedChanged += (_, _) => OnListSelectionChanged();

            // The default is on; a remembered value replaces it in RestoreLastUsed.
            _deleteFiles = DialogControls.AddCheckRow(group, "Also delete the part files", 1, @checked: true);
            DialogControls.AddNote(group, "Connections must be removed here, not with Inventor's delete.",
                DialogControls.RowTop(2) + 2, 32);
            return group;
        }

        /// <summary>
        /// The result is lazy, so callers copy it with ToList before RemoveConnections clears the
        /// list view.
        /// </summary>
        private IEnumerable<ConnectionInfo> SelectedConnections()
        {
            foreach (ListViewItem item in _list.SelectedItems)
            {
                if (item.Tag is ConnectionInfo info) yield return info;
            }
        }

        // --- removal ----------------------------------------------------------

        private bool RemoveConnections(IReadOnlyList<ConnectionInfo> connections)
        {
            if (connections == null || connections.Count == 0)
            {
                // With nothing found, the user is asked to pick a component; with connections
                // listed but none selected, the user is asked to choose a row.
                ShowWarning(_connections.Count == 0
                    ? "Pick a connection part or a connected beam first."
                    : "Select the connection to remove in the list.");
                return false;
            }

            // Removing the connection deletes the very component the session
            // holds, so stop the session first. It is started again afterwards
            // if it was active.
            bool wasActive = _session.IsActive;
            _session.Stop();
            // Highlights are cleared before deletion because the highlighted parts are about to be
            // removed.
            _highlighter.Clear();

            try
            {
                // The first failure ends the loop; connections already deleted stay deleted, and
                // the finally block still reloads the list.
                foreach (ConnectionInfo connection in connections)
                {
                    _connectionService.DeleteConnection(connection, _deleteFiles.Checked);
                }
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return false;
            }
            finally
            {
                // With the pick cleared, ReloadConnections finds no component, so the list comes
                // back empty rather than listing deleted connections.
                _session.ClearSelection();
                ReloadConnections();

                // The session restarts only if it was running before, and a restart failure is
                // reported with a warning.
                if (wasActive) StartSession();
            }

            RememberLastUsed();
            return true;
        }

        // --- listing ----------------------------------------------------------

        private void OnPickChanged()
        {
            // A failed lookup keeps its error on the status note.
            if (ReloadConnections()) UpdateStatus();
        }

        /// <summary>
        /// Returns false only when FindConnections throws. In that case the error is already on the
        /// status note and the list is left empty.
        /// </summary>
        private bool ReloadConnections()
        {
            _connections.Clear();
            _list.Items.Clear();

            Inventor.ComponentOccurrence picked = _session.SelectedOccurrence;
            bool succeeded = true;

            if (picked != null)
            {
                try
                {
                    _connections.AddRange(_connectionService.FindConnections(picked));
                }
                catch (Exception ex)
                {
                    succeeded = false;
                    UpdateStatus(ex.Message);
                }
            }

            foreach (ConnectionInfo connection in _connections)
            {
                ListViewItem item = new ListViewItem(connection.Describe()) { Tag = connection };
                // Only the beam's file name is shown: "Beam1.ipt" appears as "Beam1".
                item.SubItems.Add(System.IO.Path.GetFileNameWithoutExtension(connection.BeamFile));
                item.SubItems.Add(connection.Parts.Count.ToString());
                _list.Items.Add(item);
            }

            // Selecting the first row raises SelectedIndexChanged, so its parts are highlighted
            // straight away.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
            UpdateButtons();
            return succeeded;
        }

        /// <summary>
        /// Selecting several rows highlights the parts of all of them together.
        /// </summary>
        private void OnListSelectionChanged()
        {
            UpdateButtons();

            if (!_highlight.Checked)
            {
                _highlighter.Clear();
                return;
            }

            var occurrences = new List<Inventor.ComponentOccurrence>();
            foreach (ConnectionInfo connection in SelectedConnections())
            {
                occurrences.AddRange(connection.Parts);
            }

            _highlighter.Show(occurrences);
        }

        private void UpdateButtons()
        {
            _removeSelected.Enabled = _list.SelectedItems.Count > 0;
            // Remove all depends on what was found, not on what is selected.
            _removeAll.Enabled      = _connections.Count > 0;
        }

        // --- session ----------------------------------------------------------

        private void StartSession(bool reportModally = true)
        {
            if (_session.IsActive) return;

            try
            {
                _session.Start();
                _selectionToggle.Checked = true;
                UpdateStatus();
            }
            catch (Exception ex)
            {
                // Clearing the toggle runs its handler, which stops the session and writes the
                // plain status. The error is written after that so it stays.
                _selectionToggle.Checked = false;

                if (reportModally) ShowWarning(ex.Message);
                UpdateStatus(ex.Message);
            }
        }

        private void ReleaseToggle()
        {
            // BeginInvoke needs a handle, so a stop after disposal or before the handle exists is
            // ignored.
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            // A session started again meanwhile (a run with "+") keeps its toggle on.
            BeginInvoke(new Action(() =>
            {
                if (_session.IsActive) return;
                _selectionToggle.Checked = false;
                UpdateStatus();
            }));
        }

        private void UpdateStatus(string message = null)
        {
            if (_selectionStatus == null) return;

            if (!string.IsNullOrEmpty(message))
            {
                _selectionStatus.ForeColor = Color.Firebrick;
                _selectionStatus.Text = message;
                return;
            }

            _selectionStatus.ForeColor = Color.DimGray;
            // With a pick, this shows the connection count (for example "2 connection(s) on the
            // picked component."). Without one, it shows a prompt while picking is on, and
            // "Selection is off." otherwise.
            _selectionStatus.Text = _session.HasSelection
                ? $"{_connections.Count} connection(s) on the picked component."
                : _session.IsActive
                    ? "Pick a connection part or a connected beam."
                    : "Selection is off.";
        }
    }
}
