// Stand-in for the CAD host's geometry API (Autodesk.AutoCAD.Geometry): only what TORLERO calls, with real arithmetic.
// Written from the callers in src/; value types are structs as in the host, collections are classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    internal static class Fmt
    {
        internal static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static int Hash(double a, double b, double c = 0)
        {
            unchecked { int h = a.GetHashCode(); h = h * 397 ^ b.GetHashCode(); return h * 397 ^ c.GetHashCode(); }
        }
    }

    // ------------------------------------------------------------------ 2D

    public struct Point2d : IEquatable<Point2d>
    {
        private readonly double _x, _y;
        public Point2d(double x, double y) { _x = x; _y = y; }
        public double X => _x;
        public double Y => _y;

        public double GetDistanceTo(Point2d p) => GetVectorTo(p).Length;
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p._x - _x, p._y - _y);
        public bool Equals(Point2d o) => _x == o._x && _y == o._y;
        public override bool Equals(object obj) => obj is Point2d o && Equals(o);
        public override int GetHashCode() => Fmt.Hash(_x, _y);
        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + ")";
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        private readonly double _x, _y;
        public Vector2d(double x, double y) { _x = x; _y = y; }

        public double Length => Math.Sqrt(_x * _x + _y * _y);
        public bool Equals(Vector2d o) => _x == o._x && _y == o._y;
        public override bool Equals(object obj) => obj is Vector2d o && Equals(o);
        public override int GetHashCode() => Fmt.Hash(_x, _y);
        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + ")";
    }

    // ------------------------------------------------------------------ 3D

    public struct Point3d : IEquatable<Point3d>
    {
        private readonly double _x, _y, _z;
        public Point3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d p) => GetVectorTo(p).Length;
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p._x - _x, p._y - _y, p._z - _z);
        public Point3d Add(Vector3d v) => new Point3d(_x + v.X, _y + v.Y, _z + v.Z);
        public Point3d Subtract(Vector3d v) => new Point3d(_x - v.X, _y - v.Y, _z - v.Z);
        /// <summary>The matrix applied to this point (translation included).</summary>
        public Point3d TransformBy(Matrix3d m) { m.Apply(_x, _y, _z, 1, out double x, out double y, out double z); return new Point3d(x, y, z); }

        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);
        public static Point3d operator -(Point3d p, Vector3d v) => p.Subtract(v);
        public static Vector3d operator -(Point3d a, Point3d b) => b.GetVectorTo(a);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object obj) => obj is Point3d o && Equals(o);
        public override int GetHashCode() => Fmt.Hash(_x, _y, _z);
        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + "," + Fmt.D(_z) + ")";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        private readonly double _x, _y, _z;
        public Vector3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => _x * _x + _y * _y + _z * _z;
        /// <summary>Unit vector in the same direction; a zero vector is returned unchanged.</summary>
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(_x / l, _y / l, _z / l); }
        public double DotProduct(Vector3d v) => _x * v._x + _y * v._y + _z * v._z;
        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(_y * v._z - _z * v._y, _z * v._x - _x * v._z, _x * v._y - _y * v._x);
        public Vector3d MultiplyBy(double s) => new Vector3d(_x * s, _y * s, _z * s);

        public static Vector3d operator *(Vector3d v, double s) => v.MultiplyBy(s);
        public bool Equals(Vector3d o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object obj) => obj is Vector3d o && Equals(o);
        public override int GetHashCode() => Fmt.Hash(_x, _y, _z);
        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + "," + Fmt.D(_z) + ")";
    }

    // ------------------------------------------------------------------ Matrix

    /// <summary>
    /// 4x4 affine matrix, row-major, acting on column vectors: p' = M·p. Composition a*b applies b
    /// first, then a. default(Matrix3d) is the zero matrix, as in the host; use Identity.
    /// </summary>
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] _m;   // 16 entries, row-major; null means all zeros

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("Matrix3d needs 16 values.", nameof(data));
            _m = (double[])data.Clone();
        }

        public double this[int row, int column] => _m == null ? 0 : _m[row * 4 + column];
        public double[] ToArray() => _m == null ? new double[16] : (double[])_m.Clone();

        internal void Apply(double x, double y, double z, double w, out double rx, out double ry, out double rz)
        {
            if (_m == null) { rx = ry = rz = 0; return; }
            double[] m = _m;
            rx = m[0] * x + m[1] * y + m[2] * z + m[3] * w;
            ry = m[4] * x + m[5] * y + m[6] * z + m[7] * w;
            rz = m[8] * x + m[9] * y + m[10] * z + m[11] * w;
            if (w != 0)
            {
                double rw = m[12] * x + m[13] * y + m[14] * z + m[15] * w;
                if (rw != 0 && rw != 1) { rx /= rw; ry /= rw; rz /= rw; }
            }
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        // Builds the affine matrix from a 3x3 linear part L (row-major) and a translation t.
        private static Matrix3d Affine(double[] l, double tx, double ty, double tz) =>
            new Matrix3d(new[] { l[0], l[1], l[2], tx, l[3], l[4], l[5], ty, l[6], l[7], l[8], tz, 0, 0, 0, 1 });

        // x -> L·x + (c - L·c): the linear map L with c as fixed point.
        private static Matrix3d AboutPoint(double[] l, Point3d c) => Affine(l,
            c.X - (l[0] * c.X + l[1] * c.Y + l[2] * c.Z),
            c.Y - (l[3] * c.X + l[4] * c.Y + l[5] * c.Z),
            c.Z - (l[6] * c.X + l[7] * c.Y + l[8] * c.Z));

        public static Matrix3d Displacement(Vector3d v) => Affine(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, v.X, v.Y, v.Z);

        /// <summary>Rotation by angle (radians, counter-clockwise looking down the axis) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            return AboutPoint(new[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,
            }, center);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        /// <summary>From the plane through the origin with this normal (axes by the arbitrary axis algorithm) to WCS.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = (Math.Abs(z.X) < 1 / 64.0 && Math.Abs(z.Y) < 1 / 64.0 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x);
            return Affine(new[] { x.X, y.X, z.X, x.Y, y.Y, z.Y, x.Z, y.Z, z.Z }, 0, 0, 0);
        }

        /// <summary>General 4x4 inverse by Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            double[] a = ToArray();
            double[] inv = Identity.ToArray();
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[piv * 4 + col])) piv = r;
                if (Math.Abs(a[piv * 4 + col]) < 1e-300) throw new InvalidOperationException("Matrix3d is singular.");
                if (piv != col)
                    for (int k = 0; k < 4; k++)
                    {
                        double t = a[col * 4 + k]; a[col * 4 + k] = a[piv * 4 + k]; a[piv * 4 + k] = t;
                        t = inv[col * 4 + k]; inv[col * 4 + k] = inv[piv * 4 + k]; inv[piv * 4 + k] = t;
                    }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r * 4 + col];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public bool Equals(Matrix3d o)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (this[i, j] != o[i, j]) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is Matrix3d o && Equals(o);
        public override int GetHashCode()
        {
            unchecked { int h = 17; for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode(); return h; }
        }
        public override string ToString()
        {
            var rows = new string[4];
            for (int i = 0; i < 4; i++)
                rows[i] = "(" + Fmt.D(this[i, 0]) + "," + Fmt.D(this[i, 1]) + "," + Fmt.D(this[i, 2]) + "," + Fmt.D(this[i, 3]) + ")";
            return "(" + string.Join(",", rows) + ")";
        }
    }

    // ------------------------------------------------------------------ Extents

    /// <summary>Axis-aligned box. The constructor keeps the corners as given; default is both corners at the origin.</summary>
    public struct Extents3d : IEquatable<Extents3d>
    {
        private Point3d _min, _max;
        public Extents3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d MinPoint => _min;
        public Point3d MaxPoint => _max;

        public void AddPoint(Point3d p)
        {
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e._min); AddPoint(e._max); }
        /// <summary>Replaces the box by the box around its eight transformed corners.</summary>
        public void TransformBy(Matrix3d m)
        {
            Point3d a = _min, b = _max;
            Point3d first = new Point3d(a.X, a.Y, a.Z).TransformBy(m);
            _min = _max = first;
            for (int i = 1; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
        public bool Equals(Extents3d o) => _min == o._min && _max == o._max;
        public override bool Equals(object obj) => obj is Extents3d o && Equals(o);
        public override int GetHashCode() => _min.GetHashCode() * 397 ^ _max.GetHashCode();
        public override string ToString() => "(" + _min + "," + _max + ")";
    }

    // ------------------------------------------------------------------ Collections

    /// <summary>List of points, filled for example by Entity.IntersectWith.</summary>
    public class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _items = new List<Point3d>();
        public Point3dCollection() { }
        public int Count => _items.Count;
        public Point3d this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(Point3d value) { _items.Add(value); return _items.Count - 1; }
        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>List of integers; TORLERO passes an empty one as the viewport list of transients.</summary>
    public class IntegerCollection : IEnumerable<int>
    {
        private readonly List<int> _items = new List<int>();
        public IntegerCollection() { }
        public IEnumerator<int> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
