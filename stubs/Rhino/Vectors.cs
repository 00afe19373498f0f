// Stand-in for RhinoCommon's points, vectors, intervals and boxes (see Rhino.cs).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d(Point3f point) : this(point.X, point.Y, point.Z)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => IsFinite(X) && IsFinite(Y) && IsFinite(Z);

        public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));

        public double DistanceTo(Point3d other) => (this - other).Length;

        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value != RhinoMath.UnsetValue;

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public static implicit operator Point3d(Point3f point) => new Point3d(point);

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        /// <summary>
        /// Numbers here are formatted in the current culture, so a culture with a decimal comma
        /// writes "1,5,2,5,0". RhinoCommon writes the coordinates in the invariant culture.
        /// </summary>
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3f p && p == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3d(Point3d point) : this(point.X, point.Y, point.Z)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);
        public bool IsValid => Point3d.IsFinite(X) && Point3d.IsFinite(Y) && Point3d.IsFinite(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        public bool Unitize()
        {
            double length = Length;
            if (length <= 0 || !IsValid)
                return false;
            X /= length;
            Y /= length;
            Z /= length;
            return true;
        }

        // Rotates counter-clockwise about the axis (right-hand rule).
        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            var axis = rotationAxis;
            if (!axis.Unitize())
                return false;
            double cos = Math.Cos(angleRadians), sin = Math.Sin(angleRadians);
            var v = this;
            this = v * cos + CrossProduct(axis, v) * sin + axis * ((axis * v) * (1 - cos));
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// For a vector with a NaN component, this stub returns NaN: the zero-length check misses
        /// it, and Math.Min, Math.Max and Math.Acos pass NaN through. RhinoCommon instead returns
        /// RhinoMath.UnsetValue whenever either vector fails to unitize.
        /// </summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double lengths = a.Length * b.Length;
            if (lengths == 0)
                return RhinoMath.UnsetValue;
            double cos = Math.Max(-1.0, Math.Min(1.0, (a * b) / lengths));
            return Math.Acos(cos);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static Vector3f ZAxis => new Vector3f(0, 0, 1);

        public bool Unitize()
        {
            var v = (Vector3d)this;
            if (!v.Unitize())
                return false;
            this = new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
            return true;
        }

        public bool Rotate(double angleRadians, Vector3f rotationAxis)
        {
            var v = (Vector3d)this;
            if (!v.Rotate(angleRadians, rotationAxis))
                return false;
            this = new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
            return true;
        }

        public static Vector3f operator *(Vector3f v, float t) => new Vector3f(v.X * t, v.Y * t, v.Z * t);
        public static float operator *(Vector3f a, Vector3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public double SquareLength => X * X + Y * Y;

        public bool Unitize()
        {
            double length = Math.Sqrt(SquareLength);
            if (length <= 0)
                return false;
            X /= length;
            Y /= length;
            return true;
        }

        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
    }

    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public bool IsDecreasing => T0 > T1;

        public override string ToString() => $"{T0} To {T1}";
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public BoundingBox(IEnumerable<Point3d> points) : this(new Point3d(1, 0, 0), new Point3d(-1, 0, 0))
        {
            foreach (var point in points)
                Union(point);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        public void Union(Point3d point)
        {
            if (!IsValid)
            {
                Min = point;
                Max = point;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
                return;
            Union(other.Min);
            Union(other.Max);
        }

        public bool Inflate(double amount)
        {
            if (!IsValid)
                return false;
            var delta = new Vector3d(amount, amount, amount);
            Min -= delta;
            Max += delta;
            return true;
        }

        public override string ToString() => $"{Min} - {Max}";
    }
}
