using System;
using System.Collections.Generic;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    public sealed class CutCommandService
    {
        private readonly ProfileLibraryService _profileLibrary;
        private readonly BeamCutService _cuts = new BeamCutService();

        public CutCommandService(ProfileLibraryService profileLibrary = null)
        {
            _profileLibrary = profileLibrary ?? new ProfileLibraryService();
        }

        public BeamCutService Cuts => _cuts;

        /// <summary>
        /// Trims the picked beams against a face. The face is used as an endless plane, so it does not
        /// matter whether it was drawn big enough to cover the beam.
        /// </summary>
        public int FaceCut(Face cuttingFace, IReadOnlyList<ComponentOccurrence> beams, FaceCutOptions options)
        {
            if (cuttingFace == null) throw new InvalidOperationException("Pick the face to cut against.");
            if (beams == null || beams.Count == 0) throw new InvalidOperationException("Pick at least one beam to cut.");
            if (options == null) options = new FaceCutOptions();

            var geometry = cuttingFace.Geometry as Plane;
            if (geometry == null)
                throw new InvalidOperationException("The cutting face must be flat.");

            V3 point = V3.From(geometry.RootPoint);
            V3 normal = V3.From(geometry.Normal).Normalized();
            // Invert flips which side of the face is kept.
            if (options.Invert) normal = -normal;

            // Options are in millimetres and the Inventor API works in centimetres, so every
            // millimetre value is divided by 10.
            double gapCm = options.GapMm / 10.0;
            int cut = 0;
            foreach (ComponentOccurrence occurrence in beams)
            {
                // Picks that are not GalnoNia beams are skipped silently, and only an empty
                // result raises an error.
                if (!PlacedBeam.TryRead(occurrence, _profileLibrary, out PlacedBeam beam)) continue;

                if (options.ExtendToFace)
                {
                    // Lengthen the beam so its whole section, not only its centre line, reaches just
                    // past the face before it is cut there.
                    double reachPastPlane = gapCm + 1.0 + HalfExtent(beam, normal);
                    // The offset is negative so the new end lies beyond the plane rather than
                    // short of it. trim: false means this only lengthens and never shortens.
                    MemberLengthService.FitToPlane(beam, geometry, offsetCm: -reachPastPlane, fromStart: true, trim: false);
                    // Lengthening rebuilds the beam, so it is read again before cutting. A beam
                    // that can no longer be read is skipped without being counted.
                    if (!PlacedBeam.TryRead(occurrence, _profileLibrary, out beam)) continue;
                }

                _cuts.CutWithPlane(beam, point, normal, gapCm, removeFarSide: false, operation: "Face cut");
                cut++;
            }

            if (cut == 0)
                throw new InvalidOperationException("None of those are beams created with GalnoNia, so there is nothing to cut.");

            return cut;
        }

        /// <summary>
        /// Cuts both beams of a corner with the same mitre plane through the point where their
        /// axes cross. Each beam keeps the side it extends along.
        /// </summary>
        public int MiterCut(ComponentOccurrence firstOccurrence, ComponentOccurrence secondOccurrence, MiterCutOptions options)
        {
            if (options == null) options = new MiterCutOptions();

            if (!PlacedBeam.TryRead(firstOccurrence, _profileLibrary, out PlacedBeam a)
                || !PlacedBeam.TryRead(secondOccurrence, _profileLibrary, out PlacedBeam b))
                throw new InvalidOperationException("Both picks have to be beams created with GalnoNia.");

            // The point where the two lines - not the beams, the lines running along them - cross.
            V3 joint = AxisCrossing(a, b);

            // Which way along each beam points away from the corner.
            V3 aAway = PointingAwayFrom(a, joint);
            V3 bAway = PointingAwayFrom(b, joint);

            // The cross product is perpendicular to both beams, so it is the axis of the corner.
            // Its length is the sine of the angle between them, so near zero means the beams are
            // parallel or run along one line.
            V3 cornerAxis = V3.Cross(aAway, bAway);
            if (cornerAxis.Length < 0.01)
                throw new InvalidOperationException("These two beams run along the same line, so there is no corner to miter.");

            V3 normal;
            if (options.ForceAngle)
            {
                // Swing the first beam's outward direction about the corner's axis by the requested angle.
                normal = Rotate(aAway, cornerAxis.Normalized(), -options.AngleDeg * Math.PI / 180.0);
            }
            else
            {
                // The plane halving whatever angle the two beams are at.
                normal = (aAway - bAway).Normalized();
            }

            // Divided by 20 rather than 10 because the gap is shared between the two beams: each
            // side is cut back by half of it. A 4 mm gap puts 0.2 cm on each beam.
            double gapCm = options.GapMm / 20.0;

            // Each beam keeps the side it extends along, so the two normals point apart.
            CutOneSide(a, joint, normal, gapCm, options.LengthenBeams, other: b);
            CutOneSide(b, joint, -normal, gapCm, options.LengthenBeams, other: a);

            return 2;
        }

        /// <summary>
        /// Cuts the picked beams along a picked contour, either all the way or over a set distance.
        /// </summary>
        public int ContourCut(IReadOnlyList<object> contour, IReadOnlyList<ComponentOccurrence> beams, ContourCutOptions options)
        {
            if (contour == null || contour.Count == 0)
                throw new InvalidOperationException("Pick the contour to cut along.");
            if (beams == null || beams.Count == 0)
                throw new InvalidOperationException("Pick at least one beam to cut.");
            if (options == null) options = new ContourCutOptions();

            double distanceCm = options.DistanceMm / 10.0;
            if (options.Extent == ContourExtent.Distance && distanceCm <= 0.001)
                throw new InvalidOperationException("A cut measured by distance needs a distance greater than zero.");

            int cut = 0;
            foreach (ComponentOccurrence occurrence in beams)
            {
                if (!PlacedBeam.TryRead(occurrence, _profileLibrary, out PlacedBeam beam)) continue;

                ContourProfile profile = ContourGeometry.Build(contour, beam, options);

                // Which side goes depends on where the middle of the beam lies relative to the
                // contour's plane; "Invert" flips it.
                V3 toBeam = beam.MaterialStart + beam.Along * (beam.LengthCm / 2.0) - profile.Origin;
                // A negative dot product means the beam's midpoint lies behind the contour's
                // normal, and the far side is removed. The midpoint is used so the decision does
                // not depend on which end was picked.
                bool removeFarSide = V3.Dot(toBeam, profile.Normal) < 0;
                if (options.Invert) removeFarSide = !removeFarSide;

                _cuts.CutWithContour(beam, profile, options.Extent, distanceCm, removeFarSide: removeFarSide,
                    operation: "Contour cut");
                cut++;
            }

            if (cut == 0)
                throw new InvalidOperationException("None of those are beams created with GalnoNia, so there is nothing to cut.");
            return cut;
        }

        /// <summary>
        /// Notches the end of one beam where it meets another: up to two box-shaped notches, one
        /// on each side, sized by the chosen height and width.
        /// </summary>
        public int CopeCut(ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence, CopeCutOptions options)
            => CopeCut(beamOccurrence, referenceOccurrence, options, out _);

        public int CopeCut(ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence,
            CopeCutOptions options, out double stillSharedMm3)
        {
            stillSharedMm3 = 0;
            if (options == null) options = new CopeCutOptions();

            if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam)
                || !PlacedBeam.TryRead(referenceOccurrence, _profileLibrary, out PlacedBeam reference))
                throw new InvalidOperationException("Both picks have to be beams created with GalnoNia.");

            // Lengthening has to happen before the fit is measured, because growing the beam
            // changes where it meets the reference.
            if (options.LengthenBeam)
            {
                // A plane across the beam through the meeting point, its normal towards the beam's
                // middle, so lengthening brings the end nearer the reference up to its axis.
                V3 meeting = MeetingPoint(beam, reference);
                V3 middle = (beam.MaterialStart + beam.MaterialEnd) * 0.5;
                Plane cross = PlaneAt(meeting, V3.Dot(middle - meeting, beam.Along) < 0 ? -beam.Along : beam.Along);
                MemberLengthService.FitToPlane(beam, cross, offsetCm: 0, fromStart: true, trim: false);
                if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out beam))
                    throw new InvalidOperationException("The beam could not be read after lengthening.");
            }

            CopeFit fit = CopeFitService.Measure(beamOccurrence, referenceOccurrence, beam);

            // With no measured fit, the end closer to the reference's start is notched. Ties go to
            // the start.
            bool fromStart = fit.Found
                ? fit.FromStart
                : (beam.MaterialStart - reference.MaterialStart).Length <= (beam.MaterialEnd - reference.MaterialStart).Length;
            V3 end = fromStart ? beam.MaterialStart : beam.MaterialEnd;
            V3 inward = (fromStart ? beam.Along : -beam.Along).Normalized();

            // Shortening comes before the notches are cut, because it moves the faces the
            // notches are built against.
            bool shortened = false;
            // Trimming only runs together with lengthening. Below 0.00001 m it is treated as
            // nothing, to avoid rebuilding the beam over rounding noise.
            if (options.LengthenBeam && fit.TrimCm > 0.001)
            {
                MemberLengthService.SetLength(beam, beam.LengthCm - fit.TrimCm, fit.FromStart);
                if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out beam))
                    throw new InvalidOperationException("The beam could not be read after trimming.");

                // Measured again rather than reusing the old reading: the ends have moved.
                fit = CopeFitService.Measure(beamOccurrence, referenceOccurrence, beam);
                shortened = true;
                // If the second measurement finds nothing, the end chosen before the trim is kept.
                fromStart = fit.Found ? fit.FromStart : fromStart;
                end = fromStart ? beam.MaterialStart : beam.MaterialEnd;
                inward = (fromStart ? beam.Along : -beam.Along).Normalized();
            }

            double gapCm = options.GapMm / 10.0;
            // The reference's part file is recorded on each notch so that deleting the reference
            // can later find and remove these cuts.
            string relatedFile = OccurrenceScope.ReferencedFile(referenceOccurrence) ?? string.Empty;

            // Which flange is the first notch's. Only decides where the first notch goes; the
            // two notches stay on opposite sides either way.
            V3 firstOutward = fit.Found && !fit.TopIsTheOne ? -beam.Height : beam.Height;

            int notches = 0;
            if (options.FirstActive)
                notches += NotchOneSide(beam, end, inward, firstOutward, options.First, gapCm, relatedFile);
            if (options.SecondActive)
                notches += NotchOneSide(beam, end, inward, -firstOutward, options.Second, gapCm, relatedFile);
            // A shortened beam with no notches is still a valid result, so only a call that
            // changed nothing at all is rejected.
            if (notches == 0 && !shortened)
                throw new InvalidOperationException("Neither side is switched on, so there is nothing to notch.");

            // Measured after cutting rather than assumed.
            if (PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam cut))
                stillSharedMm3 = CopeFitService.Measure(beamOccurrence, referenceOccurrence, cut).SharedVolumeMm3;

            return notches;
        }

        /// <summary>
        /// The material this cope would remove, as solid bodies, without touching the beam.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SurfaceBody> PreviewCopeCut(
            ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence,
            CopeCutOptions options, CopeFit measured = null)
        {
            if (options == null) options = new CopeCutOptions();
            if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam)
                || !PlacedBeam.TryRead(referenceOccurrence, _profileLibrary, out PlacedBeam reference))
                yield break;

            CopeFit fit = measured ?? CopeFitService.Measure(beamOccurrence, referenceOccurrence, beam);
            bool fromStart = fit.Found
                ? fit.FromStart
                : (beam.MaterialStart - reference.MaterialStart).Length <= (beam.MaterialEnd - reference.MaterialStart).Length;
            V3 end = fromStart ? beam.MaterialStart : beam.MaterialEnd;
            V3 inward = (fromStart ? beam.Along : -beam.Along).Normalized();

            // Lengthening and trimming, previewed the way the commit does them.
            if (options.LengthenBeam)
            {
                // A negative value means the meeting point lies outward of the current end. Moving
                // the end there copies the lengthening the commit does, without changing the beam.
                double extendBy = V3.Dot(MeetingPoint(beam, reference) - end, inward);
                if (extendBy < 0) end += inward * extendBy;
                // The trim moves the end inward by the measured amount, the same shortening that
                // CopeCut applies.
                if (fit.TrimCm > 0.001) end += inward * fit.TrimCm;
            }

            double gapCm = options.GapMm / 10.0;

            // Each notch is trimmed back to the steel it would actually remove.
            V3 firstOutward = fit.Found && !fit.TopIsTheOne ? -beam.Height : beam.Height;
            if (options.FirstActive)
            {
                SurfaceBody body = TrimToSteel(NotchBody(beam, end, inward, firstOutward, options.First, gapCm),
                    beamOccurrence);
                if (body != null) yield return body;
            }
            if (options.SecondActive)
            {
                SurfaceBody body = TrimToSteel(NotchBody(beam, end, inward, -firstOutward, options.Second, gapCm),
                    beamOccurrence);
                if (body != null) yield return body;
            }
        }

        /// <summary>
        /// Intersects the notch with the beam's own bodies, so only the material that would
        /// really be removed is left. Returns the notch untouched if that fails.
        /// </summary>
        private static SurfaceBody TrimToSteel(SurfaceBody notch, ComponentOccurrence occurrence)
        {
            if (notch == null) return null;
            try
            {
                TransientBRep brep = Core.AddInContext.App.TransientBRep;

                // The union of everything in the beam occurrence, in world coordinates.
                SurfaceBody steel = null;
                foreach (SurfaceBody body in occurrence.SurfaceBodies)
                {
                    // Bodies are copied and moved into world coordinates because the notch is
                    // built in world space. The occurrence's own bodies are never changed.
                    SurfaceBody world = brep.Copy(body);
                    brep.Transform(world, occurrence.Transformation);
                    if (steel == null) steel = world;
                    else brep.DoBoolean(steel, world, BooleanTypeEnum.kBooleanTypeUnion);
                }
                if (steel == null) return notch;

                brep.DoBoolean(notch, steel, BooleanTypeEnum.kBooleanTypeIntersect);
                // An intersection with no faces means the notch would remove no steel, so nothing
                // is previewed.
                return notch.Faces.Count > 0 ? notch : null;
            }
            catch
            {
                return notch;
            }
        }

        private static SurfaceBody NotchBody(PlacedBeam beam, V3 end, V3 inward, V3 outward, CopeSide side, double gapCm)
        {
            double reachCm = side.HeightMm / 10.0 + gapCm;  // How far the notch runs into the flange.
            double acrossCm = side.WidthMm / 10.0 + gapCm;  // How far it runs along the beam.
            // A size of 0.1 mm or less, the gap included, means that side has no notch.
            if (reachCm <= 0.01 || acrossCm <= 0.01) return null;

            // Where the flange's outer face is, measured from the beam's axis.
            double flangeCm = Math.Abs(V3.Dot(outward, beam.Width)) * (beam.SectionWidthCm / 2.0)
                + Math.Abs(V3.Dot(outward, beam.Height)) * (beam.SectionHeightCm / 2.0);

            V3 localZ = V3.Cross(inward, outward).Normalized();

            // Half the section's extent through the notch, with a little to spare.
            double halfWidth = Math.Abs(V3.Dot(localZ, beam.Width)) * (beam.SectionWidthCm / 2.0)
                + Math.Abs(V3.Dot(localZ, beam.Height)) * (beam.SectionHeightCm / 2.0) + 0.2;

            double bottom = flangeCm - reachCm;
            // The notch runs 1 cm past the outer face, and the block below starts 1 cm before the end,
            // so its edges never lie flush with the steel.
            double top = flangeCm + 1.0;

            // Built in the notch's own frame - x along the beam, y across the flange - then moved into place.
            SurfaceBody notch = LocalBlock(-1.0, bottom, acrossCm, top, halfWidth);

            // The inner corner sits at the notch's far x and its bottom y, which is where the
            // steel is left square.
            ShapeNotchCorner(notch, side, acrossCm, bottom, acrossCm + 1.0, reachCm + 1.0, halfWidth);

            TransientGeometry geometry = Core.AddInContext.App.TransientGeometry;
            Matrix matrix = geometry.CreateMatrix();
            matrix.SetCoordinateSystem(
                geometry.CreatePoint(end.X, end.Y, end.Z),
                geometry.CreateVector(inward.X, inward.Y, inward.Z),
                geometry.CreateVector(outward.X, outward.Y, outward.Z),
                geometry.CreateVector(localZ.X, localZ.Y, localZ.Z));

            Core.AddInContext.App.TransientBRep.Transform(notch, matrix);
            return notch;
        }

        /// <summary>
        /// Shapes the inner corner of a notch in the notch's own frame: a relief hole adds a
        /// cylinder at the corner, any other corner type replaces the square corner with a
        /// rounded one. A square corner, or a radius too large for the notch, changes nothing.
        /// </summary>
        private static void ShapeNotchCorner(SurfaceBody body, CopeSide side, double cornerX, double cornerY,
            double acrossCm, double deepCm, double halfThroughCm)
        {
            double radiusCm = side.CornerRadiusMm / 10.0;
            if (side.Corner == CopeCorner.Square || radiusCm <= 0.01)
                return;
            // A radius that does not fit inside the notch's extent is ignored, leaving the corner
            // square.
            if (radiusCm >= acrossCm - 0.01 || radiusCm >= deepCm - 0.01)
                return;

            TransientBRep brep = Core.AddInContext.App.TransientBRep;

            if (side.Corner == CopeCorner.ReliefHole)
            {
                // A cylinder through the whole thickness, centred on the corner.
                SurfaceBody hole = LocalCylinder(cornerX, cornerY, radiusCm, halfThroughCm);
                brep.DoBoolean(body, hole, BooleanTypeEnum.kBooleanTypeUnion);
                return;
            }

            // The square corner is taken out and a quarter cylinder put back in its place.
            SurfaceBody square = LocalBlock(cornerX - radiusCm, cornerY, cornerX, cornerY + radiusCm, halfThroughCm);
            SurfaceBody rounded = LocalCylinder(cornerX - radiusCm, cornerY + radiusCm, radiusCm, halfThroughCm);
            // Intersecting the cylinder with the square keeps only the quarter that lies inside
            // the corner. A copy is used because the square is needed again below.
            brep.DoBoolean(rounded, brep.Copy(square), BooleanTypeEnum.kBooleanTypeIntersect);

            // Order matters: the square is removed before the quarter cylinder is added back, so
            // the corner ends up rounded and not still square.
            brep.DoBoolean(body, square, BooleanTypeEnum.kBooleanTypeDifference);
            brep.DoBoolean(body, rounded, BooleanTypeEnum.kBooleanTypeUnion);
        }

        /// <summary>A box in the notch's own frame, from a corner to a corner.</summary>
        private static SurfaceBody LocalBlock(double x1, double y1, double x2, double y2, double halfZCm)
        {
            TransientGeometry geometry = Core.AddInContext.App.TransientGeometry;
            Box box = geometry.CreateBox();
            box.MinPoint = geometry.CreatePoint(Math.Min(x1, x2), Math.Min(y1, y2), -halfZCm);
            box.MaxPoint = geometry.CreatePoint(Math.Max(x1, x2), Math.Max(y1, y2), halfZCm);
            return Core.AddInContext.App.TransientBRep.CreateSolidBlock(box);
        }

        /// <summary>A cylinder through the thickness, in the notch's own frame.</summary>
        private static SurfaceBody LocalCylinder(double x, double y, double radiusCm, double halfZCm)
        {
            TransientGeometry geometry = Core.AddInContext.App.TransientGeometry;
            return Core.AddInContext.App.TransientBRep.CreateSolidCylinderCone(
                geometry.CreatePoint(x, y, -halfZCm), geometry.CreatePoint(x, y, halfZCm),
                radiusCm, radiusCm, radiusCm, Type.Missing);
        }

        /// <summary>
        /// Where two beams' axes cross, or the reference's start when their axes never meet.
        /// </summary>
        internal static V3 MeetingPoint(PlacedBeam beam, PlacedBeam reference)
        {
            try { return AxisCrossing(beam, reference); }
            catch { return reference.MaterialStart; }
        }

        /// <summary>
        /// Measures the fit between two beams first, and only falls back to sizes taken from the
        /// reference's profile when nothing could be measured.
        /// </summary>
        public CopeFit CalculateDefaults(ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence, double gapMm)
        {
            if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam)
                || !PlacedBeam.TryRead(referenceOccurrence, _profileLibrary, out PlacedBeam reference))
                throw new InvalidOperationException("Both picks have to be beams created with GalnoNia.");

            CopeFit measured = CopeFitService.Measure(beamOccurrence, referenceOccurrence, beam);
            if (measured.Found) return measured;

            // Flange thickness plus root radius high, half the flange plus root radius wide;
            // half the section when the profile has no flange sizes.
            SteelProfileSize size = reference.Size;
            // Example: with Tf 10, B 200 and R 12, the notch is 22 mm high and 112 mm wide.
            double flangeThicknessMm = size.Tf;
            double flangeWidthMm = size.B;
            CopeSide fallback;
            if (flangeThicknessMm > 0.01 && flangeWidthMm > 0.01)
            {
                // A negative root radius is treated as zero.
                double throatMm = Math.Max(0, size.R);
                fallback = new CopeSide
                {
                    HeightMm = Math.Round(flangeThicknessMm + throatMm, 1),
                    WidthMm = Math.Round(flangeWidthMm / 2.0 + throatMm, 1),
                };
            }
            else
            {
                fallback = new CopeSide
                {
                    HeightMm = Math.Round(reference.SectionHeightCm * 10 / 2.0, 1),
                    WidthMm = Math.Round(reference.SectionWidthCm * 10 / 2.0, 1),
                };
            }

            // Found stays false so that callers know these are fallback sizes and not a measured
            // fit.
            return new CopeFit { Found = false, FromStart = true, Top = fallback };
        }

        /// <summary>
        /// Cuts one notch out of one end of the beam, its height measured in from the flange's
        /// outer face and its width along the beam from the end.
        /// </summary>
        private int NotchOneSide(PlacedBeam beam, V3 end, V3 inward, V3 outward, CopeSide side, double gapCm, string relatedFile)
        {
            double depthCm = side.HeightMm / 10.0 + gapCm;
            double acrossCm = side.WidthMm / 10.0 + gapCm;
            if (depthCm <= 0.01 || acrossCm <= 0.01) return 0;

            double flangeCm = Math.Abs(V3.Dot(outward, beam.Width)) * (beam.SectionWidthCm / 2.0)
                + Math.Abs(V3.Dot(outward, beam.Height)) * (beam.SectionHeightCm / 2.0);
            // A depth of at least twice the distance from the axis to the flange face would reach
            // the opposite face, which means cutting the whole section through.
            if (depthCm >= flangeCm * 2.0)
                throw new InvalidOperationException(
                    "A notch " + (side.HeightMm + gapCm * 10).ToString("0.#")
                    + " mm deep would cut right through this profile. Reduce the height.");

            // The rectangle runs from 1 cm outside the end and 1 cm beyond the flange face to the
            // inner corner, so the cut opens cleanly past the steel.
            V3 mouth = end + inward * -1.0 + outward * (flangeCm + 1.0);
            V3 inner = end + inward * acrossCm + outward * (flangeCm - depthCm);
            V3 depth = V3.Cross(inward, outward).Normalized();

            _cuts.CutRectangle(beam, mouth, inner, depth, "Cope cut", relatedFile,
                side.Corner, side.CornerRadiusMm / 10.0);
            return 1;
        }

        public int DeleteBeams(IReadOnlyList<ComponentOccurrence> beams, DeleteBeamOptions options)
        {
            if (beams == null || beams.Count == 0) throw new InvalidOperationException("Pick at least one beam to delete.");
            if (options == null) options = new DeleteBeamOptions();

            // The part files of the deleted members, read before each one is removed.
            var deletedFiles = new List<string>();
            int deleted = 0;
            Exception failure = null;

            // Gathered before anything is removed, while the members can still be told apart.
            var neighbours = options.RemoveCutsOnNeighbours ? AllMembersExcept(beams) : new List<ComponentOccurrence>();

            // Checked for the whole selection before anything is deleted, so no member goes
            // while another one still carries connections.
            var connectionService = new ConnectionService();
            foreach (ComponentOccurrence occurrence in beams)
            {
                if (!FrameStructureService.IsMember(occurrence)) continue;
                if (connectionService.FindConnections(occurrence).Count > 0)
                    throw new InvalidOperationException(
                        "That beam still carries connections. Remove them with Delete connection "
                        + "first, which also puts back the length they trimmed - deleting the beam "
                        + "here would leave its plates behind.");
            }

            foreach (ComponentOccurrence occurrence in beams)
            {
                if (!FrameStructureService.IsMember(occurrence)) continue;

                // Read before Delete, since the occurrence cannot be queried afterwards.
                string file = OccurrenceScope.ReferencedFile(occurrence);

                // Any failure - a locked file, for instance - stops the deleting and is surfaced as
                // its own message rather than let out as a bare COM exception, once the beams
                // already deleted have been cleaned up after.
                try
                {
                    occurrence.Delete();
                    deleted++;
                }
                catch (Exception ex)
                {
                    failure = new InvalidOperationException("That beam could not be deleted: " + ex.Message, ex);
                    break;
                }

                // Only files of members that were actually deleted are collected, so the later
                // cleanup steps touch only those.
                if (!string.IsNullOrEmpty(file)) deletedFiles.Add(file);
            }

            if (deleted == 0)
                throw failure ?? new InvalidOperationException("None of those are beams created with GalnoNia.");

            if (options.RemoveCutsOnNeighbours)
                RemoveCutsReferring(neighbours, deletedFiles);

            if (options.DeletePartFiles)
                DeleteOrphanedFiles(deletedFiles);

            if (failure != null) throw failure;

            return deleted;
        }

        private static List<ComponentOccurrence> AllMembersExcept(IReadOnlyList<ComponentOccurrence> excluded)
        {
            var members = new List<ComponentOccurrence>();

            var excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ComponentOccurrence occurrence in excluded)
            {
                string name = TryGetName(occurrence);
                if (name != null) excludedNames.Add(name);
            }

            if (AddInContext.App.ActiveDocument is not AssemblyDocument document) return members;

            foreach (ComponentOccurrence occurrence in Walk(document.ComponentDefinition))
            {
                if (!FrameStructureService.IsMember(occurrence)) continue;

                string name = TryGetName(occurrence);
                if (name == null || excludedNames.Contains(name)) continue;

                members.Add(occurrence);
            }

            return members;
        }

        private void RemoveCutsReferring(IReadOnlyList<ComponentOccurrence> neighbours, IReadOnlyList<string> goneFiles)
        {
            if (neighbours.Count == 0 || goneFiles.Count == 0) return;

            var gone = new HashSet<string>(goneFiles, StringComparer.OrdinalIgnoreCase);

            foreach (ComponentOccurrence occurrence in neighbours)
            {
                if (!PlacedBeam.TryRead(occurrence, _profileLibrary, out PlacedBeam beam)) continue;

                // Only cuts recorded against one of the deleted beams are removed, back to front.
                List<BeamCutService.CutRecord> drop = null;
                foreach (BeamCutService.CutRecord cut in _cuts.ListCuts(beam))
                {
                    // Cuts with no related beam recorded, such as face and contour cuts, are never
                    // removed here.
                    if (string.IsNullOrEmpty(cut.RelatedBeam) || !gone.Contains(cut.RelatedBeam)) continue;

                    drop ??= new List<BeamCutService.CutRecord>();
                    drop.Add(cut);
                }
                if (drop == null) continue;

                // Removed from last to first, so removing a later feature never disturbs the
                // earlier ones that are still to go.
                for (int i = drop.Count - 1; i >= 0; i--)
                    _cuts.RemoveCut(beam, drop[i].Feature);
            }
        }

        private static IEnumerable<ComponentOccurrence> Walk(AssemblyComponentDefinition definition)
        {
            foreach (ComponentOccurrence occurrence in definition.Occurrences)
            {
                yield return occurrence;
                // Recurses into sub-assemblies, so members nested at any depth count as
                // neighbours.
                if (occurrence.Definition is AssemblyComponentDefinition sub)
                    foreach (ComponentOccurrence child in Walk(sub)) yield return child;
            }
        }

        private static string TryGetName(ComponentOccurrence occurrence)
        {
            // Names that cannot be read count as null and are skipped, both when excluding and
            // when gathering.
            try { return occurrence.Name; } catch { return null; }
        }

        private void CutOneSide(PlacedBeam beam, V3 joint, V3 normal, double gapCm, bool lengthen, PlacedBeam other)
        {
            ComponentOccurrence occurrence = beam.Occurrence;

            if (lengthen)
            {
                // Lengthen the beam so its whole section, not only its centre line, reaches just
                // past the mitre plane before it is cut.
                Plane worldPlane = PlaneAt(joint, normal);
                MemberLengthService.FitToPlane(beam, worldPlane, -(gapCm + 1.0 + HalfExtent(beam, normal)), fromStart: true, trim: false);
                // If the beam cannot be read after lengthening, this side is left uncut.
                if (!PlacedBeam.TryRead(occurrence, _profileLibrary, out beam)) return;
            }

            // Recorded so Delete with "remove cuts from the connected beams" can find this cut.
            string relatedFile = OccurrenceScope.ReferencedFile(other.Occurrence) ?? string.Empty;
            // The normal points toward the part that is kept, because removeFarSide is false. That
            // is why the second beam gets the negated normal.
            _cuts.CutWithPlane(beam, joint, normal, gapCm, removeFarSide: false, operation: "Miter cut", relatedBeam: relatedFile);
        }

        // Half the section's extent along the normal: how far its farthest edge lies from the axis.
        private static double HalfExtent(PlacedBeam beam, V3 normal) =>
            Math.Abs(V3.Dot(normal, beam.Width)) * (beam.SectionWidthCm / 2.0)
            + Math.Abs(V3.Dot(normal, beam.Height)) * (beam.SectionHeightCm / 2.0);

        private static V3 AxisCrossing(PlacedBeam first, PlacedBeam second)
        {
            // Closest points on the two infinite lines (shortest segment between two skew lines):
            //   P(t) = a0 + t*a     Q(u) = b0 + u*b
            V3 a0 = first.MaterialStart; V3 a = first.Along;
            V3 b0 = second.MaterialStart; V3 b = second.Along;

            V3 w = a0 - b0;
            double aa = V3.Dot(a, a), ab = V3.Dot(a, b), bb = V3.Dot(b, b);
            double aw = V3.Dot(a, w), bw = V3.Dot(b, w);

            // The determinant of the 2x2 system for t and u; it is zero exactly when the two
            // directions are parallel, and then no single pair of closest points exists.
            double denom = aa * bb - ab * ab;
            if (Math.Abs(denom) < 1e-9)
                throw new InvalidOperationException("These two beams run parallel, so their axes never meet.");

            // Standard closed form for the parameter on the first line. For example, axes along x
            // and y through the origin give t = u = 0, so the crossing is the origin.
            double t = (ab * bw - bb * aw) / denom;
            double u = (aa * bw - ab * aw) / denom;

            V3 p = a0 + a * t;
            V3 q = b0 + b * u;
            // Average the two closest points so a tiny modelling error either side still
            // leaves both cuts sharing the same corner.
            return (p + q) * 0.5;
        }

        private static V3 PointingAwayFrom(PlacedBeam beam, V3 joint)
        {
            V3 toStart = beam.MaterialStart - joint;
            V3 toEnd = beam.MaterialEnd - joint;
            // The end farther from the joint sets the direction, so a beam whose start lies at the
            // corner points along Along, and one whose end lies there points against it.
            V3 away = toEnd.Length >= toStart.Length ? beam.Along : -beam.Along;
            return away.Normalized();
        }

        private static V3 Rotate(V3 vector, V3 axis, double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            // Rodrigues' rotation formula. The axis has to be a unit vector, which is why the
            // caller normalises it first.
            return vector * c + V3.Cross(axis, vector) * s + axis * (V3.Dot(axis, vector) * (1 - c));
        }

        private static Plane PlaneAt(V3 point, V3 normal)
        {
            TransientGeometry tg = AddInContext.App.TransientGeometry;
            return tg.CreatePlane(tg.CreatePoint(point.X, point.Y, point.Z), tg.CreateVector(normal.X, normal.Y, normal.Z));
        }

        private static void DeleteOrphanedFiles(IEnumerable<string> files)
        {
            foreach (string file in files)
            {
                // Files already gone, or never resolved, are skipped without any error.
                if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) continue;
                try
                {
                    // A file still open in another window is left alone.
                    if (IsStillOpen(file)) continue;
                    System.IO.File.Delete(file);
                }
                catch
                {
                    // Left on disk.
                }
            }
        }

        private static bool IsStillOpen(string file)
        {
            try
            {
                // Paths are compared with case ignored, to match Windows file names.
                foreach (object open in AddInContext.App.Documents)
                    if (string.Equals(((Document)open).FullFileName, file, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch
            {
                // If the open documents cannot be listed, the file is treated as open and kept.
                return true;
            }
            return false;
        }
    }
}
