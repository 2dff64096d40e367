using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.UI;

/// <summary>
/// Base Form for the connection-feature dialogs: compact, fixed-size, with a scrollable body of
/// groups above a fixed Execute / Close footer, following Inventor's UI theme.
/// </summary>
[SupportedOSPlatform("windows")]
public abstract class ConnectionDialogBase : Form
{
    private readonly FlowLayoutPanel _body;
    private readonly ToolTip _toolTip = new();

    protected ConnectionDialogBase(string title, int clientHeight)
    {
        Text = title;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        ShowIcon = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // The fixed width of 334 also sets where the footer's add button sits, 40 pixels in from
        // the right edge.
        ClientSize = new Size(334, clientHeight);
        Font = new Font("Segoe UI", 9f);
        Location = new Point(80, 180);

        _body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8)
        };
        // The fill body is added before the bottom-docked footer; docking lays out the later-added
        // control first, so the footer takes its strip and the body fills the rest.
        Controls.Add(_body);
        Controls.Add(BuildFooter());
    }

    protected void AddGroup(Control group) => _body.Controls.Add(group);

    /// <summary>Adds a strip to the form itself, outside the scrollable body, for selection toggles that must stay in view.</summary>
    protected void AddTopStrip(Control strip) => Controls.Add(strip);

    /// <summary>Run the command; return false to keep the dialog open for another result.</summary>
    protected abstract bool RunCommand();

    /// <summary>Retints the built controls for the current Inventor theme.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Colours are applied at load, after derived constructors have added all their groups, so
        // every control is reached.
        DialogTheme.Apply(this);
    }

    protected void ShowWarning(string message) =>
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    protected void ShowInfo(string message) =>
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    private Control BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Width = ClientSize.Width,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(246, 246, 246)
        };

        var execute = new Button
        {
            Text = "Execute",
            Size = new Size(118, 28),
            Location = new Point(10, 10)
        };
        DialogControls.StylePrimary(execute);
        // Execute closes only when the command reports success; a failed run keeps the dialog and
        // its selection.
        execute.Click += (_, _) =>
        {
            if (RunCommand())
                Close();
        };

        var close = new Button
        {
            Text = "Close",
            Size = new Size(110, 28),
            Location = new Point(136, 10)
        };
        DialogControls.StyleSecondary(close);
        close.Click += (_, _) => Close();

        // Right-hand add button: run the command and keep this window open for another.
        var addButton = new Button
        {
            Text = "+",
            Size = new Size(30, 28),
            Location = new Point(ClientSize.Width - 40, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        DialogControls.StyleAdd(addButton);
        // The result is ignored: the dialog stays open whether or not the command succeeded.
        addButton.Click += (_, _) => RunCommand();

        _toolTip.SetToolTip(addButton, "Run and keep this dialog open.");
        _toolTip.SetToolTip(execute, "Run and close this dialog.");

        footer.Controls.Add(close);
        footer.Controls.Add(execute);
        footer.Controls.Add(addButton);
        // Escape maps to Close, which runs no command.
        CancelButton = close;
        return footer;
    }
}
