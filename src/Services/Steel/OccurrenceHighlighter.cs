/*
 * Marks a group of occurrences in green within the active assembly through a single highlight set
 * that this object owns. Show replaces any earlier highlight, and Clear or Dispose removes it.
 */
using System;
using System.Collections.Generic;
using GalnoNia.Core;
using Inventor;

namespace GalnoNia.Services.Steel;

public sealed class OccurrenceHighlighter : IDisposable
{
    private HighlightSet? _highlightSet;

    public void Show(IEnumerable<ComponentOccurrence> occurrences)
    {
        // The previous set is removed first, so at most one highlight set exists per instance.
        Clear();
        if (occurrences == null || AddInContext.App.ActiveDocument is not AssemblyDocument assemblyDocument)
            return;
        try
        {
            _highlightSet = assemblyDocument.CreateHighlightSet();
            // Pure green at full opacity; if creating the set or its color fails, nothing is
            // highlighted and the field stays null.
            _highlightSet.Color = AddInContext.App.TransientObjects.CreateColor(0, 170, 0, 1.0);
        }
        catch
        {
            _highlightSet = null;
            return;
        }

        foreach (ComponentOccurrence occurrence in occurrences)
        {
            try
            {
                _highlightSet.AddItem(occurrence);
            }
            catch
            {
                // some occurrences cannot be highlighted
            }
        }
    }

    public void Clear()
    {
        if (_highlightSet == null)
            return;
        try
        {
            _highlightSet.Clear();
            _highlightSet.Delete();
        }
        catch
        {
        }
        // The reference is dropped even when clearing or deleting threw, so the next Show always
        // starts a fresh set.
        _highlightSet = null;
    }

    public void Dispose()
    {
        Clear();
    }
}
