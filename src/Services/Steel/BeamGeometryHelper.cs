/*
 * Sketches a steel cross-section for a beam, converting catalogue millimetres to centimetres and
 * placing the bounding box of each shape centred on the sketch origin. DrawSection switches on the
 * family's section type and hands the size's millimetre fields to one drawing routine. I, U and T
 * sections are listed as corners with optional radii and closed by DrawOutline, which joins lines
 * and tangent fillet arcs through shared sketch points. Flat, round, hollow and angle sections are
 * built from plain rectangles and circles, and every point comes from P through the add-in's
 * TransientGeometry.
 */
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using System;
using System.Collections.Generic;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// The cross-section sketching used by the part builder.
    ///
    /// MODEL UNITS ARE CENTIMETRES. Catalogue values in millimetres are divided
    /// by 10, so 200 mm is written as 20.0.
    /// </summary>
    public static class BeamGeometryHelper
    {
        /// <summary>
        /// Square hollow sections pass A as both height and width; any section type without a case
        /// throws NotSupportedException before anything is drawn.
        /// </summary>
        public static void DrawSection(PlanarSketch sketch, SteelProfileFamily family, SteelProfileSize size)
        {
            switch (family.SectionType)
            {
                case SteelProfileSectionType.I:
                    DrawISection(sketch, size.H, size.B, size.Tw, size.Tf, size.R);
                    break;
                case SteelProfileSectionType.U:
                    DrawUSection(sketch, size.H, size.B, size.Tw, size.Tf, size.R);
                    break;
                case SteelProfileSectionType.L:
                    DrawLSection(sketch, size.LegA, size.LegB, size.T);
                    break;
                case SteelProfileSectionType.T:
                    DrawTSection(sketch, size.H, size.B, size.Tw, size.Tf, size.R);
                    break;
                case SteelProfileSectionType.Flat:
                    DrawRectangle(sketch, size.B, size.T);
                    break;
                case SteelProfileSectionType.Round:
                    DrawCircle(sketch, size.D);
                    break;
                case SteelProfileSectionType.Shs:
                    DrawHollowRect(sketch, size.A, size.A, size.T);
                    break;
                case SteelProfileSectionType.Rhs:
                    DrawHollowRect(sketch, size.H, size.B, size.T);
                    break;
                case SteelProfileSectionType.Chs:
                    DrawHollowCircle(sketch, size.D, size.T);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported section type: {family.SectionType}");
            }
        }

        /// <summary>
        /// Half the height, width and web thickness are used so the shape is symmetric about both
        /// axes, while tf stays full. For H 200, B 100, tf 8.5: h = 10, b = 5, tf = 0.85, so the
        /// lower flange's inner face is at y = -9.15. Only the four web-to-flange corners carry the
        /// root radius.
        /// </summary>
        private static void DrawISection(PlanarSketch sketch, double hMm, double bMm, double twMm, double tfMm, double rMm)
        {
            double h = Mm(hMm) / 2.0;
            double b = Mm(bMm) / 2.0;
            double tf = Mm(tfMm);
            double tw = Mm(twMm) / 2.0;
            double r = Mm(rMm);

            DrawOutline(sketch, new[]
            {
                (-b, -h, 0.0),
                ( b, -h, 0.0),
                ( b, -h + tf, 0.0),
                ( tw, -h + tf, r),
                ( tw,  h - tf, r),
                ( b,  h - tf, 0.0),
                ( b,  h, 0.0),
                (-b,  h, 0.0),
                (-b,  h - tf, 0.0),
                (-tw,  h - tf, r),
                (-tw, -h + tf, r),
                (-b, -h + tf, 0.0),
            });
        }

        /// <summary>
        /// Here tw is the full web thickness, because the web runs along the left edge from x = -b
        /// to -b + tw rather than about the centre. Only the two root corners are rounded, and the
        /// flange tips stay square.
        /// </summary>
        private static void DrawUSection(PlanarSketch sketch, double hMm, double bMm, double twMm, double tfMm, double rMm)
        {
            double h = Mm(hMm) / 2.0;
            double b = Mm(bMm) / 2.0;
            double tw = Mm(twMm);
            double tf = Mm(tfMm);
            double r = Mm(rMm);

            DrawOutline(sketch, new[]
            {
                (-b, -h, 0.0),
                ( b, -h, 0.0),
                ( b, -h + tf, 0.0),
                (-b + tw, -h + tf, r),
                (-b + tw,  h - tf, r),
                ( b,  h - tf, 0.0),
                ( b,  h, 0.0),
                (-b,  h, 0.0)
            });
        }

        /// <summary>
        /// The stem runs from y = -h up to the underside of the flange at h - tf, with the root
        /// radius on both stem-to-flange corners.
        /// </summary>
        private static void DrawTSection(PlanarSketch sketch, double hMm, double bMm, double twMm, double tfMm, double rMm)
        {
            double h = Mm(hMm) / 2.0;
            double b = Mm(bMm) / 2.0;
            double tf = Mm(tfMm);
            double tw = Mm(twMm) / 2.0;
            double r = Mm(rMm);

            DrawOutline(sketch, new[]
            {
                (-tw, -h, 0.0),
                ( tw, -h, 0.0),
                ( tw,  h - tf, r),
                ( b,  h - tf, 0.0),
                ( b,  h, 0.0),
                (-b,  h, 0.0),
                (-b,  h - tf, 0.0),
                (-tw,  h - tf, r)
            });
        }

        /// <summary>
        /// Closes a section out of straight lines joined at shared sketch points.
        /// </summary>
        /// <remarks>
        /// Corners arrive as (x, y, radius) with Y up. A corner without a radius is drawn as a
        /// plain vertex; one with a radius is rounded by an arc tangent to both its edges, and
        /// the outline then carries on from the arc's end.
        /// </remarks>
        private static void DrawOutline(PlanarSketch sketch, IList<(double x, double y, double r)> corners)
        {
            // Compares squared distances, which gives the same order as true distances; on a tie
            // the first point wins.
            SketchPoint Nearer(SketchPoint first, SketchPoint second, Point2d wanted)
            {
                return Apart(first, wanted) <= Apart(second, wanted) ? first : second;
            }

            double Apart(SketchPoint point, Point2d target)
            {
                Point2d here = point.Geometry;
                double dx = here.X - target.X;
                double dy = here.Y - target.Y;
                return dx * dx + dy * dy;
            }

            // For each corner, start is where the incoming edge stops and end is where the
            // outgoing edge begins. On a square corner both are the vertex itself.
            int n = corners.Count;
            var start = new Point2d[n];
            var end = new Point2d[n];
            var centre = new Point2d[n];
            var radius = new double[n];
            var counterClockwise = new bool[n];

            for (int i = 0; i < n; i++)
            {
                var prev = corners[(i + n - 1) % n];
                var cur = corners[i];
                var next = corners[(i + 1) % n];

                // u points back to the previous corner and v forward to the next, and the
                // wrap-around indices make the list a closed loop.
                double ux = prev.x - cur.x, uy = prev.y - cur.y;
                double ulen = Math.Sqrt(ux * ux + uy * uy);
                double vx = next.x - cur.x, vy = next.y - cur.y;
                double vlen = Math.Sqrt(vx * vx + vy * vy);

                start[i] = end[i] = P(cur.x, cur.y);

                // Degenerate geometry (repeated vertex, zero-length edge) - leave the
                // corner square rather than throwing.
                if (ulen < 1e-9 || vlen < 1e-9)
                {
                    continue;
                }

                ux /= ulen; uy /= ulen;
                vx /= vlen; vy /= vlen;

                // The dot product of the unit edges is the cosine of the full corner angle;
                // clamping keeps Acos inside its domain when rounding pushes it just past ±1.
                double cosHalf = Math.Max(-1.0, Math.Min(1.0, ux * vx + uy * vy));
                double halfAngle = Math.Acos(cosHalf) / 2.0;

                // The fillet touches both edges a tangent length from the corner; its centre lies on
                // the bisector, r / sin(halfAngle) from the corner. It turns counter-clockwise where
                // the outline turns left.
                double tangent = cur.r / Math.Tan(halfAngle);
                // Dividing by |u + v| turns the bisector u + v into a step of the right length. At
                // a right angle, tangent = r / tan 45° = r, and reach = r·√2 / √2 = r, so the
                // centre sits r along each edge from the corner.
                double reach = cur.r / Math.Sin(halfAngle) / Math.Sqrt((ux + vx) * (ux + vx) + (uy + vy) * (uy + vy));
                start[i] = P(cur.x + ux * tangent, cur.y + uy * tangent);
                end[i] = P(cur.x + vx * tangent, cur.y + vy * tangent);
                centre[i] = P(cur.x + (ux + vx) * reach, cur.y + (uy + vy) * reach);
                // A zero radius gives tangent and reach of zero, so start, end and centre collapse
                // onto the vertex and the second pass draws no arc.
                radius[i] = cur.r;
                // At the I-section corner (tw, -h + tf), u = (1, 0) and v = (0, 1). That gives 0 -
                // 1 = -1, so the arc runs clockwise, matching the right turn from the flange into
                // the web.
                counterClockwise[i] = uy * vx - ux * vy > 0;
            }

            // firstJoin keeps the loop's opening sketch point for the last line to close on.
            // lastJoin carries each entity's end so the next one starts on the same point, not on
            // a copy.
            SketchPoint firstJoin = null, lastJoin = null;
            for (int i = 0; i < n; i++)
            {
                if (radius[i] > 1e-9)
                {
                    // After the first entity, the arc starts on lastJoin so it stays connected to
                    // the preceding line.
                    SketchArc arc = sketch.SketchArcs.AddByCenterStartEndPoint(
                        centre[i], (object)lastJoin ?? start[i], end[i], counterClockwise[i]);
                    // The arc's end nearer end[i] is taken as its outgoing end, rather than
                    // relying on which sketch point the arc reports as its end.
                    SketchPoint joined = Nearer(arc.EndSketchPoint, arc.StartSketchPoint, end[i]);
                    if (firstJoin == null)
                    {
                        // When the first corner is rounded, the loop's opening point is the arc's
                        // other end, so the closing line meets the arc and not the raw vertex.
                        firstJoin = ReferenceEquals(joined, arc.EndSketchPoint)
                            ? arc.StartSketchPoint
                            : arc.EndSketchPoint;
                    }

                    lastJoin = joined;
                }

                // The last line lands on firstJoin to close the outline; every other line runs to
                // the next corner's start, its tangent point or its vertex.
                object to = i == n - 1 && firstJoin != null ? firstJoin : (object)start[(i + 1) % n];
                // Only the very first line, after a square corner, starts from a fresh point.
                SketchLine line = sketch.SketchLines.AddByTwoPoints((object)lastJoin ?? end[i], to);
                firstJoin ??= line.StartSketchPoint;
                lastJoin = line.EndSketchPoint;
            }
        }

        #region Utilities

        /// <summary>
        /// A flat bar lies with its width along X and thickness along Y, centred on the origin.
        /// </summary>
        private static void DrawRectangle(PlanarSketch sketch, double widthMm, double thicknessMm)
        {
            double w = Mm(widthMm) / 2.0;
            double t = Mm(thicknessMm) / 2.0;

            sketch.SketchLines.AddAsTwoPointRectangle(
                P(-w, -t), P(w, t));
        }

        private static void DrawCircle(PlanarSketch sketch, double diameterMm)
        {
            double r = Mm(diameterMm) / 2.0;
            sketch.SketchCircles.AddByCenterRadius(P(0, 0), r);
        }

        /// <summary>
        /// The legs of an angle section: the shorter of <see cref="SteelProfileSize.LegA"/> and
        /// <see cref="SteelProfileSize.LegB"/> runs across, the longer one up.
        /// </summary>
        public static void AngleLegs(SteelProfileSize size, out double acrossMm, out double upMm) {
            // This is the same shorter-across, longer-up rule that DrawLSection uses, and equal
            // legs give equal values.
            acrossMm = Math.Min(size.LegA, size.LegB);
            upMm = Math.Max(size.LegA, size.LegB);
        }

        /// <summary>
        /// The angle is two overlapping rectangles sharing the bottom-left corner, with the overlap
        /// a t by t square and no root radius. For legs 100 and 50 at t = 5: across = 2.5, up = 5,
        /// the upright leg spans x -2.5 to -2.0, and the bottom leg spans y -5 to -4.5.
        /// </summary>
        private static void DrawLSection(PlanarSketch sketch, double legAMm, double legBMm, double tMm)
        {
            double t = Mm(tMm);
            double across = Mm(Math.Min(legAMm, legBMm)) / 2.0;
            double up = Mm(Math.Max(legAMm, legBMm)) / 2.0;
            SketchLines lines = sketch.SketchLines;

            lines.AddAsTwoPointRectangle(
                P(-across, -up), P(-across + t, up));

            lines.AddAsTwoPointRectangle(
                P(-across, -up), P(across, -up + t));
        }

        /// <summary>
        /// Two concentric rectangles leave a wall of t on every side, with square inner and outer
        /// corners.
        /// </summary>
        private static void DrawHollowRect(PlanarSketch sketch, double heightMm, double widthMm, double tMm)
        {
            double h = Mm(heightMm);
            double w = Mm(widthMm);
            double t = Mm(tMm);
            double height = h / 2.0;
            double width = w / 2.0;
            SketchLines lines = sketch.SketchLines;

            lines.AddAsTwoPointRectangle(
                P(-width, -height), P(width, height));

            lines.AddAsTwoPointRectangle(
                P(-width + t, -height + t), P(width - t, height - t));
        }

        /// <summary>
        /// For D 100 and T 5, outer = 5.0 and inner = 4.5; a wall of half the diameter or more
        /// leaves no bore and throws.
        /// </summary>
        private static void DrawHollowCircle(PlanarSketch sketch, double diameterMm, double tMm)
        {
            double outer = Mm(diameterMm) / 2.0;
            double inner = outer - Mm(tMm);

            if (inner <= 0)
                throw new InvalidOperationException("Circular tube wall thickness is too large.");

            SketchCircles circles = sketch.SketchCircles;

            circles.AddByCenterRadius(P(0, 0), outer);
            circles.AddByCenterRadius(P(0, 0), inner);
        }

        /// <summary>
        /// Every drawing routine converts through this, so callers pass catalogue millimetres
        /// unchanged.
        /// </summary>
        private static double Mm(double value) => value / 10.0;

        private static Point2d P(double x, double y)
            => AddInContext.App.TransientGeometry.CreatePoint2d(x, y);

        #endregion
    }
}
