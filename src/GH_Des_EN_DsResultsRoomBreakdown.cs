/*
 * Unpacks one room Direct Sunlight result into room hours, satisfaction level and one window
 * result per window sensor. After the input is read and checked (a warning on a failed read, an
 * error on null), each sensor in WindowSensors becomes a window result that also carries the
 * room's latitude, longitude, time zone, date and north angle. These are the values the apartment
 * breakdown copied into the room, so the same context reaches every window. The window breakdown
 * then turns each window result into its own hours and level.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace Ultralight
{
	/// <summary>
	/// Breakdown of room Direct Sunlight results into hours, satisfaction level and window results.
	/// </summary>
	public class GH_Des_EN_DsResultsRoomBreakdown : GH_Component
	{
		private const int IN_PARAM_ROOM_RESULTS = 0;

		private const int OUT_PARAM_ROOM_HOURS = 0;
		private const int OUT_PARAM_ROOM_SATISFACTION_LEVEL = 1;
		private const int OUT_PARAM_WINDOW_RESULTS = 2;

		public GH_Des_EN_DsResultsRoomBreakdown()
		  : base(
			$"DS Room Results Breakdown",
			$"DSRoomResBdn",
			$"Break down Room Direct Sunlight evaluation Results into hours, satisfaction level and window results.",
			$"{Config.Company} {Config.Title}",
			$"Direct Sunlight"
		)
		{
			Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
		}

		/// <summary>
		/// Hidden exposure keeps the component off the Grasshopper toolbar panels.
		/// </summary>
		public override GH_Exposure Exposure => GH_Exposure.hidden;
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_DsResultsRoomBreakdown;
		public override Guid ComponentGuid => new("ea9c642a-287c-440b-a336-3f5089f0391f");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsResultsRoomParameter(),
				"DS Room Results", "DSRoomRes", "Room Direct Sunlight evaluation Results.",
				GH_ParamAccess.item
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddNumberParameter(
				"Hours", "Hrs", $"Duration of Direct Sunlight entering the room on the 21st of March, as defined in EN 17037:2018+A1:2021.\nUnits: hours.",
				GH_ParamAccess.item
			);

			pManager.AddParameter(
				new GH_Des_EN_SatisfactionLevelParameter(),
				"Satisfaction Level", "Satis", $"Satisfaction Level of the amount of direct sunlight entering the room on the 21st of March.\n" +
				$"The EN 17037:2018+A1:2021 mandates a minimum cumulative exposure of 1.5 hours of direct sunlight from all windows within a room for it to be rated better " +
				$"than {SatisfactionLevel.Insufficient}. Each apartment must include at least one room meeting this criterion.",
				GH_ParamAccess.item
			);

			pManager.AddParameter(
				new GH_Des_EN_DsResultsWindowParameter(),
				"DS Window Results", "DSWinRes", "Window Direct Sunlight evaluation Results.",
				GH_ParamAccess.list
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			GH_Des_EN_DsResultsRoom roomResults = null;

			// A false return means no data arrived on the input. The component stops with a
			// warning and sets no outputs.
			if(!DA.GetData(IN_PARAM_ROOM_RESULTS, ref roomResults))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Direct Sunlight Room Results.");
				return;
			}

			// A null item is reported as an error instead, and nothing is output.
			if(roomResults == null)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direct Sunlight Room Results are null.");
				return;
			}

			List<GH_Des_EN_DsResultsWindow> windowResults = new List<GH_Des_EN_DsResultsWindow>();

			// Window results keep the sensor order of WindowSensors. An empty array yields an
			// empty output list, while hours and level are still set.
			for(int windowIdx = 0; windowIdx < roomResults.WindowSensors.Length; windowIdx++)
			{
				GH_Des_EN_DsResultsWindow windowResult = new GH_Des_EN_DsResultsWindow(
					roomResults.WindowSensors[windowIdx],
					roomResults.Latitude, roomResults.Longitude, roomResults.TimeZone,
					roomResults.Day, roomResults.Month, roomResults.Year,
					roomResults.NorthAngle
				);

				windowResults.Add(windowResult);
			}

			// Room hours are taken as stored, not recomputed from the window sensors.
			DA.SetData(OUT_PARAM_ROOM_HOURS, roomResults.RoomHours);
			DA.SetData(OUT_PARAM_ROOM_SATISFACTION_LEVEL, new GH_Des_EN_SatisfactionLevel(roomResults.RoomSatisfactionLevel));
			DA.SetDataList(OUT_PARAM_WINDOW_RESULTS, windowResults);
		}
	}
}
