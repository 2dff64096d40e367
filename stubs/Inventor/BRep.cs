// Stand-in for Inventor's B-rep API (Inventor cannot run here): solid bodies with their extent, volume and topology, and the transient B-rep that makes and combines them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor;

// Makes and combines bodies. A body knows its extent exactly for blocks, cylinders and cones
// however they are moved; after a boolean it keeps what can still be known exactly (a box cut by
// a box is worked out in full) and otherwise an upper bound of its extent and no volume.
public partial class TransientBRep
{
    internal TransientBRep(Application application)
    {
        Application = application;
    }

    internal Application Application { get; }

    public SurfaceBody Copy(SurfaceBody Body)
    {
        if (Body == null)
            throw new ArgumentNullException(nameof(Body));
        var copy = new SurfaceBody();
        copy.CopyFrom(Body, null);
        copy.History.Add("Copy");
        return copy;
    }

    public SurfaceBody CreateSolidBlock(Box Box)
    {
        if (Box == null)
            throw new ArgumentNullException(nameof(Box));
        Point min = Box.MinPoint;
        Point max = Box.MaxPoint;
        var bounds = new Bounds(new Xyz(min.X, min.Y, min.Z), new Xyz(max.X, max.Y, max.Z));
        if (!(bounds.Volume > 0))
            throw new ArgumentException("A solid block needs a box with a size in all three directions.", nameof(Box));

        var body = new SurfaceBody();
        body.Hull.AddRange(bounds.Corners());
        body.IsBox = true;
        body.Volume = bounds.Volume;
        body.History.Add("Block");
        return body;
    }

    // A cylinder or cone between two centre points; the radii are the major and minor radii of
    // the bottom and top ends (a missing top minor radius follows the bottom's proportion).
    public SurfaceBody CreateSolidCylinderCone(Point BottomCenterPoint, Point TopCenterPoint, double MajorRadius, double MinorRadius, double TopMajorRadius, object TopMinorRadius = null)
    {
        if (BottomCenterPoint == null)
            throw new ArgumentNullException(nameof(BottomCenterPoint));
        if (TopCenterPoint == null)
            throw new ArgumentNullException(nameof(TopCenterPoint));

        var bottom = new Xyz(BottomCenterPoint.X, BottomCenterPoint.Y, BottomCenterPoint.Z);
        var top = new Xyz(TopCenterPoint.X, TopCenterPoint.Y, TopCenterPoint.Z);
        double height = (top - bottom).Length;
        if (height < 1e-9)
            throw new ArgumentException("The two centre points of a cylinder must differ.");
        if (MajorRadius < 0 || MinorRadius < 0 || TopMajorRadius < 0)
            throw new ArgumentException("Radii cannot be negative.");

        double topMinor;
        if (TopMinorRadius is double given)
            topMinor = given;
        else if (TopMinorRadius is float single)
            topMinor = single;
        else if (TopMinorRadius is int whole)
            topMinor = whole;
        else
            topMinor = MajorRadius > 0 ? TopMajorRadius * MinorRadius / MajorRadius : TopMajorRadius;
        if (topMinor < 0)
            throw new ArgumentException("Radii cannot be negative.", nameof(TopMinorRadius));

        double bottomArea = Math.PI * MajorRadius * MinorRadius;
        double topArea = Math.PI * TopMajorRadius * topMinor;
        if (bottomArea <= 0 && topArea <= 0)
            throw new ArgumentException("A cylinder or cone needs a radius above zero at one end at least.");

        Xyz axis = (top - bottom).Normalized();
        var body = new SurfaceBody();
        body.Discs.Add(new Disc(bottom, axis, Math.Max(MajorRadius, MinorRadius)));
        body.Discs.Add(new Disc(top, axis, Math.Max(TopMajorRadius, topMinor)));
        body.Volume = height / 3.0 * (bottomArea + topArea + Math.Sqrt(bottomArea * topArea));
        body.History.Add("CylinderCone");
        return body;
    }

    // Changes BlankBody; ToolBody is left as it was.
    public void DoBoolean(SurfaceBody BlankBody, SurfaceBody ToolBody, BooleanTypeEnum BooleanType)
    {
        if (BlankBody == null)
            throw new ArgumentNullException(nameof(BlankBody));
        if (ToolBody == null)
            throw new ArgumentNullException(nameof(ToolBody));
        if (ReferenceEquals(BlankBody, ToolBody))
            throw new ArgumentException("A body cannot be combined with itself.");

        switch (BooleanType)
        {
            case BooleanTypeEnum.kBooleanTypeUnion:
                Union(BlankBody, ToolBody);
                break;
            case BooleanTypeEnum.kBooleanTypeDifference:
                Difference(BlankBody, ToolBody);
                break;
            case BooleanTypeEnum.kBooleanTypeIntersect:
                Intersect(BlankBody, ToolBody);
                break;
            default:
                throw new ArgumentException($"Unknown boolean {BooleanType}.", nameof(BooleanType));
        }
        BlankBody.History.Add(BooleanType.ToString());
    }

    public void Transform(SurfaceBody Body, Matrix Transformation)
    {
        if (Body == null)
            throw new ArgumentNullException(nameof(Body));
        if (Transformation == null)
            throw new ArgumentNullException(nameof(Transformation));
        Body.ApplyTransform(Transformation);
        Body.History.Add("Transform");
    }

    private static void Union(SurfaceBody blank, SurfaceBody tool)
    {
        Bounds a = blank.Extent;
        Bounds b = tool.Extent;
        if (b.IsEmpty)
            return;
        if (a.IsEmpty)
        {
            blank.CopyFrom(tool, null);
            return;
        }
        if (blank.IsBox && tool.IsBox && a.Contains(b))
            return;
        if (blank.IsBox && tool.IsBox && b.Contains(a))
        {
            blank.CopyFrom(tool, null);
            return;
        }

        double volume = a.Overlaps(b) ? double.NaN : blank.Volume + tool.Volume;
        Bounds? clip = blank.Clip == null && tool.Clip == null ? (Bounds?)null : Bounds.Union(a, b);
        blank.Hull.AddRange(tool.Hull);
        blank.Discs.AddRange(tool.Discs);
        blank.Clip = clip;
        blank.Volume = volume;
        blank.IsBox = false;
        blank.ClearTopology();
    }

    private static void Difference(SurfaceBody blank, SurfaceBody tool)
    {
        Bounds a = blank.Extent;
        Bounds b = tool.Extent;
        if (a.IsEmpty || b.IsEmpty || !a.Overlaps(b))
            return;
        if (tool.IsBox && b.Contains(a))
        {
            blank.MakeEmpty();
            return;
        }

        if (blank.IsBox && tool.IsBox)
        {
            Bounds common = Bounds.Intersect(a, b);
            if (a.RemoveSlab(common, out Bounds rest))
            {
                blank.MakeBox(rest);
                return;
            }
            blank.Volume = a.Volume - common.Volume;
        }
        else
        {
            blank.Volume = double.NaN;
        }
        blank.IsBox = false;
        blank.ClearTopology();
    }

    private static void Intersect(SurfaceBody blank, SurfaceBody tool)
    {
        Bounds a = blank.Extent;
        Bounds b = tool.Extent;
        if (a.IsEmpty || b.IsEmpty || !a.Overlaps(b))
        {
            blank.MakeEmpty();
            return;
        }
        if (tool.IsBox && b.Contains(a))
            return;
        if (blank.IsBox && a.Contains(b))
        {
            blank.CopyFrom(tool, null);
            return;
        }
        if (blank.IsBox && tool.IsBox)
        {
            blank.MakeBox(Bounds.Intersect(a, b));
            return;
        }

        blank.Clip = Bounds.Intersect(a, b);
        blank.Volume = double.NaN;
        blank.IsBox = false;
        blank.ClearTopology();
    }
}

public partial class SurfaceBodies : IEnumerable
{
    internal readonly List<SurfaceBody> Items = new List<SurfaceBody>();

    internal SurfaceBodies()
    {
    }

    internal SurfaceBodies(IEnumerable<SurfaceBody> bodies)
    {
        Items.AddRange(bodies);
    }

    public int Count => Items.Count;

    public SurfaceBody this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
                throw new ArgumentException($"There is no body {Index}; there are {Items.Count}.", nameof(Index));
            return Items[Index - 1];
        }
    }

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class SurfaceBody
{
    // What bounds the body: points it reaches (block corners) and discs (cylinder and cone ends).
    internal readonly List<Xyz> Hull = new List<Xyz>();
    internal readonly List<Disc> Discs = new List<Disc>();

    // Topology; empty until bodies are built face by face.
    internal readonly List<Face> FaceList = new List<Face>();
    internal readonly List<Edge> EdgeList = new List<Edge>();
    internal readonly List<Vertex> VertexList = new List<Vertex>();

    // How the body was made, step by step (for reading back in tests and the host).
    internal readonly List<string> History = new List<string>();

    internal SurfaceBody()
    {
    }

    // A box the body is known to lie in (after an intersection), or null.
    internal Bounds? Clip { get; set; }

    // True when the body is exactly its (axis-aligned) extent.
    internal bool IsBox { get; set; }

    // Cubic centimetres; NaN when the stand-in cannot tell.
    internal double Volume { get; set; }

    internal Bounds Extent
    {
        get
        {
            Bounds bounds = Bounds.Empty;
            foreach (Xyz point in Hull)
                bounds = bounds.Extend(point);
            foreach (Disc disc in Discs)
                bounds = Bounds.Union(bounds, disc.Bounds);
            return Clip.HasValue ? Bounds.Intersect(bounds, Clip.Value) : bounds;
        }
    }

    internal bool IsEmpty => Extent.IsEmpty || Volume == 0;

    public Faces Faces => new Faces(FaceList);

    public Edges Edges => new Edges(EdgeList);

    public Box RangeBox => Extent.ToBox();

    public Box PreciseRangeBox => Extent.ToBox();

    public double get_Volume(double Tolerance)
    {
        if (Extent.IsEmpty)
            return 0;
        if (double.IsNaN(Volume))
            throw new NotSupportedException("The stand-in cannot measure the volume of this body: it was cut by a shape it does not work out exactly.");
        return Volume;
    }

    internal void MakeEmpty()
    {
        Hull.Clear();
        Discs.Clear();
        Clip = null;
        IsBox = false;
        Volume = 0;
        ClearTopology();
    }

    internal void MakeBox(Bounds bounds)
    {
        MakeEmpty();
        if (bounds.IsEmpty || !(bounds.Volume > 0))
            return;
        Hull.AddRange(bounds.Corners());
        IsBox = true;
        Volume = bounds.Volume;
    }

    internal void ClearTopology()
    {
        FaceList.Clear();
        EdgeList.Clear();
        VertexList.Clear();
    }

    // Takes over source's shape and topology; faces and edges become proxies when an occurrence is given.
    internal void CopyFrom(SurfaceBody source, ComponentOccurrence occurrence)
    {
        if (ReferenceEquals(source, this))
            return;
        Hull.Clear();
        Hull.AddRange(source.Hull);
        Discs.Clear();
        Discs.AddRange(source.Discs);
        Clip = source.Clip;
        IsBox = source.IsBox;
        Volume = source.Volume;
        History.Clear();
        History.AddRange(source.History);
        ClearTopology();

        var vertices = new Dictionary<Vertex, Vertex>();
        foreach (Vertex vertex in source.VertexList)
        {
            var copy = new Vertex(this, vertex.Position);
            vertices[vertex] = copy;
            VertexList.Add(copy);
        }

        var edges = new Dictionary<Edge, Edge>();
        foreach (Edge edge in source.EdgeList)
        {
            Edge copy = occurrence == null ? new Edge(this) : new EdgeProxy(this, edge, occurrence);
            copy.CopyShapeFrom(edge, vertices);
            edges[edge] = copy;
            EdgeList.Add(copy);
        }

        foreach (Face face in source.FaceList)
        {
            Face copy = occurrence == null ? new Face(this) : new FaceProxy(this, face, occurrence);
            copy.CopyShapeFrom(face, edges);
            FaceList.Add(copy);
        }
    }

    internal void ApplyTransform(Matrix matrix)
    {
        for (int i = 0; i < Hull.Count; i++)
            Hull[i] = ModelMath.Apply(matrix, Hull[i], true);
        for (int i = 0; i < Discs.Count; i++)
            Discs[i] = Discs[i].Transformed(matrix);
        if (Clip.HasValue)
            Clip = Clip.Value.Transformed(matrix);
        if (IsBox && !MapsAxesOntoAxes(matrix))
            IsBox = false;
        foreach (Vertex vertex in VertexList)
            vertex.Position = ModelMath.Apply(matrix, vertex.Position, true);
        foreach (Edge edge in EdgeList)
            edge.TransformCurve(matrix);
        foreach (Face face in FaceList)
            face.TransformSurface(matrix);
    }

    private static bool MapsAxesOntoAxes(Matrix matrix)
    {
        foreach (Xyz axis in new[] { new Xyz(1, 0, 0), new Xyz(0, 1, 0), new Xyz(0, 0, 1) })
        {
            Xyz mapped = ModelMath.Apply(matrix, axis, false);
            int along = 0;
            foreach (double c in new[] { mapped.X, mapped.Y, mapped.Z })
            {
                if (Math.Abs(c) > 1e-9)
                    along++;
            }
            if (along != 1)
                return false;
        }
        return true;
    }
}

// A body of a part as seen through an occurrence: the part's body moved by the occurrence's placement.
public partial class SurfaceBodyProxy : SurfaceBody
{
    internal SurfaceBodyProxy(SurfaceBody native, ComponentOccurrence occurrence)
    {
        Native = native is SurfaceBodyProxy proxy ? proxy.Native : native;
        Occurrence = occurrence;
        CopyFrom(native, occurrence);
        ApplyTransform(occurrence.Transformation);
    }

    internal SurfaceBody Native { get; }

    internal ComponentOccurrence Occurrence { get; }

    public ComponentOccurrence ContainingOccurrence => Occurrence;

    public SurfaceBody NativeObject => Native;
}

public partial class Faces : IEnumerable
{
    internal readonly List<Face> Items;

    internal Faces(IEnumerable<Face> faces)
    {
        Items = new List<Face>(faces);
    }

    public int Count => Items.Count;

    public Face this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class Face
{
    internal readonly List<EdgeLoop> Loops = new List<EdgeLoop>();

    internal Face(SurfaceBody body)
    {
        Body = body;
    }

    internal SurfaceBody Body { get; }

    // The surface: a plane (Origin, Axis = normal) or a cylinder (Origin = base point, Axis, Radius).
    internal SurfaceTypeEnum Type { get; set; } = SurfaceTypeEnum.kPlaneSurface;

    internal Xyz Origin { get; set; }

    internal Xyz Axis { get; set; } = new Xyz(0, 0, 1);

    internal double Radius { get; set; }

    internal bool Reversed { get; set; }

    public SurfaceBody SurfaceBody => Body;

    public SurfaceTypeEnum SurfaceType => Type;

    public bool IsParamReversed => Reversed;

    // A fresh Plane or Cylinder each time.
    public object Geometry
    {
        get
        {
            var origin = new Point(Origin.X, Origin.Y, Origin.Z);
            var axis = new UnitVector(Axis.X, Axis.Y, Axis.Z);
            switch (Type)
            {
                case SurfaceTypeEnum.kCylinderSurface:
                    return new Cylinder(origin, axis, Radius);
                default:
                    return new Plane(origin, axis);
            }
        }
    }

    public EdgeLoops EdgeLoops => new EdgeLoops(Loops);

    public Edges Edges
    {
        get
        {
            var edges = new List<Edge>();
            foreach (EdgeLoop loop in Loops)
            {
                foreach (EdgeUse use in loop.Uses)
                {
                    if (!edges.Contains(use.Edge))
                        edges.Add(use.Edge);
                }
            }
            return new Edges(edges);
        }
    }

    public SurfaceEvaluator Evaluator => new SurfaceEvaluator(this);

    internal void CopyShapeFrom(Face source, Dictionary<Edge, Edge> edges)
    {
        Type = source.Type;
        Origin = source.Origin;
        Axis = source.Axis;
        Radius = source.Radius;
        Reversed = source.Reversed;
        foreach (EdgeLoop loop in source.Loops)
        {
            var copy = new EdgeLoop(this, loop.IsOuter);
            foreach (EdgeUse use in loop.Uses)
                copy.Uses.Add(new EdgeUse(copy, edges[use.Edge], use.Opposed));
            copy.Link();
            Loops.Add(copy);
        }
    }

    internal void TransformSurface(Matrix matrix)
    {
        Origin = ModelMath.Apply(matrix, Origin, true);
        Axis = ModelMath.Apply(matrix, Axis, false).Normalized();
    }
}

public partial class FaceProxy : Face
{
    internal FaceProxy(SurfaceBody body, Face native, ComponentOccurrence occurrence)
        : base(body)
    {
        Native = native is FaceProxy proxy ? proxy.Native : native;
        Occurrence = occurrence;
    }

    internal Face Native { get; }

    internal ComponentOccurrence Occurrence { get; }

    public ComponentOccurrence ContainingOccurrence => Occurrence;

    public Face NativeObject => Native;
}

public partial class SurfaceEvaluator
{
    internal SurfaceEvaluator(Face face)
    {
        Face = face;
    }

    internal Face Face { get; }

    // The extent of the face's bounding edges.
    public Box RangeBox
    {
        get
        {
            Bounds bounds = Bounds.Empty;
            foreach (EdgeLoop loop in Face.Loops)
            {
                foreach (EdgeUse use in loop.Uses)
                    bounds = Bounds.Union(bounds, use.Edge.CurveBounds());
            }
            return bounds.ToBox();
        }
    }
}

public partial class Edges : IEnumerable
{
    internal readonly List<Edge> Items;

    internal Edges(IEnumerable<Edge> edges)
    {
        Items = new List<Edge>(edges);
    }

    public int Count => Items.Count;

    public Edge this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class Edge
{
    internal Edge(SurfaceBody body)
    {
        Body = body;
    }

    internal SurfaceBody Body { get; }

    internal Vertex Start { get; set; }

    internal Vertex Stop { get; set; }

    // A line runs Start to Stop; a circle or arc lies about Center in the plane square to Normal,
    // starting at Reference (a unit direction) and turning Sweep radians.
    internal CurveTypeEnum Type { get; set; } = CurveTypeEnum.kLineSegmentCurve;

    internal Xyz Center { get; set; }

    internal Xyz Normal { get; set; } = new Xyz(0, 0, 1);

    internal Xyz Reference { get; set; } = new Xyz(1, 0, 0);

    internal double Radius { get; set; }

    internal double Sweep { get; set; }

    public SurfaceBody Parent => Body;

    public Vertex StartVertex => Start;

    public Vertex StopVertex => Stop;

    public CurveTypeEnum GeometryType => Type;

    // A fresh LineSegment, Circle or Arc3d each time.
    public object Geometry
    {
        get
        {
            switch (Type)
            {
                case CurveTypeEnum.kCircleCurve:
                    return new Circle(new Point(Center.X, Center.Y, Center.Z), new UnitVector(Normal.X, Normal.Y, Normal.Z), Radius);
                case CurveTypeEnum.kCircularArcCurve:
                    return new Arc3d(new Point(Center.X, Center.Y, Center.Z), new UnitVector(Normal.X, Normal.Y, Normal.Z),
                        new UnitVector(Reference.X, Reference.Y, Reference.Z), Radius, 0, Sweep);
                default:
                    return new LineSegment(Start.Point, Stop.Point);
            }
        }
    }

    public CurveEvaluator Evaluator => new CurveEvaluator(this);

    internal double ParamEnd
    {
        get
        {
            switch (Type)
            {
                case CurveTypeEnum.kCircleCurve:
                    return 2 * Math.PI;
                case CurveTypeEnum.kCircularArcCurve:
                    return Sweep;
                default:
                    return Start == null || Stop == null ? 0 : (Stop.Position - Start.Position).Length;
            }
        }
    }

    internal Xyz PointAt(double parameter)
    {
        if (Type == CurveTypeEnum.kLineSegmentCurve)
        {
            double length = ParamEnd;
            return length <= 0 ? Start.Position : Start.Position + (Stop.Position - Start.Position) * (parameter / length);
        }
        Xyz across = Xyz.Cross(Normal, Reference);
        return Center + Reference * (Radius * Math.Cos(parameter)) + across * (Radius * Math.Sin(parameter));
    }

    internal Bounds CurveBounds()
    {
        Bounds bounds = Bounds.Empty;
        if (Type == CurveTypeEnum.kLineSegmentCurve)
        {
            if (Start != null)
                bounds = bounds.Extend(Start.Position);
            if (Stop != null)
                bounds = bounds.Extend(Stop.Position);
            return bounds;
        }
        foreach (Xyz point in CurveEvaluator.Strokes(this, 0, ParamEnd, 1e-5))
            bounds = bounds.Extend(point);
        return bounds;
    }

    internal void CopyShapeFrom(Edge source, Dictionary<Vertex, Vertex> vertices)
    {
        Start = source.Start == null ? null : vertices[source.Start];
        Stop = source.Stop == null ? null : vertices[source.Stop];
        Type = source.Type;
        Center = source.Center;
        Normal = source.Normal;
        Reference = source.Reference;
        Radius = source.Radius;
        Sweep = source.Sweep;
    }

    internal void TransformCurve(Matrix matrix)
    {
        Center = ModelMath.Apply(matrix, Center, true);
        Normal = ModelMath.Apply(matrix, Normal, false).Normalized();
        Reference = ModelMath.Apply(matrix, Reference, false).Normalized();
    }
}

public partial class EdgeProxy : Edge
{
    internal EdgeProxy(SurfaceBody body, Edge native, ComponentOccurrence occurrence)
        : base(body)
    {
        Native = native is EdgeProxy proxy ? proxy.Native : native;
        Occurrence = occurrence;
    }

    internal Edge Native { get; }

    internal ComponentOccurrence Occurrence { get; }

    public ComponentOccurrence ContainingOccurrence => Occurrence;

    public Edge NativeObject => Native;
}

public partial class CurveEvaluator
{
    internal CurveEvaluator(Edge edge)
    {
        Edge = edge;
    }

    internal Edge Edge { get; }

    public Box RangeBox => Edge.CurveBounds().ToBox();

    // Lines run from 0 to their length; circles and arcs by angle (radians).
    public void GetParamExtents(out double MinParam, out double MaxParam)
    {
        MinParam = 0;
        MaxParam = Edge.ParamEnd;
    }

    // Points along the curve, no chord further than Tolerance from it, as x, y, z triples.
    public void GetStrokes(double FromParam, double ToParam, double Tolerance, out int VertexCount, out double[] VertexCoordinates)
    {
        List<Xyz> points = Strokes(Edge, FromParam, ToParam, Tolerance);
        VertexCount = points.Count;
        VertexCoordinates = new double[points.Count * 3];
        for (int i = 0; i < points.Count; i++)
        {
            VertexCoordinates[i * 3] = points[i].X;
            VertexCoordinates[i * 3 + 1] = points[i].Y;
            VertexCoordinates[i * 3 + 2] = points[i].Z;
        }
    }

    internal static List<Xyz> Strokes(Edge edge, double from, double to, double tolerance)
    {
        var points = new List<Xyz>();
        if (edge.Type == CurveTypeEnum.kLineSegmentCurve)
        {
            if (edge.Start == null || edge.Stop == null)
                return points;
            points.Add(edge.PointAt(from));
            points.Add(edge.PointAt(to));
            return points;
        }

        double span = Math.Abs(to - from);
        double step = edge.Radius > 0 && tolerance > 0 && tolerance < edge.Radius
            ? 2 * Math.Acos(1 - tolerance / edge.Radius)
            : Math.PI / 2;
        int count = Math.Max(1, (int)Math.Ceiling(span / Math.Max(step, 1e-6)));
        count = Math.Min(count, 100000);
        for (int i = 0; i <= count; i++)
            points.Add(edge.PointAt(from + (to - from) * i / count));
        return points;
    }
}

public partial class EdgeLoops : IEnumerable
{
    internal readonly List<EdgeLoop> Items;

    internal EdgeLoops(IEnumerable<EdgeLoop> loops)
    {
        Items = new List<EdgeLoop>(loops);
    }

    public int Count => Items.Count;

    public EdgeLoop this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class EdgeLoop
{
    // The edges round the loop, in order.
    internal readonly List<EdgeUse> Uses = new List<EdgeUse>();

    internal EdgeLoop(Face face, bool isOuter)
    {
        Face = face;
        IsOuter = isOuter;
    }

    internal Face Face { get; }

    internal bool IsOuter { get; }

    public bool IsOuterEdgeLoop => IsOuter;

    public EdgeUses EdgeUses => new EdgeUses(Uses);

    // Joins each use to the one after it, the last back to the first.
    internal void Link()
    {
        for (int i = 0; i < Uses.Count; i++)
            Uses[i].NextUse = Uses[(i + 1) % Uses.Count];
    }
}

public partial class EdgeUses : IEnumerable
{
    internal readonly List<EdgeUse> Items;

    internal EdgeUses(IEnumerable<EdgeUse> uses)
    {
        Items = new List<EdgeUse>(uses);
    }

    public int Count => Items.Count;

    public EdgeUse this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class EdgeUse
{
    internal EdgeUse(EdgeLoop loop, Edge edge, bool opposed)
    {
        Loop = loop;
        UsedEdge = edge;
        Opposed = opposed;
    }

    internal EdgeLoop Loop { get; }

    internal Edge UsedEdge { get; }

    internal bool Opposed { get; }

    internal EdgeUse NextUse { get; set; }

    public Edge Edge => UsedEdge;

    public bool IsOpposedToEdge => Opposed;

    public EdgeUse Next => NextUse;
}

public partial class Vertex
{
    internal Vertex(SurfaceBody body, Xyz position)
    {
        Body = body;
        Position = position;
    }

    internal SurfaceBody Body { get; }

    internal Xyz Position { get; set; }

    // A fresh Point each time: callers transform it in place.
    public Point Point => new Point(Position.X, Position.Y, Position.Z);
}

public partial class EdgeCollection
{
    internal readonly List<Edge> Items = new List<Edge>();

    internal EdgeCollection()
    {
    }

    public int Count => Items.Count;

    public Edge this[int Index] => Items[Index - 1];

    public void Add(Edge Edge) => Items.Add(Edge ?? throw new ArgumentNullException(nameof(Edge)));
}

// An axis-aligned extent (centimetres), possibly empty.
internal readonly struct Bounds
{
    internal static readonly Bounds Empty = new Bounds(true);

    private Bounds(bool empty)
    {
        IsEmpty = empty;
        Min = default;
        Max = default;
    }

    internal Bounds(Xyz a, Xyz b)
    {
        IsEmpty = false;
        Min = new Xyz(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        Max = new Xyz(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    internal bool IsEmpty { get; }

    internal Xyz Min { get; }

    internal Xyz Max { get; }

    internal double Volume => IsEmpty ? 0 : (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);

    internal Bounds Extend(Xyz point) => IsEmpty ? new Bounds(point, point) : Union(this, new Bounds(point, point));

    internal static Bounds Union(Bounds a, Bounds b)
    {
        if (a.IsEmpty)
            return b;
        if (b.IsEmpty)
            return a;
        return new Bounds(
            new Xyz(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            new Xyz(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
    }

    // The common part; empty when the two only touch or miss.
    internal static Bounds Intersect(Bounds a, Bounds b)
    {
        if (a.IsEmpty || b.IsEmpty)
            return Empty;
        var min = new Xyz(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
        var max = new Xyz(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
        if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
            return Empty;
        return new Bounds(min, max);
    }

    // True when the two share some volume.
    internal bool Overlaps(Bounds other) => !Intersect(this, other).IsEmpty;

    internal bool Contains(Bounds other) =>
        !IsEmpty && !other.IsEmpty
        && other.Min.X >= Min.X && other.Min.Y >= Min.Y && other.Min.Z >= Min.Z
        && other.Max.X <= Max.X && other.Max.Y <= Max.Y && other.Max.Z <= Max.Z;

    // When 'common' (a part of this box) spans the box in two directions and reaches one of its
    // ends in the third, what is left is a box too.
    internal bool RemoveSlab(Bounds common, out Bounds rest)
    {
        rest = this;
        double[] min = { Min.X, Min.Y, Min.Z };
        double[] max = { Max.X, Max.Y, Max.Z };
        double[] cMin = { common.Min.X, common.Min.Y, common.Min.Z };
        double[] cMax = { common.Max.X, common.Max.Y, common.Max.Z };
        int partial = -1;
        for (int i = 0; i < 3; i++)
        {
            bool spans = cMin[i] <= min[i] && cMax[i] >= max[i];
            if (spans)
                continue;
            if (partial >= 0)
                return false;
            partial = i;
        }
        if (partial < 0)
            return false;

        if (cMin[partial] <= min[partial])
            min[partial] = cMax[partial];
        else if (cMax[partial] >= max[partial])
            max[partial] = cMin[partial];
        else
            return false;
        rest = new Bounds(new Xyz(min[0], min[1], min[2]), new Xyz(max[0], max[1], max[2]));
        return true;
    }

    internal IEnumerable<Xyz> Corners()
    {
        if (IsEmpty)
            yield break;
        foreach (double x in new[] { Min.X, Max.X })
        foreach (double y in new[] { Min.Y, Max.Y })
        foreach (double z in new[] { Min.Z, Max.Z })
            yield return new Xyz(x, y, z);
    }

    internal Bounds Transformed(Matrix matrix)
    {
        Bounds result = Empty;
        foreach (Xyz corner in Corners())
            result = result.Extend(ModelMath.Apply(matrix, corner, true));
        return result;
    }

    internal Box ToBox() =>
        IsEmpty ? new Box() : new Box(new Point(Min.X, Min.Y, Min.Z), new Point(Max.X, Max.Y, Max.Z));
}

// A flat round end of a cylinder or cone (its extent is worked out exactly).
internal readonly struct Disc
{
    internal Disc(Xyz center, Xyz normal, double radius)
    {
        Center = center;
        Normal = normal.Normalized();
        Radius = radius;
    }

    internal Xyz Center { get; }

    internal Xyz Normal { get; }

    internal double Radius { get; }

    internal Bounds Bounds
    {
        get
        {
            double rx = Radius * Math.Sqrt(Math.Max(0, 1 - Normal.X * Normal.X));
            double ry = Radius * Math.Sqrt(Math.Max(0, 1 - Normal.Y * Normal.Y));
            double rz = Radius * Math.Sqrt(Math.Max(0, 1 - Normal.Z * Normal.Z));
            return new Bounds(Center - new Xyz(rx, ry, rz), Center + new Xyz(rx, ry, rz));
        }
    }

    internal Disc Transformed(Matrix matrix) =>
        new Disc(ModelMath.Apply(matrix, Center, true), ModelMath.Apply(matrix, Normal, false), Radius);
}
