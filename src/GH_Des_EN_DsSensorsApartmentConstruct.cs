/*
 * Gathers a list of room sensor sets into one apartment for Direct Sunlight evaluation. The rooms'
 * positions and normals are concatenated in input order. A parallel array records how many sensors
 * each room contributed, so the flat arrays can be split back per room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace Ultralight
{
	/// <summary>
	/// Construct Apartment for Direct Sunlight evaluation.
	/// </summary>
	public class GH_Des_EN_DsSensorsApartmentConstruct : GH_Component
	{
		private const int IN_PARAM_ROOMS = 0;

		private const int OUT_PARAM_APT = 0;

		public GH_Des_EN_DsSensorsApartmentConstruct()
		  : base(
			$"DS Apartment Sensors",
			$"DSAptSens",
			$"Construct an Apartment containing multiple DS Rooms with sensors.",
			$"{Config.Company} {Config.Title}",
			$"Direct Sunlight"
		)
		{
			Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
		}

		public override GH_Exposure Exposure => GH_Exposure.hidden;
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_DsSensorsApartmentConstruct;
		public override Guid ComponentGuid => new("308a1ef4-2dd4-4e6d-ba38-d0e4165e6682");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsSensorsRoomParameter(),
				"DS Rooms", "DSRoom", $"DS Rooms within a single apartment for Direct Sunlight evaluation.",
				GH_ParamAccess.list
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsSensorsApartmentParameter(),
				"DS Apartment", "DSApt", "Apartment for Direct Sunlight evaluation.",
				GH_ParamAccess.item
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			List<GH_Des_EN_DsSensorsRoom> rooms = new List<GH_Des_EN_DsSensorsRoom>();
			DA.GetDataList(IN_PARAM_ROOMS, rooms);

			// A single null or invalid room rejects the whole apartment with an error and no
			// output. An empty list passes and yields an apartment with empty arrays.
			if(rooms.Any(r => r == null || r.IsValid == false))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Direct Sunlight Rooms are null or invalid.");
				return;
			}

			// Example: rooms with 2 and 3 sensors give counts [2, 3] and five positions and five
			// normals. Counts are taken from SensorPositions, so each room's normals array must
			// match its positions in length, as the room construct produces.
			GH_Des_EN_DsSensorsApartment apartment = new(
				rooms.Select(r => r.SensorPositions.Length).ToArray(),
				rooms.SelectMany(r => r.SensorPositions).ToArray(),
				rooms.SelectMany(r => r.SensorNormals).ToArray()
			);

			DA.SetData(OUT_PARAM_APT, apartment);
		}
	}
}
