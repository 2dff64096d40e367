using System.Collections.Generic;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// One step of the plate outline: a straight side to <see cref="To"/>, or an arc to it
    /// about <see cref="Centre"/> in the given direction.
    /// </summary>
    public readonly struct OutlineStep
    {
        private OutlineStep(Inventor.Point2d to, Inventor.Point2d centre, bool counterClockwise)
        {
            To = to;
            Centre = centre;
            CounterClockwise = counterClockwise;
        }

        public Inventor.Point2d To { get; }
        public Inventor.Point2d Centre { get; }
        public bool CounterClockwise { get; }
        /// <summary>
        /// A line step is the one with no centre; there is no separate kind flag.
        /// </summary>
        public bool IsArc => Centre != null;

        public static OutlineStep Line(Inventor.Point2d to) => new OutlineStep(to, null, false);
        public static OutlineStep Arc(Inventor.Point2d to, Inventor.Point2d centre, bool counterClockwise)
            => new OutlineStep(to, centre, counterClockwise);
    }

    /// <summary>
    /// Everything needed to define one plate against one beam, in the plate's own
    /// coordinate system: X along the width, Y across it, Z through its thickness.
    /// The extents are measured from the beam's centre line. A single plate has one
    /// transform; a double plate adds a second.
    /// </summary>
    public sealed class EndplatePlacement
    {
        /// <summary>Plate coordinates to the first plate; the outline sketch lives on its Z=0 plane.</summary>
        public Inventor.Matrix PrimaryTransform { get; set; }

        /// <summary>Plate coordinates to the second plate, or null for a single plate.</summary>
        public Inventor.Matrix SecondaryTransform { get; set; }

        public double MinXCm { get; set; }
        public double MaxXCm { get; set; }
        public double MinYCm { get; set; }
        public double MaxYCm { get; set; }

        public double ThicknessCm { get; set; }

        /// <summary>The thickness a bolt grips: one plate, or both plates and the gap between them, plus any extra grip.</summary>
        public double GripCm => (SecondaryTransform != null ? 2 * ThicknessCm + GapCm : ThicknessCm) + ExtraGripCm;
        public double HoleRadiusCm { get; set; }

        /// <summary>Spacing was reduced to keep the holes inside the plate.</summary>
        public bool SpacingWasReduced { get; set; }

        /// <summary>One or more holes fell outside the plate's outline.</summary>
        public bool HolesWereDropped { get; set; }

        /// <summary>Effective beam length after shortening under the plate.</summary>
        public double NewBeamLengthCm { get; set; }

        /// <summary>
        /// Extents are measured from the beam centre line, so MinXCm is normally negative and these
        /// are the full sizes.
        /// </summary>
        public double WidthCm => MaxXCm - MinXCm;
        public double HeightCm => MaxYCm - MinYCm;

        /// <summary>True when the plate is placed at the beam's start rather than its end.</summary>
        public bool ShortenAtStart { get; set; }

        public IEnumerable<Inventor.Matrix> Transforms
        {
            get
            {
                yield return PrimaryTransform;
                // The primary plate is always yielded first, matching its role as the one the
                // outline sketch is drawn on.
                if (SecondaryTransform != null) yield return SecondaryTransform;
            }
        }

        /// <summary>
        /// Used only when OutlineSteps has fewer than three entries; with fewer than three points
        /// here a plain rectangle is drawn.
        /// </summary>
        public List<Inventor.Point2d> Outline { get; } = new List<Inventor.Point2d>();

        /// <summary>When non-empty, drawn in place of <see cref="Outline"/>.</summary>
        public List<OutlineStep> OutlineSteps { get; } = new List<OutlineStep>();
        public List<Inventor.Point2d> HoleCentres { get; } = new List<Inventor.Point2d>();

        /// <summary>The gap between the two plates of a double plate.</summary>
        public double GapCm { get; set; }

        /// <summary>Grip added on top of the plates' own thickness.</summary>
        public double ExtraGripCm { get; set; }

        public double BoltHeadAtCm { get; set; }

        public bool BoltsRunInward { get; set; }
    }
}
