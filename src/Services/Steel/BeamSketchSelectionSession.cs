/*
 * Collects picked 2D and 3D sketch lines as BeamLine values and tracks the line under the cursor
 * for the base session's hover events. The base class calls Accept for the pre-select highlight
 * and before AddEntity, and SetHover on mouse moves. Duplicates and removals are found by
 * comparing endpoint coordinates, not entity references, so any entity yielding the same line
 * matches.
 */
using System;
using System.Collections.Generic;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Picks 2D/3D sketch lines one at a time, tracks whatever line the cursor is over, and
    /// records each into a growing list until the user presses Esc.
    /// </summary>
    public sealed partial class BeamSketchSelectionSession : InventorSelectionSession
    {
        private readonly List<BeamLine> _selectedLines = new List<BeamLine>();

        public IReadOnlyList<BeamLine> SelectedLines => _selectedLines;
        public BeamLine HoverLine { get; private set; }

        protected override string StatusBarText => "Select 2D or 3D sketch lines for the beam. Press Esc to finish.";

        protected override IEnumerable<Inventor.SelectionFilterEnum> Filters { get; } =
            [Inventor.SelectionFilterEnum.kSketchCurveLinearFilter, Inventor.SelectionFilterEnum.kSketch3DCurveLinearFilter];

        public override void ClearSelection()
        {
            _selectedLines.Clear();
            // The hover is dropped too, but only SelectionChanged is raised here, not
            // HoverChanged.
            HoverLine = null;
            RaiseSelectionChanged();
        }

        protected override bool Accept(object entity)
        {
            // The extracted line is discarded; this only checks that the entity yields one.
            return entity != null && BeamLineGeometry.TryExtractBeamLine(entity, out _);
        }

        protected override bool AddEntity(object entity)
        {
            if (!BeamLineGeometry.TryExtractBeamLine(entity, out var line))
                return false;

            // A line already in the list is refused, so picking the same sketch line twice adds
            // nothing and no SelectionChanged follows.
            if (IndexOfLine(line) >= 0)
                return false;

            _selectedLines.Add(line);
            return true;
        }

        protected override bool RemoveEntity(object entity)
        {
            if (!BeamLineGeometry.TryExtractBeamLine(entity, out var line))
                return false;

            int index = IndexOfLine(line);
            if (index < 0)
                return false;

            _selectedLines.RemoveAt(index);
            return true;
        }

        protected override bool SetHover(object entity)
        {
            // Null and an entity that yields no line both clear the hover.
            var newHover = entity != null && BeamLineGeometry.TryExtractBeamLine(entity, out var line) ? line : null;
            // Returning false when the hover is unchanged lets the base class skip HoverChanged on
            // every mouse move over the same line.
            if (SameLine(HoverLine, newHover))
                return false;

            HoverLine = newHover;
            return true;
        }

        private int IndexOfLine(BeamLine line)
        {
            for (int i = 0; i < _selectedLines.Count; i++)
            {
                if (SameLine(_selectedLines[i], line))
                    return i;
            }

            return -1;
        }

        private static bool SameLine(BeamLine left, BeamLine right)
        {
            // Two nulls count as equal and a null never equals a line, so clearing an already
            // empty hover reports no change.
            if (left == null || right == null)
                return left == right;

            // Endpoints are compared in order, so a line with start and end swapped counts as a
            // different line.
            double epsilon = 1e-6;
            return Math.Abs(left.StartX - right.StartX) < epsilon
                && Math.Abs(left.StartY - right.StartY) < epsilon
                && Math.Abs(left.StartZ - right.StartZ) < epsilon
                && Math.Abs(left.EndX - right.EndX) < epsilon
                && Math.Abs(left.EndY - right.EndY) < epsilon
                && Math.Abs(left.EndZ - right.EndZ) < epsilon;
        }
    }
}
