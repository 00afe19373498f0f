/*
 * Builds a native scene from a list of scene geometries in two passes. The first pass checks each
 * item for null, non-triangle faces and distance from the origin, and sums the triangle count. It
 * also gives each distinct material, compared by value through MaterialEqualityComparer, an index
 * in first-seen order. The second pass copies every triangle's three vertices and material index
 * into one flat Triangle array, which goes to the native ultralight_bvh_create call. On success,
 * the returned handle, the materials, the source geometries and the triangle count are wrapped in
 * a scene for the single output.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace Ultralight
{
    public class GH_Spec_SceneConstruct : GH_Component
    {
        private const int IN_PARAM_SCENE_GEOMETRY = 0;

        private const int OUT_PARAM_SCENE = 0;

        /// <summary>
        /// Warning threshold for bounding-box coordinates; crossing it only adds a warning and does
        /// not stop the build.
        /// </summary>
        private const double MAX_SCENE_COORD = 16383.900390625;
        private const int ERROR_BUF_SIZE = 8192;

        public GH_Spec_SceneConstruct()
            : base("Scene", "Scene", "Compute a Scene for Direct Sunlight, Daylight Factor and Rendering computation, from Scene Geometry.", Config.Company + " " + Config.Title, "Scene")
        {
            Message = Config.VersionHint
                + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_SceneConstruct;

        public override Guid ComponentGuid => new Guid("568fc429-8277-43f1-8731-074c6064bea4");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH_SceneGeometryParameter(), "Scene Geometry", "Geo", "A list of pre-built Scene Geometries to construct the Scene from.", GH_ParamAccess.list);
            pManager[IN_PARAM_SCENE_GEOMETRY].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new GH_Spec_SceneParameter(), "Scene", "Scene", "A Scene for Direct Sunlight, Daylight Factor and Rendering computation.", GH_ParamAccess.item);
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            var sceneGeometries = new List<GH_SceneGeometry>();
            if (!DA.GetDataList(IN_PARAM_SCENE_GEOMETRY, sceneGeometries))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Scene Geometry.");
                return;
            }

            int trianglesCount = 0;
            uint materialsCount = 0;
            // Maps each distinct material to its position in the materials list, so equal
            // materials share one index; for example, geometries with materials A, B, A get
            // indices 0, 1, 0 and a two-element list.
            var materialToIndex = new Dictionary<Material, uint>(new MaterialEqualityComparer());
            var materials = new List<Material>();
            foreach (var sceneGeometry in sceneGeometries)
            {
                if (sceneGeometry is null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scene Geometry must not be null.");
                    return;
                }
                var bbox = sceneGeometry.GetBoundingBox(Rhino.Geometry.Transform.Identity);
                // MaximumCoordinate is the largest of a point's three coordinates, so each corner
                // of the box is tested against the threshold.
                if (bbox.Min.MaximumCoordinate > MAX_SCENE_COORD || bbox.Max.MaximumCoordinate > MAX_SCENE_COORD)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh is too far from origin, the results might be inaccurate.");
                }
                var mesh = sceneGeometry.Mesh;
                var meshFaces = mesh.Faces;
                // Faces.Count differs from TriangleCount when quads are present; this component
                // does not triangulate, so it rejects such a mesh.
                if (meshFaces.Count != meshFaces.TriangleCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh must contain only triangle faces. Please triangulate the mesh upfront.");
                    return;
                }
                // This total sizes the flat array allocated below, so both passes must visit the
                // same faces.
                trianglesCount += meshFaces.TriangleCount;

                if (!materialToIndex.ContainsKey(sceneGeometry.Material))
                {
                    materialToIndex.Add(sceneGeometry.Material, materialsCount++);
                    materials.Add(sceneGeometry.Material);
                }
            }

            // Only a remark; a zero-length triangle array is still passed to the native builder.
            if (trianglesCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "An empty Scene has been created.");
            }

            int trianglesCursor = 0;
            var triangles = new Triangle[trianglesCount];
            foreach (var sceneGeometry in sceneGeometries)
            {
                var mesh = sceneGeometry.Mesh;
                var material = sceneGeometry.Material;
                // Every material was added in the first pass, so this lookup finds its index.
                materialToIndex.TryGetValue(material, out uint materialIndex);

                var meshFaces = mesh.Faces;
                // Bounded by TriangleCount to match the first pass; the fourth vertex v3 is
                // ignored because every face was checked to be a triangle.
                for (int i = 0; i < meshFaces.TriangleCount; i++)
                {
                    meshFaces.GetFaceVertices(i, out var v0, out var v1, out var v2, out var v3);
                    triangles[trianglesCursor].v0.x = v0.X;
                    triangles[trianglesCursor].v0.y = v0.Y;
                    triangles[trianglesCursor].v0.z = v0.Z;
                    triangles[trianglesCursor].v1.x = v1.X;
                    triangles[trianglesCursor].v1.y = v1.Y;
                    triangles[trianglesCursor].v1.z = v1.Z;
                    triangles[trianglesCursor].v2.x = v2.X;
                    triangles[trianglesCursor].v2.y = v2.Y;
                    triangles[trianglesCursor].v2.z = v2.Z;
                    triangles[trianglesCursor].material_index = materialIndex;
                    ++trianglesCursor;
                }
            }

            byte[] error = new byte[ERROR_BUF_SIZE];
            // Filled by the native call through its pointer and used only when the call returns
            // zero.
            UltralightBvhHandle bvh = default;
            // Pins the triangle and error arrays so the native code can read and write them
            // through raw pointers inside this block.
            fixed (Triangle* trianglesPtr = triangles)
            fixed (byte* errorPtr = error)
            {
                unchecked
                {
                    var result = UltralightBindings.ultralight_bvh_create(
                        &bvh, trianglesPtr, (UIntPtr)trianglesCount, errorPtr, (UIntPtr)error.Length);
                    if ((uint)result != 0u)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        Rhino.RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(error));
                        return;
                    }
                }
            }

            // The materials are passed in index order, so a triangle's material_index selects the
            // matching array element.
            var scene = new GH_Spec_Scene(bvh, materials.ToArray(), sceneGeometries, trianglesCount);

            DA.SetData(OUT_PARAM_SCENE, scene);
        }
    }

    /// <summary>
    /// Value equality over a material's type and its three parameters, used to deduplicate
    /// materials while building a scene.
    /// </summary>
    class MaterialEqualityComparer : IEqualityComparer<Material>
    {
        public bool Equals(Material m1, Material m2)
        {
            // Float fields are compared with ==, so two materials match only when every parameter
            // is exactly equal.
            return m1.ty == m2.ty && m1.p0 == m2.p0 && m1.p1 == m2.p1 && m1.p2 == m2.p2;
        }

        public int GetHashCode(Material m)
        {
            unchecked
            {
                // Combines the four field hashes with a multiply-add by 23 from a seed of 17;
                // unchecked lets the product wrap. The same fields feed Equals, so equal materials
                // always hash alike.
                int hash = 17;
                hash = (hash * 23) + m.ty.GetHashCode();
                hash = (hash * 23) + m.p0.GetHashCode();
                hash = (hash * 23) + m.p1.GetHashCode();
                hash = (hash * 23) + m.p2.GetHashCode();
                return hash;
            }
        }
    }
}
