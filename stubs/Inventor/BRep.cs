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

    // A body of an occurrence (a proxy) is copied as its part's own body, in part space: the
    // callers move the copy into the assembly with the occurrence's transformation.
    public SurfaceBody Copy(SurfaceBody Body)
    {
        if (Body == null)
            throw new ArgumentNullException(nameof(Body));
        var copy = new SurfaceBody();
        copy.CopyFrom(Body is SurfaceBodyProxy proxy ? proxy.Native : Body, null);
        copy.History.Add("Copy");
        return copy;
    }

    // A box with faces and edges, as an extruded rectangle.
    public SurfaceBody CreateSolidBlock(Box Box)
    {
        if (Box == null)
            throw new ArgumentNullException(nameof(Box));
        Xyz min = ModelMath.ToXyz(Box.MinPoint), size = ModelMath.ToXyz(Box.MaxPoint) - min;
        if (!(size.X > 0 && size.Y > 0 && size.Z > 0))
            throw new ArgumentException("A solid block needs a box with a size in all three directions.", nameof(Box));

        var body = new SurfaceBody();
        var corners = new[] { new V2(0, 0), new V2(size.X, 0), new V2(size.X, size.Y), new V2(0, size.Y) };
        var loop = new List<Seg>();
        for (int i = 0; i < 4; i++)
            loop.Add(Seg.Line(corners[i], corners[(i + 1) % 4]));
        new Prism(min, new Xyz(1, 0, 0), new Xyz(0, 1, 0), size.Z, new List<List<List<Seg>>> { new List<List<Seg>> { loop } }).Build(body);
        body.History.Add("Block");
        return body;
    }

    // A cylinder or cone between two centre points; the radii are the major and minor radii of
    // the bottom and top ends (a missing top minor radius follows the bottom's proportion). A
    // round cylinder gets faces and edges, as an extruded circle.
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
        if (MajorRadius > 0 && MajorRadius == MinorRadius && MajorRadius == TopMajorRadius && MajorRadius == topMinor)
        {
            Xyz x = Xyz.Cross(axis, Math.Abs(axis.X) < 0.9 ? new Xyz(1, 0, 0) : new Xyz(0, 1, 0)).Normalized();
            new Prism(bottom, x, Xyz.Cross(axis, x), height, new List<List<List<Seg>>> { new List<List<Seg>> { new List<Seg> { Seg.Circle(new V2(0, 0), MajorRadius) } } }).Build(body);
            body.History.Add("CylinderCone");
            return body;
        }
        double r0 = Math.Max(MajorRadius, MinorRadius), r1 = Math.Max(TopMajorRadius, topMinor);
        body.Shape = p =>
        {
            double t = Xyz.Dot(p - bottom, axis);
            Xyz off = p - bottom - axis * t;
            return t >= 0 && t <= height && off.Length <= r0 + (r1 - r0) * t / height;
        };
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

        Func<Xyz, bool> a = BlankBody.Shape, b = ToolBody.Shape;
        bool loose = BlankBody.Loose || ToolBody.Loose;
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
        BlankBody.Changed();
        BlankBody.Loose = double.IsNaN(BlankBody.Volume) || (loose && !BlankBody.IsBox && !BlankBody.IsEmpty);
        if (!BlankBody.IsEmpty)
        {
            BlankBody.Shape = a == null || b == null ? null
                : BooleanType == BooleanTypeEnum.kBooleanTypeUnion ? p => a(p) || b(p)
                : BooleanType == BooleanTypeEnum.kBooleanTypeDifference ? p => a(p) && !b(p)
                : (Func<Xyz, bool>)(p => a(p) && b(p));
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
            blank.Clip = a;
            blank.Hull.AddRange(tool.Hull);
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
        blank.Hull.AddRange(tool.Hull);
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
    // What bounds the body: points it reaches (block corners) and discs (cylinder and cone ends);
    // after a cut or an intersection, also the tool's points, within Clip.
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

    public Box PreciseRangeBox => Loose && Shape != null ? Measure().ToBox() : Extent.ToBox();

    public double get_Volume(double Tolerance)
    {
        if (Extent.IsEmpty)
            return 0;
        if (double.IsNaN(Volume) && Shape != null)
            Measure();
        if (double.IsNaN(Volume))
            throw new NotSupportedException("The stand-in cannot measure the volume of this body: it was cut by a shape it does not work out exactly.");
        return Volume;
    }

    private int _measured = -1;
    // Walls of the grid closer than this (cm) are one: a sliver left over by rounding holds no material.
    private const double Fine = 1e-3;
    private Bounds _tight;

    // Samples the material on a grid over the extent: its volume (when not known) and the box
    // round it, each side then pushed out by halving towards the material. The grid's planes pass
    // through the hull's points (the corners of the body and of what cut or clipped it), so faces
    // square to the axes fall on cell walls however thin the steel between them; between those
    // planes no cell is wider than a 32nd of the extent.
    private Bounds Measure()
    {
        if (_measured == Version)
            return _tight;
        Bounds b = Extent;
        const int n = 32;
        double[] lo = { b.Min.X, b.Min.Y, b.Min.Z }, size = { b.Max.X - b.Min.X, b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z };
        var walls = new List<double>[3];
        for (int a = 0; a < 3; a++)
        {
            var marks = new SortedSet<double> { lo[a] + size[a] };
            foreach (Xyz p in Hull)
            {
                double at = Xyz.Component(p, a);
                if (at > lo[a] + Fine && at < lo[a] + size[a] - Fine)
                    marks.Add(at);
            }
            walls[a] = new List<double> { lo[a] };
            foreach (double mark in marks)
            {
                double from = walls[a][walls[a].Count - 1];
                if (mark - from < Fine)
                    continue;
                int pieces = (int)Math.Ceiling((mark - from) / size[a] * n - 1e-9);
                for (int k = 1; k <= pieces; k++)
                    walls[a].Add(from + (mark - from) * k / pieces);
            }
        }
        int[] first = { int.MaxValue, int.MaxValue, int.MaxValue }, last = { -1, -1, -1 };
        double Centre(int a, int cell) => (walls[a][cell] + walls[a][cell + 1]) / 2;
        double Width(int a, int cell) => walls[a][cell + 1] - walls[a][cell];
        double filled = 0;
        int count = 0;
        for (int i = 0; i < walls[0].Count - 1; i++)
        for (int j = 0; j < walls[1].Count - 1; j++)
        for (int k = 0; k < walls[2].Count - 1; k++)
        {
            if (!Shape(new Xyz(Centre(0, i), Centre(1, j), Centre(2, k))))
                continue;
            count++;
            filled += Width(0, i) * Width(1, j) * Width(2, k);
            int[] at = { i, j, k };
            for (int a = 0; a < 3; a++)
            {
                first[a] = Math.Min(first[a], at[a]);
                last[a] = Math.Max(last[a], at[a]);
            }
        }
        if (double.IsNaN(Volume))
            Volume = filled;
        _tight = Bounds.Empty;
        if (count > 0)
        {
            // Material anywhere on the plane x[a] = at, sampled over the occupied cells.
            bool Plane(int a, double at)
            {
                int b1 = (a + 1) % 3, b2 = (a + 2) % 3;
                var q = new double[3];
                q[a] = at;
                for (int i = first[b1]; i <= last[b1]; i++)
                for (int j = first[b2]; j <= last[b2]; j++)
                {
                    q[b1] = Centre(b1, i);
                    q[b2] = Centre(b2, j);
                    if (Shape(new Xyz(q[0], q[1], q[2])))
                        return true;
                }
                return false;
            }
            double Side(int a, double inner, double outer)
            {
                for (int k = 0; k < 20; k++)
                {
                    double mid = (inner + outer) / 2;
                    if (Plane(a, mid))
                        inner = mid;
                    else
                        outer = mid;
                }
                return inner;
            }
            var min = new double[3];
            var max = new double[3];
            for (int a = 0; a < 3; a++)
            {
                min[a] = Side(a, Centre(a, first[a]), lo[a]);
                max[a] = Side(a, Centre(a, last[a]), lo[a] + size[a]);
            }
            _tight = new Bounds(new Xyz(min[0], min[1], min[2]), new Xyz(max[0], max[1], max[2]));
        }
        _measured = Version;
        return _tight;
    }

    // Whether a point (in the body's space) is in its material; null when the stand-in cannot
    // tell. Solids built by features, blocks and cylinders have one, and booleans and transforms
    // carry it on, so what a body holds can be measured (see Measure).
    internal Func<Xyz, bool> Shape { get; set; }

    // True when Extent is only an upper bound of the material (after a boolean it did not work
    // out exactly); PreciseRangeBox then measures the body.
    internal bool Loose { get; set; }

    // Counts every change of shape, so proxies and measurements know when to refresh.
    internal int Version { get; private set; }

    internal void Changed() => Version++;

    internal Vertex AddVertex(Xyz p)
    {
        var vertex = new Vertex(this, p);
        VertexList.Add(vertex);
        return vertex;
    }

    internal Edge AddEdge(Vertex start, Vertex stop)
    {
        var edge = new Edge(this) { Start = start, Stop = stop };
        EdgeList.Add(edge);
        return edge;
    }

    // A round hole along the line c + d·t: for every stretch of t in [from, to] where the line runs
    // through the material (the first one only when firstOnly), a cylindrical face with a circular
    // edge at each end; each edge is also a hole loop of the planar face it lies on.
    internal void Drill(Xyz c, Xyz d, double r, double from, double to, bool firstOnly)
    {
        if (Shape == null)
            return;
        d = d.Normalized();
        if (!Clamp(c, d, ref from, ref to))
            return;

        int steps = (int)Math.Min(200000, Math.Max(64, Math.Ceiling((to - from) / 0.005)));
        double previous = from, start = from;
        bool inside = Shape(c + d * from);
        for (int i = 1; i <= steps; i++)
        {
            double t = from + (to - from) * i / steps;
            if (Shape(c + d * t) == inside)
            {
                previous = t;
                continue;
            }
            double a = previous, b = t;
            for (int k = 0; k < 50; k++)
            {
                double m = (a + b) / 2;
                if (Shape(c + d * m) == inside)
                    a = m;
                else
                    b = m;
            }
            inside = !inside;
            previous = t;
            if (inside)
            {
                start = (a + b) / 2;
            }
            else
            {
                AddBore(c, d, r, start, (a + b) / 2);
                if (firstOnly)
                    return;
            }
        }
        if (inside)
            AddBore(c, d, r, start, to);
    }

    // Narrows [from, to] along the line c + d·t (d of unit length) to where it passes the body's
    // extent, with 1 cm to spare; false when nothing is left.
    internal bool Clamp(Xyz c, Xyz d, ref double from, ref double to)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (Xyz corner in Extent.Corners())
        {
            lo = Math.Min(lo, Xyz.Dot(corner - c, d));
            hi = Math.Max(hi, Xyz.Dot(corner - c, d));
        }
        from = Math.Max(from, lo - 1);
        to = Math.Min(to, hi + 1);
        return to > from;
    }

    private void AddBore(Xyz c, Xyz d, double r, double t0, double t1)
    {
        if (t1 - t0 < 1e-6)
            return;
        Xyz seam = Xyz.Cross(d, Math.Abs(d.X) < 0.9 ? new Xyz(1, 0, 0) : new Xyz(0, 1, 0)).Normalized();
        var bore = new Face(this) { Type = SurfaceTypeEnum.kCylinderSurface, Origin = c + d * t0, Axis = d, Radius = r, Reversed = true };
        foreach (double t in new[] { t0, t1 })
        {
            Xyz centre = c + d * t;
            Vertex vertex = AddVertex(centre + seam * r);
            Edge rim = AddEdge(vertex, vertex);
            rim.Type = CurveTypeEnum.kCircleCurve;
            rim.Center = centre;
            rim.Normal = d;
            rim.Reference = seam;
            rim.Radius = r;
            rim.Sweep = 2 * Math.PI;
            bore.AddLoop(bore.Loops.Count == 0, (rim, false));
            Face face = FaceList.Find(f => f.Type == SurfaceTypeEnum.kPlaneSurface && Math.Abs(Xyz.Dot(centre - f.Origin, f.Axis)) < 1e-6
                && new Bounds(ModelMath.ToXyz(f.Evaluator.RangeBox.MinPoint) - new Xyz(1e-6, 1e-6, 1e-6), ModelMath.ToXyz(f.Evaluator.RangeBox.MaxPoint) + new Xyz(1e-6, 1e-6, 1e-6)).Contains(new Bounds(centre, centre)));
            face?.AddLoop(false, (rim, true));
            Hull.Add(centre);
        }
        FaceList.Add(bore);
        Volume -= Math.PI * r * r * (t1 - t0);
        Version++;
    }

    // Takes a prism's material away, as a cut feature does: the faces and edges stay (they can
    // still be picked), the body stays within its extent, and its volume is measured again, the
    // prism's corners marking where the new faces lie.
    internal void Cut(Prism tool)
    {
        var cutter = new SurfaceBody();
        tool.Build(cutter);
        if (Shape == null || !Extent.Overlaps(cutter.Extent))
            return;
        Func<Xyz, bool> shape = Shape;
        Shape = p => shape(p) && !tool.Inside(p);
        Clip = Extent;
        Hull.AddRange(cutter.Hull);
        IsBox = false;
        Loose = true;
        Volume = double.NaN;
        Version++;
        Measure();
    }

    internal void MakeEmpty()
    {
        Version++;
        Shape = null;
        Loose = false;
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
        Shape = bounds.Has;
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
        Shape = source.Shape;
        Loose = source.Loose;
        Version++;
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
        Version++;
        if (Shape != null)
        {
            Func<Xyz, bool> shape = Shape;
            Matrix back = matrix.Clone();
            back.Invert();
            Shape = p => shape(ModelMath.Apply(back, p, true));
        }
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

// A body of a part as seen through an occurrence: the part's body moved by the occurrence's
// placement, with faces and edges that are proxies of the part's own. The occurrence hands out one
// proxy per body and refreshes it when the body or the placement changes (see Refresh).
public partial class SurfaceBodyProxy : SurfaceBody
{
    private int _stamp = -1;
    private Matrix _placement;

    internal SurfaceBodyProxy(SurfaceBody native, ComponentOccurrence occurrence)
    {
        Native = native is SurfaceBodyProxy proxy ? proxy.Native : native;
        Occurrence = occurrence;
        Refresh();
    }

    internal SurfaceBody Native { get; }

    internal ComponentOccurrence Occurrence { get; }

    public ComponentOccurrence ContainingOccurrence => Occurrence;

    public SurfaceBody NativeObject => Native;

    internal SurfaceBodyProxy Refresh()
    {
        Matrix placement = Occurrence.Transformation;
        if (_stamp == Native.Version && _placement != null && _placement.IsEqualTo(placement, 0))
            return this;
        CopyFrom(Native, Occurrence);
        ApplyTransform(placement);
        _stamp = Native.Version;
        _placement = placement;
        return this;
    }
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

    internal void AddLoop(bool outer, params (Edge edge, bool opposed)[] uses)
    {
        var loop = new EdgeLoop(this, outer);
        foreach ((Edge edge, bool opposed) in uses)
            loop.Uses.Add(new EdgeUse(loop, edge, opposed));
        loop.Link();
        Loops.Add(loop);
    }

    // One line for a pick list: the kind of surface and where it is.
    internal string Describe() => Type == SurfaceTypeEnum.kCylinderSurface
        ? $"Cylindrical face r={Radius:0.###} cm, axis {ModelMath.Format(Axis.X, Axis.Y, Axis.Z, "0.###")} through {ModelMath.Format(Origin.X, Origin.Y, Origin.Z, "0.###")}"
        : $"Planar face, normal {ModelMath.Format(Axis.X, Axis.Y, Axis.Z, "0.###")} through {ModelMath.Format(Origin.X, Origin.Y, Origin.Z, "0.###")}";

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

    internal string Describe() => Type == CurveTypeEnum.kLineSegmentCurve
        ? $"Straight edge {ModelMath.Format(Start.Position.X, Start.Position.Y, Start.Position.Z, "0.###")} to {ModelMath.Format(Stop.Position.X, Stop.Position.Y, Stop.Position.Z, "0.###")}"
        : $"{(Type == CurveTypeEnum.kCircleCurve ? "Circular" : "Arc")} edge r={Radius:0.###} cm about {ModelMath.Format(Center.X, Center.Y, Center.Z, "0.###")}";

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

    internal bool Has(Xyz p) =>
        !IsEmpty && p.X >= Min.X && p.Y >= Min.Y && p.Z >= Min.Z && p.X <= Max.X && p.Y <= Max.Y && p.Z <= Max.Z;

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

// A profile extruded straight: the regions (sketch-space loops, material on the left) lie in the
// plane through O spanned by X and Y and are swept along N = X × Y from 0 to Depth.
internal sealed class Prism
{
    internal Prism(Xyz origin, Xyz xAxis, Xyz yAxis, double depth, List<List<List<Seg>>> regions)
    {
        O = origin;
        X = xAxis.Normalized();
        Y = yAxis.Normalized();
        N = Xyz.Cross(X, Y);
        Depth = depth;
        Regions = regions;
    }

    internal Xyz O, X, Y, N;
    internal double Depth;
    internal List<List<List<Seg>>> Regions;

    internal Xyz At(V2 p, double w) => O + X * p.X + Y * p.Y + N * w;

    internal bool Inside(Xyz p)
    {
        Xyz d = p - O;
        double w = Xyz.Dot(d, N);
        if (w < 0 || w > Depth)
            return false;
        var q = new V2(Xyz.Dot(d, X), Xyz.Dot(d, Y));
        return Regions.Exists(r => Seg.Inside(r[0], q) && !r.Exists(h => !ReferenceEquals(h, r[0]) && Seg.Inside(h, q)));
    }

    // Makes the body this prism: per loop piece a side face (a plane facing out of the material for
    // a line, a cylinder for an arc or circle), per region a bottom face (at the sketch plane,
    // facing -N) and a top face (facing N); edges along the pieces at both ends and up each corner.
    internal void Build(SurfaceBody body)
    {
        body.MakeEmpty();
        body.Shape = Inside;
        double area = 0;
        foreach (List<List<Seg>> region in Regions)
        {
            var bottom = new Face(body) { Origin = At(region[0][0].A, 0), Axis = N * -1 };
            var top = new Face(body) { Origin = At(region[0][0].A, Depth), Axis = N };
            foreach (List<Seg> loop in region)
            {
                area += Seg.Area(loop);
                int n = loop.Count;
                bool lone = n == 1 && loop[0].IsCircle;
                var vb = new Vertex[n];
                var vt = new Vertex[n];
                for (int i = 0; i < n; i++)
                {
                    vb[i] = body.AddVertex(At(loop[i].A, 0));
                    vt[i] = body.AddVertex(At(loop[i].A, Depth));
                }
                var eb = new Edge[n];
                var et = new Edge[n];
                var ev = new Edge[n];
                for (int i = 0; i < n; i++)
                {
                    eb[i] = Curve(body, loop[i], 0, vb[i], vb[(i + 1) % n]);
                    et[i] = Curve(body, loop[i], Depth, vt[i], vt[(i + 1) % n]);
                    if (!lone)
                        ev[i] = body.AddEdge(vb[i], vt[i]);
                }
                for (int i = 0; i < n; i++)
                {
                    Seg s = loop[i];
                    var side = new Face(body);
                    if (s.IsArc)
                    {
                        side.Type = SurfaceTypeEnum.kCylinderSurface;
                        side.Origin = At(s.C, 0);
                        side.Axis = N;
                        side.Radius = s.R;
                        side.Reversed = s.S < 0;
                    }
                    else
                    {
                        V2 t = s.Tangent(0);
                        side.Origin = At(s.A, 0);
                        side.Axis = X * t.Y - Y * t.X;
                    }
                    if (lone)
                    {
                        side.AddLoop(true, (eb[0], false));
                        side.AddLoop(false, (et[0], false));
                    }
                    else
                    {
                        side.AddLoop(true, (eb[i], false), (ev[(i + 1) % n], false), (et[i], true), (ev[i], true));
                    }
                    body.FaceList.Add(side);
                }
                var up = new List<(Edge, bool)>();
                var down = new List<(Edge, bool)>();
                for (int i = 0; i < n; i++)
                {
                    up.Add((et[i], false));
                    down.Insert(0, (eb[i], true));
                }
                top.AddLoop(top.Loops.Count == 0, up.ToArray());
                bottom.AddLoop(bottom.Loops.Count == 0, down.ToArray());

                // What bounds the prism: its corners, and where its arcs reach furthest along each axis.
                foreach (Seg s in loop)
                {
                    if (!s.IsArc)
                        continue;
                    for (int k = 0; k < 3; k++)
                    {
                        double angle = Math.Atan2(Xyz.Component(Y, k), Xyz.Component(X, k));
                        foreach (double a in new[] { angle, angle + Math.PI })
                        {
                            if (s.OnArc(a))
                            {
                                body.Hull.Add(At(s.Polar(a), 0));
                                body.Hull.Add(At(s.Polar(a), Depth));
                            }
                        }
                    }
                }
            }
            body.FaceList.Add(bottom);
            body.FaceList.Add(top);
        }
        foreach (Vertex vertex in body.VertexList)
            body.Hull.Add(vertex.Position);
        body.Volume = area * Depth;
        body.IsBox = Math.Abs(body.Extent.Volume - body.Volume) < 1e-9 * Math.Max(1, body.Volume);
    }

    private Edge Curve(SurfaceBody body, Seg s, double w, Vertex start, Vertex stop)
    {
        Edge edge = body.AddEdge(start, stop);
        if (s.IsArc)
        {
            edge.Type = s.IsCircle ? CurveTypeEnum.kCircleCurve : CurveTypeEnum.kCircularArcCurve;
            edge.Center = At(s.C, w);
            edge.Normal = s.S > 0 ? N : N * -1;
            edge.Reference = X * Math.Cos(s.A0) + Y * Math.Sin(s.A0);
            edge.Radius = s.R;
            edge.Sweep = Math.Abs(s.S);
        }
        return edge;
    }
}

// An arc's evaluator (read late-bound by the contour picking), the same as an arc edge's.
public partial class Arc3d
{
    public CurveEvaluator Evaluator
    {
        get
        {
            Xyz centre = ModelMath.ToXyz(Center), start = ModelMath.ToXyz(StartPoint), normal = new Xyz(Normal.X, Normal.Y, Normal.Z);
            return new Edge(null)
            {
                Type = CurveTypeEnum.kCircularArcCurve,
                Center = centre,
                Normal = normal,
                Reference = (start - centre).Normalized(),
                Radius = Radius,
                Sweep = SweepAngle,
                Start = new Vertex(null, start),
                Stop = new Vertex(null, ModelMath.ToXyz(EndPoint))
            }.Evaluator;
        }
    }
}
