using System;
using System.Collections.Generic;
using System.Linq;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using Matrix = Inventor.Matrix;

namespace GalnoNia.Services.Steel;

/// <summary>
/// An angle cleat between two square faces, as a single angle or as a pair straddling the
/// first member, with a hole pattern on each bolted leg.
/// </summary>
public static class AngularConnectionGeometry
{
    /// <summary>
    /// How far, in degrees, the two faces may be off square.
    /// </summary>
    private const double SquareToleranceDeg = 1;

    /// <summary>
    /// Computes the placement of the cleat, or of both cleats of a pair, with the hole
    /// pattern of each bolted leg.
    /// </summary>
    public static List<AnglePlacement> Compute(Face? firstFace, Face? secondFace, AngularConnectionOptions options,
        PlacedBeam? firstMember, PlacedBeam? secondMember, SteelProfileFamily family, SteelProfileSize size)
    {
        // The face checks come after this, so a null options reports as an argument fault, not as
        // a picking fault.
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (firstFace is null || secondFace is null)
        {
            throw new InvalidOperationException("Pick a face for each side of the connection.");
        }

        // Only a profile with both legs and a thickness can seat on two faces; any other family
        // has a zero in one of these.
        if (size.LegA <= 0.0 || size.LegB <= 0.0 || size.T <= 0.0)
        {
            throw new InvalidOperationException("That profile is not an angle, so it has no legs to seat on the two faces.");
        }

        if (!FaceGeometry.TryOutward(firstFace, out V3 firstNormal, out V3 firstRoot) ||
            !FaceGeometry.TryOutward(secondFace, out V3 secondNormal, out V3 secondRoot))
        {
            throw new InvalidOperationException("Both faces of an angle connection must be flat.");
        }

        V3 reference = FaceCentre(firstFace, firstRoot);
        // Taking the absolute value makes a face and its reverse count alike. For perpendicular
        // normals cosine is 0, acos gives 90 and angleDeg is 0; at cosine 0.05 acos is about 87.1
        // degrees, so angleDeg is 2.9 and the faces are refused.
        double cosine = Math.Abs(V3.Dot(firstNormal, secondNormal));
        double angleDeg = Math.Abs(90.0 - Math.Acos(Math.Min(1.0, cosine)) * 180.0 / Math.PI);
        if (angleDeg > SquareToleranceDeg)
        {
            // grazing is the real angle between the faces, so below 1 degree they are treated as
            // parallel rather than skewed.
            double grazing = 90.0 - angleDeg;
            throw new InvalidOperationException(grazing < 1.0
                ? "These two faces are parallel, so they never make a corner for a cleat."
                : "An angle cleat has square legs, and these two faces are " + grazing.ToString("0.#") +
                  " degrees apart. Pick two faces at right angles.");
        }

        // SidesFlipped swaps which face leg A sits on.
        V3 alongSecond = (secondNormal - firstNormal * V3.Dot(firstNormal, secondNormal)).Normalized();
        // A flip swaps the two in-plane axes, and axis Z still follows from their cross product,
        // so the frame stays right-handed.
        bool flipped = options.SidesFlipped;
        V3 alongFirst = flipped ? firstNormal : alongSecond;
        V3 standingOff = flipped ? alongSecond : firstNormal;
        V3 outOfTheCorner = V3.Cross(alongFirst, standingOff).Normalized();
        // A short projected vector means the normals were nearly parallel and Normalized had
        // almost nothing to scale.
        if (alongSecond.Length < 0.5 || outOfTheCorner.Length < 0.5)
        {
            throw new InvalidOperationException("These two faces are parallel, so they never make a corner for a cleat.");
        }

        BeamGeometryHelper.AngleLegs(size, out double legAMm, out double legBMm);
        // Sizes are in mm and the API works in cm; dividing by 20 gives half a leg in cm, so a 100
        // mm leg gives 5 cm.
        double halfACm = legAMm / 20.0;
        double halfBCm = legBMm / 20.0;
        double legCm = size.T / 10.0;
        // Run before the corner is found, so a zero-length cleat is refused without touching the
        // faces.
        double lengthCm = RequiredLength(options);
        // The face centre picks one point on the line where the planes meet, so the cleat sits
        // level with the middle of the first face.
        V3 corner = PlanesCross(reference, firstRoot, firstNormal, secondRoot, secondNormal);

        double throughFirst = ThicknessThrough(firstFace, firstRoot, firstNormal, firstMember);
        // The bolts grip only the wall behind each face: for a flange face that is the flange, not
        // the whole section.
        double wallFirst = GussetGeometry.ThicknessBehind(firstFace, firstNormal, firstRoot);
        double wallSecond = GussetGeometry.ThicknessBehind(secondFace, secondNormal, secondRoot);

        // The offsets are in mm along the cleat's own axes, so SidesFlipped also swaps what X and
        // Y mean.
        V3 offset = alongFirst * (options.OffsetXMm / 10.0)
                    + standingOff * (options.OffsetYMm / 10.0)
                    + outOfTheCorner * (options.OffsetZMm / 10.0);

        var placements = new List<AnglePlacement>
        {
            BuildCleat(corner: corner,
                axisX: alongFirst, axisY: standingOff, axisZ: outOfTheCorner,
                offset: offset,
                halfACm: halfACm, halfBCm: halfBCm, legCm: legCm, lengthCm: lengthCm, options: options,
                family: family, size: size, wallFirst: wallFirst, wallSecond: wallSecond,
                firstAlongX: flipped, doubled: !options.SingleAngle)
        };

        if (!options.SingleAngle)
        {
            // A pair has to reach across the first member, and needs its thickness to know how far.
            if (throughFirst <= 0.01)
            {
                throw new InvalidOperationException("A pair of cleats has to straddle the first member, and its " +
                    "thickness could not be measured. Use a single angle, or pick a face on a beam created with GalnoNia.");
            }

            // The second piece sits on the far side of the first member, mirrored.
            V3 pairCorner = corner - firstNormal * throughFirst;
            // Flipping axis Z and one in-plane axis mirrors the frame while keeping it
            // right-handed.
            placements.Add(BuildCleat(corner: pairCorner,
                axisX: flipped ? -alongFirst : alongFirst,
                axisY: flipped ? standingOff : -standingOff,
                axisZ: -outOfTheCorner,
                offset: offset,
                halfACm: halfACm, halfBCm: halfBCm, legCm: legCm, lengthCm: lengthCm, options: options,
                family: family, size: size,
                wallFirst: wallFirst, wallSecond: wallSecond,
                firstAlongX: flipped, doubled: true));
        }

        return placements;
    }

    /// <summary>One preview body per placement; a placement whose body cannot be built is skipped.</summary>
    public static IEnumerable<SurfaceBody> PreviewBodies(IEnumerable<AnglePlacement>? placements)
    {
        if (placements is null)
        {
            yield break;
        }

        foreach (AnglePlacement placement in placements)
        {
            // A body that fails to build or transform is dropped and the rest are still returned,
            // so one bad placement never stops the preview.
            SurfaceBody? body = null;

            try
            {
                body = BeamPreviewBodyBuilder.Create(placement.Family, placement.Size, placement.LengthCm);
                if (body is not null)
                {
                    AddInContext.App.TransientBRep.Transform(body, placement.Transform);
                }
            }
            catch
            {
                body = null;
            }

            if (body is not null)
            {
                yield return body;
            }
        }
    }

    private static AnglePlacement BuildCleat(V3 corner, V3 axisX, V3 axisY, V3 axisZ,
        V3 offset, double halfACm, double halfBCm, double legCm, double lengthCm,
        AngularConnectionOptions options, SteelProfileFamily family, SteelProfileSize size,
        double wallFirst, double wallSecond, bool firstAlongX, bool doubled)
    {
        // The extrusion is centred on the corner along its length.
        V3 origin = corner
                    + axisY * halfBCm
                    + axisX * halfACm
                    + axisZ * (-lengthCm / 2.0)
                    + offset;

        var placement = new AnglePlacement
        {
            Transform = Frame(origin, axisX, axisY, axisZ),
            LengthCm = lengthCm,
            Family = family,
            Size = size,
            HalfACm = halfACm,
            HalfBCm = halfBCm,
            LegThicknessCm = legCm
        };

        V3 firstLeg = firstAlongX ? axisX : axisY;
        V3 secondLeg = firstAlongX ? axisY : axisX;
        double firstHalf = firstAlongX ? halfACm : halfBCm;
        double secondHalf = firstAlongX ? halfBCm : halfACm;

        if (!options.First.Welded)
        {
            // The first side's bolts pass through this leg and the first member's wall, and through
            // the mirrored leg too when the cleat is a pair.
            double grip = legCm + wallFirst + (doubled ? legCm : 0);
            placement.FirstSide = Pattern(options.First,
                origin + firstLeg * (-firstHalf + legCm),
                patternX: firstAlongX ? axisZ : secondLeg,
                patternY: firstAlongX ? secondLeg : axisZ,
                boltAxis: -firstLeg,
                acrossHalfCm: secondHalf,
                acrossInnerCm: -secondHalf + legCm,
                lengthCm: lengthCm, gripCm: grip, rowsAcrossFirst: !firstAlongX, sideName: "first");
            placement.FirstDrill = DrillFrame(firstAlongX, firstHalf, legCm);
        }

        if (!options.Second.Welded)
        {
            placement.SecondSide = Pattern(options.Second,
                origin + secondLeg * (-secondHalf + legCm),
                patternX: firstAlongX ? firstLeg : axisZ,
                patternY: firstAlongX ? axisZ : firstLeg,
                boltAxis: -secondLeg,
                acrossHalfCm: firstHalf,
                acrossInnerCm: -firstHalf + legCm,
                lengthCm: lengthCm, gripCm: legCm + wallSecond, rowsAcrossFirst: firstAlongX,
                sideName: "second");
            placement.SecondDrill = DrillFrame(!firstAlongX, secondHalf, legCm);
        }

        return placement;
    }

    /// <summary>
    /// A frame in the cleat's own coordinates, a leg-thickness in from one leg's outer edge.
    /// </summary>
    private static Matrix DrillFrame(bool alongX, double halfOffCm, double legCm)
    {
        return alongX
            ? LocalFrame(new V3(-halfOffCm + legCm, 0, 0), new V3(0, 0, 1), new V3(0, 1, 0), new V3(-1, 0, 0))
            : LocalFrame(new V3(0, -halfOffCm + legCm, 0), new V3(1, 0, 0), new V3(0, 0, 1), new V3(0, -1, 0));
    }

    /// <summary>
    /// The hole pattern on one leg. Rows lie across the leg between <paramref name="acrossInnerCm"/>
    /// and <paramref name="acrossHalfCm"/>; columns run along the cleat's length.
    /// </summary>
    private static EndplatePlacement Pattern(AngularSideOptions side, V3 origin, V3 patternX, V3 patternY,
        V3 boltAxis, double acrossHalfCm, double acrossInnerCm, double lengthCm, double gripCm,
        bool rowsAcrossFirst, string sideName)
    {
        // Zero or negative counts become one, so every bolted leg gets at least one hole.
        int rows = Math.Max(1, side.RowCount);
        int columns = Math.Max(1, side.ColumnCount);
        double rowSpacing = side.RowDistanceMm / 10.0;
        double columnSpacing = side.ColumnDistanceMm / 10.0;
        double holeRadius = side.HoleDiameterMm / 2.0 / 10.0;
        TransientGeometry geometry = AddInContext.App.TransientGeometry;

        var placement = new EndplatePlacement
        {
            PrimaryTransform = Frame(origin, patternX, patternY, boltAxis),
            HoleRadiusCm = holeRadius,
            ThicknessCm = gripCm,
            // The extents follow the hole coordinates below: across the leg on X when the rows
            // lie across the first axis, along the length otherwise.
            MinXCm = rowsAcrossFirst ? -acrossHalfCm : 0,
            MaxXCm = rowsAcrossFirst ? acrossHalfCm : lengthCm,
            MinYCm = rowsAcrossFirst ? 0 : -acrossHalfCm,
            MaxYCm = rowsAcrossFirst ? lengthCm : acrossHalfCm
        };

        double gaugeFromHeelCm = side.GaugeFromHeelMm / 10.0;
        for (int r = 0; r < rows; r++)
        {
            // A gauge above 1e-3 cm counts rows from the heel edge; otherwise rows are centred.
            // Three centred rows 6 cm apart sit at -6, 0 and 6.
            double across = gaugeFromHeelCm > 1e-3
                ? -acrossHalfCm + gaugeFromHeelCm + r * rowSpacing
                : (r - (rows - 1) / 2.0) * rowSpacing;
            // Each hole, radius included, must lie between the inner face of the other leg and the
            // outer edge; otherwise placing fails instead of cutting past the edge.
            if (across - holeRadius < acrossInnerCm || across + holeRadius > acrossHalfCm)
            {
                throw new InvalidOperationException("The " + sideName + " side's rows do not fit on the leg: " +
                    rows + " rows at " + side.RowDistanceMm.ToString("0.#") + " mm" +
                    (gaugeFromHeelCm > 1e-3 ? " from a gauge of " + side.GaugeFromHeelMm.ToString("0.#") + " mm" : string.Empty) +
                    " reach past the edge of the angle. Use fewer rows, a smaller spacing, or a bigger angle.");
            }

            for (int c = 0; c < columns; c++)
            {
                // Columns are centred on the length: length 20 with 2 columns 8 cm apart gives 6
                // and 14.
                double along = lengthCm / 2.0 + (c - (columns - 1) / 2.0) * columnSpacing;
                // Which of the two in-plane axes holds the rows depends on which leg the pattern
                // is on, so the coordinates are swapped to match.
                placement.HoleCentres.Add(rowsAcrossFirst ? geometry.CreatePoint2d(across, along) : geometry.CreatePoint2d(along, across));
            }
        }

        return placement;
    }

    private static double RequiredLength(AngularConnectionOptions options)
    {
        double length = options.WidthMm / 10.0;
        foreach (AngularSideOptions side in new[] { options.First, options.Second })
        {
            if (!side.Welded)
            {
                // Each bolted side needs its column span plus an edge distance at each end: 3
                // columns at 70 mm and 30 mm to the edge give 14 + 6 = 20 cm.
                double pattern = (Math.Max(1, side.ColumnCount) - 1) * (side.ColumnDistanceMm / 10.0) + 2 * (side.ToEdgeMm / 10.0);
                length = Math.Max(length, pattern);
            }
        }

        // Below 0.1 cm the cleat has no real length; a zero width with only welded sides ends
        // here.
        if (length <= 0.1)
        {
            throw new InvalidOperationException("The cleat has no length. Set a width.");
        }

        return length;
    }

    /// <summary>
    /// The point on the line where the two planes meet that lies nearest to <paramref name="near"/>.
    /// </summary>
    private static V3 PlanesCross(V3 near, V3 root1, V3 n1, V3 root2, V3 n2)
    {
        double dot12 = V3.Dot(n1, n2);
        double d1 = -V3.Dot(near - root1, n1);
        double d2 = -V3.Dot(near - root2, n2);
        // The two normals are unit length, so denom is sin² of their angle and goes to zero for
        // parallel planes.
        double denom = 1 - dot12 * dot12;
        if (Math.Abs(denom) < 1e-9)
        {
            throw new InvalidOperationException("These two faces are parallel, so they never make a corner for a cleat.");
        }

        // Solves for the smallest step along n1 and n2 that puts near on both planes at once.
        double t1 = (d1 - dot12 * d2) / denom;
        double t2 = (d2 - dot12 * d1) / denom;
        return near + n1 * t1 + n2 * t2;
    }

    /// <summary>
    /// The member's thickness along the face's normal: twice the distance from its material start
    /// when the member is known and runs across the normal, otherwise the extent of the face's
    /// body range box along that normal. Zero when neither can be read.
    /// </summary>
    private static double ThicknessThrough(Face face, V3 root, V3 normal, PlacedBeam? member)
    {
        // Half the thickness is only read from the member when the face's normal is nearly square
        // to the member's run, as with a flange or web face.
        if (member is not null && Math.Abs(V3.Dot(normal, member.Along)) < 0.1)
        {
            double half = Math.Abs(V3.Dot(root - member.MaterialStart, normal));
            if (half > 0.01)
            {
                return half * 2.0;
            }
        }

        try
        {
            Box box = face.SurfaceBody.RangeBox;
            V3 p1 = V3.From(box.MinPoint);
            V3 p2 = V3.From(box.MaxPoint);
            double min = double.MaxValue;
            double max = double.MinValue;
            // All eight corners of the box are projected onto the normal; the spread between them
            // is the body's extent that way, which can exceed the real thickness.
            foreach (double x in new[] { p1.X, p2.X })
            {
                foreach (double y in new[] { p1.Y, p2.Y })
                {
                    foreach (double z in new[] { p1.Z, p2.Z })
                    {
                        double depth = V3.Dot(new V3(x, y, z), normal);
                        min = Math.Min(min, depth);
                        max = Math.Max(max, depth);
                    }
                }
            }

            return Math.Max(0, max - min);
        }
        catch
        {
            return 0;
        }
    }

    private static V3 FaceCentre(Face face, V3 fallback)
    {
        try
        {
            Box box = face.Evaluator.RangeBox;
            return new V3(
                (box.MinPoint.X + box.MaxPoint.X) / 2.0,
                (box.MinPoint.Y + box.MaxPoint.Y) / 2.0,
                (box.MinPoint.Z + box.MaxPoint.Z) / 2.0);
        }
        catch
        {
            // A face with no range box still has a point its plane passes through.
            return fallback;
        }
    }

    private static Matrix Frame(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
    {
        TransientGeometry geometry = AddInContext.App.TransientGeometry;
        Matrix matrix = geometry.CreateMatrix();
        matrix.SetCoordinateSystem(
            geometry.CreatePoint(origin.X, origin.Y, origin.Z),
            geometry.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
            geometry.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
            geometry.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));
        return matrix;
    }

    private static Matrix LocalFrame(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis) => Frame(origin, xAxis, yAxis, zAxis);
}

/// <summary>
/// Everything needed to build an angle cleat: its placement, profile, length and the hole
/// pattern of each bolted leg.
/// </summary>
public sealed class AnglePlacement
{
    public Matrix Transform { get; set; } = default!;

    /// <summary>The length of the cleat.</summary>
    public double LengthCm { get; set; }

    public SteelProfileFamily Family { get; set; }

    public SteelProfileSize Size { get; set; }

    public double HalfACm { get; set; }

    public double HalfBCm { get; set; }

    public double LegThicknessCm { get; set; }

    public EndplatePlacement? FirstSide { get; set; }

    public EndplatePlacement? SecondSide { get; set; }

    public Matrix? FirstDrill { get; set; }

    public Matrix? SecondDrill { get; set; }
}
