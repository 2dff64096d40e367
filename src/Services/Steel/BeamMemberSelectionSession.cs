using System;
using System.Collections.Generic;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Picks existing beam members - the member occurrence itself, or any face/edge of an
    /// already-placed beam. No hover tracking here.
    /// </summary>
    public sealed partial class BeamMemberSelectionSession : InventorSelectionSession
    {
        private readonly List<Inventor.ComponentOccurrence> _selectedMembers = new List<Inventor.ComponentOccurrence>();

        public IReadOnlyList<Inventor.ComponentOccurrence> SelectedMembers => _selectedMembers;

        protected override string StatusBarText =>
            "Select beams created with GalnoNia - the member, or any face or edge of it. Press Esc to finish.";

        protected override IEnumerable<Inventor.SelectionFilterEnum> Filters { get; } =
            [Inventor.SelectionFilterEnum.kPartFilter, Inventor.SelectionFilterEnum.kPartFaceFilter, Inventor.SelectionFilterEnum.kPartEdgeFilter];

        public override void ClearSelection()
        {
            _selectedMembers.Clear();
            RaiseSelectionChanged();
        }

        protected override bool Accept(object entity)
        {
            return Resolve(entity) != null;
        }

        protected override bool AddEntity(object entity)
        {
            var member = Resolve(entity);
            if (member == null)
                return false;

            if (IndexOf(member) >= 0)
                return false;

            _selectedMembers.Add(member);
            return true;
        }

        protected override bool RemoveEntity(object entity)
        {
            var member = Resolve(entity);
            if (member == null)
                return false;

            int index = IndexOf(member);
            if (index < 0)
                return false;

            _selectedMembers.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Resolves a picked entity to its beam member occurrence - directly for a member root, via the
        /// picked face/edge's containing occurrence otherwise.
        /// </summary>
        public static Inventor.ComponentOccurrence MemberFor(object entity)
        {
            var occurrence = entity as Inventor.ComponentOccurrence ?? OccurrenceBehind(entity);
            if (occurrence == null)
                return null;

            // An occurrence that is itself a member is returned as is; otherwise the weldment
            // lookup maps it to its member, which may be null.
            return FrameStructureService.IsMember(occurrence)
                ? occurrence
                : WeldmentService.TryGetMember(occurrence);
        }

        /// <summary>
        /// The occurrence a face/edge belongs to - via its proxy, with a fallback to the body's own proxy
        /// when the face/edge itself doesn't expose a ContainingOccurrence.
        /// </summary>
        private static Inventor.ComponentOccurrence OccurrenceBehind(object entity)
        {
            try
            {
                // Faces picked in an assembly context are proxies; a plain face falls back to its
                // body's proxy.
                if (entity is Inventor.Face face)
                    return (face as Inventor.FaceProxy)?.ContainingOccurrence
                        ?? (face.SurfaceBody as Inventor.SurfaceBodyProxy)?.ContainingOccurrence;
                if (entity is Inventor.Edge edge)
                    return (edge as Inventor.EdgeProxy)?.ContainingOccurrence
                        ?? (edge.Parent as Inventor.SurfaceBodyProxy)?.ContainingOccurrence;
                return null;
            }
            catch
            {
                // proxy info is already gone if the occurrence was deleted mid-pick
                return null;
            }
        }

        private static Inventor.ComponentOccurrence Resolve(object entity)
        {
            return MemberFor(entity);
        }

        private int IndexOf(Inventor.ComponentOccurrence occurrence)
        {
            // Members are matched by occurrence name, with the names of the occurrences it sits in,
            // not by COM reference, because different picks of one member can come back as
            // different wrapper objects. An unnamed occurrence never matches, so it can be added
            // more than once.
            string name = TryGetName(occurrence);
            if (string.IsNullOrEmpty(name))
                return -1;

            for (int i = 0; i < _selectedMembers.Count; i++)
            {
                if (string.Equals(TryGetName(_selectedMembers[i]), name, StringComparison.Ordinal))
                    return i;
            }

            return -1;
        }

        private static string TryGetName(Inventor.ComponentOccurrence occurrence)
        {
            try
            {
                // Members of the same name in different subassemblies are told apart by their path.
                string name = occurrence?.Name;
                return string.IsNullOrEmpty(name) ? name : TryGetName(OccurrenceScope.Containing(occurrence)) + "/" + name;
            }
            catch
            {
                return null;
            }
        }
    }
}
