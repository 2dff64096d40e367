// Stand-in for Inventor's part modelling API (Inventor cannot run here): work planes, sketches, profiles and features, recorded in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Inventor;

public partial class PartComponentDefinition : ComponentDefinition
{
    private PartFeatures _features;
    private PlanarSketches _sketches;
    private SurfaceBodies _surfaceBodies;
    private WorkPlanes _workPlanes;

    internal PartComponentDefinition(PartDocument document)
        : base(document)
    {
    }

    internal PartDocument Part => (PartDocument)OwnerDocument;

    public PartFeatures Features => _features ??= new PartFeatures(this);

    public PlanarSketches Sketches => _sketches ??= new PlanarSketches(this);

    // The part's solid bodies: one per new-body extrusion, in feature order (see Rebuild).
    public SurfaceBodies SurfaceBodies => _surfaceBodies ??= new SurfaceBodies();

    public WorkPlanes WorkPlanes => _workPlanes ??= new WorkPlanes(this);

    // Replays the features in order: each new-body extrusion (re)builds its prism in place (the
    // body object stays the same), each extruded cut drills its circles into the bodies before it
    // and takes its other regions away from them.
    internal void Rebuild()
    {
        // Only extrusions change the bodies here. Fillet and split features are recorded and named
        // but leave every body as it was, whereas in Inventor a fillet rounds its edges and a
        // split takes away one side of the part.
        var bodies = new List<SurfaceBody>();
        foreach (PartFeature feature in Features.Items)
            (feature as ExtrudeFeature)?.Apply(bodies);
        SurfaceBodies.Items.Clear();
        SurfaceBodies.Items.AddRange(bodies);
    }

    internal override void Describe(StringBuilder text)
    {
        foreach (SurfaceBody body in SurfaceBodies.Items)
        {
            Bounds b = body.Extent;
            text.Append("Body|").Append(body.Volume.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(body.FaceList.Count.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(ModelMath.Format(b.Min.X, b.Min.Y, b.Min.Z)).Append('|').Append(ModelMath.Format(b.Max.X, b.Max.Y, b.Max.Z)).Append('\n');
        }
        foreach (WorkPlane plane in WorkPlanes.Items)
            text.Append("WorkPlane|").Append(plane.Name).Append('|').Append(ModelMath.Format(plane.Origin.X, plane.Origin.Y, plane.Origin.Z)).Append('\n');
        foreach (PlanarSketch sketch in Sketches.Items)
            text.Append("Sketch|").Append(sketch.Name).Append('|').Append(sketch.Entities.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (PartFeature feature in Features.Items)
            text.Append("Feature|").Append(feature.Name).Append('|').Append(feature.Describe()).Append('\n');
        base.Describe(text);
    }
}

// ---------------------------------------------------------------- work planes

public partial class WorkPlanes
{
    internal readonly List<WorkPlane> Items = new List<WorkPlane>();
    private int _addedCount;

    // The three origin planes, in the host's order: YZ, XZ, XY (WorkPlanes[3] is the XY plane).
    internal WorkPlanes(PartComponentDefinition parent)
    {
        Parent = parent;
        Items.Add(new WorkPlane(this, "YZ Plane", new Xyz(0, 0, 0), new Xyz(0, 1, 0), new Xyz(0, 0, 1), true, true));
        Items.Add(new WorkPlane(this, "XZ Plane", new Xyz(0, 0, 0), new Xyz(0, 0, 1), new Xyz(1, 0, 0), true, true));
        Items.Add(new WorkPlane(this, "XY Plane", new Xyz(0, 0, 0), new Xyz(1, 0, 0), new Xyz(0, 1, 0), true, true));
    }

    internal PartComponentDefinition Parent { get; }

    public int Count => Items.Count;

    public WorkPlane this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
                throw new ArgumentException($"There is no work plane {Index}; the part has {Items.Count}.", nameof(Index));
            return Items[Index - 1];
        }
    }

    // A plane fixed in part space through Point, spanned by the two axes (the Y axis is made
    // square to the X axis, as a plane needs).
    public WorkPlane AddFixed(Point Point, UnitVector XAxis, UnitVector YAxis, bool Construction = false)
    {
        Frame(Point, XAxis, YAxis, out Xyz x, out Xyz y);
        _addedCount++;
        var plane = new WorkPlane(this, "Work Plane" + _addedCount.ToString(CultureInfo.InvariantCulture),
            new Xyz(Point.X, Point.Y, Point.Z), x, y, false, Construction);
        Items.Add(plane);
        return plane;
    }

    internal static void Frame(Point Point, UnitVector XAxis, UnitVector YAxis, out Xyz x, out Xyz y)
    {
        if (Point == null)
            throw new ArgumentNullException(nameof(Point));
        if (XAxis == null)
            throw new ArgumentNullException(nameof(XAxis));
        if (YAxis == null)
            throw new ArgumentNullException(nameof(YAxis));

        x = new Xyz(XAxis.X, XAxis.Y, XAxis.Z).Normalized();
        y = new Xyz(YAxis.X, YAxis.Y, YAxis.Z);
        y = (y - x * Xyz.Dot(x, y)).Normalized();
        if (x.Length < 0.5 || y.Length < 0.5)
            throw new ArgumentException("The two axes of a work plane must be distinct directions.");
    }
}

public partial class WorkPlane
{
    internal WorkPlane(WorkPlanes owner, string name, Xyz origin, Xyz xAxis, Xyz yAxis, bool isOrigin, bool construction)
    {
        Owner = owner;
        Name = name;
        Origin = origin;
        XAxis = xAxis;
        YAxis = yAxis;
        IsOriginPlane = isOrigin;
        Construction = construction;
        Visible = !isOrigin;
    }

    internal WorkPlanes Owner { get; }

    internal string Name { get; }

    internal Xyz Origin { get; private set; }

    internal Xyz XAxis { get; private set; }

    internal Xyz YAxis { get; private set; }

    internal Xyz Normal => Xyz.Cross(XAxis, YAxis);

    internal bool IsOriginPlane { get; }

    internal bool Construction { get; }

    internal bool IsDeleted { get; private set; }

    public bool Visible { get; set; }

    public void GetPosition(out Point Origin, out UnitVector XAxis, out UnitVector YAxis)
    {
        Origin = new Point(this.Origin.X, this.Origin.Y, this.Origin.Z);
        XAxis = new UnitVector(this.XAxis.X, this.XAxis.Y, this.XAxis.Z);
        YAxis = new UnitVector(this.YAxis.X, this.YAxis.Y, this.YAxis.Z);
    }

    // Moves the plane to a new fixed position; the sketches drawn on it, and the features built
    // from them or split by it, follow when the part rebuilds.
    public void SetFixed(Point Point, UnitVector XAxis, UnitVector YAxis)
    {
        if (IsOriginPlane)
            throw new InvalidOperationException($"The origin plane \"{Name}\" cannot be moved.");
        WorkPlanes.Frame(Point, XAxis, YAxis, out Xyz x, out Xyz y);
        Origin = new Xyz(Point.X, Point.Y, Point.Z);
        this.XAxis = x;
        this.YAxis = y;
        Owner.Parent.Rebuild();
    }

    // The origin planes cannot be deleted. Without RetainDependents, sketches drawn on the
    // plane go with it.
    public void Delete(bool RetainDependents = false)
    {
        if (IsOriginPlane)
            throw new InvalidOperationException($"The origin plane \"{Name}\" cannot be deleted.");
        if (IsDeleted)
            return;
        IsDeleted = true;
        Owner.Items.Remove(this);
        if (!RetainDependents)
        {
            foreach (PlanarSketch sketch in Owner.Parent.Sketches.Items.ToArray())
            {
                if (ReferenceEquals(sketch.PlanarEntity, this))
                    sketch.Delete();
            }
        }
    }
}

// ---------------------------------------------------------------- planar sketches

public partial class PlanarSketches
{
    internal readonly List<PlanarSketch> Items = new List<PlanarSketch>();
    private int _addedCount;

    internal PlanarSketches(PartComponentDefinition parent)
    {
        Parent = parent;
    }

    internal PartComponentDefinition Parent { get; }

    public int Count => Items.Count;

    public PlanarSketch this[int Index] => Items[Index - 1];

    // The sketch takes the plane's frame: its X and Y axes are the plane's.
    public PlanarSketch Add(WorkPlane PlanarEntity, bool UseFaceEdges = false)
    {
        // Only a work plane is accepted as the sketch plane here; Inventor also takes other planar
        // entities, such as a planar face.
        if (PlanarEntity == null)
            throw new ArgumentNullException(nameof(PlanarEntity));
        if (PlanarEntity.IsDeleted || !ReferenceEquals(PlanarEntity.Owner.Parent, Parent))
            throw new ArgumentException("The work plane is not part of this part.", nameof(PlanarEntity));

        _addedCount++;
        var sketch = new PlanarSketch(this, "Sketch" + _addedCount.ToString(CultureInfo.InvariantCulture), PlanarEntity);
        Items.Add(sketch);
        return sketch;
    }
}

public partial class Sketch
{
    internal Sketch(string name)
    {
        Name = name;
    }

    internal string Name { get; }
}

public partial class PlanarSketch : Sketch
{
    // Every entity in the order it was made: points and curves.
    internal readonly List<SketchEntity> Entities = new List<SketchEntity>();
    private Profiles _profiles;
    private SketchLines _sketchLines;
    private SketchArcs _sketchArcs;
    private SketchCircles _sketchCircles;

    internal PlanarSketch(PlanarSketches owner, string name, WorkPlane plane)
        : base(name)
    {
        Owner = owner;
        Plane = plane;
    }

    internal PlanarSketches Owner { get; }

    internal WorkPlane Plane { get; }

    internal Xyz Origin => Plane.Origin;

    internal Xyz XAxis => Plane.XAxis;

    internal Xyz YAxis => Plane.YAxis;

    internal Xyz Normal => Xyz.Cross(XAxis, YAxis);

    internal bool IsDeleted { get; private set; }

    public object PlanarEntity => Plane;

    public Profiles Profiles => _profiles ??= new Profiles(this);

    public SketchLines SketchLines => _sketchLines ??= new SketchLines(this);

    public SketchArcs SketchArcs => _sketchArcs ??= new SketchArcs(this);

    public SketchCircles SketchCircles => _sketchCircles ??= new SketchCircles(this);

    public SketchEntitiesEnumerator SketchEntities => new SketchEntitiesEnumerator(Entities);

    public Point SketchToModelSpace(Point2d SketchCoordinate)
    {
        if (SketchCoordinate == null)
            throw new ArgumentNullException(nameof(SketchCoordinate));
        Xyz p = ToModel(SketchCoordinate.X, SketchCoordinate.Y);
        return new Point(p.X, p.Y, p.Z);
    }

    // A model point off the sketch plane lands on it (projected along the plane normal).
    public Point2d ModelToSketchSpace(Point ModelCoordinate)
    {
        if (ModelCoordinate == null)
            throw new ArgumentNullException(nameof(ModelCoordinate));
        Xyz d = new Xyz(ModelCoordinate.X, ModelCoordinate.Y, ModelCoordinate.Z) - Origin;
        return new Point2d(Xyz.Dot(d, XAxis), Xyz.Dot(d, YAxis));
    }

    public void Delete()
    {
        if (IsDeleted)
            return;
        IsDeleted = true;
        Owner.Items.Remove(this);
    }

    internal Xyz ToModel(double u, double v) => Origin + XAxis * u + YAxis * v;

    // A sketch point of this sketch, or a Point2d that becomes a new one.
    internal SketchPoint PointFrom(object point, string parameterName)
    {
        switch (point)
        {
            case SketchPoint sketchPoint when ReferenceEquals(sketchPoint.Sketch, this):
                return sketchPoint;
            case SketchPoint _:
                throw new ArgumentException("The sketch point belongs to another sketch.", parameterName);
            case Point2d position:
                var created = new SketchPoint(this, position.X, position.Y);
                Entities.Add(created);
                return created;
            default:
                throw new ArgumentException("Expected a Point2d or a SketchPoint.", parameterName);
        }
    }

    internal T AddCurve<T>(T curve) where T : SketchEntity
    {
        Entities.Add(curve);
        return curve;
    }
}

public partial class Profiles
{
    internal readonly List<Profile> Items = new List<Profile>();

    internal Profiles(PlanarSketch sketch)
    {
        Sketch = sketch;
    }

    internal PlanarSketch Sketch { get; }

    public int Count => Items.Count;

    // Curves given (an ObjectCollection of this sketch's curves) make the profile from exactly
    // those; otherwise every curve of the sketch is taken. A sketch with no curve has no profile.
    public Profile AddForSolid(bool Combine = true, object Curves = null, object ProfilePath = null)
    {
        var curves = new List<SketchEntity>();
        if (Curves is ObjectCollection given)
        {
            foreach (object item in given.Items)
            {
                if (!(item is SketchEntity entity) || entity is SketchPoint || !ReferenceEquals(entity.Sketch, Sketch))
                    throw new ArgumentException("Every curve of a profile must be a curve of this sketch.", nameof(Curves));
                if (!curves.Contains(entity))
                    curves.Add(entity);
            }
        }
        else
        {
            foreach (SketchEntity entity in Sketch.Entities)
            {
                if (!(entity is SketchPoint))
                    curves.Add(entity);
            }
        }

        var profile = new Profile(Sketch, curves, Combine);
        if (profile.Loops.Count == 0)
            throw new ArgumentException("The sketch has no closed curves to make a profile from.");
        Items.Add(profile);
        return profile;
    }
}

public partial class Profile
{
    internal readonly List<SketchEntity> Curves;

    private List<List<List<Seg>>> _regions;

    internal Profile(PlanarSketch sketch, List<SketchEntity> curves, bool combine)
    {
        Sketch = sketch;
        Curves = curves;
        Combine = combine;
        var segs = new List<Seg>();
        foreach (SketchEntity curve in curves)
        {
            switch (curve)
            {
                case SketchLine line:
                    segs.Add(Seg.Line(new V2(line.Start.X, line.Start.Y), new V2(line.End.X, line.End.Y), line.Start, line.End));
                    break;
                case SketchArc arc:
                    segs.Add(Seg.Arc(new V2(arc.CenterX, arc.CenterY), arc.Radius, arc.StartAngle, arc.SweepAngle,
                        new V2(arc.Start.X, arc.Start.Y), new V2(arc.End.X, arc.End.Y), arc.Start, arc.End));
                    break;
                case SketchCircle circle:
                    segs.Add(Seg.Circle(new V2(circle.CenterX, circle.CenterY), circle.Radius));
                    break;
            }
        }
        Loops = Seg.Chain(segs);
    }

    // The closed loops the curves make (curves that close no loop are left out).
    internal List<List<Seg>> Loops { get; }

    // The material of the profile as regions: each an outer loop (counter-clockwise) and its holes
    // (clockwise), the material always on the left. Nested loops alternate material and hole,
    // overlapping loops are joined.
    internal List<List<List<Seg>>> Regions => _regions ??= Seg.Regions(Loops);

    internal PlanarSketch Sketch { get; }

    internal bool Combine { get; }

    public object Parent => Sketch;
}

// ---------------------------------------------------------------- sketch entities

public partial class SketchEntity
{
    internal SketchEntity(PlanarSketch sketch)
    {
        Sketch = sketch;
    }

    internal PlanarSketch Sketch { get; }

    public Sketch Parent => Sketch;
}

public partial class SketchEntitiesEnumerator : IEnumerable
{
    internal readonly List<SketchEntity> Items;

    internal SketchEntitiesEnumerator(IEnumerable<SketchEntity> items)
    {
        Items = new List<SketchEntity>(items);
    }

    public int Count => Items.Count;

    public SketchEntity this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class SketchPoint : SketchEntity
{
    internal SketchPoint(PlanarSketch sketch, double x, double y)
        : base(sketch)
    {
        X = x;
        Y = y;
    }

    internal double X { get; }

    internal double Y { get; }

    // A fresh Point2d each time, so changing it leaves the sketch alone.
    public Point2d Geometry => new Point2d(X, Y);
}

public partial class SketchLines
{
    internal readonly List<SketchLine> Items = new List<SketchLine>();

    internal SketchLines(PlanarSketch sketch)
    {
        Sketch = sketch;
    }

    internal PlanarSketch Sketch { get; }

    public int Count => Items.Count;

    public SketchLine this[int Index] => Items[Index - 1];

    // Each end is a Point2d (a new sketch point) or a SketchPoint of this sketch (shared).
    public SketchLine AddByTwoPoints(object StartPoint, object EndPoint)
    {
        SketchPoint start = Sketch.PointFrom(StartPoint, nameof(StartPoint));
        SketchPoint end = Sketch.PointFrom(EndPoint, nameof(EndPoint));
        if (ReferenceEquals(start, end) || (Math.Abs(start.X - end.X) < 1e-9 && Math.Abs(start.Y - end.Y) < 1e-9))
            throw new ArgumentException("A sketch line needs two distinct points.");
        var line = Sketch.AddCurve(new SketchLine(Sketch, start, end));
        Items.Add(line);
        return line;
    }

    // Four lines joined at four shared corners, starting at PointOne.
    public SketchEntitiesEnumerator AddAsTwoPointRectangle(Point2d PointOne, Point2d PointTwo)
    {
        if (PointOne == null)
            throw new ArgumentNullException(nameof(PointOne));
        if (PointTwo == null)
            throw new ArgumentNullException(nameof(PointTwo));
        if (Math.Abs(PointOne.X - PointTwo.X) < 1e-9 || Math.Abs(PointOne.Y - PointTwo.Y) < 1e-9)
            throw new ArgumentException("The two corners of a rectangle must differ in both directions.");

        SketchPoint a = Sketch.PointFrom(new Point2d(PointOne.X, PointOne.Y), nameof(PointOne));
        SketchPoint b = Sketch.PointFrom(new Point2d(PointTwo.X, PointOne.Y), nameof(PointTwo));
        SketchPoint c = Sketch.PointFrom(new Point2d(PointTwo.X, PointTwo.Y), nameof(PointTwo));
        SketchPoint d = Sketch.PointFrom(new Point2d(PointOne.X, PointTwo.Y), nameof(PointOne));
        var lines = new List<SketchEntity>
        {
            AddByTwoPoints(a, b),
            AddByTwoPoints(b, c),
            AddByTwoPoints(c, d),
            AddByTwoPoints(d, a)
        };
        return new SketchEntitiesEnumerator(lines);
    }
}

public partial class SketchLine : SketchEntity
{
    internal SketchLine(PlanarSketch sketch, SketchPoint start, SketchPoint end)
        : base(sketch)
    {
        Start = start;
        End = end;
    }

    internal SketchPoint Start { get; }

    internal SketchPoint End { get; }

    public SketchPoint StartSketchPoint => Start;

    public SketchPoint EndSketchPoint => End;

    public LineSegment2d Geometry => new LineSegment2d(new Point2d(Start.X, Start.Y), new Point2d(End.X, End.Y));

    // The line in part space (read late-bound by the contour picking).
    public LineSegment Geometry3d
    {
        get
        {
            Xyz a = Sketch.ToModel(Start.X, Start.Y);
            Xyz b = Sketch.ToModel(End.X, End.Y);
            return new LineSegment(new Point(a.X, a.Y, a.Z), new Point(b.X, b.Y, b.Z));
        }
    }
}

public partial class SketchArcs
{
    internal readonly List<SketchArc> Items = new List<SketchArc>();

    internal SketchArcs(PlanarSketch sketch)
    {
        Sketch = sketch;
    }

    internal PlanarSketch Sketch { get; }

    public int Count => Items.Count;

    public SketchArc this[int Index] => Items[Index - 1];

    // The radius is the distance from the centre to the start; the end fixes where the arc
    // stops. The arc is kept counter-clockwise: a clockwise one is stored from its end to its start.
    public SketchArc AddByCenterStartEndPoint(Point2d CenterPoint, object StartPoint, object EndPoint, bool CounterClockwise = true)
    {
        if (CenterPoint == null)
            throw new ArgumentNullException(nameof(CenterPoint));
        SketchPoint start = Sketch.PointFrom(StartPoint, nameof(StartPoint));
        SketchPoint end = Sketch.PointFrom(EndPoint, nameof(EndPoint));
        double radius = Math.Sqrt((start.X - CenterPoint.X) * (start.X - CenterPoint.X) + (start.Y - CenterPoint.Y) * (start.Y - CenterPoint.Y));
        if (radius < 1e-9)
            throw new ArgumentException("The arc's start point lies on its centre.");

        var arc = CounterClockwise
            ? new SketchArc(Sketch, CenterPoint.X, CenterPoint.Y, radius, start, end)
            : new SketchArc(Sketch, CenterPoint.X, CenterPoint.Y, radius, end, start);
        Sketch.AddCurve(arc);
        Items.Add(arc);
        return arc;
    }
}

public partial class SketchArc : SketchEntity
{
    internal SketchArc(PlanarSketch sketch, double centerX, double centerY, double radius, SketchPoint start, SketchPoint end)
        : base(sketch)
    {
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
        Start = start;
        End = end;
    }

    internal double CenterX { get; }

    internal double CenterY { get; }

    internal double Radius { get; }

    // Counter-clockwise from Start to End.
    internal SketchPoint Start { get; }

    internal SketchPoint End { get; }

    internal double StartAngle => Math.Atan2(Start.Y - CenterY, Start.X - CenterX);

    // In (0, 2π]: an arc whose ends meet is a full turn.
    internal double SweepAngle
    {
        get
        {
            double sweep = Math.Atan2(End.Y - CenterY, End.X - CenterX) - StartAngle;
            while (sweep <= 1e-12)
                sweep += 2 * Math.PI;
            while (sweep > 2 * Math.PI)
                sweep -= 2 * Math.PI;
            return sweep;
        }
    }

    public SketchPoint StartSketchPoint => Start;

    public SketchPoint EndSketchPoint => End;

    public Arc2d Geometry => new Arc2d(new Point2d(CenterX, CenterY), Radius, StartAngle, SweepAngle);

    // The arc in part space (read late-bound by the contour picking).
    public Arc3d Geometry3d
    {
        get
        {
            Xyz centre = Sketch.ToModel(CenterX, CenterY);
            Xyz normal = Sketch.Normal;
            Xyz reference = (Sketch.ToModel(Start.X, Start.Y) - centre).Normalized();
            return new Arc3d(
                new Point(centre.X, centre.Y, centre.Z),
                new UnitVector(normal.X, normal.Y, normal.Z),
                new UnitVector(reference.X, reference.Y, reference.Z),
                Radius, 0, SweepAngle);
        }
    }
}

public partial class SketchCircles
{
    internal readonly List<SketchCircle> Items = new List<SketchCircle>();

    internal SketchCircles(PlanarSketch sketch)
    {
        Sketch = sketch;
    }

    internal PlanarSketch Sketch { get; }

    public int Count => Items.Count;

    public SketchCircle this[int Index] => Items[Index - 1];

    public SketchCircle AddByCenterRadius(Point2d CenterPoint, double Radius)
    {
        if (CenterPoint == null)
            throw new ArgumentNullException(nameof(CenterPoint));
        if (!(Radius > 0))
            throw new ArgumentException("A circle needs a radius above zero.", nameof(Radius));
        var circle = Sketch.AddCurve(new SketchCircle(Sketch, CenterPoint.X, CenterPoint.Y, Radius));
        Items.Add(circle);
        return circle;
    }
}

public partial class SketchCircle : SketchEntity
{
    internal SketchCircle(PlanarSketch sketch, double centerX, double centerY, double radius)
        : base(sketch)
    {
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
    }

    internal double CenterX { get; }

    internal double CenterY { get; }

    internal double Radius { get; }

    public Circle2d Geometry => new Circle2d(new Point2d(CenterX, CenterY), Radius);

    // The circle in part space (read late-bound by the contour picking).
    public Circle Geometry3d
    {
        get
        {
            Xyz centre = Sketch.ToModel(CenterX, CenterY);
            Xyz normal = Sketch.Normal;
            return new Circle(new Point(centre.X, centre.Y, centre.Z), new UnitVector(normal.X, normal.Y, normal.Z), Radius);
        }
    }
}

// ---------------------------------------------------------------- features

public partial class PartFeatures : IEnumerable
{
    // Every feature in the order it was added.
    internal readonly List<PartFeature> Items = new List<PartFeature>();
    private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);
    private ExtrudeFeatures _extrudeFeatures;
    private FilletFeatures _filletFeatures;
    private SplitFeatures _splitFeatures;

    internal PartFeatures(PartComponentDefinition parent)
    {
        Parent = parent;
    }

    internal PartComponentDefinition Parent { get; }

    public int Count => Items.Count;

    public ExtrudeFeatures ExtrudeFeatures => _extrudeFeatures ??= new ExtrudeFeatures(this);

    public FilletFeatures FilletFeatures => _filletFeatures ??= new FilletFeatures(this);

    public SplitFeatures SplitFeatures => _splitFeatures ??= new SplitFeatures(this);

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();

    // "Extrusion1", "Extrusion2", ...: the number counts up per kind and is never reused.
    internal string NextName(string kind)
    {
        _counts.TryGetValue(kind, out int count);
        string name;
        do
        {
            count++;
            name = kind + count.ToString(CultureInfo.InvariantCulture);
        }
        while (Items.Exists(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)));
        _counts[kind] = count;
        return name;
    }

    internal T Added<T>(T feature) where T : PartFeature
    {
        Items.Add(feature);
        return feature;
    }

    internal List<T> OfKind<T>() where T : PartFeature
    {
        var list = new List<T>();
        foreach (PartFeature feature in Items)
        {
            if (feature is T wanted)
                list.Add(wanted);
        }
        return list;
    }
}

public partial class PartFeature
{
    private string _name;
    private AttributeSets _attributeSets;

    internal PartFeature(PartFeatures owner, string name)
    {
        Owner = owner;
        _name = name;
    }

    internal PartFeatures Owner { get; }

    internal bool IsDeleted { get; private set; }

    public AttributeSets AttributeSets => _attributeSets ??= new AttributeSets();

    // Names are unique in the part (case ignored), as in the host.
    public string Name
    {
        get => _name;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A feature needs a name.", nameof(value));
            if (Owner.Items.Exists(f => !ReferenceEquals(f, this) && string.Equals(f.Name, value, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"A feature named \"{value}\" already exists.", nameof(value));
            _name = value;
        }
    }

    // Without RetainConsumedSketches the sketch the feature was built from goes with it.
    public void Delete(bool RetainConsumedSketches = false, bool RetainDependentFeaturesAndSketches = false, bool RetainDependentWorkFeatures = false)
    {
        if (IsDeleted)
            return;
        IsDeleted = true;
        Owner.Items.Remove(this);
        if (!RetainConsumedSketches && ConsumedSketch != null && !Owner.Items.Exists(f => ReferenceEquals(f.ConsumedSketch, ConsumedSketch)))
            ConsumedSketch.Delete();
        Owner.Parent.Rebuild();
    }

    internal virtual PlanarSketch ConsumedSketch => null;

    internal virtual string Describe() => GetType().Name;
}

public partial class ExtrudeFeatures
{
    internal ExtrudeFeatures(PartFeatures features)
    {
        Features = features;
    }

    internal PartFeatures Features { get; }

    public int Count => Features.OfKind<ExtrudeFeature>().Count;

    public ExtrudeFeature this[int Index]
    {
        get
        {
            List<ExtrudeFeature> list = Features.OfKind<ExtrudeFeature>();
            if (Index < 1 || Index > list.Count)
                throw new ArgumentException($"There is no extrusion {Index}; the part has {list.Count}.", nameof(Index));
            return list[Index - 1];
        }
    }

    public ExtrudeDefinition CreateExtrudeDefinition(Profile Profile, PartFeatureOperationEnum Operation)
    {
        if (Profile == null)
            throw new ArgumentNullException(nameof(Profile));
        if (!ReferenceEquals(Profile.Sketch.Owner.Parent, Features.Parent) || Profile.Sketch.IsDeleted)
            throw new ArgumentException("The profile is not in this part.", nameof(Profile));
        return new ExtrudeDefinition(Profile, Operation);
    }

    public ExtrudeFeature Add(ExtrudeDefinition Definition)
    {
        if (Definition == null)
            throw new ArgumentNullException(nameof(Definition));
        if (Definition.Extent == ExtrudeExtent.None)
            throw new ArgumentException("The extrusion has no extent; set one on the definition first.", nameof(Definition));
        if (Definition.Profile.Sketch.IsDeleted)
            throw new ArgumentException("The profile's sketch has been deleted.", nameof(Definition));
        if (Definition.Operation == PartFeatureOperationEnum.kNewBodyOperation)
        {
            if (Definition.Extent != ExtrudeExtent.Distance)
                throw new ArgumentException("A new body needs a distance extent.", nameof(Definition));
            _ = Definition.Profile.Regions;
        }
        ExtrudeFeature feature = Features.Added(new ExtrudeFeature(Features, Features.NextName("Extrusion"), Definition.Copy()));
        Features.Parent.Rebuild();
        return feature;
    }
}

internal enum ExtrudeExtent
{
    None,
    Distance,
    ThroughAll,
    ToNext
}

public partial class ExtrudeDefinition
{
    internal ExtrudeDefinition(Profile profile, PartFeatureOperationEnum operation)
    {
        Profile = profile;
        Operation = operation;
    }

    internal Profile Profile { get; }

    internal PartFeatureOperationEnum Operation { get; }

    internal ExtrudeExtent Extent { get; set; }

    internal double Distance { get; set; }

    internal PartFeatureExtentDirectionEnum Direction { get; set; } = PartFeatureExtentDirectionEnum.kPositiveExtentDirection;

    internal SurfaceBody TerminatingBody { get; set; }

    public void SetDistanceExtent(double Distance, PartFeatureExtentDirectionEnum ExtentDirection)
    {
        if (!(Distance > 0))
            throw new ArgumentException("An extrusion distance must be above zero.", nameof(Distance));
        Extent = ExtrudeExtent.Distance;
        this.Distance = Distance;
        Direction = ExtentDirection;
        TerminatingBody = null;
    }

    public void SetThroughAllExtent(PartFeatureExtentDirectionEnum ExtentDirection)
    {
        Extent = ExtrudeExtent.ThroughAll;
        Distance = 0;
        Direction = ExtentDirection;
        TerminatingBody = null;
    }

    public void SetToNextExtent(PartFeatureExtentDirectionEnum ExtentDirection, SurfaceBody TerminatingBody)
    {
        if (ExtentDirection == PartFeatureExtentDirectionEnum.kSymmetricExtentDirection)
            throw new ArgumentException("A to-next extent runs one way only.", nameof(ExtentDirection));
        Extent = ExtrudeExtent.ToNext;
        Distance = 0;
        Direction = ExtentDirection;
        this.TerminatingBody = TerminatingBody;
    }

    internal ExtrudeDefinition Copy() => new ExtrudeDefinition(Profile, Operation)
    {
        Extent = Extent,
        Distance = Distance,
        Direction = Direction,
        TerminatingBody = TerminatingBody
    };
}

public partial class ExtrudeFeature : PartFeature
{
    internal ExtrudeFeature(PartFeatures owner, string name, ExtrudeDefinition definition)
        : base(owner, name)
    {
        Definition = definition;
    }

    // The feature's own copy of its definition; SetDistanceExtent edits it.
    internal ExtrudeDefinition Definition { get; }

    public Profile Profile => Definition.Profile;

    // The new body of a new-body extrusion; the same object through every rebuild.
    internal SurfaceBody Body { get; private set; }

    public void SetDistanceExtent(double Distance, PartFeatureExtentDirectionEnum ExtentDirection)
    {
        Definition.SetDistanceExtent(Distance, ExtentDirection);
        Owner.Parent.Rebuild();
    }

    // Along the sketch normal (negated for a negative extent), the span [from, to] the extrusion covers.
    internal void Span(out Xyz direction, out double from, out double to)
    {
        ExtrudeDefinition d = Definition;
        direction = d.Direction == PartFeatureExtentDirectionEnum.kNegativeExtentDirection ? d.Profile.Sketch.Normal * -1 : d.Profile.Sketch.Normal;
        bool both = d.Direction == PartFeatureExtentDirectionEnum.kSymmetricExtentDirection;
        double reach = d.Extent == ExtrudeExtent.Distance ? d.Distance : double.PositiveInfinity;
        from = both ? -reach / 2 : 0;
        to = both ? reach / 2 : reach;
    }

    // Adds this feature's effect to the bodies built so far: a new body makes its prism; a cut
    // drills each circle of its profile into the bodies it passes through (to next: the first
    // stretch of material only) and takes the prism of its other regions away from them (through
    // the whole body when it runs to next or through all).
    internal void Apply(List<SurfaceBody> bodies)
    {
        PlanarSketch sketch = Definition.Profile.Sketch;
        Span(out Xyz direction, out double from, out double to);
        Prism Along(double start, double stop, List<List<List<Seg>>> regions) =>
            new Prism(sketch.Origin + direction * start, sketch.XAxis, Xyz.Cross(direction, sketch.XAxis), stop - start,
                Definition.Direction == PartFeatureExtentDirectionEnum.kNegativeExtentDirection ? MirrorRegions(regions) : regions);
        // Every operation other than new body is treated as a cut here. A join or an intersect
        // therefore takes material away, instead of adding material or keeping only the overlap as
        // it does in Inventor.
        if (Definition.Operation == PartFeatureOperationEnum.kNewBodyOperation)
        {
            Body ??= new SurfaceBody();
            Along(from, to, Definition.Profile.Regions).Build(Body);
            bodies.Add(Body);
            return;
        }
        bool Reaches(SurfaceBody body) => Definition.TerminatingBody == null || ReferenceEquals(body, Definition.TerminatingBody) || ReferenceEquals(body, (Definition.TerminatingBody as SurfaceBodyProxy)?.Native);
        foreach (SketchEntity curve in Definition.Profile.Curves)
        {
            if (!(curve is SketchCircle circle))
                continue;
            foreach (SurfaceBody body in bodies)
            {
                if (Reaches(body))
                    body.Drill(sketch.ToModel(circle.CenterX, circle.CenterY), direction, circle.Radius, from, to, Definition.Extent == ExtrudeExtent.ToNext);
            }
        }
        List<List<List<Seg>>> pockets = Definition.Profile.Regions.FindAll(r => !(r[0].Count == 1 && r[0][0].IsCircle));
        foreach (SurfaceBody body in bodies)
        {
            double start = from, stop = to;
            if (pockets.Count > 0 && Reaches(body) && body.Clamp(sketch.Origin, direction, ref start, ref stop))
                body.Cut(Along(start, stop, pockets));
        }
    }

    // A profile seen from the other side of its sketch (v turned to -v), for an extrusion that runs against the sketch normal.
    private static List<List<List<Seg>>> MirrorRegions(List<List<List<Seg>>> regions)
    {
        V2 M(V2 p) => new V2(p.X, -p.Y);
        var mirrored = new List<List<List<Seg>>>();
        foreach (List<List<Seg>> region in regions)
        {
            var loops = new List<List<Seg>>();
            foreach (List<Seg> loop in region)
            {
                var copy = new List<Seg>();
                for (int i = loop.Count - 1; i >= 0; i--)
                {
                    Seg s = loop[i];
                    copy.Add(s.IsArc ? Seg.Arc(M(s.C), s.R, -(s.A0 + s.S), s.S, M(s.B), M(s.A)) : Seg.Line(M(s.B), M(s.A)));
                }
                loops.Add(copy);
            }
            mirrored.Add(loops);
        }
        return mirrored;
    }

    internal override PlanarSketch ConsumedSketch => Definition.Profile.Sketch;

    internal override string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "Extrude|{0}|{1}|{2}|{3:R}|{4}",
            Definition.Operation, Definition.Extent, Definition.Direction, Definition.Distance, Definition.Profile.Sketch.Name);
}

public partial class FilletFeatures
{
    internal FilletFeatures(PartFeatures features)
    {
        Features = features;
    }

    internal PartFeatures Features { get; }

    public int Count => Features.OfKind<FilletFeature>().Count;

    // One constant-radius fillet over the given edges. The six flags are kept as given.
    public FilletFeature AddSimple(EdgeCollection Edges, double Radius, bool Flag3 = false, bool Flag4 = false, bool Flag5 = false, bool Flag6 = false, bool Flag7 = false, bool Flag8 = false)
    {
        if (Edges == null || Edges.Count == 0)
            throw new ArgumentException("A fillet needs at least one edge.", nameof(Edges));
        if (!(Radius > 0))
            throw new ArgumentException("A fillet radius must be above zero.", nameof(Radius));
        return Features.Added(new FilletFeature(Features, Features.NextName("Fillet"), new List<Edge>(Edges.Items), Radius,
            new[] { Flag3, Flag4, Flag5, Flag6, Flag7, Flag8 }));
    }
}

public partial class FilletFeature : PartFeature
{
    internal FilletFeature(PartFeatures owner, string name, List<Edge> edges, double radius, bool[] flags)
        : base(owner, name)
    {
        Edges = edges;
        Radius = radius;
        Flags = flags;
    }

    internal List<Edge> Edges { get; }

    internal double Radius { get; }

    internal bool[] Flags { get; }

    internal override string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "Fillet|{0}|{1:R}", Edges.Count, Radius);
}

public partial class SplitFeatures
{
    internal SplitFeatures(PartFeatures features)
    {
        Features = features;
    }

    internal PartFeatures Features { get; }

    public int Count => Features.OfKind<SplitFeature>().Count;

    // Splits the part at the work plane and removes one side (RemoveSide picks which).
    public SplitFeature SplitPart(WorkPlane SplitTool, bool RemoveSide)
    {
        if (SplitTool == null)
            throw new ArgumentNullException(nameof(SplitTool));
        if (SplitTool.IsDeleted || !ReferenceEquals(SplitTool.Owner.Parent, Features.Parent))
            throw new ArgumentException("The work plane is not part of this part.", nameof(SplitTool));
        return Features.Added(new SplitFeature(Features, Features.NextName("Split"), SplitTool, RemoveSide));
    }
}

public partial class SplitFeature : PartFeature
{
    internal SplitFeature(PartFeatures owner, string name, WorkPlane tool, bool removeSide)
        : base(owner, name)
    {
        Tool = tool;
        RemoveSide = removeSide;
    }

    internal WorkPlane Tool { get; }

    internal bool RemoveSide { get; }

    public object SplitTool => Tool;

    internal override string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "Split|{0}|{1}", Tool.Name, RemoveSide);
}

// ---------------------------------------------------------------- 3D sketches (host side)

public partial class Sketches3D : IEnumerable
{
    internal readonly List<Sketch3D> Items = new List<Sketch3D>();

    internal Sketches3D(ComponentDefinition parent)
    {
        Parent = parent;
    }

    internal ComponentDefinition Parent { get; }

    public int Count => Items.Count;

    public Sketch3D this[int Index] => Items[Index - 1];

    public Sketch3D Add()
    {
        var sketch = new Sketch3D(Parent, "3D Sketch" + (Items.Count + 1).ToString(CultureInfo.InvariantCulture));
        Items.Add(sketch);
        return sketch;
    }

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class Sketch3D : IEnumerable
{
    private SketchLines3D _sketchLines3D;

    internal Sketch3D(ComponentDefinition parent, string name)
    {
        Parent = parent;
        Name = name;
    }

    public ComponentDefinition Parent { get; }

    public string Name { get; }

    // The sketch's lines in the order they were drawn.
    public List<SketchLine3D> Lines { get; } = new List<SketchLine3D>();

    public SketchLines3D SketchLines3D => _sketchLines3D ??= new SketchLines3D(this);

    public IEnumerator GetEnumerator() => Lines.ToArray().GetEnumerator();
}

public partial class SketchLines3D : IEnumerable
{
    internal SketchLines3D(Sketch3D sketch)
    {
        Sketch = sketch;
    }

    internal Sketch3D Sketch { get; }

    public int Count => Sketch.Lines.Count;

    public SketchLine3D this[int Index] => Sketch.Lines[Index - 1];

    // A line between two model points (centimetres); each end gets a sketch point of its own.
    public SketchLine3D AddByTwoPoints(Point StartPoint, Point EndPoint)
    {
        if (StartPoint == null)
            throw new ArgumentNullException(nameof(StartPoint));
        if (EndPoint == null)
            throw new ArgumentNullException(nameof(EndPoint));
        var start = new SketchPoint3D(Sketch, StartPoint.X, StartPoint.Y, StartPoint.Z);
        var end = new SketchPoint3D(Sketch, EndPoint.X, EndPoint.Y, EndPoint.Z);
        if ((start.Position - end.Position).Length < 1e-9)
            throw new ArgumentException("A sketch line needs two distinct points.");
        var line = new SketchLine3D(Sketch, start, end);
        Sketch.Lines.Add(line);
        return line;
    }

    public IEnumerator GetEnumerator() => Sketch.Lines.ToArray().GetEnumerator();
}

public partial class SketchLine3D
{
    internal SketchLine3D(Sketch3D sketch, SketchPoint3D start, SketchPoint3D end)
    {
        Sketch = sketch;
        Start = start;
        End = end;
    }

    internal Sketch3D Sketch { get; }

    internal SketchPoint3D Start { get; }

    internal SketchPoint3D End { get; }

    public Sketch3D Parent => Sketch;

    public SketchPoint3D StartSketchPoint => Start;

    public SketchPoint3D EndSketchPoint => End;

    // A new segment each time, with points of its own that callers may move.
    public LineSegment Geometry => new LineSegment(Start.Geometry, End.Geometry);
}

public partial class SketchPoint3D
{
    internal SketchPoint3D(Sketch3D sketch, double x, double y, double z)
    {
        Sketch = sketch;
        Position = new Xyz(x, y, z);
    }

    internal Sketch3D Sketch { get; }

    internal Xyz Position { get; }

    internal double X => Position.X;

    internal double Y => Position.Y;

    internal double Z => Position.Z;

    // A fresh Point each time: callers transform the returned point in place.
    public Point Geometry => new Point(Position.X, Position.Y, Position.Z);
}

// A plain 3D value for the model types' own arithmetic (centimetres).
internal readonly struct Xyz
{
    internal Xyz(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    internal double X { get; }

    internal double Y { get; }

    internal double Z { get; }

    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    internal Xyz Normalized()
    {
        double length = Length;
        return length < 1e-12 ? new Xyz(0, 0, 0) : new Xyz(X / length, Y / length, Z / length);
    }

    public static Xyz operator +(Xyz a, Xyz b) => new Xyz(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Xyz operator -(Xyz a, Xyz b) => new Xyz(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Xyz operator *(Xyz a, double s) => new Xyz(a.X * s, a.Y * s, a.Z * s);

    internal static double Dot(Xyz a, Xyz b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    internal static double Component(Xyz v, int k) => k == 0 ? v.X : k == 1 ? v.Y : v.Z;

    internal static Xyz Cross(Xyz a, Xyz b) =>
        new Xyz(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

// A plain 2D value in sketch space (centimetres).
internal readonly struct V2
{
    internal V2(double x, double y)
    {
        X = x;
        Y = y;
    }

    internal double X { get; }

    internal double Y { get; }

    internal double Length => Math.Sqrt(X * X + Y * Y);

    public static V2 operator +(V2 a, V2 b) => new V2(a.X + b.X, a.Y + b.Y);

    public static V2 operator -(V2 a, V2 b) => new V2(a.X - b.X, a.Y - b.Y);

    public static V2 operator *(V2 a, double s) => new V2(a.X * s, a.Y * s);

    internal static double Dot(V2 a, V2 b) => a.X * b.X + a.Y * b.Y;

    internal static double Cross(V2 a, V2 b) => a.X * b.Y - a.Y * b.X;
}

// One piece of a profile outline in sketch space: a line A to B, or an arc about C of radius R
// from angle A0 turning S radians (S < 0 clockwise, |S| = 2π a full circle). KA and KB are the
// sketch points at its ends, when it has them.
internal sealed class Seg
{
    private const double Tol = 1e-6;
    private const double TwoPi = 2 * Math.PI;

    internal V2 A, B, C;
    internal double R, A0, S;
    internal bool IsArc;
    internal object KA, KB;

    internal bool IsCircle => IsArc && Math.Abs(S) > TwoPi - 1e-9;

    internal static Seg Line(V2 a, V2 b, object ka = null, object kb = null) => new Seg { A = a, B = b, KA = ka, KB = kb };

    internal static Seg Arc(V2 c, double r, double a0, double s, V2 a, V2 b, object ka = null, object kb = null) =>
        new Seg { IsArc = true, C = c, R = r, A0 = a0, S = s, A = a, B = b, KA = ka, KB = kb };

    internal static Seg Circle(V2 c, double r) => Arc(c, r, 0, TwoPi, c + new V2(r, 0), c + new V2(r, 0));

    internal V2 Polar(double angle) => C + new V2(Math.Cos(angle), Math.Sin(angle)) * R;

    internal V2 At(double f) => f <= 0 ? A : f >= 1 ? B : IsArc ? Polar(A0 + S * f) : A + (B - A) * f;

    // The unit direction of travel at fraction f.
    internal V2 Tangent(double f)
    {
        if (!IsArc)
            return (B - A) * (1 / (B - A).Length);
        double t = A0 + S * f;
        return new V2(-Math.Sin(t), Math.Cos(t)) * (S < 0 ? -1 : 1);
    }

    internal Seg Reversed() => IsArc ? Arc(C, R, A0 + S, -S, B, A, KB, KA) : Line(B, A, KB, KA);

    internal Seg Part(double f0, double f1) => IsArc ? Arc(C, R, A0 + S * f0, S * (f1 - f0), At(f0), At(f1)) : Line(At(f0), At(f1));

    // How far round the arc (radians, 0..2π) an angle lies from its start, in its own sense.
    internal double Turn(double angle)
    {
        double d = (S >= 0 ? angle - A0 : A0 - angle) % TwoPi;
        return d < 0 ? d + TwoPi : d;
    }

    internal bool OnArc(double angle) => Turn(angle) <= Math.Abs(S) + 1e-12;

    // The fraction along this piece at which p lies on it, or NaN when it is off it.
    internal double Locate(V2 p)
    {
        if (!IsArc)
        {
            V2 d = B - A;
            double t = V2.Dot(p - A, d) / V2.Dot(d, d);
            return (A + d * t - p).Length < Tol ? t : double.NaN;
        }
        if (Math.Abs((p - C).Length - R) > Tol)
            return double.NaN;
        double turn = Turn(Math.Atan2(p.Y - C.Y, p.X - C.X));
        return turn <= Math.Abs(S) + 1e-12 ? turn / Math.Abs(S) : double.NaN;
    }

    // The piece's share of the signed area of a loop it is part of (Green's theorem).
    internal double Share => IsArc ? 0.5 * (R * R * S + C.X * (B.Y - A.Y) - C.Y * (B.X - A.X)) : 0.5 * V2.Cross(A, B);

    // How often a ray from p, in a direction no drawing is likely to line up with, crosses the piece.
    internal int Crossings(V2 p)
    {
        const double phi = 0.3217;
        double c = Math.Cos(phi), s = Math.Sin(phi);
        V2 Rot(V2 q) => new V2(c * (q.X - p.X) + s * (q.Y - p.Y), -s * (q.X - p.X) + c * (q.Y - p.Y));
        if (!IsArc)
        {
            V2 a = Rot(A), b = Rot(B);
            if (a.Y > 0 == b.Y > 0)
                return 0;
            return a.X - a.Y * (b.X - a.X) / (b.Y - a.Y) > 0 ? 1 : 0;
        }
        V2 m = Rot(C);
        if (Math.Abs(m.Y) >= R)
            return 0;
        double dx = Math.Sqrt(R * R - m.Y * m.Y);
        int n = 0;
        foreach (double x in new[] { m.X - dx, m.X + dx })
        {
            if (x > 0 && OnArc(Math.Atan2(-m.Y, x - m.X) + phi))
                n++;
        }
        return n;
    }

    internal static bool Inside(List<Seg> loop, V2 p)
    {
        int n = 0;
        foreach (Seg seg in loop)
            n += seg.Crossings(p);
        return (n & 1) == 1;
    }

    internal static double Area(List<Seg> loop)
    {
        double area = 0;
        foreach (Seg seg in loop)
            area += seg.Share;
        return area;
    }

    private static bool Meets(object key, V2 at, object otherKey, V2 other) =>
        (key != null && ReferenceEquals(key, otherKey)) || (at - other).Length < 1e-5;

    // Joins pieces end to end into closed loops: through shared sketch points first, then through
    // coinciding ends. A full circle is a loop of its own; pieces that close no loop are dropped.
    internal static List<List<Seg>> Chain(List<Seg> segs)
    {
        var left = new List<Seg>(segs);
        var loops = new List<List<Seg>>();
        while (left.Count > 0)
        {
            Seg first = left[0], last = first;
            left.RemoveAt(0);
            var loop = new List<Seg> { first };
            while (!first.IsCircle && !Meets(last.KB, last.B, first.KA, first.A))
            {
                bool Shares(object key) => last.KB != null && ReferenceEquals(key, last.KB);
                int i = left.FindIndex(s => Shares(s.KA) || Shares(s.KB));
                if (i < 0)
                    i = left.FindIndex(s => !s.IsCircle && ((s.A - last.B).Length < 1e-5 || (s.B - last.B).Length < 1e-5));
                if (i < 0)
                {
                    loop = null;
                    break;
                }
                Seg next = left[i];
                left.RemoveAt(i);
                bool forward = Shares(next.KA) || (!Shares(next.KB) && (next.A - last.B).Length < 1e-5);
                last = forward ? next : next.Reversed();
                loop.Add(last);
            }
            if (loop != null)
                loops.Add(loop);
        }
        return loops;
    }

    // Joins neighbours that run on as one line or one arc, as a face of a solid would.
    private static List<Seg> Merge(List<Seg> loop)
    {
        for (int i = 0; loop.Count > 1 && i < loop.Count;)
        {
            int j = (i + 1) % loop.Count;
            Seg a = loop[i], b = loop[j], joined = null;
            if (!a.IsArc && !b.IsArc && Math.Abs(V2.Cross(a.B - a.A, b.B - b.A)) < 1e-9 * (a.B - a.A).Length * (b.B - b.A).Length && V2.Dot(a.B - a.A, b.B - b.A) > 0)
                joined = Line(a.A, b.B);
            else if (a.IsArc && b.IsArc && (a.C - b.C).Length < 1e-7 && Math.Abs(a.R - b.R) < 1e-7 && a.S * b.S > 0)
                joined = Arc(a.C, a.R, a.A0, Math.Abs(a.S + b.S) > TwoPi - 1e-7 ? Math.Sign(a.S) * TwoPi : a.S + b.S, a.A, b.B);
            if (joined == null)
            {
                i++;
                continue;
            }
            loop[i] = joined;
            loop.RemoveAt(j);
            if (j < i)
                i--;
        }
        return loop;
    }

    // The material of closed loops as regions (see Profile.Regions): the loops are cut where they
    // cross or touch, each piece is kept where material lies on one side of it only, turned so
    // that the material is on its left, and the kept pieces are joined again.
    internal static List<List<List<Seg>>> Regions(List<List<Seg>> loops)
    {
        var solid = new bool[loops.Count];
        for (int i = 0; i < loops.Count; i++)
        {
            int depth = 0;
            for (int j = 0; j < loops.Count; j++)
            {
                if (j != i && loops[i].TrueForAll(s => Inside(loops[j], s.At(0.5))))
                    depth++;
            }
            solid[i] = depth % 2 == 0;
        }

        bool Material(V2 p)
        {
            int n = 0;
            for (int i = 0; i < loops.Count; i++)
            {
                if (Inside(loops[i], p))
                    n += solid[i] ? 1 : -1;
            }
            return n > 0;
        }

        var all = new List<Seg>();
        loops.ForEach(all.AddRange);
        var kept = new List<Seg>();
        foreach (Seg seg in all)
        {
            var cuts = new List<double> { 0, 1 };
            foreach (Seg other in all)
            {
                if (ReferenceEquals(other, seg))
                    continue;
                foreach (V2 end in new[] { other.A, other.B })
                    cuts.Add(seg.Locate(end));
                if (!seg.IsArc && !other.IsArc)
                {
                    V2 d1 = seg.B - seg.A, d2 = other.B - other.A;
                    double den = V2.Cross(d1, d2);
                    if (Math.Abs(den) > 1e-12)
                    {
                        double u = V2.Cross(other.A - seg.A, d1) / den;
                        if (u > -1e-9 && u < 1 + 1e-9)
                            cuts.Add(V2.Cross(other.A - seg.A, d2) / den);
                    }
                }
            }
            cuts.RemoveAll(f => double.IsNaN(f) || f < 0 || f > 1);
            cuts.Sort();
            for (int k = 0; k + 1 < cuts.Count; k++)
            {
                if (cuts[k + 1] - cuts[k] < 1e-9)
                    continue;
                Seg piece = seg.Part(cuts[k], cuts[k + 1]);
                V2 m = piece.At(0.5), t = piece.Tangent(0.5), n = new V2(-t.Y, t.X) * 1e-5;
                bool onLeft = Material(m + n);
                if (onLeft == Material(m - n))
                    continue;
                if (!onLeft)
                    piece = piece.Reversed();
                if (!kept.Exists(o => o.IsArc == piece.IsArc && (o.A - piece.A).Length < 1e-6 && (o.B - piece.B).Length < 1e-6 && (o.At(0.5) - piece.At(0.5)).Length < 1e-6))
                    kept.Add(piece);
            }
        }

        var regions = new List<List<List<Seg>>>();
        List<List<Seg>> joined = Chain(kept).ConvertAll(Merge);
        foreach (List<Seg> loop in joined)
        {
            if (Area(loop) > 0)
                regions.Add(new List<List<Seg>> { loop });
        }
        regions.Sort((a, b) => Area(a[0]).CompareTo(Area(b[0])));
        foreach (List<Seg> hole in joined)
        {
            if (Area(hole) > 0)
                continue;
            List<List<Seg>> owner = regions.Find(r => Inside(r[0], hole[0].At(0.5)));
            owner?.Add(hole);
        }
        if (regions.Count == 0)
            throw new ArgumentException("The profile encloses no area.");
        return regions;
    }
}
