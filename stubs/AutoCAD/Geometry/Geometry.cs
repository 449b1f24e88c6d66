// Stands in for AutoCAD's .NET API (Geometry: points, vectors, matrices, scales, extents, tolerance).
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
        public double EqualVector { get; }
        public double EqualPoint { get; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
        public bool IsEqualTo(Point2d point) => GetDistanceTo(point) <= Tolerance.Global.EqualPoint;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(Point3d point) => (this - point).Length;
        public bool IsEqualTo(Point3d point) => DistanceTo(point) <= Tolerance.Global.EqualPoint;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this, 1);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        internal Point2d To2d() => new Point2d(X, Y);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => p + -v;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(DotProduct(this));
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        /// <summary>The unit vector; a zero-length vector stays zero.</summary>
        public Vector3d GetNormal() => IsZeroLength() ? new Vector3d(0, 0, 0) : this * (1 / Length);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));
        public Vector3d TransformBy(Matrix3d m) => m.Apply(new Point3d(X, Y, Z), 0).GetAsVector();
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => a + -b;
        public static Vector3d operator -(Vector3d a) => a * -1;
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public override string ToString() => new Point3d(X, Y, Z).ToString();
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Scale3d operator *(Scale3d s, double factor) => new Scale3d(s.X * factor, s.Y * factor, s.Z * factor);
    }

    /// <summary>A 4x4 affine transform (row-major, on column vectors); the default value is the identity.</summary>
    public struct Matrix3d
    {
        private readonly double[] m;
        private Matrix3d(double[] values) { m = values; }
        private double this[int row, int col] => m == null ? (row == col ? 1 : 0) : m[row * 4 + col];

        /// <summary>
        /// The stub reads a missing array as the identity, so default(Matrix3d) and new Matrix3d()
        /// both act as the identity here; in AutoCAD those are the all-zero matrix, and only
        /// Matrix3d.Identity is the identity.
        /// </summary>
        public static Matrix3d Identity => default;
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        /// <summary>
        /// AutoCAD's Matrix3d has no Scale taking three factors about the origin; its Scaling
        /// method takes one factor for all axes and a center point.
        /// </summary>
        internal static Matrix3d Scale(double x, double y, double z) => new Matrix3d(new[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        /// <summary>Counter-clockwise (seen from the axis' tip) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0, 0, 0, 0, 1
            });
            return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++)
                    r[i] += a[i / 4, k] * b[k, i % 4];
            return new Matrix3d(r);
        }

        /// <summary>The linear part inverted by cofactors, then the translation.</summary>
        public Matrix3d Inverse()
        {
            var r = new double[16];
            double det = 0;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[j * 4 + i] = this[(i + 1) % 3, (j + 1) % 3] * this[(i + 2) % 3, (j + 2) % 3] - this[(i + 1) % 3, (j + 2) % 3] * this[(i + 2) % 3, (j + 1) % 3];
            for (int j = 0; j < 3; j++)
                det += this[0, j] * r[j * 4];
            for (int i = 0; i < 12; i++)
                r[i] /= det;
            for (int i = 0; i < 3; i++)
                r[i * 4 + 3] = -(r[i * 4] * this[0, 3] + r[i * 4 + 1] * this[1, 3] + r[i * 4 + 2] * this[2, 3]);
            r[15] = 1;
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p, double w) => new Point3d(Row(0, p, w), Row(1, p, w), Row(2, p, w));
        private double Row(int i, Point3d p, double w) => this[i, 0] * p.X + this[i, 1] * p.Y + this[i, 2] * p.Z + this[i, 3] * w;
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        /// <summary>Becomes the box of its eight corners transformed.</summary>
        public void TransformBy(Matrix3d m)
        {
            Point3d a = MinPoint, b = MaxPoint;
            MinPoint = MaxPoint = a.TransformBy(m);
            for (int k = 1; k < 8; k++)
                AddPoint(new Point3d((k & 1) == 0 ? a.X : b.X, (k & 2) == 0 ? a.Y : b.Y, (k & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
