/*
 * Collects any number of part occurrences while a selection session runs. It offers the base
 * session a part filter and a status-bar prompt, and its overrides decide what is accepted, added
 * and removed. The list is exposed read-only through Selected.
 */
using System;
using System.Collections.Generic;
using Inventor;

namespace GalnoNia.Services.Steel;

public sealed class ComponentSelectionSession : InventorSelectionSession
{
    private readonly List<ComponentOccurrence> _selected = new();

    public IReadOnlyList<ComponentOccurrence> Selected => _selected;

    protected override string StatusBarText => "Select any parts to include. Press Esc to finish.";

    protected override IEnumerable<SelectionFilterEnum> Filters { get; } =
        [SelectionFilterEnum.kPartFilter];

    public override void ClearSelection()
    {
        _selected.Clear();
        RaiseSelectionChanged();
    }

    protected override bool Accept(object entity)
    {
        return entity is ComponentOccurrence;
    }

    protected override bool AddEntity(object entity)
    {
        // A second pick of an occurrence already in the list returns false and adds nothing.
        if (entity is not ComponentOccurrence occurrence || IndexOf(occurrence) >= 0)
            return false;
        _selected.Add(occurrence);
        return true;
    }

    protected override bool RemoveEntity(object entity)
    {
        if (entity is not ComponentOccurrence occurrence)
            return false;
        int index = IndexOf(occurrence);
        if (index < 0)
            return false;
        _selected.RemoveAt(index);
        return true;
    }

    private int IndexOf(ComponentOccurrence occurrence)
    {
        // Identity is the occurrence Name, compared ordinally. An occurrence whose Name is empty
        // or cannot be read is never found, so AddEntity adds it every time and RemoveEntity
        // cannot remove it.
        string? name = TryGetName(occurrence);
        if (string.IsNullOrEmpty(name))
            return -1;
        for (int index = 0; index < _selected.Count; index++)
            if (string.Equals(TryGetName(_selected[index]), name, StringComparison.Ordinal))
                return index;
        return -1;
    }

    private static string? TryGetName(ComponentOccurrence? occurrence)
    {
        try { return occurrence?.Name; }
        catch { return null; }
    }
}
