// Stand-in for Grasshopper's kernel (see Data.cs): document objects, components and their solution.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree,
    }

    public enum GH_DataMapping
    {
        None,
        Flatten,
        Graft,
    }

    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 10,
        Error = 20,
    }

    public enum GH_DocumentContext
    {
        None,
        Loaded,
        Unloaded,
        Open,
        Close,
    }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
    }

    public enum GH_GetterResult
    {
        success,
        cancel,
        accept,
    }

    public abstract class GH_DocumentObject
    {
        internal GH_Document Document;
        internal bool Expired = true;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        /// <summary>
        /// Guid.Empty unless overridden; in Grasshopper this property is abstract and each document
        /// object must give its own id.
        /// </summary>
        public virtual Guid ComponentGuid => Guid.Empty;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public virtual GH_Document OnPingDocument() => Document;

        public virtual void RemovedFromDocument(GH_Document document)
        {
        }

        /// <summary>
        /// GH_Document in this stub never calls this; Grasshopper calls it when the document is
        /// opened, loaded, unloaded or closed.
        /// </summary>
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
        }

        // Objects whose results this one reads.
        internal abstract IEnumerable<GH_DocumentObject> Upstream { get; }
        internal abstract IEnumerable<GH_DocumentObject> Downstream { get; }

        public virtual void ClearData()
        {
        }

        public virtual void CollectData()
        {
        }

        public virtual void ComputeData()
        {
        }

        // Clears this object's data and that of everything downstream of it.
        internal void Expire()
        {
            if (Expired)
                return;
            Expired = true;
            ClearData();
            foreach (var obj in Downstream)
                obj.Expire();
        }

        public virtual void ExpireSolution(bool recompute)
        {
            Expire();
            if (recompute)
                OnPingDocument()?.NewSolution(false);
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            menu.Items.Add(item);
            return item;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ComponentAttributes m_attributes;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this, Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(this, Params.Output));
            CreateAttributes();
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public int RunCount { get; private set; }
        public int PrincipalParameterIndex { get; set; } = -1;
        public bool IsValidPrincipalParameterIndex => PrincipalParameterIndex >= 0 && PrincipalParameterIndex < Params.Input.Count;
        public GH_ComponentAttributes Attributes => m_attributes;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public virtual void CreateAttributes()
        {
            m_attributes = new GH_ComponentAttributes(this);
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            _messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        internal override IEnumerable<GH_DocumentObject> Upstream => Params.Input.SelectMany(p => p.Sources).Select(GH_ParamServices.TopLevel);
        internal override IEnumerable<GH_DocumentObject> Downstream => Params.Output.SelectMany(p => p.Recipients).Select(GH_ParamServices.TopLevel);

        public override void ClearData()
        {
            _messages.Clear();
            RunCount = 0;
            foreach (var param in Params.Input.Concat(Params.Output))
                param.ClearData();
        }

        public override void CollectData()
        {
            foreach (var param in Params.Input)
                param.CollectData();
        }

        // Calls SolveInstance once when every input is a tree, else once per item with longest-list matching.
        public override void ComputeData()
        {
            foreach (var param in Params.Input)
            {
                if (!param.Optional && param.VolatileData.IsEmpty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {param.NickName} failed to collect data");
                    return;
                }
            }
            var access = new GH_DataAccess(this);
            var iterated = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var principal = IsValidPrincipalParameterIndex ? Params.Input[PrincipalParameterIndex] : iterated.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branchCount = iterated.Count == 0 ? 1 : Math.Max(1, iterated.Max(p => p.VolatileData.PathCount));
            for (int branch = 0; branch < branchCount; branch++)
            {
                var outputPath = new GH_Path(0);
                if (principal != null && principal.VolatileData.PathCount > 0)
                {
                    var paths = principal.VolatileData.Paths;
                    var last = paths[paths.Count - 1];
                    outputPath = branch < paths.Count ? paths[branch] : last.Increment(last.Length - 1, branch - paths.Count + 1);
                }
                int itemCount = 1;
                foreach (var param in iterated.Where(p => p.Access == GH_ParamAccess.item))
                {
                    var list = GH_DataAccess.BranchOf(param, branch);
                    if (list != null)
                        itemCount = Math.Max(itemCount, list.Count);
                }
                for (int item = 0; item < itemCount; item++)
                {
                    RunCount++;
                    access.SetIteration(branch, item, itemCount, outputPath);
                    try
                    {
                        SolveInstance(access);
                    }
                    catch (Exception e)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message);
                    }
                }
            }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list)
            {
            }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list)
            {
            }
        }

        public abstract class GH_ParamManager
        {
            readonly GH_Component _owner;
            readonly List<IGH_Param> _list;

            internal GH_ParamManager(GH_Component owner, List<IGH_Param> list)
            {
                _owner = owner;
                _list = list;
            }

            public IGH_Param this[int index] => _list[index];

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                GH_ParamServices.SetOwner(param, _owner);
                _list.Add(param);
                return _list.Count - 1;
            }

            int Add<TParam>(TParam param, string name, string nickname, string description, GH_ParamAccess access, params object[] defaults) where TParam : IGH_Param
            {
                if (defaults.Length > 0 && param is IGH_PersistentParam persistent)
                    persistent.SetPersistentData(defaults);
                return AddParameter(param, name, nickname, description, access);
            }

            public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number { AngleParameter = true }, name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add(new Param_Boolean(), name, nickname, description, access, defaultValue);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add(new Param_Integer(), name, nickname, description, access, defaultValue);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Interval(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add(new Param_Number(), name, nickname, description, access, defaultValue);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<double> defaultValue) => Add(new Param_Number(), name, nickname, description, access, defaultValue.Cast<object>().ToArray());
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Rectangle(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
            public int AddTimeParameter(string name, string nickname, string description, GH_ParamAccess access, DateTime defaultValue) => Add(new Param_Time(), name, nickname, description, access, defaultValue);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d defaultValue) => Add(new Param_Vector(), name, nickname, description, access, defaultValue);
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    // Reads the inputs of the current iteration and writes outputs under its path.
    class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component _component;
        int _branch, _item, _itemCount;
        GH_Path _path;

        internal GH_DataAccess(GH_Component component)
        {
            _component = component;
        }

        internal void SetIteration(int branch, int item, int itemCount, GH_Path path)
        {
            _branch = branch;
            _item = item;
            _itemCount = itemCount;
            _path = path;
        }

        internal static IList BranchOf(IGH_Param param, int branch)
        {
            var data = param.VolatileData;
            return data.PathCount == 0 ? null : data.get_Branch(Math.Min(branch, data.PathCount - 1));
        }

        // Goo converts to what the caller asks for; geometry comes as a copy the caller may change.
        static bool Convert<T>(object item, out T result)
        {
            result = default(T);
            if (item == null)
                return false;
            var underlying = Nullable.GetUnderlyingType(typeof(T));
            if (underlying != null)
            {
                var method = typeof(GH_DataAccess).GetMethod(nameof(Convert), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MakeGenericMethod(underlying);
                var args = new object[] { item, null };
                if (!(bool)method.Invoke(null, args))
                    return false;
                result = (T)args[1];
                return true;
            }
            if (item is T direct)
                result = direct;
            else if (!(item is IGH_Goo goo && goo.CastTo(out result)))
                return false;
            if (result is GeometryBase geometry)
                result = (T)(object)geometry.Duplicate();
            return true;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var list = BranchOf(_component.Params.Input[index], _branch);
            if (list == null || list.Count == 0)
                return false;
            if (!Convert(list[Math.Min(_item, list.Count - 1)], out T value))
                return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var branch = BranchOf(_component.Params.Input[index], _branch);
            if (branch == null)
                return false;
            foreach (var item in branch)
            {
                if (Convert(item, out T value))
                    list.Add(value);
                else if (item == null && default(T) == null)
                    list.Add(default(T));
            }
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var data = _component.Params.Input[index].VolatileData;
            tree = data as GH_Structure<T>;
            if (tree != null)
                return true;
            tree = new GH_Structure<T>();
            for (int i = 0; i < data.PathCount; i++)
            {
                var branch = tree.EnsurePath(data.Paths[i]);
                foreach (var item in data.get_Branch(i))
                    branch.Add(Convert(item, out T value) ? value : default(T));
            }
            return true;
        }

        public bool SetData(int index, object data)
        {
            _component.Params.Output[index].AppendVolatileData(_path, new[] { data });
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            var path = _itemCount > 1 ? _path.AppendElement(_item) : _path;
            _component.Params.Output[index].AppendVolatileData(path, data.Cast<object>());
            return true;
        }

        public bool SetDataTree(int index, IGH_DataTree tree)
        {
            for (int i = 0; i < tree.Paths.Count; i++)
                _component.Params.Output[index].AppendVolatileData(tree.Paths[i], tree.get_Branch(i).Cast<object>());
            return true;
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            for (int i = 0; i < tree.PathCount; i++)
                _component.Params.Output[index].AppendVolatileData(tree.Paths[i], tree.get_Branch(i).Cast<object>());
            return true;
        }
    }

    public class GH_Document
    {
        public List<GH_DocumentObject> Objects { get; } = new List<GH_DocumentObject>();

        public bool AddObject(GH_DocumentObject obj, bool update)
        {
            obj.Document = this;
            obj.Expired = true;
            Objects.Add(obj);
            if (update)
                NewSolution(false);
            return true;
        }

        public bool RemoveObject(GH_DocumentObject obj, bool update)
        {
            if (!Objects.Remove(obj))
                return false;
            obj.RemovedFromDocument(this);
            obj.Document = null;
            if (update)
                NewSolution(false);
            return true;
        }

        // Solves every expired object, its upstream objects first.
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (var obj in Objects)
                    obj.Expire();
            // Objects are solved one after another in list order and no solution events are
            // raised; Grasshopper's document raises SolutionStart and SolutionEnd around a
            // solution.
            foreach (var obj in Objects)
                Solve(obj);
        }

        void Solve(GH_DocumentObject obj)
        {
            if (!obj.Expired)
                return;
            obj.Expired = false;
            foreach (var upstream in obj.Upstream)
                if (upstream.Document == this)
                    Solve(upstream);
            // Every expired object is solved here; Grasshopper skips components that are disabled.
            obj.CollectData();
            obj.ComputeData();
        }

        public void ExpireSolution()
        {
            NewSolution(true);
        }
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual string Version => null;
        public virtual string Description => null;
        public virtual Bitmap Icon => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyName => Name;
        public virtual string AssemblyVersion => Version;
        public virtual string AssemblyDescription => Description;
        public virtual Bitmap AssemblyIcon => Icon;
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        DisplayMaterial ShadeMaterial { get; }
    }

    // What the host hands to a preview: the pipeline to draw in and its colours.
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(DisplayPipeline display)
        {
            Display = display;
        }

        public DisplayPipeline Display { get; }
        /// <summary>
        /// Fixed colours here; Grasshopper takes preview colours from the document's settings and
        /// draws selected objects in another colour.
        /// </summary>
        public Color WireColour => Color.DarkRed;
        public DisplayMaterial ShadeMaterial => new DisplayMaterial(Color.DarkRed, 0.5);
    }

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(DisplayPipeline pipeline, Color color, int thickness)
        {
            Pipeline = pipeline;
            Color = color;
            Thickness = thickness;
        }

        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(DisplayPipeline pipeline, DisplayMaterial material)
        {
            Pipeline = pipeline;
            Material = material;
        }

        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids);
        void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes
    {
        public GH_ComponentAttributes(GH_Component owner)
        {
            Owner = owner;
        }

        public GH_Component Owner { get; }
        public RectangleF Bounds { get; set; }

        // A box tall enough for the params.
        protected virtual void Layout()
        {
            // Fixed 120-unit width and 20 units per param row; Grasshopper sizes a component from
            // its name or icon and its param names.
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(0, 0, 120, 20 * rows);
        }

        protected virtual void Render(GUI.Canvas.GH_Canvas canvas, Graphics graphics, GUI.Canvas.GH_CanvasChannel channel)
        {
            // Only a black outline on the Objects channel; Grasshopper draws the whole component
            // body with its params, and the wires on their own channel.
            if (channel == GUI.Canvas.GH_CanvasChannel.Objects)
                graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
        }

        public void PerformLayout() => Layout();

        public void RenderToCanvas(GUI.Canvas.GH_Canvas canvas, GUI.Canvas.GH_CanvasChannel channel) => Render(canvas, canvas.Graphics, channel);
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel
    {
        Groups,
        Wires,
        Objects,
        Overlay,
    }

    // The canvas the host shows: the document on it and the surface it is drawn on.
    public class GH_Canvas
    {
        Bitmap _surface;
        Graphics _graphics;

        public Kernel.GH_Document Document { get; set; }

        /// <summary>
        /// Draws into an off-screen 1024 by 768 bitmap made on first use; Grasshopper's canvas is a
        /// window control.
        /// </summary>
        public Graphics Graphics => _graphics ?? (_graphics = Graphics.FromImage(_surface = new Bitmap(1024, 768)));

        public Bitmap Surface
        {
            get
            {
                Graphics.Flush();
                return _surface;
            }
        }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>
        /// Never null here; in Grasshopper it is null until the editor window has been opened.
        /// </summary>
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; set; } = new GUI.Canvas.GH_Canvas();
    }
}
