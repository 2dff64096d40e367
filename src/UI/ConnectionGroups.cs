using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services;

namespace GalnoNia.UI;

/// <summary>
/// The <see cref="GroupBox"/> sections the connection dialogs are made of.
///
/// Each group is a <see cref="FieldGroup"/>. Whenever its state changes - an edit, a
/// toggle, or a <see cref="FieldGroup.Batch"/> applied from outside - it raises
/// <see cref="FieldGroup.Changed"/> once, so the dialog can refresh the 3D preview.
/// Updates made inside a batch stay silent until the batch has finished.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class ConnectionGroups
{
    public static PresetFields BuildPresetGroup()
    {
        return new PresetFields();
    }

    public static SettingsPresetFields BuildSettingsPresetGroup(string key)
    {
        return new SettingsPresetFields(key);
    }

    public static PlateFields BuildPlateGroup(string caption = "First plate")
    {
        return new PlateFields(caption);
    }

    public static HoleFields BuildHolesGroup(bool withPropagate = true, bool withEdgeDistance = true)
    {
        return new HoleFields(withPropagate, withEdgeDistance);
    }

    /// <summary><paramref name="checkedByDefault"/> false starts the group on holes only.</summary>
    public static BoltFields BuildBoltsGroup(EventHandler onAssemble, bool withHolesOnlyDiameter = false, bool checkedByDefault = true)
    {
        var fields = new BoltFields(onAssemble, withHolesOnlyDiameter);
        fields.HolesOnly.Checked = !checkedByDefault;
        return fields;
    }

    public static FinishFields BuildFinishGroup(IEnumerable<string>? materials = null)
    {
        return new FinishFields(materials);
    }

    public static ConnectionSideFields BuildConnectionSideGroup(string caption)
    {
        return new ConnectionSideFields(caption);
    }

    /// <summary>The three templates on offer.</summary>
    private static readonly object[] Templates =
    {
        "Default plate",
        "Thin plate",
        "Heavy plate",
    };

    /// <summary>
    /// A boxed group of controls that reports its changes through <see cref="Changed"/>.
    /// </summary>
    public abstract class FieldGroup
    {
        private bool _suspended;

        protected FieldGroup(string caption, int height)
        {
            Group = DialogControls.CreateGroup(caption, height);
        }

        public GroupBox Group { get; }

        public event EventHandler? Changed;

        /// <summary>Run several updates silently, then raise <see cref="Changed"/> once.</summary>
        protected void Batch(Action apply)
        {
            // While this flag is set, RaiseChanged drops every event, so the many ValueChanged and
            // CheckedChanged events fired by apply() never reach listeners.
            _suspended = true;
            try
            {
                apply();
            }
            finally
            {
                // Cleared in finally so that an exception thrown inside apply() cannot leave the
                // group muted; after an exception the single Changed below is skipped, because the
                // exception propagates first.
                _suspended = false;
            }

            // Raised exactly once per batch, even when apply() changed nothing or only changed
            // values that were clamped to the same value.
            RaiseChanged();
        }

        protected void Track(NumericUpDown numeric)
        {
            // NumericUpDown raises ValueChanged only when the value really changes, so setting the
            // current value again reports nothing.
            numeric.ValueChanged += (_, _) => { RaiseChanged(); };
        }

        protected void Track(CheckBox check)
        {
            check.CheckedChanged += (_, _) => { RaiseChanged(); };
        }

        protected void Track(ComboBox combo)
        {
            combo.SelectedIndexChanged += (_, _) => { RaiseChanged(); };
        }

        protected void Track(RadioButton radio)
        {
            // Both radio buttons of a pair are tracked, so a single switch between them raises
            // Changed twice: once as one unchecks and once as the other checks.
            radio.CheckedChanged += (_, _) => { RaiseChanged(); };
        }

        /// <summary>Set a spin box, clamped to its range.</summary>
        protected static void SetValue(NumericUpDown numeric, double value)
        {
            // A double outside the decimal range (NaN, infinity or a very large magnitude) throws
            // OverflowException here before any clamping happens.
            decimal target = (decimal)value;
            // Clamping first means a stored value outside the range never throws; for example,
            // 6000 lands on 5000 in an offset box, and -5 lands on 0.
            numeric.Value = Math.Min(numeric.Maximum, Math.Max(numeric.Minimum, target));
        }

        protected void RaiseChanged()
        {
            if (!_suspended)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The <i>Presets</i> box: a stored-preset dropdown with Save/Load/&quot;..&quot;
    /// buttons, and a filter for hiding presets that do not fit the current profile.
    /// </summary>
    public sealed class PresetFields : FieldGroup
    {
        public PresetFields()
            : base("Presets", DialogControls.GroupHeight(rows: 2) + 18)
        {
            Names = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Location = new Point(8, DialogControls.RowTop(0)),
                Width = 112,
                MaxDropDownItems = 20,
                IntegralHeight = false,
            };
            DialogControls.FitDropDownToItems(Names);
            Names.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            Names.AutoCompleteSource = AutoCompleteSource.ListItems;
            // Save / Load / "..".
            int importX = DialogControls.FieldColumnRight - 32;
            // The buttons are laid out right to left from the field column's right edge, 46 px
            // apart: 42 px of button plus a 4 px gap.
            int loadX = importX - 46;
            int saveX = loadX - 46;
            // The name box stretches to stop 14 px short of Save, overriding the width of 112 set
            // above.
            Names.Width = saveX - 14;
            Save = new Button { Text = "Save", Location = new Point(saveX, DialogControls.RowTop(0) - 1), Size = new Size(42, 24) };
            Load = new Button { Text = "Load", Location = new Point(loadX, DialogControls.RowTop(0) - 1), Size = new Size(42, 24) };
            Import = new Button { Text = "...", Location = new Point(importX, DialogControls.RowTop(0) - 1), Size = new Size(32, 24) };
            Group.Controls.Add(Names);
            Group.Controls.Add(Save);
            Group.Controls.Add(Load);
            Group.Controls.Add(Import);

            // Filter is tracked but the name box is not, so typing or picking a preset raises no
            // Changed.
            Filter = DialogControls.AddCheckRow(Group, "Filter by profile", 1, @checked: true);
            Track(Filter);
            Note = DialogControls.AddNote(Group, string.Empty, DialogControls.RowTop(2) - 2, 16);
        }

        public ComboBox Names { get; }
        public Button Save { get; }
        public Button Load { get; }
        /// <summary>The &quot;..&quot; button.</summary>
        public Button Import { get; }
        public CheckBox Filter { get; }
        public Label Note { get; }

        public string TypedName => (Names.Text ?? string.Empty).Trim();

        /// <summary>Refresh the saved-preset list, keeping what is typed in the box.</summary>
        public void SetPresets(IEnumerable<EndplatePreset> presets)
        {
            // Items.Clear() can reset the text of an editable combo, so the typed name is read
            // first and restored afterwards.
            string remembered = Names.Text;
            Names.Items.Clear();
            foreach (EndplatePreset preset in presets)
            {
                Names.Items.Add(preset);
            }

            // The text is restored as text only; SelectedIndex is not restored, even when the name
            // matches one of the new items.
            Names.Text = remembered;
        }
    }

    /// <summary>
    /// The plate box: the plate's footprint offsets, its thickness and its rotation
    /// about its own axis.
    /// </summary>
    public sealed class PlateFields : FieldGroup
    {
        public PlateFields(string caption)
            : base(caption, DialogControls.GroupHeight(rows: 6))
        {
            Left = AddOffset("Left offset [mm]", 0, 0m);
            Right = AddOffset("Right offset [mm]", 1, 0m);
            Top = AddOffset("Top offset [mm]", 2, 0m);
            Bottom = AddOffset("Bottom offset [mm]", 3, 0m);
            Thickness = AddOffset("Thickness [mm]", 4, 10m);
            // The angle spans two full turns, from -360 to 360, in 15 degree steps, and is the
            // only plate value allowed below zero.
            Angle = DialogControls.AddNumericRow(Group, "Angle [deg]", 5, -360m, 360m, 15m, 1);
            Track(Angle);
        }

        public NumericUpDown Left { get; }
        public NumericUpDown Right { get; }
        public NumericUpDown Top { get; }
        public NumericUpDown Bottom { get; }
        public NumericUpDown Thickness { get; }
        public NumericUpDown Angle { get; }

        /// <summary>Apply a stored value, raising <see cref="FieldGroup.Changed"/> once.</summary>
        public void Apply(EndplateOptions options)
        {
            // These six separate value changes reach listeners as one Changed, so the preview
            // rebuilds once per applied preset.
            Batch(() =>
            {
                SetValue(Left, options.LeftDistanceMm);
                SetValue(Right, options.RightDistanceMm);
                SetValue(Top, options.UpperDistanceMm);
                SetValue(Bottom, options.LowerDistanceMm);
                SetValue(Thickness, options.ThicknessMm);
                SetValue(Angle, options.RotationDeg);
            });
        }

        private NumericUpDown AddOffset(string caption, int rowIndex, decimal value)
        {
            NumericUpDown spin = DialogControls.AddNumericRow(Group, caption, rowIndex, 0m, 5000m, 1m, 2);
            // The value is set before Track, so the initial value raises no Changed.
            spin.Value = value;
            Track(spin);
            return spin;
        }
    }

    /// <summary>
    /// The <i>Holes</i> box: the hole diameter and the bolt grid - rows, columns and
    /// spacing - plus the optional propagate switch.
    /// </summary>
    public sealed class HoleFields : FieldGroup
    {
        /// <summary>The width of every grid spin box in this group.</summary>
        private const int ColumnWidth = 110;

        /// <summary>The x origin of the left column.</summary>
        private const int LeftColumnX = 8;

        /// <summary>The x origin of the right column.</summary>
        private const int RightColumnX = 140;

        /// <param name="withPropagate">Include the <i>Propagate holes</i> switch.</param>
        /// <param name="withEdgeDistance">
        /// Include the extra row carrying the first row's distance from its edge.
        /// </param>
        public HoleFields(bool withPropagate, bool withEdgeDistance)
            : base("Holes", DialogControls.GroupHeight(rows: withEdgeDistance ? 6 : 5) + 4)
        {
            // Column x positions: the left column spans 8..118 px and the right column starts at
            // 140, leaving a 22 px gap.
            int row = 0;

            if (withPropagate)
            {
                // row++ happens only when the switch is present, so every row below it moves up by
                // one when it is left out.
                Propagate = DialogControls.AddCheckRow(Group, "Propagate holes", row++);
                Track(Propagate);
            }

            Diameter = DialogControls.AddNumericRow(Group, "Diameter [mm]", row++, 0m, 200m, 1m, 2);
            // Set before Track, so this default of 18 mm is silent.
            Diameter.Value = 18m;
            Track(Diameter);

            AddColumnHeader("Rows", LeftColumnX, row);
            AddColumnHeader("Columns", RightColumnX, row);
            row++;

            // The counts allow 0 and have no decimals, so a grid with zero rows or columns can be
            // entered.
            RowCount = AddGridValue(LeftColumnX, row, 0m, 50m, decimals: 0);
            ColumnCount = AddGridValue(RightColumnX, row, 0m, 50m, decimals: 0);
            row++;

            if (withEdgeDistance)
            {
                // With the edge-distance row, the row spacing moves to its own third line and
                // defaults to 230 mm, while the 70 mm default goes to the first-row offset.
                FirstRowOffset = AddGridValue(LeftColumnX, row, 70m, 5000m);
                ColumnSpacing = AddGridValue(RightColumnX, row, 45m, 5000m);
                row++;
                RowSpacing = AddGridValue(LeftColumnX, row, 230m, 5000m);
            }
            else
            {
                // Without the edge-distance row, the row spacing takes the 70 mm default.
                RowSpacing = AddGridValue(LeftColumnX, row, 70m, 5000m);
                ColumnSpacing = AddGridValue(RightColumnX, row, 45m, 5000m);
            }
        }

        /// <summary>Null when the switch is not shown.</summary>
        public CheckBox? Propagate { get; }
        public NumericUpDown Diameter { get; }
        public NumericUpDown RowCount { get; }
        /// <summary>Distance from the plate's edge to the first grid row. Null when hidden.</summary>
        public NumericUpDown? FirstRowOffset { get; }
        public NumericUpDown RowSpacing { get; }
        public NumericUpDown ColumnCount { get; }
        public NumericUpDown ColumnSpacing { get; }

        /// <summary>Apply a stored value, raising <see cref="FieldGroup.Changed"/> once.</summary>
        public void Apply(EndplateOptions options)
        {
            Batch(() =>
            {
                // The optional controls are skipped when hidden, so their stored values are simply
                // ignored.
                if (Propagate is not null)
                {
                    Propagate.Checked = options.PropagateHoles;
                }

                SetValue(Diameter, options.HoleDiameterMm);
                SetValue(RowCount, options.RowCount);
                SetValue(RowSpacing, options.RowSpacingMm);
                SetValue(ColumnCount, options.ColumnCount);
                SetValue(ColumnSpacing, options.ColumnSpacingMm);
                if (FirstRowOffset is not null)
                {
                    SetValue(FirstRowOffset, options.FirstRowOffsetMm);
                }
            });
        }

        /// <summary>A small caption over a grid column of two spin boxes.</summary>
        private void AddColumnHeader(string caption, int x, int rowIndex)
        {
            Group.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Location = new Point(x, DialogControls.RowTop(rowIndex) + 3),
            });
        }

        /// <summary>A right-aligned spin box inside the 110 px grid column.</summary>
        private NumericUpDown AddGridValue(int x, int rowIndex, decimal value, decimal maximum, int decimals = 2)
        {
            var spin = new NumericUpDown
            {
                Minimum = 0m,
                Maximum = maximum,
                DecimalPlaces = decimals,
                TextAlign = HorizontalAlignment.Right,
                Location = new Point(x, DialogControls.RowTop(rowIndex)),
                Width = ColumnWidth,
                Value = value,
            };
            Group.Controls.Add(spin);
            Track(spin);
            return spin;
        }
    }

    /// <summary>
    /// The <i>Bolts</i> box: whether the connection places bolts or bores holes only,
    /// the bolt strings, the direction-flip switch, and <b>Assemble</b>.
    ///
    /// The <i>holes-only</i> option greys Assemble, the bolt list and Flip direction out
    /// and enables the diameter field, when there is one.
    /// </summary>
    public sealed class BoltFields : FieldGroup
    {
        /// <summary>
        /// Build the group. <paramref name="withHolesOnlyDiameter"/> adds the diameter
        /// box beneath the holes-only radio button.
        /// </summary>
        public BoltFields(EventHandler onAssemble, bool withHolesOnlyDiameter)
            : base("Bolts", withHolesOnlyDiameter ? 214 : 188)
        {
            PlaceBolts = new RadioButton
            {
                Text = "Place bolts",
                AutoSize = true,
                Checked = true,
                Location = new Point(8, DialogControls.RowTop(0)),
            };

            Assemble = DialogControls.AddWideButton(Group, "Assemble...", 1);
            // A null onAssemble is tolerated here, though the parameter type does not mark it
            // nullable.
            if (onAssemble is not null)
            {
                Assemble.Click += onAssemble;
            }

            Fasteners = new ListBox
            {
                Location = new Point(8, DialogControls.RowTop(2)),
                Size = new Size(284, 56),
                IntegralHeight = false,
            };
            FlipDirection = new CheckBox
            {
                Text = "Flip direction",
                AutoSize = true,
                Location = new Point(8, DialogControls.RowTop(2) + 62),
            };

            HolesOnly = new RadioButton
            {
                Text = "Create holes only",
                AutoSize = true,
                Location = new Point(8, DialogControls.RowTop(2) + 86),
            };

            Group.Controls.Add(PlaceBolts);
            Group.Controls.Add(Fasteners);
            Group.Controls.Add(FlipDirection);
            Group.Controls.Add(HolesOnly);

            if (withHolesOnlyDiameter)
            {
                HolesOnlyDiameter = new NumericUpDown
                {
                    Minimum = 0m,
                    Maximum = 500m,
                    DecimalPlaces = 2,
                    TextAlign = HorizontalAlignment.Right,
                    Location = new Point(8 + 56 + 128, DialogControls.RowTop(2) + 110),
                    Width = 100,
                };
                Group.Controls.Add(HolesOnlyDiameter);
                Track(HolesOnlyDiameter);
            }

            // SyncMode is wired to HolesOnly only; because the two radio buttons share the group,
            // checking PlaceBolts also fires HolesOnly.CheckedChanged.
            HolesOnly.CheckedChanged += (_, _) => { SyncMode(); };
            Track(PlaceBolts);
            Track(HolesOnly);
            Track(FlipDirection);
            // Runs once so the enabled states match the starting choice, Place bolts.
            SyncMode();
        }

        public RadioButton PlaceBolts { get; }
        public RadioButton HolesOnly { get; }
        public Button Assemble { get; }
        public ListBox Fasteners { get; }
        public CheckBox FlipDirection { get; }

        /// <summary>Diameter used when holes are bored without bolts. Null when the group has none.</summary>
        public NumericUpDown? HolesOnlyDiameter { get; }

        /// <summary>Bolt strings cannot be assembled, or flipped, in holes-only mode.</summary>
        private void SyncMode()
        {
            bool assembled = !HolesOnly.Checked;
            Assemble.Enabled = assembled;
            Fasteners.Enabled = assembled;
            FlipDirection.Enabled = assembled;
            if (HolesOnlyDiameter is not null)
            {
                HolesOnlyDiameter.Enabled = !assembled;
            }
        }
    }

    /// <summary>The placeholder shown when no saved material is picked.</summary>
    private const string NoMaterialOption = "(none)";

    /// <summary>
    /// The <i>Template</i> and <i>Material</i> choices together in one frame.
    ///
    /// The template starts at its first item and the material at <i>(none)</i>.
    /// </summary>
    public sealed class FinishFields : FieldGroup
    {
        /// <summary>
        /// Build the group. <paramref name="materials"/> is the saved-material list by
        /// library name; an empty or null enumeration leaves just <i>(none)</i> to pick.
        /// </summary>
        public FinishFields(IEnumerable<string>? materials)
            : base("Template and material", DialogControls.GroupHeight(rows: 2))
        {
            Template = DialogControls.AddComboRow(Group, "Template", 0);
            // The shared Templates array is added by item reference, so every FinishFields lists
            // the same three strings.
            Template.Items.AddRange(Templates);
            Template.SelectedIndex = 0;

            Material = DialogControls.AddComboRow(Group, "Material", 1);
            // (none) always sits at index 0; Select and SelectedMaterial both rely on that
            // position.
            Material.Items.Add(NoMaterialOption);
            if (materials is not null)
            {
                foreach (string material in materials)
                {
                    Material.Items.Add(material);
                }
            }

            // Selected before Track, so the starting choices raise no Changed.
            Material.SelectedIndex = 0;

            Track(Template);
            Track(Material);
        }

        public ComboBox Template { get; }
        public ComboBox Material { get; }

        /// <summary>
        /// The material's library name, or <see cref="string.Empty"/> when nothing is
        /// picked.
        /// </summary>
        public string SelectedMaterial =>
            Material.SelectedItem is string name && !string.Equals(name, NoMaterialOption, System.StringComparison.Ordinal)
                ? name
                : string.Empty;

        /// <summary>
        /// Select a material by name. An empty name picks <i>(none)</i>; an unmatched
        /// name leaves the selection as it is.
        /// </summary>
        public void Select(string materialName)
        {
            if (string.IsNullOrEmpty(materialName))
            {
                Material.SelectedIndex = 0;
                return;
            }

            // IndexOf uses Equals, so the match is exact and case-sensitive; a name that differs
            // only by case leaves the selection unchanged.
            int index = Material.Items.IndexOf(materialName);
            if (index >= 0)
            {
                Material.SelectedIndex = index;
            }
        }
    }

    /// <summary>
    /// A connection side's own frame, holding the fastening mode and its bolt pattern.
    /// </summary>
    public sealed class ConnectionSideFields : FieldGroup
    {
        public ConnectionSideFields(string caption)
            : base(caption, DialogControls.GroupHeight(rows: 5))
        {
            Mode = DialogControls.AddComboRow(Group, "Connection", 0);
            Mode.Items.AddRange(new object[] { "Bolted", "Welded" });
            // Set before SelectedIndexChanged is wired, so the constructor calls SyncPattern
            // itself below.
            Mode.SelectedIndex = 0;

            // Rows start at 2 and columns at 1, but both allow 0.
            RowCount = AddValue("Rows", 1, 2m, 50m, decimals: 0);
            RowSpacing = AddValue("Row spacing [mm]", 2, 70m, 2000m, decimals: 2);
            ColumnCount = AddValue("Columns", 3, 1m, 50m, decimals: 0);
            ColumnSpacing = AddValue("Column spacing [mm]", 4, 60m, 2000m, decimals: 2);

            // Subscribed before Track so the pattern is greyed out before the dialog's Changed
            // handler runs.
            Mode.SelectedIndexChanged += (_, _) => { SyncPattern(); };
            Track(Mode);
            SyncPattern();
        }

        /// <summary>Index 0 is bolted; anything else takes the connection welded.</summary>
        public ComboBox Mode { get; }
        public NumericUpDown RowCount { get; }
        public NumericUpDown RowSpacing { get; }
        public NumericUpDown ColumnCount { get; }
        public NumericUpDown ColumnSpacing { get; }

        private NumericUpDown AddValue(string caption, int rowIndex, decimal value, decimal maximum, int decimals)
        {
            NumericUpDown spin = DialogControls.AddNumericRow(
                Group, caption, rowIndex, 0m, maximum, 1m, decimals);
            spin.Value = value;
            Track(spin);
            return spin;
        }

        /// <summary>
        /// A welded connection takes no bolt pattern, so the group greys it out.
        /// </summary>
        private void SyncPattern()
        {
            bool bolted = Mode.SelectedIndex == 0;
            // SetRowEnabled takes the spin box, so it also greys out the row's caption.
            DialogControls.SetRowEnabled(RowCount, bolted);
            DialogControls.SetRowEnabled(RowSpacing, bolted);
            DialogControls.SetRowEnabled(ColumnCount, bolted);
            DialogControls.SetRowEnabled(ColumnSpacing, bolted);
        }
    }
}
