/*
 * A Grasshopper data item holding a raytracing scene: a handle into the engine, the materials, the
 * scene geometries it was made from and its triangle count. Validity depends only on the handle's
 * id, so a scene made with the parameterless constructor reports itself as not computed. Bounding
 * box and viewport drawing are handed on to each scene geometry in turn. It converts from and to
 * no other type.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Ultralight
{
    public class GH_Spec_Scene : IGH_Goo, GH_IO.GH_ISerializable, IGH_PreviewData
    {
        /// <summary>
        /// An empty scene whose handle id is 0, which IsValid treats as not computed.
        /// </summary>
        public GH_Spec_Scene()
        {
            this.Handle = default(UltralightBvhHandle);
            this.Materials = Array.Empty<Material>();
            this.SceneGeometries = new List<GH_SceneGeometry>();
            this.TrianglesCount = 0;
        }
        internal GH_Spec_Scene(UltralightBvhHandle handle, Material[] materials, List<GH_SceneGeometry> sceneGeometries, int trianglesCount)
        {
            this.Handle = handle;
            this.Materials = materials;
            this.SceneGeometries = sceneGeometries;
            this.TrianglesCount = trianglesCount;
        }
        public bool IsValid
        {
            get
            {
                return this.Handle.id != 0;
            }
        }

        public string IsValidWhyNot
        {
            get
            {
                return this.IsValid ? "" : "The Scene has not been computed.";
            }
        }

        public string TypeName
        {
            get
            {
                return "Scene";
            }
        }

        public string TypeDescription
        {
            get
            {
                return "A Scene for raytracing (Direct Sunlight, Daylight Factor and Rendering).";
            }
        }
        /// <summary>
        /// No other type converts into a Scene, and CastTo below gives none out.
        /// </summary>
        public bool CastFrom(object source)
        {
            return false;
        }
        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }
        public IGH_Goo Duplicate()
        {
            // The copy gets the same Materials array and SceneGeometries list, so changes to
            // either show in both, and it carries the same handle.
            return new GH_Spec_Scene(Handle, Materials, SceneGeometries, TrianglesCount);
        }
        public IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public object ScriptVariable()
        {
            // Scripts receive the goo itself.
            return this;
        }
        public override string ToString()
        {
            return string.Format("Scene with {0} triangles and {1} materials", TrianglesCount, Materials.Length);
        }
        /// <summary>
        /// The Scene lives in the engine's memory, which is not saved; build it again from its Scene Geometry.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            return false;
        }
        /// <summary>
        /// Returns false without touching any field.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            return false;
        }
        public BoundingBox ClippingBox
        {
            get
            {
                // Starts empty and grows by each geometry's box; with no scene geometries the
                // result is BoundingBox.Empty.
                BoundingBox box = BoundingBox.Empty;
                foreach (GH_SceneGeometry sceneGeometry in this.SceneGeometries)
                {
                    box.Union(sceneGeometry.ClippingBox);
                }
                return box;
            }
        }
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            foreach (GH_SceneGeometry sceneGeometry in this.SceneGeometries)
            {
                sceneGeometry.DrawViewportMeshes(args);
            }
        }
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            foreach (GH_SceneGeometry sceneGeometry in this.SceneGeometries)
            {
                sceneGeometry.DrawViewportWires(args);
            }
        }
        /// <summary>
        /// Set only by the constructors here; Duplicate passes them on as they are.
        /// </summary>
        internal UltralightBvhHandle Handle;
        internal Material[] Materials;
        internal List<GH_SceneGeometry> SceneGeometries;
        internal int TrianglesCount;
    }
}
