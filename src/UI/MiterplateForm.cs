/*
 * Runs a Windows Forms dialog that lets the user pick two beams in the active Inventor assembly
 * and place a miter plate between them, optionally doubled, with holes and bolts. A beam selection
 * session supplies the picked members. Each selection change or field edit reads a fresh
 * MiterplateOptions snapshot from the controls, passes it to MiterplateGeometry.Compute, and
 * redraws two transient previews, one for plates and one for bolts. Presets come from two sources:
 * standards, which fill in only the plate, hole and bolt data, and user presets, which fill in
 * everything. Apply pushes a snapshot into the controls under the _loading flag, so hole edits it
 * causes are not taken as hand edits. RunCommand stops picking, places the plate, remembers the
 * options only on success, and then starts picking again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI
{
    /// <summary>Places a miter plate between the two beams the user picks.</summary>
    [SupportedOSPlatform("windows")]
    public sealed class MiterplateForm : ConnectionDialogBase
    {
        /// <summary>
        /// One key serves three uses: last-used memory, user preset storage, and the
        /// ConnectionStandards lookups, so changing it moves where all of these are found.
        /// </summary>
        private const string MemoryKey = "Miterplate";

        // --- Selection -------------------------------------------------

        private readonly ConnectionService _connectionService = new ConnectionService();
        /// <summary>
        /// Holds the picked members; RunCommand and RefreshPreview read only indexes 0 and 1.
        /// </summary>
        private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();
        /// <summary>
        /// Attached to the assembly in AttachPreview and disposed in OnFormClosed, like the bolt
        /// preview below.
        /// </summary>
        private readonly TransientPreview _preview = TransientPreview.ForPlates("GalnoNiaMiterPreview");
        /// <summary>
        /// Kept apart from the plate preview so bolts can be swapped for an empty set while the
        /// plates stay visible.
        /// </summary>
        private readonly TransientPreview _boltPreview = TransientPreview.ForBolts("GalnoNiaMiterBoltPreview");
        /// <summary>
        /// Replaced, never edited in place, by OnBoltsAssemble and Apply; ReadOptions hands out a
        /// clone of it.
        /// </summary>
        private BoltSelection _boltSelection = new BoltSelection();
        private CheckBox _beamToggle;
        private Label _selectionStatus;

        // --- Placement -------------------------------------------------

        private CheckBox _forceAngle;
        private NumericUpDown _angle;
        private CheckBox _doublePlate;
        private CheckBox _identical;
        private NumericUpDown _gap;
        private ConnectionGroups.SettingsPresetFields _presets;
        private ConnectionGroups.PlateFields _plate;
        private ConnectionGroups.HoleFields _holes;
        private ConnectionGroups.BoltFields _bolts;
        private ConnectionGroups.FinishFields _finish;
        /// <summary>
        /// Explicit hole distances from a standard or preset; only Apply sets them and
        /// OnHolesChanged drops them after the first hand edit.
        /// </summary>
        private double[] _rowDistancesMm;
        private double[] _columnDistancesMm;
        /// <summary>
        /// Name of the standard last loaded, kept so the first hand edit can say which standard no
        /// longer applies.
        /// </summary>
        private string _standardInUse;
        /// <summary>
        /// True while Apply writes to controls, so the Changed events it causes do not count as
        /// user edits.
        /// </summary>
        private bool _loading;

        public MiterplateForm()
            : base("Miter plate", 700)
        {
            // The handlers subscribed here can fire before the selection group exists;
            // UpdateSelectionStatus allows for that.
            _beamSession.SelectionChanged += (_, __) => OnSelectionChanged();
            // The session can stop on its own; keep the toggle in step.
            _beamSession.Stopped += (_, __) => ReleaseToggle();

            // The presets group is built first so it sits at the top of the dialog.
            _presets = new ConnectionGroups.SettingsPresetFields(MemoryKey);
            _presets.Save.Click += delegate { SavePreset(); };
            _presets.Load.Click += delegate { LoadPreset(); };
            _presets.Delete.Click += delegate { DeletePreset(); };
            AddGroup(_presets.Group);

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildPlacementGroup());

            _plate = ConnectionGroups.BuildPlateGroup("First plate");
            _plate.Changed += (_, __) => RefreshPreview();
            AddGroup(_plate.Group);

            _holes = ConnectionGroups.BuildHolesGroup(true, true);
            _holes.Changed += (_, __) => OnHolesChanged();
            AddGroup(_holes.Group);

            // OnBoltsAssemble is handed to the bolts group as its callback for opening the bolt
            // part picker.
            _bolts = ConnectionGroups.BuildBoltsGroup(OnBoltsAssemble, checkedByDefault: false);
            _bolts.Changed += (_, __) => RefreshPreview();
            AddGroup(_bolts.Group);

            _finish = ConnectionGroups.BuildFinishGroup(LoadMaterials());
            AddGroup(_finish.Group);

            AttachPreview();
            // Restoring fires the groups' Changed handlers; with fewer than two beams selected,
            // RefreshPreview only clears the previews.
            RestoreLastUsed();
            UpdateSelectionStatus();
        }

        // --- Session ---------------------------------------------------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Passing false means a failure to start picking when the dialog opens shows in the
            // status label, not in a message box.
            StartSession(false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the selection session and removes both transient previews from the
            // document.
            _beamSession.Dispose();
            _preview.Dispose();
            _boltPreview.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>Returns true only if a plate was actually created.</summary>
        protected override bool RunCommand()
        {
            // Extra picks are allowed; only the first two members are used.
            if (_beamSession.SelectedMembers.Count < 2)
            {
                ShowWarning("Pick the two beams that meet at the joint.");
                return false;
            }

            // Bolts with zero rows or zero columns of holes would have nothing to pass through, so
            // the run stops here.
            if (_bolts.PlaceBolts.Checked && ((int)_holes.RowCount.Value <= 0 || (int)_holes.ColumnCount.Value <= 0))
            {
                ShowWarning("Bolts need holes to go through. Set the rows and columns in Holes, or choose "
                    + "\"Create holes only\" to place the plates on their own.");
                return false;
            }

            try
            {
                // Stop picking and hide the previews before placing.
                _beamSession.Stop();
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                var options = ReadOptions();
                // The return value counts the plates created; zero is treated as a failure below.
                int created = _connectionService.PlaceMiterplate(
                    _beamSession.SelectedMembers[0], _beamSession.SelectedMembers[1], options);
                // The selection is cleared and picking restarts even when nothing was placed,
                // ready for the next joint.
                _beamSession.ClearSelection();
                UpdateSelectionStatus();
                // Pick again for the next joint.
                StartSession();
                if (created == 0)
                {
                    ShowWarning("No plate could be placed.");
                    return false;
                }

                // Only a run that placed at least one plate becomes the remembered last-used
                // setting.
                DialogMemory.Save(MemoryKey, options);
                return true;
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return false;
            }
        }

        // --- Groups ----------------------------------------------------

        private Control BuildSelectionGroup()
        {
            // One row high plus room for the two-line status note under the toggle.
            var group = DialogControls.CreateGroup("Select both beams", DialogControls.GroupHeight(1) + 38);
            _beamToggle = DialogControls.AddToggleRow(group, "Beams", 0);
            _beamToggle.CheckedChanged += (_, __) => ToggleSession();
            // Starts empty; UpdateSelectionStatus fills it in.
            _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2, 32);
            return group;
        }

        private Control BuildPlacementGroup()
        {
            var group = DialogControls.CreateGroup("Placement", DialogControls.GroupHeight(5) + 40);
            _forceAngle = DialogControls.AddCheckRow(group, "Force angle", 0);
            _angle = DialogControls.AddNumericRow(group, "Angle [deg]", 1, -180, 180, 5, 1);
            _angle.ValueChanged += (_, __) => RefreshPreview();
            _doublePlate = DialogControls.AddCheckRow(group, "Doubleplate", 2);
            _identical = DialogControls.AddCheckRow(group, "Plates are identical", 3, true);
            _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 4, -100, 1000, 1, 2);
            _gap.ValueChanged += (_, __) => RefreshPreview();

            // The angle only applies when it is forced.
            _forceAngle.CheckedChanged += delegate
            {
                DialogControls.SetRowEnabled(_angle, _forceAngle.Checked);
                RefreshPreview();
            };
            _doublePlate.CheckedChanged += delegate
            {
                DialogControls.SetRowEnabled(_identical, _doublePlate.Checked);
                RefreshPreview();
            };
            _identical.CheckedChanged += (_, __) => RefreshPreview();

            // Sets the initial enabled state, because the CheckedChanged handlers above only run
            // when a box changes.
            DialogControls.SetRowEnabled(_angle, _forceAngle.Checked);
            DialogControls.SetRowEnabled(_identical, _doublePlate.Checked);

            DialogControls.AddNote(group, "The plate sits on the bisector between the two beams "
                + "unless an angle is forced.", DialogControls.RowTop(5) + 2, 32);
            return group;
        }

        // --- Options ---------------------------------------------------

        private MiterplateOptions ReadOptions() => new MiterplateOptions
        {
            ForceAngle = _forceAngle.Checked,
            AngleDeg = (double)_angle.Value,
            PlatesAreIdentical = _identical.Checked,
            Plate = new EndplateOptions
            {
                LeftDistanceMm = (double)_plate.Left.Value,
                RightDistanceMm = (double)_plate.Right.Value,
                UpperDistanceMm = (double)_plate.Top.Value,
                LowerDistanceMm = (double)_plate.Bottom.Value,
                ThicknessMm = (double)_plate.Thickness.Value,
                RotationDeg = (double)_plate.Angle.Value,
                GapMm = (double)_gap.Value,
                DoublePlate = _doublePlate.Checked,
                HoleDiameterMm = (double)_holes.Diameter.Value,
                RowCount = (int)_holes.RowCount.Value,
                FirstRowOffsetMm = (double)_holes.FirstRowOffset.Value,
                RowSpacingMm = (double)_holes.RowSpacing.Value,
                ColumnCount = (int)_holes.ColumnCount.Value,
                ColumnSpacingMm = (double)_holes.ColumnSpacing.Value,
                // Clones so the saved and previewed snapshots cannot share one array.
                RowDistancesMm = (double[])_rowDistancesMm?.Clone(),
                ColumnDistancesMm = (double[])_columnDistancesMm?.Clone(),
                PlaceBolts = _bolts.PlaceBolts.Checked,
                FlipBolts = _bolts.FlipDirection.Checked,
                BoltSelection = _boltSelection.Clone(),
                MaterialName = _finish.SelectedMaterial
            }
        };

        private void RestoreLastUsed()
        {
            var saved = DialogMemory.Load<MiterplateOptions>(MemoryKey);
            // Apply reads options.Plate without a null check, so a missing or partial memory
            // leaves the control defaults untouched.
            if (saved?.Plate == null)
            {
                return;
            }

            Apply(saved);
        }

        private void Apply(MiterplateOptions options)
        {
            // Set before any control is touched; the finally block clears it even if a value fails
            // to apply.
            _loading = true;
            try
            {
                // Cloned so later changes to the form's arrays cannot alter the caller's options
                // object.
                _rowDistancesMm = (double[])options.Plate.RowDistancesMm?.Clone();
                _columnDistancesMm = (double[])options.Plate.ColumnDistancesMm?.Clone();
                _forceAngle.Checked = options.ForceAngle;
                // NumericUpDown.Value throws outside Minimum to Maximum, so stored values are
                // clamped first.
                _angle.Value = Clamp(_angle, (decimal)options.AngleDeg);
                _doublePlate.Checked = options.Plate.DoublePlate;
                _identical.Checked = options.PlatesAreIdentical;
                _gap.Value = Clamp(_gap, (decimal)options.Plate.GapMm);

                _plate.Apply(options.Plate);

                _holes.Apply(options.Plate);
                _finish.Select(options.Plate.MaterialName);
                // Both bolt choices are set so exactly one of them matches the stored PlaceBolts.
                _bolts.PlaceBolts.Checked = options.Plate.PlaceBolts;
                _bolts.HolesOnly.Checked = !options.Plate.PlaceBolts;
                _bolts.FlipDirection.Checked = options.Plate.FlipBolts;
                // A preset stored without a bolt choice gets an empty selection instead of null.
                _boltSelection = options.Plate.BoltSelection?.Clone() ?? new BoltSelection();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>Editing a number by hand turns it back into a user preset.</summary>
        private void OnHolesChanged()
        {
            // The first hand edit after a load drops the explicit distances, so ReadOptions stops
            // sending them; later edits find both arrays null and only refresh.
            if (!_loading && (_rowDistancesMm != null || _columnDistancesMm != null))
            {
                _rowDistancesMm = null;
                _columnDistancesMm = null;

                // _standardInUse is cleared after the message, so the notice appears once per
                // loaded standard.
                if (_standardInUse != null)
                {
                    _presets.Say("Edited - no longer " + _standardInUse + ".");
                    _standardInUse = null;
                }
            }

            RefreshPreview();
        }

        // --- Presets ---------------------------------------------------

        private void SavePreset()
        {
            string name = _presets.TypedName;
            // LoadPreset checks standards before user presets, so a user preset saved under a
            // standard's name could never be loaded.
            if (ConnectionStandards.IsStandard(MemoryKey, name))
            {
                _presets.Say(name + " is a standard and cannot be saved over.", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                _presets.Say("Type a name for the preset first.", true);
                return;
            }

            if (!DialogPresets.Save(MemoryKey, name, ReadOptions()))
            {
                _presets.Say("That preset could not be saved.", true);
                return;
            }

            // The list is reloaded first so the new name exists in it before it is shown as the
            // current text.
            _presets.Reload();
            _presets.Names.Text = name;
            _presets.Say("Saved as " + name + ".");
        }

        private void LoadPreset()
        {
            // A name picked from the list wins over text typed into the box.
            string name = _presets.Names.SelectedItem as string ?? _presets.TypedName;

            // A standard fills in the plate, the hole pattern, the double plates and the bolts but
            // not the angle, gap and bolt direction, which are about this particular joint rather
            // than about the bolting standard.
            var standard = ConnectionStandards.LoadEndplate(name, true);
            // A non-null result means the name is a standard; user presets are only looked up when
            // this fails.
            if (standard != null)
            {
                // Taken before Apply overwrites the controls, so the joint-specific values still
                // hold what the user had set.
                var current = ReadOptions();
                // Material and bolt choices are kept from the dialog because a standard only
                // describes the plate and its holes.
                standard.MaterialName = current.Plate.MaterialName;
                // The selection from ReadOptions is already a clone, so the standard does not
                // share the form's object.
                standard.BoltSelection = current.Plate.BoltSelection;
                standard.FlipBolts = current.Plate.FlipBolts;
                standard.GapMm = current.Plate.GapMm;

                Apply(new MiterplateOptions
                {
                    ForceAngle = current.ForceAngle,
                    AngleDeg = current.AngleDeg,
                    PlatesAreIdentical = current.PlatesAreIdentical,
                    Plate = standard
                });
                // Set after Apply so a later hand edit to the holes names this standard in its
                // notice.
                _standardInUse = name;
                SayWhatWasLoaded(name, standard);
                RefreshPreview();
                return;
            }

            // Reached only when the name is not a standard.
            var preset = DialogPresets.Load<MiterplateOptions>(MemoryKey, name);
            if (preset?.Plate == null)
            {
                _presets.Say("There is no preset called " + name + ".", true);
                return;
            }

            Apply(preset);
            // A user preset is not a standard, so later hand edits give no "no longer" notice.
            _standardInUse = null;
            _presets.Say("Loaded " + name + ".");
            RefreshPreview();
        }

        private void DeletePreset()
        {
            // Chosen the same way as in LoadPreset, so deleting acts on the name that would have
            // been loaded.
            string name = _presets.Names.SelectedItem as string ?? _presets.TypedName;
            if (ConnectionStandards.IsStandard(MemoryKey, name))
            {
                _presets.Say(name + " is a standard and cannot be deleted.", true);
                return;
            }

            // A false result is reported as a missing preset.
            if (!DialogPresets.Delete(MemoryKey, name))
            {
                _presets.Say("There is no preset called " + name + ".", true);
                return;
            }

            _presets.Reload();
            // The deleted name is cleared from the box so it cannot be saved back by accident.
            _presets.Names.Text = string.Empty;
            _presets.Say("Deleted " + name + ".");
        }

        /// <summary>
        /// Tells the user which hole pattern a loaded standard set, and the profile the
        /// standard belongs to.
        /// </summary>
        private void SayWhatWasLoaded(string name, EndplateOptions plate)
        {
            // Each non-empty distance array adds one phrase; for example, rows {40, 90.5} gives
            // "rows 40 / 90.5 from the top edge".
            var pattern = new List<string>();
            if (plate.RowDistancesMm?.Length > 0)
            {
                pattern.Add("rows " + Figures(plate.RowDistancesMm) + " from the top edge");
            }
            if (plate.ColumnDistancesMm?.Length > 0)
            {
                pattern.Add("columns " + Figures(plate.ColumnDistancesMm) + " either side of the axis");
            }

            // A blank profile drops the " on ..." part instead of leaving a dangling word.
            string designation = ConnectionStandards.EndplateProfile(name);
            string profileSuffix = string.IsNullOrWhiteSpace(designation) ? string.Empty : " on " + designation;

            // With neither array set, the message falls back to a plain "Loaded ...".
            _presets.Say(pattern.Count == 0
                ? "Loaded " + name + "."
                : name + profileSuffix + ": " + string.Join(", ", pattern) + " [mm].");
        }

        /// <summary>
        /// Uses up to two decimals in the current culture, so 12.345 becomes "12.35" and 60 becomes
        /// "60".
        /// </summary>
        private static string Figures(IEnumerable<double> values)
            => string.Join(" / ", values.Select(value => value.ToString("0.##")));

        /// <summary>
        /// Keeps a value inside the field's range; for the gap field (-100 to 1000), a stored 1500
        /// becomes 1000.
        /// </summary>
        private static decimal Clamp(NumericUpDown field, decimal value)
            => Math.Max(field.Minimum, Math.Min(field.Maximum, value));

        // --- Selection -------------------------------------------------

        private void OnBoltsAssemble(object sender, EventArgs e)
        {
            // ReadOptions or the picker dialog may throw; the error becomes a warning instead of
            // escaping the click handler.
            try
            {
                var options = ReadOptions();
                // Total plate thickness the bolts pass through; for example, a 10 mm plate doubled
                // with a 2 mm gap gives 2 × 10 + 2 = 22 mm, and a single plate gives 10 mm.
                double packThicknessMm = options.Plate.DoublePlate
                    ? 2d * options.Plate.ThicknessMm + options.Plate.GapMm
                    : options.Plate.ThicknessMm;
                using (var dialog = new PartSelectionForm(
                    _connectionService.Bolts, _boltSelection, packThicknessMm, options.Plate.HoleDiameterMm))
                {
                    // The selection is replaced only when the picker is confirmed; Cancel keeps
                    // the previous one.
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        _boltSelection = dialog.Selection;
                        RefreshPreview();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
            }
        }

        private void OnSelectionChanged()
        {
            // The status text is updated first, so a message from RefreshPreview can replace the
            // plain count.
            UpdateSelectionStatus();
            RefreshPreview();
        }

        /// <summary>Recomputes the preview from the two selected beams.</summary>
        private void RefreshPreview()
        {
            // With fewer than two beams there is no joint, so both previews are emptied.
            if (_beamSession.SelectedMembers.Count < 2)
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                return;
            }

            try
            {
                var profiles = _connectionService.ProfileLibrary;
                // Both beams must carry GalnoNia data; otherwise no geometry can be computed.
                if (!PlacedBeam.TryRead(_beamSession.SelectedMembers[0], profiles, out var first)
                    || !PlacedBeam.TryRead(_beamSession.SelectedMembers[1], profiles, out var second))
                {
                    // Beams that cannot be read clear the previews and explain why in the status
                    // label.
                    _preview.ClearAndRefresh();
                    _boltPreview.ClearAndRefresh();
                    UpdateSelectionStatus("Those beams were not created with GalnoNia.");
                    return;
                }

                // Options are read afresh on every refresh, so the preview follows the current
                // controls.
                var options = ReadOptions();
                var joint = MiterplateGeometry.Compute(first, second, options);

                // The first plate is always drawn; the second is added only when the geometry
                // returns one.
                var bodies = new List<Inventor.SurfaceBody>(PlatePreviewBodyBuilder.Create(joint.First));
                if (joint.Second != null)
                {
                    bodies.AddRange(PlatePreviewBodyBuilder.Create(joint.Second));
                }

                _preview.Show(bodies);
                // Bolts are built from the first plate only; an empty set replaces any earlier
                // bolt preview when bolts are off.
                _boltPreview.Show(options.Plate.PlaceBolts
                    ? BoltPreviewBodyBuilder.Create(joint.First, options.Plate.FlipBolts)
                    : Enumerable.Empty<Inventor.SurfaceBody>());

                // Reports what the preview found about the hole pattern.
                if (joint.First.HolesWereDropped)
                {
                    // Dropped holes take precedence over reduced spacing when both happen.
                    UpdateSelectionStatus("Some holes fall outside this plate and have been left out. A standard plate "
                        + "belongs to one profile - check it is the one these beams are.");
                }
                else
                {
                    // A null message brings back the normal beam-count text.
                    UpdateSelectionStatus(joint.First.SpacingWasReduced
                        ? "The hole spacing does not fit this plate and has been reduced."
                        : null);
                }
            }
            catch (Exception ex)
            {
                // RefreshPreview runs on every edit, so failures go to the status label instead of
                // a message box.
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                UpdateSelectionStatus(ex.Message);
            }
        }

        // --- Helpers ---------------------------------------------------

        private void AttachPreview()
        {
            try
            {
                // Previews attach only when the active document is an assembly; otherwise they
                // stay detached.
                if (AddInContext.App.ActiveDocument is Inventor.AssemblyDocument document)
                {
                    _preview.Attach(document);
                    _boltPreview.Attach(document);
                }
            }
            catch
            {
                // Previews are a convenience; the dialog still works without one.
            }
        }

        private void ToggleSession()
        {
            // Unchecking the toggle stops picking but keeps the beams already picked.
            if (!_beamToggle.Checked)
            {
                _beamSession.Stop();
                UpdateSelectionStatus();
                return;
            }

            StartSession();
        }

        /// <summary>
        /// reportModally defaults to true; only OnShown passes false.
        /// </summary>
        private void StartSession(bool reportModally = true)
        {
            // Checking the toggle below runs ToggleSession, which comes back here and returns at
            // this guard.
            if (_beamSession.IsActive)
            {
                return;
            }

            try
            {
                _beamSession.Start();
                // The toggle is checked after a successful start so it matches the session state.
                _beamToggle.Checked = true;
                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                // Unchecking fires ToggleSession, which calls Stop on a session that never
                // started.
                _beamToggle.Checked = false;
                if (reportModally)
                {
                    ShowWarning(ex.Message);
                }

                UpdateSelectionStatus(ex.Message);
            }
        }

        private void ReleaseToggle()
        {
            // BeginInvoke needs a live window handle, and Stopped can fire while the form is
            // closing.
            if (IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            // Deferred to the form's message loop so the toggle changes after Stop has returned.
            // Unchecking the toggle runs ToggleSession, which calls Stop again on a session that
            // has already stopped.
            // A session started again meanwhile (a run with "+") keeps its toggle on.
            BeginInvoke((Action)(() =>
            {
                // Re-checked when the deferred call runs, because picking may have restarted since
                // Stopped fired.
                if (_beamSession.IsActive) return;
                _beamToggle.Checked = false;
                UpdateSelectionStatus();
            }));
        }

        private void UpdateSelectionStatus(string message = null)
        {
            // Null until BuildSelectionGroup has run, but the session and preview handlers may
            // call this earlier.
            if (_selectionStatus == null)
            {
                return;
            }

            // A message is shown in red; otherwise the label shows the beam count in grey.
            if (!string.IsNullOrEmpty(message))
            {
                _selectionStatus.ForeColor = Color.Firebrick;
                _selectionStatus.Text = message;
                return;
            }

            int count = _beamSession.SelectedMembers.Count;
            _selectionStatus.ForeColor = Color.DimGray;
            // Counts above two still work; for example, 3 gives "3 beams selected; the first two
            // are used."
            _selectionStatus.Text = count switch
            {
                0 => "Pick the two beams that meet at the joint.",
                1 => "One beam selected; pick the second.",
                2 => "Two beams selected.",
                _ => count + " beams selected; the first two are used."
            };
        }

        private static IEnumerable<string> LoadMaterials()
        {
            try
            {
                // If loading the materials fails, an empty list is used so the finish group still
                // builds.
                return new MaterialService().GetAvailableMaterialNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
}
