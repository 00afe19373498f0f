// Stand-in for RhinoCommon's planes, transforms, lines, polylines, rectangles and curves (see Rhino.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal;
            z.Unitize();
            var x = Vector3d.CrossProduct(Vector3d.YAxis, z);
            if (!x.Unitize())
            {
                x = Vector3d.CrossProduct(z, Vector3d.XAxis);
                x.Unitize();
            }
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        public bool ClosestParameter(Point3d point, out double s, out double t)
        {
            var d = point - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return true;
        }

        public bool Transform(Transform xform)
        {
            var origin = xform * Origin;
            XAxis = xform * (Origin + XAxis) - origin;
            YAxis = xform * (Origin + YAxis) - origin;
            ZAxis = xform * (Origin + ZAxis) - origin;
            Origin = origin;
            return true;
        }
    }

    public struct Transform
    {
        double[,] _m;

        /// <summary>
        /// A default Transform acts as the identity here because its matrix is created lazily as
        /// the identity. In RhinoCommon, a default Transform is all zeros, and only
        /// Transform.Identity gives the identity.
        /// </summary>
        double[,] M => _m ?? (_m = new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });

        public static Transform Identity => new Transform();

        // Rotation about the Z axis through the center point.
        public static Transform Rotation(double angleRadians, Point3d rotationCenter)
        {
            double cos = Math.Cos(angleRadians), sin = Math.Sin(angleRadians);
            var xform = new Transform();
            xform._m = new double[,]
            {
                { cos, -sin, 0, rotationCenter.X - cos * rotationCenter.X + sin * rotationCenter.Y },
                { sin, cos, 0, rotationCenter.Y - sin * rotationCenter.X - cos * rotationCenter.Y },
                { 0, 0, 1, 0 },
                { 0, 0, 0, 1 },
            };
            return xform;
        }

        public static Point3d operator *(Transform xform, Point3d p)
        {
            var m = xform.M;
            double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
            return new Point3d(
                (m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3]) / w,
                (m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3]) / w,
                (m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]) / w);
        }

        internal Vector3d TransformVector(Vector3d v) => this * new Point3d(v.X, v.Y, v.Z) - this * Point3d.Origin;
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline()
        {
        }

        public Polyline(IEnumerable<Point3d> points) : base(points)
        {
        }

        public bool IsClosed => Count > 2 && this[0] == this[Count - 1];

        public BoundingBox BoundingBox => new BoundingBox(this);
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            plane.ClosestParameter(cornerA, out double s0, out double t0);
            plane.ClosestParameter(cornerB, out double s1, out double t1);
            Plane = plane;
            X = new Interval(Math.Min(s0, s1), Math.Max(s0, s1));
            Y = new Interval(Math.Min(t0, t1), Math.Max(t0, t1));
        }

        public Plane Plane { get; private set; }
        public Interval X { get; private set; }
        public Interval Y { get; private set; }
        public Point3d Center => Plane.PointAt((X.T0 + X.T1) / 2, (Y.T0 + Y.T1) / 2);

        // Corners counter-clockwise from (X.T0, Y.T0).
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                default: return Plane.PointAt(X.T0, Y.T1);
            }
        }

        public bool Transform(Transform xform)
        {
            var plane = Plane;
            plane.Transform(xform);
            Plane = plane;
            return true;
        }
    }

    /// <summary>
    /// This stub declares none of RhinoCommon's SpaceMorph members, such as MorphPoint, so nothing
    /// derived from it here can morph geometry.
    /// </summary>
    public abstract class SpaceMorph
    {
    }

    public abstract class GeometryBase
    {
        public virtual bool IsValid => true;
        public virtual bool HasBrepForm => false;

        public abstract BoundingBox GetBoundingBox(bool accurate);

        public BoundingBox GetBoundingBox(Transform xform)
        {
            var duplicate = Duplicate();
            duplicate.Transform(xform);
            return duplicate.GetBoundingBox(true);
        }

        public abstract bool Transform(Transform xform);

        public abstract GeometryBase Duplicate();
    }

    public abstract class Curve : GeometryBase
    {
        public virtual bool IsPolyline() => false;

        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        // Divides the curve into segments that stay within the tolerance and the maximum length (when positive).
        public abstract PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength);

        /// <summary>
        /// The box is taken from the vertices of a polyline approximation with fixed tolerances,
        /// and the accurate flag is only passed on. For a circle, the box can therefore come out
        /// slightly inside the true curve, unlike RhinoCommon, which bounds the curve itself.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => ToPolyline(0.001, 0.01, 0, 0).GetBoundingBox(accurate);
    }

    public class PolylineCurve : Curve
    {
        readonly Polyline _points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = new Polyline(points);
        }

        public override bool IsValid => _points.Count >= 2 && _points.All(p => p.IsValid);

        public override bool IsPolyline() => true;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = ToPolyline();
            return true;
        }

        public Polyline ToPolyline() => new Polyline(_points);

        public override PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            if (maximumLength <= 0)
                return new PolylineCurve(_points);
            var points = new Polyline();
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                int divisions = Math.Max(1, (int)Math.Ceiling(_points[i].DistanceTo(_points[i + 1]) / maximumLength));
                for (int k = 0; k < divisions; k++)
                    points.Add(_points[i] + (_points[i + 1] - _points[i]) * ((double)k / divisions));
            }
            points.Add(_points[_points.Count - 1]);
            return new PolylineCurve(points);
        }

        public override BoundingBox GetBoundingBox(bool accurate) => _points.BoundingBox;

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++)
                _points[i] = xform * _points[i];
            return true;
        }

        public override GeometryBase Duplicate() => new PolylineCurve(_points);
    }

    public struct Circle
    {
        public Circle(Point3d center, double radius)
        {
            Plane = new Plane(center, Vector3d.ZAxis);
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
    }

    public class ArcCurve : Curve
    {
        Circle _circle;

        public ArcCurve(Circle circle)
        {
            _circle = circle;
        }

        public override bool IsValid => _circle.Radius > 0;

        public override PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            double r = _circle.Radius;
            // Segment angle keeping the chord's sagitta within tolerance and the chord within the maximum length.
            double step = angleTolerance > 0 ? angleTolerance : Math.PI / 8;
            if (tolerance > 0 && tolerance < r)
                step = Math.Min(step, 2 * Math.Acos(1 - tolerance / r));
            if (maximumLength > 0 && maximumLength < 2 * r)
                step = Math.Min(step, 2 * Math.Asin(maximumLength / (2 * r)));
            int count = Math.Max(3, (int)Math.Ceiling(2 * Math.PI / step));
            var points = new Polyline();
            for (int i = 0; i <= count; i++)
            {
                double a = 2 * Math.PI * (i % count) / count;
                points.Add(_circle.Plane.PointAt(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return new PolylineCurve(points);
        }

        public override bool Transform(Transform xform)
        {
            var plane = _circle.Plane;
            plane.Transform(xform);
            _circle.Plane = plane;
            return true;
        }

        public override GeometryBase Duplicate() => new ArcCurve(_circle);
    }
}
