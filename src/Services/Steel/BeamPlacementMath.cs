/*
 * Computes where a steel beam sits relative to its selected line: placement offsets, the beam's
 * orthonormal frame, and the placement matrix built from that frame. In BuildBasis the along axis
 * runs from start to end. The width axis is chosen perpendicular to it, preferring model Z, then
 * the line's plane normal, then model X. The depth axis completes the frame, and an optional
 * rotation turns both about the along axis. Millimetre inputs are divided by 10 to match the
 * centimetre coordinates of the line points.
 */
using System;
using Inventor;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public static class BeamPlacementMath
{
    /// <summary>
    /// Returns half the extent with a sign: Top and Left are positive, Bottom and Right negative,
    /// and anything else 0. For example, Bottom with extent 200 gives -100.
    /// </summary>
    public static double ParallelOffsetMm(ParallelOffset position, double extentMm)
    {
        return position switch
        {
            ParallelOffset.Top => extentMm * 0.5,
            ParallelOffset.Bottom => -extentMm * 0.5,
            ParallelOffset.Left => extentMm * 0.5,
            ParallelOffset.Right => -extentMm * 0.5,
            _ => 0
        };
    }

    /// <summary>
    /// Reverses ParallelOffsetMm within 0.01. With extent 200, offset 100 maps to positive, -100
    /// maps to negative, and any other value maps to Centre.
    /// </summary>
    public static ParallelOffset DescribeParallelOffset(double offsetMm, double extentMm, ParallelOffset positive, ParallelOffset negative)
    {
        if (Math.Abs(offsetMm - extentMm / 2d) < 0.01)
            return positive;
        if (Math.Abs(offsetMm + extentMm / 2d) < 0.01)
            return negative;
        return ParallelOffset.Centre;
    }

    public static BeamLine ApplyPlacementOffsets(BeamLine line, BeamPlacementOptions options)
    {
        // Flipping swaps the ends before the frame is built, so the along axis and every offset
        // follow the flipped direction.
        var startX = options.Flipped ? line.EndX : line.StartX;
        var startY = options.Flipped ? line.EndY : line.StartY;
        var startZ = options.Flipped ? line.EndZ : line.StartZ;
        var endX = options.Flipped ? line.StartX : line.EndX;
        var endY = options.Flipped ? line.StartY : line.EndY;
        var endZ = options.Flipped ? line.StartZ : line.EndZ;

        var flippedLine = new BeamLine
        {
            StartX = startX,
            StartY = startY,
            StartZ = startZ,
            EndX = endX,
            EndY = endY,
            EndZ = endZ
        };
        flippedLine = line.CopyPlaneNormalTo(flippedLine);

        (Vector along, Vector depth, Vector width) basis = BuildBasis(flippedLine, options.RotationDeg);
        double x = flippedLine.StartX;
        double y = flippedLine.StartY;
        double z = flippedLine.StartZ;
        double ex = flippedLine.EndX;
        double ey = flippedLine.EndY;
        double ez = flippedLine.EndZ;

        // The start moves backwards and the end forwards along the axis, so positive length
        // offsets lengthen the beam at both ends. For example, 50 mm moves the start 5 cm against
        // along.
        ApplyAxialOffset(ref x, ref y, ref z, basis.along, -options.StartOffsetLengthMm);
        ApplyAxialOffset(ref ex, ref ey, ref ez, basis.along, options.EndOffsetLengthMm);

        // Each end's own offset is added to the shared offset. The width value moves along the
        // depth vector, and the height value along the width vector.
        ApplyLateralOffset(
            ref x,
            ref y,
            ref z,
            basis,
            options.OffsetWidthMm + options.StartOffsetWidthMm,
            options.OffsetHeightMm + options.StartOffsetHeightMm);
        ApplyLateralOffset(
            ref ex,
            ref ey,
            ref ez,
            basis,
            options.OffsetWidthMm + options.EndOffsetWidthMm,
            options.OffsetHeightMm + options.EndOffsetHeightMm);

        var lineOut = new BeamLine
        {
            StartX = x,
            StartY = y,
            StartZ = z,
            EndX = ex,
            EndY = ey,
            EndZ = ez
        };
        return flippedLine.CopyPlaneNormalTo(lineOut);
    }

    /// <summary>
    /// Puts the origin at the line start with X = depth, Y = width and Z = along, so the profile's
    /// local Z runs along the beam. The line is used as given, so flip and offsets appear only if
    /// the caller passes an already adjusted line.
    /// </summary>
    public static Matrix BuildBeamTransform(BeamLine line, BeamPlacementOptions options)
    {
        TransientGeometry tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
        (Vector along, Vector depth, Vector width) basis = BuildBasis(line, options.RotationDeg);

        Matrix m = tg.CreateMatrix();
        m.SetCoordinateSystem(
            tg.CreatePoint(line.StartX, line.StartY, line.StartZ),
            basis.depth,
            basis.width,
            basis.along);
        return m;
    }

    public static (Vector along, Vector depth, Vector width) GetBasis(BeamLine line, double rotationDeg)
    {
        return BuildBasis(line, rotationDeg);
    }

    private static (Vector along, Vector depth, Vector width) BuildBasis(BeamLine line, double rotationDeg)
    {
        TransientGeometry tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
        Vector along = CreateUnitVector(
            line.EndX - line.StartX,
            line.EndY - line.StartY,
            line.EndZ - line.StartZ,
            tg);

        // Example: along (1,0,0) gives width (0,0,1) and depth (0,1,0). For a vertical line the Z
        // projection vanishes, so width falls back to along × plane normal, which lies in the
        // sketch plane. After that it tries the X projection, then (1,0,0).
        Vector width = ProjectPerpendicular(0, 0, 1, along, tg);
        if (width == null && line.HasPlaneNormal)
        {
            double nx = along.Y * line.NormalZ - along.Z * line.NormalY;
            double ny = along.Z * line.NormalX - along.X * line.NormalZ;
            double nz = along.X * line.NormalY - along.Y * line.NormalX;
            width = TryCreateUnitVector(nx, ny, nz, tg);
        }
        width ??= ProjectPerpendicular(1, 0, 0, along, tg) ?? tg.CreateVector(1, 0, 0);
        Vector depth = CrossVectors(width, along, tg);

        if (Math.Abs(rotationDeg) > 0.001)
        {
            double angle = rotationDeg * Math.PI / 180;
            depth = RotateAroundAxis(depth, along, angle, tg);
            width = RotateAroundAxis(width, along, angle, tg);
        }

        return (along, depth, width);
    }

    /// <summary>
    /// Removes the along component from the given direction, and returns null when the direction is
    /// parallel to along.
    /// </summary>
    private static Vector ProjectPerpendicular(double x, double y, double z, Vector along, TransientGeometry tg)
    {
        double dot = x * along.X + y * along.Y + z * along.Z;
        return TryCreateUnitVector(
            x - dot * along.X,
            y - dot * along.Y,
            z - dot * along.Z,
            tg);
    }

    /// <summary>
    /// Offsets below 0.001 mm are ignored.
    /// </summary>
    private static void ApplyAxialOffset(ref double x, ref double y, ref double z, Vector along, double offsetMm)
    {
        if (Math.Abs(offsetMm) < 0.001)
            return;

        double offsetCm = offsetMm / 10.0;
        x += along.X * offsetCm;
        y += along.Y * offsetCm;
        z += along.Z * offsetCm;
    }

    private static void ApplyLateralOffset(
        ref double x,
        ref double y,
        ref double z,
        (Vector along, Vector depth, Vector width) basis,
        double offsetWidthMm,
        double offsetHeightMm)
    {
        if (Math.Abs(offsetWidthMm) < 0.001 && Math.Abs(offsetHeightMm) < 0.001)
            return;

        double wCm = offsetWidthMm / 10.0;
        double hCm = offsetHeightMm / 10.0;
        x += basis.depth.X * wCm + basis.width.X * hCm;
        y += basis.depth.Y * wCm + basis.width.Y * hCm;
        z += basis.depth.Z * wCm + basis.width.Z * hCm;
    }

    private static Vector CreateUnitVector(double x, double y, double z, TransientGeometry tg)
    {
        // A zero-length line cannot define an axis, so frame building throws here instead of
        // producing null vectors.
        return TryCreateUnitVector(x, y, z, tg)
            ?? throw new InvalidOperationException("The selected line has no valid length.");
    }

    private static Vector TryCreateUnitVector(double x, double y, double z, TransientGeometry tg)
    {
        double len = Math.Sqrt(x * x + y * y + z * z);
        if (len < 1e-6)
            return null;

        Vector v = tg.CreateVector(x / len, y / len, z / len);
        v.Normalize();
        return v;
    }

    private static Vector CrossVectors(Vector a, Vector b, TransientGeometry tg)
    {
        Vector cross = tg.CreateVector(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
        cross.Normalize();
        return cross;
    }

    /// <summary>
    /// Applies Rodrigues' rotation: it turns vector about the unit axis by angleRad following the
    /// right-hand rule, and renormalises the result to absorb rounding.
    /// </summary>
    private static Vector RotateAroundAxis(Vector vector, Vector axis, double angleRad, TransientGeometry tg)
    {
        double c = Math.Cos(angleRad);
        double s = Math.Sin(angleRad);
        double dot = vector.X * axis.X + vector.Y * axis.Y + vector.Z * axis.Z;
        double crossX = axis.Y * vector.Z - axis.Z * vector.Y;
        double crossY = axis.Z * vector.X - axis.X * vector.Z;
        double crossZ = axis.X * vector.Y - axis.Y * vector.X;

        Vector rotated = tg.CreateVector(
            vector.X * c + crossX * s + axis.X * dot * (1 - c),
            vector.Y * c + crossY * s + axis.Y * dot * (1 - c),
            vector.Z * c + crossZ * s + axis.Z * dot * (1 - c));
        rotated.Normalize();
        return rotated;
    }
}
