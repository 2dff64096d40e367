using System.Collections.Generic;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Turns a beam's placement plus an endplate's description and picked face into a placed
    /// plate: its own transforms, its outline, the hole centres, and where the beam must be
    /// cut afterward.
    /// </summary>
    public static class EndplateGeometry
    {
        // How squarely the beam must run into the picked face, and the small margin used
        // both for holes and for the shortest beam left after cutting.
        private const double MinimumAxisToNormalDot = 0.2;
        /// <summary>
        /// Also the shortest beam left after cutting; a shorter result is rejected in Compute.
        /// </summary>
        private const double HoleEdgeMarginCm = 0.1;
        private const double EdgeDistanceFactor = 1.25;

        /// <summary>
        /// Distance from a hole centre to the plate's edge - the larger of 1.25 times the hole
        /// diameter or the hole radius plus a small margin.
        /// </summary>
        private static double EdgeDistanceCm(EndplatePlacement placement) =>
            System.Math.Max(placement.HoleRadiusCm * 2.0 * EdgeDistanceFactor, placement.HoleRadiusCm + HoleEdgeMarginCm);

        /// <summary>Face spans larger than this are ignored when sizing the plate.</summary>
        private const double MaxFaceSpanCm = 100.0;

        /// <summary>
        /// True when the options carry row distances for every row, or column distances for
        /// each half of the columns.
        /// </summary>
        public static bool HasHoleTable(EndplateOptions options)
        {
            if (options == null)
                return false;

            // A column table gives one distance per half, so it needs exactly half as many entries
            // as columns; an odd column count can never use a table.
            return (options.RowCount > 0 && options.RowDistancesMm != null && options.RowDistancesMm.Length == options.RowCount) ||
                   (options.ColumnCount > 0 && options.ColumnDistancesMm != null && options.ColumnDistancesMm.Length * 2 == options.ColumnCount);
        }

        private static List<double> TableRows(EndplatePlacement placement, EndplateOptions options)
        {
            double[] distances = options.RowDistancesMm;
            // A table whose length disagrees with the row count is ignored and even spacing is
            // used instead.
            if (distances == null || distances.Length == 0 || distances.Length != options.RowCount)
                return null;

            // Each distance is added to the previous ones, working down from the plate's top edge.
            List<double> rows = new List<double>();
            double below = 0;
            foreach (double distance in distances)
            {
                // Distances are cumulative in millimetres, e.g. 40 and 70 mm put rows 4 and 11 cm
                // below the top edge.
                below += distance / 10.0;
                rows.Add(placement.MaxYCm - below);
            }
            return rows;
        }

        private static List<double> TableColumns(EndplateOptions options)
        {
            double[] distances = options.ColumnDistancesMm;
            if (distances == null || distances.Length == 0 || distances.Length * 2 != options.ColumnCount)
                return null;

            // The distances run outward from the plate's centre line and are mirrored to the other side.
            List<double> columns = new List<double>();
            List<double> mirrored = new List<double>();
            double outward = 0;
            foreach (double d in distances)
            {
                outward += d / 10.0;
                // Inserting at the front keeps the list ordered left to right, e.g. distances 50
                // and 60 mm give -11, -5, 5, 11 cm.
                columns.Insert(0, -outward);
                mirrored.Add(outward);
            }
            columns.AddRange(mirrored);
            return columns;
        }

        private static void GetFaceCrossSectionSpan(Face face, V3 planeX, V3 planeY, out double halfXCm, out double halfYCm)
        {
            halfXCm = 0;
            halfYCm = 0;
            try
            {
                // The face's own range box is used, not its body's, so the span covers only the
                // picked face.
                Inventor.Box box = face.Evaluator.RangeBox;
                V3 min = V3.From(box.MinPoint);
                V3 max = V3.From(box.MaxPoint);
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                // All eight box corners are projected because the box is axis-aligned in model
                // space, not in the plate's axes.
                foreach (double x in new[] { min.X, max.X })
                    foreach (double y in new[] { min.Y, max.Y })
                        foreach (double z in new[] { min.Z, max.Z })
                        {
                            V3 corner = new V3(x, y, z);
                            double cornerX = V3.Dot(corner, planeX);
                            double cornerY = V3.Dot(corner, planeY);
                            minX = System.Math.Min(minX, cornerX);
                            maxX = System.Math.Max(maxX, cornerX);
                            minY = System.Math.Min(minY, cornerY);
                            maxY = System.Math.Max(maxY, cornerY);
                        }

                double spanX = maxX - minX;
                double spanY = maxY - minY;
                // Spans over the limit are treated as not belonging to the beam end and leave the
                // section's extent in place.
                if (spanX <= MaxFaceSpanCm) halfXCm = spanX / 2.0;
                if (spanY <= MaxFaceSpanCm) halfYCm = spanY / 2.0;
            }
            catch
            {
                // A face whose range box cannot be read leaves the section's own outline as the extent.
            }
        }

        public static EndplatePlacement Compute(PlacedBeam beam, Face face, EndplateOptions options)
        {
            if (beam == null)
                throw new System.ArgumentNullException(nameof(beam));
            if (face == null)
                throw new System.ArgumentNullException(nameof(face));

            if (!(face.Geometry is Inventor.Plane facePlane))
                throw new System.InvalidOperationException("The selected face is not planar.");
            if (options == null)
                throw new System.ArgumentNullException(nameof(options));

            V3 planeRoot = V3.From(facePlane.RootPoint);
            V3 planeNormal = V3.From(facePlane.Normal).Normalized();

            V3 start = beam.MaterialStart;
            V3 end = beam.MaterialEnd;
            V3 along = beam.Along;

            // The end nearer the picked face is the one the plate goes on and the beam is
            // shortened at.
            bool shortenAtStart = System.Math.Abs(V3.Dot(start - planeRoot, planeNormal)) < System.Math.Abs(V3.Dot(end - planeRoot, planeNormal));
            V3 farEnd = shortenAtStart ? end : start;
            V3 outward = shortenAtStart ? -along : along;

            // The sign tells which side of the face the beam lies on, so the face normal can be
            // turned toward the beam.
            double offsetSign = V3.Dot(farEnd - planeRoot, planeNormal);
            if (System.Math.Abs(offsetSign) < 1e-06)
                throw new System.InvalidOperationException("The beam lies in the selected face, so no plate can be placed.");

            V3 outwardNormal = offsetSign > 0 ? planeNormal : -planeNormal;
            // The beam's end must run into the face at no less than the minimum dot; a face seen
            // edge-on or from behind is rejected.
            if (V3.Dot(outward, outwardNormal) > -MinimumAxisToNormalDot)
                throw new System.InvalidOperationException("The selected face does not face the end of the beam. Pick the face the beam runs into.");

            double thicknessCm = options.ThicknessMm / 10.0;
            double gapCm = options.GapMm / 10.0;
            if (thicknessCm <= 0)
                throw new System.InvalidOperationException("The plate thickness must be greater than zero.");

            // The primary plate sits this far off the face: just the gap for a single plate, or a
            // plate and gap further when a second plate fills the space next to the face.
            double exteriorCm = options.DoublePlate ? thicknessCm + gapCm : gapCm;

            double axisDotNormal = V3.Dot(along, outwardNormal);
            // Guards the division in AxisPointOnPlane.
            if (System.Math.Abs(axisDotNormal) < 1e-09)
                throw new System.InvalidOperationException("The beam runs parallel to the selected face.");

            // The plate's normal points back along the beam, away from the face.
            V3 boltDirection = -outward;

            // The section axis that lies flatter in the face becomes the plate's X axis.
            double widthDotNormal = System.Math.Abs(V3.Dot(beam.Width, planeNormal));
            double heightDotNormal = System.Math.Abs(V3.Dot(beam.Height, planeNormal));

            // The section axis with the smaller component along the face normal lies more nearly
            // in the plate and becomes its X axis.
            bool widthIsPlateX = widthDotNormal <= heightDotNormal;
            V3 primaryAxis = widthIsPlateX ? beam.Width : beam.Height;
            V3 secondaryAxis = widthIsPlateX ? beam.Height : beam.Width;

            V3 plateXAxis = BuildPlateAxis(primaryAxis, boltDirection, secondaryAxis);
            // Y is the cross of the beam's direction and X, so it points the same way at either
            // end. At the far end the bolts run against the beam, so X turns round there to keep
            // the plate frame right-handed with Z along the bolt direction.
            V3 plateYAxis = V3.Cross(along, plateXAxis).Normalized();
            if (!shortenAtStart)
                plateXAxis = -plateXAxis;

            // Rotation turns the plate's own X and Y axes about its normal.
            if (System.Math.Abs(options.RotationDeg) > 1e-06)
            {
                double radians = options.RotationDeg * System.Math.PI / 180.0;
                // Both axes are rotated by the same angle about the normal, so they stay
                // perpendicular.
                plateXAxis = V3.Rotate(plateXAxis, boltDirection, radians).Normalized();
                plateYAxis = V3.Rotate(plateYAxis, boltDirection, radians).Normalized();
            }

            // The section's half-extents, widened to the picked face's own span when no hole
            // table sizes the plate.
            double halfWidthCm = widthIsPlateX ? beam.SectionWidthCm / 2.0 : beam.SectionHeightCm / 2.0;
            double halfHeightCm = widthIsPlateX ? beam.SectionHeightCm / 2.0 : beam.SectionWidthCm / 2.0;

            // With a hole table the plate is sized from the section alone, so the table distances
            // keep their meaning.
            if (!HasHoleTable(options))
            {
                GetFaceCrossSectionSpan(face, plateXAxis, plateYAxis, out double faceHalfWidthCm, out double faceHalfHeightCm);
                halfWidthCm = System.Math.Max(halfWidthCm, faceHalfWidthCm);
                halfHeightCm = System.Math.Max(halfHeightCm, faceHalfHeightCm);
            }

            EndplatePlacement placement = new EndplatePlacement
            {
                ThicknessCm = thicknessCm,
                GapCm = gapCm,
                ShortenAtStart = shortenAtStart,
                MinXCm = -(halfWidthCm + options.LeftDistanceMm / 10.0),
                MaxXCm = (halfWidthCm + options.RightDistanceMm / 10.0),
                MinYCm = -(halfHeightCm + options.LowerDistanceMm / 10.0),
                MaxYCm = (halfHeightCm + options.UpperDistanceMm / 10.0),
                HoleRadiusCm = options.HoleDiameterMm / 20.0,
                PrimaryTransform = BuildTransform(AxisPointOnPlane(start, along, planeRoot, outwardNormal, exteriorCm, axisDotNormal), plateXAxis, plateYAxis, boltDirection),
                // The bolts grip the plate(s), the gap to the face and the wall behind it, their
                // heads on the beam side of the plates and their nuts beyond the wall.
                ExtraGripCm = GussetGeometry.ThicknessBehind(face, outwardNormal, planeRoot) + (options.DoublePlate ? 0.0 : gapCm),
                BoltHeadAtCm = options.DoublePlate ? exteriorCm + thicknessCm : thicknessCm,
                BoltsRunInward = true,
            };

            if (options.DoublePlate)
                placement.SecondaryTransform = BuildTransform(AxisPointOnPlane(start, along, planeRoot, outwardNormal, 0.0, axisDotNormal), plateXAxis, plateYAxis, boltDirection);

            // Hole filling needs the final extents, so it runs after the placement's bounds are
            // set.
            FillHoles(placement, options);

            // Measured from the primary plate, which is the one touching the beam.
            placement.NewBeamLengthCm = ComputeShortenedLength(farEnd, boltDirection, outward, placement.PrimaryTransform, thicknessCm);
            if (placement.NewBeamLengthCm <= HoleEdgeMarginCm)
                throw new System.InvalidOperationException("The plate would consume the whole beam. Check the gap and thickness.");

            return placement;
        }

        /// <summary>
        /// Builds the plate's X axis: the primary axis projected into the plate's plane, or the
        /// secondary one when the primary has no component there, or any perpendicular.
        /// </summary>
        private static V3 BuildPlateAxis(V3 primary, V3 plateNormal, V3 secondary)
        {
            V3 projected = V3.ProjectOntoPlane(primary, plateNormal);
            if (projected.Length > 1e-06)
                return projected.Normalized();

            projected = V3.ProjectOntoPlane(secondary, plateNormal);
            if (projected.Length > 1e-06)
                return projected.Normalized();

            return V3.AnyPerpendicular(plateNormal);
        }

        /// <summary>
        /// Where the beam's centre line crosses the plane offset from the face by <paramref name="offsetCm"/>.
        /// </summary>
        private static V3 AxisPointOnPlane(V3 start, V3 along, V3 faceRoot, V3 normal, double offsetCm, double axisDotNormal)
        {
            // Denominator is axisDotNormal; callers must ensure it is not parallel.
            double t = V3.Dot(faceRoot + normal * offsetCm - start, normal) / axisDotNormal;
            return start + along * t;
        }

        /// <summary>
        /// The beam's length from its far end to the near face of the first plate, measured
        /// along the axis.
        /// </summary>
        private static double ComputeShortenedLength(V3 farEnd, V3 plateNormal, V3 outward, Matrix primaryTransform, double thicknessCm)
        {
            primaryTransform.GetCoordinateSystem(out Inventor.Point originPoint, out _, out _, out _);
            V3 origin = V3.From(originPoint);
            // The plate extrudes along its normal by its thickness, so its beam-side face is one
            // thickness from the origin.
            V3 nearFace = origin + plateNormal * thicknessCm;
            double outwardDot = V3.Dot(outward, plateNormal);
            // Dividing by the outward component converts the distance along the normal into
            // distance along the beam axis.
            return V3.Dot(nearFace - farEnd, plateNormal) / outwardDot;
        }

        public static void FillHoles(EndplatePlacement placement, EndplateOptions options)
        {
            // Clearing first lets FillHoles be called again after the extents change without
            // piling up duplicate holes.
            placement.HoleCentres.Clear();
            placement.HoleCentres.AddRange(BuildHoleCentres(placement, options));
        }

        /// <summary>
        /// Rows and columns from the hole table, or evenly spaced about the plate's centre,
        /// with holes closer to the plate's edge than the edge distance dropped.
        /// </summary>
        private static IEnumerable<Inventor.Point2d> BuildHoleCentres(EndplatePlacement placement, EndplateOptions options)
        {
            List<Inventor.Point2d> centres = new List<Inventor.Point2d>();

            // No rows, no columns or no hole size gives no holes, not an error.
            if (options.RowCount <= 0 || options.ColumnCount <= 0 || placement.HoleRadiusCm <= 0)
                return centres;

            double margin = EdgeDistanceCm(placement);

            var rows = TableRows(placement, options);
            var columns = TableColumns(options);

            if (rows == null)
            {
                var (firstRowCm, constrainedSpacingCm) = ClampRowLayout(placement, options, margin);
                // The tolerance keeps rounding from flagging a spacing that was not really
                // reduced; the flag is only ever set, never cleared.
                placement.SpacingWasReduced |= constrainedSpacingCm < options.RowSpacingMm / 10.0 - 1e-6;

                rows = new List<double>();
                for (int row = 0; row < options.RowCount; row++)
                    rows.Add(placement.MaxYCm - firstRowCm - row * constrainedSpacingCm);
            }
            if (columns == null)
            {
                double constrainedColumnSpacingCm = ClampColumnSpacing(placement, options, margin);
                placement.SpacingWasReduced |= constrainedColumnSpacingCm < options.ColumnSpacingMm / 10.0 - 1e-6;

                columns = new List<double>();
                for (int column = 0; column < options.ColumnCount; column++)
                    columns.Add((column - (options.ColumnCount - 1) / 2.0) * constrainedColumnSpacingCm);
            }

            TransientGeometry tg = AddInContext.App.TransientGeometry;

            foreach (double centreY in rows)
            {
                foreach (double centreX in columns)
                {
                    // Keep the edge distance on every side, not just inside the outline.
                    if (centreX - margin < placement.MinXCm || centreX + margin > placement.MaxXCm ||
                        centreY - margin < placement.MinYCm || centreY + margin > placement.MaxYCm)
                    {
                        placement.HolesWereDropped = true;
                        continue;
                    }

                    centres.Add(tg.CreatePoint2d(centreX, centreY));
                }
            }

            return centres;
        }

        /// <summary>
        /// Tightens the column pitch so that the outermost columns keep the edge distance.
        /// </summary>
        private static double ClampColumnSpacing(EndplatePlacement placement, EndplateOptions options, double margin)
        {
            double requestedCm = options.ColumnSpacingMm / 10.0;
            if (options.ColumnCount <= 1)
                return requestedCm;

            // Uses the narrower side so an off-centre plate keeps the margin on both sides.
            double extremeCm = System.Math.Min(-placement.MinXCm, placement.MaxXCm) - margin;
            // With no room for any column the pitch becomes zero and all columns coincide at the
            // centre.
            if (extremeCm <= 0)
                return 0;

            // Columns run from -extreme to +extreme with this pitch between adjacent ones.
            double maxPitchCm = 2 * extremeCm / (options.ColumnCount - 1);
            return System.Math.Min(requestedCm, maxPitchCm);
        }

        /// <summary>
        /// The first row's distance below the plate's top edge, and a row pitch tightened so
        /// the last row keeps the edge distance.
        /// </summary>
        private static (double firstCm, double pitchCm) ClampRowLayout(EndplatePlacement placement, EndplateOptions options, double margin)
        {
            double requestedCm = options.RowSpacingMm / 10.0;

            // An explicit first-row offset wins; otherwise the rows are centred on the plate.
            double firstCm = options.FirstRowOffsetMm > 0
                ? options.FirstRowOffsetMm / 10.0
                : (placement.HeightCm - (options.RowCount - 1) * requestedCm) / 2.0;

            // Max keeps the clamp range valid when the plate is shorter than two margins.
            double topEdgeCm = System.Math.Max(margin, placement.HeightCm - margin);
            firstCm = System.Math.Max(margin, System.Math.Min(topEdgeCm, firstCm));

            if (options.RowCount <= 1)
                return (firstCm, requestedCm);

            // Rows run down to firstCm + pitch * (rowCount - 1) below the top edge.
            double availableCm = System.Math.Max(0, placement.HeightCm - margin - firstCm);
            double pitchCm = System.Math.Min(requestedCm, availableCm / (options.RowCount - 1));
            return (firstCm, pitchCm);
        }

        private static Matrix BuildTransform(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
        {
            // The columns are the plate's X, Y and Z axes and the translation is its origin,
            // mapping plate coordinates into the assembly.
            TransientGeometry tg = AddInContext.App.TransientGeometry;
            Matrix matrix = tg.CreateMatrix();

            matrix.SetCoordinateSystem(
                tg.CreatePoint(origin.X, origin.Y, origin.Z),
                tg.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
                tg.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
                tg.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));

            return matrix;
        }
    }
}
