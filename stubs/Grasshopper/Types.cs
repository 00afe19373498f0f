// Stand-in for Grasshopper's data types ("goo") and conversions (see Data.cs).
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Goo wraps a single value and converts only by runtime type: a goo takes a value of its own
    /// wrapped type, or another goo wrapping one. Numbers and integers first unwrap other goo
    /// through ScriptVariable, and CastTo hands out the goo itself or its value when either matches
    /// the requested type.
    /// </summary>
    public interface IGH_GooProxy
    {
    }

    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        IGH_GooProxy EmitProxy();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo()
        {
        }

        protected GH_Goo(T value)
        {
            m_value = value;
        }

        public virtual T Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public virtual bool IsValid => m_value != null;
        public virtual string IsValidWhyNot => IsValid ? string.Empty : TypeName + " is not valid.";
        public virtual string TypeName => GetType().Name.Substring(3);
        public virtual string TypeDescription => TypeName;

        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual IGH_GooProxy EmitProxy() => null;
        public virtual object ScriptVariable() => m_value;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
        public override string ToString() => m_value?.ToString() ?? "Null";

        public virtual bool CastFrom(object source)
        {
            if (source is GH_Goo<T> goo)
                source = goo.Value;
            if (!(source is T value))
                return false;
            m_value = value;
            return true;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (this is Q self)
            {
                target = self;
                return true;
            }
            if (m_value is Q value)
            {
                target = value;
                return true;
            }
            target = default(Q);
            return false;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => !double.IsNaN(m_value);

        /// <summary>
        /// Only numeric primitives and goo holding them convert, so text such as a GH_String of
        /// "3.5", or a boolean, fails here; Grasshopper's number goo parses text and turns booleans
        /// into 0 or 1.
        /// </summary>
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && !(source is GH_Number))
                source = goo.ScriptVariable();
            if (source is double || source is float || source is int || source is long || source is short || source is byte || source is uint || source is ushort)
            {
                m_value = Convert.ToDouble(source);
                return true;
            }
            return base.CastFrom(source);
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;

        /// <summary>
        /// Doubles convert only when whole and within int range (4.0 gives 4, while 4.5 fails), and
        /// text is never parsed, unlike Grasshopper's integer goo, which also reads text.
        /// </summary>
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && !(source is GH_Integer))
                source = goo.ScriptVariable();
            if (source is double d && d == Math.Round(d) && Math.Abs(d) <= int.MaxValue)
                source = (int)d;
            if (source is long || source is short || source is byte || source is uint || source is ushort)
                source = Convert.ToInt32(source);
            return base.CastFrom(source);
        }
    }

    /// <summary>
    /// Keeps the base cast, so only bool values or boolean goo convert, whereas Grasshopper's
    /// boolean goo also casts from numbers and from text such as "true".
    /// </summary>
    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
    }

    public class GH_Time : GH_Goo<DateTime>
    {
        public GH_Time() { }
        public GH_Time(DateTime value) : base(value) { }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
    }

    public class GH_Vector : GH_Goo<Vector3d>, IGH_GeometricGoo
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
    }

    public class GH_Rectangle : GH_Goo<Rectangle3d>, IGH_GeometricGoo
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
    }

    public class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        public GH_GeometricGoo() { }
        public GH_GeometricGoo(T value) : base(value) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override IGH_Goo Duplicate() => (IGH_Goo)Activator.CreateInstance(GetType(), (T)m_value?.Duplicate());
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }

        // A Brep casts to the mesh of all its faces.
        public override bool CastFrom(object source)
        {
            if (source is GH_Brep goo)
                source = goo.Value;
            if (source is Brep brep)
            {
                var mesh = new Mesh();
                foreach (var faceMesh in Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh))
                    mesh.Append(faceMesh);
                m_value = mesh;
                return true;
            }
            return base.CastFrom(source);
        }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_Conversion
    {
        Primary,
        Secondary,
        Both,
    }

    public static class GH_Convert
    {
        /// <summary>
        /// Accepts only a Brep or GH_Brep and ignores conversion_level, where Grasshopper's
        /// converter also turns surfaces and other convertible geometry into a Brep.
        /// </summary>
        public static bool ToBrep(object data, ref Brep rc, GH_Conversion conversion_level)
        {
            if (data is GH_Brep goo)
                data = goo.Value;
            if (!(data is Brep brep))
                return false;
            rc = brep;
            return true;
        }

        public static Rectangle ToRectangle(RectangleF rectangle) => Rectangle.Round(rectangle);

        // The stand-in's own format for meshes: counts, then vertices, faces, normals and colours.
        public static byte[] CommonObjectToByteArray(GeometryBase geometry)
        {
            // Geometry other than a mesh gives null, whereas Grasshopper's version serializes any
            // geometry through RhinoCommon.
            if (!(geometry is Mesh mesh))
                return null;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(mesh.Vertices.Count);
                writer.Write(mesh.Faces.Count);
                writer.Write(mesh.Normals.Count);
                writer.Write(mesh.VertexColors.Count);
                foreach (var v in mesh.Vertices)
                {
                    writer.Write(v.X);
                    writer.Write(v.Y);
                    writer.Write(v.Z);
                }
                foreach (var f in mesh.Faces)
                {
                    writer.Write(f.A);
                    writer.Write(f.B);
                    writer.Write(f.C);
                    writer.Write(f.D);
                }
                foreach (var n in mesh.Normals)
                {
                    writer.Write(n.X);
                    writer.Write(n.Y);
                    writer.Write(n.Z);
                }
                foreach (var c in mesh.VertexColors)
                    writer.Write(c.ToArgb());
                return stream.ToArray();
            }
        }

        public static T ByteArrayToCommonObject<T>(byte[] data) where T : GeometryBase
        {
            if (data == null || typeof(T) != typeof(Mesh))
                return null;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    var mesh = new Mesh();
                    int vertices = reader.ReadInt32(), faces = reader.ReadInt32(), normals = reader.ReadInt32(), colors = reader.ReadInt32();
                    for (int i = 0; i < vertices; i++)
                        mesh.Vertices.Add(new Point3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    for (int i = 0; i < faces; i++)
                        mesh.Faces.AddFace(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                    for (int i = 0; i < normals; i++)
                        mesh.Normals.Add(new Vector3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    for (int i = 0; i < colors; i++)
                        mesh.VertexColors.Add(Color.FromArgb(reader.ReadInt32()));
                    return reader.BaseStream.Position == data.Length ? mesh as T : null;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }
}
