// Stand-in for the CAD host's Open API (Tekla.Structures.Geometry3d): written from the callers in src,
// not the host's own code. Points and vectors in millimetres; the arithmetic is real.
using System;
using System.Globalization;

namespace Tekla.Structures.Geometry3d
{
    /// <summary>A point in 3D space.</summary>
    public class Point : IEquatable<Point>
    {
        /// <summary>Points closer than this (squared, mm²) are taken as equal.</summary>
        private const double EpsilonSquared = 1e-6;

        public double X;
        public double Y;
        public double Z;

        public Point() { }
        public Point(double x, double y) : this(x, y, 0.0) { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point(Point point) { X = point.X; Y = point.Y; Z = point.Z; }

        public static bool AreEqual(Point a, Point b)
        {
            if (a is null || b is null) return ReferenceEquals(a, b);
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz < EpsilonSquared;
        }

        public bool Equals(Point other) => AreEqual(this, other);
        public override bool Equals(object obj) => obj is Point p && AreEqual(this, p);
        public override int GetHashCode() => 0; // equality is within a tolerance

        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point operator *(Point a, double k) => new Point(a.X * k, a.Y * k, a.Z * k);
        public static Point operator *(double k, Point a) => a * k;
        public static bool operator ==(Point a, Point b) => AreEqual(a, b);
        public static bool operator !=(Point a, Point b) => !AreEqual(a, b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000}, {1:0.000}, {2:0.000})", X, Y, Z);
    }

    /// <summary>A direction in 3D space.</summary>
    public class Vector : Point
    {
        public Vector() { }
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public Vector(Point point) : base(point) { }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales the vector to unit length (a zero vector stays zero) and returns the new length.</summary>
        public double Normalize()
        {
            double current = GetLength();
            if (current == 0.0) return 0.0;
            X /= current; Y /= current; Z /= current;
            return 1.0;
        }

        public Vector GetNormal()
        {
            var v = new Vector(this);
            v.Normalize();
            return v;
        }

        public double Dot(Vector other) => Dot(this, other);
        public Vector Cross(Vector other) => Cross(this, other);

        public static double Dot(Vector a, Vector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector Cross(Vector a, Vector b) =>
            new Vector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector operator *(Vector a, double k) => new Vector(a.X * k, a.Y * k, a.Z * k);
        public static Vector operator *(double k, Vector a) => a * k;
    }
}
