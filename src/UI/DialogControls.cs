using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalnoNia.UI;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DialogControls
{
    public static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(0, 122, 194);
    public static readonly System.Drawing.Color AccentHover = System.Drawing.Color.FromArgb(0, 140, 216);
    public static readonly System.Drawing.Color AddGreen = System.Drawing.Color.FromArgb(16, 137, 62);
    private const int LabelLeft = 8;
    private const int FieldWidth = 156;
    private const int FieldLeft = 136;
    private const int NumericWidth = 100;
    public const int GroupWidth = 300;

    public static void StylePrimary(System.Windows.Forms.Button button)
    {
        button.Tag = "primary";
        button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = AccentHover;
        button.BackColor = Accent;
        button.ForeColor = System.Drawing.Color.White;
        button.UseVisualStyleBackColor = false;
    }

    public static void StyleSecondary(System.Windows.Forms.Button button)
    {
        button.Tag = "secondary";
        button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(170, 170, 170);
        button.BackColor = System.Drawing.Color.White;
        button.ForeColor = System.Drawing.Color.FromArgb(40, 40, 40);
        button.UseVisualStyleBackColor = false;
    }

    public static void StyleAdd(System.Windows.Forms.Button button)
    {
        button.Tag = "add";
        button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(170, 170, 170);
        button.BackColor = System.Drawing.Color.White;
        button.ForeColor = AddGreen;
        button.Font = new System.Drawing.Font(button.Font.FontFamily, 11f, System.Drawing.FontStyle.Bold);
        button.UseVisualStyleBackColor = false;
    }

    /// <summary>Settable state icons for the "Select Members" toggles: an accent mouse-pointer
    /// glyph, visually distinct from an ordinary checkbox in either state.</summary>
    private static System.Drawing.Bitmap? _selectionCursorIcon;

    /// <summary>
    /// Builds the 16x16 pointer glyph on first use and returns the cached instance after that, so
    /// every toggle shares one Bitmap and none of them may dispose it.
    /// </summary>
    public static System.Drawing.Image SelectionCursorIcon()
    {
        if (_selectionCursorIcon is not null)
        {
            return _selectionCursorIcon;
        }

        var icon = new System.Drawing.Bitmap(16, 16);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            // A closed seven-point outline; filling before stroking keeps the white outline on top
            // of the accent fill.
            path.AddPolygon(new[]
            {
                new System.Drawing.PointF(2f, 1f),
                new System.Drawing.PointF(2f, 12.5f),
                new System.Drawing.PointF(5f, 9.8f),
                new System.Drawing.PointF(7.2f, 14f),
                new System.Drawing.PointF(9f, 13f),
                new System.Drawing.PointF(6.9f, 8.9f),
                new System.Drawing.PointF(10.5f, 8.6f)
            });
            path.CloseFigure();
            using var fill = new System.Drawing.SolidBrush(Accent);
            using var outline = new System.Drawing.Pen(System.Drawing.Color.White, 1.1f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
        }

        _selectionCursorIcon = icon;
        return icon;
    }

    /// <summary>Left edge of every value/combo/button field — one shared column path so a row
    /// with no editable value can still report where its value would sit, for conditional rows.</summary>
    public static int FieldColumnLeft => FieldLeft;

    /// <summary>Right edge of the widest (full-width) field — used to right-align numeric inputs
    /// and checkboxes at a shared edge, even though numeric inputs are narrower than the
    /// text fields.</summary>
    public static int FieldColumnRight => FieldLeft + FieldWidth;

    /// <summary>Shared width of every numeric input.</summary>
    public static int NumericFieldWidth => NumericWidth;

    /// <summary>
    /// Rows are 27 px apart starting 22 px down, leaving room for the group caption: row 0 sits at
    /// 22, row 1 at 49, row 3 at 103.
    /// </summary>
    public static int RowTop(int rowIndex) => 22 + (rowIndex * 27);

    // Exposed so callers can size a collapsible group's expanded height when its rows are
    // built after construction (rather than at construction time, via CreateGroup's
    // explicit height).
    public static int GroupHeight(int rows) => RowTop(rows) + 4;

    /// <summary>
    /// The caption gets three leading spaces, and they stay part of Text, so code reading the
    /// group's Text back sees them too.
    /// </summary>
    public static System.Windows.Forms.GroupBox CreateGroup(string caption, int height)
    {
        return new CollapsibleGroupBox
        {
            Text = "   " + caption,
            Width = GroupWidth,
            Height = height,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8)
        };
    }

    public static System.Windows.Forms.ComboBox AddComboRow(System.Windows.Forms.Control parent, string caption, int rowIndex)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var combo = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Location = new System.Drawing.Point(FieldLeft, RowTop(rowIndex)),
            Width = FieldWidth,
            MaxDropDownItems = 20,
            IntegralHeight = false
        };
        // Must run before the combo is shown; the width is recomputed on every DropDown, so items
        // added later are still measured.
        FitDropDownToItems(combo);
        // Each row label's Tag holds its field. SetRowEnabled finds the label by comparing Tag
        // with the field reference, so this assignment is what lets a row be disabled as a unit.
        label.Tag = combo;
        parent.Controls.Add(combo);
        return combo;
    }

    /// <summary>ComboBox.DropDownWidth defaults to the combo's own width, which truncates
    /// longer item text (e.g. a full material list) even though the items themselves
    /// load completely — so size the dropdown to fit its widest item instead.</summary>
    public static void FitDropDownToItems(System.Windows.Forms.ComboBox combo)
    {
        combo.DropDown += (_, _) =>
        {
            // Starts from the combo's own width, so the list is never narrower than the box. Empty
            // item text is not measured.
            int widest = combo.Width;
            using (var graphics = combo.CreateGraphics())
            {
                foreach (object? item in combo.Items)
                {
                    string text = combo.GetItemText(item);
                    if (!string.IsNullOrEmpty(text))
                    {
                        widest = Math.Max(widest, System.Windows.Forms.TextRenderer.MeasureText(graphics, text, combo.Font).Width);
                    }
                }
            }
            // Adds room for the vertical scrollbar plus 8 px, then caps the total at 600 px. For
            // example, a 700 px widest item becomes min(700 + bar + 8, 600) = 600.
            int scrollbar = System.Windows.Forms.SystemInformation.VerticalScrollBarWidth + 8;
            combo.DropDownWidth = Math.Min(widest + scrollbar, 600);
        };
    }

    public static System.Windows.Forms.Button AddButtonRow(System.Windows.Forms.Control parent, string caption, int rowIndex, string buttonText)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var button = new System.Windows.Forms.Button
        {
            Text = buttonText,
            Location = new System.Drawing.Point(FieldLeft, RowTop(rowIndex) - 1),
            Width = FieldWidth,
            Height = 23
        };
        label.Tag = button;
        parent.Controls.Add(button);
        return button;
    }

    public static System.Windows.Forms.NumericUpDown AddNumericRow(System.Windows.Forms.Control parent, string caption, int rowIndex, decimal minimum, decimal maximum, decimal increment = 1m, int decimalPlaces = 1)
    {
        // Label placement and tagging follow the same pattern as the other rows, so SetRowEnabled
        // works on numeric rows too.
        var label = AddRowLabel(parent, caption, rowIndex);
        // Right-aligned (rather than the control's default left), so every input —
        // single- or dual-valued — shares a fixed right edge with every other widget
        // in its section instead of starting at a fixed left edge.
        var numeric = new System.Windows.Forms.NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            DecimalPlaces = decimalPlaces,
            TextAlign = System.Windows.Forms.HorizontalAlignment.Right,
            Location = new System.Drawing.Point(FieldColumnRight - NumericWidth, RowTop(rowIndex)),
            Width = NumericWidth
        };
        label.Tag = numeric;
        parent.Controls.Add(numeric);
        return numeric;
    }

    /// <summary>Placed against the shared right edge of the field column, so a standalone
    /// checkbox question and a single numeric value in the same section read as one
    /// uniform right-aligned column, not two mismatched ones.</summary>
    public static System.Windows.Forms.CheckBox AddCheckRow(System.Windows.Forms.Control parent, string caption, int rowIndex, bool @checked = false)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var check = new System.Windows.Forms.CheckBox
        {
            AutoSize = true,
            Checked = @checked,
            Location = new System.Drawing.Point(FieldColumnRight - 18, RowTop(rowIndex) + 2)
        };
        label.Tag = check;
        parent.Controls.Add(check);
        return check;
    }

    /// <summary>
    /// A full-width toggle button (text + an accent mouse-pointer glyph) used for the
    /// "Select Members" state — rows are a uniform 156 wide at a fixed left edge, like
    /// every other field in the dialog, rather than only as wide as the text.
    /// </summary>
    public static System.Windows.Forms.CheckBox AddToggleRow(System.Windows.Forms.Control parent, string caption, int rowIndex)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var toggle = new System.Windows.Forms.CheckBox
        {
            Text = "Pick",
            Appearance = System.Windows.Forms.Appearance.Button,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Image = SelectionCursorIcon(),
            ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
            TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText,
            Padding = new System.Windows.Forms.Padding(8, 0, 0, 0),
            Location = new System.Drawing.Point(FieldLeft, RowTop(rowIndex) - 1),
            Size = new System.Drawing.Size(FieldWidth, 24)
        };
        label.Tag = toggle;
        parent.Controls.Add(toggle);
        return toggle;
    }

    /// <summary>A full-width button placed within a row's vertical extent but not anchored
    /// to a caption — used for actions that aren't "the value of a setting" (e.g. adding a
    /// new one), where a caption like "Add" would read as if it were asking a question.</summary>
    public static System.Windows.Forms.Button AddWideButton(System.Windows.Forms.Control parent, string text, int rowIndex)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = text,
            Location = new System.Drawing.Point(LabelLeft, RowTop(rowIndex) - 1),
            Size = new System.Drawing.Size(FieldWidth + (FieldLeft - LabelLeft), 24)
        };
        parent.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// A row of radio buttons rendered as corner-style icon tiles instead of plain text
    /// — each option's name is kept as its tile's tool-tip and <c>Tag</c>, so a caller
    /// reading <c>button.Tag as string</c> or <c>button.Checked</c> works identically
    /// against either kind of row.
    /// </summary>
    public static System.Windows.Forms.RadioButton[] AddGlyphChoiceRow(
        System.Windows.Forms.Control parent,
        string caption,
        int rowIndex,
        System.Windows.Forms.ToolTip? tips,
        params (string Name, CornerGlyph Glyph)[] options)
    {
        // Converts each CornerGlyph to its cached icon, then hands off to the image overload, so
        // both overloads lay out tiles identically.
        var images = new (string Name, System.Drawing.Image Image)[options.Length];
        for (int index = 0; index < options.Length; index++)
        {
            images[index] = (options[index].Name, CornerIcon(options[index].Glyph));
        }

        return AddGlyphChoiceRow(parent, caption, rowIndex, tips, images);
    }

    /// <summary>
    /// Same tile-style renderer as above, but taking an already-rendered icon plus its
    /// own tool-tip/metadata name per option — used when the icon isn't one of the fixed
    /// <see cref="CornerGlyph"/> sketches.
    /// </summary>
    public static System.Windows.Forms.RadioButton[] AddGlyphChoiceRow(
        System.Windows.Forms.Control parent,
        string caption,
        int rowIndex,
        System.Windows.Forms.ToolTip? tips,
        params (string Name, System.Drawing.Image Image)[] options)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var buttons = new System.Windows.Forms.RadioButton[options.Length];
        int tileWidth = 40;
        int gap = 3;
        // Total width is n tiles plus n - 1 gaps. Three options give 3*40 + 2*3 = 126, so startX =
        // max(136, 292 - 126) = 166.
        int totalWidth = (options.Length * tileWidth) + ((options.Length - 1) * gap);
        // Right-aligned at FieldColumnRight, to match every other widget on the dialog;
        // clamped at the field column's left edge for a set of options wider than
        // the field itself, rather than letting the first tile start off-screen.
        int startX = Math.Max(FieldColumnLeft, FieldColumnRight - totalWidth);

        for (int index = 0; index < options.Length; index++)
        {
            buttons[index] = new System.Windows.Forms.RadioButton
            {
                Appearance = System.Windows.Forms.Appearance.Button,
                Image = options[index].Image,
                ImageAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Checked = index == 0,
                Location = new System.Drawing.Point(startX + (index * (tileWidth + gap)), RowTop(rowIndex) - 1),
                Size = new System.Drawing.Size(tileWidth, 24),
                Tag = options[index].Name
            };
            tips?.SetToolTip(buttons[index], options[index].Name);
            parent.Controls.Add(buttons[index]);
        }

        // Each row is a choice of its own: rows can share a group box, so the tiles clear one
        // another rather than every radio button of the container.
        CheckOneOf(buttons);

        // The label is tied to the first tile only. Passing buttons[0] to SetRowEnabled dims the
        // label, but the other tiles must be enabled or disabled separately.
        label.Tag = buttons[0];
        return buttons;
    }

    public enum CornerGlyph
    {
        Square,
        Radius,
        ReliefHole
    }

    /// <summary>
    /// Each glyph is drawn once and kept for the process lifetime; every caller gets the same
    /// Bitmap instance, so a control that receives one must not dispose it.
    /// </summary>
    private static readonly Dictionary<CornerGlyph, System.Drawing.Bitmap> _cornerIcons = new();

    /// <summary>A plate outline whose top-left corner is chamfered, rounded or cut by a
    /// relief arc. Cached separately from <see cref="CornerIcon"/> so the two icons never
    /// collide.</summary>
    public static System.Drawing.Image PlateCornerIcon(PlateCornerGlyph glyph)
    {
        // Has its own cache keyed by PlateCornerGlyph, separate from the CornerGlyph cache,
        // because the two enums share member names such as Radius.
        if (_plateCornerIcons.TryGetValue(glyph, out var existing))
        {
            return existing;
        }

        var icon = new System.Drawing.Bitmap(26, 18);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            // The outline starts at (10,2) and runs clockwise to (3,9). Each corner variant then
            // closes the gap back to (10,2).
            path.AddLine(10f, 2f, 23f, 2f);
            path.AddLine(23f, 2f, 23f, 16f);
            path.AddLine(23f, 16f, 3f, 16f);
            path.AddLine(3f, 16f, 3f, 9f);
            switch (glyph)
            {
                case PlateCornerGlyph.Radius:
                    // Quarter arc centred at (10,9) with radius 7, swept from (3,9) to (10,2): a
                    // convex rounded corner.
                    path.AddArc(3f, 2f, 14f, 14f, 180f, 90f);
                    break;
                case PlateCornerGlyph.ReliefHole:
                    // Quarter arc centred at (3,2) with radius 7, swept backwards from (3,9) to
                    // (10,2), so the corner is scooped inward.
                    path.AddArc(-4f, -5f, 14f, 14f, 90f, -90f);
                    break;
                default:
                    path.AddLine(3f, 9f, 10f, 2f);
                    break;
            }
            path.CloseFigure();
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(214, 216, 219));
            using var outline = new System.Drawing.Pen(Accent, 1.3f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
        }

        _plateCornerIcons[glyph] = icon;
        return icon;
    }

    public enum PlateCornerGlyph
    {
        Chamfer,
        Radius,
        ReliefHole
    }

    private static readonly Dictionary<PlateCornerGlyph, System.Drawing.Bitmap> _plateCornerIcons = new();

    /// <summary>A filled block with a notch at its inner corner: square, a radius, or a
    /// relief hole.</summary>
    public static System.Drawing.Image CornerIcon(CornerGlyph glyph)
    {
        if (_cornerIcons.TryGetValue(glyph, out var existing))
        {
            return existing;
        }

        var icon = new System.Drawing.Bitmap(26, 18);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            // The outline starts along y = 9, and every notch variant must end exactly at (14,4)
            // so the fixed edges after the switch join it without a gap.
            path.AddLine(0f, 9f, 9f, 9f);
            switch (glyph)
            {
                case CornerGlyph.Radius:
                    // Arc centred at (9,4) with radius 5, from (9,9) back through 90 degrees to
                    // (14,4): a concave rounded inner corner.
                    path.AddArc(4f, -1f, 10f, 10f, 90f, -90f);
                    break;
                case CornerGlyph.ReliefHole:
                    // Arc centred at (14,9) with radius 5, swept 270 degrees from (9,9) to (14,4),
                    // so the relief bulges past the square corner.
                    path.AddArc(9f, 4f, 10f, 10f, 180f, -270f);
                    break;
                default:
                    // Square notch: right to (14,9), then up to (14,4).
                    path.AddLine(9f, 9f, 14f, 9f);
                    path.AddLine(14f, 9f, 14f, 4f);
                    break;
            }
            path.AddLine(14f, 4f, 14f, 0f);
            path.AddLine(14f, 0f, 26f, 0f);
            path.AddLine(26f, 0f, 26f, 18f);
            path.AddLine(26f, 18f, 0f, 18f);
            path.CloseFigure();
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(214, 216, 219));
            using var outline = new System.Drawing.Pen(Accent, 1.3f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
        }

        _cornerIcons[glyph] = icon;
        return icon;
    }

    public enum GussetShapeGlyph
    {
        Standard,
        Compact,
        Rectangular
    }

    private static readonly Dictionary<GussetShapeGlyph, System.Drawing.Bitmap> _gussetShapeIcons = new();

    /// <summary>The three gusset profiles: tapered for standard, a shallow strip for
    /// compact, and a full rectangle for rectangular, each with its left edge stroked
    /// heavier.</summary>
    public static System.Drawing.Image GussetShapeIcon(GussetShapeGlyph glyph)
    {
        if (_gussetShapeIcons.TryGetValue(glyph, out var existing))
        {
            return existing;
        }

        var icon = new System.Drawing.Bitmap(26, 18);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            // Every profile starts along the top edge from (3,2). CloseFigure draws the left edge
            // back to that point.
            path.AddLine(3f, 2f, 23f, 2f);
            switch (glyph)
            {
                case GussetShapeGlyph.Compact:
                    path.AddLine(23f, 2f, 23f, 10f);
                    path.AddLine(23f, 10f, 3f, 10f);
                    break;
                case GussetShapeGlyph.Rectangular:
                    path.AddLine(23f, 2f, 23f, 16f);
                    path.AddLine(23f, 16f, 3f, 16f);
                    break;
                default:
                    path.AddLine(23f, 2f, 23f, 10f);
                    path.AddLine(23f, 10f, 3f, 16f);
                    break;
            }
            path.CloseFigure();
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(214, 216, 219));
            using var outline = new System.Drawing.Pen(Accent, 1.3f);
            using var stub = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 128, 136), 2.2f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
            // The heavier stub covers that left edge. Its length matches the profile: down to y =
            // 10 for Compact and y = 16 otherwise, since the tapered profile also reaches (3,16).
            graphics.DrawLine(stub, 3f, 2f, 3f, glyph == GussetShapeGlyph.Compact ? 10f : 16f);
        }

        _gussetShapeIcons[glyph] = icon;
        return icon;
    }

    public enum RibOffsetGlyph
    {
        Centred,
        FlushBefore,
        FlushAfter
    }

    private static readonly Dictionary<RibOffsetGlyph, System.Drawing.Bitmap> _ribOffsetIcons = new();

    /// <summary>Rib panel relative to the stringer: same position (split at the
    /// stringer mid-depth), fully past it, or fully before it (dashed stringer).</summary>
    public static System.Drawing.Image RibOffsetIcon(RibOffsetGlyph glyph)
    {
        if (_ribOffsetIcons.TryGetValue(glyph, out var existing))
        {
            return existing;
        }

        var icon = new System.Drawing.Bitmap(26, 18);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            // The dashed line at x = 13 marks the stringer reference. An 8 px panel starting at 9
            // straddles it (9 to 17), one starting at 5 ends on it, and one starting at 13 begins
            // on it.
            float panelLeft = glyph switch
            {
                RibOffsetGlyph.FlushBefore => 5f,
                RibOffsetGlyph.FlushAfter => 13f,
                _ => 9f
            };
            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(214, 216, 219)))
            using (var outline = new System.Drawing.Pen(Accent, 1.3f))
            {
                graphics.FillRectangle(fill, panelLeft, 3f, 8f, 12f);
                graphics.DrawRectangle(outline, panelLeft, 3f, 8f, 12f);
            }
            using (var dashed = new System.Drawing.Pen(System.Drawing.Color.FromArgb(196, 72, 72), 1.2f))
            {
                dashed.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Drawn after the panel so the reference line stays visible over the fill.
                graphics.DrawLine(dashed, 13f, 0f, 13f, 18f);
            }
        }

        _ribOffsetIcons[glyph] = icon;
        return icon;
    }

    /// <summary>A rib between two flange bars: full depth, half depth, or half depth
    /// with a slanted top edge.</summary>
    public static System.Drawing.Image RibTypeIcon(RibTypeGlyph glyph)
    {
        if (_ribTypeIcons.TryGetValue(glyph, out var existing))
        {
            return existing;
        }

        var icon = new System.Drawing.Bitmap(26, 18);
        using (var graphics = System.Drawing.Graphics.FromImage(icon))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);
            using (var bar = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(188, 192, 196)))
            {
                // Two fixed flange bars at y = 1..4 and y = 14..17. The rib outline spans the
                // space between them.
                graphics.FillRectangle(bar, 2f, 1f, 22f, 3f);
                graphics.FillRectangle(bar, 2f, 14f, 22f, 3f);
            }
            // Half-height ribs start at y = 9, roughly mid-way between the bars. The full rib
            // starts at y = 4, right under the top bar.
            float halfRibTop = 9f;
            switch (glyph)
            {
                case RibTypeGlyph.Half:
                    path.AddLine(6f, halfRibTop, 20f, halfRibTop);
                    path.AddLine(20f, halfRibTop, 20f, 14f);
                    path.AddLine(20f, 14f, 6f, 14f);
                    break;
                case RibTypeGlyph.HalfSlanted:
                    // Only the top edge changes: it slopes from (6,9) down to (20,12).
                    path.AddLine(6f, halfRibTop, 20f, 12f);
                    path.AddLine(20f, 12f, 20f, 14f);
                    path.AddLine(20f, 14f, 6f, 14f);
                    break;
                default:
                    path.AddLine(6f, 4f, 20f, 4f);
                    path.AddLine(20f, 4f, 20f, 14f);
                    path.AddLine(20f, 14f, 6f, 14f);
                    break;
            }
            path.CloseFigure();
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(214, 216, 219));
            using var outline = new System.Drawing.Pen(Accent, 1.3f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
        }

        _ribTypeIcons[glyph] = icon;
        return icon;
    }

    public enum RibTypeGlyph
    {
        Full,
        Half,
        HalfSlanted
    }

    private static readonly Dictionary<RibTypeGlyph, System.Drawing.Bitmap> _ribTypeIcons = new();

    public static System.Windows.Forms.RadioButton[] AddChoiceRow(System.Windows.Forms.Control parent, string caption, int rowIndex, params string[] options)
    {
        var label = AddRowLabel(parent, caption, rowIndex);
        var buttons = new System.Windows.Forms.RadioButton[options.Length];
        // The 156 px field width is split evenly with integer division. Three options give 52 px
        // each; a remainder leaves a few pixels unused at the right edge.
        int width = FieldWidth / options.Length;

        for (int index = 0; index < options.Length; index++)
        {
            buttons[index] = new System.Windows.Forms.RadioButton
            {
                Text = options[index],
                Appearance = System.Windows.Forms.Appearance.Button,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Checked = index == 0,
                Location = new System.Drawing.Point(FieldLeft + (index * width), RowTop(rowIndex) - 1),
                Size = new System.Drawing.Size(width, 24)
            };
            parent.Controls.Add(buttons[index]);
        }

        // As with the tile rows, the buttons clear one another rather than every radio button of
        // the container, so rows that share a group box keep their own choice.
        CheckOneOf(buttons);

        // As with the tile rows, only the first button is linked to the label for SetRowEnabled.
        label.Tag = buttons[0];
        return buttons;
    }

    // A checked button clears the others of its own row only.
    private static void CheckOneOf(System.Windows.Forms.RadioButton[] buttons)
    {
        foreach (var button in buttons)
        {
            button.AutoCheck = false;
            button.Click += (_, _) => button.Checked = true;
            button.CheckedChanged += (_, _) => { if (button.Checked) foreach (var other in buttons) if (other != button) other.Checked = false; };
        }
    }

    public static System.Windows.Forms.Label AddNote(System.Windows.Forms.Control parent, string text, int top, int height = 32)
    {
        var label = new System.Windows.Forms.Label
        {
            Text = text,
            ForeColor = System.Drawing.Color.DimGray,
            AutoSize = false,
            Location = new System.Drawing.Point(LabelLeft, top),
            Size = new System.Drawing.Size(FieldWidth + (FieldLeft - LabelLeft), height)
        };
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Not placed in the row grid; CreateSelectionHeader positions it. The 170x26 size is
    /// independent of FieldWidth.
    /// </summary>
    public static System.Windows.Forms.CheckBox CreateSelectionToggle(string caption)
    {
        return new System.Windows.Forms.CheckBox
        {
            Text = caption,
            Appearance = System.Windows.Forms.Appearance.Button,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Image = SelectionCursorIcon(),
            ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
            TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText,
            Padding = new System.Windows.Forms.Padding(8, 0, 0, 0),
            Size = new System.Drawing.Size(170, 26)
        };
    }

    public static System.Windows.Forms.Label CreateStatusLabel()
    {
        return new System.Windows.Forms.Label
        {
            AutoSize = false,
            ForeColor = System.Drawing.Color.DimGray,
            Size = new System.Drawing.Size(256, 18)
        };
    }

    /// <summary>
    /// Docked to the top with a fixed height of 54. The caption is at y = 8, the toggle at x = 86,
    /// y = 2, and the status line at y = 32, below the 26 px toggle.
    /// </summary>
    public static System.Windows.Forms.Control CreateSelectionHeader(string caption, System.Windows.Forms.CheckBox toggle, System.Windows.Forms.Label statusLabel)
    {
        var panel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 54 };
        panel.Controls.Add(new System.Windows.Forms.Label { Text = caption, AutoSize = true, Location = new System.Drawing.Point(0, 8) });
        toggle.Location = new System.Drawing.Point(86, 2);
        statusLabel.Location = new System.Drawing.Point(0, 32);
        panel.Controls.Add(toggle);
        panel.Controls.Add(statusLabel);
        return panel;
    }

    /// <summary>
    /// Enables or disables the field, plus every sibling label whose Tag references it. A field
    /// with no parent has only its own state changed.
    /// </summary>
    public static void SetRowEnabled(System.Windows.Forms.Control field, bool enabled)
    {
        field.Enabled = enabled;
        if (field.Parent is null)
        {
            return;
        }

        foreach (System.Windows.Forms.Control child in field.Parent.Controls)
        {
            // Comparison is by reference, so it must be the exact control returned by the Add*Row
            // call.
            if (child is System.Windows.Forms.Label label && label.Tag == field)
            {
                label.Enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Labels go in at LabelLeft, 3 px below the row top. Callers set Tag to the row's field right
    /// after creation.
    /// </summary>
    private static System.Windows.Forms.Label AddRowLabel(System.Windows.Forms.Control parent, string caption, int rowIndex)
    {
        var label = new System.Windows.Forms.Label
        {
            Text = caption,
            AutoSize = true,
            Location = new System.Drawing.Point(LabelLeft, RowTop(rowIndex) + 3)
        };
        parent.Controls.Add(label);
        return label;
    }
}
