/*
 * Builds one opaque scene geometry item from a mesh and a reflectance value for Daylight Factor
 * evaluation. SolveInstance first flags non-metre document units, then reads the mesh and the
 * reflectance in turn and stops without output if either is missing, null or out of range. It then
 * flags coordinates beyond a fixed limit and splits quads into triangles. Finally it pairs the
 * mesh with a Lambertian material holding the reflectance and sets that pair as the only output.
 */
using System;
using System.Drawing;
using Rhino.Geometry;
using Grasshopper.Kernel;

namespace Ultralight
{
    public class GH_Des_EN_SceneGeometryOpaqueConstruct : GH_Component
    {

        #region Parameters

        /// <summary>
        /// These indices must match the order of the calls in RegisterInputParams: the mesh is
        /// registered first and the reflectance second.
        /// </summary>
        private const int IN_PARAM_MESH = 0;
        private const int IN_PARAM_REFLECTANCE = 1;

        /// <summary>
        /// The single output registered in RegisterOutputParams sits at index 0.
        /// </summary>
        private const int OUT_PARAM_SCENE_GEOMETRY = 0;

        #endregion


        #region Methods

        /// <summary>
        /// CTOR
        /// </summary>
        public GH_Des_EN_SceneGeometryOpaqueConstruct() : base("Opaque Geometry", "OGeo", "Construct Scene Geometry with opaque material for Daylight Factor evaluation.", Config.Company + " " + Config.Title, "Scene")
        {
            // Grasshopper shows Message under the component on the canvas, so both hints appear
            // there.
            Message = Config.VersionHint + "\n" + Config.UltralightForDesignersHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override Bitmap Icon => Properties.Icon_GH_Des_EN_SceneGeometryOpaqueConstruct;

        public override Guid ComponentGuid
        {
            // The GUID identifies the component in saved definitions, so changing it stops
            // existing files from finding this component.
            get { return new Guid("595a2462-119e-49e0-a060-eff9c0e289e5"); }
        }

        /// <summary>
        /// Register input parameters
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter(
                "Mesh", "M",
                "Mesh geometry to be used as an opaque obstacle.\n" +
                "Surfaces and BReps will be automatically converted into Mesh. Meshes will be triangulated.\n" +
                "Units: meters",
                GH_ParamAccess.item);

            // The default of 0.75 applies when nothing is connected. It falls in the white-surface
            // range listed below. The 0 to 1 limit is enforced in SolveInstance, not by the
            // parameter.
            pManager.AddNumberParameter(
                "Reflectance", "R",
                "Reflectance coefficient [0.00 to 1.00].\n0.00 = black\n1.00 = white\n\n" +
                "Recommended values from \"Bošová, D. (2016). Denní OSVĚTLENÍ budov: TP 1.8.8. Pro Českou komoru autorizovaných inženýrů a techniků činných ve výstavbě vydává Informační centrum ČKAIT.\":\n\n" +
                "0.75 - 0.80 = White surface\n" +
                "0.60 - 0.70 = Cream and beige surface\n" +
                "0.60 - 0.70 = Light yellow surface\n" +
                "0.50 - 0.60 = Dark yellow surface\n" +
                "0.40 - 0.50 = Light red surface\n" +
                "0.15 - 0.30 = Dark red surface\n" +
                "0.45 - 0.65 = Light green surface\n" +
                "0.05 - 0.20 = Dark green surface\n" +
                "0.40 - 0.60 = Light blue surface\n" +
                "0.05 - 0.20 = Dark blue surface\n" +
                "0.12 - 0.25 = Brown surface\n" +
                "0.40 - 0.60 = Light grey surface\n" +
                "0.15 - 0.20 = Dark grey surface\n" +
                "0.01 - 0.03 = Black surface\n" +
                "0.25 = Red brick, Clay\n" +
                "0.50 = Light sand\n" +
                "0.80 - 0.92 = White gypsum\n" +
                "0.55 - 0.80 = White marble\n" +
                "0.40 - 0.50 = Granite\n" +
                "0.30 - 0.50 = Light wood\n" +
                "0.15 - 0.25 = Dark wood\n" +
                "0.05 - 0.10 = Greenery, grass\n" +
                "0.10 = Tarmac\n" +
                "0.30 = Concrete tiles\n" +
                "0.08 - 0.20 = Soil\n" +
                "0.28 = Steel\n" +
                "0.75 - 0.85 = Eloxed or polished aluminum\n" +
                "0.80 - 0.90 = Glass mirror (reflected image)\n" +
                "0.10 = Glass window (from outside)\n" +
                "0.30 - 0.40 = Glass window with with hangings\n" +
                "0.75 - 0.80 = Snow",
                GH_ParamAccess.item, 0.75);
        }

        /// <summary>
        /// Register output parameters
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The custom parameter type carries the GH_SceneGeometry value that SolveInstance
            // sets.
            pManager.AddParameter(new GH_SceneGeometryParameter(), "Scene Geometry", "Geo", "Scene Geometry with a Opaque Material for Daylight Factor computation.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Implementation
        /// </summary>
        /// <param name="DA"></param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Notify if units are not in meters
            var doc = Rhino.RhinoDoc.ActiveDoc;
            // The unit mismatch is raised as an error but does not return, so the solution still
            // produces output. When there is no active document, the check is skipped.
            if (doc != null && doc.ModelUnitSystem != Rhino.UnitSystem.Meters)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The document units are not set to meters. Ensure all dimensions are in meters.");

            // Get input params
            // Mesh
            Mesh mesh = null;

            // If GetData fails, the component stops before setting any output, so downstream
            // components receive nothing.
            if (DA.GetData(IN_PARAM_MESH, ref mesh) == false)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect Mesh.");
                return;
            }

            // A null mesh gets a warning rather than an error, but it also ends the solution.
            if (mesh is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh must not be null.");
                return;
            }

            // Reflectance
            double reflectance = 0.0;

            // Here the component returns silently, with no message and no output.
            if (DA.GetData(IN_PARAM_REFLECTANCE, ref reflectance) == false)
                return;

            // Both bounds are inclusive, so 0 and 1 pass while 1.01 or -0.1 stop the solution. A
            // value that passes is later narrowed to float and stored as the material's p0.
            if (reflectance < 0 || reflectance > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Reflectance must be in range [0 to 1].");
                return;
            }

            // Check mesh is not too far from origin
            var bbox = mesh.GetBoundingBox(false);
            // Both bounding-box corners are tested. For a box with X running from 16000 to 17000,
            // the max corner trips the check. The message is only raised and the solution
            // continues.
            if (bbox.Min.MaximumCoordinate > 16383.900390625 || bbox.Max.MaximumCoordinate > 16383.900390625)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh is too far from origin, the results might be inaccurate.");

            // Triangulate mesh
            if (mesh.Faces.Count != mesh.Faces.TriangleCount)
            {
                // The two counts differ only when quads are present. For example, 10 faces with 8
                // triangles means 2 quads, which become 4 triangles, giving 12 faces. The
                // conversion changes the mesh object in place before it is wrapped.
                if (!mesh.Faces.ConvertQuadsToTriangles())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to triangulate Mesh.");
                    return;
                }
                // The remark is informational only, and the triangulated mesh carries on into the
                // scene geometry.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Mesh was triangulated.");
            }

            // Compress material
            var mat = new Material
            {
                ty = MaterialType.Lambertian,
                p0 = (float)reflectance
            };

            // Construct scene geomerty
            var geo = new GH_SceneGeometry(mesh, mat);

            // Output scene geometry
            DA.SetData(OUT_PARAM_SCENE_GEOMETRY, geo);
        }

        #endregion
    }
}
