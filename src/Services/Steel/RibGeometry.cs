using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public static class RibGeometry
{
    /// <summary>
    /// A larger tilt would lay the rib close to flat along the member.
    /// </summary>
    private const double MaxTiltDeg = 80.0;

    /// <summary>
    /// Whether a profile has a pocket between two flanges that a rib can fit into.
    /// </summary>
    public static bool IsSupported(SteelProfileSectionType sectionType)
        => sectionType == SteelProfileSectionType.I
        || sectionType == SteelProfileSectionType.U;

    /// <summary>
    /// Computes ribs on a beam without a reference direction.
    /// </summary>
    public static IReadOnlyList<EndplatePlacement> Compute(
        PlacedBeam beam, double? referenceAlongCm, RibOptions options)
        => Compute(beam, referenceAlongCm, null, options);

    /// <summary>
    /// <paramref name="referenceDirection"/> is only used when the ribbing angle is
    /// taken "along colinear beam", and is ignored otherwise.
    /// </summary>
    public static IReadOnlyList<EndplatePlacement> Compute(
        PlacedBeam beam, double? referenceAlongCm, V3? referenceDirection, RibOptions options)
    {
        if (beam == null) throw new ArgumentNullException(nameof(beam));
        if (options == null) throw new ArgumentNullException(nameof(options));

        if (!IsSupported(beam.Family.SectionType))
            throw new InvalidOperationException(
                "Ribs go inside open profiles. This member is a " +
                $"{beam.Family.SectionType}, which has no pocket to stiffen.");

        var thicknessCm = options.ThicknessMm / 10.0;
        if (thicknessCm <= 0) throw new InvalidOperationException("The rib thickness must be greater than zero.");

        var size = beam.Size;
        // Profile sizes are given in millimetres and converted to centimetres here.
        var webCm = size.Tw / 10.0;
        var flangeCm = size.Tf / 10.0;
        var topCm = (size.H / 10.0) / 2.0;
        var halfWidthCm = (size.B / 10.0) / 2.0;

        // The inner faces of the two flanges, each stepped in by its gap.
        var topFaceCm = topCm - flangeCm - options.GapTopFlangeMm / 10.0;
        // Height is measured from the section centre, so with H = 200, tf = 10 and no gaps the
        // faces sit at +9 cm and -9 cm.
        var bottomFaceCm = -topCm + flangeCm + options.GapBottomFlangeMm / 10.0;
        var pocketCm = topFaceCm - bottomFaceCm;
        if (pocketCm <= 0.1)
            throw new InvalidOperationException("The flange gaps leave no room for a rib in this profile.");

        // A half rib keeps to one of the two flanges, reaching only part of
        // the way across the pocket.
        if (options.Type != RibType.Full)
        {
            // A height across the pocket. When no manual height is given it defaults to half the
            // pocket.
            var heightWanted = options.ManualHeight && options.HeightMm > 0
                ? options.HeightMm / 10.0
                : pocketCm / 2.0;

            if (heightWanted <= 0.05)
                throw new InvalidOperationException("The rib height leaves nothing to place.");
            // A height that leaves less than 0.1 mm of pocket uncovered is refused.
            if (heightWanted >= pocketCm - 0.01)
                throw new InvalidOperationException(
                    $"A height of {Math.Round(heightWanted * 10.0, 1)} mm fills the whole pocket " +
                    $"({Math.Round(pocketCm * 10.0, 1)} mm). Use a full rib instead.");

            // Only one face is moved, so the rib stays against the chosen flange.
            if (options.HalfAtTop) bottomFaceCm = topFaceCm - heightWanted;
            else topFaceCm = bottomFaceCm + heightWanted;
        }

        var widthCm = options.ManualWidth
            ? options.WidthMm / 10.0
            : halfWidthCm - (webCm / 2.0);

        if (widthCm <= 0.05)
            throw new InvalidOperationException("The rib width leaves nothing to place.");

        // With no picked reference the rib goes at mid-length, and the extra offset is added after
        // that.
        var alongCm = (referenceAlongCm ?? beam.LengthCm / 2.0) + options.AdditionalOffsetMm / 10.0;
        if (alongCm < 0 || alongCm > beam.LengthCm)
            throw new InvalidOperationException(
                $"That offset puts the rib {Math.Round(alongCm * 10.0, 1)} mm along " +
                $"a member only {Math.Round(beam.LengthCm * 10.0, 1)} mm long.");

        // The rib's own coordinate system:
        //   x = the member's width, y = the member's height, z = along the member
        var spine = beam.MaterialStart + beam.Along * alongCm;
        var alongAxis = beam.Along.Normalized();
        var widthAxis = beam.Width.Normalized();
        var heightAxis = beam.Height.Normalized();

        // The switch only flips the typed angle; the colinear angle is added afterwards without
        // being flipped.
        var tiltDeg = options.TiltAngleDeg * (options.SwitchTiltDirection ? -1 : 1);

        // Adds the angle the member leans from the picked reference line.
        if (options.ColinearAlignment)
            tiltDeg += ColinearTiltDeg(beam, referenceDirection);

        if (Math.Abs(tiltDeg) > MaxTiltDeg)
            throw new InvalidOperationException(
                $"A tilt of {Math.Round(tiltDeg, 1)} degrees lays the rib along the member. " +
                $"Keep it under {MaxTiltDeg}.");

        if (Math.Abs(tiltDeg) > 0.01)
        {
            // Tilted about the profile's own width axis.
            var tilt = tiltDeg * Math.PI / 180.0;
            // The width axis is left alone, so the rib's x axis still spans the flange.
            alongAxis = V3.Rotate(alongAxis, widthAxis, tilt).Normalized();
            heightAxis = V3.Rotate(heightAxis, widthAxis, tilt).Normalized();
        }

        // Where the rib's thickness sits relative to the chosen point along
        // the member.
        double axialOffsetCm;
        switch (options.Offset)
        {
            case RibOffset.FlushBefore:
                // Before and after are measured along the tilted axis. The default centres the
                // thickness on the chosen point.
                axialOffsetCm = -thicknessCm; break;
            case RibOffset.FlushAfter:
                axialOffsetCm = 0; break;
            default:
                axialOffsetCm = -thicknessCm / 2.0; break;
        }

        var placements = new List<EndplatePlacement>();
        var sides = beam.Family.SectionType == SteelProfileSectionType.U
            ? new[] { 1 }
            : options.SingleRib ? new[] { options.UseOtherSide ? -1 : 1 } : new[] { 1, -1 };

        var cornerCm = options.ManualRadius
            ? Math.Max(0.0, options.RadiusMm / 10.0)
            : Math.Max(0.0, size.R / 10.0);
        var bevelCm = Math.Max(0.0, options.BevelMm / 10.0);

        foreach (var side in sides)
        {
            var innerCm = webCm / 2.0;
            var outerCm = innerCm + widthCm;

            var placement = new EndplatePlacement
            {
                ThicknessCm = thicknessCm,
                GapCm = 0,
                ShortenAtStart = false,
                MinXCm = side > 0 ? innerCm : -outerCm,
                MaxXCm = side > 0 ? outerCm : -innerCm,
                MinYCm = bottomFaceCm,
                MaxYCm = topFaceCm,
                HoleRadiusCm = 0,
                PrimaryTransform = BuildTransform(
                    spine + alongAxis * axialOffsetCm, widthAxis, heightAxis, alongAxis),
                NewBeamLengthCm = beam.LengthCm,
            };

            ShapeRib(placement, side > 0, innerCm, outerCm, cornerCm, bevelCm, options);
            placements.Add(placement);
        }

        return placements;
    }

    /// <summary>
    /// The angle a member leans from the reference direction, measured in the
    /// plane of its length and height. A member drawn pointing the other way
    /// is folded back into ±90°.
    /// </summary>
    private static double ColinearTiltDeg(PlacedBeam beam, V3? referenceDirection)
    {
        if (referenceDirection == null) return 0;
        var reference = referenceDirection.Value;
        if (reference.Length < 1e-9) return 0;
        reference = reference.Normalized();

        var member = beam.Along.Normalized();
        var across = beam.Height.Normalized();

        var alongDot = V3.Dot(member, reference);
        var acrossDot = V3.Dot(across, reference);
        if (Math.Abs(alongDot) < 1e-9 && Math.Abs(acrossDot) < 1e-9) return 0;

        // Atan2 of (along, across) gives 0 when the reference lies along the member's height and
        // ±90 when it lies along the member.
        var degrees = Math.Atan2(alongDot, acrossDot) * 180.0 / Math.PI;
        // Folding by 180 degrees makes a reference that points the opposite way give the same
        // tilt.
        if (degrees > 90) degrees -= 180;
        if (degrees < -90) degrees += 180;
        return degrees;
    }

    /// <summary>
    /// Writes the rib's outline in its own plane coordinates, with its corner
    /// radius, bevels and any slant.
    /// </summary>
    private static void ShapeRib(EndplatePlacement placement, bool positiveSide,
        double innerCm, double outerCm, double cornerCm, double bevelCm, RibOptions options)
    {
        var slanted = options.Type == RibType.HalfSlanted;
        // With no corner, no bevel and no slant the outline lists are cleared, so the plain
        // rectangle of the bounds is used.
        if (cornerCm <= 0.05 && bevelCm <= 0.05 && !slanted)
        {
            placement.Outline.Clear();
            placement.OutlineSteps.Clear();
            return;
        }

        var inX = positiveSide ? innerCm : -innerCm;
        var outX = positiveSide ? outerCm : -outerCm;
        PlateOutline.CornerShape corner;
        switch (options.CornerType)
        {
            case RibCorner.Radius:
                corner = PlateOutline.CornerShape.Radius; break;
            case RibCorner.ReliefHole:
                corner = PlateOutline.CornerShape.ReliefHole; break;
            default:
                corner = PlateOutline.CornerShape.Chamfer; break;
        }

        if (!slanted)
        {
            PlateOutline.Write(placement,
                new PlateOutline.Corner(inX, placement.MinYCm, cornerCm, corner),
                new PlateOutline.Corner(outX, placement.MinYCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(outX, placement.MaxYCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(inX, placement.MaxYCm, cornerCm, corner));
            return;
        }

        // A slanted half rib drops one outer corner by the slant drop, or by
        // half the pocket when none is given.
        var pocketCm = placement.MaxYCm - placement.MinYCm;
        var dropCm = options.SlantDropMm > 0
            ? Math.Min(options.SlantDropMm / 10.0, pocketCm * 0.9)
            : pocketCm / 2.0;

        // The drop is on the outer corner away from the flange the rib keeps to, so the rib tapers
        // towards the open side.
        if (options.HalfAtTop)
            PlateOutline.Write(placement,
                new PlateOutline.Corner(inX, placement.MinYCm, cornerCm, corner),
                new PlateOutline.Corner(outX, placement.MinYCm + dropCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(outX, placement.MaxYCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(inX, placement.MaxYCm, cornerCm, corner));
        else
            PlateOutline.Write(placement,
                new PlateOutline.Corner(inX, placement.MinYCm, cornerCm, corner),
                new PlateOutline.Corner(outX, placement.MinYCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(outX, placement.MaxYCm - dropCm, bevelCm, PlateOutline.CornerShape.Chamfer),
                new PlateOutline.Corner(inX, placement.MaxYCm, cornerCm, corner));
    }

    /// <summary>
    /// Where along a member a picked edge lies, measured from the member's
    /// start to the middle of the edge's bounding box.
    /// </summary>
    public static double? MeasureAlong(PlacedBeam beam, Edge edge)
    {
        if (beam == null || edge == null) return null;
        try
        {
            var box = edge.Evaluator.RangeBox;
            var mid = new V3(
                (box.MinPoint.X + box.MaxPoint.X) / 2.0,
                (box.MinPoint.Y + box.MaxPoint.Y) / 2.0,
                (box.MinPoint.Z + box.MaxPoint.Z) / 2.0);
            // This assumes Along is a unit vector, so the dot product is in centimetres. The
            // bounding-box centre stands in for the edge's midpoint.
            return V3.Dot(mid - beam.MaterialStart, beam.Along);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The direction a picked edge runs, for measuring the colinear ribbing angle
    /// against, built from its two end vertices.
    /// </summary>
    public static V3? MeasureDirection(PlacedBeam beam, Edge edge)
    {
        if (beam == null || edge == null) return null;
        try
        {
            var startVertex = edge.StartVertex;
            var stopVertex = edge.StopVertex;
            if (startVertex == null || stopVertex == null) return null;

            var direction = V3.From(stopVertex.Point) - V3.From(startVertex.Point);
            // A closed edge has coincident end vertices and gives no direction.
            return direction.Length < 1e-9 ? (V3?)null : direction.Normalized();
        }
        catch
        {
            return null;
        }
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
}
