using System;
using System.Collections.Generic;
using Inventor;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Builds preview solids for endplates from an EndplatePlacement whose outline PlateOutline has
    /// already written.
    /// </summary>
    public static class PlatePreviewBodyBuilder
    {
        /// <summary>
        /// Builds one endplate body, with its holes cut through, per
        /// anchoring transform.
        /// </summary>
        public static IEnumerable<SurfaceBody> Create(EndplatePlacement placement)
        {
            var bodies = new List<SurfaceBody>();
            // A missing or zero-size plate gives an empty list rather than an error.
            if (placement == null
                || placement.WidthCm <= 0
                || placement.HeightCm <= 0)
            {
                return bodies;
            }

            // Each transform gets a freshly built body, because Transform moves the body it is
            // given.
            foreach (var matrix in placement.Transforms)
            {
                var body = CreateOne(placement);
                if (body != null)
                {
                    AddInContext.App.TransientBRep.Transform(body, matrix);
                    bodies.Add(body);
                }
            }

            return bodies;
        }

        private static SurfaceBody CreateOne(EndplatePlacement placement)
        {
            var app = AddInContext.App;
            var tg = app.TransientGeometry;
            var brep = app.TransientBRep;

            // Any failure in the BRep calls drops this one body. The caller simply leaves it out.
            try
            {
                var box = tg.CreateBox();
                box.MinPoint = tg.CreatePoint(
                    placement.MinXCm,
                    placement.MinYCm,
                    0);
                box.MaxPoint = tg.CreatePoint(
                    placement.MaxXCm,
                    placement.MaxYCm,
                    placement.ThicknessCm);

                var body = brep.CreateSolidBlock(box);
                TrimToOutline(placement, body);

                foreach (var hole in placement.HoleCentres)
                {
                    // The cylinder runs from one thickness below the plate to one thickness above,
                    // so the hole cuts clean through the faces with no coincident faces in the
                    // boolean.
                    var cyl = brep.CreateSolidCylinderCone(
                        tg.CreatePoint(hole.X, hole.Y, -placement.ThicknessCm),
                        tg.CreatePoint(hole.X, hole.Y, placement.ThicknessCm * 2),
                        placement.HoleRadiusCm,
                        placement.HoleRadiusCm,
                        placement.HoleRadiusCm);
                    brep.DoBoolean(body, cyl, BooleanTypeEnum.kBooleanTypeDifference);
                }

                return body;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cuts the block down to the outline. The outline is convex where
        /// it isn't cut, so the block minus half-spaces is the whole thing.
        /// </summary>
        private static void TrimToOutline(EndplatePlacement placement, SurfaceBody block)
        {
            // Fewer than three points is no polygon, so the block is left as a plain box.
            if (placement.Outline.Count < 3)
            {
                return;
            }

            var app = AddInContext.App;
            var tg = app.TransientGeometry;
            var brep = app.TransientBRep;

            // Centroid, where everything is kept.
            double cx = 0;
            double cy = 0;
            foreach (var p in placement.Outline)
            {
                cx += p.X;
                cy += p.Y;
            }
            cx /= placement.Outline.Count;
            cy /= placement.Outline.Count;

            // Twice the perimeter is more than the plate spans in any direction, so each cutting
            // box covers the whole outside of its edge.
            double reach = (placement.WidthCm + placement.HeightCm) * 2;
            var reflex = FindReflexCorners(placement.Outline);

            for (int i = 0; i < placement.Outline.Count; i++)
            {
                var from = placement.Outline[i];
                var to = placement.Outline[(i + 1) % placement.Outline.Count];

                // A half-space through an edge that meets a reflex corner
                // would cut away part of the plate.
                if (reflex[i] || reflex[(i + 1) % placement.Outline.Count])
                {
                    continue;
                }

                double dx = to.X - from.X;
                double dy = to.Y - from.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9)
                {
                    continue;
                }

                dx /= len;
                dy /= len;

                // Edges along the axes are already the block's own faces.
                if (Math.Abs(dx) < 1e-3 || Math.Abs(dy) < 1e-3)
                {
                    continue;
                }

                // Outward normal.
                double nx = dy;
                double ny = -dx;

                // The normal is flipped if it points towards the centroid, so the box always sits
                // outside whichever way the outline runs.
                if (nx * (cx - from.X) + ny * (cy - from.Y) > 0)
                {
                    nx = -nx;
                    ny = -ny;
                }

                // A box on the edge's line, spun so its face lies along the
                // edge and pushed far enough the way of the outside that
                // subtracting it leaves nothing but inside.
                var outside = brep.CreateSolidBlock(BoxFor(tg, reach, placement.ThicknessCm));

                var matrix = tg.CreateMatrix();
                // The local frame puts x along the edge and y outward, so BoxFor's y ≥ 0 half
                // lands on the outside of the edge.
                matrix.SetCoordinateSystem(
                    tg.CreatePoint(from.X, from.Y, 0),
                    tg.CreateVector(dx, dy, 0),
                    tg.CreateVector(nx, ny, 0),
                    tg.CreateVector(0, 0, 1));
                brep.Transform(outside, matrix);

                brep.DoBoolean(block, outside, BooleanTypeEnum.kBooleanTypeDifference);
            }

            // Fillet arcs are already covered by their facet edges. Only arcs turning against the
            // winding still need material removed.
            TakeOffConcaveArcs(placement, block, tg, brep);
        }

        /// <summary>
        /// Cuts a cylinder off wherever an outline arc turns against the
        /// outline's winding, so the arc bites into the plate.
        /// </summary>
        private static void TakeOffConcaveArcs(
            EndplatePlacement placement,
            SurfaceBody block,
            TransientGeometry tg,
            TransientBRep brep)
        {
            // Fewer than three steps means no arcs were written (an empty list) or the outline is
            // degenerate.
            if (placement.OutlineSteps.Count < 3)
            {
                return;
            }

            // The outline may run either way round.
            double winding = Winding(placement.Outline);

            for (int i = 0; i < placement.OutlineSteps.Count; i++)
            {
                var step = placement.OutlineSteps[i];
                if (!step.IsArc)
                {
                    continue;
                }

                // An arc is concave when its direction disagrees with the outline's winding.
                // Example: a relief notch on an anticlockwise outline is clockwise.
                bool wrongSide = step.CounterClockwise != (winding > 0);
                if (!wrongSide)
                {
                    continue;
                }

                double radius = Math.Sqrt(
                    (step.To.X - step.Centre.X) * (step.To.X - step.Centre.X) +
                    (step.To.Y - step.Centre.Y) * (step.To.Y - step.Centre.Y));

                if (radius < 1e-6)
                {
                    continue;
                }

                try
                {
                    var cut = brep.CreateSolidCylinderCone(
                        tg.CreatePoint(step.Centre.X, step.Centre.Y, -placement.ThicknessCm),
                        tg.CreatePoint(step.Centre.X, step.Centre.Y, placement.ThicknessCm * 2),
                        radius,
                        radius,
                        radius);
                    // An arc that fails to subtract is left uncut rather than losing the whole
                    // body.
                    brep.DoBoolean(block, cut, BooleanTypeEnum.kBooleanTypeDifference);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A vertex is reflex when the outline turns the "wrong" way there - for a counter-clockwise
        /// outline an interior corner turns right. Corners of a flat rectangle are convex and
        /// keep the half-space cut.
        /// </summary>
        private static bool[] FindReflexCorners(IReadOnlyList<Inventor.Point2d> outline)
        {
            var reflex = new bool[outline.Count];
            double winding = Winding(outline);

            for (int i = 0; i < outline.Count; i++)
            {
                var prev = outline[(i - 1 + outline.Count) % outline.Count];
                var here = outline[i];
                var next = outline[(i + 1) % outline.Count];

                double ax = here.X - prev.X;
                double ay = here.Y - prev.Y;
                double bx = next.X - here.X;
                double by = next.Y - here.Y;

                // The sign of the cross product gives the turn at this vertex. Collinear vertices
                // are left as not reflex.
                double cross = ax * by - ay * bx;
                if (Math.Abs(cross) < 1e-12)
                {
                    continue;
                }

                reflex[i] = (cross > 0) != (winding > 0);
            }

            return reflex;
        }

        /// <summary>
        /// Positive for anticlockwise, negative for clockwise.
        /// </summary>
        private static double Winding(IReadOnlyList<Inventor.Point2d> outline)
        {
            // This is twice the shoelace signed area. Only its sign is used, and zero counts as
            // clockwise.
            double area = 0;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                area += a.X * b.Y - b.X * a.Y;
            }

            return area;
        }

        private static Inventor.Box BoxFor(
            TransientGeometry tg,
            double reach,
            double thicknessCm)
        {
            // The box spans -reach to reach along the edge and 0 to reach outward. It reaches one
            // thickness past the plate on each side in z so the cut goes through.
            var half = tg.CreateBox();
            half.MinPoint = tg.CreatePoint(-reach, 0, -thicknessCm);
            half.MaxPoint = tg.CreatePoint(reach, reach, thicknessCm * 2);

            return half;
        }
    }
}
