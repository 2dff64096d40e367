using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Cuts a beam and keeps the record of what was cut on the part itself, so the
    /// cuts travel with the part document.
    ///
    /// Every number here is in CENTIMETRES, Inventor's internal length unit.
    ///
    /// It never rebuilds the part. It only ADDS a hidden work plane, a sketch where
    /// one is needed, and the cut feature, then updates and saves the part.
    /// </summary>
    public sealed class BeamCutService
    {
        /// <summary>The attribute set this puts on a cut so it can be listed, removed and rewritten later.</summary>
        public const string CutAttributeSetName = "GalnoNiaCut";

        /// <summary>
        /// Splits the beam with a plane through a point, returning the feature.
        /// </summary>
        /// <param name="beam">The beam to cut.</param>
        /// <param name="pointInAssembly">A point on the plane, in assembly centimetres.</param>
        /// <param name="normalInAssembly">The plane's normal, in assembly space.</param>
        /// <param name="gapCm">
        /// How far to move the plane along that normal before cutting.
        /// Zero cuts exactly through the point; a non-zero value moves the cut,
        /// which is how a gap is left instead of a dead-fit.
        /// </param>
        /// <param name="removeFarSide">Which side of the plane is removed.</param>
        /// <param name="operation">
        /// What this cut is, recorded on the feature so a later edit knows how to redo it.
        /// </param>
        /// <param name="relatedBeam">
        /// The other beam, when this cut was made against one, so re-running knows
        /// what it was cut to fit. Empty for a cut against a plane or a point.
        /// </param>
        public PartFeature CutWithPlane(
            PlacedBeam beam,
            V3 pointInAssembly,
            V3 normalInAssembly,
            double gapCm,
            bool removeFarSide,
            string operation,
            string relatedBeam = "")
        {
            if (beam == null)
            {
                throw new ArgumentNullException(nameof(beam));
            }

            // Normalizing a zero vector leaves a length well under 0.5, so this catches a missing
            // direction without an exact comparison against zero.
            V3 normal = normalInAssembly.Normalized();
            if (normal.Length < 0.5)
            {
                throw new InvalidOperationException("The cutting plane has no direction.");
            }

            // Everything after this edits the part document, not the assembly, so a beam whose
            // part cannot be opened is refused before any geometry is added.
            PartDocument part = beam.TryGetPartDocument() ??
                throw new InvalidOperationException("The beam part could not be opened to cut it.");

            // The gap is applied along the plane normal so a square cut stays square.
            V3 setback = pointInAssembly + normal * (removeFarSide ? -gapCm : gapCm);

            // The point and normal are converted together so the plane lands on the same spot of
            // the beam however the occurrence is placed. The normal comes back unit length.
            ToPartSpace(beam, setback, normal, out V3 pointInPart, out V3 normalInPart);

            PartComponentDefinition definition = part.ComponentDefinition;
            TransientGeometry geom = AddInContext.App.TransientGeometry;

            // A plane needs two axes spanning it, not just a normal.
            V3 alongPlane = PerpendicularTo(normalInPart);
            // The cross product of two perpendicular unit vectors is already unit length.
            // Normalizing again only removes rounding drift, which keeps the value acceptable to
            // CreateUnitVector.
            V3 acrossPlane = V3.Cross(normalInPart, alongPlane).Normalized();

            // The plane is fixed, not tied to other geometry, so later moves of the beam in the
            // assembly do not shift the cut within the part.
            WorkPlane plane = definition.WorkPlanes.AddFixed(
                geom.CreatePoint(pointInPart.X, pointInPart.Y, pointInPart.Z),
                geom.CreateUnitVector(alongPlane.X, alongPlane.Y, alongPlane.Z),
                geom.CreateUnitVector(acrossPlane.X, acrossPlane.Y, acrossPlane.Z),
                true);
            // Hidden so the helper plane does not clutter the part's view. It stays in the
            // browser, and RemoveCut finds it again through the split tool.
            plane.Visible = false;

            try
            {
                // The side removed follows the sense of "removeFarSide".
                PartFeature feature = (PartFeature)definition.Features.SplitFeatures.SplitPart(plane, !removeFarSide);

                // Recorded on the feature, which is what makes this a record that
                // survives the part being copied into another assembly unopened.
                Tag(feature, operation, relatedBeam);
                Rename(feature, operation);

                // The part is updated before the save so the saved file holds the cut solid, not a
                // pending feature.
                part.Update2(true);
                TrySave(part);
                return feature;
            }
            catch (Exception ex)
            {
                // Left behind, an unconsumed work plane sits in the part.
                try
                {
                    // Delete(false) is also wrapped, so a failed cleanup never replaces the
                    // original error passed on below.
                    plane.Delete(false);
                }
                catch
                {
                }

                // The Inventor exception is kept as the inner exception, and the message gives the
                // two usual causes in words a user can act on.
                throw new InvalidOperationException(
                    "That plane does not cut the beam - it either misses it or " +
                    "would remove all of it. Check the cutting direction and the gap.", ex);
            }
        }

        /// <summary>
        /// Cuts a notch out of the beam: a pocket through the whole member, drawn in
        /// a sketch from two corners and extruded as a cut.
        /// </summary>
        /// <param name="cornerA">One corner of the rectangle, in assembly centimetres.</param>
        /// <param name="cornerB">The opposite corner of the rectangle.</param>
        /// <param name="throughAxis">The direction the cut runs in, i.e. across the beam's thickness.</param>
        /// <param name="cutType">What this cut is, for the record on the part.</param>
        /// <param name="relatedBeam">The beam this fits against, or empty when it fits none.</param>
        public PartFeature CutRectangle(
            PlacedBeam beam,
            V3 cornerA,
            V3 cornerB,
            V3 throughAxis,
            string cutType,
            string relatedBeam,
            CopeCorner corner = CopeCorner.Square,
            double cornerRadiusCm = 0)
        {
            if (beam == null)
            {
                throw new ArgumentNullException(nameof(beam));
            }

            // As in CutWithPlane, a zero-length axis normalizes to a length well under 0.5 and is
            // refused here.
            V3 axis = throughAxis.Normalized();
            if (axis.Length < 0.5)
            {
                throw new InvalidOperationException("The notch has no direction to cut through.");
            }

            PartDocument part = beam.TryGetPartDocument()
                ?? throw new InvalidOperationException("The beam part could not be opened to cut it.");

            // The sketch plane runs through the middle of the two corners, square
            // to the direction the cut goes through.
            V3 middle = (cornerA + cornerB) * 0.5;

            // Only the middle point fixes the sketch plane. The corners are converted with the
            // same transform so they can be projected onto that plane below; their converted
            // normals are not needed.
            ToPartSpace(beam, middle, axis, out V3 pointInPart, out V3 normalInPart);
            ToPartSpace(beam, cornerA, axis, out V3 a, out _);
            ToPartSpace(beam, cornerB, axis, out V3 b, out _);

            PartComponentDefinition definition = part.ComponentDefinition;
            TransientGeometry geometry = AddInContext.App.TransientGeometry;

            // These are the same spanning axes CutWithPlane builds, so the in-plane orientation of
            // the sketch depends only on the through axis.
            V3 alongPlane = PerpendicularTo(normalInPart);
            V3 acrossPlane = V3.Cross(normalInPart, alongPlane).Normalized();
            WorkPlane plane = definition.WorkPlanes.AddFixed(
                geometry.CreatePoint(pointInPart.X, pointInPart.Y, pointInPart.Z),
                geometry.CreateUnitVector(alongPlane.X, alongPlane.Y, alongPlane.Z),
                geometry.CreateUnitVector(acrossPlane.X, acrossPlane.Y, acrossPlane.Z),
                true);
            plane.Visible = false;

            PlanarSketch sketch = null;
            try
            {
                // The sketch is created inside the try block so a failure from here on also
                // removes the hidden plane. The sketch variable stays null if Add itself throws,
                // which the cleanup allows for.
                sketch = definition.Sketches.Add(plane, false);

                // A corner that lies off the sketch plane is projected onto it. For example,
                // corners at depths 0 and 4 along the axis give a plane at depth 2, and both
                // corners land flat on it.
                Point2d cornerAInSketch = sketch.ModelToSketchSpace(geometry.CreatePoint(a.X, a.Y, a.Z));
                Point2d cornerBInSketch = sketch.ModelToSketchSpace(geometry.CreatePoint(b.X, b.Y, b.Z));

                // Usually lines, but a rounded corner adds an arc - kept together as
                // one outline so it cuts as one shape.
                ObjectCollection outline = DrawNotch(
                    sketch, cornerAInSketch, cornerBInSketch, corner, cornerRadiusCm);

                ExtrudeFeatures extrudes = definition.Features.ExtrudeFeatures;
                // Passing the outline makes the profile come from exactly these entities, not from
                // whatever else the sketch happens to hold.
                ExtrudeDefinition definitionOfCut = extrudes.CreateExtrudeDefinition(
                    sketch.Profiles.AddForSolid(true, outline, Type.Missing),
                    PartFeatureOperationEnum.kCutOperation);

                // Through the whole thickness, both sides - the pocket is for
                // another beam to sit in, so it has to open on the side facing it.
                definitionOfCut.SetThroughAllExtent(PartFeatureExtentDirectionEnum.kSymmetricExtentDirection);

                // The feature is tagged and renamed only after Add succeeds, so a failed cut
                // leaves no record behind.
                PartFeature feature = (PartFeature)extrudes.Add(definitionOfCut);
                Tag(feature, cutType, relatedBeam);
                Rename(feature, cutType);

                part.Update2(true);
                TrySave(part);
                return feature;
            }
            catch (Exception ex)
            {
                try
                {
                    // The sketch is deleted before the plane because the sketch is built on it.
                    sketch?.Delete();
                }
                catch
                {
                }
                try
                {
                    plane.Delete(false);
                }
                catch
                {
                }

                throw new InvalidOperationException(
                    "That notch could not be cut - it may fall outside the beam, or take all " +
                    "of it. Check the height and width.", ex);
            }
        }

        /// <summary>
        /// Draws the notch as one closed outline and returns it for the pocket to be
        /// cut from.
        ///
        /// Square corners, or a radius that does not fit, give the plain rectangle.
        /// Otherwise the corner at <paramref name="b"/> is replaced by an arc, and the
        /// outline is four lines and that arc.
        /// </summary>
        private static ObjectCollection DrawNotch(
            PlanarSketch sketch, Point2d a, Point2d b, CopeCorner corner, double radiusCm)
        {
            TransientGeometry tg = AddInContext.App.TransientGeometry;
            ObjectCollection objects = AddInContext.App.TransientObjects.CreateObjectCollection();

            // The absolute extents decide whether a radius fits, whatever order the two corners
            // were given in.
            double across = Math.Abs(b.X - a.X);
            double along = Math.Abs(b.Y - a.Y);

            // Square corners, or a radius too big to fit the notch: the rectangle.
            if (corner == CopeCorner.Square || radiusCm <= 0.01 || radiusCm >= across - 0.01 || radiusCm >= along - 0.01)
            {
                // Only the rectangle's four lines are collected, so the outline holds nothing else
                // in the sketch.
                foreach (SketchEntity entity in sketch.SketchLines.AddAsTwoPointRectangle(a, b))
                {
                    objects.Add(entity);
                }

                return objects;
            }

            // Which way each edge runs toward the rounded corner.
            double towardAcross = b.X > a.X ? radiusCm : -radiusCm;
            double towardAlong = b.Y > a.Y ? radiusCm : -radiusCm;

            // The two ends of the arc, one either side of the old corner.
            Point2d acrossEnd = tg.CreatePoint2d(b.X, b.Y - towardAlong);
            // In that example the arc ends are (-5,2) and (-4,3), one radius back from b along
            // each edge.
            Point2d alongEnd = tg.CreatePoint2d(b.X - towardAcross, b.Y);

            // The arc's centre: the sharp corner itself for a relief hole, otherwise
            // the point inset by the radius from both edges.
            Point2d bulge = corner == CopeCorner.ReliefHole
                ? tg.CreatePoint2d(b.X, b.Y)
                : tg.CreatePoint2d(b.X - towardAcross, b.Y - towardAlong);

            // The arc's sense follows which way round the outline runs.
            bool counter = towardAcross * towardAlong > 0;

            SketchLine startEdge = sketch.SketchLines.AddByTwoPoints(a, tg.CreatePoint2d(b.X, a.Y));
            SketchLine outerEdge = sketch.SketchLines.AddByTwoPoints(startEdge.EndSketchPoint, acrossEnd);
            // The arc starts on the outer edge's own end point so the two are joined, not merely
            // touching.
            SketchArc arc = sketch.SketchArcs.AddByCenterStartEndPoint(bulge, outerEdge.EndSketchPoint, alongEnd, counter);

            // The end of the arc the next straight carries on from.
            SketchPoint wall = Nearer(arc.EndSketchPoint, arc.StartSketchPoint, alongEnd);

            SketchLine wallEdge = sketch.SketchLines.AddByTwoPoints(wall, tg.CreatePoint2d(a.X, b.Y));
            // Closing on the first line's start point makes the loop share one point, which a
            // solid profile needs.
            SketchLine closingEdge = sketch.SketchLines.AddByTwoPoints(wallEdge.EndSketchPoint, startEdge.StartSketchPoint);
            objects.Add(startEdge);
            objects.Add(outerEdge);
            objects.Add(arc);
            objects.Add(wallEdge);
            objects.Add(closingEdge);

            return objects;
        }

        /// <summary>The end of an arc that an end of a straight has to meet.</summary>
        private static SketchPoint Nearer(SketchPoint first, SketchPoint second, Point2d wanted)
        {
            double Apart(SketchPoint point, Point2d target)
            {
                Point2d here = point.Geometry;
                double dx = here.X - target.X;
                double dy = here.Y - target.Y;
                return dx * dx + dy * dy;
            }

            // On a tie the first point is chosen, so callers pass the arc's end point first.
            return Apart(first, wanted) <= Apart(second, wanted) ? first : second;
        }

        /// <summary>
        /// Cuts a pocket around a closed contour drawn on a plane.
        /// </summary>
        /// <param name="contour">
        /// The closed loops to cut round, in assembly centimetres and on one plane.
        /// </param>
        /// <param name="removeFarSide">Which side of the plane the pocket is taken from.</param>
        public PartFeature CutWithContour(
            PlacedBeam beam,
            ContourProfile contour,
            ContourExtent extent,
            double distanceCm,
            bool removeFarSide,
            string operation,
            string relatedBeam = "")
        {
            if (beam == null)
            {
                throw new ArgumentNullException(nameof(beam));
            }

            // An empty contour is refused before the part is opened, so nothing is added to the
            // part for it.
            if (contour == null || contour.Loops.Count == 0)
            {
                throw new InvalidOperationException("That contour has no closed loop to cut with.");
            }

            PartDocument part = beam.TryGetPartDocument()
                ?? throw new InvalidOperationException("The beam part could not be opened to cut it.");

            // Everything is done in the part's own space, because the sketch lives in
            // the part's coordinate system. The contour's axes are turned the same way.
            ToPartSpace(beam, contour.Origin, contour.Normal, out V3 originInPart, out _);
            V3 axisU = ToPartDirection(beam, contour.AxisU);
            V3 axisV = ToPartDirection(beam, contour.AxisV);

            PartComponentDefinition definition = part.ComponentDefinition;
            TransientGeometry geometry = AddInContext.App.TransientGeometry;

            WorkPlane plane = definition.WorkPlanes.AddFixed(
                geometry.CreatePoint(originInPart.X, originInPart.Y, originInPart.Z),
                geometry.CreateUnitVector(axisU.X, axisU.Y, axisU.Z),
                geometry.CreateUnitVector(axisV.X, axisV.Y, axisV.Z),
                true);
            plane.Visible = false;

            PlanarSketch sketch = null;
            try
            {
                sketch = definition.Sketches.Add(plane, false);

                // The unit steps along U and V are measured in sketch space because Inventor may
                // turn or mirror the sketch's own axes against the plane's.
                Point2d origin = sketch.ModelToSketchSpace(geometry.CreatePoint(
                    originInPart.X, originInPart.Y, originInPart.Z));
                Point2d oneU = sketch.ModelToSketchSpace(geometry.CreatePoint(
                    originInPart.X + axisU.X, originInPart.Y + axisU.Y, originInPart.Z + axisU.Z));
                Point2d oneV = sketch.ModelToSketchSpace(geometry.CreatePoint(
                    originInPart.X + axisV.X, originInPart.Y + axisV.Y, originInPart.Z + axisV.Z));

                double[] du = { oneU.X - origin.X, oneU.Y - origin.Y };
                double[] dv = { oneV.X - origin.X, oneV.Y - origin.Y };

                // Whether the sketch keeps the contour's handedness. When it does not,
                // every arc has to be drawn the other way round.
                bool handed = du[0] * dv[1] - du[1] * dv[0] >= 0;

                // Each contour point placed by its offsets along the two axes in the sketch.
                Func<ContourPoint, Point2d> place = point => geometry.CreatePoint2d(
                    origin.X + du[0] * point.U + dv[0] * point.V,
                    origin.Y + du[1] * point.U + dv[1] * point.V);

                foreach (ContourLoop loop in contour.Loops)
                {
                    DrawLoop(sketch, loop, place, handed);
                }

                ExtrudeFeatures extrudes = definition.Features.ExtrudeFeatures;
                // Without an explicit set of curves, the profile is built from every closed loop
                // drawn in this new sketch.
                ExtrudeDefinition definitionOfCut = extrudes.CreateExtrudeDefinition(
                    sketch.Profiles.AddForSolid(true, Type.Missing, Type.Missing),
                    PartFeatureOperationEnum.kCutOperation);

                // Reversing swaps which way from the plane the pocket is cut.
                PartFeatureExtentDirectionEnum direction = removeFarSide
                    ? PartFeatureExtentDirectionEnum.kNegativeExtentDirection
                    : PartFeatureExtentDirectionEnum.kPositiveExtentDirection;

                switch (extent)
                {
                    case ContourExtent.ToNextFace:
                        // SurfaceBodies is a 1-based collection; the beam's first body is the one
                        // the pocket stops against.
                        definitionOfCut.SetToNextExtent(direction, definition.SurfaceBodies[1]);
                        break;

                    case ContourExtent.Distance:
                        definitionOfCut.SetDistanceExtent(distanceCm, direction);
                        break;

                    // Any other extent cuts through everything on both sides, so the direction
                    // flag is ignored there.
                    default:
                        definitionOfCut.SetThroughAllExtent(PartFeatureExtentDirectionEnum.kSymmetricExtentDirection);
                        break;
                }

                PartFeature feature = (PartFeature)extrudes.Add(definitionOfCut);
                Tag(feature, operation, relatedBeam);
                Rename(feature, operation);

                part.Update2(true);
                TrySave(part);
                return feature;
            }
            catch (Exception ex)
            {
                try
                {
                    sketch?.Delete();
                }
                catch
                {
                }
                try
                {
                    plane.Delete(false);
                }
                catch
                {
                }

                throw new InvalidOperationException(
                    "That contour could not be cut - it may miss the beam, take all of it, or " +
                    "cross itself. Check the direction, the extent and the gap.", ex);
            }
        }

        /// <summary>
        /// Draws one closed loop as the segments it is made of, each segment starting
        /// at the sketch point the previous one ended on.
        ///
        /// An arc's sweep is flipped when the sketch does not keep the contour's
        /// handedness.
        /// </summary>
        private static void DrawLoop(
            PlanarSketch sketch, ContourLoop loop, Func<ContourPoint, Point2d> place, bool handed)
        {
            // An empty loop draws nothing rather than throwing, and the other loops are still
            // drawn.
            if (loop.Segments.Count == 0)
            {
                return;
            }

            // The points the drawing joins to, carrying on from one segment to the
            // next so each segment shares its end point rather than a copy that
            // nearly matches.
            SketchPoint firstJoin = null, lastJoin = null;

            for (int i = 0; i < loop.Segments.Count; i++)
            {
                ContourSegment2d segment = loop.Segments[i];

                // A circle is a complete curve and is drawn on its own, without
                // joining to the other segments.
                if (segment.Kind == ContourSegmentKind.Circle)
                {
                    sketch.SketchCircles.AddByCenterRadius(
                        place(segment.Centre), segment.RadiusCm);
                    continue;
                }

                // The last segment ends on the first segment's start point, closing the loop on
                // one shared point.
                bool closes = i == loop.Segments.Count - 1;
                // Every segment after the first starts on the previous segment's actual sketch
                // point, so the loop stays connected however the points round.
                object start = (object)lastJoin ?? place(segment.Start);
                object end = closes && firstJoin != null ? firstJoin : (object)place(segment.End);

                if (segment.Kind == ContourSegmentKind.Arc)
                {
                    Point2d arcEnd = place(segment.End);
                    SketchArc arc = sketch.SketchArcs.AddByCenterStartEndPoint(
                        place(segment.Centre), start, end,
                        handed
                            ? segment.CounterClockwise
                            : !segment.CounterClockwise);

                    // The arc's end nearest the segment's end is where the next
                    // segment carries on; the other end opens the loop.
                    SketchPoint joined = Nearer(arc.EndSketchPoint, arc.StartSketchPoint, arcEnd);

                    if (firstJoin == null)
                    {
                        // The end that does not continue the loop is where the loop began, and the
                        // closing segment joins back to it.
                        firstJoin = ReferenceEquals(joined, arc.EndSketchPoint)
                            ? arc.StartSketchPoint
                            : arc.EndSketchPoint;
                    }

                    lastJoin = joined;
                    continue;
                }

                SketchLine line = sketch.SketchLines.AddByTwoPoints(start, end);
                // The ??= keeps the first point recorded and never overwrites it.
                firstJoin ??= line.StartSketchPoint;
                lastJoin = line.EndSketchPoint;
            }
        }

        /// <summary>
        /// A direction turned through the beam's placement alone. Unlike a point
        /// there is no offset to undo - only the rotation applies.
        /// </summary>
        private static V3 ToPartDirection(PlacedBeam beam, V3 directionInAssembly)
        {
            TransientGeometry geometry = AddInContext.App.TransientGeometry;
            Matrix toPart = beam.Occurrence.Transformation;
            // Invert changes the matrix in place. It is used only as a working value here.
            toPart.Invert();

            Vector vector = geometry.CreateVector(directionInAssembly.X, directionInAssembly.Y, directionInAssembly.Z);
            vector.TransformBy(toPart);
            // The result is normalized because the placement matrix may scale the vector, and
            // CreateUnitVector needs unit length.
            return new V3(vector.X, vector.Y, vector.Z).Normalized();
        }

        /// <summary>
        /// The cuts recorded on this beam's part, by the attribute set each one
        /// carries - the record lives on the part itself, so it travels with it
        /// however the part is copied.
        /// </summary>
        public IReadOnlyList<CutRecord> ListCuts(PlacedBeam beam)
        {
            List<CutRecord> records = new();

            // A null beam or a part that cannot be opened gives an empty list, not an exception.
            PartDocument part = beam?.TryGetPartDocument();
            if (part == null)
            {
                return records;
            }

            foreach (PartFeature feature in part.ComponentDefinition.Features)
            {
                AttributeSet set;
                try
                {
                    // Looking up an attribute set that is not there throws, so the exception is
                    // how features without a record are skipped.
                    set = feature.AttributeSets[CutAttributeSetName];
                }
                catch
                {
                    continue; // no attribute set, not one of ours
                }

                // Each value is read separately, so a damaged attribute leaves that one field
                // empty without dropping the whole record.
                records.Add(new CutRecord
                {
                    Feature = feature,
                    Name = TryGetName(feature),
                    CutType = ReadAttribute(set, "Type"),
                    RelatedBeam = ReadAttribute(set, "RelatedBeam"),
                });
            }

            return records;
        }

        /// <summary>
        /// Removes one cut, together with the sketch and work plane it was made on.
        /// Removing the feature alone leaves those behind in the part.
        /// </summary>
        public bool RemoveCut(PlacedBeam beam, PartFeature feature)
        {
            if (feature == null)
            {
                return false;
            }

            PartDocument part = beam?.TryGetPartDocument();
            // The sketch and plane are found before the feature is deleted, because afterwards the
            // feature can no longer lead to them.
            PlanarSketch sketch = SketchBehind(feature);
            WorkPlane plane = PlaneBehind(feature, sketch);

            try
            {
                // The feature goes first; its sketch and work plane are removed after it.
                feature.Delete(false, false, false);
            }
            catch
            {
                // If the feature cannot be deleted, its sketch and plane are kept, so a cut still
                // in place keeps what it was built on.
                return false;
            }

            try
            {
                sketch?.Delete();
            }
            catch
            {
            }

            try
            {
                plane?.Delete(false);
            }
            catch
            {
            }

            // When the part could not be opened from the beam, the deletions stand without an
            // update or save.
            if (part != null)
            {
                part.Update2(true);
                TrySave(part);
            }

            return true;
        }

        /// <summary>
        /// The sketch an extruded cut was drawn on, taken as its profile's parent.
        /// </summary>
        private static PlanarSketch SketchBehind(PartFeature feature)
        {
            try
            {
                return feature is ExtrudeFeature extrude ? extrude.Profile?.Parent as PlanarSketch : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The work plane behind a cut - the one a split cut on, or the one the sketch
        /// of an extruded cut was drawn on.
        /// </summary>
        private static WorkPlane PlaneBehind(PartFeature feature, PlanarSketch sketch)
        {
            try
            {
                if (sketch != null)
                {
                    // For a sketch-based cut, the plane comes from the sketch rather than the
                    // feature.
                    return sketch.PlanarEntity as WorkPlane;
                }

                // A split made against a face or another body has no work plane behind it, and
                // null means there is nothing extra to remove.
                return feature is SplitFeature split ? split.SplitTool as WorkPlane : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Removes every cut on the beam, leaving it as stock.</summary>
        public int RemoveAllCuts(PlacedBeam beam)
        {
            int removed = 0;

            // Newest first - a later cut may depend on the geometry an earlier one left.
            List<CutRecord> cuts = new(ListCuts(beam));
            // Iterating backwards relies on ListCuts returning features in the part's feature
            // order.
            for (int i = cuts.Count - 1; i >= 0; i--)
            {
                if (RemoveCut(beam, cuts[i].Feature))
                {
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Maps an assembly-space point and direction into the beam's own part space,
        /// by undoing the beam's placement in the assembly. This is why a plane
        /// defined against one beam lands correctly against another: both are
        /// described in assembly geometry first.
        /// </summary>
        private static void ToPartSpace(
            PlacedBeam beam,
            V3 pointInAssembly,
            V3 normalInAssembly,
            out V3 partPoint,
            out V3 partNormal)
        {
            TransientGeometry geometry = AddInContext.App.TransientGeometry;

            // Occurrence.Transformation maps part space OUT into the assembly; the
            // inverse is what brings an assembly point back in.
            Matrix toPart = beam.Occurrence.Transformation;
            // The assembly placement itself is not changed; Invert only alters this working copy
            // of the matrix.
            toPart.Invert();

            Point point = geometry.CreatePoint(pointInAssembly.X, pointInAssembly.Y, pointInAssembly.Z);
            point.TransformBy(toPart);

            // A normal is a direction, not a position, so no translation applies -
            // only the rotation is removed.
            Vector normal = geometry.CreateVector(normalInAssembly.X, normalInAssembly.Y, normalInAssembly.Z);
            normal.TransformBy(toPart);

            partPoint = new V3(point.X, point.Y, point.Z);
            // Normalizing keeps the normal unit length even if the placement scales it.
            partNormal = new V3(normal.X, normal.Y, normal.Z).Normalized();
        }

        /// <summary>A direction perpendicular to <paramref name="direction"/>, used to turn a plane's single normal into two spanning axes.</summary>
        private static V3 PerpendicularTo(V3 direction)
        {
            // The helper axis is chosen so it is never nearly parallel to the direction. Below 0.9
            // on X, the X axis is used; otherwise Y. Either way the cross product stays well away
            // from zero.
            V3 helper = Math.Abs(direction.X) < 0.9
                ? new V3(1, 0, 0)
                : new V3(0, 1, 0);

            return V3.Cross(direction, helper).Normalized();
        }

        /// <summary>
        /// Stamps the cut onto the feature itself, in an attribute set on the part.
        /// Best effort by design: a record that could not be written must never fail
        /// the cut it describes.
        /// </summary>
        private static void Tag(PartFeature feature, string cutType, string relatedBeam)
        {
            try
            {
                // Each cut gets its own set on its own feature, which is what ListCuts looks for.
                AttributeSet set = feature.AttributeSets.Add(CutAttributeSetName, false);
                // Null values are stored as empty strings, so reading them back never meets a
                // missing value.
                set.Add("Type", ValueTypeEnum.kStringType, cutType ?? string.Empty);
                set.Add("RelatedBeam", ValueTypeEnum.kStringType, relatedBeam ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the cut a name a person can read in the model tree: its cut type
        /// and a short unique suffix.
        /// </summary>
        private static void Rename(PartFeature feature, string cutType)
        {
            try
            {
                // Four hex digits keep the name short. For example, a cut type of "Trim" gives a
                // name like "Trim 3fa1".
                feature.Name = cutType + " " + Guid.NewGuid().ToString("N")[..4];
            }
            catch
            {
                // Cosmetic only.
            }
        }

        private static string TryGetName(PartFeature feature)
        {
            try
            {
                return feature.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadAttribute(AttributeSet set, string name)
        {
            try
            {
                // An empty string comes back for a missing attribute as well as an empty one, so
                // the two cannot be told apart.
                return Convert.ToString(set[name].Value) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Saves the part holding the cut; a failed save does not fail the cut.</summary>
        private static void TrySave(PartDocument document)
        {
            try
            {
                document.Save2(true);
            }
            catch
            {
                // The beam stays cut in memory either way.
            }
        }

        /// <summary>What a placed beam remembers about one of its cuts.</summary>
        public sealed class CutRecord
        {
            /// <summary>The cut feature itself - the handle removal needs.</summary>
            public PartFeature Feature { get; init; }

            /// <summary>The name the feature was given, which is what a person recognises.</summary>
            public string Name { get; init; } = string.Empty;

            /// <summary>What kind of cut this is, as written down when it was made.</summary>
            public string CutType { get; init; } = string.Empty;

            /// <summary>The beam this cut is fitted against, when there is one.</summary>
            public string RelatedBeam { get; init; } = string.Empty;
        }
    }
}
