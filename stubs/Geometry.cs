// Stand-in for the host CAD program's geometry namespace: points, vectors, scale factors and
// 4x4 transforms (column vectors: a point p is transformed as M * p).
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d operator *(Point2d p, double f) => new Point2d(p.X * f, p.Y * f);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1})", X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);
        public static Point3d operator *(Point3d p, double f) => new Point3d(p.X * f, p.Y * f, p.Z * f);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public bool IsProportional() => X == Y && Y == Z;
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>
    /// Has no members in this stub, unlike the host's Vector2d, which carries X and Y components.
    /// </summary>
    public struct Vector2d { }

    /// <summary>
    /// Has no members in this stub, unlike the host's Scale2d, which carries X and Y factors.
    /// </summary>
    public struct Scale2d { }

    public struct Matrix3d
    {
        readonly double[] m_m; // row-major 4x4; null means identity

        Matrix3d(double[] m) { m_m = m; }

        double this[int r, int c] => m_m == null ? (r == c ? 1.0 : 0.0) : m_m[r * 4 + c];

        public static Matrix3d Identity => new Matrix3d(null);

        /// <summary>Translation by (x, y, z), then rotation about Z by angle, then scale, as in a block insertion.</summary>
        public static Matrix3d Insertion(Point3d position, double rotation, Scale3d scale)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            return new Matrix3d(new[] {
                c * scale.X, -s * scale.Y, 0, position.X,
                s * scale.X,  c * scale.Y, 0, position.Y,
                0, 0, scale.Z, position.Z,
                0, 0, 0, 1 });
        }

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] {
            1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>left * this</summary>
        public Matrix3d PreMultiplyBy(Matrix3d left) => Multiply(left, this);

        static Matrix3d Multiply(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                        sum += a[i, k] * b[k, j];
                    r[i * 4 + j] = sum;
                }
            return new Matrix3d(r);
        }

        internal Point3d Apply(double x, double y, double z, double w) => new Point3d(
            this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
            this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
            this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);
    }
}
