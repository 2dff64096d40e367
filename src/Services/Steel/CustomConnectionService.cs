/*
 * Teaches a steel joint from two picked beams and later places it again on another pair. Teach
 * gathers the connections found on the end beam, plus any extra beams, and keeps those the
 * selection wants. It reads each of their parts back as a plate or a rolled section, along with
 * the end trim and any chosen cuts, and saves the result to the library. Every position is stored
 * relative to the joint's corner, where the end beam's axis meets the cross beam's. Match scores
 * the saved joints by profile and angle. Place trims the end beam first, then measures the corner,
 * makes the cuts, and rebuilds each part in the weldment it belongs to. Finally it drills the
 * beams and bolts them, tagging everything with one new connection id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Teaches a whole joint, the way a fitter would have shown it,
    /// then places that joint again on whatever is picked.
    ///
    /// Teaching copies each part the joint actually has, its size, its holes,
    /// its weld to the cut beam or to its own plate, plus how far it takes off
    /// the ends. Placing works out the same things for the pick, makes the same
    /// parts with the same holes, puts a new part in the weldment it belongs to,
    /// and where the taught joint had bolts it places bolts in the bores the
    /// picked beam has where the new part comes to.
    /// </summary>
    public sealed class CustomConnectionService
    {
        /// <summary>
        /// Written as the "Type" attribute by Tag on every part and bolt that Place makes.
        /// </summary>
        public const string CustomType = "Custom";
        /// <summary>
        /// Taken off a hole's diameter to get the bolt size handed to PlaceBoltsInHoles: a 22 mm
        /// hole gets a 20 mm bolt.
        /// </summary>
        private const double HoleClearanceMm = 2.0;
        /// <summary>
        /// 0.1 cm, so 1 mm: two cylinders whose axes pass within this distance of each other are
        /// treated as one bore when skipping, matching or deduplicating holes.
        /// </summary>
        private const double CoaxialToleranceCm = 0.1;

        /// <summary>
        /// The helper services live as long as this instance; _library is the store Teach saves
        /// into and Match loads from.
        /// </summary>
        private readonly ProfileLibraryService _profileLibrary = new ProfileLibraryService();
        private readonly PlateBuilderService _plateBuilder = new PlateBuilderService();
        private readonly BeamBuilderService _beamBuilder = new BeamBuilderService();
        private readonly WeldmentService _weldmentService = new WeldmentService();
        private readonly BoltService _boltService = new BoltService();
        private readonly HolePropagationService _holePropagation = new HolePropagationService();
        private readonly CustomConnectionLibrary _library = new CustomConnectionLibrary();

        public CustomConnectionLibrary Library => _library;

        /// <summary>Teach the joint whose beams this occurrence and this one are.</summary>
        public CustomConnectionDefinition Teach(
            ComponentOccurrence crossOccurrence,
            ComponentOccurrence endOccurrence,
            string name,
            CustomConnectionSelection selection = null)
        {
            // The name is checked before anything is read from the model, so an unnamed teach
            // touches nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Give the connection a name before teaching it.");
            }
            // Both beams have to read as placed beams; with the short-circuit, the end beam is not
            // read at all when the cross beam fails.
            if (!PlacedBeam.TryRead(crossOccurrence, _profileLibrary, out var cross) ||
                !PlacedBeam.TryRead(endOccurrence, _profileLibrary, out var end))
            {
                throw new InvalidOperationException("Both picks have to be beams created with GalnoNia.");
            }
            selection = selection ?? new CustomConnectionSelection();

            // Connections are looked up from the end beam and then from each additional beam, and
            // one already found under the same Id is not added twice. A joint reached from two
            // beams is therefore counted once.
            var connections = new ConnectionService();
            var found = new List<ConnectionInfo>(connections.FindConnections(endOccurrence));
            foreach (ComponentOccurrence extra in selection.AdditionalBeams)
            {
                foreach (var more in connections.FindConnections(extra))
                {
                    if (!found.Exists(known => known.Id == more.Id)) found.Add(more);
                }
            }
            // The selection filter runs after collecting, so a connection is dropped here even
            // when it was reached from an additional beam.
            found.RemoveAll(connection => !selection.Wants(connection.Id));
            // An empty connection list is still allowed when external parts were picked, since
            // those can make up the whole joint on their own.
            if (found.Count == 0 && selection.ExternalParts.Count == 0)
            {
                throw new InvalidOperationException(
                    "There is no GalnoNia connection on that end beam to learn from. Build the joint first, then teach it.");
            }

            // The two beams' families, sizes and the angle between them are what Score later
            // compares a new pair against.
            var definition = new CustomConnectionDefinition
            {
                Name = name.Trim(),
                CrossFamilyId = cross.Family.Id,
                CrossDesignation = cross.Size.Designation,
                EndFamilyId = end.Family.Id,
                EndDesignation = end.Size.Designation,
                AngleDeg = AngleBetween(cross, end)
            };
            // The end beam's file lets WeldedSide tell a weldment built on the end beam from one
            // built on the cross beam.
            string endFile = OccurrenceScope.ReferencedFile(endOccurrence) ?? string.Empty;
            // The corner is measured once, before any part is read, and every captured position is
            // stored relative to it.
            double cornerCm = CornerCm(end, cross);

            foreach (var connection in found)
            {
                // Trims from all connections add up: two connections taking 5 mm and 10 mm record
                // 15 mm.
                definition.EndTrimMm += connection.BeamTrimMm;
                if (connection.BeamTrimMm > 0)
                {
                    // TrimAtStart takes its value from the last connection that trimmed anything,
                    // in list order.
                    definition.TrimAtStart = connection.ShortenedAtStart;
                }
                foreach (ComponentOccurrence part in connection.Parts)
                {
                    // Parts go through the same capture as plates or sections; one that cannot be
                    // read that way counts as a bolt.
                    if (TryCapture(part, connection, end, cornerCm, endFile, out var captured))
                    {
                        definition.Parts.Add(captured);
                    }
                    else
                    {
                        // Any connection part that fails capture sets HasBolts, and Place only
                        // places bolts when this flag is set.
                        definition.HasBolts = true;
                    }
                }
            }
            // External parts are captured with no connection, so WeldedSide gives them "None", and
            // one that fails is simply skipped without setting HasBolts.
            foreach (ComponentOccurrence extra in selection.ExternalParts)
            {
                if (TryCapture(extra, null, end, cornerCm, endFile, out var captured))
                {
                    definition.Parts.Add(captured);
                }
            }
            // A joint with cuts but no readable parts is refused here, before the cuts are looked
            // at.
            if (definition.Parts.Count == 0)
            {
                throw new InvalidOperationException(
                    "Nothing on that joint could be read back as a part. Only plates and rolled sections GalnoNia made can be taught.");
            }

            // Cuts are read only after the parts are known, and a cut that cannot be read is
            // dropped without failing the teach.
            CaptureCuts(end, cornerCm, selection, definition);

            // The definition is saved before it is returned, so the caller gets exactly what the
            // library now holds.
            _library.Save(definition);
            return definition;
        }

        private static void CaptureCuts(PlacedBeam end, double cornerCm, CustomConnectionSelection selection, CustomConnectionDefinition definition)
        {
            // With no cut names picked, the end beam's cuts are not even listed.
            if (selection.CutNames.Count == 0)
            {
                return;
            }
            var cutService = new BeamCutService();
            foreach (BeamCutService.CutRecord record in cutService.ListCuts(end))
            {
                // A cut must be both wanted by name and convertible; one that fails conversion is
                // silently left out.
                if (selection.WantsCut(record.Name) && TryCaptureCut(record, end, cornerCm, out var cut))
                {
                    definition.Cuts.Add(cut);
                }
            }
        }

        private static bool TryCaptureCut(BeamCutService.CutRecord record, PlacedBeam end, double cornerCm, out CustomConnectionCut cut)
        {
            cut = null;
            try
            {
                // Only extruded cuts whose profile lies on a planar sketch can be rebuilt;
                // anything else returns false.
                if (!(record.Feature is ExtrudeFeature extrude) ||
                    !(extrude.Profile?.Parent is PlanarSketch sketch))
                {
                    return false;
                }
                TransientGeometry tg = AddInContext.App.TransientGeometry;
                // The sketch's frame in part space is found by mapping sketch points (0,0), (1,0)
                // and (0,1) into model space: the two differences give the in-plane axes, and
                // their cross product gives the normal.
                V3 origin = V3.From(sketch.SketchToModelSpace(tg.CreatePoint2d(0, 0)));
                V3 axisU = (V3.From(sketch.SketchToModelSpace(tg.CreatePoint2d(1, 0))) - origin).Normalized();
                V3 axisV = (V3.From(sketch.SketchToModelSpace(tg.CreatePoint2d(0, 1))) - origin).Normalized();
                V3 normal = V3.Cross(axisU, axisV).Normalized();

                // Segments stay in sketch centimetres, while Origin below is turned into
                // millimetres.
                List<double[]> segments = ReadSketchSegments(sketch);
                // A cut is kept only when its segments chain into a single closed loop.
                if (segments.Count == 0 || !ChainInPlace(segments))
                {
                    return false;
                }
                cut = new CustomConnectionCut
                {
                    CutType = record.CutType,
                    RelatedBeam = record.RelatedBeam,
                    // Part space runs along the beam from the start of its material; the origin is
                    // kept from the joint's corner instead.
                    Origin = Millimetres(origin - new V3(0, 0, cornerCm)),
                    AxisU = Components(axisU),
                    AxisV = Components(axisV),
                    Normal = Components(normal)
                };
                // The whole chain is stored as one loop, its size recorded so ApplyCuts can split
                // the flat Loops list again.
                cut.LoopSizes.Add(segments.Count);
                foreach (double[] segment in segments)
                {
                    cut.Loops.Add(segment);
                }
                return true;
            }
            catch
            {
                // Any API failure while reading the sketch gives no cut rather than failing the
                // teach.
                cut = null;
                return false;
            }
        }

        private static List<double[]> ReadSketchSegments(PlanarSketch sketch)
        {
            // Each segment is nine numbers: kind, start X and Y, end X and Y, centre X and Y,
            // radius, and a counter-clockwise flag. ApplyCuts casts the first number straight to
            // ContourSegmentKind.
            var segments = new List<double[]>();
            foreach (SketchEntity entity in sketch.SketchEntities)
            {
                // Kind 0 is a line; its centre, radius and direction slots are zero.
                if (entity is SketchLine line)
                {
                    LineSegment2d geometry = line.Geometry;
                    segments.Add(new[] {
                        0.0,
                        geometry.StartPoint.X, geometry.StartPoint.Y,
                        geometry.EndPoint.X, geometry.EndPoint.Y, 0, 0, 0, 0
                    });
                }
                else if (entity is SketchArc arcEntity)
                {
                    // Kind 1 is an arc; its direction flag is 1 when the sweep angle is zero or
                    // positive.
                    Arc2d geometry = arcEntity.Geometry;
                    Point2d start = arcEntity.StartSketchPoint.Geometry;
                    Point2d end = arcEntity.EndSketchPoint.Geometry;
                    segments.Add(new[] {
                        1.0,
                        start.X, start.Y, end.X, end.Y,
                        geometry.Center.X, geometry.Center.Y, geometry.Radius,
                        geometry.SweepAngle >= 0 ? 1.0 : 0.0
                    });
                }
                else if (entity is SketchCircle circleEntity)
                {
                    // Kind 2 is a full circle, started and ended at its rightmost point (centre X
                    // plus radius, centre Y) with the flag set. It closes on itself when chained.
                    Circle2d geometry = circleEntity.Geometry;
                    segments.Add(new[] {
                        2.0,
                        geometry.Center.X + geometry.Radius, geometry.Center.Y,
                        geometry.Center.X + geometry.Radius, geometry.Center.Y,
                        geometry.Center.X, geometry.Center.Y, geometry.Radius, 1.0
                    });
                }
            }
            // Sketch entities other than lines, arcs and circles add nothing.
            return segments;
        }

        private static bool ChainInPlace(List<double[]> segments)
        {
            // Points count as the same within 0.002 sketch units each way, which is 0.02 mm in
            // centimetres.
            bool Same(double ax, double ay, double bx, double by) =>
                Math.Abs(ax - bx) < 0.002 && Math.Abs(ay - by) < 0.002;
            // Greedy ordering: position i gets a later segment that starts or ends where segment
            // i−1 ends, turned round if needed and swapped into place. Example: A (0,0)→(1,0), B
            // (1,1)→(1,0) and C (1,1)→(0,0) become A, B reversed to (1,0)→(1,1), then C.
            for (int i = 1; i < segments.Count; i++)
            {
                double x = segments[i - 1][3], y = segments[i - 1][4];
                int found = -1;
                for (int k = i; k < segments.Count; k++)
                {
                    double[] candidate = segments[k];
                    if (Same(candidate[1], candidate[2], x, y)) { found = k; break; }
                    if (Same(candidate[3], candidate[4], x, y))
                    {
                        Reverse(candidate);
                        found = k;
                        break;
                    }
                }
                // Nothing continues the chain, so a sketch holding two separate loops, such as an
                // outline plus a hole, fails here.
                if (found < 0) return false;
                (segments[i], segments[found]) = (segments[found], segments[i]);
            }
            // After ordering, the chain is only accepted when the last end comes back to the first
            // start; a single circle passes because its start and end coincide.
            double[] first = segments[0], last = segments[segments.Count - 1];
            return Same(last[3], last[4], first[1], first[2]);
        }

        private static void Reverse(double[] segment)
        {
            (segment[1], segment[3]) = (segment[3], segment[1]);
            (segment[2], segment[4]) = (segment[4], segment[2]);
            // An arc traced the other way must also flip its direction flag to stay the same arc;
            // lines and circles have nothing to flip.
            if ((int)segment[0] == 1)
            {
                segment[8] = segment[8] > 0.5 ? 0 : 1;
            }
        }

        /// <summary>
        /// Inventor's API lengths are centimetres; stored points are millimetres.
        /// </summary>
        private static double[] Millimetres(V3 point) =>
            new[] { point.X * 10.0, point.Y * 10.0, point.Z * 10.0 };

        /// <summary>
        /// Directions are unit vectors and are stored unscaled.
        /// </summary>
        private static double[] Components(V3 direction) =>
            new[] { direction.X, direction.Y, direction.Z };

        /// <summary>
        /// Turns stored millimetre offsets across width, height and length from the corner into a
        /// model point. Example: (0, 50, −100) with the corner 300 cm along gives MaterialStart +
        /// Height × 5 + Along × 290.
        /// </summary>
        private static V3 FromBeamPoint(double[] point, PlacedBeam beam, double cornerCm) =>
            beam.MaterialStart + beam.Width * (point[0] / 10.0) +
            beam.Height * (point[1] / 10.0) + beam.Along * (cornerCm + point[2] / 10.0);

        /// <summary>
        /// How far along the end beam, from the start of its material, the joint's corner lies:
        /// where its axis meets the cross beam's.
        /// </summary>
        private static double CornerCm(PlacedBeam end, PlacedBeam cross) =>
            V3.Dot(CutCommandService.MeetingPoint(end, cross) - end.MaterialStart, end.Along);

        /// <summary>
        /// Rebuilds every taught cut on the end beam, in order, returning how many were made.
        /// </summary>
        private int ApplyCuts(CustomConnectionDefinition definition, PlacedBeam end, double cornerCm, string relatedBeam)
        {
            int applied = 0;
            var cutService = new BeamCutService();
            foreach (CustomConnectionCut cut in definition.Cuts)
            {
                // The contour's frame is rebuilt from the stored origin and from directions mixed
                // out of the beam's width, height and length.
                var contour = new ContourProfile
                {
                    Origin = FromBeamPoint(cut.Origin, end, cornerCm),
                    AxisU = FromBeam(cut.AxisU, end),
                    AxisV = FromBeam(cut.AxisV, end),
                    Normal = FromBeam(cut.Normal, end)
                };
                // The contour normal is set to the frame normal.
                contour.ContourNormal = contour.Normal;
                int index = 0;
                // LoopSizes splits the flat Loops list; index runs on across loops, and the bound
                // stops a loop early if the list holds fewer segments than the sizes add up to.
                foreach (int size in cut.LoopSizes)
                {
                    var loop = new ContourLoop { Closed = true };
                    for (int i = 0; i < size && index < cut.Loops.Count; i++, index++)
                    {
                        double[] segment = cut.Loops[index];
                        loop.Segments.Add(new ContourSegment2d
                        {
                            Kind = (ContourSegmentKind)(int)segment[0],
                            Start = new ContourPoint(segment[1], segment[2]),
                            End = new ContourPoint(segment[3], segment[4]),
                            Centre = new ContourPoint(segment[5], segment[6]),
                            RadiusCm = segment[7],
                            CounterClockwise = segment[8] > 0.5
                        });
                    }
                    contour.Loops.Add(loop);
                }
                try
                {
                    // Each cut goes through everything, is named by its taught type or "Custom
                    // cut", and is related to the cross beam's file.
                    cutService.CutWithContour(end, contour, ContourExtent.ThroughAll, 0,
                        false, string.IsNullOrEmpty(cut.CutType) ? "Custom cut" : cut.CutType, relatedBeam);
                    applied++;
                }
                catch (Exception ex)
                {
                    // The first failing cut stops the placement. Cuts already made and any trim
                    // done by Place stay on the beam.
                    throw new InvalidOperationException(
                        "The " + (string.IsNullOrEmpty(cut.CutType) ? "cut" : cut.CutType) +
                        " this joint carries could not be made on that beam: " + ex.Message, ex);
                }
            }
            return applied;
        }

        /// <summary>
        /// The saved joints that match the pair, best first, each one with its
        /// score; near matches stay out unless asked for.
        /// </summary>
        public IReadOnlyList<CustomConnectionMatch> Match(
            ComponentOccurrence crossOccurrence, ComponentOccurrence endOccurrence, bool nearMatches)
        {
            var result = new List<CustomConnectionMatch>();
            // An unreadable pick gives an empty list rather than an error.
            if (!PlacedBeam.TryRead(crossOccurrence, _profileLibrary, out var cross) ||
                !PlacedBeam.TryRead(endOccurrence, _profileLibrary, out var end))
            {
                return result;
            }
            double angle = AngleBetween(cross, end);
            foreach (CustomConnectionDefinition candidate in _library.Load())
            {
                int score = Score(candidate, cross, end, angle);
                // A score of 100 or more only arises when both profiles match exactly and the
                // angles differ by less than about a third of a degree, since the penalty must
                // round to zero.
                if (nearMatches || score >= 100)
                {
                    result.Add(new CustomConnectionMatch(candidate, score));
                }
            }
            // Highest score first; List.Sort is not stable, so joints with equal scores may come
            // in any order.
            result.Sort((a, b) => b.Score.CompareTo(a.Score));
            return result;
        }

        private static int Score(CustomConnectionDefinition definition, PlacedBeam cross, PlacedBeam end, double angle)
        {
            // Starts from 100 and subtracts per-beam profile penalties and an angle penalty of 1.5
            // per degree, capped at 30. Example: cross family right but size wrong (15), end exact
            // (0), and 90° taught against 80° (15) gives 70.
            double score = 100;
            score -= ProfilePenalty(definition.CrossFamilyId, definition.CrossDesignation, cross);
            score -= ProfilePenalty(definition.EndFamilyId, definition.EndDesignation, end);
            score -= Math.Min(30, Math.Abs(definition.AngleDeg - angle) * 1.5);
            // The largest possible deduction is 35 + 35 + 30, so after rounding the score stays
            // between 0 and 100.
            return (int)Math.Round(Math.Max(0, score));
        }

        private static double ProfilePenalty(string familyId, string designation, PlacedBeam beam)
        {
            // Family and designation compare case-insensitively; a right size in the wrong family
            // still costs the full 35.
            if (string.Equals(familyId, beam.Family.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(designation, beam.Size.Designation, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return string.Equals(familyId, beam.Family.Id, StringComparison.OrdinalIgnoreCase) ? 15 : 35;
        }

        private static double AngleBetween(PlacedBeam first, PlacedBeam second)
        {
            // The absolute dot product ignores which way either beam runs, so the angle lies
            // between 0 and 90 degrees. The clamp keeps rounding just above 1 from making Acos
            // fail.
            double cos = Math.Abs(V3.Dot(first.Along, second.Along));
            return Math.Acos(Math.Min(1, Math.Max(0, cos))) * 180.0 / Math.PI;
        }

        /// <summary>Build the joint on the picked beams. Returns the parts made.</summary>
        public int Place(
            ComponentOccurrence crossOccurrence,
            ComponentOccurrence endOccurrence,
            CustomConnectionDefinition definition,
            CustomConnectionOptions options)
        {
            // A missing definition is refused before either pick is read.
            if (definition == null)
            {
                throw new InvalidOperationException("Choose a connection to place.");
            }
            // With no options given, the defaults from a new CustomConnectionOptions are used.
            options = options ?? new CustomConnectionOptions();
            if (!PlacedBeam.TryRead(crossOccurrence, _profileLibrary, out var cross) ||
                !PlacedBeam.TryRead(endOccurrence, _profileLibrary, out var end))
            {
                throw new InvalidOperationException("Both picks have to be beams created with GalnoNia.");
            }

            // The assembly and its folder are had first, so a failure here leaves the end beam
            // neither trimmed nor cut.
            if (!(AddInContext.App.ActiveDocument is AssemblyDocument assembly))
            {
                throw new InvalidOperationException("Open an assembly to place a connection.");
            }
            // New part files go into a "Connections" folder beside the assembly file;
            // CreateDirectory does nothing if it already exists.
            string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assembly.FullFileName) ?? string.Empty, "Connections");
            Directory.CreateDirectory(folder);

            double trimmedMm = 0;
            // The trim is applied only when asked for and when it is more than 0.01 mm.
            if (options.ApplyTrim && definition.EndTrimMm > 0.01)
            {
                // Stored millimetres are turned into centimetres: a 300 cm beam trimmed 25 mm
                // becomes 297.5 cm.
                double newLength = end.LengthCm - definition.EndTrimMm / 10.0;
                // The beam has to keep more than 0.1 cm (1 mm), or the placement stops before
                // anything is changed.
                if (newLength <= 0.1)
                {
                    throw new InvalidOperationException(
                        "That joint takes " + definition.EndTrimMm.ToString("0.#") +
                        " mm off the end beam, which is longer than the beam itself.");
                }
                MemberLengthService.SetLength(end, newLength, definition.TrimAtStart);
                trimmedMm = definition.EndTrimMm;
                // The beam is read again because its length, and possibly its material start, have
                // changed.
                if (!PlacedBeam.TryRead(endOccurrence, _profileLibrary, out end))
                {
                    throw new InvalidOperationException("The end beam could not be read after trimming.");
                }
            }

            // Cuts and parts come after the trim because their positions are kept relative to the
            // joint's corner, measured along the beam from the start of its material, which the
            // trim can move. The distance is taken once here, while both beams are read in the
            // assembly, and holds in the weldment the end beam may be read through below.
            double cornerCm = CornerCm(end, cross);
            if (definition.Cuts.Count > 0)
            {
                // Cuts are made before any part, tagged to the cross beam's file.
                ApplyCuts(definition, end, cornerCm, OccurrenceScope.ReferencedFile(cross.Occurrence) ?? string.Empty);
            }

            // One new id is shared by every part and bolt of this placement through Tag.
            string connectionId = Guid.NewGuid().ToString("N");
            string endFile = OccurrenceScope.ReferencedFile(end.Occurrence) ?? string.Empty;
            int itemsMade = 0;
            // Only the first part made is tagged with the trim; pendingTrim is zeroed after it, so
            // the trim is recorded once per placement.
            double pendingTrim = trimmedMm;
            WeldmentScope endScope = null;
            WeldmentScope crossScope = null;
            // Sections made so far are gathered across the loop, so the last section's bolting
            // pass sees all of them.
            var sections = new List<ComponentOccurrence>();
            try
            {
                foreach (CustomConnectionPart part in definition.Parts)
                {
                    AssemblyComponentDefinition owner;
                    // WeldedTo is compared exactly; "None", or any other value, puts the part
                    // straight into the assembly.
                    if (string.Equals(part.WeldedTo, "End", StringComparison.Ordinal))
                    {
                        if (endScope == null)
                        {
                            // A weldment is made at most once per beam for the whole placement, and
                            // the beam is handed on as picked so one already in a weldment joins it;
                            // the beam inside it is read again because the weldment changes how it
                            // is reached in the assembly.
                            endScope = _weldmentService.EnsureFor(endOccurrence, assembly, folder);
                            end = Refresh(endScope, end);
                        }
                        owner = endScope.Definition;
                    }
                    else if (string.Equals(part.WeldedTo, "Cross", StringComparison.Ordinal))
                    {
                        if (crossScope == null)
                        {
                            // Same as for the end beam: at most one weldment per placement, and
                            // the cross beam is read again inside it.
                            crossScope = _weldmentService.EnsureFor(crossOccurrence, assembly, folder);
                            cross = Refresh(crossScope, cross);
                        }
                        owner = crossScope.Definition;
                    }
                    else
                    {
                        owner = assembly.ComponentDefinition;
                    }
                    // Each part adds one for itself plus the bolts its drilling pass places.
                    itemsMade += Rebuild(part, end, cross, cornerCm, owner, folder, connectionId, endFile, definition, options, pendingTrim, definition.TrimAtStart, sections);
                    pendingTrim = 0;
                }
            }
            finally
            {
                // The assembly is updated even when a part fails, and the exception then leaves
                // Place here. Weldments are only saved and closed, and the assembly reactivated,
                // after every part succeeds.
                assembly.Update2(true);
            }

            // A beam that got no weldment has a null scope, which CloseWeldment passes over.
            CloseWeldment(endScope);
            CloseWeldment(crossScope);
            try { assembly.Activate(); } catch { /* applied */ }
            return itemsMade;
        }

        private PlacedBeam Refresh(WeldmentScope scope, PlacedBeam current)
        {
            // If the beam cannot be read through its weldment, the earlier reading is kept.
            return PlacedBeam.TryRead(scope.Beam, _profileLibrary, out var placed) ? placed : current;
        }

        private int Rebuild(
            CustomConnectionPart part,
            PlacedBeam end,
            PlacedBeam cross,
            double cornerCm,
            AssemblyComponentDefinition owner,
            string folder,
            string connectionId,
            string endFile,
            CustomConnectionDefinition definition,
            CustomConnectionOptions options,
            double trimMm,
            bool trimAtStart,
            List<ComponentOccurrence> sections)
        {
            // The transform is built from the stored frame on the current end beam, whichever way
            // it is now reached.
            Matrix transform = RebuildTransform(part, end, cornerCm);
            bool isPlate = string.Equals(part.Kind, "Plate", StringComparison.Ordinal);
            // Plates are numbered with "CU-", sections with "CA-", followed by the first 12
            // characters of the joint's name. The number is used as both the part number and the
            // file name.
            string partNumber = PartFileNaming.Reserve(folder, (isPlate ? "CU-" : "CA-") + Shorten(definition.Name), ".ipt");
            PartDocument partDocument = isPlate
                ? BuildPlate(part, partNumber, folder)
                : BuildProfile(part, partNumber, folder);
            try
            {
                // The occurrence is added from the file the builder wrote under the reserved
                // number in the folder.
                string partPath = System.IO.Path.Combine(folder, partNumber + ".ipt");
                ComponentOccurrence added = owner.Occurrences.Add(partPath, transform);
                added.Grounded = true;
                // Tagging comes right after adding, so the part carries the connection id even if
                // drilling or bolting below throws.
                Tag(added, connectionId, endFile, trimMm, trimAtStart);
                // A part welded to the end beam bolts to the cross beam, one welded to the cross
                // beam to the end beam, and one welded to neither to both.
                PlacedBeam boltedBeam = string.Equals(part.WeldedTo, "End", StringComparison.Ordinal) ? cross : end;
                // alongBeam differs from boltedBeam only for a part welded to neither beam: it
                // bolts to the end beam, and bores running along that beam go into the cross beam.
                PlacedBeam alongBeam = string.Equals(part.WeldedTo, "None", StringComparison.Ordinal) ? cross : boltedBeam;
                // Only rolled sections are collected; plates bolt on their own, in the
                // hole-pattern path of DrillAndBolt.
                if (!isPlate) sections.Add(added);
                return 1 + DrillAndBolt(part, transform, boltedBeam, alongBeam, owner, connectionId, endFile, definition, options, sections);
            }
            finally
            {
                // The part document is closed whether or not drilling succeeds, since the
                // occurrence refers to its saved file.
                TryCloseDocument(partDocument);
            }
        }

        private PartDocument BuildPlate(CustomConnectionPart part, string partNumber, string folder)
        {
            // An outline of fewer than three points cannot make a plate.
            if (part.Outline.Count < 3)
            {
                throw new InvalidOperationException(
                    "That taught plate has no outline left in it. Teach the joint again.");
            }
            var tg = AddInContext.App.TransientGeometry;
            // The plate is built in its own space with an identity transform; Rebuild places it
            // later with the occurrence transform.
            var placement = new EndplatePlacement
            {
                ThicknessCm = part.ThicknessMm / 10.0,
                HoleRadiusCm = (part.HoleDiameterMm / 20.0),
                PrimaryTransform = tg.CreateMatrix()
            };
            // The outline's bounding box in centimetres is handed to the builder with the points.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (double[] point in part.Outline)
            {
                double x = point[0] / 10.0, y = point[1] / 10.0;
                placement.Outline.Add(tg.CreatePoint2d(x, y));
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            placement.MinXCm = minX; placement.MaxXCm = maxX;
            placement.MinYCm = minY; placement.MaxYCm = maxY;
            foreach (double[] hole in part.Holes)
            {
                placement.HoleCentres.Add(tg.CreatePoint2d(hole[0] / 10.0, hole[1] / 10.0));
            }
            // Without a taught description, one is made from the plate's size, such as "Plate
            // 200x150x10 mm".
            string description = string.IsNullOrWhiteSpace(part.Description)
                ? $"Plate {placement.WidthCm * 10:0.#}x{placement.HeightCm * 10:0.#}x{part.ThicknessMm:0.#} mm"
                : part.Description;
            return _plateBuilder.CreatePlatePart(placement, description, part.MaterialName, partNumber, folder);
        }

        private PartDocument BuildProfile(CustomConnectionPart part, string partNumber, string folder)
        {
            // Family and size are looked up again by id and designation, so the profile library
            // must still hold them.
            SteelProfileFamily family = _profileLibrary.GetFamily(part.FamilyId);
            SteelProfileSize size = _profileLibrary.GetSize(part.FamilyId, part.Designation);
            PartDocument document = _beamBuilder.CreateBeamPart(family, size, part.LengthMm, part.MaterialName, partNumber, folder);
            try
            {
                // Each stored bore is turned back into centimetres and drilled along its own axis.
                // Drill takes the diameter in millimetres, which radiusCm × 20 gives.
                foreach (double[] bore in part.Bores)
                {
                    var origin = new V3(bore[0] / 10, bore[1] / 10, bore[2] / 10);
                    var axis = new V3(bore[3], bore[4], bore[5]).Normalized();
                    double radiusCm = bore[6] / 10.0;
                    var u = V3.AnyPerpendicular(axis);
                    var v = V3.Cross(axis, u).Normalized();
                    _holePropagation.Drill(
                        document.ComponentDefinition,
                        Frame(origin, u, v, axis),
                        new[] { AddInContext.App.TransientGeometry.CreatePoint2d(0, 0) },
                        radiusCm * 20.0);
                }
                // The section is updated and saved before Rebuild adds it, so the occurrence picks
                // up the drilled file.
                document.Update2(true);
                TrySave(document);
            }
            catch
            {
                // On failure the new document is closed and the error passed on.
                TryCloseDocument(document);
                throw;
            }
            return document;
        }

        private int DrillAndBolt(
            CustomConnectionPart part,
            Matrix transform,
            PlacedBeam bolted,
            PlacedBeam alongBolted,
            AssemblyComponentDefinition owner,
            string connectionId,
            string endFile,
            CustomConnectionDefinition definition,
            CustomConnectionOptions options,
            List<ComponentOccurrence> sections)
        {
            // Sections (parts with bores) and plates (parts with a hole pattern) take separate
            // paths; a section never reaches the plate path.
            var tg = AddInContext.App.TransientGeometry;
            // A section keeps its holes as bores in its own part's space: each is drilled into the
            // beam it bolts to, and the joint's last section bolts them all, each bolt through the
            // beam and every section on its bore.
            if (part.Bores.Count > 0 && bolted != null)
            {
                // When the part bolts to a single beam, both entries are that beam and it is
                // listed once.
                var beams = new[] { bolted, alongBolted }.Distinct().ToList();
                // The beams' existing holes are read once, before this part drills any.
                List<BoltHole> inBeam = HolesIn(beams.Select(b => b.Occurrence));
                foreach (double[] bore in part.Bores)
                {
                    Point origin = tg.CreatePoint(bore[0] / 10, bore[1] / 10, bore[2] / 10);
                    Vector along = tg.CreateVector(bore[3], bore[4], bore[5]);
                    // Each bore is taken from the new part's space into assembly space with the
                    // part's own transform.
                    origin.TransformBy(transform);
                    along.TransformBy(transform);
                    V3 at = V3.From(origin), z = V3.From(along).Normalized(), u = V3.AnyPerpendicular(z);
                    // Where the part bolts to both beams, bolted is the end beam: a bore running more
                    // along it than across lies on the cross beam's face that it meets, and goes there.
                    PlacedBeam into = Math.Abs(V3.Dot(z, bolted.Along)) > Math.Sqrt(0.5) ? alongBolted : bolted;
                    // A bore the beam already has, such as the one a pair's first cleat drilled, is
                    // not drilled again.
                    if (inBeam.Exists(h => Math.Abs(V3.Dot(h.Axis, z)) > 0.999 &&
                        (h.Entry - at - z * V3.Dot(h.Entry - at, z)).Length <= CoaxialToleranceCm)) continue;
                    // The frame is turned into the chosen beam's part space before drilling; the
                    // diameter is the stored millimetre radius doubled.
                    _holePropagation.Drill(into.TryGetPartDocument()?.ComponentDefinition, IntoPartSpace(into.Occurrence,
                        Frame(at, u, V3.Cross(z, u).Normalized(), z)), new[] { tg.CreatePoint2d(0, 0) }, bore[6] * 2);
                }
                // Both beams' documents are updated so the holes read back below exist.
                beams.ForEach(b => b.TryGetPartDocument()?.Update2(true));
                // Bolts are placed only when the joint had bolts and the option is on. They come
                // only from the last part with bores, so every section of the joint has been
                // drilled by then.
                if (!definition.HasBolts || !options.PlaceBolts || part != definition.Parts.FindLast(p => p.Bores.Count > 0))
                {
                    return 0;
                }
                List<BoltHole> inSections = HolesIn(sections);
                // Beam holes are read again to include the ones just drilled.
                inBeam = HolesIn(beams.Select(b => b.Occurrence));
                // A bolt clamps the holes that stack on a section's bore, and not one on its axis
                // beyond open space, such as a column's far flange.
                var through = BoltHole.Merge(inBeam.FindAll(h => inSections.Exists(h.Meets))
                    .Concat(inSections.FindAll(h => inBeam.Exists(h.Meets))));
                // Bolt diameter is the bore diameter less the clearance, and length is the deepest
                // merged hole in millimetres. Each bolt is tagged with the connection id and no
                // trim.
                return through.Count == 0 ? 0 : _boltService.PlaceBoltsInHoles(owner, through, part.Bores[0][6] * 2 - HoleClearanceMm,
                    through.Max(h => h.DepthCm) * 10, false, bolt => Tag(bolt, connectionId, endFile, 0, false));
            }
            // A plate with no holes, no hole size, or no beam to bolt to makes no holes.
            if (part.Holes.Count == 0 || part.HoleDiameterMm <= 0 || bolted == null)
            {
                return 0;
            }
            // The placement here only carries the hole centres in centimetres, in the plate's own
            // plane.
            var centres = new EndplatePlacement
            {
                PrimaryTransform = transform,
                HoleRadiusCm = part.HoleDiameterMm / 20.0,
                ThicknessCm = part.ThicknessMm / 10.0
            };
            foreach (double[] hole in part.Holes)
            {
                centres.HoleCentres.Add(tg.CreatePoint2d(hole[0] / 10.0, hole[1] / 10.0));
            }
            PartDocument boltedDocument = bolted.TryGetPartDocument();
            if (boltedDocument != null)
            {
                // The plate's hole pattern is drilled into the bolted beam at the plate's
                // position, brought into the beam's part space; the diameter is in millimetres.
                _holePropagation.Drill(boltedDocument.ComponentDefinition, IntoPartSpace(bolted.Occurrence, transform),
                    centres.HoleCentres, part.HoleDiameterMm);
                boltedDocument.Update2(true);
            }
            if (!definition.HasBolts || !options.PlaceBolts)
            {
                return 0;
            }

            // Bores in the beam are looked for along the plate's normal, its transform's Z axis.
            transform.GetCoordinateSystem(out _, out _, out _, out Vector plateNormal);
            var axis = V3.From(plateNormal).Normalized();
            var bores = BoltHole.Merge(FindBores(bolted.Occurrence, axis, centres, transform));
            if (bores.Count == 0)
            {
                return 0;
            }
            // Bolt length is the deepest matched bore plus the plate: a 12 mm flange bore and a 10
            // mm plate give 22 mm.
            double depth = 0;
            foreach (BoltHole bore in bores)
            {
                depth = Math.Max(depth, bore.DepthCm * 10.0);
            }
            depth += part.ThicknessMm;
            return _boltService.PlaceBoltsInHoles(
                owner, bores, part.HoleDiameterMm - HoleClearanceMm, depth, false,
                bolt => Tag(bolt, connectionId, endFile, 0, false));
        }

        /// <summary>Every round hole of these occurrences, in assembly space.</summary>
        private static List<BoltHole> HolesIn(IEnumerable<ComponentOccurrence> occurrences)
        {
            // No direction or position filter here; callers keep the holes they need by comparing
            // them with each other.
            var holes = new List<BoltHole>();
            foreach (ComponentOccurrence occurrence in occurrences)
            foreach (SurfaceBody body in occurrence.SurfaceBodies)
            foreach (Face face in body.Faces)
            {
                if (BoltHole.TryRead(face, out BoltHole hole)) holes.Add(hole);
            }
            return holes;
        }

        /// <summary>
        /// The bores already in a picked beam where the new plate comes to.
        /// Anything that cannot be read is ignored rather than failing the
        /// joint, since the plate is needed whether or not bolts are reused.
        /// </summary>
        private static List<BoltHole> FindBores(ComponentOccurrence occurrence, V3 axis, EndplatePlacement pattern, Matrix transform)
        {
            // The plate's hole centres are taken into assembly space with the plate's origin and
            // unit U and V axes.
            var targets = new List<V3>();
            transform.GetCoordinateSystem(out Point origin, out Vector u, out Vector v, out Vector _);
            V3 originPoint = V3.From(origin);
            V3 uDirection = V3.From(u).Normalized();
            V3 vDirection = V3.From(v).Normalized();
            foreach (Point2d centre in pattern.HoleCentres)
            {
                targets.Add(originPoint + uDirection * centre.X + vDirection * centre.Y);
            }
            var found = new List<BoltHole>();
            try
            {
                foreach (SurfaceBody body in occurrence.SurfaceBodies)
                foreach (Face face in body.Faces)
                {
                    // Only cylindrical faces that read as bolt holes and lie within about 8
                    // degrees (|dot| ≥ 0.99) of the plate normal are considered.
                    if (face.SurfaceType != SurfaceTypeEnum.kCylinderSurface ||
                        !BoltHole.TryRead(face, out BoltHole hole) ||
                        Math.Abs(V3.Dot(hole.Axis, axis)) < 0.99)
                    {
                        continue;
                    }
                    foreach (V3 target in targets)
                    {
                        V3 offset = hole.Entry - target;
                        V3 radial = offset - axis * V3.Dot(offset, axis);
                        // A hole matches when its entry lies within 1 mm of a target, measured
                        // square to the axis; the break keeps one hole from being added once per
                        // target.
                        if (radial.Length <= CoaxialToleranceCm)
                        {
                            found.Add(hole);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // An unreadable bore is worth less than a joint that will not go together.
            }
            return found;
        }

        /// <summary>
        /// Read one occurrence of the picked joint back as a part: a rolled
        /// section when it carries a profile family, a plate otherwise.
        /// </summary>
        private bool TryCapture(ComponentOccurrence occurrence, ConnectionInfo connection, PlacedBeam end, double cornerCm, string endFile, out CustomConnectionPart part)
        {
            // The occurrence is resolved to its part definition; one that is not a part, such as
            // an assembly, is not captured.
            part = null;
            try
            {
                var definition = OccurrenceScope.Native(occurrence)?.Definition as PartComponentDefinition;
                if (!(definition?.Document is PartDocument document))
                {
                    return false;
                }
                part = new CustomConnectionPart
                {
                    Description = ReadProperty(document, "Design Tracking Properties", "Description"),
                    WeldedTo = WeldedSide(occurrence, connection, endFile)
                };
                // The family property decides the kind: with it the part must read as a rolled
                // section, without it as a plate.
                string familyId = ReadProperty(document, "Inventor User Defined Properties", "GalnoNia.Family");
                if (!string.IsNullOrWhiteSpace(familyId))
                {
                    if (!CaptureProfile(definition, document, familyId, part))
                    {
                        part = null;
                        return false;
                    }
                }
                else if (!CapturePlate(definition, part))
                {
                    part = null;
                    return false;
                }
                // The frame is written only after the geometry was read, so a failed part never
                // carries a position.
                WriteFrame(occurrence, end, cornerCm, part);
                return true;
            }
            catch
            {
                // Any failure while reading returns no part; Teach treats that as a bolt when it
                // came from a connection.
                part = null;
                return false;
            }
        }

        private static bool CaptureProfile(PartComponentDefinition definition, PartDocument document, string familyId, CustomConnectionPart part)
        {
            string designation = ReadProperty(document, "Inventor User Defined Properties", "GalnoNia.Designation");
            // A family with no designation cannot be looked up again at placement, so the part is
            // not captured.
            if (string.IsNullOrWhiteSpace(designation))
            {
                return false;
            }
            part.Kind = "Profile";
            part.FamilyId = familyId;
            part.Designation = designation;
            // Inventor collections count from 1, so this is the first body. Its Z extent is taken
            // as the section's length, in millimetres.
            Box box = definition.SurfaceBodies[1].RangeBox;
            part.LengthMm = (box.MaxPoint.Z - box.MinPoint.Z) * 10.0;
            foreach (double[] bore in Bores(definition))
            {
                part.Bores.Add(bore);
            }
            // A section under 0.1 mm long is refused.
            return part.LengthMm > 0.1;
        }

        /// <summary>
        /// The cross bores of a rolled section, once each. Cylinders running
        /// along the length are not bores and are left out.
        /// </summary>
        private static IEnumerable<double[]> Bores(PartComponentDefinition definition)
        {
            // Bores are deduplicated by axis: an axis parallel within 0.001 and passing within 1
            // mm of a bore already seen is the same bore. A hole through both flanges on one line
            // is therefore kept once.
            var seen = new List<(V3 origin, V3 axis)>();
            foreach (SurfaceBody body in definition.SurfaceBodies)
            foreach (Face face in body.Faces)
            {
                if (face.SurfaceType != SurfaceTypeEnum.kCylinderSurface ||
                    !(face.Geometry is Cylinder cylinder))
                {
                    continue;
                }
                var axis = V3.From(cylinder.AxisVector).Normalized();
                // A cylinder within about 25 degrees of Z (|Z| > 0.9) runs along the section and
                // is skipped.
                if (Math.Abs(axis.Z) > 0.9)
                {
                    continue;
                }
                var origin = V3.From(cylinder.BasePoint);
                bool duplicate = false;
                foreach (var known in seen)
                {
                    if (Math.Abs(Math.Abs(V3.Dot(known.axis, axis)) - 1.0) > 0.001) continue;
                    var offset = origin - known.origin;
                    var radial = offset - axis * V3.Dot(offset, axis);
                    if (radial.Length < CoaxialToleranceCm)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate)
                {
                    continue;
                }
                seen.Add((origin, axis));
                // Each bore is seven numbers: origin in millimetres, unit axis, and radius in
                // millimetres, all in the section's own part space.
                yield return new[] { origin.X * 10, origin.Y * 10, origin.Z * 10, axis.X, axis.Y, axis.Z, cylinder.Radius * 10 };
            }
        }

        /// <summary>The plate's outline, thickness and holes, read off the body.</summary>
        private static bool CapturePlate(PartComponentDefinition definition, CustomConnectionPart part)
        {
            // Of the faces looking down the plate's thickness, the lowest one.
            Face outward = null;
            // Only faces whose outward normal points down Z within |dot| ≥ 0.999 are candidates,
            // and the lowest of them is kept.
            double lowest = double.MaxValue;
            foreach (SurfaceBody body in definition.SurfaceBodies)
            foreach (Face face in body.Faces)
            {
                if (!FaceGeometry.TryOutward(face, out V3 normal, out V3 point))
                {
                    continue;
                }
                if (V3.Dot(normal, new V3(0, 0, -1)) < 0.999)
                {
                    continue;
                }
                if (point.Z < lowest)
                {
                    lowest = point.Z;
                    outward = face;
                }
            }
            if (outward == null)
            {
                return false;
            }
            // Thickness is the first body's Z extent in millimetres, so the plate has to lie in
            // its part's XY plane.
            Box box = definition.SurfaceBodies[1].RangeBox;
            part.ThicknessMm = (box.MaxPoint.Z - box.MinPoint.Z) * 10.0;
            if (part.ThicknessMm <= 0.01)
            {
                return false;
            }
            // Only the first outer loop is walked; its vertices' X and Y become the outline in
            // millimetres, and Z is dropped.
            foreach (EdgeLoop loop in outward.EdgeLoops)
            {
                if (!loop.IsOuterEdgeLoop) continue;
                foreach (V3 vertex in WalkLoop(loop))
                {
                    part.Outline.Add(new[] { vertex.X * 10, vertex.Y * 10 });
                }
                break;
            }
            // Fewer than three vertices cannot describe a plate.
            if (part.Outline.Count < 3)
            {
                return false;
            }
            CapturePlateHoles(definition, part);
            return true;
        }

        private static IEnumerable<V3> WalkLoop(EdgeLoop loop)
        {
            // The walk starts from the first edge use in the loop.
            EdgeUse first = null;
            foreach (EdgeUse use in loop.EdgeUses)
            {
                first = use;
                break;
            }
            if (first == null)
            {
                yield break;
            }
            EdgeUse current = first;
            int guard = 0;
            do
            {
                Edge edge = current.Edge;
                // Each edge gives the vertex where the loop enters it, so a curved edge
                // contributes only its end points and the outline becomes a polygon.
                Vertex vertex = current.IsOpposedToEdge ? edge.StopVertex : edge.StartVertex;
                if (vertex?.Point != null)
                {
                    yield return V3.From(vertex.Point);
                }
                current = current.Next;
            } while (current != null && !ReferenceEquals(current, first) && ++guard < 4096);
        }

        private static void CapturePlateHoles(PartComponentDefinition definition, CustomConnectionPart part)
        {
            double size = 0;
            foreach (SurfaceBody body in definition.SurfaceBodies)
            foreach (Face face in body.Faces)
            {
                // Holes are cylinders through the thickness, their axis within |Z| ≥ 0.99.
                if (face.SurfaceType != SurfaceTypeEnum.kCylinderSurface ||
                    !(face.Geometry is Cylinder cylinder))
                {
                    continue;
                }
                var axis = V3.From(cylinder.AxisVector).Normalized();
                if (Math.Abs(axis.Z) < 0.99)
                {
                    continue;
                }
                var origin = V3.From(cylinder.BasePoint);
                bool duplicate = false;
                foreach (double[] hole in part.Holes)
                {
                    // A cylinder whose centre is within 0.5 mm of a hole already listed, in X and
                    // Y, is the same hole, such as a second face of a split bore.
                    if (Math.Abs(hole[0] - origin.X * 10) < 0.5 && Math.Abs(hole[1] - origin.Y * 10) < 0.5)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate) continue;
                part.Holes.Add(new[] { origin.X * 10, origin.Y * 10 });
                // The hole size kept is the smallest radius found.
                size = size <= 0 ? cylinder.Radius : Math.Min(size, cylinder.Radius);
            }
            // Radius in centimetres times 20 gives the diameter in millimetres: 0.9 cm gives 18
            // mm. With no holes this stays 0, and DrillAndBolt then makes none.
            part.HoleDiameterMm = size * 20.0;
        }

        private static string WeldedSide(ComponentOccurrence occurrence, ConnectionInfo connection, string endFile)
        {
            // A part found outside any connection is not in any of its weldments.
            if (connection == null)
            {
                return "None";
            }
            try
            {
                string name = occurrence.Name;
                foreach (ComponentOccurrence weld in connection.Weldments)
                {
                    // A weldment holds the part when one of its occurrences has the same name;
                    // names are compared exactly.
                    if (!(weld.Definition is AssemblyComponentDefinition weldment)) continue;
                    bool inside = false;
                    foreach (ComponentOccurrence inner in weldment.Occurrences)
                    {
                        if (string.Equals(inner.Name, name, StringComparison.Ordinal)) { inside = true; break; }
                    }
                    if (!inside) continue;
                    string beam = OccurrenceScope.ReferencedFile(WeldmentService.TryGetMember(weld));
                    // The weldment's member beam file is compared with the end beam's, ignoring
                    // case; anything else counts as the cross beam.
                    return string.Equals(beam, endFile, StringComparison.OrdinalIgnoreCase) ? "End" : "Cross";
                }
                return "None";
            }
            catch
            {
                // A weldment that cannot be read leaves the part unwelded.
                return "None";
            }
        }

        private static void WriteFrame(ComponentOccurrence occurrence, PlacedBeam end, double cornerCm, CustomConnectionPart part)
        {
            occurrence.Transformation.GetCoordinateSystem(out Point origin, out Vector x, out Vector y, out Vector z);
            // The offset runs from the corner on the end beam to the part's origin in assembly
            // space.
            V3 offset = V3.From(origin) - end.MaterialStart - end.Along * cornerCm;
            // The part's position is kept as millimetre offsets along the end beam's width, height
            // and length from the joint's corner, where the beam's axis meets the cross beam's, so
            // it follows that corner on a beam of any length.
            part.Origin = new[] { V3.Dot(offset, end.Width) * 10, V3.Dot(offset, end.Height) * 10, V3.Dot(offset, end.Along) * 10 };
            // Axes are stored as components along the end beam's width, height and length, so they
            // turn with the beam.
            part.AxisX = InBeam(V3.From(x), end);
            part.AxisY = InBeam(V3.From(y), end);
            part.AxisZ = InBeam(V3.From(z), end);
        }

        /// <summary>
        /// FromBeam recombines these, giving the same direction back whenever the beam's three
        /// vectors are unit and mutually square.
        /// </summary>
        private static double[] InBeam(V3 direction, PlacedBeam beam) =>
            new[] { V3.Dot(direction, beam.Width), V3.Dot(direction, beam.Height), V3.Dot(direction, beam.Along) };

        private static Matrix RebuildTransform(CustomConnectionPart part, PlacedBeam end, double cornerCm)
        {
            // The inverse of WriteFrame, on the beam now picked: the same offsets from its corner
            // and the same axes in its own directions.
            V3 origin = FromBeamPoint(part.Origin, end, cornerCm);
            return Frame(origin,
                FromBeam(part.AxisX, end), FromBeam(part.AxisY, end), FromBeam(part.AxisZ, end));
        }

        /// <summary>
        /// The result is normalised, so slight scaling in the beam vectors does not stretch the
        /// frame.
        /// </summary>
        private static V3 FromBeam(double[] direction, PlacedBeam beam) =>
            (beam.Width * direction[0] + beam.Height * direction[1] + beam.Along * direction[2]).Normalized();

        /// <summary>A placement expressed in the coordinates of an occurrence's own part.</summary>
        private static Matrix IntoPartSpace(ComponentOccurrence occurrence, Matrix frame)
        {
            var tg = AddInContext.App.TransientGeometry;
            // The occurrence transform is inverted to take assembly coordinates into its part's.
            Matrix inverse = occurrence.Transformation;
            inverse.Invert();
            frame.GetCoordinateSystem(out Point origin, out Vector x, out Vector y, out Vector z);
            // New point and vectors are made from the frame's values and transformed, leaving the
            // frame passed in as it was.
            Point originInPart = tg.CreatePoint(origin.X, origin.Y, origin.Z);
            originInPart.TransformBy(inverse);
            Vector xInPart = tg.CreateVector(x.X, x.Y, x.Z);
            Vector yInPart = tg.CreateVector(y.X, y.Y, y.Z);
            Vector zInPart = tg.CreateVector(z.X, z.Y, z.Z);
            xInPart.TransformBy(inverse);
            yInPart.TransformBy(inverse);
            zInPart.TransformBy(inverse);
            Matrix result = tg.CreateMatrix();
            result.SetCoordinateSystem(originInPart, xInPart, yInPart, zInPart);
            return result;
        }

        private static Matrix Frame(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
        {
            // The axes are used as given, so callers pass unit vectors.
            var tg = AddInContext.App.TransientGeometry;
            Matrix matrix = tg.CreateMatrix();
            matrix.SetCoordinateSystem(
                tg.CreatePoint(origin.X, origin.Y, origin.Z),
                tg.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
                tg.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
                tg.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));
            return matrix;
        }

        private static void Tag(ComponentOccurrence occurrence, string connectionId, string beamFile, double trimMm, bool trimAtStart)
        {
            // Tagging is skipped quietly when the attribute set cannot be had.
            AttributeSet attributes = OccurrenceAttributes.TryGetSet(occurrence, "GalnoNiaConnection", true);
            if (attributes == null)
            {
                return;
            }
            OccurrenceAttributes.Set(attributes, "Id", connectionId);
            OccurrenceAttributes.Set(attributes, "Type", CustomType);
            OccurrenceAttributes.Set(attributes, "Beam", beamFile ?? string.Empty);
            // Only the first part of a placement gets a non-zero trim, and bolts always get 0.
            OccurrenceAttributes.Set(attributes, "BeamTrimMm", trimMm);
            OccurrenceAttributes.SetFlag(attributes, "ShortenAtStart", trimAtStart);
        }

        private static string ReadProperty(PartDocument document, string set, string name)
        {
            try
            {
                // A missing property set, a missing property, or a null value all give an empty
                // string.
                return Convert.ToString(document.PropertySets[set][name].Value) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Shorten(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            // Only the first 12 characters are kept after trimming: "Column base plate A" becomes
            // "Column base ".
            return trimmed.Length <= 12 ? trimmed : trimmed.Substring(0, 12);
        }

        private static void CloseWeldment(WeldmentScope scope)
        {
            try
            {
                if (scope?.Definition?.Document is Document document)
                {
                    // Saved and then closed; errors are swallowed so the placement still returns
                    // its count.
                    document.Save2(true);
                    document.Close(true);
                }
            }
            catch
            {
            }
        }

        private static void TrySave(PartDocument document)
        {
            // A part that cannot be saved is left as built.
            try { document.Save2(true); } catch { /* edits already applied */ }
        }

        private static void TryCloseDocument(PartDocument document)
        {
            // A null document is passed over, and a failed close is ignored.
            try { document?.Close(true); } catch { /* keeps the assembly open */ }
        }
    }
}
