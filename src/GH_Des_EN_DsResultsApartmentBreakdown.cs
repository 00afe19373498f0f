/*
 * Unpacks one apartment Direct Sunlight result into its apartment-level hours, its satisfaction
 * level and one room result per room. SolveInstance reads the single input, stops with a warning
 * on a failed read and with an error on a null value, then walks the rooms in order. The apartment
 * stores all window sensors in one flat array, so a running index hands each room the next slice,
 * sized by that room's window count. Each room result also copies the apartment's location, date
 * and north angle, which the room breakdown later passes on to every window result.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace Ultralight
{
	/// <summary>
	/// Breakdown of apartment Direct Sunlight results into hours, satisfaction level and room results.
	/// </summary>
	public class GH_Des_EN_DsResultsApartmentBreakdown : GH_Component
	{
		/// <summary>
		/// Input and output indices match the order in which the parameters are registered below,
		/// so reordering a registration means updating these constants.
		/// </summary>
		private const int IN_PARAM_APT_RESULTS = 0;

		private const int OUT_PARAM_APARTMENT_HOURS = 0;
		private const int OUT_PARAM_SATISFACTION_LEVEL = 1;
		private const int OUT_PARAM_ROOM_RESULTS = 2;

		public GH_Des_EN_DsResultsApartmentBreakdown()
		  : base(
			$"DS Apartment Results Breakdown",
			$"DSAptResBdn",
			$"Break down Apartment Direct Sunlight evaluation Results into hours, satisfaction level and room results.",
			$"{Config.Company} {Config.Title}",
			$"Direct Sunlight"
		)
		{
			Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
		}

		public override GH_Exposure Exposure => GH_Exposure.hidden;
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_DsResultsApartmentBreakdown;
		/// <summary>
		/// Saved definitions refer to the component by this GUID, so changing it orphans existing
		/// instances.
		/// </summary>
		public override Guid ComponentGuid => new("e52103b0-2bd4-43d9-803a-82691316c2b9");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsResultsApartmentParameter(),
				"DS Apartment Results", "DSAptRes", "Apartment Direct Sunlight evaluation Results.",
				GH_ParamAccess.item
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddNumberParameter(
				"Hours", "Hrs", $"Duration of Direct Sunlight entering the apartment on the 21st of March, as defined in EN 17037:2018+A1:2021.\nUnits: hours.",
				GH_ParamAccess.item
			);

			pManager.AddParameter(
				new GH_Des_EN_SatisfactionLevelParameter(),
				"Satisfaction Level", "Satis", $"Satisfaction Level of the amount of direct sunlight entering the apartment on the 21st of March.\n" +
				$"The EN 17037:2018+A1:2021 mandates a minimum cumulative exposure of 1.5 hours of direct sunlight from all windows within a room for it to be rated better " +
				$"than {SatisfactionLevel.Insufficient}. Each apartment must include at least one room meeting this criterion.",
				GH_ParamAccess.item
			);

			pManager.AddParameter(
				new GH_Des_EN_DsResultsRoomParameter(),
				"DS Room Results", "DSRoomRes", "Room Direct Sunlight evaluation Results.",
				GH_ParamAccess.list
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			GH_Des_EN_DsResultsApartment aptResults = null;

			if(!DA.GetData(IN_PARAM_APT_RESULTS, ref aptResults))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect DS Apartment Results.");
				return;
			}

			if(aptResults == null)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direct Sunlight Apartment Results are null.");
				return;
			}

			List<GH_Des_EN_DsResultsRoom> roomResults = new List<GH_Des_EN_DsResultsRoom>();
			// Cursor into the flat WindowSensors array. It is not reset per room, so each room
			// continues where the previous one stopped.
			int sensorIdx = 0;

			for(int roomIdx = 0; roomIdx < aptResults.RoomHours.Length; roomIdx++)
			{
				// Example: window counts [2, 1] give room 0 sensors 0 and 1 and room 1 sensor 2.
				// RoomWindowCounts and RoomSatisfactionLevels must be at least as long as
				// RoomHours, and the counts must not sum past WindowSensors.Length, or the
				// indexing throws.
				int windowCount = aptResults.RoomWindowCounts[roomIdx];
				DsSensor[] windowSensors = new DsSensor[windowCount];
				for(int windowIdx = 0; windowIdx < windowCount; windowIdx++)
				{
					windowSensors[windowIdx] = aptResults.WindowSensors[sensorIdx];
					sensorIdx++;
				}

				double roomHours = aptResults.RoomHours[roomIdx];
				SatisfactionLevel roomSatisfactionLevel = aptResults.RoomSatisfactionLevels[roomIdx];

				GH_Des_EN_DsResultsRoom roomResult = new(
					roomHours, roomSatisfactionLevel, windowSensors,
					aptResults.Latitude, aptResults.Longitude, aptResults.TimeZone,
					aptResults.Day, aptResults.Month, aptResults.Year,
					aptResults.NorthAngle
				);

				roomResults.Add(roomResult);
			}

			// Apartment totals are taken as stored rather than recomputed from the rooms. Only the
			// satisfaction level is wrapped in GH_Des_EN_SatisfactionLevel to suit its output
			// parameter.
			DA.SetData(OUT_PARAM_APARTMENT_HOURS, aptResults.ApartmentHours);
			DA.SetData(OUT_PARAM_SATISFACTION_LEVEL, new GH_Des_EN_SatisfactionLevel(aptResults.ApartmentSatisfactionLevel));
			DA.SetDataList(OUT_PARAM_ROOM_RESULTS, roomResults);
		}
	}
}
