using System;
using System.Collections.Generic;
using Inventor;

using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// One bolt hole, reduced to a line through its middle, the axis a bolt
    /// follows, and the hole's diameter.
    /// </summary>
    public sealed class BoltHole
    {
        private const double CoaxialToleranceCm = 0.05;   // 0.5mm between axis lines

        /// <summary>The end of the hole nearer the start of its axis.</summary>
        public V3 Entry { get; private init; }
        public V3 Exit { get; private init; }

        /// <summary>Unit vector along the hole.</summary>
        public V3 Axis { get; private init; }

        /// <summary>From the cylinder's radius, in millimetres.</summary>
        public double DiameterMm { get; private init; }

        public double DepthCm => (Exit - Entry).Length;

        /// <summary>
        /// Reads a bolt hole off a picked cylindrical face. Returns false for any
        /// other face rather than guessing - picking a web or a cut is not an
        /// error in a session that keeps accepting more holes.
        /// </summary>
        public static bool TryRead(Face face, out BoltHole hole)
        {
            hole = null;
            try
            {
                if (!(face?.Geometry is Cylinder cylinder)) return false;

                V3 axis = V3.From(cylinder.AxisVector).Normalized();
                V3 basePoint = V3.From(cylinder.BasePoint);
                // Normalizing a zero vector cannot give length 1, so a short result marks a
                // degenerate axis.
                if (axis.Length < 0.5) return false;   // not a valid unit direction

                // Measure how far the face reaches along its own axis.
                if (!TryGetAxialExtent(face, basePoint, axis, out double min, out double max)) return false;

                // Entry is the nearer end along the axis, at the minimum projection; exit is at the
                // maximum.
                V3 entry = basePoint + axis * min;
                V3 exit = basePoint + axis * max;

                hole = new BoltHole
                {
                    Entry = entry,
                    Exit = exit,
                    Axis = axis,
                    DiameterMm = cylinder.Radius * 2.0 * 10.0
                };
                // A zero-depth or zero-diameter reading is rejected even though hole was set.
                return hole.DepthCm > 1e-6 && hole.DiameterMm > 1e-6;
            }
            catch
            {
                return false;   // a bolt placement reader must never crash picking
            }
        }

        /// <summary>True when the two cylinders are the same bore - (anti-)parallel axes within tolerance, and no lateral offset.</summary>
        public bool IsCoaxialWith(BoltHole other)
        {
            if (other == null) return false;
            // Dot of unit axes is +1 or -1 when parallel, so holes picked from either side still
            // match.
            if (Math.Abs(Math.Abs(V3.Dot(Axis, other.Axis)) - 1.0) > 1e-3) return false;

            V3 fromHere = other.Entry - Entry;
            // Removes the along-axis part of the offset, leaving only the sideways distance
            // between the axes.
            V3 lateral = fromHere - Axis * V3.Dot(fromHere, Axis);
            return lateral.Length <= CoaxialToleranceCm;
        }

        /// <summary>True when the two are one bore and touch or overlap along it, with no open space between them.</summary>
        public bool Meets(BoltHole other)
        {
            if (!IsCoaxialWith(other)) return false;
            double from = V3.Dot(other.Entry - Entry, Axis), to = V3.Dot(other.Exit - Entry, Axis);
            return Math.Max(from, to) >= -CoaxialToleranceCm && Math.Min(from, to) <= DepthCm + CoaxialToleranceCm;
        }

        /// <summary>
        /// Collapses holes that are the same physical hole, e.g. a cylinder picked
        /// again from the other side. Keyed on bore, not on entry point.
        /// </summary>
        public static List<BoltHole> Merge(IEnumerable<BoltHole> holes)
        {
            var kept = new List<BoltHole>();
            foreach (BoltHole hole in holes)
            {
                bool duplicate = false;
                for (int i = 0; i < kept.Count && !duplicate; i++)
                {
                    if (!kept[i].IsCoaxialWith(hole)) continue;

                    // Widen the kept hole so it spans both readings.
                    kept[i] = Span(kept[i], hole);
                    duplicate = true;
                }
                if (!duplicate) kept.Add(hole);
            }
            return kept;
        }

        private static BoltHole Span(BoltHole a, BoltHole b)
        {
            // Project everything onto the first hole's axis and keep the extremes.
            V3 axis = a.Axis;
            V3[] points = { a.Entry, a.Exit, b.Entry, b.Exit };
            // double.MinValue is the most negative double, so any projection raises hi.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (V3 point in points)
            {
                // t is measured from a's entry, so the new ends are a.Entry + axis * lo and + axis
                // * hi.
                double t = V3.Dot(point - a.Entry, axis);
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
            }
            return new BoltHole
            {
                Entry = a.Entry + axis * lo,
                Exit = a.Entry + axis * hi,
                Axis = axis,
                DiameterMm = Math.Min(a.DiameterMm, b.DiameterMm)
            };
        }

        /// <summary>
        /// Measures the hole along its own axis from its circular rims, then falls
        /// back to the face's range box. Returns false rather than guessing on a
        /// face whose extent cannot be read.
        /// </summary>
        private static bool TryGetAxialExtent(Face face, V3 basePoint, V3 axis, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            int circles = 0;

            try
            {
                // A straight-cut hole is bounded by circles at each end; their
                // centres sit along the axis, so the extent is exact.
                foreach (object o in face.Edges)
                {
                    if (!(((Edge)o).Geometry is Circle circle)) continue;
                    double t = V3.Dot(V3.From(circle.Center) - basePoint, axis);
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                    circles++;
                }
            }
            catch
            {
                // No edge topology - fall through to the range box.
            }

            // Fewer than two rims, such as a bore broken by a cut, cannot give both ends.
            if (circles >= 2 && max - min > 1e-6)
                return true;

            // Every corner of the box is tested: along a slanted axis either
            // diagonal can be the far end.
            try
            {
                Box box = face.Evaluator.RangeBox;
                V3 lo = V3.From(box.MinPoint);
                V3 hi = V3.From(box.MaxPoint);
                // Reset so a single circle's value from the first pass is not mixed into the box
                // result.
                min = double.MaxValue;
                max = double.MinValue;

                foreach (double x in new[] { lo.X, hi.X })
                foreach (double y in new[] { lo.Y, hi.Y })
                foreach (double z in new[] { lo.Z, hi.Z })
                {
                    double t = V3.Dot(new V3(x, y, z) - basePoint, axis);
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                }
                // A box is axis-aligned, so on a slanted hole this extent is longer than the true
                // bore.
                return max - min > 1e-6;
            }
            catch
            {
                return false;
            }
        }
    }
}
