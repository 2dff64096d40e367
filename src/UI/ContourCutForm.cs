using System;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Cutting beams along a contour. The options put the direction, where the cut
/// ends, the clearance and a custom direction vector in reach.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ContourCutForm : ConnectionDialogBase
{
    private const string MemoryKey = "ContourCut";

    private readonly CutCommandService _cuts = new CutCommandService();
    private readonly ContourSelectionSession _contourSession = new ContourSelectionSession();
    private readonly BeamMemberSelectionSession _beamSession = new BeamMemberSelectionSession();

    private SelectionBinding _contourBinding;
    private SelectionBinding _beamBinding;
    private ComboBox _direction;
    private ComboBox _extent;
    private NumericUpDown _distance;
    private CheckBox _invert;
    private NumericUpDown _gap;
    private NumericUpDown _customX;
    private NumericUpDown _customY;
    private NumericUpDown _customZ;

    /// <summary>
    /// Inventor's command dialogs must be handed an already-open dialog handle
    /// before selection filtering is enabled, so the panels go in first and the
    /// pickers are started once the window is showing.
    /// </summary>
    public ContourCutForm()
        : base("Contour cut", 530)
    {
        AddGroup(BuildSelectionGroup());
        AddGroup(BuildOptionsGroup());
        AddGroup(BuildCustomDirectionGroup());

        RestoreLastUsed();
    }

    /// <inheritdoc />
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Only the contour picker is started here.
        _contourBinding.Start();
        // The beam workflow starts when the user switches Beams on, so opening
        // the dialog never leaves a contour hunting for beams or vice versa.
    }

    /// <inheritdoc />
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _contourSession.Dispose();
        _beamSession.Dispose();
        base.OnFormClosed(e);
    }

    /// <inheritdoc />
    protected override bool RunCommand()
    {
        if (!_contourSession.HasSelection)
        {
            ShowWarning("Pick the contour to cut along.");
            return false;
        }

        if (_beamSession.SelectedMembers.Count == 0)
        {
            ShowWarning("Pick at least one beam to cut.");
            return false;
        }

        try
        {
            // The selection behaviours are let go before the cut and the beam one
            // is retaken afterwards so beams can be picked again.
            _contourBinding.Stop();
            _beamBinding.Stop();

            var options = ReadOptions();
            // Every picked beam is cut along the picked curves; the returned count goes into the
            // message.
            var cut = _cuts.ContourCut(_contourSession.SelectedCurves, _beamSession.SelectedMembers, options);

            _beamBinding.ClearSelection();
            DialogMemory.Save(MemoryKey, options);
            // The count is reported as is, including zero.
            ShowInfo(cut == 1 ? "One beam was cut." : $"{cut} beams were cut.");

            _beamBinding.Start();
            return true;
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
            // Beam picking stopped for the cut starts again, so the picks can be changed.
            _beamBinding.Start();
            return false;
        }
    }

    /// <summary>
    /// Both selection toggles sit in one group so that only one is switched on at a time.
    /// </summary>
    private Control BuildSelectionGroup()
    {
        var group = DialogControls.CreateGroup("Select contour and beams", DialogControls.GroupHeight(2) + 38);
        var contourToggle = DialogControls.AddToggleRow(group, "Contour", 0);
        var beamToggle = DialogControls.AddToggleRow(group, "Beams to cut", 1);
        var noteLabel = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(2) + 2);

        _contourBinding = new SelectionBinding(this, _contourSession, contourToggle, noteLabel, Describe);
        _beamBinding = new SelectionBinding(this, _beamSession, beamToggle, noteLabel, Describe);

        // The two handlers keep the toggles exclusive: turning one on turns the other off, so only
        // one picker runs.
        contourToggle.CheckedChanged += (_, _) => { if (contourToggle.Checked) beamToggle.Checked = false; };
        beamToggle.CheckedChanged += (_, _) => { if (beamToggle.Checked) contourToggle.Checked = false; };

        _contourBinding.UpdateStatus();
        return group;
    }

    private Control BuildOptionsGroup()
    {
        var group = DialogControls.CreateGroup("Options", DialogControls.GroupHeight(5) + 56);

        _direction = DialogControls.AddComboRow(group, "Direction", 0);
        // The item order must match ContourDirection, because ReadOptions casts the index straight
        // to the enum.
        _direction.Items.AddRange(new object[] { "Normal to contour", "Along beam axis", "Custom vector" });
        _direction.SelectedIndex = 0;

        _extent = DialogControls.AddComboRow(group, "Extent", 1);
        // The item order must match ContourExtent; index 2 is Distance, which SyncRows tests for.
        _extent.Items.AddRange(new object[] { "Through all", "To next face", "Distance" });
        _extent.SelectedIndex = 0;

        _distance = DialogControls.AddNumericRow(group, "Distance [mm]", 2, 0m, 10000m, 1m, 2);
        _distance.Value = 50m;

        _invert = DialogControls.AddCheckRow(group, "Invert cutting direction", 3);
        _gap = DialogControls.AddNumericRow(group, "Gap [mm]", 4, 0m, 1000m, 1m, 2);

        _direction.SelectedIndexChanged += (_, _) => SyncRows();
        _extent.SelectedIndexChanged += (_, _) => SyncRows();

        DialogControls.AddNote(group,
            "An open contour is carried off past the beam on the side that goes; invert takes the other side.",
            DialogControls.RowTop(5) + 2);
        return group;
    }

    private Control BuildCustomDirectionGroup()
    {
        var group = DialogControls.CreateGroup("Custom direction", DialogControls.GroupHeight(3) + 2);
        _customX = DialogControls.AddNumericRow(group, "X", 0, -1000m, 1000m, 1m, 3);
        _customY = DialogControls.AddNumericRow(group, "Y", 1, -1000m, 1000m, 1m, 3);
        _customZ = DialogControls.AddNumericRow(group, "Z", 2, -1000m, 1000m, 1m, 3);
        // The default vector is (0, 0, 1), so the custom direction never starts as a zero vector.
        _customZ.Value = 1m;
        return group;
    }

    /// <summary>
    /// A distance only means something with 'Distance' extent, and three numbers
    /// only mean something with the custom direction.
    /// </summary>
    private void SyncRows()
    {
        DialogControls.SetRowEnabled(_distance, _extent.SelectedIndex == 2);
        var custom = _direction.SelectedIndex == 2;
        DialogControls.SetRowEnabled(_customX, custom);
        DialogControls.SetRowEnabled(_customY, custom);
        DialogControls.SetRowEnabled(_customZ, custom);
    }

    private string Describe()
    {
        var contours = _contourSession.SelectedCurves.Count;
        var beams = _beamSession.SelectedMembers.Count;
        return $"{(contours == 0 ? "no contour yet" : contours + (contours == 1 ? " curve" : " curves"))}, "
            + $"{(beams == 0 ? "no beams yet" : beams + " beam(s)")}";
    }

    private ContourCutOptions ReadOptions()
    {
        return new ContourCutOptions
        {
            Direction = (ContourDirection)Math.Max(0, _direction.SelectedIndex),
            Extent = (ContourExtent)Math.Max(0, _extent.SelectedIndex),
            DistanceMm = (double)_distance.Value,
            Invert = _invert.Checked,
            GapMm = (double)_gap.Value,
            CustomX = (double)_customX.Value,
            CustomY = (double)_customY.Value,
            CustomZ = (double)_customZ.Value
        };
    }

    private void RestoreLastUsed()
    {
        var last = DialogMemory.Load<ContourCutOptions>(MemoryKey);
        if (last == null)
        {
            // SyncRows still runs with nothing stored, so the distance and custom rows start
            // greyed out for the default choices.
            SyncRows();
            return;
        }

        // A stored index outside the list falls back to the first item instead of throwing.
        _direction.SelectedIndex = Clamp((int)last.Direction, _direction.Items.Count);
        _extent.SelectedIndex = Clamp((int)last.Extent, _extent.Items.Count);
        _distance.Value = Clamp(_distance, last.DistanceMm);
        _invert.Checked = last.Invert;
        _gap.Value = Clamp(_gap, last.GapMm);
        _customX.Value = Clamp(_customX, last.CustomX);
        _customY.Value = Clamp(_customY, last.CustomY);
        _customZ.Value = Clamp(_customZ, last.CustomZ);
        SyncRows();
    }

    /// <summary>
    /// An index outside 0..count-1 becomes 0.
    /// </summary>
    private static int Clamp(int index, int count) => index >= 0 && index < count ? index : 0;

    /// <summary>
    /// Clamps into the field's range, because assigning an out-of-range Value throws.
    /// </summary>
    private static decimal Clamp(NumericUpDown field, double value)
        => Math.Min(field.Maximum, Math.Max(field.Minimum, (decimal)value));
}
