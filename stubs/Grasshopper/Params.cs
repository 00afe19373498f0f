// Stand-in for Grasshopper's parameters (see Data.cs): they collect data from their sources or
// their persistent data, convert it to their own type and hand it to components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Each item that enters a param's structure passes through Convert, which keeps goo of the
    /// param's type or otherwise casts into a new instance of it or out of the incoming goo. On
    /// failure it stores null and posts an error on the owning component, and a param with no owner
    /// reports nothing.
    /// </summary>
    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        IGH_Structure VolatileData { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        bool AddVolatileData(GH_Path path, int index, object data);
        void ClearData();
        void CollectData();
        void AppendVolatileData(GH_Path path, IEnumerable<object> data);
    }

    interface IGH_PersistentParam
    {
        void SetPersistentData(params object[] values);
    }

    static class GH_ParamServices
    {
        internal static void SetOwner(IGH_Param param, GH_Component owner) => ((IGH_OwnedParam)param).Owner = owner;

        // The document object a param belongs to: its component, or itself when it floats.
        internal static GH_DocumentObject TopLevel(IGH_Param param) => ((IGH_OwnedParam)param).Owner ?? (GH_DocumentObject)param;
    }

    interface IGH_OwnedParam
    {
        GH_Component Owner { get; set; }
    }

    public abstract class GH_Param<T> : GH_DocumentObject, IGH_Param, IGH_OwnedParam where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory)
        {
        }

        GH_Component IGH_OwnedParam.Owner { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public IGH_Structure VolatileData => m_data;
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();

        internal override IEnumerable<GH_DocumentObject> Upstream => Sources.Select(GH_ParamServices.TopLevel);
        internal override IEnumerable<GH_DocumentObject> Downstream => Recipients.Select(GH_ParamServices.TopLevel);

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            source.Recipients.Add(this);
        }

        public override void ClearData() => m_data.Clear();

        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = m_data.EnsurePath(path);
            while (branch.Count <= index)
                branch.Add(null);
            branch[index] = Convert(data);
            return data == null || branch[index] != null;
        }

        public void AppendVolatileData(GH_Path path, IEnumerable<object> data) => m_data.AppendRange(data.Select(Convert), path);

        // From the sources when wired, else what the host added, else the persistent data.
        public override void CollectData()
        {
            if (Sources.Count > 0)
            {
                m_data.Clear();
                foreach (var source in Sources)
                    for (int i = 0; i < source.VolatileData.PathCount; i++)
                        AppendVolatileData(source.VolatileData.Paths[i], source.VolatileData.get_Branch(i).Cast<object>());
            }
            else if (m_data.PathCount == 0)
            {
                CollectVolatileData_Custom();
            }
            if (DataMapping == GH_DataMapping.Flatten)
                m_data = m_data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft)
                m_data = m_data.Graft();
            OnVolatileDataCollected();
        }

        protected virtual void CollectVolatileData_Custom()
        {
        }

        protected virtual void OnVolatileDataCollected()
        {
        }

        internal virtual T Convert(object data)
        {
            if (data == null || data is T)
                return (T)data;
            var target = typeof(T).IsAbstract || typeof(T).IsInterface ? null : (T)Activator.CreateInstance(typeof(T));
            if (target != null && target.CastFrom(data))
                return target;
            if (data is IGH_Goo goo && goo.CastTo(out T cast))
                return cast;
            var owner = ((IGH_OwnedParam)this).Owner;
            owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {typeof(T).Name}");
            return null;
        }

        public BoundingBox Preview_ComputeClippingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var item in m_data.OfType<IGH_PreviewData>())
                box.Union(item.ClippingBox);
            return box;
        }

        public void Preview_DrawWires(IGH_PreviewArgs args)
        {
            foreach (var item in m_data.OfType<IGH_PreviewData>())
                item.DrawViewportWires(new GH_PreviewWireArgs(args.Display, args.WireColour, 1));
        }

        public void Preview_DrawMeshes(IGH_PreviewArgs args)
        {
            foreach (var item in m_data.OfType<IGH_PreviewData>())
                item.DrawViewportMeshes(new GH_PreviewMeshArgs(args.Display, args.ShadeMaterial));
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory)
        {
        }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            PersistentData.AppendRange(values.Select(Convert), new GH_Path(0));
        }

        protected override void CollectVolatileData_Custom()
        {
            for (int i = 0; i < PersistentData.PathCount; i++)
                m_data.AppendRange(PersistentData.get_DataList(i).Select(g => (T)g?.Duplicate()), PersistentData.Paths[i]);
        }

        /// <summary>
        /// Returns cancel without asking anything, whereas in Grasshopper each persistent parameter
        /// type supplies its own prompt that lets the user set values in Rhino.
        /// </summary>
        protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;

        protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }

        public List<(string Name, int Value)> NamedValues { get; } = new List<(string, int)>();

        public void AddNamedValue(string name, int value) => NamedValues.Add((name, value));
    }

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }

        /// <summary>
        /// Both flags are only stored here, and Convert does not change degrees to radians, whereas
        /// Grasshopper's number parameter converts degree input to radians when UseDegrees is set
        /// on an angle parameter.
        /// </summary>
        public bool AngleParameter { get; set; }
        public bool UseDegrees { get; set; }
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
    }

    public class Param_Time : GH_PersistentParam<GH_Time>
    {
        public Param_Time() : base("Time", "Time", "Contains a collection of times", "Params", "Primitive") { }
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive") { }
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of colours", "Params", "Primitive") { }
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of points", "Params", "Geometry") { }
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of vectors", "Params", "Geometry") { }
    }

    public class Param_Rectangle : GH_PersistentParam<GH_Rectangle>
    {
        public Param_Rectangle() : base("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry") { }
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of curves", "Params", "Geometry") { }
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of meshes", "Params", "Geometry") { }
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry") { }

        // Geometry goo passes as it is; bare geometry is wrapped in its goo.
        internal override IGH_GeometricGoo Convert(object data)
        {
            switch (data)
            {
                case IGH_GeometricGoo goo: return goo;
                case Mesh mesh: return new GH_Mesh(mesh);
                case Brep brep: return new GH_Brep(brep);
                case Curve curve: return new GH_Curve(curve);
                case Point3d point: return new GH_Point(point);
                default: return base.Convert(data);
            }
        }
    }
}
