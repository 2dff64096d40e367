/*
 * Builds the dialog that places ribs into a beam in the active Inventor assembly. Two selection
 * sessions (beam and reference edge) feed a transient preview that is rebuilt on every field
 * change. Each field is read into RibOptions by ReadOptions and written back by Apply. Those
 * options flow three ways: into RibGeometry.Compute for the preview, into
 * ConnectionService.PlaceRibs when the command runs, and into DialogMemory and DialogPresets under
 * one key. The constructor builds every group before restoring stored values. The beam session
 * starts when the form is shown, and sessions, preview and tooltips are disposed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;
using TransientPreview = GalnoNia.Services.Steel.TransientPreview;
using RibGeometry = GalnoNia.Services.Steel.RibGeometry;
using PlateCornerGlyph = GalnoNia.UI.DialogControls.PlateCornerGlyph;
using RibTypeGlyph = GalnoNia.UI.DialogControls.RibTypeGlyph;
using RibOffsetGlyph = GalnoNia.UI.DialogControls.RibOffsetGlyph;
using ConnectionService = GalnoNia.Services.Steel.ConnectionService;

namespace GalnoNia.UI
{
    /// <summary>The dialog that lets ribs be placed into the selected beam.</summary>
    [SupportedOSPlatform("windows")]
    public sealed class RibForm : ConnectionDialogBase
    {
        /// <summary>
        /// Key shared by the preset group, the last-used memory in DialogMemory and the named
        /// presets in DialogPresets.
        /// </summary>
        private const string MemoryKey = "Rib";

        private readonly ConnectionService _connectionService = new ConnectionService();
        private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();
        private readonly EdgeSelectionSession _edgeSession = new EdgeSelectionSession();
        /// <summary>
        /// Preview of plate bodies. It is attached to the active assembly in AttachPreview,
        /// refilled by RefreshPreview and disposed in OnFormClosed.
        /// </summary>
        private readonly TransientPreview _preview = TransientPreview.ForPlates("GalnoNiaRibPreview");
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// Preset controls: save, load and delete buttons, a name list, the typed name and a
        /// message line.
        /// </summary>
        private ConnectionGroups.SettingsPresetFields _presets;
        private CheckBox _beamToggle;
        private CheckBox _edgeToggle;
        private Label _selectionStatus;
        private CheckBox _colinear;
        private CheckBox _switchTilt;
        private NumericUpDown _tilt;

        private CheckBox _singleRib;
        private CheckBox _useOtherSide;
        private RadioButton[] _ribOffset;
        private NumericUpDown _offset;

        private RadioButton[] _ribType;
        private RadioButton[] _corner;
        private CheckBox _halfAtTop;
        private CheckBox _manualHeight;
        private NumericUpDown _height;
        private NumericUpDown _slantDrop;

        private NumericUpDown _thickness;
        private CheckBox _manualWidth;
        private NumericUpDown _width;
        private CheckBox _manualRadius;
        private NumericUpDown _radius;
        private NumericUpDown _gapTop;
        private NumericUpDown _gapBottom;
        private NumericUpDown _bevel;
        private ConnectionGroups.FinishFields _finish;

        /// <summary>
        /// Chosen turns the checked button's index into the enum value with that number. The order
        /// of entries here must therefore follow the numbering of RibType, and likewise for Corners
        /// with RibCorner and Offsets with RibOffset.
        /// </summary>
        private static readonly (string, Image)[] RibTypes =
        {
            ("Full rib", DialogControls.RibTypeIcon(RibTypeGlyph.Full)),
            ("Half rib", DialogControls.RibTypeIcon(RibTypeGlyph.Half)),
            ("Half slanted rib", DialogControls.RibTypeIcon(RibTypeGlyph.HalfSlanted)),
        };

        private static readonly (string, Image)[] Corners =
        {
            ("Chamfer", DialogControls.PlateCornerIcon(PlateCornerGlyph.Chamfer)),
            ("Radius", DialogControls.PlateCornerIcon(PlateCornerGlyph.Radius)),
            ("Relief hole", DialogControls.PlateCornerIcon(PlateCornerGlyph.ReliefHole)),
        };

        private static readonly (string, Image)[] Offsets =
        {
            ("Centred on the position", DialogControls.RibOffsetIcon(RibOffsetGlyph.Centred)),
            ("Flush, material before", DialogControls.RibOffsetIcon(RibOffsetGlyph.FlushBefore)),
            ("Flush, material after", DialogControls.RibOffsetIcon(RibOffsetGlyph.FlushAfter)),
        };

        /// <summary>Creates the form.</summary>
        public RibForm()
            : base("Rib", 640)
        {
            // These lambdas read _beamToggle and _edgeToggle only when the events fire, so wiring
            // them before the toggles exist is harmless. Any change of either selection refreshes
            // the status line and the preview.
            _beamSession.SelectionChanged += (_, _) => OnSelectionChanged();
            _beamSession.Stopped += (_, _) => ReleaseToggle(_beamToggle, _beamSession);
            _edgeSession.SelectionChanged += (_, _) => OnSelectionChanged();
            _edgeSession.Stopped += (_, _) => ReleaseToggle(_edgeToggle, _edgeSession);

            // Groups are added in the order they appear in the dialog, with presets first and the
            // finish group last.
            _presets = ConnectionGroups.BuildSettingsPresetGroup(MemoryKey);
            _presets.Save.Click += (_, _) => SavePreset();
            _presets.Load.Click += (_, _) => LoadPreset();
            _presets.Delete.Click += (_, _) => DeletePreset();
            AddGroup(_presets.Group);

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildPositionGroup());
            AddGroup(BuildDefinitionGroup());
            AddGroup(BuildDimensionsGroup());

            _finish = ConnectionGroups.BuildFinishGroup(LoadMaterials());
            AddGroup(_finish.Group);

            // AttachPreview runs before RestoreLastUsed. Apply sets many fields whose handlers
            // call RefreshPreview, and with no beam selected yet each call only clears the
            // preview.
            AttachPreview();
            RestoreLastUsed();
            // Apply already ends with SyncFields. This call covers the case where no options were
            // stored and Apply returned early.
            SyncFields();
            UpdateSelectionStatus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first start does not pop up a warning. A failure only turns the toggle off and
            // shows the message in the status line.
            StartSession(_beamSession, _beamToggle, reportModally: false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The sessions stop listening and the preview bodies are removed before the base class
            // finishes closing.
            _beamSession.Dispose();
            _edgeSession.Dispose();
            _preview.Dispose();
            _tips.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Places ribs into the first selected beam and reports success to the base dialog. It
        /// returns false when no beam is picked, when nothing was placed, or when any exception
        /// occurs. In each of those cases a warning is shown.
        /// </summary>
        protected override bool RunCommand()
        {
            var beam = _beamSession.SelectedMembers.FirstOrDefault();
            if (beam == null)
            {
                ShowWarning("Pick the beam the ribs go into.");
                return false;
            }

            try
            {
                // Selection is stopped and the preview cleared before the model is changed, so the
                // preview bodies are not left beside the placed ribs.
                _beamSession.Stop();
                _edgeSession.Stop();
                _preview.ClearAndRefresh();

                RibOptions options = ReadOptions();
                // The edge may be null. The position note says the ribs are then measured from the
                // middle of the beam.
                int placed = _connectionService.PlaceRibs(beam, _edgeSession.SelectedEdge, options);

                // After a run, both selections are cleared and the beam session is restarted, even
                // when no rib was placed, so another beam can be picked at once.
                _beamSession.ClearSelection();
                _edgeSession.ClearSelection();
                UpdateSelectionStatus();
                StartSession(_beamSession, _beamToggle);

                if (placed == 0)
                {
                    ShowWarning("No rib could be placed.");
                    return false;
                }

                // The options are remembered as last used only after at least one rib was placed.
                DialogMemory.Save(MemoryKey, options);
                return true;
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return false;
            }
        }

        private Control BuildSelectionGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Selection", DialogControls.GroupHeight(2) + 38);
            _beamToggle = DialogControls.AddToggleRow(group, "Beam", 0);
            // Checking one toggle unchecks the other in ToggleSession, so at most one of the two
            // sessions picks at a time.
            _beamToggle.CheckedChanged += (_, _) => ToggleSession(_beamSession, _beamToggle, _edgeToggle);
            _edgeToggle = DialogControls.AddToggleRow(group, "Reference edge", 1);
            _edgeToggle.CheckedChanged += (_, _) => ToggleSession(_edgeSession, _edgeToggle, _beamToggle);
            _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2, 32);
            return group;
        }

        private Control BuildPositionGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Position", DialogControls.GroupHeight(7) + 54);
            _colinear = DialogControls.AddCheckRow(group, "Colinear alignment", 0, false);
            _switchTilt = DialogControls.AddCheckRow(group, "Switch tilt direction", 1, false);
            // The tilt accepts -79 to 79 degrees in steps of 5, shown with two decimals.
            _tilt = DialogControls.AddNumericRow(group, "Tilt angle [deg]", 2,
                -79, 79, 5, 2);
            _singleRib = DialogControls.AddCheckRow(group, "Single rib", 3, false);
            _useOtherSide = DialogControls.AddCheckRow(group, "Use other side", 4, false);
            _ribOffset = DialogControls.AddGlyphChoiceRow(group, "Rib offset", 5, _tips, Offsets);
            _offset = DialogControls.AddNumericRow(group, "Additional offset [mm]", 6, -20000, 20000, 1, 2);

            // Colinear alignment and single rib also call SyncFields. One changes the tilt tooltip
            // and the other enables "Use other side".
            _colinear.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };
            _switchTilt.CheckedChanged += (_, _) => RefreshPreview();
            _tilt.ValueChanged += (_, _) => RefreshPreview();
            _singleRib.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };
            _useOtherSide.CheckedChanged += (_, _) => RefreshPreview();
            _offset.ValueChanged += (_, _) => RefreshPreview();
            foreach (RadioButton button in _ribOffset)
            {
                button.CheckedChanged += (_, _) => RefreshPreview();
            }

            DialogControls.AddNote(group,
                "Measured from the reference edge, or from the middle of the beam when none is picked. " +
                "Colinear alignment turns the rib to face along that edge.",
                DialogControls.RowTop(7) + 2, 46);
            return group;
        }

        private Control BuildDefinitionGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Rib definition", DialogControls.GroupHeight(6) + 52);
            _ribType = DialogControls.AddGlyphChoiceRow(group, "Rib type", 0, _tips, RibTypes);
            _corner = DialogControls.AddGlyphChoiceRow(group, "Corner type", 1, _tips, Corners);
            _halfAtTop = DialogControls.AddCheckRow(group, "Springs from the top flange", 2, true);
            _manualHeight = DialogControls.AddCheckRow(group, "Manual height", 3, false);
            _height = DialogControls.AddNumericRow(group, "Height [mm]", 4, 1, 5000, 1, 2);
            // Default height, used until a stored value above zero replaces it in Apply.
            _height.Value = 100M;
            _slantDrop = DialogControls.AddNumericRow(group, "Slant drop [mm]", 5, 0, 5000, 1, 2);

            foreach (RadioButton button in _ribType)
            {
                // Changing the rib type re-enables the height, slant drop and half-at-top rows
                // through SyncFields before the preview is redrawn.
                button.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };
            }
            foreach (RadioButton button in _corner)
            {
                button.CheckedChanged += (_, _) => RefreshPreview();
            }
            _halfAtTop.CheckedChanged += (_, _) => RefreshPreview();
            _manualHeight.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };
            _height.ValueChanged += (_, _) => RefreshPreview();
            _slantDrop.ValueChanged += (_, _) => RefreshPreview();

            DialogControls.AddNote(group,
                "A half rib reaches half the pocket unless told otherwise. " +
                "A slant drop of zero falls away by half the rib.",
                DialogControls.RowTop(6) + 2, 48);
            return group;
        }

        private Control BuildDimensionsGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Rib dimensions", DialogControls.GroupHeight(8) + 72);
            _thickness = DialogControls.AddNumericRow(group, "Thickness [mm]", 0, 1, 500, 1, 2);
            // These defaults (thickness 10, width 100, radius 21, both gaps 2) hold until Apply
            // loads stored values. Width and radius apply only when their manual boxes are
            // checked.
            _thickness.Value = 10M;
            _thickness.ValueChanged += (_, _) => RefreshPreview();

            _manualWidth = DialogControls.AddCheckRow(group, "Manual width", 1, false);
            _width = DialogControls.AddNumericRow(group, "Width [mm]", 2, 1, 2000, 1, 2);
            _width.Value = 100M;
            _width.ValueChanged += (_, _) => RefreshPreview();
            _manualWidth.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };

            _manualRadius = DialogControls.AddCheckRow(group, "Manual radius", 3, false);
            _radius = DialogControls.AddNumericRow(group, "Radius [mm]", 4, 0, 500, 1, 2);
            _radius.Value = 21M;
            _radius.ValueChanged += (_, _) => RefreshPreview();
            _manualRadius.CheckedChanged += (_, _) => { SyncFields(); RefreshPreview(); };

            _gapTop = DialogControls.AddNumericRow(group, "Gap top flange [mm]", 5, 0, 500, 1, 2);
            _gapTop.Value = 2M;
            _gapTop.ValueChanged += (_, _) => RefreshPreview();

            _gapBottom = DialogControls.AddNumericRow(group, "Gap bottom flange [mm]", 6, 0, 500, 1, 2);
            _gapBottom.Value = 2M;
            _gapBottom.ValueChanged += (_, _) => RefreshPreview();

            _bevel = DialogControls.AddNumericRow(group, "Free edge bevel [mm]", 7, 0, 500, 1, 2);
            _bevel.ValueChanged += (_, _) => RefreshPreview();

            DialogControls.AddNote(group,
                "The gaps clear the rolling tolerance of the flanges. Width reaches from the web to the " +
                "flange tip, and the corner radius is the profile's own root fillet, unless either is set by hand.",
                DialogControls.RowTop(8) + 2, 64);
            return group;
        }

        private void SyncFields()
        {
            // isHalfRib is true for both half types. Height rows apply only to them, and slant drop
            // applies only to the half slanted rib.
            bool isHalfRib = Chosen<RibType>(_ribType) != RibType.Full;
            // "Use other side" can only be changed when a single rib is chosen. Width and radius
            // inputs follow their manual check boxes.
            DialogControls.SetRowEnabled(_useOtherSide, _singleRib.Checked);
            DialogControls.SetRowEnabled(_halfAtTop, isHalfRib);
            DialogControls.SetRowEnabled(_manualHeight, isHalfRib);
            DialogControls.SetRowEnabled(_height, isHalfRib && _manualHeight.Checked);
            DialogControls.SetRowEnabled(_slantDrop, Chosen<RibType>(_ribType) == RibType.HalfSlanted);
            DialogControls.SetRowEnabled(_width, _manualWidth.Checked);
            DialogControls.SetRowEnabled(_radius, _manualRadius.Checked);

            // With colinear alignment the tilt is read as an addition to the edge's angle, so the
            // tooltip changes with that box.
            _tips.SetToolTip(_tilt, _colinear.Checked
                ? "Added to the angle the reference edge already sets."
                : "Leans the rib off square to the member.");
        }

        /// <summary>
        /// Returns the enum value whose number equals the index of the first checked button. For
        /// example, if the third corner button is checked, the result is (RibCorner)2. When no
        /// button is checked, the result is default(T), the value numbered zero.
        /// </summary>
        private static T Chosen<T>(RadioButton[] buttons) where T : struct, Enum
        {
            for (int index = 0; index < buttons.Length; index++)
            {
                if (buttons[index].Checked)
                {
                    return (T)Enum.ToObject(typeof(T), index);
                }
            }
            return default;
        }

        /// <summary>
        /// Indices outside the array are ignored, so a stored value with no matching button leaves
        /// the current choice checked.
        /// </summary>
        private static void Choose(RadioButton[] buttons, int index)
        {
            if (index >= 0 && index < buttons.Length)
            {
                buttons[index].Checked = true;
            }
        }

        /// <summary>
        /// Every field is read, including rows SyncFields has disabled. Presets and memory
        /// therefore keep, for example, a manual width even while "Manual width" is off.
        /// </summary>
        private RibOptions ReadOptions()
        {
            return new RibOptions
            {
                ThicknessMm = (double)_thickness.Value,
                Type = Chosen<RibType>(_ribType),
                HalfAtTop = _halfAtTop.Checked,
                ManualHeight = _manualHeight.Checked,
                HeightMm = (double)_height.Value,
                SlantDropMm = (double)_slantDrop.Value,
                CornerType = Chosen<RibCorner>(_corner),
                ManualRadius = _manualRadius.Checked,
                RadiusMm = (double)_radius.Value,
                BevelMm = (double)_bevel.Value,
                GapTopFlangeMm = (double)_gapTop.Value,
                GapBottomFlangeMm = (double)_gapBottom.Value,
                SingleRib = _singleRib.Checked,
                UseOtherSide = _useOtherSide.Checked,
                ColinearAlignment = _colinear.Checked,
                Offset = Chosen<RibOffset>(_ribOffset),
                AdditionalOffsetMm = (double)_offset.Value,
                ManualWidth = _manualWidth.Checked,
                WidthMm = (double)_width.Value,
                TiltAngleDeg = (double)_tilt.Value,
                SwitchTiltDirection = _switchTilt.Checked,
                MaterialName = _finish.SelectedMaterial,
            };
        }

        /// <summary>
        /// Writes stored options back into the controls. A null argument, meaning no stored
        /// options, leaves every field as it is. Each assignment fires that control's handlers, so
        /// the preview and SyncFields may run many times during one Apply.
        /// </summary>
        private void Apply(RibOptions options)
        {
            if (options == null)
            {
                return;
            }

            // NumericUpDown.Value throws when set outside Minimum..Maximum, so each stored number
            // goes through Clamp first.
            _thickness.Value = Clamp(_thickness, (decimal)options.ThicknessMm);
            Choose(_ribType, (int)options.Type);
            _halfAtTop.Checked = options.HalfAtTop;
            _manualHeight.Checked = options.ManualHeight;
            _slantDrop.Value = Clamp(_slantDrop, (decimal)options.SlantDropMm);
            Choose(_corner, (int)options.CornerType);
            _manualRadius.Checked = options.ManualRadius;
            _bevel.Value = Clamp(_bevel, (decimal)options.BevelMm);
            _gapTop.Value = Clamp(_gapTop, (decimal)options.GapTopFlangeMm);
            _gapBottom.Value = Clamp(_gapBottom, (decimal)options.GapBottomFlangeMm);
            _singleRib.Checked = options.SingleRib;
            _useOtherSide.Checked = options.UseOtherSide;
            _colinear.Checked = options.ColinearAlignment;
            Choose(_ribOffset, (int)options.Offset);
            _offset.Value = Clamp(_offset, (decimal)options.AdditionalOffsetMm);
            _manualWidth.Checked = options.ManualWidth;
            _tilt.Value = Clamp(_tilt, (decimal)options.TiltAngleDeg);
            _switchTilt.Checked = options.SwitchTiltDirection;

            // Width, height and radius are written only when the stored value is above zero. A
            // zero keeps the field's current value, such as the default 100 mm width.
            if (options.WidthMm > 0)
            {
                _width.Value = Clamp(_width, (decimal)options.WidthMm);
            }
            if (options.HeightMm > 0)
            {
                _height.Value = Clamp(_height, (decimal)options.HeightMm);
            }
            if (options.RadiusMm > 0)
            {
                _radius.Value = Clamp(_radius, (decimal)options.RadiusMm);
            }

            // SyncFields runs last, once every check box holds its stored state, so the enabled
            // rows match the loaded options.
            _finish.Select(options.MaterialName);
            SyncFields();
        }

        private void RestoreLastUsed()
        {
            Apply(DialogMemory.Load<RibOptions>(MemoryKey));
        }

        private void SavePreset()
        {
            // An empty name stops the save with an error message in the preset group.
            string trimmedName = _presets.TypedName;
            if (string.IsNullOrEmpty(trimmedName))
            {
                _presets.Say("Type a name for the preset first.", true);
                return;
            }
            if (!DialogPresets.Save(MemoryKey, trimmedName, ReadOptions()))
            {
                _presets.Say("That preset could not be saved.", true);
                return;
            }
            // After the list is reloaded, the saved name is put back into the box so it shows as
            // the current preset.
            _presets.Reload();
            _presets.Names.Text = trimmedName;
            _presets.Say($"Saved as {trimmedName}.", false);
        }

        private void LoadPreset()
        {
            // A name picked in the list takes priority over whatever was typed.
            string trimmedName = _presets.Names.SelectedItem as string ?? _presets.TypedName;
            RibOptions options = DialogPresets.Load<RibOptions>(MemoryKey, trimmedName);
            if (options == null)
            {
                _presets.Say($"There is no preset called {trimmedName}.", true);
                return;
            }
            Apply(options);
            // An explicit refresh draws the preview with all loaded values at once, after the
            // per-field refreshes that fired during Apply.
            RefreshPreview();
            _presets.Say($"Loaded {trimmedName}.", false);
        }

        private void DeletePreset()
        {
            string trimmedName = _presets.Names.SelectedItem as string ?? _presets.TypedName;
            if (!DialogPresets.Delete(MemoryKey, trimmedName))
            {
                _presets.Say($"There is no preset called {trimmedName}.", true);
                return;
            }
            _presets.Reload();
            // The name box is cleared after a successful delete. A failed delete shows the same
            // "no preset" message as a failed load.
            _presets.Names.Text = string.Empty;
            _presets.Say($"Deleted {trimmedName}.", false);
        }

        /// <summary>
        /// Limits a value to the field's range. For example, a stored gap of 600 with a maximum of
        /// 500 becomes 500, and a bevel of -5 with a minimum of 0 becomes 0.
        /// </summary>
        private static decimal Clamp(NumericUpDown field, decimal value)
        {
            return Math.Max(field.Minimum, Math.Min(field.Maximum, value));
        }

        private void OnSelectionChanged()
        {
            UpdateSelectionStatus();
            RefreshPreview();
        }

        /// <summary>
        /// Rebuilds the preview from the first selected beam, the current edge and the current
        /// options. With no beam, or a beam PlacedBeam.TryRead cannot read, the preview is emptied.
        /// </summary>
        private void RefreshPreview()
        {
            var beam = _beamSession.SelectedMembers.FirstOrDefault();
            if (beam == null)
            {
                _preview.ClearAndRefresh();
                return;
            }

            try
            {
                if (!PlacedBeam.TryRead(beam, _connectionService.ProfileLibrary, out PlacedBeam placedBeam))
                {
                    _preview.ClearAndRefresh();
                    UpdateSelectionStatus("That beam was not created with GalnoNia.");
                    return;
                }

                var edge = _edgeSession.SelectedEdge;
                // The edge, possibly null, gives both the distance along the beam and the
                // measuring direction. Compute then returns one placement for each rib.
                System.Collections.Generic.IReadOnlyList<EndplatePlacement> placements = RibGeometry.Compute(
                    placedBeam,
                    RibGeometry.MeasureAlong(placedBeam, edge),
                    RibGeometry.MeasureDirection(placedBeam, edge),
                    ReadOptions());
                // Every placement can add several preview bodies, and all of them are shown
                // together in one call.
                var bodies = new List<Inventor.SurfaceBody>();
                foreach (EndplatePlacement placement in placements)
                {
                    bodies.AddRange(PlatePreviewBodyBuilder.Create(placement));
                }
                _preview.Show(bodies);
                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                // This runs on every field change, so errors go to the status line in red instead
                // of a modal warning, and the preview is emptied.
                _preview.ClearAndRefresh();
                UpdateSelectionStatus(ex.Message);
            }
        }

        private void AttachPreview()
        {
            try
            {
                // The preview is attached only when an assembly document is active. Any exception
                // here is swallowed, and the form opens without a preview.
                if (GalnoNia.Core.AddInContext.App.ActiveDocument is Inventor.AssemblyDocument document)
                {
                    _preview.Attach(document);
                }
            }
            catch
            {
            }
        }

        private void ToggleSession(InventorSelectionSession session, CheckBox toggle, CheckBox other)
        {
            // Unchecking a toggle stops its session and updates the status line.
            if (!toggle.Checked)
            {
                session.Stop();
                UpdateSelectionStatus();
                return;
            }

            // Unchecking the other toggle fires its CheckedChanged handler, which stops the other
            // session before this one starts.
            other.Checked = false;
            StartSession(session, toggle);
        }

        /// <summary>
        /// Starts a session and checks its toggle. Setting toggle.Checked re-enters ToggleSession,
        /// which calls back here. That second call returns at once because the session is already
        /// active. On failure the toggle is unchecked, and that stops the session through
        /// ToggleSession.
        /// </summary>
        private void StartSession(InventorSelectionSession session, CheckBox toggle, bool reportModally = true)
        {
            if (session.IsActive)
            {
                return;
            }

            try
            {
                session.Start();
                toggle.Checked = true;
                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                toggle.Checked = false;
                if (reportModally)
                {
                    ShowWarning(ex.Message);
                }
                UpdateSelectionStatus(ex.Message);
            }
        }

        private void ReleaseToggle(CheckBox toggle, InventorSelectionSession session)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }
            // Stopped can be raised from outside the UI message flow, so the checkbox change is
            // posted back through BeginInvoke. The guard above skips the call once the handle is
            // gone or the form is being disposed, because BeginInvoke needs a live handle.
            // A session started again meanwhile (a run with "+") keeps its toggle on.
            BeginInvoke((Action)(() => { if (session.IsActive) return; toggle.Checked = false; UpdateSelectionStatus(); }));
        }

        private void UpdateSelectionStatus(string? message = null)
        {
            if (_selectionStatus == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message))
            {
                _selectionStatus.ForeColor = System.Drawing.Color.Firebrick;
                _selectionStatus.Text = message!;
                return;
            }

            // The beam count and the edge flag drive the summary text.
            string beam = _beamSession.SelectedMembers.Count > 0 ? "beam" : "no beam";
            string edge = _edgeSession.HasSelection ? "edge" : "no edge (measuring from the middle)";
            // _colinear is checked for null because the selection group, and so this status line,
            // is built before the position group.
            string note = _colinear != null && _colinear.Checked && !_edgeSession.HasSelection
                ? " Colinear alignment needs a reference edge."
                : string.Empty;
            // For example, a beam picked with no edge and colinear alignment on gives "Selected:
            // beam, no edge (measuring from the middle). Colinear alignment needs a reference
            // edge." in red. Without the note the text is grey.
            _selectionStatus.ForeColor = string.IsNullOrEmpty(note)
                ? System.Drawing.Color.DimGray
                : System.Drawing.Color.Firebrick;
            _selectionStatus.Text = $"Selected: {beam}, {edge}.{note}";
        }

        /// <summary>
        /// Any failure while reading materials gives an empty list, so the finish group is still
        /// built.
        /// </summary>
        private static IEnumerable<string> LoadMaterials()
        {
            try
            {
                return new MaterialService().GetAvailableMaterialNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
}
