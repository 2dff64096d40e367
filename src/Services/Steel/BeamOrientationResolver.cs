/*
 * Supplies a plane normal to beam lines that lack one by fitting a single plane through the
 * endpoints of all the given lines. Resolve works on clones, so the caller's lines stay unchanged.
 * The clones are returned untouched if every line already has a normal or no common plane is
 * found. Otherwise each line without a normal gets the same fitted unit normal, and existing
 * normals are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public static class BeamOrientationResolver
{
    public static List<BeamLine> Resolve(IEnumerable<BeamLine> lines)
    {
        var cloned = (lines ?? Enumerable.Empty<BeamLine>()).Select(Clone).ToList();
        if (cloned.All(line => line.HasPlaneNormal))
            return cloned;

        if (!TryFitCommonPlane(cloned, out double nx, out double ny, out double nz))
            return cloned;

        foreach (BeamLine line in cloned.Where(line => !line.HasPlaneNormal))
        {
            line.HasPlaneNormal = true;
            line.NormalX = nx;
            line.NormalY = ny;
            line.NormalZ = nz;
        }

        return cloned;
    }

    /// <summary>
    /// Takes the first endpoint as origin and scales every tolerance by the largest distance from
    /// it. The first point far enough away fixes a direction, and the first later point with a
    /// large enough cross product fixes the normal. Every point must then lie within maxDistance ×
    /// 1e-4 of that plane. For example, lines (0,0,0)-(10,0,0) and (0,0,0)-(0,10,0) give
    /// maxDistance 10, direction (10,0,0), cross product (0,0,100) and normal (0,0,1).
    /// </summary>
    private static bool TryFitCommonPlane(IReadOnlyList<BeamLine> lines, out double nx, out double ny, out double nz)
    {
        nx = ny = nz = 0;
        if (lines.Count == 0)
            return false;

        var points = new List<(double X, double Y, double Z)>(lines.Count * 2);
        foreach (BeamLine line in lines)
        {
            points.Add((line.StartX, line.StartY, line.StartZ));
            points.Add((line.EndX, line.EndY, line.EndZ));
        }

        var origin = points[0];
        double maxDistance = points.Max(point => Distance(origin, point));
        if (maxDistance < 1e-9)
            return false;

        double ax = 0, ay = 0, az = 0;
        bool foundSecondPoint = false;
        foreach (var point in points)
        {
            double dx = point.X - origin.X;
            double dy = point.Y - origin.Y;
            double dz = point.Z - origin.Z;
            if (!foundSecondPoint)
            {
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (length > maxDistance * 1e-4)
                {
                    ax = dx;
                    ay = dy;
                    az = dz;
                    foundSecondPoint = true;
                }

                continue;
            }

            double cx = ay * dz - az * dy;
            double cy = az * dx - ax * dz;
            double cz = ax * dy - ay * dx;
            double crossLength = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            if (crossLength > maxDistance * maxDistance * 1e-4)
            {
                nx = cx / crossLength;
                ny = cy / crossLength;
                nz = cz / crossLength;
                break;
            }
        }

        // A zero normal here means all points were coincident or collinear, as with a single
        // segment, so no plane is defined.
        if (nx == 0 && ny == 0 && nz == 0)
            return false;

        double tolerance = maxDistance * 1e-4;
        foreach (var point in points)
        {
            double dx = point.X - origin.X;
            double dy = point.Y - origin.Y;
            double dz = point.Z - origin.Z;
            if (Math.Abs(dx * nx + dy * ny + dz * nz) > tolerance)
                return false;
        }

        return true;
    }

    private static double Distance(
        (double X, double Y, double Z) a,
        (double X, double Y, double Z) b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Copies the coordinates, then lets CopyPlaneNormalTo carry over any normal; its return value
    /// is what Resolve keeps.
    /// </summary>
    private static BeamLine Clone(BeamLine line)
    {
        var clone = new BeamLine
        {
            StartX = line.StartX,
            StartY = line.StartY,
            StartZ = line.StartZ,
            EndX = line.EndX,
            EndY = line.EndY,
            EndZ = line.EndZ
        };
        return line.CopyPlaneNormalTo(clone);
    }
}
