// Stand-in for AutoCAD: points, vectors and affine transforms in 3D.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1, (x, y, z) => new Point3d(x, y, z));

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0, (x, y, z) => new Vector3d(x, y, z));
        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

        public static Vector3d operator *(Vector3d v, double factor) => new Vector3d(v.X * factor, v.Y * factor, v.Z * factor);
    }

    public struct Matrix3d
    {
        /// <summary>
        /// Only the top three rows are stored, row by row, and the last row is taken as 0 0 0 1,
        /// whereas AutoCAD's Matrix3d is a full 4×4 matrix.
        /// </summary>
        readonly double[] m;

        Matrix3d(double[] m)
        {
            this.m = m;
        }

        public static Matrix3d Displacement(Vector3d v)
            => new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var l = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            double x = axis.X / l, y = axis.Y / l, z = axis.Z / l, c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0
            };
            var moved = new Matrix3d(r).Apply(center.X, center.Y, center.Z, 1, (px, py, pz) => center - new Point3d(px, py, pz));
            return Displacement(moved) * new Matrix3d(r);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var p = new double[12];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                    p[row * 4 + col] = a.m[row * 4] * b.m[col] + a.m[row * 4 + 1] * b.m[4 + col] + a.m[row * 4 + 2] * b.m[8 + col]
                        + (col == 3 ? a.m[row * 4 + 3] : 0);
            return new Matrix3d(p);
        }

        internal T Apply<T>(double x, double y, double z, double w, Func<double, double, double, T> make)
            => make(m[0] * x + m[1] * y + m[2] * z + m[3] * w,
                m[4] * x + m[5] * y + m[6] * z + m[7] * w,
                m[8] * x + m[9] * y + m[10] * z + m[11] * w);
    }
}
