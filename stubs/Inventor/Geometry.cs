// Stand-in for Inventor's transient geometry & math API (Inventor cannot run here): real vector/matrix maths in cm and radians.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor;

public partial class Application
{
    private TransientGeometry _transientGeometry;
    private TransientObjects _transientObjects;

    public TransientGeometry TransientGeometry => _transientGeometry ??= new TransientGeometry();
    public TransientObjects TransientObjects => _transientObjects ??= new TransientObjects();
}

public partial class TransientGeometry
{
    internal TransientGeometry()
    {
    }

    public Box CreateBox() => new Box();

    public Matrix CreateMatrix() => new Matrix();

    public Plane CreatePlane(Point RootPoint, Vector Normal)
    {
        if (RootPoint == null) throw new ArgumentNullException(nameof(RootPoint));
        if (Normal == null) throw new ArgumentNullException(nameof(Normal));
        return new Plane(RootPoint, new UnitVector(Normal.X, Normal.Y, Normal.Z));
    }

    public Point CreatePoint(double XCoord, double YCoord, double ZCoord) => new Point(XCoord, YCoord, ZCoord);

    public Point2d CreatePoint2d(double XCoord, double YCoord) => new Point2d(XCoord, YCoord);

    public UnitVector CreateUnitVector(double XCoord, double YCoord, double ZCoord) => new UnitVector(XCoord, YCoord, ZCoord);

    public Vector CreateVector(double XCoord, double YCoord, double ZCoord) => new Vector(XCoord, YCoord, ZCoord);
}

public partial class Point
{
    internal Point(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// The setters are internal, so code outside this assembly can move a point only through
    /// TransformBy; Inventor's Point lets callers set X, Y and Z directly.
    /// </summary>
    public double X { get; internal set; }
    public double Y { get; internal set; }
    public double Z { get; internal set; }

    // Applies the full matrix (rotation and translation), changing this point.
    public void TransformBy(Matrix Matrix)
    {
        if (Matrix == null) throw new ArgumentNullException(nameof(Matrix));
        Matrix.Apply(X, Y, Z, true, out double x, out double y, out double z);
        X = x;
        Y = y;
        Z = z;
    }

    internal Point Clone() => new Point(X, Y, Z);

    internal double DistanceTo(Point other)
    {
        double dx = other.X - X, dy = other.Y - Y, dz = other.Z - Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    internal Vector VectorTo(Point other) => new Vector(other.X - X, other.Y - Y, other.Z - Z);

    public override string ToString() => $"({X}, {Y}, {Z})";
}

public partial class Point2d
{
    internal Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// The setters are internal, so code outside this assembly cannot assign X or Y; Inventor's
    /// Point2d lets callers set them directly.
    /// </summary>
    public double X { get; internal set; }
    public double Y { get; internal set; }

    internal Point2d Clone() => new Point2d(X, Y);

    internal double DistanceTo(Point2d other)
    {
        double dx = other.X - X, dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override string ToString() => $"({X}, {Y})";
}

public partial class Vector
{
    internal Vector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    // A zero vector has no direction, so it cannot become a unit vector.
    public UnitVector AsUnitVector() => new UnitVector(X, Y, Z);

    public void Normalize()
    {
        double length = Length;
        if (length < GeometryMath.ZeroLength) throw new InvalidOperationException("A zero-length vector cannot be normalized.");
        X /= length;
        Y /= length;
        Z /= length;
    }

    // Applies only the rotation part (upper-left 3x3) of the matrix, changing this vector.
    public void TransformBy(Matrix Matrix)
    {
        if (Matrix == null) throw new ArgumentNullException(nameof(Matrix));
        Matrix.Apply(X, Y, Z, false, out double x, out double y, out double z);
        X = x;
        Y = y;
        Z = z;
    }

    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    internal Vector Clone() => new Vector(X, Y, Z);

    internal double DotProduct(Vector other) => X * other.X + Y * other.Y + Z * other.Z;

    internal Vector CrossProduct(Vector other) => new Vector(
        Y * other.Z - Z * other.Y,
        Z * other.X - X * other.Z,
        X * other.Y - Y * other.X);

    internal void ScaleBy(double factor)
    {
        X *= factor;
        Y *= factor;
        Z *= factor;
    }

    internal void AddVector(Vector other)
    {
        X += other.X;
        Y += other.Y;
        Z += other.Z;
    }

    public override string ToString() => $"[{X}, {Y}, {Z}]";
}

public partial class UnitVector
{
    // Normalises; a zero-length direction is rejected.
    internal UnitVector(double x, double y, double z)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        if (length < GeometryMath.ZeroLength) throw new ArgumentException("A unit vector needs a non-zero direction.");
        X = x / length;
        Y = y / length;
        Z = z / length;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public Vector AsVector() => new Vector(X, Y, Z);

    internal UnitVector Clone() => new UnitVector(X, Y, Z);

    internal double DotProduct(UnitVector other) => X * other.X + Y * other.Y + Z * other.Z;

    internal UnitVector CrossProduct(UnitVector other) => new UnitVector(
        Y * other.Z - Z * other.Y,
        Z * other.X - X * other.Z,
        X * other.Y - Y * other.X);

    public override string ToString() => $"[{X}, {Y}, {Z}]";
}

// 4x4 homogeneous matrix acting on column vectors: the coordinate system's X, Y and Z axes are the
// first three columns and its origin the fourth, as in Inventor.
public partial class Matrix
{
    private readonly double[,] _cells = new double[4, 4];

    // Identity.
    internal Matrix()
    {
        SetToIdentity();
    }

    // 1-based cell access (row, column).
    internal double this[int row, int column]
    {
        // This 1-based indexer is internal, so code outside this assembly cannot read or write
        // single cells; Inventor's Matrix exposes them publicly through Cell(Row, Column).
        get => _cells[row - 1, column - 1];
        set => _cells[row - 1, column - 1] = value;
    }

    public Vector Translation => new Vector(_cells[0, 3], _cells[1, 3], _cells[2, 3]);

    public void GetCoordinateSystem(out Point Origin, out Vector XAxis, out Vector YAxis, out Vector ZAxis)
    {
        Origin = new Point(_cells[0, 3], _cells[1, 3], _cells[2, 3]);
        XAxis = new Vector(_cells[0, 0], _cells[1, 0], _cells[2, 0]);
        YAxis = new Vector(_cells[0, 1], _cells[1, 1], _cells[2, 1]);
        ZAxis = new Vector(_cells[0, 2], _cells[1, 2], _cells[2, 2]);
    }

    // The axes are stored as given (not normalised), as Inventor does.
    public void SetCoordinateSystem(Point Origin, Vector XAxis, Vector YAxis, Vector ZAxis)
    {
        if (Origin == null) throw new ArgumentNullException(nameof(Origin));
        if (XAxis == null) throw new ArgumentNullException(nameof(XAxis));
        if (YAxis == null) throw new ArgumentNullException(nameof(YAxis));
        if (ZAxis == null) throw new ArgumentNullException(nameof(ZAxis));
        SetColumn(0, XAxis.X, XAxis.Y, XAxis.Z, 0);
        SetColumn(1, YAxis.X, YAxis.Y, YAxis.Z, 0);
        SetColumn(2, ZAxis.X, ZAxis.Y, ZAxis.Z, 0);
        SetColumn(3, Origin.X, Origin.Y, Origin.Z, 1);
    }

    // Inverts in place (Gauss-Jordan with partial pivoting); a singular matrix throws.
    public void Invert()
    {
        var a = (double[,])_cells.Clone();
        var inverse = new double[4, 4];
        for (int i = 0; i < 4; i++) inverse[i, i] = 1;

        for (int column = 0; column < 4; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < 4; row++)
            {
                if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column])) pivot = row;
            }

            if (Math.Abs(a[pivot, column]) < 1e-12) throw new InvalidOperationException("The matrix is singular and cannot be inverted.");

            if (pivot != column)
            {
                for (int k = 0; k < 4; k++)
                {
                    (a[pivot, k], a[column, k]) = (a[column, k], a[pivot, k]);
                    (inverse[pivot, k], inverse[column, k]) = (inverse[column, k], inverse[pivot, k]);
                }
            }

            double scale = 1.0 / a[column, column];
            for (int k = 0; k < 4; k++)
            {
                a[column, k] *= scale;
                inverse[column, k] *= scale;
            }

            for (int row = 0; row < 4; row++)
            {
                if (row == column) continue;
                double factor = a[row, column];
                if (factor == 0) continue;
                for (int k = 0; k < 4; k++)
                {
                    a[row, k] -= factor * a[column, k];
                    inverse[row, k] -= factor * inverse[column, k];
                }
            }
        }

        Array.Copy(inverse, _cells, 16);
    }

    // Resets the matrix to a rotation of Angle (radians, right-hand rule) about Axis through Center.
    public void SetToRotation(double Angle, Vector Axis, Point Center)
    {
        if (Axis == null) throw new ArgumentNullException(nameof(Axis));
        if (Center == null) throw new ArgumentNullException(nameof(Center));
        var u = new UnitVector(Axis.X, Axis.Y, Axis.Z);
        double c = Math.Cos(Angle), s = Math.Sin(Angle), t = 1 - c;
        double x = u.X, y = u.Y, z = u.Z;

        SetToIdentity();
        _cells[0, 0] = t * x * x + c;
        _cells[0, 1] = t * x * y - s * z;
        _cells[0, 2] = t * x * z + s * y;
        _cells[1, 0] = t * x * y + s * z;
        _cells[1, 1] = t * y * y + c;
        _cells[1, 2] = t * y * z - s * x;
        _cells[2, 0] = t * x * z - s * y;
        _cells[2, 1] = t * y * z + s * x;
        _cells[2, 2] = t * z * z + c;

        // The centre stays where it is: translation = centre - R * centre.
        for (int row = 0; row < 3; row++)
        {
            _cells[row, 3] = (row == 0 ? Center.X : row == 1 ? Center.Y : Center.Z)
                - (_cells[row, 0] * Center.X + _cells[row, 1] * Center.Y + _cells[row, 2] * Center.Z);
        }
    }

    public void SetTranslation(Vector Translation, bool ResetRotation)
    {
        if (Translation == null) throw new ArgumentNullException(nameof(Translation));
        if (ResetRotation)
        {
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                _cells[row, column] = row == column ? 1 : 0;
        }

        _cells[0, 3] = Translation.X;
        _cells[1, 3] = Translation.Y;
        _cells[2, 3] = Translation.Z;
    }

    internal void SetToIdentity()
    {
        for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
            _cells[row, column] = row == column ? 1 : 0;
    }

    internal Matrix Clone()
    {
        var copy = new Matrix();
        Array.Copy(_cells, copy._cells, 16);
        return copy;
    }

    // this = Other * this: the result first applies this matrix, then Other.
    internal void TransformBy(Matrix other) => Array.Copy(Multiply(other, this)._cells, _cells, 16);

    // this = this * Other: the result first applies Other, then this matrix.
    internal void PostMultiplyBy(Matrix other) => Array.Copy(Multiply(this, other)._cells, _cells, 16);

    internal static Matrix Multiply(Matrix left, Matrix right)
    {
        var result = new Matrix();
        for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
        {
            double sum = 0;
            for (int k = 0; k < 4; k++) sum += left._cells[row, k] * right._cells[k, column];
            result._cells[row, column] = sum;
        }

        return result;
    }

    internal bool IsEqualTo(Matrix other, double tolerance = 1e-9)
    {
        for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
            if (Math.Abs(_cells[row, column] - other._cells[row, column]) > tolerance) return false;
        return true;
    }

    // Multiplies (x, y, z, w) by the matrix; w = 1 for a position, 0 for a direction (rotation part only).
    internal void Apply(double x, double y, double z, bool isPosition, out double rx, out double ry, out double rz)
    {
        double w = isPosition ? 1 : 0;
        rx = _cells[0, 0] * x + _cells[0, 1] * y + _cells[0, 2] * z + _cells[0, 3] * w;
        ry = _cells[1, 0] * x + _cells[1, 1] * y + _cells[1, 2] * z + _cells[1, 3] * w;
        rz = _cells[2, 0] * x + _cells[2, 1] * y + _cells[2, 2] * z + _cells[2, 3] * w;
        if (!isPosition) return;

        double rw = _cells[3, 0] * x + _cells[3, 1] * y + _cells[3, 2] * z + _cells[3, 3];
        if (Math.Abs(rw - 1) > 1e-15 && Math.Abs(rw) > 1e-15)
        {
            rx /= rw;
            ry /= rw;
            rz /= rw;
        }
    }

    private void SetColumn(int column, double a, double b, double c, double d)
    {
        _cells[0, column] = a;
        _cells[1, column] = b;
        _cells[2, column] = c;
        _cells[3, column] = d;
    }

    public override string ToString()
    {
        var rows = new string[4];
        for (int row = 0; row < 4; row++)
            rows[row] = $"[{_cells[row, 0]}, {_cells[row, 1]}, {_cells[row, 2]}, {_cells[row, 3]}]";
        return string.Join(" ", rows);
    }
}

// An axis-aligned box. A new box is empty: the first Extend sets both corners to the point.
public partial class Box
{
    private Point _min = new Point(0, 0, 0);
    private Point _max = new Point(0, 0, 0);

    internal Box()
    {
        IsEmpty = true;
    }

    internal Box(Point minPoint, Point maxPoint)
    {
        _min = minPoint.Clone();
        _max = maxPoint.Clone();
        IsEmpty = false;
    }

    internal bool IsEmpty { get; private set; }

    // The getters hand out copies, so changing a returned point leaves the box alone.
    public Point MinPoint
    {
        get => _min.Clone();
        set
        {
            _min = (value ?? throw new ArgumentNullException(nameof(value))).Clone();
            if (IsEmpty) _max = _min.Clone();
            IsEmpty = false;
        }
    }

    public Point MaxPoint
    {
        get => _max.Clone();
        set
        {
            _max = (value ?? throw new ArgumentNullException(nameof(value))).Clone();
            if (IsEmpty) _min = _max.Clone();
            IsEmpty = false;
        }
    }

    public void Extend(Point Point)
    {
        if (Point == null) throw new ArgumentNullException(nameof(Point));
        if (IsEmpty)
        {
            _min = Point.Clone();
            _max = Point.Clone();
            IsEmpty = false;
            return;
        }

        _min = new Point(Math.Min(_min.X, Point.X), Math.Min(_min.Y, Point.Y), Math.Min(_min.Z, Point.Z));
        _max = new Point(Math.Max(_max.X, Point.X), Math.Max(_max.Y, Point.Y), Math.Max(_max.Z, Point.Z));
    }

    internal Box Clone() => IsEmpty ? new Box() : new Box(_min, _max);

    /// <summary>
    /// Contains and IntersectsWith are internal in this stub, whereas Inventor's Box offers both as
    /// public methods.
    /// </summary>
    internal bool Contains(Point point, double tolerance = 0) =>
        !IsEmpty
        && point.X >= _min.X - tolerance && point.X <= _max.X + tolerance
        && point.Y >= _min.Y - tolerance && point.Y <= _max.Y + tolerance
        && point.Z >= _min.Z - tolerance && point.Z <= _max.Z + tolerance;

    internal bool IntersectsWith(Box other, double tolerance = 0) =>
        !IsEmpty && !other.IsEmpty
        && _min.X <= other._max.X + tolerance && other._min.X <= _max.X + tolerance
        && _min.Y <= other._max.Y + tolerance && other._min.Y <= _max.Y + tolerance
        && _min.Z <= other._max.Z + tolerance && other._min.Z <= _max.Z + tolerance;
}

public partial class Plane
{
    private readonly Point _rootPoint;
    private readonly UnitVector _normal;

    internal Plane(Point rootPoint, UnitVector normal)
    {
        _rootPoint = (rootPoint ?? throw new ArgumentNullException(nameof(rootPoint))).Clone();
        _normal = (normal ?? throw new ArgumentNullException(nameof(normal))).Clone();
    }

    public UnitVector Normal => _normal.Clone();

    public Point RootPoint => _rootPoint.Clone();

    // Signed distance of a point from the plane, positive on the normal's side.
    internal double DistanceTo(Point point) =>
        (point.X - _rootPoint.X) * _normal.X + (point.Y - _rootPoint.Y) * _normal.Y + (point.Z - _rootPoint.Z) * _normal.Z;
}

public partial class Cylinder
{
    private readonly Point _basePoint;
    private readonly UnitVector _axis;

    internal Cylinder(Point basePoint, UnitVector axisVector, double radius)
    {
        _basePoint = (basePoint ?? throw new ArgumentNullException(nameof(basePoint))).Clone();
        _axis = (axisVector ?? throw new ArgumentNullException(nameof(axisVector))).Clone();
        Radius = radius;
    }

    public UnitVector AxisVector => _axis.Clone();

    public Point BasePoint => _basePoint.Clone();

    public double Radius { get; }
}

public partial class Circle
{
    private readonly Point _center;
    private readonly UnitVector _normal;

    internal Circle(Point center, UnitVector normal, double radius)
    {
        _center = (center ?? throw new ArgumentNullException(nameof(center))).Clone();
        _normal = (normal ?? throw new ArgumentNullException(nameof(normal))).Clone();
        Radius = radius;
    }

    public Point Center => _center.Clone();

    public UnitVector Normal => _normal.Clone();

    public double Radius { get; }
}

// A circular arc: it starts at StartAngle from ReferenceVector (turning about Normal by the right-hand
// rule) and sweeps SweepAngle radians.
public partial class Arc3d
{
    private readonly Point _center;
    private readonly UnitVector _normal;
    private readonly UnitVector _reference;

    internal Arc3d(Point center, UnitVector normal, UnitVector referenceVector, double radius, double startAngle, double sweepAngle)
    {
        _center = (center ?? throw new ArgumentNullException(nameof(center))).Clone();
        _normal = (normal ?? throw new ArgumentNullException(nameof(normal))).Clone();
        // The reference direction is made perpendicular to the normal.
        var r = (referenceVector ?? throw new ArgumentNullException(nameof(referenceVector)));
        double along = r.DotProduct(_normal);
        _reference = new UnitVector(r.X - _normal.X * along, r.Y - _normal.Y * along, r.Z - _normal.Z * along);
        Radius = radius;
        StartAngle = startAngle;
        SweepAngle = sweepAngle;
    }

    public Point Center => _center.Clone();

    public UnitVector Normal => _normal.Clone();

    public double Radius { get; }

    public double SweepAngle { get; }

    internal double StartAngle { get; }

    internal UnitVector ReferenceVector => _reference.Clone();

    public Point StartPoint => PointAt(StartAngle);

    public Point EndPoint => PointAt(StartAngle + SweepAngle);

    internal Point PointAt(double angle)
    {
        var side = _normal.CrossProduct(_reference);
        double c = Math.Cos(angle) * Radius, s = Math.Sin(angle) * Radius;
        return new Point(
            _center.X + _reference.X * c + side.X * s,
            _center.Y + _reference.Y * c + side.Y * s,
            _center.Z + _reference.Z * c + side.Z * s);
    }
}

public partial class LineSegment
{
    private readonly Point _start;
    private readonly Point _end;

    internal LineSegment(Point startPoint, Point endPoint)
    {
        _start = (startPoint ?? throw new ArgumentNullException(nameof(startPoint))).Clone();
        _end = (endPoint ?? throw new ArgumentNullException(nameof(endPoint))).Clone();
    }

    public Point StartPoint => _start.Clone();

    public Point EndPoint => _end.Clone();

    internal double Length => _start.DistanceTo(_end);
}

public partial class LineSegment2d
{
    private readonly Point2d _start;
    private readonly Point2d _end;

    internal LineSegment2d(Point2d startPoint, Point2d endPoint)
    {
        _start = (startPoint ?? throw new ArgumentNullException(nameof(startPoint))).Clone();
        _end = (endPoint ?? throw new ArgumentNullException(nameof(endPoint))).Clone();
    }

    public Point2d StartPoint => _start.Clone();

    public Point2d EndPoint => _end.Clone();
}

// A 2D arc: counter-clockwise for a positive SweepAngle, clockwise for a negative one.
public partial class Arc2d
{
    private readonly Point2d _center;

    internal Arc2d(Point2d center, double radius, double startAngle, double sweepAngle)
    {
        _center = (center ?? throw new ArgumentNullException(nameof(center))).Clone();
        Radius = radius;
        StartAngle = startAngle;
        SweepAngle = sweepAngle;
    }

    public Point2d Center => _center.Clone();

    public double Radius { get; }

    public double SweepAngle { get; }

    internal double StartAngle { get; }

    internal Point2d StartPoint => PointAt(StartAngle);

    internal Point2d EndPoint => PointAt(StartAngle + SweepAngle);

    internal Point2d PointAt(double angle) =>
        new Point2d(_center.X + Radius * Math.Cos(angle), _center.Y + Radius * Math.Sin(angle));
}

public partial class Circle2d
{
    private readonly Point2d _center;

    internal Circle2d(Point2d center, double radius)
    {
        _center = (center ?? throw new ArgumentNullException(nameof(center))).Clone();
        Radius = radius;
    }

    public Point2d Center => _center.Clone();

    public double Radius { get; }
}

public partial class TransientObjects
{
    internal TransientObjects()
    {
    }

    /// <summary>
    /// Opacity is a required argument here, whereas in Inventor's CreateColor it is optional.
    /// </summary>
    public Color CreateColor(byte Red, byte Green, byte Blue, double Opacity) => new Color(Red, Green, Blue, Opacity);

    public EdgeCollection CreateEdgeCollection() => new EdgeCollection();

    public ObjectCollection CreateObjectCollection() => new ObjectCollection();
}

public partial class ObjectCollection
{
    internal ObjectCollection()
    {
    }

    internal List<object> Items { get; } = new List<object>();

    /// <summary>
    /// Count is internal in this stub, whereas Inventor's ObjectCollection exposes Count publicly.
    /// </summary>
    internal int Count => Items.Count;

    public void Add(object Item) => Items.Add(Item);
}

public partial class ObjectsEnumerator : IEnumerable
{
    internal ObjectsEnumerator()
    {
    }

    internal ObjectsEnumerator(IEnumerable<object> items)
    {
        if (items != null) Items.AddRange(items);
    }

    internal List<object> Items { get; } = new List<object>();

    internal int Count => Items.Count;

    /// <summary>
    /// This 1-based indexer is internal here, whereas Inventor's ObjectsEnumerator exposes its
    /// 1-based Item publicly.
    /// </summary>
    internal object this[int index] => Items[index - 1];

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class Color
{
    internal Color(byte red, byte green, byte blue, double opacity = 1.0)
    {
        Red = red;
        Green = green;
        Blue = blue;
        Opacity = opacity;
    }

    /// <summary>
    /// Red, Green, Blue and Opacity are internal in this stub, so callers outside this assembly can
    /// neither read nor change them; on Inventor's Color they are public read-write properties.
    /// </summary>
    internal byte Red { get; set; }
    internal byte Green { get; set; }
    internal byte Blue { get; set; }
    internal double Opacity { get; set; }

    public override string ToString() => $"RGB({Red}, {Green}, {Blue}) opacity {Opacity}";
}

internal static class GeometryMath
{
    // Lengths below this (cm) count as zero.
    internal const double ZeroLength = 1e-12;
}
