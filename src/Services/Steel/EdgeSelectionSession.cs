using System.Collections.Generic;
using Inventor;

using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// A live selection of exactly one edge.
    /// </summary>
    public sealed class EdgeSelectionSession : InventorSelectionSession
    {
        public Edge SelectedEdge { get; private set; }

        /// <summary>
        /// False after ClearSelection or a remove, so callers check this before reading
        /// SelectedEdge.
        /// </summary>
        public bool HasSelection => SelectedEdge != null;

        protected override string StatusBarText => "Select an edge to align to. Press Esc to finish.";

        protected override IEnumerable<SelectionFilterEnum> Filters => new[]
        {
            SelectionFilterEnum.kPartEdgeFilter
        };

        public override void ClearSelection()
        {
            SelectedEdge = null;
            RaiseSelectionChanged();
        }

        /// <summary>
        /// Only edges are offered to AddEntity; the filter already limits picks to part edges.
        /// </summary>
        protected override bool Accept(object entity) => entity is Edge;

        protected override bool AddEntity(object entity)
        {
            if (!(entity is Edge edge)) return false;
            // A new pick replaces the previous edge rather than adding to it.
            SelectedEdge = edge;
            return true;
        }

        protected override bool RemoveEntity(object entity)
        {
            if (!(entity is Edge) || SelectedEdge == null) return false;
            // The entity is not compared with the held edge: removing any edge clears the
            // selection.
            SelectedEdge = null;   // only one edge is ever held
            return true;
        }
    }
}
