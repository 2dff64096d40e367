// Stand-in for Inventor's ribbon & command API (Inventor cannot run here): ribbons, tabs, panels, controls and button definitions held as lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor;

/// <summary>
/// Keeps the command manager's button definitions and the host's ribbons, tabs, panels and controls
/// as plain lists, each collection indexed from 1 and each name lookup case-blind. Every change
/// that can alter what the ribbon shows calls Application.RibbonChanged, which passes it on to the
/// main window when there is one. Such changes include adding a definition, tab, panel or control,
/// setting an icon or Visible, and deleting. Deleting a button definition walks every ribbon, tab
/// and panel to drop it from their controls, then removes it from ControlDefinitions; after that it
/// can no longer be executed or placed. Executing a button raises OnExecute with an empty
/// NameValueMap.
/// </summary>
public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

// The context handed to a command when it runs: name/value pairs (empty for a click).
public partial class NameValueMap
{
    internal readonly List<KeyValuePair<string, object>> Items = new();

    internal NameValueMap()
    {
    }

    /// <summary>
    /// Only Add and Count are public here, so entries cannot be read back; Inventor's NameValueMap
    /// also reads them by index or name (Item, Name, Value).
    /// </summary>
    public int Count => Items.Count;

    public void Add(string Name, object Value)
    {
        Items.Add(new KeyValuePair<string, object>(Name, Value));
    }
}

public partial class CommandManager
{
    internal CommandManager(Application application)
    {
        Application = application;
        ControlDefinitions = new ControlDefinitions(application);
    }

    internal Application Application { get; }

    public ControlDefinitions ControlDefinitions { get; }
}

public partial class ControlDefinitions : IEnumerable
{
    private readonly Application _application;
    internal readonly List<ControlDefinition> Items = new();

    internal ControlDefinitions(Application application)
    {
        _application = application;
    }

    public int Count => Items.Count;

    public ControlDefinition this[int Index] => Items[Index - 1];

    // Internal names are unique in the whole command manager (compared case-blind).
    public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification,
        string ClientId, string DescriptionText, string ToolTipText)
    {
        if (string.IsNullOrEmpty(InternalName))
        {
            throw new ArgumentException("A control definition needs an internal name.", nameof(InternalName));
        }

        if (Find(InternalName) != null)
        {
            throw new ArgumentException("A control definition named '" + InternalName + "' already exists.",
                nameof(InternalName));
        }

        // Unlike Inventor's AddButtonDefinition, no icons or button display can be passed in here;
        // icons are set afterwards through StandardIcon and LargeIcon.
        var button = new ButtonDefinition(_application, DisplayName, InternalName, Classification, ClientId,
            DescriptionText, ToolTipText);
        Items.Add(button);
        _application.RibbonChanged();
        return button;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

    internal ControlDefinition Find(string internalName)
    {
        return Items.FirstOrDefault(d => string.Equals(d.InternalName, internalName, StringComparison.OrdinalIgnoreCase));
    }

    internal void Remove(ControlDefinition definition)
    {
        Items.Remove(definition);
        _application.RibbonChanged();
    }
}

public partial class ControlDefinition
{
    internal ControlDefinition(Application application, string internalName)
    {
        Application = application;
        InternalName = internalName;
    }

    internal Application Application { get; }

    public string InternalName { get; }
}

public partial class ButtonDefinition : ControlDefinition
{
    private stdole.IPictureDisp _standardIcon;
    private stdole.IPictureDisp _largeIcon;

    internal ButtonDefinition(Application application, string displayName, string internalName,
        CommandTypesEnum classification, string clientId, string descriptionText, string toolTipText)
        : base(application, internalName)
    {
        DisplayName = displayName ?? string.Empty;
        Classification = classification;
        ClientId = clientId;
        DescriptionText = descriptionText;
        ToolTipText = toolTipText;
    }

    public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

    public string DisplayName { get; }

    public CommandTypesEnum Classification { get; }

    public string ClientId { get; }

    public string DescriptionText { get; }

    public string ToolTipText { get; }

    // True once Delete has run: the definition is gone from the command manager and its controls.
    internal bool Deleted { get; private set; }

    public stdole.IPictureDisp StandardIcon
    {
        get => _standardIcon;
        set
        {
            _standardIcon = value;
            Application.RibbonChanged();
        }
    }

    public stdole.IPictureDisp LargeIcon
    {
        get => _largeIcon;
        set
        {
            _largeIcon = value;
            Application.RibbonChanged();
        }
    }

    // Runs the command as a click would: OnExecute with a fresh, empty context.
    public void Execute()
    {
        if (Deleted)
        {
            throw new InvalidOperationException("The button definition '" + InternalName + "' has been deleted.");
        }

        OnExecute?.Invoke(new NameValueMap());
    }

    // Removes the definition from the command manager and from every control that shows it.
    public void Delete()
    {
        if (Deleted)
        {
            throw new InvalidOperationException("The button definition '" + InternalName + "' has been deleted.");
        }

        Deleted = true;
        foreach (Ribbon ribbon in Application.UserInterfaceManager.Ribbons.Items)
        {
            foreach (RibbonTab tab in ribbon.RibbonTabs.Items)
            {
                foreach (RibbonPanel panel in tab.RibbonPanels.Items)
                {
                    panel.CommandControls.Forget(this);
                }
            }
        }

        Application.CommandManager.ControlDefinitions.Remove(this);
    }
}

public partial class UserInterfaceManager
{
    internal UserInterfaceManager(Application application)
    {
        Ribbons = new Ribbons(application);
    }

    public Ribbons Ribbons { get; }
}

// The host's ribbons, one per kind of environment; the names are fixed, as in a real host.
public partial class Ribbons : IEnumerable
{
    internal readonly List<Ribbon> Items = new();

    internal Ribbons(Application application)
    {
        // Only these four ribbons exist, and each starts with no tabs, whereas Inventor has more
        // ribbons and fills each with built-in tabs. A target tab named after a built-in one is
        // therefore not found here, and the new tab goes last.
        foreach (string name in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
        {
            Items.Add(new Ribbon(application, name));
        }
    }

    public int Count => Items.Count;

    public Ribbon this[string Name] =>
        Items.FirstOrDefault(r => string.Equals(r.InternalName, Name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("There is no ribbon named '" + Name + "'.", nameof(Name));

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public partial class Ribbon
{
    internal Ribbon(Application application, string internalName)
    {
        InternalName = internalName;
        RibbonTabs = new RibbonTabs(application, this);
    }

    public string InternalName { get; }

    public RibbonTabs RibbonTabs { get; }
}

public partial class RibbonTabs : IEnumerable
{
    private readonly Application _application;
    internal readonly List<RibbonTab> Items = new();

    internal RibbonTabs(Application application, Ribbon parent)
    {
        _application = application;
        Parent = parent;
    }

    internal Ribbon Parent { get; }

    public int Count => Items.Count;

    public RibbonTab this[int Index] => Items[Index - 1];

    // Placed before or after the target tab when one is named and found, else at the end.
    public RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName,
        bool InsertBeforeTargetTab)
    {
        if (string.IsNullOrEmpty(InternalName))
        {
            throw new ArgumentException("A ribbon tab needs an internal name.", nameof(InternalName));
        }

        if (Items.Any(t => string.Equals(t.InternalName, InternalName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The ribbon '" + Parent.InternalName + "' already has a tab named '"
                + InternalName + "'.", nameof(InternalName));
        }

        var tab = new RibbonTab(_application, DisplayName, InternalName, ClientId);
        Items.Insert(InsertionIndex(Items, t => t.InternalName, TargetTabInternalName, InsertBeforeTargetTab), tab);
        _application.RibbonChanged();
        return tab;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

    internal static int InsertionIndex<T>(List<T> items, Func<T, string> name, string target, bool before)
    {
        if (!string.IsNullOrEmpty(target))
        {
            int index = items.FindIndex(i => string.Equals(name(i), target, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                return before ? index : index + 1;
            }
        }

        return items.Count;
    }
}

public partial class RibbonTab
{
    private readonly Application _application;
    private bool _visible = true;

    internal RibbonTab(Application application, string displayName, string internalName, string clientId)
    {
        _application = application;
        DisplayName = displayName ?? string.Empty;
        InternalName = internalName;
        ClientId = clientId;
        RibbonPanels = new RibbonPanels(application, this);
    }

    public string DisplayName { get; }

    public string InternalName { get; }

    public string ClientId { get; }

    public RibbonPanels RibbonPanels { get; }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            _application.RibbonChanged();
        }
    }
}

public partial class RibbonPanels : IEnumerable
{
    private readonly Application _application;
    internal readonly List<RibbonPanel> Items = new();

    internal RibbonPanels(Application application, RibbonTab parent)
    {
        _application = application;
        Parent = parent;
    }

    internal RibbonTab Parent { get; }

    public int Count => Items.Count;

    public RibbonPanel this[int Index] => Items[Index - 1];

    public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName,
        bool InsertBeforeTargetPanel)
    {
        if (string.IsNullOrEmpty(InternalName))
        {
            throw new ArgumentException("A ribbon panel needs an internal name.", nameof(InternalName));
        }

        if (Items.Any(p => string.Equals(p.InternalName, InternalName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The tab '" + Parent.InternalName + "' already has a panel named '"
                + InternalName + "'.", nameof(InternalName));
        }

        var panel = new RibbonPanel(_application, DisplayName, InternalName, ClientId);
        Items.Insert(RibbonTabs.InsertionIndex(Items, p => p.InternalName, TargetPanelInternalName,
            InsertBeforeTargetPanel), panel);
        _application.RibbonChanged();
        return panel;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public partial class RibbonPanel
{
    private readonly Application _application;
    private bool _visible = true;

    internal RibbonPanel(Application application, string displayName, string internalName, string clientId)
    {
        _application = application;
        DisplayName = displayName ?? string.Empty;
        InternalName = internalName;
        ClientId = clientId;
        CommandControls = new CommandControls(application);
    }

    public string DisplayName { get; }

    public string InternalName { get; }

    public string ClientId { get; }

    public CommandControls CommandControls { get; }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            _application.RibbonChanged();
        }
    }
}

public partial class CommandControls : IEnumerable
{
    private readonly Application _application;
    internal readonly List<CommandControl> Items = new();

    internal CommandControls(Application application)
    {
        _application = application;
    }

    public int Count => Items.Count;

    public CommandControl this[int Index] => Items[Index - 1];

    // The same definition may be added twice: that places two controls for one definition.
    public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon)
    {
        CheckUsable(ButtonDefinition, nameof(ButtonDefinition));
        // Unlike Inventor's AddButton, there is no ShowText and no target control to insert at, so
        // the control always goes to the end of the panel.
        return Add(new CommandControl(this, ButtonDefinition, new List<ButtonDefinition> { ButtonDefinition },
            UseLargeIcon, false));
    }

    // The split button lists the collection's button definitions and shows DisplayedButtonDefinition on its face.
    public CommandControl AddSplitButton(ButtonDefinition DisplayedButtonDefinition, ObjectCollection ButtonDefinitions,
        bool UseLargeIcon)
    {
        CheckUsable(DisplayedButtonDefinition, nameof(DisplayedButtonDefinition));
        if (ButtonDefinitions == null)
        {
            throw new ArgumentNullException(nameof(ButtonDefinitions));
        }

        var definitions = new List<ButtonDefinition>();
        foreach (object item in ButtonDefinitions.Items)
        {
            if (item is not ButtonDefinition definition)
            {
                throw new ArgumentException("A split button holds button definitions only.", nameof(ButtonDefinitions));
            }

            CheckUsable(definition, nameof(ButtonDefinitions));
            definitions.Add(definition);
        }

        if (!definitions.Contains(DisplayedButtonDefinition))
        {
            definitions.Insert(0, DisplayedButtonDefinition);
        }

        // As with AddButton, there is no ShowText or target control here, so the split button
        // always goes to the end of the panel.
        return Add(new CommandControl(this, DisplayedButtonDefinition, definitions, UseLargeIcon, true));
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

    internal void Remove(CommandControl control)
    {
        Items.Remove(control);
        _application.RibbonChanged();
    }

    // A deleted definition leaves every control: a split button keeps its other entries.
    internal void Forget(ButtonDefinition definition)
    {
        foreach (CommandControl control in Items.ToList())
        {
            control.Definitions.Remove(definition);
            if (control.Definitions.Count == 0)
            {
                Items.Remove(control);
            }
            else if (control.ControlDefinition == definition)
            {
                control.ControlDefinition = control.Definitions[0];
            }
        }
    }

    private CommandControl Add(CommandControl control)
    {
        Items.Add(control);
        _application.RibbonChanged();
        return control;
    }

    private static void CheckUsable(ButtonDefinition definition, string parameter)
    {
        if (definition == null)
        {
            throw new ArgumentNullException(parameter);
        }

        if (definition.Deleted)
        {
            throw new ArgumentException("The button definition '" + definition.InternalName + "' has been deleted.",
                parameter);
        }
    }
}

public partial class CommandControl
{
    private readonly CommandControls _parent;

    internal CommandControl(CommandControls parent, ButtonDefinition displayed, List<ButtonDefinition> definitions,
        bool useLargeIcon, bool isSplitButton)
    {
        _parent = parent;
        ControlDefinition = displayed;
        Definitions = definitions;
        UseLargeIcon = useLargeIcon;
        IsSplitButton = isSplitButton;
    }

    // The definition on the control's face (a split button's displayed one).
    public ButtonDefinition ControlDefinition { get; internal set; }

    // All definitions the control offers: the one of a plain button, or a split button's list.
    internal List<ButtonDefinition> Definitions { get; }

    internal bool UseLargeIcon { get; }

    internal bool IsSplitButton { get; }

    public void Delete()
    {
        if (!_parent.Items.Contains(this))
        {
            throw new InvalidOperationException("The command control has already been deleted.");
        }

        _parent.Remove(this);
    }
}

public partial class Application
{
    // Called by the ribbon objects on every change; the main window redraws its ribbon from them.
    internal void RibbonChanged()
    {
        MainWindow?.RibbonChanged();
    }
}
