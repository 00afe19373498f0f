// Stand-in for RhinoCommon's Mesh, its lists, Brep and meshing (see Rhino.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;

        internal int[] Indices => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };

        internal MeshFace Flip() => IsQuad ? new MeshFace(A, D, C, B) : new MeshFace(A, C, B);
    }

    public class MeshingParameters
    {
        public double MinimumEdgeLength { get; set; }
        public double MaximumEdgeLength { get; set; }
        public bool SimplePlanes { get; set; }

        /// <summary>
        /// All three presets here leave every field at zero except SimplePlanes, so none of them
        /// makes CreateFromBrep split a face into a grid unless MaximumEdgeLength is set
        /// afterwards; RhinoCommon's presets carry their own density settings.
        /// </summary>
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters { SimplePlanes = true };
        public static MeshingParameters Minimal => new MeshingParameters { SimplePlanes = true };
    }

    // Planar faces, each an outer loop of points (counter-clockwise seen from outside).
    public class Brep : GeometryBase
    {
        internal readonly List<Point3d[]> Faces = new List<Point3d[]>();

        /// <summary>
        /// Validity in this stub only means that at least one face was stored, whereas RhinoCommon
        /// checks the Brep's topology and geometry.
        /// </summary>
        public override bool IsValid => Faces.Count > 0;
        public override bool HasBrepForm => true;

        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d P(double x, double y, double z) => new Point3d(x, y, z);
            double x0 = box.Min.X, y0 = box.Min.Y, z0 = box.Min.Z, x1 = box.Max.X, y1 = box.Max.Y, z1 = box.Max.Z;
            var brep = new Brep();
            brep.Faces.Add(new[] { P(x0, y0, z0), P(x0, y1, z0), P(x1, y1, z0), P(x1, y0, z0) });
            brep.Faces.Add(new[] { P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1) });
            brep.Faces.Add(new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1) });
            brep.Faces.Add(new[] { P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1) });
            brep.Faces.Add(new[] { P(x1, y1, z0), P(x0, y1, z0), P(x0, y1, z1), P(x1, y1, z1) });
            brep.Faces.Add(new[] { P(x0, y1, z0), P(x0, y0, z0), P(x0, y0, z1), P(x0, y1, z1) });
            return brep;
        }

        /// <summary>
        /// Only a Brep gives a result here, as a copy, and any other geometry gives null;
        /// RhinoCommon also converts other kinds, such as surfaces and extrusions.
        /// </summary>
        public static Brep TryConvertBrep(GeometryBase geometry) => geometry is Brep brep ? (Brep)brep.Duplicate() : null;

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Faces.SelectMany(f => f));

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Faces.Count; i++)
                Faces[i] = Faces[i].Select(p => xform * p).ToArray();
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var brep = new Brep();
            brep.Faces.AddRange(Faces.Select(f => (Point3d[])f.Clone()));
            return brep;
        }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> VertexData = new List<Point3f>();
        internal readonly List<MeshFace> FaceData = new List<MeshFace>();
        internal readonly List<Vector3f> NormalData = new List<Vector3f>();
        internal readonly List<Vector3f> FaceNormalData = new List<Vector3f>();
        internal readonly List<Color> ColorData = new List<Color>();

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }

        public override bool IsValid => FaceData.Count > 0 && FaceData.All(f => f.Indices.All(i => i >= 0 && i < VertexData.Count));

        // Closed when every edge between distinct vertex positions is shared by exactly two faces.
        public bool IsClosed
        {
            get
            {
                if (FaceData.Count == 0)
                    return false;
                var edges = new Dictionary<(Point3f, Point3f), int>();
                foreach (var face in FaceData)
                {
                    var indices = face.Indices;
                    for (int i = 0; i < indices.Length; i++)
                    {
                        var a = VertexData[indices[i]];
                        var b = VertexData[indices[(i + 1) % indices.Length]];
                        var key = Compare(a, b) <= 0 ? (a, b) : (b, a);
                        edges.TryGetValue(key, out int count);
                        edges[key] = count + 1;
                    }
                }
                return edges.Values.All(c => c == 2);
            }
        }

        static int Compare(Point3f a, Point3f b)
        {
            int c = a.X.CompareTo(b.X);
            if (c == 0) c = a.Y.CompareTo(b.Y);
            if (c == 0) c = a.Z.CompareTo(b.Z);
            return c;
        }

        public void Append(Mesh other)
        {
            if (other == null)
                return;
            bool keepNormals = NormalData.Count == VertexData.Count && other.NormalData.Count == other.VertexData.Count;
            bool keepColors = ColorData.Count == VertexData.Count && other.ColorData.Count == other.VertexData.Count;
            int offset = VertexData.Count;
            VertexData.AddRange(other.VertexData);
            FaceData.AddRange(other.FaceData.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            if (keepNormals) NormalData.AddRange(other.NormalData); else NormalData.Clear();
            if (keepColors) ColorData.AddRange(other.ColorData); else ColorData.Clear();
            FaceNormalData.Clear();
        }

        public bool CopyFrom(Mesh other)
        {
            VertexData.Clear();
            FaceData.Clear();
            NormalData.Clear();
            ColorData.Clear();
            FaceNormalData.Clear();
            Append(other);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(VertexData.Select(v => (Point3d)v));

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < VertexData.Count; i++)
            {
                var p = xform * (Point3d)VertexData[i];
                VertexData[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            for (int i = 0; i < NormalData.Count; i++)
            {
                var n = xform.TransformVector(NormalData[i]);
                n.Unitize();
                NormalData[i] = new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
            }
            FaceNormalData.Clear();
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var mesh = new Mesh();
            mesh.CopyFrom(this);
            return mesh;
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        // Merges vertices that share a position; the angle tolerance (radians) of pi merges all of them.
        public bool Weld(double angleToleranceRadians)
        {
            // The angle tolerance is ignored in this stub, so every vertex that shares an exact
            // position is merged, and normals and colors are dropped. RhinoCommon keeps vertices
            // apart where the normals of the neighbouring faces differ by more than the tolerance.
            var map = new Dictionary<Point3f, int>();
            var remap = new int[VertexData.Count];
            var vertices = new List<Point3f>();
            for (int i = 0; i < VertexData.Count; i++)
            {
                if (!map.TryGetValue(VertexData[i], out int index))
                {
                    index = vertices.Count;
                    map.Add(VertexData[i], index);
                    vertices.Add(VertexData[i]);
                }
                remap[i] = index;
            }
            for (int i = 0; i < FaceData.Count; i++)
            {
                var f = FaceData[i];
                FaceData[i] = new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]);
            }
            VertexData.Clear();
            VertexData.AddRange(vertices);
            NormalData.Clear();
            ColorData.Clear();
            FaceNormalData.Clear();
            return true;
        }

        // Flips faces so that neighbours run their shared edges in opposite directions; returns the flip count.
        public int UnifyNormals()
        {
            var edgeFaces = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < FaceData.Count; f++)
            {
                var idx = FaceData[f].Indices;
                for (int i = 0; i < idx.Length; i++)
                {
                    var key = (Math.Min(idx[i], idx[(i + 1) % idx.Length]), Math.Max(idx[i], idx[(i + 1) % idx.Length]));
                    if (!edgeFaces.TryGetValue(key, out var list))
                        edgeFaces[key] = list = new List<int>();
                    list.Add(f);
                }
            }
            bool RunsForward(MeshFace face, int a, int b)
            {
                var idx = face.Indices;
                for (int i = 0; i < idx.Length; i++)
                    if (idx[i] == a && idx[(i + 1) % idx.Length] == b)
                        return true;
                return false;
            }
            var visited = new bool[FaceData.Count];
            int flipped = 0;
            for (int seed = 0; seed < FaceData.Count; seed++)
            {
                if (visited[seed])
                    continue;
                visited[seed] = true;
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    var idx = FaceData[f].Indices;
                    for (int i = 0; i < idx.Length; i++)
                    {
                        int a = idx[i], b = idx[(i + 1) % idx.Length];
                        foreach (int g in edgeFaces[(Math.Min(a, b), Math.Max(a, b))])
                        {
                            if (visited[g])
                                continue;
                            visited[g] = true;
                            if (RunsForward(FaceData[g], a, b))
                            {
                                FaceData[g] = FaceData[g].Flip();
                                flipped++;
                            }
                            queue.Enqueue(g);
                        }
                    }
                }
            }
            FaceNormalData.Clear();
            return flipped;
        }

        public bool RebuildNormals()
        {
            FaceNormals.ComputeFaceNormals();
            return Normals.ComputeNormals();
        }

        // One mesh per planar face; faces with four corners become a grid no coarser than the maximum edge length.
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            var meshes = new List<Mesh>();
            foreach (var loop in brep.Faces)
            {
                var mesh = new Mesh();
                // MinimumEdgeLength is ignored, and only SimplePlanes and MaximumEdgeLength shape
                // the result. RhinoCommon's meshing uses the other density settings as well.
                double maxEdge = meshingParameters.SimplePlanes ? 0 : meshingParameters.MaximumEdgeLength;
                if (loop.Length == 4 && maxEdge > 0)
                {
                    int nu = Math.Max(1, (int)Math.Ceiling(loop[0].DistanceTo(loop[1]) / maxEdge));
                    int nv = Math.Max(1, (int)Math.Ceiling(loop[1].DistanceTo(loop[2]) / maxEdge));
                    for (int j = 0; j <= nv; j++)
                    {
                        for (int i = 0; i <= nu; i++)
                        {
                            double u = (double)i / nu, v = (double)j / nv;
                            var bottom = loop[0] + (loop[1] - loop[0]) * u;
                            var top = loop[3] + (loop[2] - loop[3]) * u;
                            mesh.Vertices.Add(bottom + (top - bottom) * v);
                        }
                    }
                    for (int j = 0; j < nv; j++)
                        for (int i = 0; i < nu; i++)
                            mesh.Faces.AddFace(j * (nu + 1) + i, j * (nu + 1) + i + 1, (j + 1) * (nu + 1) + i + 1, (j + 1) * (nu + 1) + i);
                }
                else
                {
                    foreach (var p in loop)
                        mesh.Vertices.Add(p);
                    if (loop.Length == 4)
                        mesh.Faces.AddFace(0, 1, 2, 3);
                    else
                        for (int i = 1; i + 1 < loop.Length; i++)
                            mesh.Faces.AddFace(0, i, i + 1);
                }
                mesh.RebuildNormals();
                meshes.Add(mesh);
            }
            return meshes.ToArray();
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _mesh;

        internal MeshVertexList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.VertexData.Count;

        public Point3f this[int index]
        {
            get { return _mesh.VertexData[index]; }
            set { _mesh.VertexData[index] = value; }
        }

        public int Add(Point3f vertex)
        {
            _mesh.VertexData.Add(vertex);
            return _mesh.VertexData.Count - 1;
        }

        public int Add(Point3d vertex) => Add(new Point3f((float)vertex.X, (float)vertex.Y, (float)vertex.Z));

        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public void AddVertices(IEnumerable<Point3f> vertices)
        {
            _mesh.VertexData.AddRange(vertices.ToList());
        }

        public IEnumerator<Point3f> GetEnumerator() => _mesh.VertexData.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _mesh;

        internal MeshFaceList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.FaceData.Count;
        public int TriangleCount => _mesh.FaceData.Count(f => f.IsTriangle);

        public MeshFace this[int index] => _mesh.FaceData[index];

        public int AddFace(MeshFace face)
        {
            _mesh.FaceData.Add(face);
            _mesh.FaceNormalData.Clear();
            return _mesh.FaceData.Count - 1;
        }

        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));

        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

        // Splits each quad along its shorter diagonal into two consecutive triangles.
        public bool ConvertQuadsToTriangles()
        {
            var faces = new List<MeshFace>();
            foreach (var f in _mesh.FaceData)
            {
                if (f.IsTriangle)
                {
                    faces.Add(f);
                    continue;
                }
                var v = _mesh.VertexData;
                if (((Point3d)v[f.A]).DistanceTo(v[f.C]) <= ((Point3d)v[f.B]).DistanceTo(v[f.D]))
                {
                    faces.Add(new MeshFace(f.A, f.B, f.C));
                    faces.Add(new MeshFace(f.A, f.C, f.D));
                }
                else
                {
                    faces.Add(new MeshFace(f.A, f.B, f.D));
                    faces.Add(new MeshFace(f.B, f.C, f.D));
                }
            }
            _mesh.FaceData.Clear();
            _mesh.FaceData.AddRange(faces);
            _mesh.FaceNormalData.Clear();
            return true;
        }

        public bool GetFaceVertices(int faceIndex, out Point3f a, out Point3f b, out Point3f c, out Point3f d)
        {
            var f = _mesh.FaceData[faceIndex];
            var v = _mesh.VertexData;
            a = v[f.A];
            b = v[f.B];
            c = v[f.C];
            d = v[f.D];
            return true;
        }

        public Point3d GetFaceCenter(int faceIndex)
        {
            var indices = _mesh.FaceData[faceIndex].Indices;
            double x = 0, y = 0, z = 0;
            foreach (int i in indices)
            {
                x += _mesh.VertexData[i].X;
                y += _mesh.VertexData[i].Y;
                z += _mesh.VertexData[i].Z;
            }
            return new Point3d(x / indices.Length, y / indices.Length, z / indices.Length);
        }

        // Removes faces that repeat a vertex position or have no area; returns how many went.
        public int CullDegenerateFaces()
        {
            int before = _mesh.FaceData.Count;
            _mesh.FaceData.RemoveAll(f =>
            {
                var p = f.Indices.Select(i => _mesh.VertexData[i]).ToArray();
                if (p.Distinct().Count() != p.Length)
                    return true;
                return Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]).IsZero;
            });
            if (_mesh.FaceData.Count != before)
                _mesh.FaceNormalData.Clear();
            return before - _mesh.FaceData.Count;
        }

        public IEnumerator<MeshFace> GetEnumerator() => _mesh.FaceData.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList
    {
        readonly Mesh _mesh;

        internal MeshFaceNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.FaceNormalData.Count;

        public Vector3f this[int index] => _mesh.FaceNormalData[index];

        public bool ComputeFaceNormals()
        {
            _mesh.FaceNormalData.Clear();
            foreach (var f in _mesh.FaceData)
            {
                var v = _mesh.VertexData;
                Vector3d n = f.IsQuad
                    ? Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B])
                    : Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]);
                n.Unitize();
                _mesh.FaceNormalData.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        public bool UnitizeFaceNormals()
        {
            for (int i = 0; i < _mesh.FaceNormalData.Count; i++)
            {
                var n = _mesh.FaceNormalData[i];
                n.Unitize();
                _mesh.FaceNormalData[i] = n;
            }
            return true;
        }
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.NormalData.Count;

        public int Add(Vector3f normal)
        {
            _mesh.NormalData.Add(normal);
            return _mesh.NormalData.Count - 1;
        }

        // Each vertex normal is the unitized sum of the normals of the faces that use it.
        public bool ComputeNormals()
        {
            if (_mesh.FaceNormalData.Count != _mesh.FaceData.Count)
                _mesh.FaceNormals.ComputeFaceNormals();
            var sums = new Vector3d[_mesh.VertexData.Count];
            for (int f = 0; f < _mesh.FaceData.Count; f++)
                foreach (int i in _mesh.FaceData[f].Indices)
                    sums[i] += _mesh.FaceNormalData[f];
            _mesh.NormalData.Clear();
            foreach (var sum in sums)
            {
                var n = sum;
                n.Unitize();
                _mesh.NormalData.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => _mesh.NormalData.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh _mesh;

        internal MeshVertexColorList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.ColorData.Count;

        public Color this[int index] => _mesh.ColorData[index];

        public int Add(Color color)
        {
            _mesh.ColorData.Add(color);
            return _mesh.ColorData.Count - 1;
        }

        public IEnumerator<Color> GetEnumerator() => _mesh.ColorData.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
