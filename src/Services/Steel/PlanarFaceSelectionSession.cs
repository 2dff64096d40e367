/*
 * Keeps at most one picked face for a selection session. The planar-face filter and Accept let
 * through only Face entities whose surface resolves to a Plane. AddEntity replaces any earlier
 * face, and RemoveEntity or ClearSelection drops it. SelectedPlane is worked out again from the
 * stored face each time it is read.
 */
using System.Collections.Generic;
using Inventor;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Single planar-face selection, for picking the face a beam is about to
    /// be placed into (or against).
    ///
    /// Only faces whose surface is a plane are accepted.
    /// </summary>
    public sealed class PlanarFaceSelectionSession : InventorSelectionSession
    {
        public Face SelectedFace { get; private set; }

        /// <summary>
        /// Plane of <see cref="SelectedFace"/>, or null when nothing usable is
        /// selected.
        /// </summary>
        public Plane SelectedPlane
        {
            // Recomputed on every read, so it is null whenever the face's geometry cannot be read
            // as a plane.
            get { return TryGetPlane(SelectedFace); }
        }

        public bool HasSelection
        {
            get { return SelectedFace != null; }
        }

        protected override string StatusBarText
        {
            get { return "Select the face the beam runs into. Press Esc to finish."; }
        }

        protected override IEnumerable<SelectionFilterEnum> Filters
        {
            get { return new[] { SelectionFilterEnum.kPartFacePlanarFilter }; }
        }

        public override void ClearSelection()
        {
            SelectedFace = null;
            RaiseSelectionChanged();
        }

        protected override bool Accept(object entity)
        {
            var face = entity as Face;
            // Both checks are needed: a Face whose surface type or geometry is not a plane is
            // refused here even if the filter let it through.
            return face != null && TryGetPlane(face) != null;
        }

        protected override bool AddEntity(object entity)
        {
            var face = entity as Face;
            if (face == null)
            {
                return false;
            }

            // Overwrites rather than adds, so picking a second face silently drops the first.
            SelectedFace = face;
            return true;
        }

        protected override bool RemoveEntity(object entity)
        {
            // Removing any Face clears the stored one, without checking that it is the same face.
            if (!(entity is Face) || SelectedFace == null)
            {
                return false;
            }

            SelectedFace = null;
            return true;
        }

        private static Plane TryGetPlane(Face face)
        {
            if (face == null)
            {
                return null;
            }

            // SurfaceType or Geometry can throw on some faces; null is returned then, so Accept
            // refuses the face.
            try
            {
                return face.SurfaceType == SurfaceTypeEnum.kPlaneSurface
                    ? face.Geometry as Plane
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
