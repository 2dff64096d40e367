using System;
using Inventor;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// A plain 3-vector in centimetres. Inventor keeps sending points and
    /// directions around, and this keeps the projection maths readable.
    /// </summary>
    public readonly struct V3
    {
        public V3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Euclidean length, e.g. (3, 4, 0) gives 5.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static V3 From(Point point) => new V3(point.X, point.Y, point.Z);
        public static V3 From(Vector vector) => new V3(vector.X, vector.Y, vector.Z);
        public static V3 From(UnitVector vector) => new V3(vector.X, vector.Y, vector.Z);

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator -(V3 a) => new V3(-a.X, -a.Y, -a.Z);
        public static V3 operator *(V3 a, double scale) => new V3(a.X * scale, a.Y * scale, a.Z * scale);

        public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static V3 Cross(V3 a, V3 b) => new V3(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

        /// <summary>Drops the component of <paramref name="vector"/> that runs along <paramref name="planeNormal"/>.</summary>
        public static V3 ProjectOntoPlane(V3 vector, V3 planeNormal) => vector - planeNormal * Dot(vector, planeNormal);

        /// <summary>
        /// Rotates <paramref name="vector"/> about <paramref name="axis"/> by <paramref name="angleRad"/>
        /// (Rodrigues). <paramref name="axis"/> is expected to be a unit vector.
        /// </summary>
        public static V3 Rotate(V3 vector, V3 axis, double angleRad)
        {
            // Assumes a unit axis; with a longer axis the cross and dot terms scale and the result
            // is no longer a pure rotation.
            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);
            double dot = Dot(vector, axis);
            return vector * cos + Cross(axis, vector) * sin + axis * (dot * (1.0 - cos));
        }

        /// <summary>Any unit vector perpendicular to the one given - used only if a projection comes out degenerate.</summary>
        public static V3 AnyPerpendicular(V3 vector)
        {
            // The helper is the Z axis unless the vector is already nearly along Z, in which case
            // X is used so the cross product cannot collapse to zero.
            V3 helper = Math.Abs(vector.Z) < 0.9 ? new V3(0, 0, 1) : new V3(1, 0, 0);
            return Cross(helper, vector).Normalized();
        }

        public V3 Normalized()
        {
            double length = Length;
            // A zero or near-zero vector normalises to the zero vector rather than dividing by
            // zero, so callers must check the length themselves.
            return length < 1e-12 ? new V3(0, 0, 0) : new V3(X / length, Y / length, Z / length);
        }
    }
}
