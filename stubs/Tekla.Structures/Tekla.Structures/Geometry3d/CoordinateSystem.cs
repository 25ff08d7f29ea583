// Stand-in for the CAD host's Open API (Tekla.Structures.Geometry3d): written from the callers in src,
// not the host's own code. Coordinate systems and the affine matrices between them, computed for real.
using System;

namespace Tekla.Structures.Geometry3d
{
    /// <summary>An origin and two axes; the third axis is AxisX × AxisY.</summary>
    public class CoordinateSystem
    {
        public Point Origin { get; set; }
        public Vector AxisX { get; set; }
        public Vector AxisY { get; set; }

        public CoordinateSystem() : this(new Point(), new Vector(1, 0, 0), new Vector(0, 1, 0)) { }

        public CoordinateSystem(Point origin, Vector axisX, Vector axisY)
        {
            Origin = origin;
            AxisX = axisX;
            AxisY = axisY;
        }
    }

    /// <summary>
    /// An affine transformation: a 3×3 linear part and a translation. A point p becomes
    /// L·p + T. For a product A * B, B is applied first and A after it.
    /// </summary>
    public class Matrix
    {
        // rows 0..2 of the linear part, then the translation in column 3
        private readonly double[,] m = new double[3, 4];

        /// <summary>The identity.</summary>
        public Matrix()
        {
            m[0, 0] = m[1, 1] = m[2, 2] = 1.0;
        }

        /// <summary>The entry at a row (0..2) and a column (0..2 linear part, 3 translation).</summary>
        internal double this[int row, int column]
        {
            get => m[row, column];
            set => m[row, column] = value;
        }

        public Point Transform(Point point)
        {
            return new Point(
                m[0, 0] * point.X + m[0, 1] * point.Y + m[0, 2] * point.Z + m[0, 3],
                m[1, 0] * point.X + m[1, 1] * point.Y + m[1, 2] * point.Z + m[1, 3],
                m[2, 0] * point.X + m[2, 1] * point.Y + m[2, 2] * point.Z + m[2, 3]);
        }

        /// <summary>The inverse transformation (a general 3×3 inverse of the linear part).</summary>
        internal Matrix GetInverse()
        {
            double a = m[0, 0], b = m[0, 1], c = m[0, 2];
            double d = m[1, 0], e = m[1, 1], f = m[1, 2];
            double g = m[2, 0], h = m[2, 1], i = m[2, 2];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("The matrix cannot be inverted.");
            var r = new Matrix();
            r.m[0, 0] = (e * i - f * h) / det; r.m[0, 1] = (c * h - b * i) / det; r.m[0, 2] = (b * f - c * e) / det;
            r.m[1, 0] = (f * g - d * i) / det; r.m[1, 1] = (a * i - c * g) / det; r.m[1, 2] = (c * d - a * f) / det;
            r.m[2, 0] = (d * h - e * g) / det; r.m[2, 1] = (b * g - a * h) / det; r.m[2, 2] = (a * e - b * d) / det;
            for (int row = 0; row < 3; row++)
                r.m[row, 3] = -(r.m[row, 0] * m[0, 3] + r.m[row, 1] * m[1, 3] + r.m[row, 2] * m[2, 3]);
            return r;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = col == 3 ? a.m[row, 3] : 0.0;
                    for (int k = 0; k < 3; k++) sum += a.m[row, k] * b.m[k, col];
                    r.m[row, col] = sum;
                }
            }
            return r;
        }

        /// <summary>The three rows: the linear part, then the translation, one row a line.</summary>
        public override string ToString()
        {
            var rows = new string[3];
            for (int row = 0; row < 3; row++)
                rows[row] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######} {1:0.######} {2:0.######} {3:0.###}", m[row, 0], m[row, 1], m[row, 2], m[row, 3]);
            return string.Join("\n", rows);
        }
    }

    /// <summary>Builds the matrices between coordinate systems, and rotations.</summary>
    public static class MatrixFactory
    {
        /// <summary>Global coordinates to the coordinates of the system.</summary>
        public static Matrix ToCoordinateSystem(CoordinateSystem cs) => FromCoordinateSystem(cs).GetInverse();

        /// <summary>Coordinates in the system to global ones.</summary>
        public static Matrix FromCoordinateSystem(CoordinateSystem cs)
        {
            Vector x = cs.AxisX.GetNormal();
            Vector z = x.Cross(cs.AxisY).GetNormal();
            Vector y = z.Cross(x);
            var r = new Matrix();
            Vector[] axes = { x, y, z };
            for (int col = 0; col < 3; col++)
            {
                r[0, col] = axes[col].X;
                r[1, col] = axes[col].Y;
                r[2, col] = axes[col].Z;
            }
            r[0, 3] = cs.Origin.X;
            r[1, 3] = cs.Origin.Y;
            r[2, 3] = cs.Origin.Z;
            return r;
        }

        /// <summary>A rotation by an angle in radians about an axis through the origin (right-hand rule).</summary>
        public static Matrix Rotate(double angle, Vector axis)
        {
            Vector u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1.0 - c;
            var r = new Matrix();
            r[0, 0] = t * u.X * u.X + c;       r[0, 1] = t * u.X * u.Y - s * u.Z; r[0, 2] = t * u.X * u.Z + s * u.Y;
            r[1, 0] = t * u.X * u.Y + s * u.Z; r[1, 1] = t * u.Y * u.Y + c;       r[1, 2] = t * u.Y * u.Z - s * u.X;
            r[2, 0] = t * u.X * u.Z - s * u.Y; r[2, 1] = t * u.Y * u.Z + s * u.X; r[2, 2] = t * u.Z * u.Z + c;
            return r;
        }
    }
}
