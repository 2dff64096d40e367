/*
 * Shows a dialog that places angle cleats between two faces the user picks, one for each side of
 * the connection. Each side can be welded or bolted, with its own bolt pattern and fasteners. Two
 * selection sessions feed the picked faces into a live preview, which redraws whenever a setting
 * or a selection changes. On OK the current options are read into one options object and handed to
 * the connection service for placement, then saved as the last-used settings. Named presets and
 * built-in standards can be saved, loaded or deleted, and they are written back into the same
 * controls through Apply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI
{
    /// <summary>
    /// Angle cleats joining two picked faces, each side either bolted or welded.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class AngularConnectionForm : ConnectionDialogBase
    {
        /// <summary>
        /// Shared key for last-used settings, user presets and the standards lookup, so all three
        /// stay tied to this dialog's options type.
        /// </summary>
        private const string MemoryKey = "AngularConnection";

        private readonly ConnectionService _connections = new ConnectionService();
        private readonly PlanarFaceSelectionSession _firstSession = new PlanarFaceSelectionSession();
        private readonly PlanarFaceSelectionSession _secondSession = new PlanarFaceSelectionSession();
        /// <summary>
        /// Two separate previews keep the cleat plates and the bolt bodies apart, so each can be
        /// cleared or redrawn on its own.
        /// </summary>
        private readonly TransientPreview _preview =
            TransientPreview.ForPlates("GalnoNiaAnglePreview");
        private readonly TransientPreview _boltPreview =
            TransientPreview.ForBolts("GalnoNiaAngleBoltPreview");

        /// <summary>
        /// Preset controls are built first so their group sits at the top of the dialog.
        /// </summary>
        private readonly ConnectionGroups.SettingsPresetFields _presets;
        private SelectionBinding _firstBinding;
        private SelectionBinding _secondBinding;
        private CheckBox _secondToggle;

        private ComboBox _series;
        private ComboBox _size;
        private NumericUpDown _width;
        private Label _status;
        /// <summary>
        /// Message from the last failed preview, appended to the status text by Describe; null or
        /// empty when the preview succeeded.
        /// </summary>
        private string _trouble;

        private CheckBox _flipped;
        private CheckBox _single;
        private SideFields _first;
        private SideFields _second;
        private NumericUpDown _offsetX;
        private NumericUpDown _offsetY;
        private NumericUpDown _offsetZ;
        private ConnectionGroups.FinishFields _finish;

        /// <summary>
        /// Groups are added in the order they appear on screen. The side rows are created after the
        /// angle and options groups, so early change events from those groups run while _first,
        /// _second and _finish are still null. RefreshPreview returns before reading them when
        /// faces are missing. The last-used settings are restored only once every control exists,
        /// and the final RefreshPreview draws whatever that restore produced.
        /// </summary>
        public AngularConnectionForm()
            : base("Angle connection", 700)
        {
            _presets = ConnectionGroups.BuildSettingsPresetGroup(MemoryKey);
            _presets.Save.Click += (_, __) => SavePreset();
            _presets.Load.Click += (_, __) => LoadPreset();
            _presets.Delete.Click += (_, __) => DeletePreset();
            AddGroup(_presets.Group);

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildAngleGroup());
            AddGroup(BuildOptionsGroup());

            _first = new SideFields(this, "First side", _connections, welded: false);
            _second = new SideFields(this, "Second side", _connections, welded: true);
            _first.Changed += (_, __) => RefreshPreview();
            _second.Changed += (_, __) => RefreshPreview();
            _first.AddTo(AddGroup);
            _second.AddTo(AddGroup);

            AddGroup(BuildOffsetGroup());
            _finish = ConnectionGroups.BuildFinishGroup(null);
            AddGroup(_finish.Group);

            AttachPreview();
            RestoreLastUsed();
            RefreshPreview();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Picking begins on the first side as soon as the dialog is visible, so the user can
            // click a face straight away.
            _firstBinding.Start(false);
        }

        /// <summary>
        /// Releases both selection sessions and both previews when the dialog closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _firstSession.Dispose();
            _secondSession.Dispose();
            _preview.Dispose();
            _boltPreview.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Returns false and keeps the dialog open when a face is missing or placement throws; the
        /// exception's message is shown as a warning.
        /// </summary>
        protected override bool RunCommand()
        {
            if (!_firstSession.HasSelection || !_secondSession.HasSelection)
            {
                ShowWarning("Pick a face for each side of the connection.");
                return false;
            }

            try
            {
                // Both pickers are stopped and the previews cleared before placement, so stale
                // transient bodies are not left beside the placed parts.
                _firstBinding.Stop();
                _secondBinding.Stop();
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();

                AngularConnectionOptions options = ReadOptions();
                int placed = _connections.PlaceAngles(_firstSession.SelectedFace,
                    _secondSession.SelectedFace, options);

                // After placement the selections are dropped, the options become the new last-used
                // settings, and picking restarts on the first side for another connection.
                _firstBinding.ClearSelection();
                _secondBinding.ClearSelection();
                DialogMemory.Save(MemoryKey, options);
                // Example: placed = 1 shows "One part was placed."; placed = 4 shows "4 parts were
                // placed."
                ShowInfo(placed == 1 ? "One part was placed." : placed + " parts were placed.");

                _firstBinding.Start(false);
                return true;
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both bindings share one status label and use Describe for its text, so the label reports
        /// both faces whichever side is being picked.
        /// </summary>
        private Control BuildSelectionGroup()
        {
            var group = DialogControls.CreateGroup("Selection", DialogControls.GroupHeight(2) + 38);
            CheckBox firstToggle = DialogControls.AddToggleRow(group, "First side", 0);
            _secondToggle = DialogControls.AddToggleRow(group, "Second side", 1);
            _status = DialogControls.AddNote(group, string.Empty,
                DialogControls.RowTop(2) + 2, 32);

            _firstBinding = new SelectionBinding(this, _firstSession, firstToggle,
                _status, Describe);
            _secondBinding = new SelectionBinding(this, _secondSession, _secondToggle,
                _status, Describe);

            // The two toggles are mutually exclusive. Checking one unchecks the other, and the
            // handler fired by that uncheck does nothing because its toggle is now unchecked.
            firstToggle.CheckedChanged += (_, __) =>
            {
                if (firstToggle.Checked) _secondToggle.Checked = false;
            };
            _secondToggle.CheckedChanged += (_, __) =>
            {
                if (_secondToggle.Checked) firstToggle.Checked = false;
            };
            // HandOver is subscribed before RefreshPreview, so a pick on the first side triggers
            // the switch to the second side before the preview redraws.
            _firstBinding.Changed += (_, __) => HandOver();
            _firstBinding.Changed += (_, __) => RefreshPreview();
            _secondBinding.Changed += (_, __) => RefreshPreview();

            _firstBinding.UpdateStatus(null);
            return group;
        }

        /// <summary>
        /// Moves picking to the second side only when the first face is picked, the second is not,
        /// and the first session is still active.
        /// </summary>
        private void HandOver()
        {
            if (!_firstSession.HasSelection || _secondSession.HasSelection
                || !_firstSession.IsActive)
                return;

            // BeginInvoke defers the toggle until the current change notification has returned, so
            // the second side is not switched on from inside the first binding's event.
            BeginInvoke(new Action(() => _secondToggle.Checked = true));
        }

        /// <summary>
        /// The series index is set before its handler is attached, so FillSizes is not run early;
        /// the closing FillSizes call fills the list and tries to select "L 80x8".
        /// </summary>
        private Control BuildAngleGroup()
        {
            GroupBox group = DialogControls.CreateGroup(
                "Choose angle", DialogControls.GroupHeight(3));
            _series = DialogControls.AddComboRow(group, "Series", 0);
            _series.Items.AddRange(new object[] { "L equal", "L unequal" });
            _series.SelectedIndex = 0;
            _size = DialogControls.AddComboRow(group, "Size", 1);
            _width = DialogControls.AddNumericRow(group, "Width [mm]", 2,
                10, 5000, 1, 2);
            _width.Value = 100;

            _series.SelectedIndexChanged += (_, __) => { FillSizes(null); };
            _size.SelectedIndexChanged += (_, __) => RefreshPreview();
            _width.ValueChanged += (_, __) => RefreshPreview();

            FillSizes("L 80x8");
            return group;
        }

        /// <summary>
        /// Keeps the earlier size when the new family lists it, otherwise selects the first entry.
        /// Example: with "L 80x8" selected and the series switched, that entry stays selected if
        /// the new family contains it, else index 0 is chosen.
        /// </summary>
        private void FillSizes(string preferred)
        {
            // The current item is read before Clear, because clearing the list also clears
            // SelectedItem.
            string current = preferred ?? _size.SelectedItem as string;
            _size.Items.Clear();
            try
            {
                foreach (SteelProfileSize size in _connections.ProfileLibrary
                             .GetFamily(SelectedFamilyId()).Sizes)
                    _size.Items.Add(size.Designation);
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
            }

            // When the family lookup fails or has no sizes, the list stays empty with nothing
            // selected, and ReadOptions then reports an empty designation.
            if (_size.Items.Count == 0)
                return;

            int index = current == null ? -1 : _size.Items.IndexOf(current);
            _size.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Index 1 gives the unequal family; any other index, including -1, falls back to the equal
        /// family.
        /// </summary>
        private string SelectedFamilyId()
        {
            return _series.SelectedIndex == 1 ? "L-UNEQ" : "L-EQ";
        }

        private Control BuildOptionsGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Options",
                DialogControls.GroupHeight(2) + 34);
            _flipped = DialogControls.AddCheckRow(group, "Sides flipped", 0, false);
            _single = DialogControls.AddCheckRow(group, "Single angle", 1, false);
            _flipped.CheckedChanged += (_, __) => RefreshPreview();
            _single.CheckedChanged += (_, __) => RefreshPreview();
            DialogControls.AddNote(group,
                "A pair straddles the first member. Flipping moves the angle's " +
                    "long leg onto that member.",
                DialogControls.RowTop(2) + 2, 32);
            return group;
        }

        private Control BuildOffsetGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Offset",
                DialogControls.GroupHeight(3) + 34);
            _offsetX = DialogControls.AddNumericRow(group, "X [mm]", 0,
                -5000, 5000, 1, 2);
            _offsetY = DialogControls.AddNumericRow(group, "Y [mm]", 1,
                -5000, 5000, 1, 2);
            _offsetZ = DialogControls.AddNumericRow(group, "Z [mm]", 2,
                -5000, 5000, 1, 2);
            foreach (NumericUpDown control in new[] { _offsetX, _offsetY, _offsetZ })
                control.ValueChanged += (_, __) => RefreshPreview();
            DialogControls.AddNote(group,
                "X runs along the second leg, Y along the first, Z along the " +
                    "corner.",
                DialogControls.RowTop(3) + 2, 32);
            return group;
        }

        // ---------------------------------------------------------------
        // Settings
        // ---------------------------------------------------------------

        private string Describe()
        {
            string firstText = _firstSession.HasSelection ? "first face picked" : "no first face";
            string secondText = _secondSession.HasSelection ? "second face picked" : "no second face";
            string faces = firstText + ", " + secondText;
            return string.IsNullOrEmpty(_trouble) ? faces : faces + ". " + _trouble;
        }

        /// <summary>
        /// Gathers every control into one options object, used for the preview, for placement, for
        /// last-used memory and for presets.
        /// </summary>
        private AngularConnectionOptions ReadOptions()
        {
            return new AngularConnectionOptions
            {
                SidesFlipped = _flipped.Checked,
                SingleAngle = _single.Checked,
                FamilyId = SelectedFamilyId(),
                Designation = _size.SelectedItem as string ?? string.Empty,
                WidthMm = (double)_width.Value,
                OffsetXMm = (double)_offsetX.Value,
                OffsetYMm = (double)_offsetY.Value,
                OffsetZMm = (double)_offsetZ.Value,
                MaterialName = _finish.SelectedMaterial,
                First = _first.Read(),
                Second = _second.Read()
            };
        }

        /// <summary>
        /// Nothing is applied when no last-used settings have been stored, because Apply returns on
        /// null.
        /// </summary>
        private void RestoreLastUsed()
        {
            Apply(DialogMemory.Load<AngularConnectionOptions>(MemoryKey));
        }

        private void Apply(AngularConnectionOptions last)
        {
            if (last == null) return;

            // Setting the series runs FillSizes(null) through its handler. The explicit FillSizes
            // call after it then selects the stored designation, falling back to the first size if
            // it is absent. Any family id other than "L-UNEQ", compared without case, selects the
            // equal series.
            _series.SelectedIndex = string.Equals(last.FamilyId, "L-UNEQ",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            FillSizes(last.Designation);
            // Stored numbers are clamped to each field's range, because a NumericUpDown rejects
            // out-of-range values. Example: a stored width of 6000 becomes 5000, and 3 becomes 10.
            _width.Value = Clamp(_width, last.WidthMm);

            _flipped.Checked = last.SidesFlipped;
            _single.Checked = last.SingleAngle;
            _offsetX.Value = Clamp(_offsetX, last.OffsetXMm);
            _offsetY.Value = Clamp(_offsetY, last.OffsetYMm);
            _offsetZ.Value = Clamp(_offsetZ, last.OffsetZMm);
            _first.Write(last.First);
            _second.Write(last.Second);
            _finish.Select(last.MaterialName);
        }

        // ---------------------------------------------------------------
        // Preview
        // ---------------------------------------------------------------

        private void AttachPreview()
        {
            // Previews are attached only when the active document is an assembly. Any exception is
            // swallowed, so the dialog still opens, just without attached previews.
            try
            {
                if (AddInContext.App.ActiveDocument is Inventor.AssemblyDocument document)
                {
                    _preview.Attach(document);
                    _boltPreview.Attach(document);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on every setting or selection change. With both faces picked, it computes the
        /// placements and shows the plates and bolts; on any error it clears both previews and puts
        /// the message in the status line.
        /// </summary>
        private void RefreshPreview()
        {
            // The missing-selection check returns before ReadOptions, which matters during
            // construction, when the side fields do not exist yet.
            if (_firstSession == null || _secondSession == null
                || !_firstSession.HasSelection || !_secondSession.HasSelection)
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                return;
            }

            try
            {
                AngularConnectionOptions options = ReadOptions();
                var faceA = _firstSession.SelectedFace;
                var faceB = _secondSession.SelectedFace;
                // TryRead's result is not checked, so the geometry receives whatever member it
                // yields, including for a face that has no member behind it.
                PlacedBeam.TryRead(MemberBehind(faceA), _connections.ProfileLibrary,
                    out PlacedBeam memberA);
                PlacedBeam.TryRead(MemberBehind(faceB), _connections.ProfileLibrary,
                    out PlacedBeam memberB);

                var placements = AngularConnectionGeometry.Compute(faceA, faceB,
                    options, memberA, memberB,
                    _connections.ProfileLibrary.GetFamily(options.FamilyId),
                    _connections.ProfileLibrary.GetSize(options.FamilyId,
                        options.Designation));
                _preview.Show(AngularConnectionGeometry.PreviewBodies(placements));
                _boltPreview.Show(BoltBodies(placements, options));
                Trouble(null);
            }
            catch (Exception ex)
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                Trouble(ex.Message);
            }
        }

        /// <summary>
        /// Stores the message and recolours the status: dim grey when there is no message,
        /// firebrick when there is one.
        /// </summary>
        private void Trouble(string message)
        {
            _trouble = message;
            // The status label may not exist yet, or may already be disposed when a late change
            // event arrives.
            if (_status == null || _status.IsDisposed)
                return;
            _status.ForeColor = string.IsNullOrEmpty(message)
                ? Color.DimGray : Color.Firebrick;
            _status.Text = Describe();
        }

        /// <summary>
        /// An iterator, so bolt bodies are built only as the preview enumerates them. A side
        /// contributes bodies only when its placement side is present and that side's options ask
        /// for bolts.
        /// </summary>
        private IEnumerable<Inventor.SurfaceBody> BoltBodies(
            IEnumerable<AnglePlacement> placements, AngularConnectionOptions options)
        {
            foreach (var placement in placements)
            {
                if (placement.FirstSide != null && options.First.PlaceBolts)
                    foreach (var body in BoltPreviewBodyBuilder.Create(
                                 placement.FirstSide, options.First.FlipBolts))
                        yield return body;
                if (placement.SecondSide != null && options.Second.PlaceBolts)
                    foreach (var body in BoltPreviewBodyBuilder.Create(
                                 placement.SecondSide, options.Second.FlipBolts))
                        yield return body;
            }
        }

        /// <summary>
        /// Finds the structural member behind a picked face. Only a face proxy carries its
        /// containing occurrence, so any other face gives null. The occurrence itself is returned
        /// when it is a member; otherwise the weldment lookup is tried, and any exception gives
        /// null.
        /// </summary>
        private static Inventor.ComponentOccurrence MemberBehind(
            Inventor.Face face)
        {
            try
            {
                var occurrence = (face as Inventor.FaceProxy)
                    ?.ContainingOccurrence;
                if (occurrence == null)
                    return null;
                return FrameStructureService.IsMember(occurrence)
                    ? occurrence
                    : WeldmentService.TryGetMember(occurrence);
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Presets
        // ---------------------------------------------------------------

        private void SavePreset()
        {
            // The standard-name check comes first, so a standard's name is refused even before the
            // empty-name check.
            string name = _presets.TypedName;
            if (ConnectionStandards.IsStandard(MemoryKey, name))
            {
                _presets.Say(name + " is a standard and cannot be written over. " +
                    "Save it under another name.", true);
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                _presets.Say("Type a name for the preset first.", true);
                return;
            }
            if (!DialogPresets.Save(MemoryKey, name, ReadOptions()))
            {
                _presets.Say("That preset could not be saved.", true);
                return;
            }

            // The name list is reloaded so the new preset appears in it, and the typed name stays
            // shown.
            _presets.Reload();
            _presets.Names.Text = name;
            _presets.Say("Saved as " + name + ".", false);
        }

        private void LoadPreset()
        {
            // A name picked in the list wins over typed text; typed text is used only when nothing
            // is selected.
            string name = (_presets.Names.SelectedItem as string) ?? _presets.TypedName;

            // The shipped standards win over a preset of the same name.
            AngularConnectionOptions standard =
                ConnectionStandards.LoadAngle(name);
            AngularConnectionOptions preset = standard
                ?? DialogPresets.Load<AngularConnectionOptions>(MemoryKey, name);

            // Null means the name matched neither a standard nor a saved preset.
            if (preset == null)
            {
                _presets.Say("There is no preset called " + name + ".", true);
                return;
            }

            // Apply fires change events as it writes, but RefreshPreview runs once more afterwards
            // so the preview matches the full loaded state.
            Apply(preset);
            RefreshPreview();
            _presets.Say(standard != null
                ? "Loaded the standard " + name + ". Single angle is how the table " +
                  "has it; untick it for a pair."
                : "Loaded " + name + ".", false);
        }

        private void DeletePreset()
        {
            // Name lookup follows the same rule as LoadPreset, and standards are protected from
            // deletion.
            string name = (_presets.Names.SelectedItem as string) ?? _presets.TypedName;
            if (ConnectionStandards.IsStandard(MemoryKey, name))
            {
                _presets.Say(name + " is a standard and cannot be deleted.", true);
                return;
            }
            if (!DialogPresets.Delete(MemoryKey, name))
            {
                _presets.Say("There is no preset called " + name + ".", true);
                return;
            }

            _presets.Reload();
            _presets.Names.Text = string.Empty;
            _presets.Say("Deleted " + name + ".", false);
        }

        /// <summary>
        /// Clamps a double into the field's decimal range. Example: -6000 in an offset field
        /// becomes -5000.
        /// </summary>
        private static decimal Clamp(NumericUpDown field, double value)
        {
            return Math.Min(field.Maximum, Math.Max(field.Minimum, (decimal)value));
        }

        // ---------------------------------------------------------------
        // Side rows
        // ---------------------------------------------------------------

        private sealed class SideFields
        {
            private readonly ConnectionDialogBase _owner;
            private readonly ConnectionService _connections;
            private readonly GroupBox _group;
            private readonly ConnectionGroups.BoltFields _bolts;

            private readonly CheckBox _welded;
            private readonly NumericUpDown _diameter;
            private readonly NumericUpDown _rowCount;
            private readonly NumericUpDown _rowDistance;
            private readonly NumericUpDown _gauge;
            private readonly NumericUpDown _columnCount;
            private readonly NumericUpDown _columnDistance;
            private readonly NumericUpDown _toEdge;
            /// <summary>
            /// Fasteners chosen in the part-selection dialog; Read and Write clone it, so stored
            /// options and this field never share one instance.
            /// </summary>
            private BoltSelection _selection = new BoltSelection();

            /// <summary>
            /// The welded flag sets the initial state: the dialog builds the first side bolted and
            /// the second side welded. Defaults are an 18 mm hole, one row at 40 mm, two columns at
            /// 70 mm, 35 mm to the edge, and gauge 0, which centres the rows.
            /// </summary>
            public SideFields(ConnectionDialogBase owner, string caption,
                ConnectionService connections, bool welded)
            {
                _owner = owner;
                _connections = connections;

                _group = DialogControls.CreateGroup(caption,
                    DialogControls.GroupHeight(8) + 54);

                _welded = DialogControls.AddCheckRow(_group,
                    "Welded to this side", 0, welded);
                _diameter = DialogControls.AddNumericRow(_group,
                    "Hole diameter [mm]", 1, 0m, 200m, 1, 2);
                _diameter.Value = 18;
                _rowCount = DialogControls.AddNumericRow(_group, "Row count", 2,
                    1m, 50m, 1, 0);
                _rowCount.Value = 1;
                _rowDistance = DialogControls.AddNumericRow(_group,
                    "Row distance [mm]", 3, 0m, 2000m, 1, 2);
                _rowDistance.Value = 40;
                _gauge = DialogControls.AddNumericRow(_group, "Gauge [mm]", 4,
                    0m, 2000m, 1, 2);
                _gauge.Value = 0;
                _columnCount = DialogControls.AddNumericRow(_group,
                    "Column count", 5, 1m, 50m, 1, 0);
                _columnCount.Value = 2;
                _columnDistance = DialogControls.AddNumericRow(_group,
                    "Column distance [mm]", 6, 0m, 2000m, 1, 2);
                _columnDistance.Value = 70;
                _toEdge = DialogControls.AddNumericRow(_group, "To edge [mm]", 7,
                    0m, 2000m, 1, 2);
                _toEdge.Value = 35;
                DialogControls.AddNote(_group,
                    "Rows sit across the leg, columns along the cleat. Gauge " +
                        "measures the first row from the heel; zero centres them.",
                    DialogControls.RowTop(8) + 2, 48);

                // The holes-only diameter also starts at 18 mm, so switching to holes only keeps
                // the same hole size.
                _bolts = ConnectionGroups.BuildBoltsGroup(OnAssemble, true);
                _bolts.HolesOnlyDiameter.Value = 18;
                _bolts.Changed += (_, __) => Changed?.Invoke(this, EventArgs.Empty);

                _welded.CheckedChanged += (_, __) => SyncWelded();
                foreach (NumericUpDown control in new[] { _diameter, _rowCount,
                    _rowDistance, _gauge, _columnCount, _columnDistance, _toEdge })
                    control.ValueChanged += (_, __) => Changed?.Invoke(this, EventArgs.Empty);

                // The initial sync enables or disables the hole rows to match the starting welded
                // state. Its Changed call reaches no handler yet, because the dialog subscribes
                // only after construction.
                SyncWelded();
            }

            public event EventHandler Changed;

            /// <summary>
            /// Takes the dialog's AddGroup so both groups appear in order without the dialog seeing
            /// them.
            /// </summary>
            public void AddTo(Action<Control> add)
            {
                add(_group);
                add(_bolts.Group);
            }

            /// <summary>
            /// With holes only ticked, the hole diameter comes from the holes-only field; otherwise
            /// it comes from this side's own diameter row.
            /// </summary>
            public AngularSideOptions Read()
            {
                return new AngularSideOptions
                {
                    Welded = _welded.Checked,
                    RowCount = (int)_rowCount.Value,
                    RowDistanceMm = (double)_rowDistance.Value,
                    GaugeFromHeelMm = (double)_gauge.Value,
                    ColumnCount = (int)_columnCount.Value,
                    ColumnDistanceMm = (double)_columnDistance.Value,
                    ToEdgeMm = (double)_toEdge.Value,
                    HoleDiameterMm = _bolts.HolesOnly.Checked
                        ? (double)_bolts.HolesOnlyDiameter.Value
                        : (double)_diameter.Value,
                    PlaceBolts = _bolts.PlaceBolts.Checked,
                    FlipBolts = _bolts.FlipDirection.Checked,
                    BoltSelection = _selection.Clone()
                };
            }

            public void Write(AngularSideOptions side)
            {
                // A null side, such as settings saved without this side, leaves the fields
                // unchanged.
                if (side == null) return;
                _welded.Checked = side.Welded;
                _rowCount.Value = Clamp(_rowCount, side.RowCount);
                _rowDistance.Value = Clamp(_rowDistance, side.RowDistanceMm);
                _gauge.Value = Clamp(_gauge, side.GaugeFromHeelMm);
                _columnCount.Value = Clamp(_columnCount, side.ColumnCount);
                _columnDistance.Value = Clamp(_columnDistance, side.ColumnDistanceMm);
                _toEdge.Value = Clamp(_toEdge, side.ToEdgeMm);
                // The stored diameter goes into the field Read takes it from: the holes-only
                // diameter for a holes-only side, else the side's own field.
                NumericUpDown diameter = side.PlaceBolts ? _diameter : _bolts.HolesOnlyDiameter;
                diameter.Value = Clamp(diameter, side.HoleDiameterMm);
                // Holes only is set to the opposite of PlaceBolts, so Read later picks the same
                // diameter field this method just filled.
                _bolts.PlaceBolts.Checked = side.PlaceBolts;
                _bolts.HolesOnly.Checked = !side.PlaceBolts;
                _bolts.FlipDirection.Checked = side.FlipBolts;
                _selection = side.BoltSelection?.Clone() ?? new BoltSelection();
                DescribeFasteners();
                // The welded sync runs last so the enabled state matches the restored flag and one
                // final Changed follows the writes.
                SyncWelded();
            }

            /// <summary>
            /// Changed is raised before the enabled state updates. A welded side disables every
            /// hole-pattern row and the whole bolts group, and Read still returns their values.
            /// </summary>
            private void SyncWelded()
            {
                Changed?.Invoke(this, EventArgs.Empty);
                bool holes = !_welded.Checked;
                foreach (Control row in new Control[] { _diameter, _rowCount,
                    _rowDistance, _gauge, _columnCount, _columnDistance, _toEdge })
                    DialogControls.SetRowEnabled(row, holes);
                _bolts.Group.Enabled = holes;
            }

            /// <summary>
            /// Passes twice the hole diameter and the hole diameter to the part-selection dialog;
            /// an 18 mm hole gives 36 and 18. The selection is replaced only when that dialog
            /// returns OK, and errors are shown as a warning owned by the dialog.
            /// </summary>
            private void OnAssemble(object sender, EventArgs e)
            {
                try
                {
                    AngularSideOptions options = Read();
                    using (var dialog = new PartSelectionForm(
                               _connections.Bolts, _selection,
                               options.HoleDiameterMm * 2d, options.HoleDiameterMm))
                    {
                        if (dialog.ShowDialog(_owner) != DialogResult.OK)
                            return;
                        _selection = dialog.Selection;
                        DescribeFasteners();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, ex.Message, _owner.Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            /// <summary>
            /// An incomplete selection shows a single note. A complete one lists screw, washer and
            /// nut on three lines, each as family and designation.
            /// </summary>
            private void DescribeFasteners()
            {
                _bolts.Fasteners.Items.Clear();
                if (!_selection.IsComplete)
                {
                    _bolts.Fasteners.Items.Add("(resolved automatically from the hole size)");
                    return;
                }
                _bolts.Fasteners.Items.Add(_selection.ScrewFamily + " - "
                    + _selection.ScrewDesignation);
                _bolts.Fasteners.Items.Add(_selection.WasherFamily + " - "
                    + _selection.WasherDesignation);
                _bolts.Fasteners.Items.Add(_selection.NutFamily + " - "
                    + _selection.NutDesignation);
            }

            /// <summary>
            /// Same clamp as the dialog's own: it keeps restored side values inside each field's
            /// minimum and maximum.
            /// </summary>
            private static decimal Clamp(NumericUpDown field, double value)
            {
                return Math.Min(field.Maximum, Math.Max(field.Minimum, (decimal)value));
            }
        }
    }
}
