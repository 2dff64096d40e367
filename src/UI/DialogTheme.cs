using System;
using System.Drawing;
using System.Windows.Forms;
using GalnoNia.Core;

namespace GalnoNia.UI;

/// <summary>
/// Dialog colours that follow Inventor's UI theme. Every colour read at draw time queries Inventor's
/// current theme, so a form built before "Apply" picks up the new theme without being recreated.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DialogTheme
{
    /// <summary>True when Inventor's active dialog theme is a dark one.</summary>
    public static bool IsDark => ReadIsDark();

    public static Color FormBack => IsDark ? Color.FromArgb(47, 47, 47) : SystemColors.Control;
    public static Color FooterBack => IsDark ? Color.FromArgb(38, 38, 38) : Color.FromArgb(246, 246, 246);
    public static Color Text => IsDark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(40, 40, 40);
    public static Color MutedText => IsDark ? Color.FromArgb(155, 155, 155) : Color.DimGray;
    public static Color FieldBack => IsDark ? Color.FromArgb(60, 60, 60) : Color.White;
    public static Color Border => IsDark ? Color.FromArgb(90, 90, 90) : Color.FromArgb(170, 170, 170);

    /// <summary>Recolours every control under <paramref name="root"/> for the current Inventor theme.</summary>
    public static void Apply(Control root)
    {
        if (root == null)
            return;

        // Theme lookup goes through the host; any failure leaves the controls with the colours
        // they had.
        try
        {
            // The theme is read once here so the whole tree is coloured for one theme, even if it
            // changes during the walk.
            bool dark = IsDark;
            root.BackColor = FormBack;
            root.ForeColor = Text;
            ApplyTo(root, dark);
        }
        catch
        {
        }
    }

    private static void ApplyTo(Control parent, bool dark)
    {
        foreach (Control child in parent.Controls)
        {
            switch (child)
            {
                case Button button:
                    StyleButton(button, dark);
                    break;

                // Editable fields take the field background so their entry area stays visible
                // against the form.
                case ComboBox or TextBox or NumericUpDown or ListBox:
                    child.BackColor = FieldBack;
                    child.ForeColor = Text;
                    break;

                case LinkLabel link:
                    // The accent link colours read on both light and dark surfaces.
                    link.LinkColor = DialogControls.Accent;
                    link.ActiveLinkColor = DialogControls.AccentHover;
                    link.BackColor = Color.Transparent;
                    break;

                // A label counts as muted when it is DimGray or the dark theme's muted grey, so a
                // muted label stays muted across repeated Apply calls in either theme.
                case Label label:
                    label.ForeColor = label.ForeColor == Color.DimGray || label.ForeColor == Color.FromArgb(155, 155, 155)
                        ? MutedText
                        : Text;
                    label.BackColor = Color.Transparent;
                    break;

                case TabPage page:
                    page.BackColor = FormBack;
                    page.ForeColor = Text;
                    break;

                // A panel docked to the bottom is taken as the footer and gets the darker footer
                // colour.
                case Panel or GroupBox or TabControl or CheckBox or RadioButton:
                    child.BackColor = child is Panel panel && panel.Dock == DockStyle.Bottom ? FooterBack : FormBack;
                    child.ForeColor = Text;
                    break;
            }

            // Recursion runs for every child, styled or not, so controls nested in panels, groups
            // and tabs are reached.
            ApplyTo(child, dark);
        }
    }

    private static void StyleButton(Button button, bool dark)
    {
        // Primary buttons keep the accent colouring of DialogControls.
        if (button.Tag is string tag && tag == "primary")
            return;
        // The add button keeps a green foreground, brightened in dark mode for contrast.
        if (button.Tag is string addTag && addTag == "add")
        {
            button.BackColor = dark ? Color.FromArgb(60, 60, 60) : Color.White;
            button.ForeColor = dark ? Color.FromArgb(94, 200, 130) : DialogControls.AddGreen;
            button.FlatAppearance.BorderColor = Border;
            return;
        }

        button.BackColor = dark ? Color.FromArgb(60, 60, 60) : Color.White;
        button.ForeColor = Text;
        button.FlatAppearance.BorderColor = Border;
    }

    private static bool ReadIsDark()
    {
        // Current interface: the active UI theme.
        try
        {
            // Any theme or scheme whose name contains "dark", in any case, counts as dark.
            string theme = AddInContext.App?.ThemeManager?.ActiveTheme?.Name;
            if (!string.IsNullOrWhiteSpace(theme))
                return theme.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
        }

        // Earlier interface: the active colour scheme.
        try
        {
            // Reached when the theme interface throws or gives no name; with neither name, the
            // theme counts as light.
            string scheme = AddInContext.App?.ActiveColorScheme?.Name;
            return !string.IsNullOrWhiteSpace(scheme) && scheme.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }
}
