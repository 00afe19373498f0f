/*
 * Builds one room's set of window sensors from a list of points and a list of outward normals.
 * SolveInstance first warns if the active Rhino document is not in meters. It then rejects null
 * points, null normals, normals with a vertical component and normals with no horizontal extent.
 * The two lists are paired index by index up to the longer length, reusing the last item of the
 * shorter list. Each normal is flattened to 2D and made unit length before the room is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace Ultralight
{
	/// <summary>
	/// Construct Room for Direct Sunlight evaluation.
	/// </summary>
	public class GH_Des_EN_DsSensorsRoomConstruct : GH_Component
	{
		private const int IN_PARAM_WINDOW_POSITIONS = 0;
		private const int IN_PARAM_WINDOW_NORMALS = 1;

		private const int OUT_PARAM_ROOM = 0;

		public GH_Des_EN_DsSensorsRoomConstruct()
		  : base(
			$"DS Room Sensors",
			$"DSRoomSens",
			$"Construct a Room containing multiple window sensor positions and normals for Direct Sunlight evaluation.\n" +
			$"The evaluation method, as defined by EN 17037:2018+A1:2021, requires all windows to be vertical.\n" +
			$"North direction: World Y\n" +
			$"Units: meters",
			$"{Config.Company} {Config.Title}",
			$"Direct Sunlight"
		)
		{
			Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
		}

		public override GH_Exposure Exposure => GH_Exposure.hidden;
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_DsSensorsRoomConstruct;
		public override Guid ComponentGuid => new("da39b000-4d5b-4c1e-b7d0-780592c20e52");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddPointParameter(
				"Window Position", "WPt", "Positions of sensors in space, where the Direct Sunlight gains will be evaluated.\n" +
				$"According to EN 17037:2018+A1:2021, \"the assessment should be conducted... ...for each opening of the space, from a reference point (point P) located on the inner surface " +
				$"of the aperture. Point P is located at the centre of the opening width... ...The reference point is minimum 1.2 m above the floor and 0.3 m above the sill " +
				$"of the daylight opening, if present. If a daylight opening is without a sill, the reference point is located 1.2 m above the floor.\"\n" +
				$"Units: meters",

				GH_ParamAccess.list
			);

			pManager.AddVectorParameter(
				"Window Normals", "WNor", "Window Normals (vectors perpendicular to windows), pointing outwards.\n" +
				"The normals need to be projected to the ground plane (their Z component must be 0) because only vertical windows are supported.\n" +
				"This list is parallel to the Window Position list.",
				GH_ParamAccess.list
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsSensorsRoomParameter(),
				"DS Room", "DSRoom", "Room for Direct Sunlight evaluation.",
				GH_ParamAccess.item
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
			// Units are only checked, not converted. The check is skipped when there is no active
			// document, and a mismatch still lets the solve continue.
			if(rhinoDoc != null && rhinoDoc.ModelUnitSystem != UnitSystem.Meters)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
			}

			List<GH_Point> positions = new List<GH_Point>();
			DA.GetDataList(IN_PARAM_WINDOW_POSITIONS, positions);
			if(positions.Any(p => p == null))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Window sensor Positions are null.");
				return;
			}

			List<GH_Vector> vectors = new List<GH_Vector>();
			DA.GetDataList(IN_PARAM_WINDOW_NORMALS, vectors);

			if(vectors.Any(n => n == null))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Window sensor Normals are null.");
				return;
			}
			// Tolerance is Config.Epsilon: a normal whose Z exceeds it in magnitude describes a
			// non-vertical window, which the evaluation does not support.
			if(vectors.Any(n => Math.Abs(n.Value.Z) > Config.Epsilon))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Window sensor Normals must be horizontal.");
				return;
			}
			// Rejecting near-zero horizontal normals also protects the Unitize call below, which
			// cannot give a direction to a zero vector.
			if(vectors.Any(n => Math.Abs(n.Value.X) < Config.Epsilon && Math.Abs(n.Value.Y) < Config.Epsilon))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Window sensor Normals must not be zero when projected on the horizontal plane.");
				return;
			}

			// Example: 3 positions and 1 normal give lengthMax 3, and all three sensors share that
			// normal. 1 position and 2 normals put both sensors at the same point.
			int lengthMax = Math.Max(positions.Count, vectors.Count);

			// The first case only adds a blank message, while the second raises a warning.
			if(vectors.Count < lengthMax)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "More positions than normals. Excess positions will match with the last provided normal.");
			}
			else if(positions.Count < lengthMax)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "More normals than positions. The last position will be reused with different normals.");
			}

			Vector2d[] normalVectors = new Vector2d[lengthMax];
			Point3d[] sensorPositions = new Point3d[lengthMax];

			for(int i = 0; i < lengthMax; i++)
			{
				Vector3d normalVector = vectors[Math.Min(i, vectors.Count - 1)].Value;
				Vector2d normalVector2d = new Vector2d(normalVector.X, normalVector.Y);
				// Z is dropped, leaving the compass direction in the XY plane, with World Y as
				// north per the component description.
				normalVector2d.Unitize();

				normalVectors[i] = normalVector2d;
				sensorPositions[i] = positions[Math.Min(i, positions.Count - 1)].Value;
			}

			GH_Des_EN_DsSensorsRoom room = new(sensorPositions, normalVectors);

			DA.SetData(OUT_PARAM_ROOM, room);
		}
	}
}
