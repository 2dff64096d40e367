using System;
using System.Collections.Generic;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Writes the outline of an endplate into an EndplatePlacement.
    ///
    /// The outline is written in the frame the corners are given in.
    ///
    /// A corner carries its size and a shape. A size at or below MinimumCm
    /// leaves the corner square. A chamfer cuts size from the corner along
    /// each edge. A radius cuts to an arc tangent to both edges. A relief hole
    /// notches an arc centred on the corner. No cut reaches past the middle of
    /// either edge.
    /// </summary>
    public static class PlateOutline
    {
        /// <summary>
        /// Below this a corner is taken as plain.
        /// </summary>
        private const double MinimumCm = 0.05;

        /// <summary>
        /// Line segments an arc is written out as in the outline.
        /// </summary>
        private const int FacetsPerArc = 8;

        /// <summary>
        /// One corner of a plate.
        /// SizeCm is the chamfer's leg, or the radius.
        /// </summary>
        public readonly struct Corner
        {
            public Corner(double x, double y, double sizeCm = 0, CornerShape shape = CornerShape.Chamfer)
            {
                X = x;
                Y = y;
                SizeCm = sizeCm;
                Shape = shape;
            }

            public double X { get; }
            public double Y { get; }
            public double SizeCm { get; }
            public CornerShape Shape { get; }
        }

        public enum CornerShape
        {
            /// <summary>A straight cut; SizeCm is the leg, each cut measured from the corner along its edge.</summary>
            Chamfer,

            /// <summary>An arc of radius SizeCm, tangent to both edges.</summary>
            Radius,

            /// <summary>
            /// An arc of radius SizeCm centred on the corner, so the notch
            /// bites into the plate from that corner.
            /// </summary>
            ReliefHole,
        }

        /// <summary>
        /// Rewrites the outline and step list from scratch, one pass per corner in the order given.
        /// A plain corner adds one point, a chamfer two, and an arc one point plus eight faceted
        /// points. The step list is left empty when no corner came out curved. An empty corner list
        /// leaves both lists empty, and a null corner list throws on the first use of Count.
        /// </summary>
        public static void Write(EndplatePlacement placement, params Corner[] corners) =>
            Write(placement, (IReadOnlyList<Corner>)corners);

        public static void Write(
            EndplatePlacement placement,
            IReadOnlyList<Corner> corners)
        {
            if (placement == null)
            {
                throw new ArgumentNullException(nameof(placement));
            }

            var tg = AddInContext.App.TransientGeometry;

            // Both lists are cleared first, so calling this again never adds to an earlier
            // outline.
            placement.Outline.Clear();
            placement.OutlineSteps.Clear();
            bool hasSteps = false;

            for (int i = 0; i < corners.Count; i++)
            {
                var corner = corners[i];
                // The corners wrap round, so the first corner's "before" is the last one. With a
                // single corner, before and after are that corner itself, the edge lengths are
                // zero and it is written plain.
                var before = corners[(i - 1 + corners.Count) % corners.Count];
                var after = corners[(i + 1) % corners.Count];

                // Unit vectors along each edge leaving the corner.
                double ax = before.X - corner.X;
                double ay = before.Y - corner.Y;
                double aLen = Math.Sqrt(ax * ax + ay * ay);

                double bx = after.X - corner.X;
                double by = after.Y - corner.Y;
                double bLen = Math.Sqrt(bx * bx + by * by);

                // A zero-length edge has no direction to cut along, so a repeated corner is
                // written as a plain point rather than divided by zero.
                if (corner.SizeCm <= MinimumCm || aLen < 1e-9 || bLen < 1e-9)
                {
                    Add(placement, tg.CreatePoint2d(corner.X, corner.Y));
                    continue;
                }

                ax /= aLen;
                ay /= aLen;
                bx /= bLen;
                by /= bLen;

                // Sign of the turn at this corner. An outline may run either
                // way round, so which way an arc runs is worked out from this.
                double cross = ay * bx - ax * by;

                // Edges in line: there is no corner to cut.
                if (Math.Abs(cross) < 1e-9)
                {
                    Add(placement, tg.CreatePoint2d(corner.X, corner.Y));
                    continue;
                }

                // Never cut past the middle of either edge.
                double maxReach = Math.Min(aLen, bLen) / 2;

                // Worked example: a right-angle corner has half = π/4, so tan(half) = 1 and back =
                // reach = SizeCm. The tangent points lie SizeCm along each edge, and the centre
                // lies SizeCm·√2 along the bisector.
                if (corner.Shape == CornerShape.Radius)
                {
                    // The tangent points lie cot(half) times the radius back
                    // from the corner along each edge, never beyond the middle
                    // of either edge.
                    double half = Math.Acos(Math.Max(-1, Math.Min(1, ax * bx + ay * by))) / 2;
                    // At a near-straight or near-folded-back corner the tangent or cotangent blows
                    // up, so the corner is left square.
                    if (half <= 1e-6 || half >= Math.PI / 2 - 1e-6)
                    {
                        Add(placement, tg.CreatePoint2d(corner.X, corner.Y));
                        continue;
                    }

                    // When the middle-of-edge limit applies, the radius shrinks to back·tan(half)
                    // so the arc stays tangent to both edges.
                    double back = Math.Min(corner.SizeCm / Math.Tan(half), maxReach);
                    double reach = back * Math.Tan(half);

                    // Centre of the arc: along the bisector, reach / sin(half)
                    // from the corner.
                    double sumX = ax + bx;
                    double sumY = ay + by;
                    double sumLen = Math.Sqrt(sumX * sumX + sumY * sumY);
                    // The unit edge vectors sum to zero only when the edges point opposite ways,
                    // so there is no bisector to put the centre on.
                    if (sumLen < 1e-9)
                    {
                        Add(placement, tg.CreatePoint2d(corner.X, corner.Y));
                        continue;
                    }

                    double arcReach = reach / Math.Sin(half);

                    var centre = tg.CreatePoint2d(
                        corner.X + sumX / sumLen * arcReach,
                        corner.Y + sumY / sumLen * arcReach);

                    var from = tg.CreatePoint2d(
                        corner.X + ax * back,
                        corner.Y + ay * back);

                    var to = tg.CreatePoint2d(
                        corner.X + bx * back,
                        corner.Y + by * back);

                    // The tangent point goes in as a line step before the arc, because Add starts
                    // the arc from the last point written.
                    Add(placement, from);
                    // A fillet turns with the outline, so its direction follows the sign of the
                    // turn. The relief arc below uses the opposite sign.
                    Add(placement, to, centre, counterClockwise: cross > 0);
                    hasSteps = true;
                }
                else if (corner.Shape == CornerShape.ReliefHole)
                {
                    // The arc's centre is the corner itself.
                    double reach = Math.Min(corner.SizeCm, maxReach);

                    var centre = tg.CreatePoint2d(corner.X, corner.Y);

                    var from = tg.CreatePoint2d(corner.X + ax * reach, corner.Y + ay * reach);
                    var to = tg.CreatePoint2d(corner.X + bx * reach, corner.Y + by * reach);

                    Add(placement, from);
                    // This arc turns against the outline, so it notches into the plate instead of
                    // rounding the corner off.
                    Add(placement, to, centre, counterClockwise: cross < 0);
                    hasSteps = true;
                }
                else
                {
                    // Example: with a 1 cm leg on a 10 × 6 plate, the two points are 1 cm back
                    // from the corner along each edge. A leg longer than 3 cm is held to 3 cm
                    // there.
                    double size = Math.Min(corner.SizeCm, maxReach);

                    Add(placement, tg.CreatePoint2d(corner.X + ax * size, corner.Y + ay * size));
                    Add(placement, tg.CreatePoint2d(corner.X + bx * size, corner.Y + by * size));
                }
            }

            // Nothing curved after all, so a step list would only repeat the
            // outline. Leaving it empty is the "just straight lines" case.
            if (!hasSteps)
            {
                // Line steps were still added alongside every point, so they are dropped here. An
                // empty step list means the outline holds straight edges only.
                placement.OutlineSteps.Clear();
            }
        }

        /// <summary>
        /// Appends a point to the outline and a step to the step list. An arc
        /// adds its faceted points to the outline and one arc step, running
        /// from the last point written to <paramref name="to"/>.
        /// </summary>
        private static void Add(EndplatePlacement placement, Inventor.Point2d to, Inventor.Point2d centre = null, bool counterClockwise = false)
        {
            // With no centre this is a plain point: one outline point and one line step.
            if (centre == null)
            {
                placement.Outline.Add(to);
                placement.OutlineSteps.Add(OutlineStep.Line(to));
                return;
            }

            var tg = AddInContext.App.TransientGeometry;

            // What has already been written is the arc's start.
            var from = placement.Outline.Count > 0
                ? placement.Outline[placement.Outline.Count - 1]
                : to;

            double fromAngle = Math.Atan2(from.Y - centre.Y, from.X - centre.X);
            double toAngle = Math.Atan2(to.Y - centre.Y, to.X - centre.X);

            // The radius is measured at the start point. The end point is only used for its angle.
            double radius = Math.Sqrt(
                (from.X - centre.X) * (from.X - centre.X) +
                (from.Y - centre.Y) * (from.Y - centre.Y));

            double sweep = toAngle - fromAngle;
            // This forces the sweep to be strictly positive for counter-clockwise and strictly
            // negative for clockwise, so its length stays below one full turn. A start equal to
            // the end gives a whole turn.
            while (counterClockwise ? sweep <= 0 : sweep >= 0)
            {
                sweep += counterClockwise ? 2 * Math.PI : -2 * Math.PI;
            }

            // Facets start at i = 1 because the start point is already in the outline. The last
            // facet lands on the end point.
            for (int i = 1; i <= FacetsPerArc; i++)
            {
                double t = fromAngle + sweep * i / FacetsPerArc;
                placement.Outline.Add(tg.CreatePoint2d(
                    centre.X + radius * Math.Cos(t),
                    centre.Y + radius * Math.Sin(t)));
            }

            placement.OutlineSteps.Add(OutlineStep.Arc(to, centre, counterClockwise));
        }
    }
}
