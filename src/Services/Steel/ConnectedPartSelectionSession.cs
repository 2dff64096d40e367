/*
 * Holds a single picked occurrence. It accepts only parts that ConnectionService reports as
 * connection parts or that FrameStructureService reports as beam members.
 */
using System.Collections.Generic;
using Inventor;

namespace GalnoNia.Services.Steel;

public sealed class ConnectedPartSelectionSession : InventorSelectionSession
{
    public ComponentOccurrence? SelectedOccurrence { get; private set; }

    public bool HasSelection => SelectedOccurrence != null;

    protected override string StatusBarText => "Select a connection part or a connected beam. Press Esc to finish.";

    protected override IEnumerable<SelectionFilterEnum> Filters { get; } =  [SelectionFilterEnum.kPartFilter];

    public override void ClearSelection()
    {
        SelectedOccurrence = null;
        RaiseSelectionChanged();
    }

    protected override bool Accept(object entity)
    {
        return entity is ComponentOccurrence occurrence
            && (ConnectionService.IsConnectionPart(occurrence) || FrameStructureService.IsMember(occurrence));
    }

    protected override bool AddEntity(object entity)
    {
        if (entity is not ComponentOccurrence occurrence)
            return false;
        // A new pick replaces the earlier one, so at most one occurrence is held at a time.
        SelectedOccurrence = occurrence;
        return true;
    }

    protected override bool RemoveEntity(object entity)
    {
        // Any accepted occurrence clears the current pick, whether or not it is the one held;
        // false comes back only when nothing is selected.
        if (entity is not ComponentOccurrence || SelectedOccurrence == null)
            return false;
        SelectedOccurrence = null;
        return true;
    }
}
