/*
 * Turns selected Inventor entities into BeamLine endpoint pairs and gives preview bounds for steel
 * profile sizes. CollectFromSelectSet passes each selected object to TryExtractBeamLine. That
 * method reads the occurrence transform from the selected object, unwraps any NativeObject, and
 * dispatches on the unwrapped type to a per-type converter. Every converter ends in CreateLine,
 * which applies the occurrence transform to the endpoints. Lines from planar sketches also get a
 * unit plane normal. Extraction failures are swallowed and yield no line instead of an exception.
 */
using System.Collections.Generic;
using Inventor;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public static class BeamLineGeometry
{
    /// <summary>
    /// A null selection gives an empty list, and objects that cannot be read as a straight segment
    /// are skipped, so the result may be shorter than the selection.
    /// </summary>
    public static List<BeamLine> CollectFromSelectSet(SelectSet selectSet)
    {
        var lines = new List<BeamLine>();

        if (selectSet == null)
            return lines;

        foreach (object entity in selectSet)
        {
            if (TryExtractBeamLine(entity, out var line))
                lines.Add(line);
        }

        return lines;
    }

    public static bool TryExtractBeamLine(object entity, out BeamLine line)
    {
        line = null;

        if (entity == null)
            return false;

        try
        {
            // The transform is read before unwrapping because ContainingOccurrence belongs to the
            // selected object, while the native object's coordinates are in the component's own
            // space.
            var occurrenceTransform = TryGetOccurrenceTransform(entity);
            object native = UnwrapEntity(entity);

            // Types other than the three listed fall through to a dynamic Geometry read; anything
            // without LineSegment geometry gives null.
            line = native switch
            {
                SketchLine sketchLine => FromSketchLine(sketchLine, occurrenceTransform),
                SketchLine3D sketchLine3D => FromSketchLine3D(sketchLine3D, occurrenceTransform),
                Edge edge => FromEdge(edge, occurrenceTransform),
                _ => FromLineSegmentGeometry(native, occurrenceTransform)
            };
        }
        catch
        {
            line = null;
        }

        // Rejects lines of 0.1 mm or less, so a built but degenerate BeamLine still reports false.
        return line != null && line.LengthMm > 0.1;
    }

    private static BeamLine FromEdge(Edge edge, Matrix occurrenceTransform)
    {
        try
        {
            // Curved edges are rejected, because only a straight edge is fully described by its
            // two vertices.
            if (edge.GeometryType != CurveTypeEnum.kLineSegmentCurve)
                return null;

            Point start = edge.StartVertex?.Point;
            Point end = edge.StopVertex?.Point;
            if (start == null || end == null)
                return null;

            return CreateLine(start, end, occurrenceTransform);
        }
        catch
        {
            return null;
        }
    }

    private static BeamLine FromLineSegmentGeometry(object entity, Matrix occurrenceTransform)
    {
        try
        {
            // Dynamic access lets any object exposing Geometry be tried; a missing property throws
            // at runtime and ends in null.
            dynamic geometry = ((dynamic)entity).Geometry;
            LineSegment segment = geometry as LineSegment;
            if (segment != null)
                return CreateLine(segment.StartPoint, segment.EndPoint, occurrenceTransform);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Picks the size dimensions that bound each section type. For example, Flat uses B by T, Round
    /// and Chs use D for both, and Shs uses A for both. Unknown types fall back to 100 by 100.
    /// </summary>
    public static void GetPreviewBounds(SteelProfileFamily family, SteelProfileSize size, out double widthMm, out double heightMm)
    {
        switch (family.SectionType)
        {
            case SteelProfileSectionType.I:
            case SteelProfileSectionType.U:
            case SteelProfileSectionType.T:
                widthMm = size.B;
                heightMm = size.H;
                break;
            case SteelProfileSectionType.Flat:
                widthMm = size.B;
                heightMm = size.T;
                break;
            case SteelProfileSectionType.Round:
                widthMm = size.D;
                heightMm = size.D;
                break;
            case SteelProfileSectionType.L:
            {
                BeamGeometryHelper.AngleLegs(size, out widthMm, out heightMm);
                break;
            }
            case SteelProfileSectionType.Shs:
                widthMm = size.A;
                heightMm = size.A;
                break;
            case SteelProfileSectionType.Rhs:
                widthMm = size.B;
                heightMm = size.H;
                break;
            case SteelProfileSectionType.Chs:
                widthMm = size.D;
                heightMm = size.D;
                break;
            default:
                widthMm = 100;
                heightMm = 100;
                break;
        }
    }

    private static BeamLine FromSketchLine(SketchLine sketchLine, Matrix occurrenceTransform)
    {
        Sketch sketch = sketchLine.Parent;
        if (sketch == null)
            return null;

        // If either endpoint fails to map to model space, the whole line is dropped.
        if (!TryGetModelPoint(sketchLine.StartSketchPoint, sketch, out Point start) ||
            !TryGetModelPoint(sketchLine.EndSketchPoint, sketch, out Point end))
        {
            return null;
        }

        var line = CreateLine(start, end, occurrenceTransform);
        // Only planar sketches carry a plane; other lines keep HasPlaneNormal unset, which
        // BeamOrientationResolver can fill from a common plane.
        if (line != null && sketch is PlanarSketch planarSketch)
            ApplyPlaneNormal(line, planarSketch, occurrenceTransform);
        return line;
    }

    /// <summary>
    /// Maps the sketch origin and its unit X and Y points into model space, applying the same
    /// occurrence transform as the endpoints. It then crosses the two axis vectors and normalises
    /// the result. Sketch axes that map to model X and Y give (0, 0, 1). A near-zero cross product
    /// or any API failure leaves the line without a normal.
    /// </summary>
    private static void ApplyPlaneNormal(BeamLine line, PlanarSketch sketch, Matrix occurrenceTransform)
    {
        try
        {
            TransientGeometry tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
            Point origin = sketch.SketchToModelSpace(tg.CreatePoint2d(0, 0));
            Point uPoint = sketch.SketchToModelSpace(tg.CreatePoint2d(1, 0));
            Point vPoint = sketch.SketchToModelSpace(tg.CreatePoint2d(0, 1));

            if (occurrenceTransform != null)
            {
                origin.TransformBy(occurrenceTransform);
                uPoint.TransformBy(occurrenceTransform);
                vPoint.TransformBy(occurrenceTransform);
            }

            double ux = uPoint.X - origin.X;
            double uy = uPoint.Y - origin.Y;
            double uz = uPoint.Z - origin.Z;
            double vx = vPoint.X - origin.X;
            double vy = vPoint.Y - origin.Y;
            double vz = vPoint.Z - origin.Z;

            // Cross product U × V gives the plane normal.
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            double length = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1e-9)
                return;

            line.HasPlaneNormal = true;
            line.NormalX = nx / length;
            line.NormalY = ny / length;
            line.NormalZ = nz / length;
        }
        catch
        {
        }
    }

    private static BeamLine FromSketchLine3D(SketchLine3D sketchLine3D, Matrix occurrenceTransform)
    {
        try
        {
            // Prefers the segment geometry; if reading it throws, the method falls back to the two
            // sketch points' 3D geometry.
            LineSegment segment = sketchLine3D.Geometry;
            if (segment != null)
                return CreateLine(segment.StartPoint, segment.EndPoint, occurrenceTransform);
        }
        catch
        {
        }

        Point start = sketchLine3D.StartSketchPoint?.Geometry;
        Point end = sketchLine3D.EndSketchPoint?.Geometry;
        if (start == null || end == null)
            return null;

        return CreateLine(start, end, occurrenceTransform);
    }

    /// <summary>
    /// With a null transform the coordinates are used exactly as read.
    /// </summary>
    private static BeamLine CreateLine(Point start, Point end, Matrix occurrenceTransform)
    {
        if (occurrenceTransform != null)
        {
            start.TransformBy(occurrenceTransform);
            end.TransformBy(occurrenceTransform);
        }

        return new BeamLine
        {
            StartX = start.X,
            StartY = start.Y,
            StartZ = start.Z,
            EndX = end.X,
            EndY = end.Y,
            EndZ = end.Z
        };
    }

    /// <summary>
    /// Planar sketch points hold 2D sketch coordinates and go through SketchToModelSpace. Otherwise
    /// Geometry is accepted only if it is already a 3D Point.
    /// </summary>
    private static bool TryGetModelPoint(SketchPoint sketchPoint, object sketchParent, out Point point)
    {
        point = null;
        if (sketchPoint?.Geometry == null)
            return false;

        if (sketchParent is PlanarSketch planarSketch)
        {
            Point2d localPoint = sketchPoint.Geometry;
            if (localPoint != null)
            {
                point = planarSketch.SketchToModelSpace(localPoint);
                return point != null;
            }
        }

        // Casting to object lets the pattern test the runtime type instead of the declared type.
        if ((object)sketchPoint.Geometry is Point modelPoint)
        {
            point = modelPoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Entities outside an occurrence, or without the property, give null, which CreateLine treats
    /// as no transform.
    /// </summary>
    private static Matrix TryGetOccurrenceTransform(object entity)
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

    /// <summary>
    /// Returns a non-null NativeObject when one exists, otherwise the entity itself, so the type
    /// switch sees the underlying sketch line or edge.
    /// </summary>
    private static object UnwrapEntity(object entity)
    {
        try
        {
            dynamic dyn = entity;
            object native = dyn.NativeObject;
            if (native != null)
                return native;
        }
        catch
        {
        }

        return entity;
    }
}
