/*
 * Grasshopper component that measures how many hours of direct sunlight one sensor result receives
 * within an interval of the day. Each time slot contributes its sunlight value, read as a fraction
 * of full sun, times the hours of that slot lying inside the interval. The overlap helper is
 * shared with the mask component, which uses it to scale slot values.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    public class GH_Spec_DsSensorSample : GH_Component
    {
        private const int IN_PARAM_SENSOR_RESULTS = 0;
        private const int IN_HOURS_INTERVAL = 1;

        private const int OUT_PARAM_SUNLIGHT_HOURS = 0;

        public GH_Spec_DsSensorSample()
            : base(
                name: "Sample DS Sensor Results",
                nickname: "Sample",
                description: "Sample how many sunlight hours a sensor receives during a Hours Interval",
                category: Config.Company + " " + Config.Title,
                subCategory: "Direct Sunlight"
                )
        {
            this.Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DsSensorSample;

        public override Guid ComponentGuid => new Guid("d725a49e-31da-414d-b273-0d7417327fdb");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "DS Sensor Results",
                nickname: "DSSenRes",
                description: "Direct Sunlight results for provided positions in the individual sensors.",
                access: GH_ParamAccess.item);

            pManager.AddIntervalParameter(
                name: "Hours Interval",
                nickname: "HrsInterval",
                description: "Part of the day for which to read Direct Sunlight time from the Sensor results.\nUnits: Hours.",
                access: GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                name: "Hours",
                nickname: "Hrs",
                description: "Duration of Direct Sunlight measured in the specified Hours Interval.",
                access: GH_ParamAccess.item);
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            GH_Spec_DsResultsSensor sensorResult = null;
            if (!DA.GetData(IN_PARAM_SENSOR_RESULTS, ref sensorResult) || sensorResult == null)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect the Sensor Result.");
                return;
            }

            Interval hoursInterval = default(Interval);
            if (!DA.GetData(IN_HOURS_INTERVAL, ref hoursInterval))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect the Hours Interval.");
                return;
            }

            DsSensor sensor = sensorResult.Sensor;
            double sunlightHours = 0.0;
            // Slots outside the interval add nothing because their overlap is zero.
            for (int slot = 0; slot < DsSensor.SLOT_COUNT; slot++)
            {
                // Dividing by 255 maps the byte to 0..1, so 255 counts the slot as fully lit. For
                // example, a value of 128 on a fully covered slot adds about 0.502 of the slot's
                // hours.
                sunlightHours += sensor.sunlight[slot] / 255.0 * SlotHoursInside(slot, hoursInterval);
            }

            DA.SetData(OUT_PARAM_SUNLIGHT_HOURS, sunlightHours);
        }

        /// <summary>
        /// Hours of the sensor's time slot that fall inside the interval of hours of day.
        /// </summary>
        internal static double SlotHoursInside(int slot, Interval hours)
        {
            // Slot k covers the hours of day from k·slotHours to (k+1)·slotHours.
            double slotHours = DsSensor.SLOT_MILLIS / 3600000.0;
            double start = slot * slotHours;
            // The overlap is the earlier end minus the later start, clamped to zero when the two
            // do not meet. Example: a slot from 10.0 to 10.5 and an interval from 10.25 to 12 give
            // 10.5 − 10.25 = 0.25 h. Reading Min and Max makes a reversed interval behave the
            // same.
            return Math.Max(0.0, Math.Min(start + slotHours, hours.Max) - Math.Max(start, hours.Min));
        }
    }
}
