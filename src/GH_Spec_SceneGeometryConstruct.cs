/*
 * Turns one mesh, a material type and one material parameter into a scene geometry for the scene
 * component. Inputs are checked in order, stopping at the first failure: the mesh is present, the
 * type is a defined MaterialType value, and the parameter lies within 0 to 1. The mesh is then
 * tested against the distance-from-origin threshold and, if it has non-triangle faces, split into
 * triangles. That meets the triangle-only rule the scene component enforces. The parameter is
 * stored as the material's p0, and its meaning depends on the type.
 */
using System;
using Grasshopper.Kernel;

namespace Ultralight
{
    public class GH_Spec_SceneGeometryConstruct : GH_Component
    {
        private const int IN_PARAM_MESH = 0;
        private const int IN_PARAM_MATERIAL_TYPE = 1;
        private const int IN_PARAM_MATERIAL_PARAMETER = 2;

        private const int OUT_PARAM_SCENE_GEOMETRY = 0;

        /// <summary>
        /// Same warning threshold as in the scene component; exceeding it only warns.
        /// </summary>
        private const double MAX_SCENE_COORD = 16383.900390625;

        public GH_Spec_SceneGeometryConstruct()
            : base("Scene Geometry", "SceneGeometry", "Construct Scene Geometry with Material parametersfor Direct Sunlight, Daylight Factor and Rendering computation.", Config.Company + " " + Config.Title, "Scene")
        {
            Message = Config.VersionHint
                + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_SceneGeometryConstruct;

        public override Guid ComponentGuid => new Guid("c6ff2e41-9530-4f78-8c0e-d07f221f0296");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh geometry to be used as an obstacle.\nSurfaces and BReps will be automatically converted into Mesh. Meshes will be triangulated.\nUnits: meters", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Material Type", "Mat", "Geometry Material Type.\n0 = Opaque Diffuse (Lambertian) Material\n1 = Transparent Material\n2 = Translucent Material (similar to Transparent, but diffuses light)", GH_ParamAccess.item);
            // The named values fill the right-click list; their numbers must match MaterialType
            // members or SolveInstance rejects them.
            if (pManager[IN_PARAM_MATERIAL_TYPE] is Grasshopper.Kernel.Parameters.Param_Integer integer)
            {
                integer.AddNamedValue("Opaque Diffuse (Lambertian)", 0);
                integer.AddNamedValue("Transparent", 1);
                integer.AddNamedValue("Translucent", 2);
            }
            // A single number whose meaning follows the type: reflectance for type 0,
            // transmittance for types 1 and 2.
            pManager.AddNumberParameter("Material Parameter", "MatP", "This parameter changes meaning based on selected Material Type:\nFor Opaque Diffuse materials (0), this is Reflectance [0 to 1] (0 = no reflection, 1 = all light reflected)\nFor Transparent / Translucent materials (1, 2), this is Transmittance [0 to 1] (0 = no light passes through, 1 = all light passes through)", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new GH_SceneGeometryParameter(), "Scene Geometry", "Geo", "Scene Geometry with the assigned Material for constructing a Scene, ready for Direct Sunlight, Daylight Factor and Rendering computation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            // Only warns; mesh coordinates are not scaled, so values in other units pass through
            // unchanged.
            if (doc is not null && doc.ModelUnitSystem != Rhino.UnitSystem.Meters)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
            }

            Rhino.Geometry.Mesh mesh = null;
            if (!DA.GetData(IN_PARAM_MESH, ref mesh))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect the Mesh.");
                return;
            }
            if (mesh is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh must not be null.");
                return;
            }

            int materialType = 0;
            if (!DA.GetData(IN_PARAM_MATERIAL_TYPE, ref materialType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Material Type.");
                return;
            }
            // IsDefined is given a uint, so MaterialType's underlying type must be uint or the
            // call throws.
            if (!Enum.IsDefined(typeof(MaterialType), (uint)materialType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Material Type. Must be either 0 (Opaque), 1 (Transparent), or 2 (Translucent)");
                return;
            }
            MaterialType type = (MaterialType)materialType;

            double materialParameter = 0.0;
            if (!DA.GetData(IN_PARAM_MATERIAL_PARAMETER, ref materialParameter))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Material Parameter.");
                return;
            }
            // Inclusive range, so both 0 and 1 are accepted.
            if (materialParameter < 0.0 || materialParameter > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Material Parameter must be in range [0 to 1].");
                return;
            }

            // Passing false asks for the fast estimated box rather than an accurate one; it feeds
            // only the warning below.
            var bbox = mesh.GetBoundingBox(false);
            if (bbox.Min.MaximumCoordinate > MAX_SCENE_COORD || bbox.Max.MaximumCoordinate > MAX_SCENE_COORD)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh is too far from origin, the results might be inaccurate.");
            }

            // A mesh with any quad has more faces than triangles, so this test is true whenever
            // conversion is needed.
            if (mesh.Faces.Count != mesh.Faces.TriangleCount)
            {
                // Splits the quads of this mesh object in place; if the conversion reports
                // failure, the component stops with an error.
                if (!mesh.Faces.ConvertQuadsToTriangles())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to triangulate Mesh.");
                    return;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Mesh was triangulated.");
            }

            // Fields other than ty and p0 keep the default values of a new Material.
            Material material = new Material();
            material.ty = type;
            material.p0 = (float)materialParameter;

            // The triangulated mesh and its material travel together to the scene component, which
            // merges equal materials into one index.
            var sceneGeometry = new GH_SceneGeometry(mesh, material);

            DA.SetData(OUT_PARAM_SCENE_GEOMETRY, sceneGeometry);
        }
    }
}
