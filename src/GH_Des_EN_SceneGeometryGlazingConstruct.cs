/*
 * Turns one mesh and a transmittance value into scene geometry with a transparent material.
 * SolveInstance checks units, reads the mesh and triangulates any quads. It warns if the mesh is
 * closed, if any face is not vertical or if the mesh lies far from the origin, but these warnings
 * do not stop output. Only a missing or null mesh, a failed triangulation, or a transmittance that
 * is missing or outside 0 to 1 ends the solve without output. The transmittance becomes the
 * material's p0 value, cast to float.
 */
using System;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace Ultralight
{
	/// <summary>
	/// Construct Scene Mesh Geometry with transparent material for Daylight Factor evaluation.
	/// </summary>
	public class GH_Des_EN_SceneGeometryGlazingConstruct : GH_Component
	{
		private const int IN_PARAM_MESH = 0;
		private const int IN_PARAM_TRANSMITTANCE = 1;

		private const int OUT_PARAM_SCENE_GEOMETRY = 0;

		public GH_Des_EN_SceneGeometryGlazingConstruct()
		  : base(
			$"Glazing Geometry",
			$"GGeo",
			$"Construct Scene Geometry with transparent glass material for Daylight Factor evaluation.",
			$"{Config.Company} {Config.Title}",
			$"Scene"
		)
		{
			Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
		}

		public override GH_Exposure Exposure => GH_Exposure.quarternary;
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_SceneGeometryGlazingConstruct;
		public override Guid ComponentGuid => new("af57b359-ecac-4a0f-8d1d-ecf52631210a");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddMeshParameter(
				"Mesh", "M", "Mesh geometry to be used as a transparent glazing.\nVertical, open, single-plane Mesh geometry is expected.\nSurfaces and BReps will be automatically converted into Mesh. Meshes will be triangulated.\nUnits: meters",
				GH_ParamAccess.item
			);

			pManager.AddNumberParameter(
				"Transparency", "T", "Transmittance (transparency) coefficient [0.00 to 1.00]\n0.00 = opaque\n1.00 = transparent" +
				"\n\nRecommended values from \"Bošová, D. (2016). Denní OSVĚTLENÍ budov: TP 1.8.8. Pro Českou komoru autorizovaných inženýrů a techniků činných ve výstavbě vydává Informační centrum ČKAIT.\":\n" +
				"\n0.92 = Clear single sheet glazing" +
				"\n0.85 = Clear double sheet glazing" +
				"\n0.78 = Clear triple sheet glazing" +
				"\n0.85 - 0.90 = Sheet glazing with pattern" +
				"\n0.35 - 0.7 = Dethermal glass" +
				"\n0.55 - 0.65 = Reflective glass" +
				"\n0.85 - 0.89 = Single-layer glass bricks" +
				"\n0.50 - 0.75 = Sheer curtain"
				,
				GH_ParamAccess.item, 0.85
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_SceneGeometryParameter(),
				"Scene Geometry", "Geo", "Scene Geometry with a Transparent Material for Daylight Factor computation.",
				GH_ParamAccess.item
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
			if(rhinoDoc != null && rhinoDoc.ModelUnitSystem != UnitSystem.Meters)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
			}

			// Retrieve inputs
			Mesh mesh = null;

			if(!DA.GetData(IN_PARAM_MESH, ref mesh))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to collect Mesh.");
				return;
			}

			if(mesh == null)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh must not be null.");
				return;
			}

			// TriangleCount counts only triangular faces, so any difference from Faces.Count means
			// quads are present. They are split here because the face loop below reads only
			// corners A, B and C.
			if(mesh.Faces.Count != mesh.Faces.TriangleCount) // There is at least one quad
			{
				if(!mesh.Faces.ConvertQuadsToTriangles())
				{
					AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to triangulate Mesh.");
					return;
				}

				AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Mesh was triangulated.");
			}

			// A closed mesh is only warned about; it is still turned into scene geometry.
			if(mesh.IsClosed) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Volumetric glazing is not supported.");

			foreach(MeshFace triFace in mesh.Faces)
			{
				// The cross product of two edges is the face normal scaled by twice the triangle
				// area. A vertical face has a horizontal normal, so its Z is near zero. Example:
				// AB (1,0,0) and AC (0,0,1) give (0,-1,0), with Z 0. Because the vector is not
				// normalized, the tolerance is compared against a value that grows with triangle
				// size.
				Vector3f vecAB = mesh.Vertices[triFace.B] - mesh.Vertices[triFace.A];
				Vector3f vecAC = mesh.Vertices[triFace.C] - mesh.Vertices[triFace.A];
				if(Math.Abs(Vector3d.CrossProduct(vecAB, vecAC).Z) > Config.Epsilon)
				{
					AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Window glazing should be vertical.");
					// One warning is enough, so the loop stops at the first non-vertical face.
					break;
				}
			}

			double transmittance = 0;

			// A failed read of the transmittance returns silently, with no runtime message.
			if(!DA.GetData(IN_PARAM_TRANSMITTANCE, ref transmittance))
			{
				return;
			}

			// Both 0 and 1 are accepted. Values outside that range raise an error and nothing is
			// output.
			if(transmittance < 0 || transmittance > 1)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Transparency must be in range [0 to 1].");
				return;
			}

			BoundingBox meshBbox = mesh.GetBoundingBox(false);
			// Only a warning is raised here; the geometry is still produced.
			if(meshBbox.Min.MaximumCoordinate > 16383.900390625 || meshBbox.Max.MaximumCoordinate > 16383.900390625)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Warning,
					$"Mesh is too far from the origin, the results may be inaccurate."
				);
			}

			// Create scene geometry for input
			Material material = new()
			{
				ty = MaterialType.Transparent,
				p0 = (float)transmittance,
			};

			GH_SceneGeometry sceneGeometry = new(mesh, material);

			DA.SetData(OUT_PARAM_SCENE_GEOMETRY, sceneGeometry);
		}
	}
}
