/*
 * A Windows Forms dialog for placing a gusset plate between two planar faces picked in an Inventor
 * assembly: a source face, the one to be bolted, and then a target face. Two face-selection
 * sessions hold the picks, and changes to either session or to almost any control call
 * RefreshPreview. That method reads every control into a GussetOptions, computes the plate
 * placement and shows transient plate and bolt bodies. RunCommand stops both sessions, clears the
 * previews and places the plate through ConnectionService, then clears the picks and restarts the
 * source session. The options are saved only when at least one plate was placed, and the next
 * dialog restores them once all of its groups are built.
 */
using Inventor;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GalnoNia.UI
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class GussetForm : ConnectionDialogBase
    {
        /// <summary>
        /// The same key is used to save options after a successful run and to load them in
        /// RestoreLastUsed.
        /// </summary>
        private const string MemoryKey = "Gusset";

        // Selection
        private CheckBox _sourceToggle;
        /// <summary>
        /// Each toggle mirrors its session. Checking one starts that session and unchecks the other
        /// toggle, and a session that stops clears its own toggle through ReleaseToggle.
        /// </summary>
        private CheckBox _targetToggle;
        /// <summary>
        /// Shows either which faces are picked, in gray, or the latest error message, in red.
        /// </summary>
        private Label _selectionStatus;

        // Settings
        private NumericUpDown _thickness;
        private NumericUpDown _offsetTop;
        private NumericUpDown _offsetBottom;

        // Rows
        private NumericUpDown _rowCount;
        private NumericUpDown _rowDistance;
        private NumericUpDown _rowToBeamEdge;

        // Columns
        private NumericUpDown _columnCount;
        private NumericUpDown _columnDistance;
        private NumericUpDown _columnToCutEdge;
        private NumericUpDown _columnToPlateEdge;

        // Group outputs.
        private ConnectionGroups.HoleFields _holes;
        private ConnectionGroups.BoltFields _bolts;
        private ConnectionGroups.FinishFields _finish;

        /// <summary>
        /// One instance serves three purposes: it places the plate, supplies the bolt catalog to
        /// PartSelectionForm, and provides the profile library used to read the source beam.
        /// </summary>
        private readonly ConnectionService _connectionService = new ConnectionService();
        /// <summary>
        /// The two faces are held by separate sessions, and both must have a selection before a
        /// preview is drawn or the command runs.
        /// </summary>
        private readonly PlanarFaceSelectionSession _sourceSession = new PlanarFaceSelectionSession();
        private readonly PlanarFaceSelectionSession _targetSession = new PlanarFaceSelectionSession();

        // Shape -- a glyph picker, since the shape is a fixed set.
        private RadioButton[] _shape;
        /// <summary>
        /// Enabled only for the Standard shape, but its value is still read and saved for every
        /// shape.
        /// </summary>
        private NumericUpDown _chamfer;
        private NumericUpDown _freeEndChamfer;
        private CheckBox _cutBeam;
        private NumericUpDown _beamGap;
        private CheckBox _extractHoles;

        /// <summary>
        /// The radio buttons are ordered like the GussetShape values, starting at 1, so index i
        /// maps to (GussetShape)(i + 1). For example, the third button checked gives value 3. If no
        /// button is checked, the result is Standard. RestoreLastUsed reverses this mapping.
        /// </summary>
        private GussetShape ReadShape()
        {
            for (int i = 0; i < _shape.Length; i++)
            {
                if (_shape[i].Checked) return (GussetShape)(i + 1);
            }
            return GussetShape.Standard;
        }
        /// <summary>
        /// Plates and bolts use separate named previews, so the bolt bodies can be emptied when
        /// bolts are off without touching the plate preview.
        /// </summary>
        private readonly TransientPreview _preview = TransientPreview.ForPlates("GalnoNiaGussetPreview");
        private readonly TransientPreview _boltPreview = TransientPreview.ForBolts("GalnoNiaGussetBoltPreview");
        /// <summary>
        /// Not readonly, because it is replaced by the PartSelectionForm result or by a restored
        /// copy. ReadOptions hands out a clone, so saved or placed options never share this
        /// instance.
        /// </summary>
        private BoltSelection _boltSelection = new BoltSelection();
        private readonly ToolTip _tips = new ToolTip();

        /// <summary>
        /// RestoreLastUsed writes into every group's controls, so it must run after all AddGroup
        /// calls. UpdateSelectionStatus runs last to fill the status note for the initial state.
        /// </summary>
        public GussetForm() : base("Gusset plate", 760)
        {
            // Both sessions share one selection handler, while each Stopped handler releases only
            // its own toggle.
            _sourceSession.SelectionChanged += (_, _) => OnSelectionChanged();
            _sourceSession.Stopped += (_, _) => ReleaseToggle(_sourceToggle, _sourceSession);
            _targetSession.SelectionChanged += (_, _) => OnSelectionChanged();
            _targetSession.Stopped += (_, _) => ReleaseToggle(_targetToggle, _targetSession);

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildSettingsGroup());
            AddGroup(BuildRowsGroup());
            AddGroup(BuildColumnsGroup());

            // Hole changes redraw the preview, because the diameter is part of the options read
            // there.
            _holes = ConnectionGroups.BuildHolesGroup(true, true);
            _holes.Changed += (_, _) => RefreshPreview();
            AddGroup(_holes.Group);

            _bolts = ConnectionGroups.BuildBoltsGroup(OnBoltsAssemble, false);
            _bolts.Changed += (_, _) => RefreshPreview();
            AddGroup(_bolts.Group);

            // The finish group is not wired to RefreshPreview; its material is read only in
            // ReadOptions. If loading the materials fails, the group gets an empty list.
            _finish = ConnectionGroups.BuildFinishGroup(LoadMaterials());
            AddGroup(_finish.Group);

            // Attaching happens only when an assembly is active; otherwise both previews stay
            // unattached.
            AttachPreview();
            RestoreLastUsed();
            UpdateSelectionStatus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The source session starts automatically once the dialog is visible. With
            // reportModally false, a start failure goes only to the status note.
            StartSession(_sourceSession, _sourceToggle, reportModally: false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both sessions and both previews are disposed on close, so neither a selection nor
            // transient bodies outlive the dialog.
            _sourceSession.Dispose();
            _targetSession.Dispose();
            _preview.Dispose();
            _boltPreview.Dispose();
            base.OnFormClosed(e);
        }

        protected override bool RunCommand()
        {
            if (!_sourceSession.HasSelection || !_targetSession.HasSelection)
            {
                ShowWarning("Pick the source face - the one to be bolted - and then the target face.");
                return false;
            }

            try
            {
                // Both sessions are stopped and both previews cleared before the options are read
                // and PlaceGusset runs. Placement therefore happens with no selection active and
                // no preview bodies shown.
                _sourceSession.Stop();
                _targetSession.Stop();
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();

                var options = ReadOptions();
                int placed = _connectionService.PlaceGusset(_sourceSession.SelectedFace, _targetSession.SelectedFace, options);

                // The picks are cleared and the source session restarted even when nothing was
                // placed, so the user can pick again right away. This restart reports any failure
                // modally.
                _sourceSession.ClearSelection();
                _targetSession.ClearSelection();
                UpdateSelectionStatus();

                StartSession(_sourceSession, _sourceToggle);

                // A count of zero plates counts as failure.
                if (placed == 0)
                {
                    ShowWarning("No plate could be placed.");
                    return false;
                }

                // Saving happens only after placed > 0, so an empty run or a thrown exception
                // leaves the remembered settings unchanged.
                DialogMemory.Save(MemoryKey, options);

                return true;
            }
            catch (Exception ex)
            {
                // If the exception comes from PlaceGusset, the sessions were already stopped and
                // are not restarted here, so the user re-checks a toggle to pick again.
                ShowWarning(ex.Message);
                return false;
            }
        }

        // --------------------------------------------------------------
        // Layout.
        // --------------------------------------------------------------

        private Control BuildSelectionGroup()
        {
            // Two toggle rows plus a status note.
            var group = DialogControls.CreateGroup("Selection",
                DialogControls.GroupHeight(rows: 2) + 38);

            // The source row is 0 and the target row 1. The note sits at row 2, and the extra 38
            // pixels of group height make room for its 32-pixel label.
            _sourceToggle = DialogControls.AddToggleRow(group, "Source face", 0);
            // Setting Checked from code, as StartSession and ReleaseToggle do, also raises this
            // event. StartSession's early return for an active session keeps that from starting a
            // session twice.
            _sourceToggle.CheckedChanged += (_, _) =>
                ToggleSession(_sourceSession, _sourceToggle, _targetToggle);

            _targetToggle = DialogControls.AddToggleRow(group, "Target face", 1);
            _targetToggle.CheckedChanged += (_, _) =>
                ToggleSession(_targetSession, _targetToggle, _sourceToggle);

            // Starts empty; UpdateSelectionStatus supplies the text.
            _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2, height: 32);

            return group;
        }

        private Control BuildSettingsGroup()
        {
            // Eight rows, indexed 0 to 7: shape, chamfer, thickness, top and bottom offsets,
            // free-end chamfer, cut beam and beam gap.
            var group = DialogControls.CreateGroup("Settings",
                DialogControls.GroupHeight(rows: 8));

            // A glyph for each option, so the plate shapes can be told
            // apart at a glance.
            _shape = DialogControls.AddGlyphChoiceRow(group, "Shape", 0, _tips, new (string, Image)[]
            {
                ("Type 1 - standard, tapered", DialogControls.GussetShapeIcon(DialogControls.GussetShapeGlyph.Standard)),
                ("Type 2 - compact", DialogControls.GussetShapeIcon(DialogControls.GussetShapeGlyph.Compact)),
                ("Type 3 - rectangular", DialogControls.GussetShapeIcon(DialogControls.GussetShapeGlyph.Rectangular))
            });
            // The handler reads _chamfer, which is assigned just below. It fires on user clicks
            // and in RestoreLastUsed, by which time every field exists.
            foreach (var shape in _shape)
            {
                shape.CheckedChanged += (_, _) =>
                {
                    _chamfer.Enabled = ReadShape() == GussetShape.Standard;
                    RefreshPreview();
                };
            }

            _chamfer = DialogControls.AddNumericRow(group, "Chamfer [mm]", 1, 0, 500, 1, 2);
            _chamfer.Value = 15m;
            _chamfer.ValueChanged += (_, _) => RefreshPreview();

            _thickness = DialogControls.AddNumericRow(group, "Thickness [mm]", 2, 1, 500, 1, 2);
            _thickness.Value = 10m;
            _thickness.ValueChanged += (_, _) => RefreshPreview();

            // Both offsets allow negative values, down to -2000, unlike the other millimetre
            // fields, which start at 0.
            _offsetTop = DialogControls.AddNumericRow(group, "Weld side out, top [mm]", 3, -2000, 2000, 1, 2);
            _offsetTop.Value = 20m;
            _offsetTop.ValueChanged += (_, _) => RefreshPreview();

            _offsetBottom = DialogControls.AddNumericRow(group, "Weld side out, bottom [mm]", 4, -2000, 2000, 1, 2);
            _offsetBottom.Value = 20m;
            _offsetBottom.ValueChanged += (_, _) => RefreshPreview();

            _freeEndChamfer = DialogControls.AddNumericRow(group, "Free end chamfer [mm]", 5, 0, 500, 1, 2);
            _freeEndChamfer.Value = 0m;
            _freeEndChamfer.ValueChanged += (_, _) => RefreshPreview();

            // The beam gap field follows this check box. It starts disabled to match the unchecked
            // default.
            _cutBeam = DialogControls.AddCheckRow(group, "Cut beam back", 6);
            _cutBeam.CheckedChanged += (_, _) =>
            {
                _beamGap.Enabled = _cutBeam.Checked;
                RefreshPreview();
            };

            _beamGap = DialogControls.AddNumericRow(group, "Beam gap [mm]", 7, 0, 500, 1, 2);
            _beamGap.Value = 10m;
            _beamGap.Enabled = false;
            _beamGap.ValueChanged += (_, _) => RefreshPreview();

            return group;
        }

        private Control BuildRowsGroup()
        {
            var group = DialogControls.CreateGroup("Rows",
                DialogControls.GroupHeight(rows: 4));

            // Extracting holes from the beam disables the pattern fields set below.
            _extractHoles = DialogControls.AddCheckRow(group, "Extract holes from beam", 0);
            _extractHoles.CheckedChanged += (_, _) =>
            {
                SetPatternEnabled(!_extractHoles.Checked);
                RefreshPreview();
            };

            _rowCount = DialogControls.AddNumericRow(group, "Row count", 1, 0, 50, 1, 0);
            _rowCount.Value = 1m;
            _rowCount.ValueChanged += (_, _) => RefreshPreview();

            _rowDistance = DialogControls.AddNumericRow(group, "Row distance [mm]", 2, 0, 2000, 1, 2);
            _rowDistance.Value = 70m;
            _rowDistance.ValueChanged += (_, _) => RefreshPreview();

            _rowToBeamEdge = DialogControls.AddNumericRow(group, "To beam edge [mm]", 3, 0, 2000, 1, 2);
            _rowToBeamEdge.Value = 50m;
            _rowToBeamEdge.ValueChanged += (_, _) => RefreshPreview();

            return group;
        }

        private Control BuildColumnsGroup()
        {
            var group = DialogControls.CreateGroup("Columns",
                DialogControls.GroupHeight(rows: 4) + 44);

            // With the default row count of 1, the default pattern has one row and two columns.
            _columnCount = DialogControls.AddNumericRow(group, "Column count", 0, 0, 50, 1, 0);
            _columnCount.Value = 2m;
            _columnCount.ValueChanged += (_, _) => RefreshPreview();

            _columnDistance = DialogControls.AddNumericRow(group, "Column distance [mm]", 1, 0, 2000, 1, 2);
            _columnDistance.Value = 70m;
            _columnDistance.ValueChanged += (_, _) => RefreshPreview();

            _columnToCutEdge = DialogControls.AddNumericRow(group, "To beam cut edge [mm]", 2, 0, 2000, 1, 2);
            _columnToCutEdge.Value = 60m;
            _columnToCutEdge.ValueChanged += (_, _) => RefreshPreview();

            _columnToPlateEdge = DialogControls.AddNumericRow(group, "To plate edge [mm]", 3, 0, 2000, 1, 2);
            _columnToPlateEdge.Value = 40m;
            _columnToPlateEdge.ValueChanged += (_, _) => RefreshPreview();

            DialogControls.AddNote(group,
                "These three set the plate's reach: the hole pattern is what sizes a gusset.",
                DialogControls.RowTop(4) + 2, height: 36);

            return group;
        }

        // Extracting the holes from the beam replaces the pattern, so its
        // fields are disabled while that is checked.
        private void SetPatternEnabled(bool enabled)
        {
            // _columnToPlateEdge is not in this list, so it stays editable while holes are
            // extracted.
            _rowCount.Enabled = enabled;
            _rowDistance.Enabled = enabled;
            _rowToBeamEdge.Enabled = enabled;
            _columnCount.Enabled = enabled;
            _columnDistance.Enabled = enabled;
            _columnToCutEdge.Enabled = enabled;
        }

        // --------------------------------------------------------------
        // Options read / restore.
        // --------------------------------------------------------------

        private GussetOptions ReadOptions()
        {
            // Takes a snapshot of the controls, used by RunCommand, RefreshPreview and
            // OnBoltsAssemble. Decimal values become double, and the two counts are cast to int.
            // The bolt selection is cloned so the snapshot does not change when _boltSelection is
            // later replaced.
            return new GussetOptions
            {
                Shape = ReadShape(),
                ChamferMm = (double)_chamfer.Value,
                FreeEndChamferMm = (double)_freeEndChamfer.Value,
                CutBeam = _cutBeam.Checked,
                BeamGapMm = (double)_beamGap.Value,
                ExtractHoles = _extractHoles.Checked,
                ThicknessMm = (double)_thickness.Value,
                OffsetTopMm = (double)_offsetTop.Value,
                OffsetBottomMm = (double)_offsetBottom.Value,
                RowCount = (int)_rowCount.Value,
                RowDistanceMm = (double)_rowDistance.Value,
                RowToBeamEdgeMm = (double)_rowToBeamEdge.Value,
                ColumnCount = (int)_columnCount.Value,
                ColumnDistanceMm = (double)_columnDistance.Value,
                ColumnToBeamCutEdgeMm = (double)_columnToCutEdge.Value,
                ColumnToPlateEdgeMm = (double)_columnToPlateEdge.Value,
                HoleDiameterMm = (double)_holes.Diameter.Value,
                DrillMember = _holes.Propagate.Checked,
                PlaceBolts = _bolts.PlaceBolts.Checked,
                FlipBolts = _bolts.FlipDirection.Checked,
                BoltSelection = _boltSelection.Clone(),
                MaterialName = _finish.SelectedMaterial
            };
        }

        private void RestoreLastUsed()
        {
            var saved = DialogMemory.Load<GussetOptions>(MemoryKey);
            // With nothing saved, the defaults set while building the groups stay in place.
            if (saved == null) return;

            // The shape number is clamped into the button range. With three buttons, a saved 3
            // selects index 2, a saved 0 selects index 0, and a saved 7 selects index 2.
            int shapeIndex = Math.Min(_shape.Length - 1, Math.Max(0, (int)saved.Shape - 1));
            _shape[shapeIndex].Checked = true;

            // Each saved number is clamped because NumericUpDown.Value throws when set outside
            // Minimum..Maximum. For example, a saved thickness of 0 becomes 1. Each assignment
            // raises ValueChanged, but RefreshPreview returns early while no faces are picked.
            _chamfer.Value = Clamp(_chamfer, (decimal)saved.ChamferMm);
            _freeEndChamfer.Value = Clamp(_freeEndChamfer, (decimal)saved.FreeEndChamferMm);

            // The handler for _cutBeam enables the gap only when Checked actually changes, so the
            // gap's enabled state is set explicitly as well.
            _cutBeam.Checked = saved.CutBeam;
            _beamGap.Value = Clamp(_beamGap, (decimal)saved.BeamGapMm);
            _beamGap.Enabled = saved.CutBeam;

            // Likewise, the pattern fields are set explicitly in case Checked does not change.
            _extractHoles.Checked = saved.ExtractHoles;
            SetPatternEnabled(!saved.ExtractHoles);

            _thickness.Value = Clamp(_thickness, (decimal)saved.ThicknessMm);
            _offsetTop.Value = Clamp(_offsetTop, (decimal)saved.OffsetTopMm);
            _offsetBottom.Value = Clamp(_offsetBottom, (decimal)saved.OffsetBottomMm);

            // The saved int converts implicitly to decimal before clamping.
            _rowCount.Value = Clamp(_rowCount, saved.RowCount);
            _rowDistance.Value = Clamp(_rowDistance, (decimal)saved.RowDistanceMm);
            _rowToBeamEdge.Value = Clamp(_rowToBeamEdge, (decimal)saved.RowToBeamEdgeMm);

            _columnCount.Value = Clamp(_columnCount, saved.ColumnCount);
            _columnDistance.Value = Clamp(_columnDistance, (decimal)saved.ColumnDistanceMm);
            _columnToCutEdge.Value = Clamp(_columnToCutEdge, (decimal)saved.ColumnToBeamCutEdgeMm);
            _columnToPlateEdge.Value = Clamp(_columnToPlateEdge, (decimal)saved.ColumnToPlateEdgeMm);

            _holes.Diameter.Value = Clamp(_holes.Diameter, (decimal)saved.HoleDiameterMm);
            _holes.Propagate.Checked = saved.DrillMember;
            // The two bolt options are always set as opposites, derived from the single saved
            // flag.
            _bolts.PlaceBolts.Checked = saved.PlaceBolts;
            _bolts.HolesOnly.Checked = !saved.PlaceBolts;
            _bolts.FlipDirection.Checked = saved.FlipBolts;
            // Cloning keeps later edits from changing the loaded object. A null saved selection
            // falls back to a new, empty one.
            _boltSelection = saved.BoltSelection?.Clone() ?? new BoltSelection();
            _finish.Select(saved.MaterialName);
        }

        private static decimal Clamp(NumericUpDown field, decimal value)
        {
            // Limits value to the field's range. For a field from 0 to 500, 620 becomes 500 and -5
            // becomes 0.
            return Math.Max(field.Minimum, Math.Min(field.Maximum, value));
        }

        // --------------------------------------------------------------
        // Events.
        // --------------------------------------------------------------

        private void OnBoltsAssemble(object sender, EventArgs e)
        {
            try
            {
                // Passes the current thickness and hole diameter to the part picker. The selection
                // is replaced only on OK, so Cancel keeps the previous bolts.
                var options = ReadOptions();
                using var dialog = new PartSelectionForm(_connectionService.Bolts, _boltSelection,
                    options.ThicknessMm, options.HoleDiameterMm);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _boltSelection = dialog.Selection;
                    RefreshPreview();
                }
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
            }
        }

        private void OnSelectionChanged()
        {
            UpdateSelectionStatus();
            RefreshPreview();
            // Moves on to the target face only while the source session is still active, has a
            // face, and no target is picked yet. BeginInvoke posts the check so it runs after this
            // selection callback returns. Checking the target toggle then unchecks the source
            // toggle, which stops the source session through ToggleSession.
            if (_sourceSession.IsActive && _sourceSession.HasSelection && !_targetSession.HasSelection)
            {
                // Once the source face is picked, move on to the target face.
                BeginInvoke(new Action(() => _targetToggle.Checked = true));
            }
        }

        // --------------------------------------------------------------
        // Preview / selection helpers.
        // --------------------------------------------------------------

        private void RefreshPreview()
        {
            // No preview is drawn until both faces are picked.
            if (!_sourceSession.HasSelection || !_targetSession.HasSelection)
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                return;
            }

            try
            {
                var options = ReadOptions();

                // ReadSourceBeam may return null, and that null is passed to the geometry as is.
                var placement = GussetGeometry.Compute(_sourceSession.SelectedFace,
                    _targetSession.SelectedFace, options, ReadSourceBeam());

                _preview.Show(PlatePreviewBodyBuilder.Create(placement));
                // When bolts are off, the bolt preview is shown with no bodies, which empties it.
                _boltPreview.Show(options.PlaceBolts
                    ? BoltPreviewBodyBuilder.Create(placement, options.FlipBolts)
                    : Enumerable.Empty<SurfaceBody>());

                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                // A geometry error clears both previews and shows its message in red. The next
                // successful refresh restores the normal status text.
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                UpdateSelectionStatus(ex.Message);
            }
        }

        // The frame member that owns the source face, if any.
        private PlacedBeam ReadSourceBeam()
        {
            try
            {
                // Only a FaceProxy carries a containing occurrence; any other selected object
                // yields no beam.
                if (!(_sourceSession.SelectedFace is FaceProxy face)) return null;
                var occurrence = face.ContainingOccurrence;
                if (occurrence == null) return null;

                // The occurrence itself is used if it is a frame member; otherwise WeldmentService
                // looks up a member. Any exception also yields null, so the preview is then
                // computed without a beam.
                var member = FrameStructureService.IsMember(occurrence)
                    ? occurrence
                    : WeldmentService.TryGetMember(occurrence);
                return member != null && PlacedBeam.TryRead(member, _connectionService.ProfileLibrary, out var beam)
                    ? beam
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private void AttachPreview()
        {
            try
            {
                // Transient previews are attached only to an assembly document.
                if (GalnoNia.Core.AddInContext.App.ActiveDocument is AssemblyDocument assembly)
                {
                    _preview.Attach(assembly);
                    _boltPreview.Attach(assembly);
                }
            }
            catch
            {
                // No active assembly - the preview simply stays off.
            }
        }

        private void ToggleSession(
            InventorSelectionSession session,
            CheckBox toggle,
            CheckBox other)
        {
            // Unchecking a toggle stops its session. This branch also runs when StartSession
            // unchecks a toggle after a failed start.
            if (!toggle.Checked)
            {
                session.Stop();
                UpdateSelectionStatus();
                return;
            }

            // Unchecking the other toggle first stops the other session through its own handler.
            // Only then does this session start, so at most one session is picked from at a time.
            other.Checked = false;
            StartSession(session, toggle);
        }

        private void StartSession(
            InventorSelectionSession session,
            CheckBox toggle,
            bool reportModally = true)
        {
            // An already active session is left as it is, which makes repeated Checked changes
            // harmless.
            if (session.IsActive) return;

            try
            {
                session.Start();
                // The toggle is set here for the auto-start in OnShown and the restart in
                // RunCommand, where it may not be checked yet.
                toggle.Checked = true;
                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                // Unchecking the toggle raises its handler, which calls Stop on the session that
                // failed to start.
                toggle.Checked = false;
                if (reportModally)
                {
                    // A modal warning here would block OnShown before
                    // the dialog is even visible, so only the auto-start
                    // path stays silent and reports in the note instead.
                    ShowWarning(ex.Message);
                }
                UpdateSelectionStatus(ex.Message);
            }
        }

        private void ReleaseToggle(CheckBox toggle, InventorSelectionSession session)
        {
            // BeginInvoke needs a live window handle, so the posted update is skipped while the
            // form is disposing, disposed, or not yet created.
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            // The toggle change is posted, so it runs outside the session's own Stopped callback.
            // A session started again meanwhile (a run with "+") keeps its toggle on.
            BeginInvoke(new Action(() =>
            {
                // An already active session means it was started again before this posted update
                // ran.
                if (session.IsActive) return;
                toggle.Checked = false;
                UpdateSelectionStatus();
            }));
        }

        private void UpdateSelectionStatus(string message = null)
        {
            // Returns quietly if the note label has not been created yet.
            if (_selectionStatus == null) return;

            // A non-empty message takes priority over the selection summary.
            if (!string.IsNullOrEmpty(message))
            {
                _selectionStatus.ForeColor = System.Drawing.Color.Firebrick;
                _selectionStatus.Text = message;
                return;
            }

            var source = _sourceSession.HasSelection ? "source face" : "no source face";
            var target = _targetSession.HasSelection ? "target face" : "no target face";

            _selectionStatus.ForeColor = System.Drawing.Color.DimGray;
            _selectionStatus.Text = $"Selected: {source}, {target}.";
        }

        private static IEnumerable<string> LoadMaterials()
        {
            // If materials cannot be read, an empty list is returned, and the dialog still opens.
            try { return new MaterialService().GetAvailableMaterialNames(); }
            catch { return Array.Empty<string>(); }
        }
    }
}
