using Inventor;
using GalnoNia.Core;
using Point = Inventor.Point;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Reads the picked contour and flattens it into a <see cref="ContourProfile"/> that can be
/// extruded out of the beam.
///
/// The contour is taken exactly as it lies in space - where it is, how it is turned and at what
/// depth. Nothing moves it; the cut simply comes out of the beam at that place.
///
/// The picked curves are read off their occurrence so the transform of the component that
/// carries them is included. Sketch entities are read first because a sketch gives its plane
/// directly.
/// </summary>
public static class ContourGeometry
{
    /// <summary>Chord tolerance used when curves are broken into strokes: 0.05 mm.</summary>
    private const double StrokeToleranceCm = 0.005;

    /// <summary>Two curve ends that meet within this distance are the same corner.</summary>
    private const double JoinToleranceCm = 0.02;

    /// <summary>
    /// Below this absolute dot product between the cutting direction and the contour normal (about
    /// 1.1 degrees off the plane), the cutter is treated as lying in the contour's plane and Build
    /// throws.
    /// </summary>
    private const double MinimumLean = 0.02;

    /// <summary>
    /// Above this absolute dot product (about 1.8 degrees off square), the cut counts as square to
    /// the contour, which lets arcs and circles stay true curves instead of strokes.
    /// </summary>
    private const double ParallelEnough = 0.9995;

    public static ContourProfile Build(
        IReadOnlyList<object> entities,
        PlacedBeam beam,
        GalnoNia.Models.Steel.ContourCutOptions options)
    {
        if (entities is null || entities.Count == 0)
        {
            throw new InvalidOperationException("Pick the contour to cut along.");
        }

        if (beam is null)
        {
            throw new ArgumentNullException(nameof(beam));
        }

        options ??= new GalnoNia.Models.Steel.ContourCutOptions();

        var segments = new List<RawSegment>();
        V3? sketchNormal = null;

        foreach (var entity in entities)
        {
            // A sketch pick carries its own plane. Read it before falling back to the curves.
            sketchNormal ??= TryReadSketchNormal(entity);
            // Every entity is read even when it gave the sketch normal; the first sketch normal
            // found wins and later sketch picks never replace it.
            ReadSegments(entity, segments);
        }

        if (segments.Count == 0)
        {
            throw new InvalidOperationException("None of those picks has a curve to cut along. Pick sketch lines, arcs or model edges.");
        }

        // ── Direction: where the cutter travels ─────────────────────────────
        // The contour's own plane, unless the user asked for something else.
        var contourNormal = sketchNormal ?? FitNormal(segments);
        var direction = ResolveDirection(options, beam, contourNormal);

        // The cutter must cross the contour's plane, otherwise every loop flattens to a line
        // and nothing comes out.
        if (contourNormal.HasValue &&
            Math.Abs(V3.Dot(direction, contourNormal.Value)) < MinimumLean)
        {
            throw new InvalidOperationException(
                "The cutting direction lies in the contour's own plane, so the contour flattens to a line. " +
                "Pick another direction.");
        }

        // ── Chain the loose curves into closed contours ─────────────────────
        var chains = Chain(segments);
        var openChains = chains.Count(c => !c.Closed);

        // Only one open chain is allowed, because CloseAgainstTheBeam closes just loops[0]; an
        // open chain mixed with any other chain, open or closed, is rejected.
        if (openChains > 0 && chains.Count > 1)
        {
            throw new InvalidOperationException(
                "An open contour has to be a single chain. Either close the contour or pick only the curves that run end to end.");
        }

        // ── Flatten each chain into the chosen plane ────────────────────────
        // When the cut runs square to the contour's plane and there is no clearance, arcs and
        // circles are carried over as the real thing, so the stock is cut to the exact radius
        // instead of a chain of chords. Otherwise every curve is flattened as straight strokes.
        bool keepCurves = contourNormal.HasValue &&
                          Math.Abs(V3.Dot(direction, contourNormal.Value)) > ParallelEnough &&
                          options.GapMm <= 0.001;

        // The profile origin is the mean of all stroke points, so it lies near the contour itself
        // rather than on the beam.
        var centroid = Centroid(segments);
        var u = PerpendicularTo(direction);
        var v = V3.Cross(direction, u).Normalized();

        var profile = new ContourProfile
        {
            Origin = centroid,
            Normal = direction,
            AxisU = u,
            AxisV = v,
            ContourNormal = contourNormal ?? direction
        };

        // Each chain keeps its own loop here, so loops[0] is the single chain whenever an open
        // chain exists.
        var loops = chains.Select(chain => Flatten(chain, profile, keepCurves)).ToList();

        // ── Through the beam ────────────────────────────────────────────────
        var gapCm = options.GapMm / 10.0;

        // An open chain is closed by running it out past the beam, and the clearance is applied
        // there as a shift; Offset is used only on closed loops.
        if (openChains > 0)
        {
            CloseAgainstTheBeam(loops[0], profile, beam, options.Invert, gapCm);
        }
        else
        {
            if (gapCm > 0.001)
            {
                foreach (var loop in loops)
                {
                    // A negative distance under Invert shrinks the loop, so with a 1 mm gap an
                    // inverted cut leaves the kept island 1 mm larger on every side than the pick.
                    Offset(loop, options.Invert ? -gapCm : gapCm);
                }
            }

            if (options.Invert)
            {
                // The boundary goes in first, so under Invert loops[0] is the outer rectangle and
                // the picked loops follow as islands inside it.
                loops.Insert(0, BoundaryAround(loops, profile, beam));
            }
        }

        profile.Loops.AddRange(loops);
        return profile;
    }

    /// <summary>True when the pick carries usable curve data.</summary>
    public static bool CanUse(object entity)
    {
        if (entity is null)
        {
            return false;
        }

        try
        {
            // Any exception thrown while resolving the geometry counts as unusable instead of
            // reaching the caller.
            return TryGetModelCurve(Unwrap(entity)) is not null;
        }
        catch
        {
            return false;
        }
    }

    // ── reading ─────────────────────────────────────────────────────────

    /// <summary>
    /// Appends the pieces a single picked entity contributes: a straight line, an arc or a
    /// circle as itself, anything else as straight strokes along the curve.
    /// </summary>
    private static void ReadSegments(object entity, List<RawSegment> into)
    {
        if (entity is null)
        {
            return;
        }

        // The transform is read from the wrapper as it was picked, before Unwrap, because the
        // occurrence placement belongs to that object.
        var transform = TryGetOccurrenceTransform(entity);
        var curve = TryGetModelCurve(Unwrap(entity));

        if (curve is null)
        {
            return;
        }

        if (curve is LineSegment straight)
        {
            into.Add(LineFrom(Move(straight.StartPoint, transform), Move(straight.EndPoint, transform)));
            return;
        }

        if (curve is Arc3d arc)
        {
            into.Add(ArcFrom(arc, transform));
            return;
        }

        if (curve is Circle circle)
        {
            into.Add(CircleFrom(circle, transform));
            return;
        }

        // Anything else - a spline, an elliptical arc - reports a skeleton of strokes. Cutting
        // along that as straight lines is good to well under a millimetre.
        var pts = Tessellate(curve, transform);
        // Consecutive stroke points become separate line segments, so Chain can join them again
        // through their shared ends.
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            into.Add(LineFrom(pts[i], pts[i + 1]));
        }
    }

    /// <summary>
    /// Resolves a picked entity through to its geometry: an <see cref="Edge"/> gives its
    /// <c>Geometry</c>; anything else gives its <c>Geometry3d</c> when it has one, otherwise its
    /// <c>Geometry</c>.
    /// </summary>
    private static object? TryGetModelCurve(object? native)
    {
        try
        {
            dynamic geom = native;

            // An Edge is checked first and always yields its Geometry, even when it has no
            // Geometry3d.
            if (native is Edge edge)
            {
                return edge.Geometry;
            }

            // The inner catch swallows only a missing Geometry3d member, so the lookup still falls
            // back to Geometry.
            try
            {
                var g3d = geom.Geometry3d;
                if (g3d != null)
                {
                    return g3d;
                }
            }
            catch
            {
            }

            return geom.Geometry;
        }
        catch
        {
            return null;
        }
    }

    private static RawSegment LineFrom(V3 start, V3 end) => new()
    {
        Start = start,
        End = end,
        Strokes = { start, end }
    };

    private static RawSegment ArcFrom(Arc3d arc, Matrix? transform)
    {
        var segment = new RawSegment
        {
            Start = Move(arc.StartPoint, transform),
            End = Move(arc.EndPoint, transform),
            IsArc = true,
            Centre = Move(arc.Center, transform),
            ArcNormal = Direction(arc.Normal, transform),
            RadiusCm = arc.Radius,
            SweepRad = arc.SweepAngle
        };

        // The arc is still tessellated so FitNormal, Centroid and the stroke fallback in Flatten
        // have points along it, not only its ends.
        segment.Strokes = Tessellate(arc, transform);

        // Keep the endpoints even if the evaluator rounded them off.
        if (segment.Strokes.Count < 2)
        {
            segment.Strokes = new List<V3> { segment.Start, segment.End };
        }

        return segment;
    }

    private static RawSegment CircleFrom(Circle circle, Matrix? transform)
    {
        var centre = Move(circle.Center, transform);
        var normal = Direction(circle.Normal, transform);
        // The circle's start is an arbitrary point on its rim, taken from the direction returned
        // by PerpendicularTo.
        var radial = PerpendicularTo(normal) * circle.Radius;

        var segment = new RawSegment
        {
            Start = centre + radial,
            End = centre + radial,
            IsArc = true,
            IsCircle = true,
            Centre = centre,
            ArcNormal = normal,
            RadiusCm = circle.Radius,
            SweepRad = 2.0 * Math.PI
        };

        // Enough strokes that the loop is round to the tolerance.
        var count = Math.Max(24, (int)Math.Ceiling(2.0 * Math.PI / Math.Sqrt(8.0 * StrokeToleranceCm / Math.Max(circle.Radius, 0.1))));
        var second = V3.Cross(normal, radial.Normalized()).Normalized() * circle.Radius;

        // The loop runs to i == count, so the last stroke repeats the first point and the ring
        // closes.
        for (int i = 0; i <= count; i++)
        {
            var angle = 2.0 * Math.PI * i / count;
            segment.Strokes.Add(
                centre + radial * Math.Cos(angle) + second * Math.Sin(angle));
        }

        return segment;
    }

    /// <summary>Model space points along a curve, in model units (cm), with the occurrence moved in.</summary>
    private static List<V3> Tessellate(object curve, Matrix? transform)
    {
        var points = new List<V3>();

        try
        {
            CurveEvaluator evaluator = ((dynamic)curve).Evaluator;
            evaluator.GetParamExtents(out var start, out var end);
            // GetStrokes returns a flat array of x, y, z triples, so point i is at index 3i.
            evaluator.GetStrokes(start, end, StrokeToleranceCm, out var count, out var coords);

            for (int i = 0; i < count; i++)
            {
                var point = GalnoNia.Core.AddInContext.App.TransientGeometry.CreatePoint(
                    coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]);
                points.Add(Move(point, transform));
            }
        }
        catch
        {
            // A curve with no evaluator gives no points.
        }

        return points;
    }

    /// <summary>The plane a sketch was drawn on, read from its own matrix. Null for a 3D sketch.</summary>
    private static V3? TryReadSketchNormal(object entity)
    {
        try
        {
            var transform = TryGetOccurrenceTransform(entity);
            dynamic native = Unwrap(entity);

            if (native.Parent is not PlanarSketch sketch)
            {
                return null;
            }

            var tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
            // The normal is built from three mapped points, so it takes in the sketch's own
            // placement and the occurrence transform in one step.
            var origin = Move(sketch.SketchToModelSpace(tg.CreatePoint2d(0, 0)), transform);
            var along = Move(sketch.SketchToModelSpace(tg.CreatePoint2d(1, 0)), transform);
            var up = Move(sketch.SketchToModelSpace(tg.CreatePoint2d(0, 1)), transform);

            var normal = V3.Cross(along - origin, up - origin);
            // A degenerate cross product, for example from a transform that collapses an axis, is
            // reported as no plane.
            return normal.Length < 1e-9 ? null : normal.Normalized();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The plane a loose bundle of 3D curves sits in, found by fitting. Null when there is
    /// nothing that spreads the points far enough apart to name a plane.
    /// </summary>
    private static V3? FitNormal(IReadOnlyList<RawSegment> segments)
    {
        var points = new List<V3>();

        foreach (var segment in segments)
        {
            points.AddRange(segment.Strokes);
        }

        if (points.Count < 3)
        {
            return null;
        }

        // Every chord is measured from the first point, so the fit is only as good as that anchor;
        // for points on a plane the result is still that plane's normal.
        var anchor = points[0];

        // Longest chord fixes the first axis.
        var axis = new V3(0, 0, 0);
        var longest = 0.0;

        foreach (var point in points)
        {
            var chord = point - anchor;
            if (chord.Length > longest)
            {
                longest = chord.Length;
                axis = chord;
            }
        }

        if (longest < 1e-6)
        {
            return null;
        }

        axis = axis.Normalized();

        // The point furthest off that axis fixes the second.
        var normal = new V3(0, 0, 0);
        var widest = 0.0;

        foreach (var point in points)
        {
            var offAxis = V3.Cross(axis, point - anchor);
            if (offAxis.Length > widest)
            {
                widest = offAxis.Length;
                normal = offAxis;
            }
        }

        // The off-axis cross product is the normal itself, since it is perpendicular to both the
        // axis and the spread point; a spread under 1e-4 cm means the points are collinear.
        return widest < 1e-4 ? null : normal.Normalized();
    }

    private static V3 ResolveDirection(GalnoNia.Models.Steel.ContourCutOptions options, PlacedBeam beam, V3? contourNormal)
    {
        switch (options.Direction)
        {
            case GalnoNia.Models.Steel.ContourDirection.AlongBeamAxis:
            {
                V3 along = beam.Along;
                return along.Normalized();
            }

            case GalnoNia.Models.Steel.ContourDirection.CustomVector:
            {
                V3 custom = new V3(options.CustomX, options.CustomY, options.CustomZ);
                if (custom.Length < 1e-6)
                {
                    throw new InvalidOperationException("The custom direction is zero. Give it an X, Y or Z.");
                }

                return custom.Normalized();
            }

            default:
            {
                // A null normal here comes from collinear picks, because a sketch pick or a plane
                // fit would have given a value.
                if (!contourNormal.HasValue)
                {
                    throw new InvalidOperationException(
                        "Those picks lie on one straight line, so the contour has no plane of its own. " +
                        "Choose \"Along beam axis\" or a custom direction.");
                }

                return contourNormal.Value;
            }
        }
    }

    // ── chaining ────────────────────────────────────────────────────────

    private sealed class RawLoop
    {
        public List<RawSegment> Segments { get; } = new();
        public bool Closed;
    }

    /// <summary>
    /// Joins the loose curve segments into chains by matching end points.
    ///
    /// Endpoints that agree to within <see cref="JoinToleranceCm"/> (0.2 mm) are the same corner.
    /// A chain whose first and last endpoints agree is closed; one that does not stays open and
    /// is handled by <see cref="CloseAgainstTheBeam"/>.
    /// </summary>
    private static List<RawLoop> Chain(List<RawSegment> segments)
    {
        var remaining = new List<RawSegment>(segments);
        var chains = new List<RawLoop>();

        while (remaining.Count > 0)
        {
            var loop = new RawLoop();
            var seed = remaining[0];
            remaining.RemoveAt(0);
            loop.Segments.Add(seed);

            // A whole circle needs no joining.
            if (seed.IsCircle)
            {
                loop.Closed = true;
                chains.Add(loop);
                continue;
            }

            // Growth starts from the seed in both directions, tail at its end and head at its
            // start.
            var tail = seed.End;
            var head = seed.Start;
            bool grew = true;

            while (grew)
            {
                grew = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var candidate = remaining[i];
                    // A circle can never share an end with another curve, so it is left to seed a
                    // chain of its own.
                    if (candidate.IsCircle)
                    {
                        continue;
                    }

                    if (Near(candidate.Start, tail))
                    {
                        loop.Segments.Add(candidate);
                        tail = candidate.End;
                    }
                    else if (Near(candidate.End, tail))
                    {
                        // Segments are flipped in place so every piece in the chain runs start to
                        // end in one direction; Reverse also changes the shared RawSegment.
                        Reverse(candidate);
                        loop.Segments.Add(candidate);
                        tail = candidate.End;
                    }
                    else if (Near(candidate.End, head))
                    {
                        loop.Segments.Insert(0, candidate);
                        head = candidate.Start;
                    }
                    else if (Near(candidate.Start, head))
                    {
                        Reverse(candidate);
                        loop.Segments.Insert(0, candidate);
                        head = candidate.Start;
                    }
                    else
                    {
                        continue;
                    }

                    // The scan stops after each join and starts again from the beginning, because
                    // removing item i shifts the rest of the list.
                    remaining.RemoveAt(i);
                    grew = true;
                    break;
                }
            }

            // A single-segment chain is closed only if its own ends meet; a chain of one line is
            // never closed.
            loop.Closed = Near(head, tail);
            chains.Add(loop);
        }

        return chains;
    }

    private static void Reverse(RawSegment segment)
    {
        (segment.Start, segment.End) = (segment.End, segment.Start);
        // The sweep changes sign along with the ends, so the turning sense in Flatten still
        // matches the new start and end.
        segment.SweepRad = -segment.SweepRad;
        segment.Strokes.Reverse();
    }

    private static bool Near(V3 a, V3 b) => (a - b).Length <= JoinToleranceCm;

    // ── flattening ──────────────────────────────────────────────────────

    private static ContourLoop Flatten(
        RawLoop loop,
        ContourProfile profile,
        bool keepCurves)
    {
        var result = new ContourLoop();

        foreach (var segment in loop.Segments)
        {
            // A true circle that lies in the cut plane is carried over unchanged, so the
            // extrude cuts a real round hole instead of a faceted ring.
            if (keepCurves && segment.IsCircle)
            {
                result.Segments.Add(new ContourSegment2d
                {
                    Kind = ContourSegmentKind.Circle,
                    Centre = profile.Project(segment.Centre),
                    Start = profile.Project(segment.Start),
                    End = profile.Project(segment.Start),
                    RadiusCm = segment.RadiusCm
                });

                continue;
            }

            if (keepCurves && segment.IsArc)
            {
                // Is the arc turning the same way as the cut plane's +normal? That decides
                // whether it runs counter-clockwise when seen from the eye.
                double same = V3.Dot(profile.Normal, segment.ArcNormal);

                result.Segments.Add(new ContourSegment2d
                {
                    Kind = ContourSegmentKind.Arc,
                    Start = profile.Project(segment.Start),
                    End = profile.Project(segment.End),
                    Centre = profile.Project(segment.Centre),
                    RadiusCm = segment.RadiusCm,
                    CounterClockwise = segment.SweepRad * same > 0
                });

                continue;
            }

            // This is also the path for arcs and circles when keepCurves is false, using their
            // tessellated strokes.
            for (int i = 0; i + 1 < segment.Strokes.Count; i++)
            {
                result.Segments.Add(new ContourSegment2d
                {
                    Kind = ContourSegmentKind.Line,
                    Start = profile.Project(segment.Strokes[i]),
                    End = profile.Project(segment.Strokes[i + 1])
                });
            }
        }

        result.Closed = loop.Closed;
        return result;
    }

    // ── through the beam ────────────────────────────────────────────────

    /// <summary>
    /// Closes an open contour by running both of its ends sideways, well past the beam, and
    /// joining them there.
    ///
    /// The run goes at right angles to the line from the contour's start to its end, on the
    /// side away from the middle of the beam - or toward it when the cut is inverted.
    /// </summary>
    private static void CloseAgainstTheBeam(
        ContourLoop loop,
        ContourProfile profile,
        PlacedBeam beam,
        bool invert,
        double gapCm)
    {
        if (loop.Segments.Count == 0)
        {
            throw new InvalidOperationException("That contour has no length.");
        }

        // U and V come from the profile axes, so perpendicular sideways runs in this plane stay
        // perpendicular in space.
        var start = loop.Segments[0].Start;
        var end = loop.Segments[^1].End;

        // From the start of the contour to its end.
        var du = end.U - start.U;
        var dv = end.V - start.V;
        var along = Math.Sqrt(du * du + dv * dv);

        if (along < 1e-6)
        {
            throw new InvalidOperationException(
                "That contour starts and ends in the same place but does not close. Check for a gap between the curves.");
        }

        du /= along;
        dv /= along;

        // The middle of the beam, in the cut plane.
        var beamMiddle = beam.MaterialStart + beam.Along * (beam.LengthCm / 2.0);
        var midpoint = profile.Project(beamMiddle);

        // Sideways, away from the middle of the beam.
        var cutU = dv;
        var cutV = -du;
        var average = Midpoint(loop);

        // The side is chosen by comparing the contour's average point with the projected middle of
        // the beam.
        if ((average.U - midpoint.U) * cutU + (average.V - midpoint.V) * cutV < 0)
        {
            cutU = -cutU;
            cutV = -cutV;
        }

        if (invert)
        {
            cutU = -cutU;
            cutV = -cutV;
        }

        // Twice the beam length plus the section sizes, so with a 600 cm beam of 20 by 30 cm
        // section the run is 1300 cm and passes the beam in any direction.
        var reach = (beam.LengthCm + beam.SectionWidthCm + beam.SectionHeightCm) * 2.0;

        // The contour keeps the shape the user drew. A clearance shifts the whole contour back,
        // against the direction of the closing run.
        if (gapCm > 0.001)
        {
            foreach (var segment in loop.Segments)
            {
                segment.Start = new ContourPoint(segment.Start.U - cutU * gapCm, segment.Start.V - cutV * gapCm);
                segment.End = new ContourPoint(segment.End.U - cutU * gapCm, segment.End.V - cutV * gapCm);
                // Centre moves too, so an arc kept as a curve stays concentric with its shifted
                // ends.
                segment.Centre = new ContourPoint(segment.Centre.U - cutU * gapCm, segment.Centre.V - cutV * gapCm);
            }

            start = loop.Segments[0].Start;
            end = loop.Segments[^1].End;
        }

        var far = new ContourPoint(end.U + cutU * reach, end.V + cutV * reach);
        var beyond = new ContourPoint(start.U + cutU * reach, start.V + cutV * reach);

        loop.Segments.Add(Line(end, far));
        loop.Segments.Add(Line(far, beyond));
        loop.Segments.Add(Line(beyond, start));

        loop.Closed = true;
    }

    /// <summary>
    /// This averages every segment start plus the final end, so an n-segment chain gives n+1 points
    /// weighted by how finely it was stroked.
    /// </summary>
    private static ContourPoint Midpoint(ContourLoop loop)
    {
        double u = 0, v = 0;
        int points = 0;

        foreach (var segment in loop.Segments)
        {
            u += segment.Start.U;
            v += segment.Start.V;
            points++;
        }

        if (points == 0)
        {
            return new ContourPoint(0, 0);
        }

        u += loop.Segments[^1].End.U;
        v += loop.Segments[^1].End.V;
        points++;

        return new ContourPoint(u / points, v / points);
    }

    /// <summary>
    /// A rectangle around every island and the whole beam, with a margin either way.
    /// </summary>
    private static ContourLoop BoundaryAround(
        IReadOnlyList<ContourLoop> islands,
        ContourProfile profile,
        PlacedBeam beam)
    {
        var minU = double.MaxValue;
        var maxU = double.MinValue;
        var minV = double.MaxValue;
        var maxV = double.MinValue;

        void Include(ContourPoint point)
        {
            minU = Math.Min(minU, point.U);
            maxU = Math.Max(maxU, point.U);
            minV = Math.Min(minV, point.V);
            maxV = Math.Max(maxV, point.V);
        }

        foreach (var island in islands)
        {
            foreach (var segment in island.Segments)
            {
                Include(segment.Start);
                Include(segment.End);

                if (segment.Kind != ContourSegmentKind.Line)
                {
                    // The centre plus and minus the radius on both axes bounds an arc or circle
                    // without working out how far it sweeps.
                    Include(new ContourPoint(segment.Centre.U - segment.RadiusCm, segment.Centre.V - segment.RadiusCm));
                    Include(new ContourPoint(segment.Centre.U + segment.RadiusCm, segment.Centre.V + segment.RadiusCm));
                }
            }
        }

        // Always take in the whole beam, so the cut reaches past both edges.
        foreach (var corner in BeamCorners(beam))
        {
            Include(profile.Project(corner));
        }

        // A 20 by 30 cm section gives a 25 cm margin; tiny sections still get at least 1 cm.
        var margin = Math.Max(1.0, (beam.SectionWidthCm + beam.SectionHeightCm) / 2.0);

        var a = new ContourPoint(minU - margin, minV - margin);
        var b = new ContourPoint(maxU + margin, minV - margin);
        var c = new ContourPoint(maxU + margin, maxV + margin);
        var d = new ContourPoint(minU - margin, maxV + margin);

        return new ContourLoop
        {
            Closed = true,
            Segments =
            {
                Line(a, b),
                Line(b, c),
                Line(c, d),
                Line(d, a)
            }
        };
    }

    private static IEnumerable<V3> BeamCorners(PlacedBeam beam)
    {
        var halfWidth = beam.SectionWidthCm / 2.0;
        var halfHeight = beam.SectionHeightCm / 2.0;

        foreach (var along in new[] { beam.MaterialStart, beam.MaterialEnd })
        {
            foreach (var across in new[] { -halfWidth, halfWidth })
            {
                foreach (var up in new[] { -halfHeight, halfHeight })
                {
                    // beam.Width and beam.Height are scaled here as direction vectors, giving the
                    // 8 corners of the section box at both material ends.
                    yield return along + beam.Width * across + beam.Height * up;
                }
            }
        }
    }

    // ── gap ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Grows or shrinks a closed contour across its own lines, so the cut clears the picked
    /// geometry by the requested distance instead of running straight through it.
    ///
    /// The outline is rebuilt from line segments - each straight edge slides sideways and
    /// every corner is found where the two slid edges meet, so the cut stays square instead of
    /// being rounded. Arcs come out as lines; a circle has no corners to move and is returned
    /// untouched.
    ///
    /// A positive distance widens the loop, a negative one shrinks it. The loop is re-wound to
    /// face outward first, so the same sign always means "clear of the hole".
    /// </summary>
    private static void Offset(ContourLoop loop, double distanceCm)
    {
        // Fewer than three segments cannot enclose an area, so a lone circle or a two-piece loop
        // is returned without its gap.
        if (Math.Abs(distanceCm) < 1e-6 || loop.Segments.Count < 3)
        {
            return;
        }

        var vertices = new List<ContourPoint>();
        // Only segment starts are kept, so an arc kept as a curve turns into one straight edge in
        // the offset loop.
        foreach (var segment in loop.Segments)
        {
            vertices.Add(segment.Start);
        }

        // Shoelace: make the winding counter-clockwise, so "outward" is always away from the
        // picked geometry rather than whichever way the pick happened to follow it.
        if (SignedArea(vertices) < 0)
        {
            vertices.Reverse();
        }

        var count = vertices.Count;
        var offset = new List<ContourPoint>(count);

        for (int i = 0; i < count; i++)
        {
            // The indices wrap, so the first and last vertices each take their neighbours from the
            // other end of the loop.
            var before = vertices[(i - 1 + count) % count];
            var at = vertices[i];
            var after = vertices[(i + 1) % count];

            // The corner where the line before and the line after, each moved to the outside,
            // meet. A corner next to an edge with no length is left where it is.
            offset.Add(TryCorner(before, at, after, distanceCm, out var corner) ? corner : at);
        }

        loop.Segments.Clear();
        for (int i = 0; i < count; i++)
        {
            loop.Segments.Add(Line(offset[i], offset[(i + 1) % count]));
        }

        loop.Closed = true;
    }

    private static bool TryCorner(
        ContourPoint previous,
        ContourPoint current,
        ContourPoint next,
        double distanceCm,
        out ContourPoint corner)
    {
        corner = current;

        if (!TryOutward(previous, current, out var nu, out var nv) ||
            !TryOutward(current, next, out var ou, out var ov))
        {
            return false;
        }

        // A point and the direction of each slid edge; the corner is where they cross.
        var u1 = current.U + (nu * distanceCm);
        var v1 = current.V + (nv * distanceCm);
        var u2 = current.U + (ou * distanceCm);
        var v2 = current.V + (ov * distanceCm);

        var du1 = current.U - previous.U;
        var dv1 = current.V - previous.V;
        var du2 = next.U - current.U;
        var dv2 = next.V - current.V;

        // This is the 2D cross product of the two edge directions; zero means they are collinear
        // or run back on themselves.
        var denominator = (du1 * dv2) - (dv1 * du2);

        // The slid edges are parallel: take the vertex slid off the first edge.
        if (Math.Abs(denominator) < 1e-9)
        {
            corner = new ContourPoint(u1, v1);
            return true;
        }

        // t places the crossing on the first slid edge, measured from its slid copy of the current
        // vertex along edge 1.
        var t = ((u2 - u1) * dv2 - (v2 - v1) * du2) / denominator;

        corner = new ContourPoint(u1 + du1 * t, v1 + dv1 * t);
        return true;
    }

    /// <summary>
    /// The outward normal of the edge running from one vertex to the next, for a counter-clockwise
    /// loop. False for an edge with no length.
    /// </summary>
    private static bool TryOutward(ContourPoint from, ContourPoint to, out double u, out double v)
    {
        var du = to.U - from.U;
        var dv = to.V - from.V;
        var length = Math.Sqrt(du * du + dv * dv);

        if (length < 1e-9)
        {
            u = 0;
            v = 0;
            return false;
        }

        // Rotating an edge's direction -90 degrees points away from the inside of a
        // counter-clockwise loop.
        u = dv / length;
        v = -du / length;
        return true;
    }

    private static double SignedArea(IReadOnlyList<ContourPoint> points)
    {
        double area = 0;

        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            // The shoelace sum is positive for a counter-clockwise loop; the unit square
            // (0,0),(1,0),(1,1),(0,1) gives 1.
            area += (a.U * b.V) - (b.U * a.V);
        }

        return area / 2.0;
    }

    private static ContourSegment2d Line(ContourPoint from, ContourPoint to) => new()
    {
        Kind = ContourSegmentKind.Line,
        Start = from,
        End = to
    };

    // ── vectors ─────────────────────────────────────────────────────────

    private static V3 Centroid(IReadOnlyList<RawSegment> segments)
    {
        double x = 0, y = 0, z = 0;
        int n = 0;

        foreach (var segment in segments)
        {
            foreach (var point in segment.Strokes)
            {
                x += point.X;
                y += point.Y;
                z += point.Z;
                n++;
            }
        }

        return n == 0 ? new V3(0, 0, 0) : new V3(x / n, y / n, z / n);
    }

    private static V3 PerpendicularTo(V3 direction)
    {
        // The seed axis changes when the direction is nearly along X, so the cross product never
        // goes to zero.
        var seed = Math.Abs(direction.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
        return V3.Cross(direction, seed).Normalized();
    }

    private static V3 Move(Point point, Matrix? transform)
    {
        if (transform is not null)
        {
            // TransformBy changes the Point it is given, so the caller's Point object ends up in
            // assembly space.
            point.TransformBy(transform);
        }

        return V3.From(point);
    }

    private static V3 Direction(UnitVector vector, Matrix? transform)
    {
        var v = vector.AsVector();
        if (transform is not null)
        {
            v.TransformBy(transform);
        }

        // The result is normalized again after transforming, in case the occurrence matrix scales.
        return V3.From(v).Normalized();
    }

    private static Matrix? TryGetOccurrenceTransform(object entity)
    {
        try
        {
            ComponentOccurrence occurrence = ((dynamic)entity).ContainingOccurrence;
            return occurrence?.Transformation;
        }
        catch
        {
            return null;
        }
    }

    private static object Unwrap(object entity)
    {
        try
        {
            // A picked proxy hands back its NativeObject; this path is used for resolving the
            // geometry, and the transform has to come from the proxy.
            dynamic native = ((dynamic)entity).NativeObject;
            if (native != null)
            {
                return native;
            }
        }
        catch
        {
        }

        return entity;
    }

    /// <summary>One piece of the contour, as found on the part or in the sketch.</summary>
    private sealed class RawSegment
    {
        public V3 Start;
        public V3 End;
        public bool IsArc;
        public bool IsCircle;

        // Only meaningful when IsArc.
        public V3 Centre;
        public V3 ArcNormal;
        public double RadiusCm;
        public double SweepRad;

        /// <summary>
        /// A straight-line stand-in for the piece: Start and End for a straight edge, or a run
        /// of points along an arc or a circle. Kept for the fit and to decide the flat shape.
        /// </summary>
        public List<V3> Strokes = new();
    }
}
