using System;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>A plain 3D vector in model millimetres, kept free of the host's geometry
    /// objects: <c>From</c> reads a host point or a point of the tool contract in, <see cref="ToPoint"/>
    /// and <see cref="ToVector"/> hand it back as the contract's DTOs.</summary>
    public readonly struct Vec3 : IEquatable<Vec3>
    {
        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vec3 From(Point p) => new Vec3(p.X, p.Y, p.Z);

        public static Vec3 From(PointDto p) => new Vec3(p.X, p.Y, p.Z);

        public static Vec3 From(VectorDto v) => new Vec3(v.X, v.Y, v.Z);

        public static Vec3 From(double[] a) => new Vec3(a[0], a[1], a[2]);

        public Vec3 Normalized()
        {
            double length = Length;
            return length < 1e-12 ? this : this / length;
        }

        public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

        public Vec3 Cross(Vec3 o) => new Vec3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public PointDto ToPoint() => new PointDto(X, Y, Z);

        public VectorDto ToVector() => new VectorDto(X, Y, Z);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);

        public static Vec3 operator *(Vec3 a, double k) => new Vec3(a.X * k, a.Y * k, a.Z * k);

        public static Vec3 operator *(double k, Vec3 a) => a * k;

        public static Vec3 operator /(Vec3 a, double k) => new Vec3(a.X / k, a.Y / k, a.Z / k);

        public static bool operator ==(Vec3 a, Vec3 b) => a.Equals(b);

        public static bool operator !=(Vec3 a, Vec3 b) => !a.Equals(b);

        public bool Equals(Vec3 o) => X.Equals(o.X) && Y.Equals(o.Y) && Z.Equals(o.Z);

        public override bool Equals(object obj) => obj is Vec3 o && Equals(o);

        public override int GetHashCode() => (X, Y, Z).GetHashCode();

        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }
}
