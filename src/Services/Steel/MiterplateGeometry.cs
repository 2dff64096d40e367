using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Places plates where two members meet at an angle. Both plates, and each member's new length, are
/// worked out from one joint point.
/// </summary>
public static class MiterplateGeometry
{
    /// <summary>
    /// Two members pointing both ways along the same line meet in a straight
    /// line rather than a joint, and have no angle to miter.
    /// </summary>
    private const double MinimumOpeningDot = -0.999;

    /// <summary>
    /// Places a plate over two members that meet at an angle. The plate's face
    /// lies on the plane that bisects the angle the two members open towards.
    /// </summary>
    public static Result Compute(PlacedBeam first, PlacedBeam second, MiterplateOptions options)
    {
        // Either member being null is reported against "first".
        if (first == null || second == null) throw new ArgumentNullException(nameof(first));
        if (options?.Plate == null) throw new ArgumentNullException(nameof(options));

        var endplate = options.Plate;
        var thicknessCm = endplate.ThicknessMm / 10.0;
        if (thicknessCm <= 0) throw new InvalidOperationException("The plate thickness must be greater than zero.");

        FindMeetingEnds(first, second, out var firstAtStart, out var secondAtStart, out var joint);

        // Each direction is flipped so that it points towards the joint. A member whose start end
        // is at the joint arrives against its own Along.
        var firstArriving = firstAtStart ? -first.Along : first.Along;
        var secondArriving = secondAtStart ? -second.Along : second.Along;

        // A dot product below -0.999, about 177.4 degrees, means the members are almost in line.
        if (V3.Dot(firstArriving, secondArriving) < MinimumOpeningDot)
            throw new InvalidOperationException(
                "These two members run in line with each other, so there is no angle to miter. " +
                "Use an end plate instead.");

        // The difference of two unit vectors pointing into the joint is normal to the plane that
        // bisects the angle between them.
        var normal = (firstArriving - secondArriving).Normalized();
        if (normal.Length < 1e-6)
            throw new InvalidOperationException("The bisector between these members could not be found.");

        if (options.ForceAngle)
        {
            // Turns the first member's direction by the typed angle about the
            // axis both members span, and uses that as the plate normal.
            var hingeAxis = V3.Cross(firstArriving, secondArriving).Normalized();
            // When the two directions are parallel there is no hinge axis, so the bisector normal
            // is kept as it is.
            if (hingeAxis.Length > 1e-6)
                normal = V3.Rotate(firstArriving, hingeAxis, options.AngleDeg * Math.PI / 180.0).Normalized();
        }

        var gapCm = endplate.GapMm / 10.0;

        var firstPlacement = BuildSide(first, firstArriving, firstAtStart, joint, normal, options, gapCm, 0);

        EndplatePlacement secondPlacement = null;
        if (endplate.DoublePlate)
        {
            // The second plate sits on the opposite side against the joint, so just the gap lies
            // between the two plates.
            secondPlacement = BuildSide(second, secondArriving, secondAtStart, joint, -normal, options, gapCm, -gapCm);
            // The bolts clamp both plates and the gap, their heads on the second plate's outer face.
            firstPlacement.ExtraGripCm = thicknessCm + gapCm;
            firstPlacement.BoltHeadAtCm = -(thicknessCm + gapCm);
        }

        // Identical plates share the first plate's bounds; only the transform
        // of the second one differs.
        if (secondPlacement != null && options.PlatesAreIdentical)
        {
            secondPlacement.MinXCm = firstPlacement.MinXCm;
            secondPlacement.MaxXCm = firstPlacement.MaxXCm;
            secondPlacement.MinYCm = firstPlacement.MinYCm;
            secondPlacement.MaxYCm = firstPlacement.MaxYCm;
            // The holes are laid out again because the bounds have just changed.
            EndplateGeometry.FillHoles(secondPlacement, endplate);
        }

        return new Result
        {
            First = firstPlacement,
            Second = secondPlacement,
        };
    }

    private static EndplatePlacement BuildSide(PlacedBeam beam, V3 arriving, bool atStart,
        V3 joint, V3 normal, MiterplateOptions options, double gapCm, double acrossCm)
    {
        var endplate = options.Plate;
        var thicknessCm = endplate.ThicknessMm / 10.0;

        // Facing back against the direction the member arrives from.
        var plateNormal = V3.Dot(normal, arriving) > 0 ? -normal : normal;

        var planeX = V3.Cross(arriving, plateNormal).Normalized();
        // The fallbacks run in order: the cross product, then the projected beam width, then any
        // perpendicular. Each one is used only when the one before it comes out as a zero vector.
        if (planeX.Length < 1e-6)
            planeX = V3.ProjectOntoPlane(beam.Width, plateNormal).Normalized();
        if (planeX.Length < 1e-6)
            planeX = V3.AnyPerpendicular(plateNormal);
        var planeY = V3.Cross(plateNormal, planeX).Normalized();

        if (Math.Abs(endplate.RotationDeg) > 1e-6)
        {
            var rotation = endplate.RotationDeg * Math.PI / 180.0;
            planeX = V3.Rotate(planeX, plateNormal, rotation).Normalized();
            planeY = V3.Rotate(planeY, plateNormal, rotation).Normalized();
        }

        GetCutHalfExtents(
            beam, arriving, plateNormal, planeX, planeY,
            out var halfXCm, out var halfYCm);

        // The plate's inner face starts at the joint, pushed out along the plate normal by the gap;
        // the second plate takes the gap back and lies against the joint.
        var plateOrigin = joint + plateNormal * (gapCm + acrossCm);

        var placement = new EndplatePlacement
        {
            ThicknessCm = thicknessCm,
            GapCm = gapCm,
            ShortenAtStart = atStart,
            MinXCm = -halfXCm - endplate.LeftDistanceMm / 10.0,
            MaxXCm = halfXCm + endplate.RightDistanceMm / 10.0,
            MinYCm = -halfYCm - endplate.LowerDistanceMm / 10.0,
            MaxYCm = halfYCm + endplate.UpperDistanceMm / 10.0,
            HoleRadiusCm = endplate.HoleDiameterMm / 20.0,
            PrimaryTransform = BuildTransform(plateOrigin, planeX, planeY, plateNormal),
        };
        EndplateGeometry.FillHoles(placement, endplate);

        // The length from the member's far end to the plate's outer face,
        // measured along the member.
        var farEnd = atStart ? beam.MaterialEnd : beam.MaterialStart;
        var plateFace = plateOrigin + plateNormal * thicknessCm;
        // The cosine between the member and the plate normal. Dividing by it turns the distance
        // from the far end to the plate face into a length along the member.
        var axisDotNormal = V3.Dot(arriving, plateNormal);
        placement.NewBeamLengthCm = Math.Abs(axisDotNormal) < 1e-9
            ? beam.LengthCm
            : V3.Dot(plateFace - farEnd, plateNormal) / axisDotNormal;

        if (placement.NewBeamLengthCm <= 0.1)
            throw new InvalidOperationException(
                "The plate would consume the whole member. Check the gap and thickness.");

        return placement;
    }

    /// <summary>
    /// Gets how far the member's cross-section reaches along the plate's own
    /// axes when it is cut by the plate plane at an angle.
    /// </summary>
    private static void GetCutHalfExtents(PlacedBeam beam, V3 arriving, V3 plateNormal,
        V3 planeX, V3 planeY, out double halfXCm, out double halfYCm)
    {
        var halfWidthCm = beam.SectionWidthCm / 2.0;
        var halfHeightCm = beam.SectionHeightCm / 2.0;
        var axisDotNormal = V3.Dot(arriving, plateNormal);

        double Shear(V3 sectionAxis, V3 plateAxis)
        {
            var alongSection = V3.Dot(sectionAxis, plateAxis);
            if (Math.Abs(axisDotNormal) < 1e-9) return alongSection;
            // This projects a section axis onto the cut plane along the member's direction, so a
            // slanted cut stretches the reach. At 45 degrees, a height axis lying in the tilt
            // plane reaches about 1.41 times as far.
            return alongSection - V3.Dot(sectionAxis, plateNormal) * V3.Dot(arriving, plateAxis) / axisDotNormal;
        }

        // The sum of absolute values gives the bounding half-extent of the rectangular section
        // once it is rotated and sheared.
        halfXCm = Math.Abs(Shear(beam.Width, planeX)) * halfWidthCm
                + Math.Abs(Shear(beam.Height, planeX)) * halfHeightCm;
        halfYCm = Math.Abs(Shear(beam.Width, planeY)) * halfWidthCm
                + Math.Abs(Shear(beam.Height, planeY)) * halfHeightCm;
    }

    /// <summary>
    /// Picks the ends of the two members that actually meet, by testing every pairing
    /// and keeping the closest one. The joint is the midpoint between those ends.
    /// </summary>
    private static void FindMeetingEnds(PlacedBeam first, PlacedBeam second,
        out bool firstAtStart, out bool secondAtStart, out V3 joint)
    {
        firstAtStart = true;
        secondAtStart = true;

        var gap = double.MaxValue;
        V3 firstEnd = first.MaterialStart, secondEnd = second.MaterialStart;

        var firstCorners = new[] { (first.MaterialStart, true), (first.MaterialEnd, false) };
        var secondCorners = new[] { (second.MaterialStart, true), (second.MaterialEnd, false) };

        foreach (var a in firstCorners)
            foreach (var b in secondCorners)
            {
                var d = (a.Item1 - b.Item1).Length;
                // Only a strictly shorter distance replaces the pairing, so when distances tie the
                // earlier pairing is kept.
                if (d >= gap) continue;

                gap = d;
                firstAtStart = a.Item2;
                secondAtStart = b.Item2;
                firstEnd = a.Item1;
                secondEnd = b.Item1;
            }

        joint = (firstEnd + secondEnd) * 0.5;
    }

    private static Inventor.Matrix BuildTransform(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
    {
        var transient = AddInContext.App.TransientGeometry;
        var transform = transient.CreateMatrix();
        transform.SetCoordinateSystem(
            transient.CreatePoint(origin.X, origin.Y, origin.Z),
            transient.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
            transient.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
            transient.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));
        return transform;
    }

    /// <summary>
    /// The plate placed on the first member and, for a double plate, the one
    /// placed on the second.
    /// </summary>
    public sealed class Result
    {
        public EndplatePlacement First { get; set; }
        public EndplatePlacement Second { get; set; }
    }
}
