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
            pManager[1].Optional = true;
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

        private static bool IntervalsIntersect(Interval a, Interval b)
        {
            return (a.Min >= b.Min && a.Min <= b.Max) || (a.Min <= b.Min && a.Max >= b.Min);
        }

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
