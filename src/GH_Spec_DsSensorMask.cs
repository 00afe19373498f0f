/*
 * Grasshopper component that, for each sensor result in a list, keeps only the direct sunlight
 * falling within given hours of day and clears the rest. The mask intervals are first sorted and
 * merged into disjoint spans. Each time slot of a sensor then has its sunlight value scaled by the
 * fraction of the slot those spans cover. The scaled sensor is passed alone through the native
 * blend call, and the output result is rebuilt with the input's location, date and north angle.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Linq;

namespace Ultralight
{
    public class GH_Spec_DsSensorMask : GH_Component
    {
        private const int IN_PARAM_SENSOR_RESULTS = 0;
        private const int IN_PARAM_MASK_HOUR_INTERVALS = 1;

        private const int OUT_PARAM_SENSOR_RESULTS = 0;

        public GH_Spec_DsSensorMask()
            : base(
                name: "Mask DS Sensor Results",
                nickname: "Mask",
                description: "Filter Hour Intervals that should count and mask out (set to zero) those that are not listed.",
                category: Config.Company + " " + Config.Title,
                subCategory: "Direct Sunlight"
            )
        {
            this.Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DsSensorMask;

        public override Guid ComponentGuid => new Guid("43fcef31-462f-4b0e-8e8c-239e90230499");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "DS Sensor Results",
                nickname: "DSSenRes",
                description: "Direct Sunlight results for provided positions in the individual sensors.",
                access: GH_ParamAccess.list
            );

            pManager.AddIntervalParameter(
                name: "Mask Hour Intervals",
                nickname: "MskHrInts",
                description: "Part of the day for which to enable (keep unmasked) Direct Sunlight time from the Sensor results.\nUnits: Hours.",
                access: GH_ParamAccess.list
            );
            // With no intervals the merged list stays empty, every slot keeps zero hours, and all
            // sunlight is cleared.
            pManager[IN_PARAM_MASK_HOUR_INTERVALS].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "Masked DS Sensor Results",
                nickname: "MaskedDSSenRes",
                description: "Masked Direct Sunlight Sensor. Has Sunlight Hours of the input Sensors masked by the hour intervals.",
                access: GH_ParamAccess.item
            );
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            var sensorResults = new System.Collections.Generic.List<GH_Spec_DsResultsSensor>();
            if (!DA.GetDataList(IN_PARAM_SENSOR_RESULTS, sensorResults))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect the Sensor Results.");
                return;
            }

            if (sensorResults.Any(s => s == null))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor results are null.");
                return;
            }

            var maskIntervals = new System.Collections.Generic.List<Interval>();
            // The return value is not checked because the input is optional; when it is absent the
            // list simply stays empty.
            DA.GetDataList(IN_PARAM_MASK_HOUR_INTERVALS, maskIntervals);

            // merge the mask intervals into disjoint ones, ordered by their start
            maskIntervals.Sort(IntervalsCompareLargerFirst);
            var mergedIntervals = new System.Collections.Generic.List<Interval>();
            // Because the list is sorted by start, each interval either extends the last merged
            // span or starts a new one. For example, [8,10], [9,12], [12,13] and [14,15] become
            // [8,13] and [14,15]; touching ends merge because the intersection test is inclusive.
            foreach (var interval in maskIntervals)
            {
                int last = mergedIntervals.Count - 1;
                if (last >= 0 && IntervalsIntersect(mergedIntervals[last], interval))
                {
                    mergedIntervals[last] = new Interval(mergedIntervals[last].Min, Math.Max(mergedIntervals[last].Max, interval.Max));
                    continue;
                }
                // Rebuilding from Min and Max gives each span increasing bounds, even when the
                // input interval was reversed.
                mergedIntervals.Add(new Interval(interval.Min, interval.Max));
            }

            var maskedResults = new System.Collections.Generic.List<GH_Spec_DsResultsSensor>();
            var errorBuffer = new byte[8192];
            // Length of one slot in hours, converted from its duration in milliseconds.
            double slotHours = DsSensor.SLOT_MILLIS / 3600000.0;
            foreach (var sensorResult in sensorResults)
            {
                DsSensor sensor = sensorResult.Sensor;
                for (int slot = 0; slot < DsSensor.SLOT_COUNT; slot++)
                {
                    // The spans are disjoint, so their overlaps with a slot add up to at most
                    // slotHours. That keeps the scale factor within 0..1 and the product within
                    // byte range; unmerged overlapping masks would count the same hours twice.
                    double keptHours = mergedIntervals.Sum(interval => GH_Spec_DsSensorSample.SlotHoursInside(slot, interval));
                    // Example: a slot half covered by the spans turns a value of 200 into 100, and
                    // a slot outside every span becomes 0.
                    sensor.sunlight[slot] = (byte)Math.Round(sensor.sunlight[slot] * keptHours / slotHours);
                }

                // blending the single sensor recomputes its hours and satisfaction level from the kept sunlight
                var maskedSensor = default(DsSensor);
                fixed (byte* errorBufferPtr = errorBuffer)
                {
                    // The call is given a count of 1 and the Max function. A nonzero status means
                    // failure; its text is read from errorBuffer as UTF-8 and printed to the Rhino
                    // command line, and the solve stops without output.
                    if ((uint)UltralightBindings.ultralight_blend_ds_sensors(&sensor, 1, &maskedSensor, DsSensorBlendFunction.Max, errorBufferPtr, (nuint)errorBuffer.Length) != 0)
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        Rhino.RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errorBuffer));
                        return;
                    }
                }

                // Location, date and north angle are carried over unchanged from the input result.
                maskedResults.Add(new GH_Spec_DsResultsSensor(maskedSensor, sensorResult.Latitude, sensorResult.Longitude, sensorResult.TimeZone, sensorResult.Day, sensorResult.Month, sensorResult.Year, sensorResult.NorthAngle));
            }

            DA.SetDataList(OUT_PARAM_SENSOR_RESULTS, maskedResults);
        }

        /// <summary>
        /// Inclusive test: true when a starts inside b, or starts at or before b's start and
        /// reaches it. Intervals that only touch count as intersecting.
        /// </summary>
        private static bool IntervalsIntersect(Interval a, Interval b)
        {
            return (a.Min >= b.Min && a.Min <= b.Max) || (a.Min <= b.Min && a.Max >= b.Min);
        }

        /// <summary>
        /// Orders by start ascending and, for equal starts, puts the longer interval first. The
        /// first of a tie then becomes the merged span, and the shorter ones fall inside it.
        /// </summary>
        private static int IntervalsCompareLargerFirst(Interval a, Interval b)
        {
            var minComparison = a.Min.CompareTo(b.Min);
            if (minComparison != 0)
            {
                return minComparison;
            }

            return -a.Max.CompareTo(b.Max);
        }
    }
}
