// Stand-in for Inventor's selection API (Inventor cannot run here): one interaction runs at a time; its text shows on the main window's status line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor;

public delegate void InteractionEventsSink_OnTerminateEventHandler();

public delegate void SelectEventsSink_OnPreSelectEventHandler(ref object PreSelectEntity, out bool DoHighlight,
    ref ObjectCollection MorePreSelectEntities, SelectionDeviceEnum SelectionDevice, Point ModelPosition,
    Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnPreSelectMouseMoveEventHandler(object PreSelectEntity, Point ModelPosition,
    Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnStopPreSelectEventHandler(Point ModelPosition, Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnSelectEventHandler(ObjectsEnumerator JustSelectedEntities,
    SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnUnSelectEventHandler(ObjectsEnumerator UnSelectedEntities,
    SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

public partial class CommandManager
{
    // The interaction that is running, or null.
    public InteractionEvents ActiveInteraction { get; private set; }

    public InteractionEvents CreateInteractionEvents()
    {
        return new InteractionEvents(this);
    }

    // Start of an interaction stops the one running first (which raises its OnTerminate).
    internal void Activate(InteractionEvents interaction)
    {
        ActiveInteraction?.Stop();
        ActiveInteraction = interaction;
    }

    internal void Deactivate(InteractionEvents interaction)
    {
        if (ActiveInteraction == interaction)
        {
            ActiveInteraction = null;
            Application.MainWindow?.InteractionChanged();
        }
    }
}

public partial class InteractionEvents
{
    private string _statusBarText = string.Empty;

    internal InteractionEvents(CommandManager commandManager)
    {
        CommandManager = commandManager;
        SelectEvents = new SelectEvents(this);
    }

    internal CommandManager CommandManager { get; }

    public SelectEvents SelectEvents { get; }

    // Shown on the main window's status line while the interaction runs.
    public string StatusBarText
    {
        get => _statusBarText;
        set
        {
            _statusBarText = value ?? string.Empty;
            if (IsRunning)
            {
                CommandManager.Application.MainWindow?.InteractionChanged();
            }
        }
    }

    public bool IsRunning { get; private set; }

    // The selection filters added to SelectEvents, in the order they were added.
    public IReadOnlyList<SelectionFilterEnum> Filters => SelectEvents.Filters;

    public event InteractionEventsSink_OnTerminateEventHandler OnTerminate;

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        CommandManager.Activate(this);
        IsRunning = true;
        CommandManager.Application.MainWindow?.InteractionChanged();
    }

    // Ends the interaction: it is no longer the running one, its picks are dropped and OnTerminate is raised.
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;
        SelectEvents.SelectedEntities.Items.Clear();
        CommandManager.Deactivate(this);
        OnTerminate?.Invoke();
    }
}

public partial class SelectEvents
{
    internal readonly List<SelectionFilterEnum> Filters = new();

    internal SelectEvents(InteractionEvents parent)
    {
        Parent = parent;
        SelectedEntities = new SelectSet();
    }

    internal InteractionEvents Parent { get; }

    // True: each pick replaces the one before; false: picks add up.
    public bool SingleSelectEnabled { get; set; } = true;

    public bool WindowSelectEnabled { get; set; }

    public SelectSet SelectedEntities { get; }

    public event SelectEventsSink_OnPreSelectEventHandler OnPreSelect;

    public event SelectEventsSink_OnPreSelectMouseMoveEventHandler OnPreSelectMouseMove;

    public event SelectEventsSink_OnStopPreSelectEventHandler OnStopPreSelect;

    public event SelectEventsSink_OnSelectEventHandler OnSelect;

    public event SelectEventsSink_OnUnSelectEventHandler OnUnSelect;

    public void AddSelectionFilter(SelectionFilterEnum Filter)
    {
        if (!Filters.Contains(Filter))
        {
            Filters.Add(Filter);
        }
    }

    public void ClearSelectionFilter()
    {
        Filters.Clear();
    }

    // Raisers for the window's picking (the entity arguments are made by the caller).
    internal bool RaisePreSelect(ref object entity, ref ObjectCollection more, SelectionDeviceEnum device,
        Point modelPosition, Point2d viewPosition, View view)
    {
        bool highlight = true;
        if (OnPreSelect != null)
        {
            OnPreSelect(ref entity, out highlight, ref more, device, modelPosition, viewPosition, view);
        }

        return highlight;
    }

    internal void RaisePreSelectMouseMove(object entity, Point modelPosition, Point2d viewPosition, View view)
    {
        OnPreSelectMouseMove?.Invoke(entity, modelPosition, viewPosition, view);
    }

    internal void RaiseStopPreSelect(Point modelPosition, Point2d viewPosition, View view)
    {
        OnStopPreSelect?.Invoke(modelPosition, viewPosition, view);
    }

    internal void RaiseSelect(ObjectsEnumerator entities, SelectionDeviceEnum device, Point modelPosition,
        Point2d viewPosition, View view)
    {
        OnSelect?.Invoke(entities, device, modelPosition, viewPosition, view);
    }

    internal void RaiseUnSelect(ObjectsEnumerator entities, SelectionDeviceEnum device, Point modelPosition,
        Point2d viewPosition, View view)
    {
        OnUnSelect?.Invoke(entities, device, modelPosition, viewPosition, view);
    }
}

// What the running interaction has picked so far.
public partial class SelectSet : IEnumerable
{
    internal readonly List<object> Items = new();

    internal SelectSet()
    {
    }

    public int Count => Items.Count;

    public object this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}
