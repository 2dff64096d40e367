// Stand-in for Inventor's main window (Inventor cannot run here): the Assembly ribbon, a pick list of the model's entities, a model summary and a status line; Esc stops the interaction.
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
    private const string PickedMark = "   [picked]";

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

    // The pick list: every entity of the active document, the rows the running interaction accepts.
    private readonly Label _pickLabel;
    private readonly TextBox _modelBox;
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };
    private List<PickRow> _allRows = new();
    private List<PickRow> _shownRows = new();
    private string _signature;
    private string _modelText = string.Empty;
    private bool _filling;
    private object _hover;
    private InteractionEvents _hoverOwner;

    internal MainWindow(Application application)
    {
        _application = application;

        Text = "Autodesk Inventor (stand-in)";
        Size = new Size(1560, 860);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        var view = new Panel { Name = "ViewArea", Dock = DockStyle.Fill, BackColor = SystemColors.AppWorkspace,
            Padding = new Padding(4) };
        _modelBox = new TextBox { Name = "ModelText", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false };
        view.Controls.Add(_modelBox);
        view.Controls.Add(new Label { Name = "ModelLabel", Text = "Model", Dock = DockStyle.Top, Height = 20 });

        var pickPanel = new Panel { Name = "PickPanel", Dock = DockStyle.Left, Width = 560, Padding = new Padding(4) };
        PickList = new ListBox { Name = "PickList", Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        _pickLabel = new Label { Name = "PickListLabel", Text = "Pick list", Dock = DockStyle.Top, Height = 20 };
        pickPanel.Controls.Add(PickList);
        pickPanel.Controls.Add(_pickLabel);
        PickList.MouseDoubleClick += (_, e) => PickFromList(PickList.IndexFromPoint(e.Location));
        PickList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                PickFromList(PickList.SelectedIndex);
                e.Handled = true;
            }
        };
        PickList.SelectedIndexChanged += (_, _) =>
        {
            if (!_filling)
            {
                Hover(PickList.SelectedIndex >= 0 ? _shownRows[PickList.SelectedIndex].Entity : null);
            }
        };
        PickList.Leave += (_, _) => Hover(null);
        _refreshTimer.Tick += (_, _) => RefreshRows(false);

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

    // The list the interaction's picks are offered in: one row per entity of the active document that the
    // running interaction's filters accept (every entity when none runs). A double-click or Enter picks.
    public ListBox PickList { get; }

    // The rows of the pick list as shown (without the "picked" mark), and the entity behind each.
    public IReadOnlyList<string> PickRows => Read(() => _shownRows.Select(r => r.Text).ToList());

    public IReadOnlyList<object> PickableEntities => Read(() => _shownRows.Select(r => r.Entity).ToList());

    // The model panel: the active document, and each occurrence's file and attribute sets.
    public string ModelText => Read(() => _modelText);

    // Picks the entity of pick-list row (0-based, as PickRows lists them) for the running interaction,
    // as a double-click on the row does; picking a picked row unpicks it. True when the selection changed.
    public bool Pick(int row)
    {
        return Read(() =>
        {
            if (row < 0 || row >= _shownRows.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(row), "The pick list has " + _shownRows.Count + " rows.");
            }

            return PickEntity(_shownRows[row].Entity);
        });
    }

    // Picks any entity of the model (listed or not) if the running interaction's filters accept it.
    public bool Pick(object entity) => Read(() => PickEntity(entity));

    // Reads the model again and rebuilds the pick list and the model panel (a timer also does this
    // every second while the window is shown, when the model changed).
    public void RefreshView() => OnUi(() => RefreshRows(true));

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
        OnUi(() => RefreshRows(true));
    }

    protected override void OnLoad(EventArgs e)
    {
        RebuildIfDirty();
        RefreshRows(true);
        base.OnLoad(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        _refreshTimer.Enabled = Visible;
        base.OnVisibleChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refreshTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private T Read<T>(Func<T> read)
    {
        T value = default;
        OnUi(() =>
        {
            RefreshRows(false);
            value = read();
        });
        return value;
    }

    private InteractionEvents Running
    {
        get
        {
            InteractionEvents active = _application.CommandManager.ActiveInteraction;
            return active != null && active.IsRunning ? active : null;
        }
    }

    // Rebuilds the rows when forced or when the model's fingerprint changed.
    private void RefreshRows(bool force)
    {
        if (IsDisposed)
        {
            return;
        }

        // A model caught half-way through a change may not read; the rows are read again next time.
        try
        {
            string signature = PickModel.Signature(_application);
            if (!force && signature == _signature)
            {
                return;
            }

            _signature = signature;
            _allRows = PickModel.Rows(_application);
            _modelText = PickModel.ModelText(_application);
        }
        catch (Exception exception)
        {
            _signature = null;
            _allRows = new List<PickRow>();
            _modelText = "The model could not be read: " + exception.Message;
        }

        InteractionEvents running = Running;
        _shownRows = running == null ? _allRows : _allRows.Where(r => PickModel.Accepts(running.Filters, r.Entity)).ToList();
        List<object> picked = running?.SelectEvents.SelectedEntities.Items ?? new List<object>();

        object selected = PickList.SelectedIndex >= 0 && PickList.SelectedIndex < PickList.Items.Count
            ? PickList.SelectedItem
            : null;
        _filling = true;
        try
        {
            PickList.BeginUpdate();
            PickList.Items.Clear();
            foreach (PickRow row in _shownRows)
            {
                PickList.Items.Add(picked.Any(p => PickModel.Same(p, row.Entity)) ? row.Text + PickedMark : row.Text);
            }

            int keep = _shownRows.FindIndex(r => Equals(selected, r.Text) || Equals(selected, r.Text + PickedMark));
            PickList.SelectedIndex = keep;
            PickList.EndUpdate();
        }
        finally
        {
            _filling = false;
        }

        _pickLabel.Text = running == null
            ? "Pick list (" + _allRows.Count + " entities)"
            : "Pick list: " + _shownRows.Count + " of " + _allRows.Count + " can be picked (double-click or Enter)";
        string shown = _modelText.Replace("\r\n", "\n").Replace("\n", "\r\n");
        if (_modelBox.Text != shown)
        {
            _modelBox.Text = shown;
        }
    }

    private bool PickEntity(object entity)
    {
        InteractionEvents running = Running;
        if (running == null)
        {
            return false;
        }

        bool changed = running.SelectEvents.Pick(entity, PickModel.Locate(entity), _application.ActiveView);
        RefreshRows(true);
        return changed;
    }

    // A double-click or Enter: what the session throws goes to the status line.
    private void PickFromList(int row)
    {
        if (row < 0 || row >= _shownRows.Count)
        {
            return;
        }

        try
        {
            LastCommandError = null;
            PickEntity(_shownRows[row].Entity);
        }
        catch (Exception exception)
        {
            LastCommandError = exception;
            StatusText = "Pick failed: " + exception.Message;
        }
    }

    // A selected (not yet picked) row is what the cursor is over: OnPreSelect and OnPreSelectMouseMove
    // for an entity the filters accept, OnStopPreSelect when it is left.
    private void Hover(object entity)
    {
        InteractionEvents running = Running;
        try
        {
            if (_hover != null && running != null && ReferenceEquals(_hoverOwner, running))
            {
                running.SelectEvents.RaiseStopPreSelect(PickModel.Locate(_hover), new Point2d(0, 0), _application.ActiveView);
            }

            _hover = null;
            _hoverOwner = null;
            if (entity == null || running == null || !PickModel.Accepts(running.Filters, entity))
            {
                return;
            }

            object hovered = entity;
            ObjectCollection more = null;
            Point position = PickModel.Locate(entity);
            running.SelectEvents.RaisePreSelect(ref hovered, ref more, SelectionDeviceEnum.kGraphicsWindowSelection, position,
                new Point2d(0, 0), _application.ActiveView);
            running.SelectEvents.RaisePreSelectMouseMove(hovered ?? entity, position, new Point2d(0, 0), _application.ActiveView);
            _hover = hovered ?? entity;
            _hoverOwner = running;
        }
        catch (Exception exception)
        {
            LastCommandError = exception;
            StatusText = "Pre-selection failed: " + exception.Message;
        }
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
