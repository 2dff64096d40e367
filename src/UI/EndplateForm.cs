/*
 * A Windows Forms dialog that places an end plate on a beam where it meets a picked planar face in
 * the active Inventor assembly. Two selection sessions, one for the beam and one for the face,
 * feed a live transient preview of the plate, its bolts and a highlight of the chosen beam. The
 * form's fields are read into an EndplateOptions snapshot by ReadOptions and written back by
 * ApplyOptions, the path used by presets, catalogue standards and the last-used memory. While code
 * is writing fields, _applyingDefaults is set so change handlers do not treat those writes as user
 * edits. Once _userCustomizedPlate is set, the per-beam smart defaults stop overwriting the
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

[SupportedOSPlatform("windows")]
public sealed class EndplateForm : ConnectionDialogBase
{
    /// <summary>
    /// Does more than place plates: its ProfileLibrary is used to read beams for defaults and
    /// preview, and its Bolts catalogue feeds the fastener picker.
    /// </summary>
    private readonly ConnectionService _connectionService = new ConnectionService();
    private readonly EndplatePresetService _presetService = new EndplatePresetService();
    /// <summary>
    /// The beam and face sessions are made mutually exclusive by their toggles, and both report to
    /// OnSelectionChanged.
    /// </summary>
    private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();
    private readonly PlanarFaceSelectionSession _faceSession = new PlanarFaceSelectionSession();
    /// <summary>
    /// The three previews are attached to the active assembly in AttachPreview, cleared before the
    /// real plate is created, and disposed when the form closes.
    /// </summary>
    private readonly TransientPreview _preview = TransientPreview.ForPlates("GalnoNiaEndplatePreview");
    private readonly TransientPreview _boltPreview = TransientPreview.ForBolts("GalnoNiaEndplateBoltPreview");
    /// <summary>
    /// A separate preview so the beam highlight can be cleared or redrawn without touching the
    /// plate and bolt bodies.
    /// </summary>
    private readonly TransientPreview _beamHighlight = new TransientPreview(
        "GalnoNiaEndplateBeamHighlight", "GalnoNia Preview (Green)", null, 0.55);

    private CheckBox _beamToggle;
    private CheckBox _faceToggle;
    private Label _selectionStatus;
    private CheckBox _doublePlate;
    private NumericUpDown _gap;
    private ConnectionGroups.PresetFields _presets;
    private ConnectionGroups.PlateFields _plate;
    private ConnectionGroups.HoleFields _holes;
    private ConnectionGroups.BoltFields _bolts;
    private ConnectionGroups.FinishFields _finish;

    /// <summary>
    /// An incomplete selection means the fastener stack is left to be resolved from the hole size.
    /// It is cloned on every read and apply, so saved options never share this instance.
    /// </summary>
    private BoltSelection _boltSelection = new BoltSelection();
    /// <summary>
    /// True while code fills fields, so OnPlateOrHolesChanged does not mark the plate as customised
    /// or drop the hole pattern.
    /// </summary>
    private bool _applyingDefaults;
    /// <summary>
    /// Set by loading a preset, restoring last-used values, choosing fasteners or editing plate or
    /// hole fields by hand. Once set, ApplySmartDefaultsForBeam returns without touching the
    /// fields.
    /// </summary>
    private bool _userCustomizedPlate;
    /// <summary>
    /// Serves both as the DialogMemory key and as the category passed to
    /// ConnectionStandards.IsStandard.
    /// </summary>
    private const string MemoryKey = "Endplate";
    /// <summary>
    /// Occurrence name the smart defaults were last applied for, so reselecting the same beam does
    /// not reapply them.
    /// </summary>
    private string _defaultedForBeamName;
    // The catalogue's own pattern, per hole. Null once the user has moved a hole
    // by hand - a single offset cannot describe a group any more.
    private double[] _rowDistancesMm;
    /// <summary>
    /// Cleared together with _rowDistancesMm whenever a plate or hole value is edited.
    /// </summary>
    private double[] _columnDistancesMm;
    // Set only while the form holds a standard's pattern as loaded.
    // Cleared the moment a value is edited.
    private string _standardInUse;

    /// <summary>
    /// Groups are added in display order. Presets are listed before RestoreLastUsed runs, and the
    /// status line is filled last, once its label exists.
    /// </summary>
    public EndplateForm() : base("End plate", 700)
    {
        _beamSession.SelectionChanged += (_, _) => OnSelectionChanged();
        // Stopping can happen outside the form, so the toggle is released through ReleaseToggle
        // rather than directly.
        _beamSession.Stopped += (_, _) => ReleaseToggle(_beamToggle, _beamSession);
        _faceSession.SelectionChanged += (_, _) => OnSelectionChanged();
        _faceSession.Stopped += (_, _) => ReleaseToggle(_faceToggle, _faceSession);

        _presets = ConnectionGroups.BuildPresetGroup();
        _presets.Save.Click += (_, _) => SavePreset();
        _presets.Load.Click += (_, _) => LoadPreset();
        _presets.Import.Click += (_, _) => ImportPresets();
        _presets.Filter.CheckedChanged += (_, _) => ReloadPresets();
        AddGroup(_presets.Group);
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildPlacementGroup());

        _plate = ConnectionGroups.BuildPlateGroup("First plate");
        _plate.Changed += (_, _) => OnPlateOrHolesChanged();
        AddGroup(_plate.Group);

        _holes = ConnectionGroups.BuildHolesGroup(true, true);
        _holes.Changed += (_, _) => OnPlateOrHolesChanged();
        AddGroup(_holes.Group);

        // The bolt group's Changed event only redraws the preview; choosing fasteners goes through
        // OnBoltsAssemble, which does mark the plate as customised.
        _bolts = ConnectionGroups.BuildBoltsGroup(OnBoltsAssemble, false);
        _bolts.Changed += (_, _) => RefreshPreview();
        AddGroup(_bolts.Group);

        _finish = ConnectionGroups.BuildFinishGroup(LoadMaterials());
        AddGroup(_finish.Group);

        AttachPreview();
        ReloadPresets();
        RestoreLastUsed();
        UpdateSelectionStatus();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Beam picking starts as soon as the form is visible. A failure here is shown only on the
        // status line, with no message box.
        StartSession(_beamSession, _beamToggle, reportModally: false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The sessions and previews are created and owned by this form and are released here.
        _beamSession.Dispose();
        _faceSession.Dispose();
        _preview.Dispose();
        _boltPreview.Dispose();
        _beamHighlight.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Returns true only when at least one plate was placed. A missing beam, a missing face, or
    /// bolts requested with zero rows or columns stops it before any geometry is touched.
    /// </summary>
    protected override bool RunCommand()
    {
        var beam = _beamSession.SelectedMembers.FirstOrDefault();
        if (beam == null)
        {
            ShowWarning("Pick the beam the plate belongs to.");
            return false;
        }

        var face = _faceSession.SelectedFace;
        if (face == null)
        {
            ShowWarning("Pick the planar face the beam runs into.");
            return false;
        }

        // For example, with "place bolts" checked and 0 rows, a warning is shown, because bolts
        // need holes; with "holes only" checked, a zero count passes.
        if (_bolts.PlaceBolts.Checked && ((int)_holes.RowCount.Value <= 0 || (int)_holes.ColumnCount.Value <= 0))
        {
            ShowWarning(
                "Bolts need holes to go through. Set the rows and columns in Holes, " +
                "or choose \"Create holes only\" to place the plate on its own.");
            return false;
        }

        try
        {
            // No transient body stays open while the real plate is created.
            _beamSession.Stop();
            _faceSession.Stop();
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();
            _beamHighlight.ClearAndRefresh();

            var options = ReadOptions();
            // Returns the number of plates placed; 0 is reported below after the selections have
            // been reset.
            var placed = _connectionService.PlaceEndplate(beam, face, options);

            // Ready for the next plate.
            _beamSession.ClearSelection();
            _faceSession.ClearSelection();
            UpdateSelectionStatus();
            // Beam picking restarts whether or not a plate came out, so the next pick always
            // begins from a clean selection.
            StartSession(_beamSession, _beamToggle);

            if (placed == 0)
            {
                ShowWarning("No plate could be placed.");
                return false;
            }

            // Only a successful placement becomes the remembered set of values that
            // RestoreLastUsed loads next time.
            DialogMemory.Save(MemoryKey, options);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from stopping sessions, reading options or placing the plate ends up
            // as a warning and a false result.
            ShowWarning(ex.Message);
            return false;
        }
    }

    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup(
            "Select beam and face", DialogControls.GroupHeight(2) + 38);
        _beamToggle = DialogControls.AddToggleRow(group, "Beam", 0);
        // Each toggle passes the other toggle along, so turning one on turns the other off and
        // stops its session.
        _beamToggle.CheckedChanged += (_, _) => ToggleSession(_beamSession, _beamToggle, _faceToggle);
        _faceToggle = DialogControls.AddToggleRow(group, "Face", 1);
        _faceToggle.CheckedChanged += (_, _) => ToggleSession(_faceSession, _faceToggle, _beamToggle);
        // Starts empty; UpdateSelectionStatus fills it with either the selection summary or an
        // error.
        _selectionStatus = DialogControls.AddNote(
            group, string.Empty, DialogControls.RowTop(2) + 2, 32);
        return group;
    }

    private Control BuildPlacementGroup()
    {
        var group = DialogControls.CreateGroup(
            "Placement", DialogControls.GroupHeight(2) + 40);
        _doublePlate = DialogControls.AddCheckRow(group, "Doubleplate", 0, false);
        _doublePlate.CheckedChanged += (_, _) => RefreshPreview();
        // Negative values are allowed so the plate can overlap the mating part, as the note below
        // explains.
        _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 1, -100M, 1000M, 1M, 2);
        _gap.ValueChanged += (_, _) => RefreshPreview();
        DialogControls.AddNote(
            group,
            "A negative gap creates an intersection with the mating part.",
            DialogControls.RowTop(2) + 2, 32);
        return group;
    }

    /// <summary>
    /// Null pattern arrays stay null, and then the plain first-offset and spacing fields describe
    /// the holes. The arrays and the bolt selection are cloned so the snapshot does not change when
    /// the form is edited later.
    /// </summary>
    private EndplateOptions ReadOptions() => new EndplateOptions
    {
        LeftDistanceMm = (double)_plate.Left.Value,
        RightDistanceMm = (double)_plate.Right.Value,
        UpperDistanceMm = (double)_plate.Top.Value,
        LowerDistanceMm = (double)_plate.Bottom.Value,
        ThicknessMm = (double)_plate.Thickness.Value,
        RotationDeg = (double)_plate.Angle.Value,
        GapMm = (double)_gap.Value,
        DoublePlate = _doublePlate.Checked,
        PropagateHoles = _holes.Propagate.Checked,
        HoleDiameterMm = (double)_holes.Diameter.Value,
        RowCount = (int)_holes.RowCount.Value,
        FirstRowOffsetMm = (double)_holes.FirstRowOffset.Value,
        RowSpacingMm = (double)_holes.RowSpacing.Value,
        ColumnCount = (int)_holes.ColumnCount.Value,
        ColumnSpacingMm = (double)_holes.ColumnSpacing.Value,
        RowDistancesMm = (double[])_rowDistancesMm?.Clone(),
        ColumnDistancesMm = (double[])_columnDistancesMm?.Clone(),
        PlaceBolts = _bolts.PlaceBolts.Checked,
        FlipBolts = _bolts.FlipDirection.Checked,
        BoltSelection = _boltSelection.Clone(),
        MaterialName = _finish.SelectedMaterial
    };

    private void ApplyOptions(EndplateOptions options)
    {
        // Before ApplyFields and outside the guard, so that it is set by every path
        // into the form; patterns left over from a standard would contradict the
        // one just chosen.
        _rowDistancesMm = (double[])options.RowDistancesMm?.Clone();
        _columnDistancesMm = (double[])options.ColumnDistancesMm?.Clone();

        // The previous value is restored rather than cleared, so a call made while the guard is
        // already set leaves it set.
        var previous = _applyingDefaults;
        _applyingDefaults = true;
        try { ApplyFields(options); }
        finally { _applyingDefaults = previous; }
        // Runs after the guard is lifted, so the preview reflects every field applied above.
        RefreshPreview();
    }

    private void ApplyFields(EndplateOptions options)
    {
        _plate.Apply(options);
        _holes.Apply(options);
        _finish.Select(options.MaterialName);
        _doublePlate.Checked = options.DoublePlate;
        _gap.Value = (decimal)options.GapMm;
        _bolts.PlaceBolts.Checked = options.PlaceBolts;
        // Set to the opposite of PlaceBolts, so the two bolt choices always agree with the
        // options.
        _bolts.HolesOnly.Checked = !options.PlaceBolts;
        _bolts.FlipDirection.Checked = options.FlipBolts;
        // A null bolt selection becomes an empty one, which ShowBoltStack lists as resolved
        // automatically.
        _boltSelection = options.BoltSelection?.Clone() ?? new BoltSelection();
        ShowBoltStack();
    }

    /// <summary>
    /// Errors from the standards or the preset service are shown on the status line instead of
    /// interrupting the dialog.
    /// </summary>
    private void ReloadPresets()
    {
        try
        {
            // With the filter on but no beam read, the designation is null, so the whole library
            // is listed and the note is empty.
            string designation = _presets.Filter.Checked ? SelectedBeamDesignation() : null;

            // Standards first, then everything the user saved or imported.
            var shown = Standards(designation)
                .Concat(_presetService.GetFor(designation))
                .ToList();

            // A filter that finds nothing falls back to the whole library and
            // says so, otherwise the library just reads as having vanished.
            if (shown.Count == 0 && !string.IsNullOrWhiteSpace(designation))
            {
                // For example, filtering on a designation with no entries lists all standards and
                // saved plates, and the note gives their count.
                shown = Standards(null).Concat(_presetService.GetAll()).ToList();
                _presets.Note.Text = shown.Count == 0
                    ? "No plates saved yet. Press ... to load a catalogue."
                    : "No plates saved for " + designation + " - showing all " + shown.Count + ".";
            }
            else
            {
                _presets.Note.Text = shown.Count == 0
                    ? "No plates saved yet. Press ... to load a catalogue."
                    : string.Empty;
            }

            // Standards come before saved and imported plates in the list.
            _presets.SetPresets(shown);
        }
        catch (Exception ex) { UpdateSelectionStatus(ex.Message); }
    }

    private void LoadPreset()
    {
        // Standards are always within reach by name, even if the picker list is
        // out of date.
        var chosen = _presets.Names.SelectedItem as EndplatePreset
                     ?? StandardNamed(_presets.TypedName)
                     ?? _presetService.Find(_presets.TypedName);
        if (chosen == null)
        {
            ShowWarning("Pick a saved plate from the list first.");
            return;
        }

        // Marked as customised first, so selecting a beam later does not overwrite the loaded
        // values with smart defaults.
        _userCustomizedPlate = true;
        // Remembered only for standards, so OnPlateOrHolesChanged can say which standard an edit
        // departed from.
        _standardInUse = ConnectionStandards.IsStandard(MemoryKey, chosen.Name) ? chosen.Name : null;
        ApplyOptions(chosen.Options);
        SayWhatWasLoaded(chosen);
    }

    /// <summary>
    /// Matching ignores case, so a designation typed in lower case still finds a standard stored in
    /// upper case.
    /// </summary>
    private static IReadOnlyList<EndplatePreset> Standards(string designation)
        => string.IsNullOrWhiteSpace(designation)
            ? ConnectionStandards.EndplatePresets()
            : ConnectionStandards.EndplatePresets().Where(preset =>
                string.Equals(preset.ProfileDesignation, designation,
                    StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// A blank name returns null, so LoadPreset falls through to the saved plates.
    /// </summary>
    private static EndplatePreset StandardNamed(string name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : ConnectionStandards.EndplatePresets()
                .FirstOrDefault(preset => string.Equals(
                    preset.Name, name, StringComparison.OrdinalIgnoreCase));

    // Tells which hole pattern the loaded preset carries.
    private void SayWhatWasLoaded(EndplatePreset preset)
    {
        var options = preset.Options;
        var parts = new List<string>();
        // For example, row distances {40, 120} add "rows 40 / 120 from the top edge".
        if (options.RowDistancesMm is { Length: > 0 })
            parts.Add("rows " + Figures(options.RowDistancesMm) + " from the top edge");
        if (options.ColumnDistancesMm is { Length: > 0 })
            parts.Add("columns " + Figures(options.ColumnDistancesMm) + " either side of the axis");

        // A preset without explicit row or column patterns gets only a short "Loaded" note.
        if (parts.Count == 0)
        {
            _presets.Note.Text = "Loaded " + preset.Name + ".";
            return;
        }

        var profile = string.IsNullOrWhiteSpace(preset.ProfileDesignation)
            ? string.Empty : " on " + preset.ProfileDesignation;
        _presets.Note.Text = preset.Name + profile + ": " + string.Join(", ", parts) + " [mm].";
    }

    /// <summary>
    /// Writes each value with at most two decimals and no trailing zeros: 40 becomes "40" and 35.5
    /// becomes "35.5".
    /// </summary>
    private static string Figures(IEnumerable<double> values)
        => string.Join(" / ", values.Select(value => value.ToString("0.##")));

    private void RestoreLastUsed()
    {
        var options = DialogMemory.Load<EndplateOptions>(MemoryKey);
        // Nothing stored yet: the form keeps its built-in values, and smart defaults can still
        // fill it for the first beam.
        if (options == null) return;
        _userCustomizedPlate = true;
        ApplyOptions(options);
    }

    private void ImportPresets()
    {
        using (var picker = new OpenFileDialog
        {
            Title = "Import plate library",
            Filter = "Spreadsheet export (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*"
        })
        {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The count comes from the service; the list is reloaded so the new plates appear
                // straight away.
                int count = _presetService.Import(picker.FileName);
                ReloadPresets();
                ShowInfo($"{count} plate(s) imported.");
            }
            catch (Exception ex) { ShowWarning(ex.Message); }
        }
    }

    private void SavePreset()
    {
        // Catches a typed standard name too, not only one picked from the list.
        if (ConnectionStandards.IsStandard(MemoryKey, _presets.TypedName))
        {
            _presets.Note.Text =
                _presets.TypedName + " is a standard. Save it under another name.";
            return;
        }

        try
        {
            // Saved under the selected beam's designation, or an empty string when no beam is
            // read, with the current field values.
            _presetService.Save(new EndplatePreset
            {
                Name = _presets.TypedName,
                ProfileDesignation = SelectedBeamDesignation() ?? string.Empty,
                Options = ReadOptions()
            });
            ReloadPresets();
        }
        catch (Exception ex) { ShowWarning(ex.Message); }
    }

    private string SelectedBeamDesignation()
    {
        var occurrence = _beamSession.SelectedMembers.FirstOrDefault();
        // Null when nothing is selected or the occurrence cannot be read as a member; callers
        // treat null as "no beam".
        return occurrence != null && FrameStructureService.TryReadMember(occurrence, out var member)
            ? member.Options.Designation
            : null;
    }

    private void OnPlateOrHolesChanged()
    {
        // Programmatic writes only redraw the preview; just user edits reach the customisation and
        // pattern logic below.
        if (!_applyingDefaults)
        {
            _userCustomizedPlate = true;

            // The pattern only describes the values it was read from. Once the
            // user alters them, the pattern is dropped rather than silently
            // moving a hole they deliberately changed.
            if (_rowDistancesMm != null || _columnDistancesMm != null)
            {
                _rowDistancesMm = null;
                _columnDistancesMm = null;
                // Past the catalogue now, so say so - otherwise the form is left
                // labelled a standard while behaving as custom.
                if (_standardInUse != null)
                {
                    _presets.Note.Text = "Edited - no longer " + _standardInUse + ".";
                    _standardInUse = null;
                }
            }
        }
        RefreshPreview();
    }

    // One choice per beam, against the name of the occurrence rather than its
    // Inventor ReferenceKey. The key is an opaque byte array and has no usable
    // equality, so a cached key would never compare equal and the defaults would
    // be re-applied - overwriting whatever the user had typed - on every single
    // selection change.
    private void ApplySmartDefaultsForBeam()
    {
        // Once the user has customised anything, a new beam never overwrites the fields.
        if (_userCustomizedPlate) return;

        var occurrence = _beamSession.SelectedMembers.FirstOrDefault();
        if (occurrence == null) return;

        var name = TryGetOccurrenceName(occurrence);
        // An unreadable name is null and never matches, so defaults are tried again on each
        // selection for such a beam.
        if (name != null && name == _defaultedForBeamName) return;

        // A beam that cannot be read leaves the remembered name unchanged, so the next selection
        // tries again.
        if (!PlacedBeam.TryRead(occurrence, _connectionService.ProfileLibrary, out var beam)) return;

        _defaultedForBeamName = name;
        // The guard is set directly and reset to false afterwards rather than restored, so this
        // method must not run while another write is in progress.
        _applyingDefaults = true;
        try
        {
            // Plate spans the whole beam cross-section by default.
            _plate.Left.Value = 0M;
            _plate.Right.Value = 0M;
            _plate.Top.Value = 0M;
            _plate.Bottom.Value = 0M;

            // Plate at least as thick as the flange, rounded up to a
            // commercial gauge.
            _plate.Thickness.Value = (decimal)NextPlateGaugeMm(beam.Size.Tf);

            // No holes by default. Set as explicit zeros rather than left
            // untouched, otherwise rows/columns carried over from the previous
            // beam hang around.
            _holes.RowCount.Value = 0M;
            _holes.ColumnCount.Value = 0M;
        }
        catch
        {
            // The fields just keep their values.
        }
        finally { _applyingDefaults = false; }
    }

    /// <summary>
    /// Returns the first gauge at or above the flange thickness: 9.2 mm gives 10, 12 mm gives 12,
    /// and anything above 40 mm is capped at 40.
    /// </summary>
    private static double NextPlateGaugeMm(double flangeThicknessMm)
    {
        var gauges = new[] { 6.0, 8, 10, 12, 15, 20, 25, 30, 35, 40 };
        foreach (var gauge in gauges)
        {
            if (gauge >= flangeThicknessMm) return gauge;
        }
        return gauges[gauges.Length - 1];
    }

    private static string TryGetOccurrenceName(Inventor.ComponentOccurrence occurrence)
    {
        // Any exception while reading the name is turned into null, which the caller treats as an
        // unknown beam.
        try { return occurrence?.Name; }
        catch { return null; }
    }

    private void OnSelectionChanged()
    {
        UpdateSelectionStatus();
        RefreshPreview();
        // Defaults and the highlight are deferred with BeginInvoke, so they run after the
        // session's event handler has returned.
        BeginInvoke(new Action(() =>
        {
            ApplySmartDefaultsForBeam();
            RefreshBeamHighlight();
        }));
        if (_presets.Filter.Checked) ReloadPresets();
        // Once a beam is picked and no face yet, face picking is turned on; checking that toggle
        // unchecks the beam toggle through ToggleSession, which stops beam picking.
        if (_beamSession.IsActive && _beamSession.SelectedMembers.Count > 0 && !_faceSession.HasSelection)
            BeginInvoke(new Action(() => _faceToggle.Checked = true));
    }

    private void ToggleSession(InventorSelectionSession session, CheckBox toggle, CheckBox other)
    {
        // Unchecking only stops this session. Checking first unchecks the other toggle, whose
        // handler stops its own session, before this one starts.
        if (!toggle.Checked) { session.Stop(); UpdateSelectionStatus(); return; }
        other.Checked = false;
        StartSession(session, toggle);
    }

    private void StartSession(InventorSelectionSession session, CheckBox toggle, bool reportModally = true)
    {
        // Already running: nothing to do, and no second Start call.
        if (session.IsActive) return;
        try
        {
            session.Start();
            toggle.Checked = true;
            UpdateSelectionStatus();
        }
        catch (Exception ex)
        {
            // Unchecking here fires ToggleSession, which stops the session that failed to start.
            toggle.Checked = false;
            if (reportModally) ShowWarning(ex.Message);
            UpdateSelectionStatus(ex.Message);
        }
    }

    private void ReleaseToggle(CheckBox toggle, InventorSelectionSession session)
    {
        // BeginInvoke needs a live window handle, so stops that arrive while the form is closing
        // are ignored.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        // A session started again meanwhile (a run with "+") keeps its toggle on.
        BeginInvoke(new Action(() => { if (session.IsActive) return; toggle.Checked = false; UpdateSelectionStatus(); }));
    }

    /// <summary>
    /// A non-empty message is shown in red and replaces the summary until the next plain call;
    /// otherwise a grey summary of beam and face is shown.
    /// </summary>
    private void UpdateSelectionStatus(string message = null)
    {
        if (_selectionStatus == null) return;
        if (!string.IsNullOrEmpty(message))
        {
            _selectionStatus.ForeColor = System.Drawing.Color.Firebrick;
            _selectionStatus.Text = message;
            return;
        }
        var beam = SelectedBeamDesignation() ?? "no beam";
        var face = _faceSession.HasSelection ? "face" : "no face";
        _selectionStatus.ForeColor = System.Drawing.Color.DimGray;
        _selectionStatus.Text = $"Selected: {beam}, {face}.";
    }

    private void AttachPreview()
    {
        try
        {
            // Only assembly documents get previews; with any other document, or none, the previews
            // stay unattached.
            if (AddInContext.App.ActiveDocument is Inventor.AssemblyDocument assembly)
            {
                _preview.Attach(assembly);
                _boltPreview.Attach(assembly);
                _beamHighlight.Attach(assembly);
            }
        }
        catch { /* no document */ }
    }

    private void RefreshBeamHighlight()
    {
        var occurrence = _beamSession.SelectedMembers.FirstOrDefault();
        if (occurrence == null) { _beamHighlight.ClearAndRefresh(); return; }

        try
        {
            var copies = new List<Inventor.SurfaceBody>();
            // Each body is copied as a transient body and moved by the occurrence transformation,
            // so the highlight sits where the beam is placed in the assembly.
            foreach (Inventor.SurfaceBody body in occurrence.SurfaceBodies)
            {
                var copy = (Inventor.SurfaceBody)AddInContext.App.TransientBRep.Copy(body);
                AddInContext.App.TransientBRep.Transform(copy, occurrence.Transformation);
                copies.Add(copy);
            }
            _beamHighlight.Show(copies);
        }
        catch { _beamHighlight.ClearAndRefresh(); }
    }

    /// <summary>
    /// Needs both a beam and a face. The placement is computed from the current field values, so
    /// any edit shows up at once.
    /// </summary>
    private void RefreshPreview()
    {
        var beamOccurrence = _beamSession.SelectedMembers.FirstOrDefault();
        var face = _faceSession.SelectedFace;
        if (beamOccurrence == null || face == null)
        {
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();
            return;
        }
        try
        {
            if (!PlacedBeam.TryRead(beamOccurrence, _connectionService.ProfileLibrary, out var beam))
            {
                _preview.ClearAndRefresh();
                _boltPreview.ClearAndRefresh();
                UpdateSelectionStatus("That beam was not created with GalnoNia.");
                return;
            }
            var options = ReadOptions();
            var placement = EndplateGeometry.Compute(beam, face, options);
            _preview.Show(PlatePreviewBodyBuilder.Create(placement));
            // With "holes only", an empty set of bodies replaces any bolts shown before.
            _boltPreview.Show(options.PlaceBolts
                ? BoltPreviewBodyBuilder.Create(placement, options.FlipBolts)
                : Enumerable.Empty<Inventor.SurfaceBody>());
            // Say when holes were dropped or spacing reduced - only when it
            // happened, so the notice stays the exception.
            if (placement.HolesWereDropped)
                UpdateSelectionStatus(
                    "Some holes fall outside this plate and have been left out. " +
                    "A standard plate belongs to one profile - check it is the one this beam is.");
            else if (placement.SpacingWasReduced)
                UpdateSelectionStatus(
                    "The hole spacing does not fit this plate and has been reduced. " +
                    "Widen the plate, use fewer holes, or ask for less spacing.");
            else
                UpdateSelectionStatus();
        }
        catch (Exception ex)
        {
            _preview.ClearAndRefresh();
            _boltPreview.ClearAndRefresh();
            // A geometry failure clears both previews, so no outdated plate stays on screen.
            UpdateSelectionStatus(ex.Message);
        }
    }

    /// <summary>
    /// Passes the picker the joint thickness and hole diameter. On OK the chosen stack replaces the
    /// current one and counts as a user customisation.
    /// </summary>
    private void OnBoltsAssemble(object sender, EventArgs e)
    {
        try
        {
            var options = ReadOptions();
            // A doubleplate makes the joint twice the plate thickness plus the gap.
            double jointMm = options.DoublePlate
                ? 2.0 * options.ThicknessMm + options.GapMm
                : options.ThicknessMm;

            using (var picker = new PartSelectionForm(
                _connectionService.Bolts, _boltSelection, jointMm, options.HoleDiameterMm))
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                _boltSelection = picker.Selection;
                _userCustomizedPlate = true;
                ShowBoltStack();
            }
        }
        catch (Exception ex) { ShowWarning(ex.Message); }
    }

    private void ShowBoltStack()
    {
        _bolts.Fasteners.Items.Clear();

        // An incomplete selection shows a single placeholder line instead of fastener names.
        if (!_boltSelection.IsComplete)
        {
            _bolts.Fasteners.Items.Add("(resolved automatically from the hole size)");
            return;
        }

        _bolts.Fasteners.Items.Add(_boltSelection.ScrewFamily + " - " + _boltSelection.ScrewDesignation);
        _bolts.Fasteners.Items.Add(_boltSelection.WasherFamily + " - " + _boltSelection.WasherDesignation);
        // The washer line is added twice, so a complete stack lists four entries: screw, two
        // washers and nut.
        _bolts.Fasteners.Items.Add(_boltSelection.WasherFamily + " - " + _boltSelection.WasherDesignation);
        _bolts.Fasteners.Items.Add(_boltSelection.NutFamily + " - " + _boltSelection.NutDesignation);
    }

    private static IEnumerable<string> LoadMaterials()
    {
        // If the material service fails, the finish group gets an empty list and the dialog still
        // opens.
        try { return new MaterialService().GetAvailableMaterialNames(); }
        catch { return Array.Empty<string>(); }
    }
}
