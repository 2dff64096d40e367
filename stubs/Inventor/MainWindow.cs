// Stand-in for Inventor's main window (Inventor cannot run here): the Assembly ribbon, a pick list and a status line; Esc stops the interaction.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DrawingPoint = System.Drawing.Point;

namespace Inventor;

public partial class MainWindow : Form
{
    private const string ShownRibbon = "Assembly";
    private const string ReadyText = "Ready";
    private const int LargeWidth = 96;
    private const int LargeHeight = 66;
    private const int SmallWidth = 136;
    private const int SmallHeight = 22;
    private const int ArrowWidth = 16;

    private readonly Application _application;
    private readonly TabControl _ribbonTabs;
    private readonly ToolStripStatusLabel _statusLabel;
    private readonly ToolTip _toolTip = new();

    // Every button the ribbon view holds (split-button entries included), with the definition it runs.
    private readonly List<(Button Button, ButtonDefinition Definition)> _buttons = new();
    private readonly List<Button> _entryButtons = new();
    private readonly List<ContextMenuStrip> _menus = new();
    private bool _dirty = true;
    private bool _rebuildPosted;

    internal MainWindow(Application application)
    {
        _application = application;

        Text = "Autodesk Inventor (stand-in)";
        Size = new Size(1560, 860);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        var view = new Panel { Name = "ViewArea", Dock = DockStyle.Fill, BackColor = SystemColors.AppWorkspace };

        var pickPanel = new Panel { Name = "PickPanel", Dock = DockStyle.Left, Width = 320, Padding = new Padding(4) };
        PickList = new ListBox { Name = "PickList", Dock = DockStyle.Fill, IntegralHeight = false };
        var pickLabel = new Label { Name = "PickListLabel", Text = "Pick list", Dock = DockStyle.Top, Height = 20 };
        pickPanel.Controls.Add(PickList);
        pickPanel.Controls.Add(pickLabel);

        _ribbonTabs = new TabControl { Name = "Ribbon", Dock = DockStyle.Top, Height = 150 };

        var status = new StatusStrip { Name = "StatusStrip" };
        _statusLabel = new ToolStripStatusLabel { Name = "StatusLabel", Text = ReadyText, Spring = true,
            TextAlign = ContentAlignment.MiddleLeft };
        status.Items.Add(_statusLabel);

        Controls.Add(view);
        Controls.Add(pickPanel);
        Controls.Add(_ribbonTabs);
        Controls.Add(status);
    }

    // The list the interaction's picks are offered in (filled by later work).
    public ListBox PickList { get; }

    // The text on the status line.
    public string StatusText
    {
        get => _statusLabel.Text;
        set => OnUi(() => _statusLabel.Text = value ?? string.Empty);
    }

    // The exception the last command run from the window threw, or null when it ran cleanly.
    public Exception LastCommandError { get; private set; }

    // The ribbon button that shows displayName (a definition's DisplayName; line breaks may be given as spaces).
    // A split button's entries that are not on its face are found too, as buttons outside the window.
    // The button's tab is brought to the front. Button.PerformClick only clicks while the window is shown;
    // ClickButton works either way.
    public Button FindButton(string displayName)
    {
        Button found = null;
        OnUi(() =>
        {
            RebuildIfDirty();
            found = _buttons.FirstOrDefault(b => b.Definition.DisplayName == displayName).Button
                    ?? _buttons.FirstOrDefault(b => OneLine(b.Definition.DisplayName) == OneLine(displayName)).Button;

            // Brings the button's tab to the front, as a person would before clicking it.
            Control parent = found?.Parent;
            while (parent != null && parent is not TabPage)
            {
                parent = parent.Parent;
            }

            if (parent is TabPage page)
            {
                _ribbonTabs.SelectedTab = page;
            }
        });
        return found;
    }

    // Runs the button definition whose DisplayName is displayName, as a click on it would.
    public void ClickButton(string displayName)
    {
        List<ButtonDefinition> definitions = _application.CommandManager.ControlDefinitions.Items
            .OfType<ButtonDefinition>().ToList();
        ButtonDefinition definition = definitions.FirstOrDefault(d => d.DisplayName == displayName)
                                      ?? definitions.FirstOrDefault(d => OneLine(d.DisplayName) == OneLine(displayName))
                                      ?? throw new ArgumentException("No button definition shows '" + displayName + "'.",
                                          nameof(displayName));
        OnUi(() => definition.Execute());
    }

    // Runs action on the window's thread (directly when already there, or before the handle exists).
    internal void OnUi(Action action)
    {
        if (IsHandleCreated && !IsDisposed && InvokeRequired)
        {
            Invoke(action);
        }
        else
        {
            action();
        }
    }

    // Called on every change of the ribbon objects: the view is rebuilt once the window's thread gets to it.
    internal void RibbonChanged()
    {
        _dirty = true;
        if (IsHandleCreated && !IsDisposed && !_rebuildPosted)
        {
            _rebuildPosted = true;
            BeginInvoke(new Action(() =>
            {
                _rebuildPosted = false;
                RebuildIfDirty();
            }));
        }
    }

    // Called when an interaction starts, stops or changes its text.
    internal void InteractionChanged()
    {
        InteractionEvents active = _application.CommandManager.ActiveInteraction;
        StatusText = active != null && active.IsRunning ? active.StatusBarText : ReadyText;
    }

    protected override void OnLoad(EventArgs e)
    {
        RebuildIfDirty();
        base.OnLoad(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape && _application.CommandManager.ActiveInteraction != null)
        {
            _application.CommandManager.ActiveInteraction.Stop();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _application.CommandManager.ActiveInteraction?.Stop();
        base.OnFormClosed(e);
    }

    private void RebuildIfDirty()
    {
        if (!_dirty || IsDisposed)
        {
            return;
        }

        _dirty = false;
        string selected = _ribbonTabs.SelectedTab?.Name;

        _ribbonTabs.SuspendLayout();
        foreach (TabPage page in _ribbonTabs.TabPages.Cast<TabPage>().ToList())
        {
            _ribbonTabs.TabPages.Remove(page);
            page.Dispose();
        }

        foreach (Button entry in _entryButtons)
        {
            entry.Dispose();
        }

        foreach (ContextMenuStrip menu in _menus)
        {
            menu.Dispose();
        }

        _buttons.Clear();
        _entryButtons.Clear();
        _menus.Clear();
        _toolTip.RemoveAll();

        Ribbon ribbon = _application.UserInterfaceManager.Ribbons[ShownRibbon];
        foreach (RibbonTab tab in ribbon.RibbonTabs.Items.Where(t => t.Visible))
        {
            var page = new TabPage(tab.DisplayName) { Name = tab.InternalName, AutoScroll = true };
            int x = 4;
            foreach (RibbonPanel panel in tab.RibbonPanels.Items.Where(p => p.Visible))
            {
                GroupBox group = BuildPanel(panel);
                group.Location = new DrawingPoint(x, 2);
                page.Controls.Add(group);
                x += group.Width + 4;
            }

            _ribbonTabs.TabPages.Add(page);
        }

        TabPage keep = _ribbonTabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Name == selected);
        if (keep != null)
        {
            _ribbonTabs.SelectedTab = keep;
        }

        _ribbonTabs.ResumeLayout();
    }

    // A panel is a group box; large controls take a column each, small ones stack three to a column.
    private GroupBox BuildPanel(RibbonPanel panel)
    {
        var group = new GroupBox { Name = panel.InternalName, Text = panel.DisplayName, Height = LargeHeight + 30 };
        int x = 6;
        int row = 0;
        int columnWidth = 0;
        foreach (CommandControl control in panel.CommandControls.Items)
        {
            Control item = BuildControl(control);
            if (row > 0 && (control.UseLargeIcon || row == 3))
            {
                x += columnWidth + 4;
                row = 0;
                columnWidth = 0;
            }

            item.Location = new DrawingPoint(x, 18 + row * SmallHeight);
            group.Controls.Add(item);
            if (control.UseLargeIcon)
            {
                x += item.Width + 4;
            }
            else
            {
                columnWidth = Math.Max(columnWidth, item.Width);
                row++;
            }
        }

        if (row > 0)
        {
            x += columnWidth + 4;
        }

        group.Width = Math.Max(x + 2, TextRenderer.MeasureText(panel.DisplayName, Font).Width + 20);
        return group;
    }

    // A plain button, or a split button: the displayed definition's button with a "▾" beside it for the rest.
    private Control BuildControl(CommandControl control)
    {
        int width = control.UseLargeIcon ? LargeWidth : SmallWidth;
        int height = control.UseLargeIcon ? LargeHeight : SmallHeight;
        var holder = new Panel { Size = new Size(width, height), Margin = Padding.Empty };

        ButtonDefinition shown = control.ControlDefinition;
        Button face = MakeButton(shown, control.UseLargeIcon);
        face.Size = new Size(control.IsSplitButton ? width - ArrowWidth : width, height);
        face.Location = DrawingPoint.Empty;
        holder.Controls.Add(face);

        if (control.IsSplitButton)
        {
            var menu = new ContextMenuStrip();
            foreach (ButtonDefinition definition in control.Definitions)
            {
                ButtonDefinition run = definition;
                menu.Items.Add(new ToolStripMenuItem(OneLine(definition.DisplayName), null, (_, _) => Run(run)));
                if (definition != shown)
                {
                    Button entry = MakeButton(definition, control.UseLargeIcon);
                    _entryButtons.Add(entry);
                }
            }

            _menus.Add(menu);
            var arrow = new Button
            {
                Text = "▾",
                Size = new Size(ArrowWidth, height),
                Location = new DrawingPoint(width - ArrowWidth, 0),
                FlatStyle = FlatStyle.System,
                Padding = Padding.Empty
            };
            arrow.Click += (_, _) => menu.Show(arrow, new DrawingPoint(0, arrow.Height));
            holder.Controls.Add(arrow);
        }

        holder.Tag = control;
        return holder;
    }

    private Button MakeButton(ButtonDefinition definition, bool large)
    {
        var button = new Button
        {
            Text = large ? definition.DisplayName : OneLine(definition.DisplayName),
            Name = definition.InternalName,
            Tag = definition,
            TextAlign = large ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };
        button.Click += (_, _) => Run(definition);
        string tip = string.IsNullOrEmpty(definition.ToolTipText) ? definition.DescriptionText : definition.ToolTipText;
        if (!string.IsNullOrEmpty(tip))
        {
            _toolTip.SetToolTip(button, tip);
        }

        _buttons.Add((button, definition));
        return button;
    }

    // A click: the command runs; what it throws goes to the status line instead of ending the program.
    private void Run(ButtonDefinition definition)
    {
        try
        {
            LastCommandError = null;
            definition.Execute();
        }
        catch (Exception exception)
        {
            LastCommandError = exception;
            StatusText = "Command '" + OneLine(definition.DisplayName) + "' failed: " + exception.Message;
        }
    }

    private static string OneLine(string text)
    {
        return (text ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ");
    }
}
