// Stand-in for the native Ultralight engine (see Types.cs). This file: the scene (a bounding volume
// hierarchy over the triangles), the skies and the path tracing behind daylight factor and images.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ultralight
{
    struct V3
    {
        public readonly double X, Y, Z;

        public V3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public V3(Vec3 v) : this(v.x, v.y, v.z)
        {
        }

        public double this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;
        public double Length => Math.Sqrt(this * this);
        public V3 Unit => this / Length;

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator -(V3 a) => new V3(-a.X, -a.Y, -a.Z);
        public static V3 operator *(V3 a, double t) => new V3(a.X * t, a.Y * t, a.Z * t);
        public static V3 operator /(V3 a, double t) => new V3(a.X / t, a.Y / t, a.Z / t);
        public static double operator *(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static V3 Min(V3 a, V3 b) => new V3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static V3 Max(V3 a, V3 b) => new V3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

        // Any unit vector perpendicular to this unit vector.
        public V3 Perpendicular => Math.Abs(X) < 0.9 ? Cross(this, new V3(1, 0, 0)).Unit : Cross(this, new V3(0, 1, 0)).Unit;
    }

    // Triangles in a bounding volume hierarchy, split at the median of the longest axis.
    class Scene
    {
        const int LeafSize = 4;
        const double Epsilon = 1e-6;

        readonly V3[] _a, _b, _c;
        readonly uint[] _material;
        readonly int[] _order;
        readonly List<Node> _nodes = new List<Node>();

        struct Node
        {
            public V3 Min, Max;
            public int Start, Count, Left, Right;
        }

        public Scene(Triangle[] triangles)
        {
            int n = triangles.Length;
            _a = triangles.Select(t => new V3(t.v0)).ToArray();
            _b = triangles.Select(t => new V3(t.v1)).ToArray();
            _c = triangles.Select(t => new V3(t.v2)).ToArray();
            _material = triangles.Select(t => t.material_index).ToArray();
            _order = Enumerable.Range(0, n).ToArray();
            if (n > 0)
                Build(0, n);
        }

        public uint MaterialIndex(int triangle) => _material[triangle];

        public V3 Normal(int triangle) => V3.Cross(_b[triangle] - _a[triangle], _c[triangle] - _a[triangle]).Unit;

        public int TriangleCount => _material.Length;
        public uint MaxMaterialIndex => _material.Length == 0 ? 0 : _material.Max();

        int Build(int start, int count)
        {
            var min = new V3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = -min;
            for (int i = start; i < start + count; i++)
            {
                int t = _order[i];
                min = V3.Min(min, V3.Min(_a[t], V3.Min(_b[t], _c[t])));
                max = V3.Max(max, V3.Max(_a[t], V3.Max(_b[t], _c[t])));
            }
            int index = _nodes.Count;
            _nodes.Add(new Node { Min = min, Max = max, Start = start, Count = count, Left = -1, Right = -1 });
            if (count <= LeafSize)
                return index;
            var extent = max - min;
            int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
            Array.Sort(_order, start, count, Comparer<int>.Create((p, q) => (_a[p][axis] + _b[p][axis] + _c[p][axis]).CompareTo(_a[q][axis] + _b[q][axis] + _c[q][axis])));
            int half = count / 2;
            int left = Build(start, half);
            int right = Build(start + half, count - half);
            var node = _nodes[index];
            node.Left = left;
            node.Right = right;
            _nodes[index] = node;
            return index;
        }

        static bool HitsBox(Node node, V3 origin, V3 inverse, double tMax)
        {
            double t0 = 0, t1 = tMax;
            for (int axis = 0; axis < 3; axis++)
            {
                double near = (node.Min[axis] - origin[axis]) * inverse[axis];
                double far = (node.Max[axis] - origin[axis]) * inverse[axis];
                if (double.IsNaN(near) || double.IsNaN(far))
                    continue;
                if (near > far)
                    (near, far) = (far, near);
                t0 = Math.Max(t0, near);
                t1 = Math.Min(t1, far);
                if (t0 > t1)
                    return false;
            }
            return true;
        }

        // Nearest triangle along the ray that the filter accepts; -1 when none.
        public int Intersect(V3 origin, V3 direction, Func<int, bool> accept, out double distance)
        {
            distance = double.MaxValue;
            int nearest = -1;
            if (_nodes.Count == 0)
                return nearest;
            var inverse = new V3(1 / direction.X, 1 / direction.Y, 1 / direction.Z);
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                var node = _nodes[stack.Pop()];
                if (!HitsBox(node, origin, inverse, distance))
                    continue;
                if (node.Left >= 0)
                {
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                    continue;
                }
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    int t = _order[i];
                    double d = HitTriangle(t, origin, direction);
                    if (d > Epsilon && d < distance && (accept == null || accept(t)))
                    {
                        distance = d;
                        nearest = t;
                    }
                }
            }
            return nearest;
        }

        // Moller-Trumbore; the distance along the ray, or -1.
        double HitTriangle(int t, V3 origin, V3 direction)
        {
            var e1 = _b[t] - _a[t];
            var e2 = _c[t] - _a[t];
            var p = V3.Cross(direction, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-12)
                return -1;
            var s = origin - _a[t];
            double u = (s * p) / det;
            if (u < 0 || u > 1)
                return -1;
            var q = V3.Cross(s, e1);
            double v = (direction * q) / det;
            if (v < 0 || u + v > 1)
                return -1;
            return (e2 * q) / det;
        }
    }

    static class Sky
    {
        // Relative sky luminance towards a direction; nothing comes from below the horizon.
        public static double Luminance(SkyType sky, V3 direction)
        {
            double cosZenith = direction.Z;
            if (cosZenith <= 0)
                return 0;
            switch (sky)
            {
                case SkyType.SKY_TYPE_CIE_1:
                    // CIE general sky type 1: gradation a = 4, b = -0.7, uniform indicatrix; 1 at the zenith.
                    return (1 + 4 * Math.Exp(-0.7 / cosZenith)) / (1 + 4 * Math.Exp(-0.7));
                case SkyType.SKY_TYPE_CIE_16:
                    // Traditional CIE overcast sky (Moon and Spencer): 1 at the zenith, a third at the horizon.
                    return (1 + 2 * cosZenith) / 3;
                default:
                    return 1;
            }
        }

        // Illuminance on an unobstructed horizontal plane: integral of L cos(zenith) over the sky.
        public static double HorizontalIlluminance(SkyType sky)
        {
            const int steps = 20000;
            double sum = 0;
            for (int i = 0; i < steps; i++)
            {
                double mu = (i + 0.5) / steps;
                sum += Luminance(sky, new V3(Math.Sqrt(1 - mu * mu), 0, mu)) * mu;
            }
            return 2 * Math.PI * sum / steps;
        }
    }

    // Light paths from a point to the sky through transparent surfaces and diffuse bounces.
    class PathTracer
    {
        const int MaxPassThroughs = 64;
        const double Offset = 1e-4;

        readonly Scene _scene;
        readonly Material[] _materials;
        readonly SkyType _sky;
        readonly uint _bounces;
        readonly Random _random;

        public PathTracer(Scene scene, Material[] materials, SkyType sky, uint bounces, int seed)
        {
            _scene = scene;
            _materials = materials;
            _sky = sky;
            _bounces = bounces;
            _random = new Random(seed);
        }

        // Cosine-weighted direction about a unit normal from two numbers in [0, 1).
        public static V3 CosineDirection(V3 normal, double u1, double u2)
        {
            double r = Math.Sqrt(u1), phi = 2 * Math.PI * u2;
            var tangent = normal.Perpendicular;
            var bitangent = V3.Cross(normal, tangent);
            return (tangent * (r * Math.Cos(phi)) + bitangent * (r * Math.Sin(phi)) + normal * Math.Sqrt(Math.Max(0, 1 - u1))).Unit;
        }

        // Sky radiance reaching the origin from the direction, weighted by what it passed and bounced off.
        public double Radiance(V3 origin, V3 direction)
        {
            double throughput = 1;
            uint bounces = 0;
            int passes = 0;
            while (true)
            {
                int hit = _scene.Intersect(origin, direction, null, out double distance);
                if (hit < 0)
                    return throughput * Sky.Luminance(_sky, direction);
                var material = _materials[_scene.MaterialIndex(hit)];
                var point = origin + direction * distance;
                var normal = _scene.Normal(hit);
                if (normal * direction > 0)
                    normal = -normal;
                if (material.ty == MaterialType.Transparent)
                {
                    if (++passes > MaxPassThroughs)
                        return 0;
                    throughput *= material.p0;
                    origin = point + direction * Offset;
                    continue;
                }
                if (bounces++ >= _bounces)
                    return 0;
                throughput *= material.p0;
                if (throughput <= 0)
                    return 0;
                // Lambertian surfaces reflect to the side the ray came from, translucent ones diffuse through.
                var side = material.ty == MaterialType.Translucent ? -normal : normal;
                direction = CosineDirection(side, _random.NextDouble(), _random.NextDouble());
                origin = point + side * Offset;
            }
        }
    }
}
