/*
 * Runs a Windows Forms dialog that places a baseplate, with optional bolts and a shear stub, at
 * the foot of a column in an Inventor assembly. Two selection sessions pick the column and an
 * optional planar face, and at most one is meant to run at a time. Each selection change and each
 * input change calls RefreshPreview, which reads every control through ReadOptions and redraws
 * transient plate and bolt bodies from BaseplateGeometry.Compute. RunCommand passes the same
 * options to ConnectionService.PlaceBaseplate, then restarts column picking for the next column.
 * After a successful placement the options are saved under one key, and RestoreLastUsed refills
 * the controls from them when the dialog next opens.
 */
namespace GalnoNia.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

/// <summary>
/// The baseplate, on its own, off a column's foot. Pick the column, then
/// optionally a face to read the base plane from — a face of the base below,
/// or the plate's own underside to stack one on another. With no face picked,
/// the foot is read off the column itself.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BaseplateForm : ConnectionDialogBase
{
    /// <summary>
    /// Key under which RunCommand saves the options after a successful placement and
    /// RestoreLastUsed reads them back.
    /// </summary>
    private const string MemoryKey = "Baseplate";

    /// <summary>
    /// Mirrors whether each selection session is running. Checking one toggle starts its session
    /// and unchecks the other one.
    /// </summary>
    private CheckBox _beamToggle = null!;
    private CheckBox _faceToggle = null!;
    private Label _selectionStatus = null!;

    private CheckBox _switchEnd = null!;
    private CheckBox _switchOffset = null!;
    private NumericUpDown _offset = null!;
    private CheckBox _manualAngle = null!;
    private NumericUpDown _angle = null!;
    private CheckBox _doublePlate = null!;

    /// <summary>
    /// Shared groups built by ConnectionGroups. Their Changed events, wired in the constructor,
    /// redraw the preview.
    /// </summary>
    private ConnectionGroups.PlateFields _plate = null!;
    private ConnectionGroups.HoleFields _holes = null!;
    private ConnectionGroups.BoltFields _bolts = null!;
    private ConnectionGroups.FinishFields _finish = null!;

    private CheckBox _stubEnabled = null!;
    private ComboBox _stubSeries = null!;
    private ComboBox _stubSize = null!;
    private NumericUpDown _stubLength = null!;
    private NumericUpDown _stubOffsetX = null!;
    private NumericUpDown _stubOffsetY = null!;
    private NumericUpDown _stubRotation = null!;

    private readonly ConnectionService _connectionService = new();
    private readonly BeamMemberSelectionSession _beamSession = new();
    private readonly PlanarFaceSelectionSession _faceSession = new();
    /// <summary>
    /// Plate and bolt previews are kept apart so the bolts can be emptied on their own when bolts
    /// are switched off.
    /// </summary>
    private readonly TransientPreview _preview = TransientPreview.ForPlates("GalnoNiaBaseplatePreview");
    private readonly TransientPreview _boltPreview = TransientPreview.ForBolts("GalnoNiaBaseplateBoltPreview");
    /// <summary>
    /// Filled from PartSelectionForm rather than from a control. It is cloned into each options
    /// object, so saved or previewed options never share this instance.
    /// </summary>
    private BoltSelection _boltSelection = new();

    public BaseplateForm() : base("Baseplate", 700)
    {
        // A Stopped event from either session releases its toggle through ReleaseToggle.
        _beamSession.SelectionChanged += (_, _) => OnSelectionChanged();
        _beamSession.Stopped += (_, _) => ReleaseToggle(_beamToggle, _beamSession);
        _faceSession.SelectionChanged += (_, _) => OnSelectionChanged();
        _faceSession.Stopped += (_, _) => ReleaseToggle(_faceToggle, _faceSession);

        AddGroup(BuildSelectionGroup());
        AddGroup(BuildPlacementGroup());

        _plate = ConnectionGroups.BuildPlateGroup("First plate");
        _plate.Changed += (_, _) => RefreshPreview();
        AddGroup(_plate.Group);

        _holes = ConnectionGroups.BuildHolesGroup(true, true);
        _holes.Changed += (_, _) => RefreshPreview();
        AddGroup(_holes.Group);

        _bolts = ConnectionGroups.BuildBoltsGroup(OnBoltsAssemble, false);
        _bolts.Changed += (_, _) => RefreshPreview();
        AddGroup(_bolts.Group);

        _finish = ConnectionGroups.BuildFinishGroup(LoadMaterials());
        AddGroup(_finish.Group);

        AddGroup(BuildShearStubGroup());

        AttachPreview();
        // Runs after every group exists because it writes into all of them. The change events it
        // raises reach RefreshPreview, which only clears the previews while no column is picked.
        RestoreLastUsed();
        UpdateSelectionStatus();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Column picking starts as soon as the dialog appears. A failure here goes only to the
        // status note, not to a message box.
        StartSession(_beamSession, _beamToggle, reportModally: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _beamSession.Dispose();
        _faceSession.Dispose();
        _preview.Dispose();
        _boltPreview.Dispose();
        base.OnFormClosed(e);
    }

    protected override bool RunCommand()
    {
        var member = _beamSession.SelectedMembers.FirstOrDefault();
        if (member is null)
        {
            ShowWarning("Pick the column the plate belongs to.");
            return false;
        }

        // For example, bolts switched on with 0 rows or 0 columns of holes stops here and nothing
        // is placed.
        if (_bolts.PlaceBolts.Checked && ((int)_holes.RowCount.Value <= 0 || (int)_holes.ColumnCount.Value <= 0))
        {
            ShowWarning("Bolts need holes to go through. Set the rows and columns in Holes, or choose \"Create holes only\" to place the plate on its own.");
            return false;
        }

        try
        {
            // Both sessions are stopped and both previews cleared before the model is changed.
            _beamSession.Stop();
            _faceSession.Stop();
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();

            var options = ReadOptions();
            var count = _connectionService.PlaceBaseplate(member, _faceSession.SelectedFace, options);
            // Selections are cleared and column picking restarts even when no plate was placed, so
            // the dialog is ready for another column.
            _beamSession.ClearSelection();
            _faceSession.ClearSelection();
            UpdateSelectionStatus();
            StartSession(_beamSession, _beamToggle);

            // A count of zero counts as failure, and the options are not saved.
            if (count == 0)
            {
                ShowWarning("No plate could be placed.");
                return false;
            }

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
        // Height covers the two toggle rows plus the two-line status note below them.
        var group = DialogControls.CreateGroup("Select column", DialogControls.GroupHeight(2) + 38);
        _beamToggle = DialogControls.AddToggleRow(group, "Column", 0);
        _beamToggle.CheckedChanged += (_, _) => ToggleSession(_beamSession, _beamToggle, _faceToggle);
        _faceToggle = DialogControls.AddToggleRow(group, "Face (optional)", 1);
        _faceToggle.CheckedChanged += (_, _) => ToggleSession(_faceSession, _faceToggle, _beamToggle);
        _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2, height: 32);
        return group;
    }

    private Control BuildPlacementGroup()
    {
        var group = DialogControls.CreateGroup("Placement", DialogControls.GroupHeight(6) + 56);
        _switchEnd = DialogControls.AddCheckRow(group, "Switch beam end", 0, false);
        _switchEnd.CheckedChanged += (_, _) => RefreshPreview();
        _switchOffset = DialogControls.AddCheckRow(group, "Switch Offset-Direction", 1, false);
        _switchOffset.CheckedChanged += (_, _) => RefreshPreview();
        _offset = DialogControls.AddNumericRow(group, "Offset [mm]", 2, 0m, 10000m, 1m, 2);
        _offset.ValueChanged += (_, _) => RefreshPreview();
        _manualAngle = DialogControls.AddCheckRow(group, "Use manual angle", 3, false);
        _angle = DialogControls.AddNumericRow(group, "Angle [deg]", 4, -180m, 180m, 5m, 1);
        _angle.ValueChanged += (_, _) => RefreshPreview();
        _doublePlate = DialogControls.AddCheckRow(group, "Doubleplate", 5, false);
        _doublePlate.CheckedChanged += (_, _) => RefreshPreview();
        // This handler is attached after _angle exists. The following SetRowEnabled call greys out
        // the angle row for the unchecked default.
        _manualAngle.CheckedChanged += (_, _) =>
        {
            DialogControls.SetRowEnabled(_angle, _manualAngle.Checked);
            RefreshPreview();
        };
        DialogControls.SetRowEnabled(_angle, _manualAngle.Checked);
        DialogControls.AddNote(group, "The foot is found from the model's up direction. Offset moves the plate and takes the column's length with it.", DialogControls.RowTop(6) + 2, height: 48);
        return group;
    }

    /// <summary>
    /// Takes a snapshot of every control, used by RunCommand, RefreshPreview and OnBoltsAssemble. A
    /// stub with no series or size selected gets empty strings for family id and designation.
    /// </summary>
    private BaseplateOptions ReadOptions() => new()
    {
        SwitchBeamEnd = _switchEnd.Checked,
        SwitchOffsetDirection = _switchOffset.Checked,
        OffsetMm = (double)_offset.Value,
        UseManualAngle = _manualAngle.Checked,
        ManualAngleDeg = (double)_angle.Value,
        PlaceShearStub = _stubEnabled.Checked,
        ShearStubFamilyId = (_stubSeries.SelectedItem as FamilyItem)?.Id ?? string.Empty,
        ShearStubDesignation = _stubSize.SelectedItem as string ?? string.Empty,
        ShearStubLengthMm = (double)_stubLength.Value,
        ShearStubOffsetXMm = (double)_stubOffsetX.Value,
        ShearStubOffsetYMm = (double)_stubOffsetY.Value,
        ShearStubRotationDeg = (double)_stubRotation.Value,
        Plate = new EndplateOptions
        {
            LeftDistanceMm = (double)_plate.Left.Value,
            RightDistanceMm = (double)_plate.Right.Value,
            UpperDistanceMm = (double)_plate.Top.Value,
            LowerDistanceMm = (double)_plate.Bottom.Value,
            ThicknessMm = (double)_plate.Thickness.Value,
            RotationDeg = (double)_plate.Angle.Value,
            DoublePlate = _doublePlate.Checked,

            HoleDiameterMm = (double)_holes.Diameter.Value,
            RowCount = (int)_holes.RowCount.Value,
            FirstRowOffsetMm = (double)_holes.FirstRowOffset.Value,
            RowSpacingMm = (double)_holes.RowSpacing.Value,
            ColumnCount = (int)_holes.ColumnCount.Value,
            ColumnSpacingMm = (double)_holes.ColumnSpacing.Value,

            PlaceBolts = _bolts.PlaceBolts.Checked,
            FlipBolts = _bolts.FlipDirection.Checked,
            BoltSelection = _boltSelection.Clone(),
            MaterialName = _finish.SelectedMaterial
        }
    };

    /// <summary>
    /// Leaves the defaults in place when nothing is saved or the saved options have no Plate
    /// section.
    /// </summary>
    private void RestoreLastUsed()
    {
        var saved = DialogMemory.Load<BaseplateOptions>(MemoryKey);
        if (saved?.Plate is null) return;

        _switchEnd.Checked = saved.SwitchBeamEnd;
        _switchOffset.Checked = saved.SwitchOffsetDirection;
        // Saved numbers are clamped into each control's range, because setting NumericUpDown.Value
        // outside Minimum..Maximum throws. A saved offset of -5, for example, becomes 0.
        _offset.Value = Clamp(_offset, (decimal)saved.OffsetMm);
        _manualAngle.Checked = saved.UseManualAngle;
        _angle.Value = Clamp(_angle, (decimal)saved.ManualAngleDeg);
        _doublePlate.Checked = saved.Plate.DoublePlate;

        _plate.Apply(saved.Plate);
        _holes.Apply(saved.Plate);
        _finish.Select(saved.Plate.MaterialName);

        _bolts.PlaceBolts.Checked = saved.Plate.PlaceBolts;
        // Holes-only is set to the opposite of PlaceBolts, so exactly one of the two shows as
        // chosen.
        _bolts.HolesOnly.Checked = !saved.Plate.PlaceBolts;
        _bolts.FlipDirection.Checked = saved.Plate.FlipBolts;
        _boltSelection = saved.Plate.BoltSelection?.Clone() ?? new BoltSelection();

        _stubEnabled.Checked = saved.PlaceShearStub;
        _stubLength.Value = Clamp(_stubLength, (decimal)saved.ShearStubLengthMm);
        _stubOffsetX.Value = Clamp(_stubOffsetX, (decimal)saved.ShearStubOffsetXMm);
        _stubOffsetY.Value = Clamp(_stubOffsetY, (decimal)saved.ShearStubOffsetYMm);
        _stubRotation.Value = Clamp(_stubRotation, (decimal)saved.ShearStubRotationDeg);
        // Comes last because selecting the series refills the size list, and only then can the
        // saved designation be found.
        SelectStub(saved.ShearStubFamilyId, saved.ShearStubDesignation);
    }

    private Control BuildShearStubGroup()
    {
        var group = DialogControls.CreateGroup("Shear stub", DialogControls.GroupHeight(7) + 32);
        _stubEnabled = DialogControls.AddCheckRow(group, "Place shear stub", 0, false);
        _stubSeries = DialogControls.AddComboRow(group, "Series", 1);
        _stubSize = DialogControls.AddComboRow(group, "Size", 2);
        // The length range starts at 1 mm, and 140 mm is the default until RestoreLastUsed
        // overrides it.
        _stubLength = DialogControls.AddNumericRow(group, "Length [mm]", 3, 1m, 5000m, 1m, 2);
        _stubLength.Value = 140m;
        _stubOffsetX = DialogControls.AddNumericRow(group, "Offset X [mm]", 4, -5000m, 5000m, 1m, 2);
        _stubOffsetY = DialogControls.AddNumericRow(group, "Offset Y [mm]", 5, -5000m, 5000m, 1m, 2);
        _stubRotation = DialogControls.AddNumericRow(group, "Rotation [deg]", 6, -180m, 180m, 15m, 1);
        foreach (var family in _connectionService.ProfileLibrary.GetFamilies())
            _stubSeries.Items.Add(new FamilyItem(family));

        // Attached before index 0 is selected, so the size list is filled for the first series
        // straight away.
        _stubSeries.SelectedIndexChanged += (_, _) => ReloadStubSizes();
        if (_stubSeries.Items.Count > 0) _stubSeries.SelectedIndex = 0;
        _stubEnabled.CheckedChanged += (_, _) => SyncStub();
        // Applies the initial disabled state, since the stub checkbox starts unchecked.
        SyncStub();
        DialogControls.AddNote(group, "Welded under the plate, pointing away from the column.", DialogControls.RowTop(7) + 2, height: 32);
        return group;
    }

    private void SyncStub()
    {
        foreach (var control in new Control[] { _stubSeries, _stubSize, _stubLength, _stubOffsetX, _stubOffsetY, _stubRotation })
            DialogControls.SetRowEnabled(control, _stubEnabled.Checked);
    }

    /// <summary>
    /// Refills the size list from the selected series and selects its first size. With no series
    /// selected the list stays empty.
    /// </summary>
    private void ReloadStubSizes()
    {
        _stubSize.Items.Clear();
        if (_stubSeries.SelectedItem is not FamilyItem item) return;
        foreach (var size in item.Family.Sizes) _stubSize.Items.Add(size.Designation);
        if (_stubSize.Items.Count > 0) _stubSize.SelectedIndex = 0;
    }

    /// <summary>
    /// A blank family id keeps the current choice. An id matches case-insensitively. If the id or
    /// the designation is not found, that combo keeps whatever it already shows.
    /// </summary>
    private void SelectStub(string familyId, string designation)
    {
        if (string.IsNullOrWhiteSpace(familyId)) return;
        for (var i = 0; i < _stubSeries.Items.Count; i++)
        {
            if (_stubSeries.Items[i] is FamilyItem item
                && string.Equals(item.Id, familyId, StringComparison.OrdinalIgnoreCase))
            {
                _stubSeries.SelectedIndex = i;
                break;
            }
        }

        var index = _stubSize.Items.IndexOf(designation);
        if (index >= 0) _stubSize.SelectedIndex = index;
    }

    /// <summary>
    /// Limits a value to the field's range. Angle runs from -180 to 180, so 200 becomes 180.
    /// </summary>
    private static decimal Clamp(NumericUpDown field, decimal value)
        => Math.Max(field.Minimum, Math.Min(field.Maximum, value));

    /// <summary>
    /// The bolt picker, with the row lengths filtered to the stack of plate this
    /// baseplate makes. Reads the current dialog state each time the button is
    /// pressed, so a doubleplate changes the grip the list offers without
    /// reopening.
    /// </summary>
    private void OnBoltsAssemble(object? sender, EventArgs e)
    {
        try
        {
            var options = ReadOptions();
            // Grip passed to the bolt picker: a 20 mm plate gives 20, or 40 with Doubleplate
            // checked.
            var stack = options.Plate.DoublePlate ? 2.0 * options.Plate.ThicknessMm : options.Plate.ThicknessMm;
            using var form = new PartSelectionForm(_connectionService.Bolts, _boltSelection, stack, options.Plate.HoleDiameterMm);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // Only OK replaces the selection. Cancel keeps the previous bolts.
                _boltSelection = form.Selection;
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
    }

    private void RefreshPreview()
    {
        // Only the first picked member is previewed, matching RunCommand.
        var member = _beamSession.SelectedMembers.FirstOrDefault();
        if (member is null)
        {
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();
            return;
        }

        try
        {
            // A member that PlacedBeam cannot read from the profile library gets no preview, and the
            // reason is shown in the status note.
            if (!PlacedBeam.TryRead(member, _connectionService.ProfileLibrary, out var beam))
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                UpdateSelectionStatus("That column was not created with GalnoNia.");
                return;
            }
            var options = ReadOptions();
            var placement = BaseplateGeometry.Compute(beam, _faceSession.SelectedFace, options);
            _preview.Show(PlatePreviewBodyBuilder.Create(placement));

            // With bolts off, an empty body set is shown so earlier bolts disappear.
            _boltPreview.Show(options.Plate.PlaceBolts
                ? BoltPreviewBodyBuilder.Create(placement, options.Plate.FlipBolts)
                : Enumerable.Empty<SurfaceBody>());

            // Passing null returns the note to the plain selection summary.
            UpdateSelectionStatus(placement.SpacingWasReduced ? "The hole spacing does not fit this plate and has been reduced." : null);
        }
        catch (Exception ex)
        {
            // Any failure in reading or computing clears both previews, and the message goes to
            // the status note instead of a dialog.
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();
            UpdateSelectionStatus(ex.Message);
        }
    }

    private void AttachPreview()
    {
        try
        {
            // Previews attach only when the active document is an assembly. Otherwise, or on any
            // error, the dialog opens without a preview.
            if (AddInContext.App.ActiveDocument is AssemblyDocument doc)
            {
                _preview.Attach(doc);
                _boltPreview.Attach(doc);
            }
        }
        catch
        {
        }
    }

    private void ToggleSession(InventorSelectionSession session, CheckBox toggle, CheckBox other)
    {
        if (!toggle.Checked)
        {
            session.Stop();
            UpdateSelectionStatus();
            return;
        }
        // Unchecking the other toggle raises its CheckedChanged, which stops that session here, so
        // two sessions never pick at once.
        other.Checked = false;
        StartSession(session, toggle);
    }

    private void StartSession(InventorSelectionSession session, CheckBox toggle, bool reportModally = true)
    {
        // Setting toggle.Checked below re-enters through ToggleSession. This guard keeps that
        // re-entry from starting the session a second time.
        if (session.IsActive) return;
        try
        {
            session.Start();
            toggle.Checked = true;
            UpdateSelectionStatus();
        }
        catch (Exception ex)
        {
            // Unchecking on failure goes back through ToggleSession, which stops the session that
            // failed to start.
            toggle.Checked = false;
            if (reportModally) ShowWarning(ex.Message);
            UpdateSelectionStatus(ex.Message);
        }
    }

    /// <summary>
    /// Releases a toggle when Inventor ends its session. Marshalled onto the form
    /// thread because the session's Stopped event is raised from an Inventor event.
    /// </summary>
    private void ReleaseToggle(CheckBox toggle, InventorSelectionSession session)
    {
        // BeginInvoke needs a live window handle, so a toggle released during or after closing is
        // ignored.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            // A session started again meanwhile (a run with "+") keeps its toggle on. Unchecking
            // raises CheckedChanged, which reaches ToggleSession and calls Stop on a session that
            // has already stopped.
            if (session.IsActive) return;
            toggle.Checked = false;
            UpdateSelectionStatus();
        }));
    }

    private void UpdateSelectionStatus(string? message = null)
    {
        // Returns without change until the selection group has created the label.
        if (_selectionStatus is null) return;
        if (!string.IsNullOrEmpty(message))
        {
            _selectionStatus.ForeColor = System.Drawing.Color.Firebrick;
            _selectionStatus.Text = message;
            return;
        }

        // With no message, this shows a summary such as "Selected: column, no face." in grey. Any
        // message is shown in red instead.
        var beam = _beamSession.SelectedMembers.Count > 0 ? "column" : "no column";
        var face = _faceSession.HasSelection ? "face" : "no face";
        _selectionStatus.ForeColor = System.Drawing.Color.DimGray;
        _selectionStatus.Text = $"Selected: {beam}, {face}.";
    }

    private static IEnumerable<string> LoadMaterials()
    {
        // An error while listing materials leaves the finish list empty instead of stopping the
        // dialog from opening.
        try { return new MaterialService().GetAvailableMaterialNames(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Wraps a profile family so the combo shows its Name through ToString, while Id is used for
    /// saving and for matching in SelectStub.
    /// </summary>
    private sealed class FamilyItem
    {
        public FamilyItem(SteelProfileFamily family) => Family = family;
        public SteelProfileFamily Family { get; }
        public string Id => Family.Id;
        public override string ToString() => Family.Name;
    }
}
