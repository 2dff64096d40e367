using System;
using System.Collections.Generic;
using Inventor;

using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// A live selection of bolt holes: cylindrical faces that read as a BoltHole.
    /// </summary>
    /// <remarks>
    /// A session rather than a single pick because a bolted joint has several holes.
    /// </remarks>
    public sealed class HoleSelectionSession : InventorSelectionSession
    {
        private readonly List<BoltHole> _holes = new List<BoltHole>();

        /// <summary>Two readings whose ends and diameter are this close are the same hole.</summary>
        private const double SameHoleToleranceCm = 0.01;

        public IReadOnlyList<BoltHole> SelectedHoles => _holes;

        public bool HasSelection => _holes.Count > 0;

        protected override string StatusBarText => "Select the holes to bolt. Press Esc to finish.";

        protected override IEnumerable<SelectionFilterEnum> Filters => new[]
        {
            SelectionFilterEnum.kPartFaceFilter
        };

        public override void ClearSelection()
        {
            _holes.Clear();
            RaiseSelectionChanged();
        }

        /// <summary>
        /// Faces that do not read as a hole are refused at pick time, so a stray face is never
        /// held.
        /// </summary>
        protected override bool Accept(object entity) =>
            entity is Face face && BoltHole.TryRead(face, out _);

        protected override bool AddEntity(object entity)
        {
            if (!(entity is Face face) || !BoltHole.TryRead(face, out BoltHole hole)) return false;

            // One entry per hole, however many times it is picked.
            if (IndexOf(hole) >= 0) return false;

            _holes.Add(hole);
            return true;
        }

        protected override bool RemoveEntity(object entity)
        {
            // The face is read again and matched by geometry, since holes are stored by value, not
            // by face.
            if (!(entity is Face face) || !BoltHole.TryRead(face, out BoltHole hole)) return false;

            int index = IndexOf(hole);
            if (index < 0) return false;

            _holes.RemoveAt(index);
            return true;
        }

        /// <summary>Index of the already-picked hole matching this one, or -1.</summary>
        private int IndexOf(BoltHole hole)
        {
            for (int i = 0; i < _holes.Count; i++)
            {
                BoltHole existing = _holes[i];
                if ((existing.Entry - hole.Entry).Length > SameHoleToleranceCm) continue;
                if ((existing.Exit - hole.Exit).Length > SameHoleToleranceCm) continue;
                // The tolerance is in centimetres but DiameterMm is in millimetres, so diameters
                // must agree within 0.01mm.
                if (Math.Abs(existing.DiameterMm - hole.DiameterMm) > SameHoleToleranceCm) continue;
                return i;
            }
            return -1;
        }
    }
}
