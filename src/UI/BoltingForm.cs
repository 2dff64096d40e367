/*
 * Places bolts into holes the user has already modelled. While the form is open, a hole selection
 * session runs, and picked holes are merged into positions that are listed with their diameter,
 * depth and entry point. The smallest diameter and the largest depth fill the diameter and grip
 * fields, though a grip the user typed is left alone. Running the command stops the session,
 * places bolts at a diameter suggested from the smallest hole, clears the selection and restarts
 * picking. Session events are marshalled onto the form's own thread, and only the flip direction
 * is remembered between sessions.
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
    using GalnoNia.Services;
    using GalnoNia.Services.Steel;

    /// <summary>
    /// Bolts an existing set of holes.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class BoltingForm : ConnectionDialogBase
    {
        /// <summary>
        /// DialogMemory stores this form's options as "LastUsed.ManualBolting.json" in the GalnoNia
        /// folder under the user's application data.
        /// </summary>
        private const string MemoryKey = "ManualBolting";

        private CheckBox _holeToggle;
        private Label _selectionStatus;
        private ListBox _positions;
        private NumericUpDown _smallestDiameter;
        private NumericUpDown _grip;
        private ConnectionGroups.BoltFields _bolts;
        /// <summary>
        /// True once the user edits the grip, so new picks stop overwriting it; reset after each
        /// placement.
        /// </summary>
        private bool _userSetGrip;
        /// <summary>
        /// Set while the code writes the fields itself, so those writes are not mistaken for user
        /// edits.
        /// </summary>
        private bool _applyingDefaults;

        private readonly ManualBoltingService _boltingService = new ManualBoltingService();
        private readonly HoleSelectionSession _holeSession = new HoleSelectionSession();

        public BoltingForm()
            : base("Manual Bolting", 620)
        {
            _holeSession.SelectionChanged += (_, _) => OnSelectionChanged();
            _holeSession.Stopped += (_, _) => ReleaseToggle();

            AddGroup(BuildSelectionGroup());
            AddGroup(BuildPositionsGroup());
            _bolts = ConnectionGroups.BuildBoltsGroup(OnBoltsAssemble, false);
            AddGroup(_bolts.Group);

            // This must come after the bolts group is built, because it writes to
            // _bolts.FlipDirection.
            RestoreLastUsed();
            UpdateSelectionStatus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Picking starts as soon as the form appears; reportModally false keeps a start
            // failure in the status note instead of a message box.
            StartSession(reportModally: false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _holeSession.Dispose();
            base.OnFormClosed(e);
        }

        protected override bool RunCommand()
        {
            if (!_holeSession.HasSelection)
            {
                ShowWarning("Select at least one hole to bolt.");
                return false;
            }

            // Only placing bolts is supported here, so the holes-only choice is refused before
            // anything is changed.
            if (_bolts.HolesOnly.Checked)
            {
                ShowWarning("Manual bolting fills holes that already exist, so there is nothing to drill. " +
                            "Choose \"Place bolts\".");
                return false;
            }

            try
            {
                _holeSession.Stop();

                // The bolt diameter comes from the smallest hole, not the largest, and the grip is
                // the value in the field, whether derived or typed.
                int placed = _boltingService.PlaceBolts(_holeSession.SelectedHoles,
                    ManualBoltingService.SuggestBoltDiameterMm((double)_smallestDiameter.Value),
                    (double)_grip.Value,
                    _bolts.FlipDirection.Checked);

                // From here the form is reset for the next round, and this happens even when no
                // bolt was placed. An exception from PlaceBolts skips it, so the selection stays
                // and the session is not restarted here.
                _holeSession.ClearSelection();
                _userSetGrip = false;
                RememberLastUsed();
                UpdateSelectionStatus();
                // reportModally is true, so a session that cannot restart after placement is
                // reported with a warning.
                StartSession(reportModally: true);

                if (placed == 0)
                {
                    ShowWarning("No bolts could be placed.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return false;
            }
        }

        // --- layout -----------------------------------------------------------

        private Control BuildSelectionGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Selection", DialogControls.GroupHeight(1) + 38);

            _holeToggle = DialogControls.AddToggleRow(group, "Holes", 0);
            _holeToggle.CheckedChanged += (_, _) => ToggleSession();

            // The status label is created after the toggle's handler is attached, which is why
            // UpdateSelectionStatus checks for a null label.
            _selectionStatus = DialogControls.AddNote(group, string.Empty, DialogControls.RowTop(1) + 2, 32);
            return group;
        }

        private Control BuildPositionsGroup()
        {
            GroupBox group = DialogControls.CreateGroup("Selected Positions", 196);

            _positions = new ListBox
            {
                Location = new Point(8, 20),
                Size = new Size(284, 96),
                IntegralHeight = false
            };
            group.Controls.Add(_positions);

            // Read-only output: it shows the smallest picked diameter and is filled only by
            // RefreshPositions.
            _smallestDiameter = new NumericUpDown
            {
                Minimum = 0, Maximum = 5000, DecimalPlaces = 2,
                TextAlign = HorizontalAlignment.Right, Location = new Point(192, 124), Width = 100,
                Enabled = false
            };

            _grip = new NumericUpDown
            {
                Minimum = 0, Maximum = 5000, DecimalPlaces = 2,
                TextAlign = HorizontalAlignment.Right, Location = new Point(192, 152), Width = 100
            };
            // Programmatic writes inside RefreshPositions set _applyingDefaults, so only real
            // edits mark the grip as user-set.
            _grip.ValueChanged += (_, _) => { if (!_applyingDefaults) _userSetGrip = true; };

            group.Controls.Add(new Label { Text = "Smallest diameter found", AutoSize = true, Location = new Point(8, 127) });
            group.Controls.Add(new Label { Text = "Griplength", AutoSize = true, Location = new Point(8, 155) });
            group.Controls.Add(_smallestDiameter);
            group.Controls.Add(_grip);

            return group;
        }

        // --- picking ----------------------------------------------------------

        private void OnSelectionChanged()
        {
            // BeginInvoke needs a window handle, so events before the handle exists or after
            // disposal are dropped.
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            // Selection events can arrive while Inventor drives the interaction,
            // so the form is only touched from its own message loop.
            BeginInvoke(new Action(() =>
            {
                RefreshPositions();
                UpdateSelectionStatus();
            }));
        }

        private void RefreshPositions()
        {
            // The list is rebuilt from scratch on every change. It shows merged entries, while the
            // status note counts SelectedHoles directly.
            _positions.Items.Clear();

            List<BoltHole> holes = BoltHole.Merge(_holeSession.SelectedHoles);

            foreach (BoltHole hole in holes)
            {
                // Depths and coordinates are in centimetres and are shown in millimetres: a
                // DepthCm of 2.35 is shown as "grip 23.5 mm".
                _positions.Items.Add(
                    $"Ø{hole.DiameterMm:0.#} mm, grip {hole.DepthCm * 10:0.#} mm " +
                    $"at ({hole.Entry.X * 10:0}, {hole.Entry.Y * 10:0}, {hole.Entry.Z * 10:0})");
            }

            // With no holes, both fields keep their previous values.
            if (holes.Count == 0) return;

            _applyingDefaults = true;
            try
            {
                // Holes of 22 and 26 mm give 22.
                _smallestDiameter.Value = Clamp(_smallestDiameter, (decimal)holes.Min(hole => hole.DiameterMm));

                if (!_userSetGrip)
                {
                    // Depths of 1.8 and 2.4 cm give a grip of 24 mm. Values are clamped, because
                    // setting a NumericUpDown outside its range throws.
                    _grip.Value = Clamp(_grip, (decimal)holes.Max(hole => hole.DepthCm * 10));
                }
            }
            finally
            {
                _applyingDefaults = false;
            }
        }

        private static decimal Clamp(NumericUpDown field, decimal value)
        {
            // With the range 0 to 5000, the value 6000 becomes 5000 and -3 becomes 0.
            return Math.Max(field.Minimum, Math.Min(field.Maximum, value));
        }

        // --- memory -----------------------------------------------------------

        private void RememberLastUsed()
        {
            // Called only after a placement that did not throw, so a cancelled or failed run
            // leaves the saved choice as it was.
            DialogMemory.Save(MemoryKey, new Dictionary<string, bool>
            {
                ["flipDirection"] = _bolts.FlipDirection.Checked
            });
        }

        private void RestoreLastUsed()
        {
            Dictionary<string, bool> saved = DialogMemory.Load<Dictionary<string, bool>>(MemoryKey);
            if (saved == null) return;

            // A missing key, or a file that DialogMemory could not read, leaves the checkbox at
            // its built-in default.
            if (saved.TryGetValue("flipDirection", out bool flip)) _bolts.FlipDirection.Checked = flip;
        }

        // --- checking ---------------------------------------------------------

        private void OnBoltsAssemble(object sender, EventArgs e)
        {
            // The list is cleared first, so a failed check never leaves an older stack on view.
            _bolts.Fasteners.Items.Clear();

            if (!_holeSession.HasSelection)
            {
                ShowWarning("Select the holes first, so the bolt size can be read from them.");
                return;
            }

            try
            {
                double diameter = ManualBoltingService.SuggestBoltDiameterMm((double)_smallestDiameter.Value);
                // The stack is resolved from the same suggested diameter and grip that a run would
                // use, so the list previews what would be placed.
                BoltStack stack = _boltingService.Bolts.ResolveStack(diameter, (double)_grip.Value);

                if (stack == null)
                {
                    ShowWarning("No bolt in Content Center fits this hole and grip length.");
                    return;
                }

                _bolts.Fasteners.Items.Add(stack.Description);
                // Two washers are listed, one for each side of the joint, both at the stack's
                // washer thickness in millimetres.
                _bolts.Fasteners.Items.Add($"Washer EN 14399-6 - {stack.WasherCm * 10:0.#} mm");
                _bolts.Fasteners.Items.Add($"Washer EN 14399-6 - {stack.WasherCm * 10:0.#} mm");
                _bolts.Fasteners.Items.Add($"Nut EN 14399-4 - {stack.NutCm * 10:0.#} mm");
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
            }
        }

        // --- session ----------------------------------------------------------
        //
        // While Holes is on, picking a face adds its hole; switching it off
        // stops the hole selection.

        private void ToggleSession()
        {
            if (!_holeToggle.Checked)
            {
                // The status is refreshed with no message, which replaces any earlier error text.
                _holeSession.Stop();
                UpdateSelectionStatus();
                return;
            }

            StartSession();
        }

        /// <summary>
        /// Setting the toggle here raises CheckedChanged, which calls StartSession again; that call
        /// returns at once because the session is already active. WinForms raises the event only
        /// when the value actually changes.
        /// </summary>
        private void StartSession(bool reportModally = true)
        {
            if (_holeSession.IsActive) return;

            try
            {
                _holeSession.Start();
                _holeToggle.Checked = true;
                UpdateSelectionStatus();
            }
            catch (Exception ex)
            {
                // Clearing the toggle runs ToggleSession, which stops the session and writes the
                // plain status. The error message is written after that so it stays visible.
                _holeToggle.Checked = false;

                if (reportModally) ShowWarning(ex.Message);
                UpdateSelectionStatus(ex.Message);
            }
        }

        private void ReleaseToggle()
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            // A session started again meanwhile (a run with "+") keeps its toggle on.
            BeginInvoke(new Action(() =>
            {
                if (_holeSession.IsActive) return;
                // Clearing the toggle also runs ToggleSession, which calls Stop on the session
                // that has just ended.
                _holeToggle.Checked = false;
                UpdateSelectionStatus();
            }));
        }

        private void UpdateSelectionStatus(string message = null)
        {
            // The label is null while the form is still being built.
            if (_selectionStatus == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message))
            {
                _selectionStatus.ForeColor = Color.Firebrick;
                _selectionStatus.Text = message;
                return;
            }

            int count = _holeSession.SelectedHoles.Count;
            _selectionStatus.ForeColor = Color.DimGray;
            _selectionStatus.Text = count == 0
                ? "No holes selected. Pick the cylindrical face of each hole."
                : $"{count} hole{(count == 1 ? string.Empty : "s")} selected.";
        }
    }
}
