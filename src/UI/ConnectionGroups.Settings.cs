/*
 * Builds a one-row preset box for a settings dialog: an editable, auto-completing name list, Save,
 * Load and X buttons, and a note line beneath. Reload fills the list for the preset type in _key,
 * built-in standards first and then saved presets, and Say writes the note. Nothing here calls
 * Track, so these controls raise no Changed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalnoNia.Services;

namespace GalnoNia.UI;

/// <summary>
/// The stored-preset box used by the settings dialogs.
/// </summary>
public static partial class ConnectionGroups
{
    /// <summary>
    /// The stored-preset listing for a settings dialog - its own box rather than the
    /// end-plate <i>Presets</i> one, keyed by the preset type it lists.
    /// </summary>
    public sealed class SettingsPresetFields : FieldGroup
    {
        public SettingsPresetFields(string key)
            : base("Presets", DialogControls.GroupHeight(rows: 1) + 20)
        {
            _key = key;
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

            // Buttons are placed right to left from the column edge, each 42 px button taking 46
            // px with its gap. With an edge of 300 the X button sits at 268, Load at 222 and Save
            // at 176, and the name box, starting at 8, gets a width of 162.
            int importX = DialogControls.FieldColumnRight - 32;
            int loadX = importX - 46;
            int saveX = loadX - 46;
            Names.Width = saveX - 14;
            Save = new Button { Text = "Save", Location = new Point(saveX, DialogControls.RowTop(0) - 1), Size = new Size(42, 24) };
            Load = new Button { Text = "Load", Location = new Point(loadX, DialogControls.RowTop(0) - 1), Size = new Size(42, 24) };
            Delete = new Button { Text = "X", Location = new Point(importX, DialogControls.RowTop(0) - 1), Size = new Size(32, 24) };
            Group.Controls.Add(Names);
            Group.Controls.Add(Save);
            Group.Controls.Add(Load);
            Group.Controls.Add(Delete);

            Note = DialogControls.AddNote(Group, string.Empty, DialogControls.RowTop(1) - 2, 16);
            // Reload ends by calling Say, which writes to Note, so Note must exist first.
            Reload();
        }

        private readonly string _key;

        public ComboBox Names { get; }
        public Button Save { get; }
        public Button Load { get; }
        /// <summary>Drop a preset.</summary>
        public Button Delete { get; }
        public Label Note { get; }

        public string TypedName => (Names.Text ?? string.Empty).Trim();

        /// <summary>
        /// Rebuild the list from the built-in standards and whatever has been saved,
        /// remembering what was typed.
        /// </summary>
        public void Reload()
        {
            // The typed text is kept before the items are cleared and put back once both lists are
            // added.
            string remembered = Names.Text;
            Names.Items.Clear();
            IReadOnlyList<string> standards = ConnectionStandards.Names(_key);
            foreach (string name in standards)
            {
                Names.Items.Add(name);
            }

            // Saved names follow the standards unchanged, so a name in both lists shows twice.
            IReadOnlyList<string> saved = DialogPresets.Names(_key);
            foreach (string name in saved)
            {
                Names.Items.Add(name);
            }

            Names.Text = remembered;

            // The hint appears only when both lists are empty; otherwise the note is cleared.
            Say(saved.Count > 0 || standards.Count > 0 ? string.Empty : "No presets saved yet.");
        }

        public void Say(string message, bool isProblem = false)
        {
            Note.ForeColor = isProblem ? Color.Firebrick : Color.DimGray;
            Note.Text = message ?? string.Empty;
        }
    }
}
