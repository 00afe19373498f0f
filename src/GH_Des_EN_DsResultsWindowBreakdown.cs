/*
 * Reports the direct sunlight duration and satisfaction level of a single window result. Hours are
 * derived from the sensor's millisecond total. The level is read straight from the sensor and
 * wrapped for the satisfaction level output, and no other window data is used.
 */
using System;
using Grasshopper.Kernel;

namespace Ultralight
{
	/// <summary>
	/// Breakdown of window Direct Sunlight results into hours and satisfaction level.
	/// </summary>
	public class GH_Des_EN_DsResultsWindowBreakdown : GH_Component
	{
		private const int IN_PARAM_WINDOW_RESULTS = 0;

		private const int OUT_PARAM_WINDOW_HOURS = 0;
		private const int OUT_PARAM_WINDOW_SATISFACTION_LEVEL = 1;

		public GH_Des_EN_DsResultsWindowBreakdown()
		  : base(
			$"DS Window Results Breakdown",
			$"DSWinResBdn",
			$"Break down Direct Sunlight Window evaluation Results into hours and satisfaction level.",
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
		protected override System.Drawing.Bitmap Icon => Ultralight.Properties.Icon_GH_Des_EN_DsResultsWindowBreakdown;
		public override Guid ComponentGuid => new("a1b31421-74b2-43a2-af59-0f14f6f682cd");

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Des_EN_DsResultsWindowParameter(),
				"DS Window Results", "DSWinRes", "Window Direct Sunlight evaluation Results.",
				GH_ParamAccess.item
			);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddNumberParameter(
				"Hours", "Hrs", $"Duration of Direct Sunlight entering the window on the 21st of March, as defined in EN 17037:2018+A1:2021.\nUnits: hours.",
				GH_ParamAccess.item
			);

			pManager.AddParameter(
				new GH_Des_EN_SatisfactionLevelParameter(),
				"Satisfaction Level", "Satis", $"Satisfaction Level of the amount of direct sunlight entering the room on the 21st of March.\n" +
				$"The EN 17037:2018+A1:2021 does not explicitly acknowledge the Satisfaction Level of a window. It mandates a room to receive a minimum cumulative " +
				$"of 1.5 hours of direct sunlight from all windows to be rated better than {SatisfactionLevel.Insufficient}. " +
				$"At least one room meeting this criterion must be present within an apartment.",
				GH_ParamAccess.item
			);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			GH_Des_EN_DsResultsWindow windowResults = null;

			// A failed read raises a warning and a null item raises an error; both leave the
			// outputs unset.
			if(!DA.GetData(IN_PARAM_WINDOW_RESULTS, ref windowResults))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Direct Sunlight Window Results.");
				return;
			}

			if(windowResults == null)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direct Sunlight Window Results are null.");
				return;
			}

			// Milliseconds to hours: divide by 1000, then by 60, then by 60. Casting the first
			// divisor to double forces floating-point division, so partial hours survive. For
			// example, 5,400,000 ms gives 5400 s, then 90 min, then 1.5 hours.
			double windowHours = windowResults.WindowSensor.millis / (double)1000 / 60 / 60;
			DA.SetData(OUT_PARAM_WINDOW_HOURS, windowHours);
			// The window level is the one stored on the sensor. The standard itself rates rooms,
			// not windows, as the output description notes.
			DA.SetData(OUT_PARAM_WINDOW_SATISFACTION_LEVEL, new GH_Des_EN_SatisfactionLevel(windowResults.WindowSensor.satisfaction_level));
		}
	}
}
