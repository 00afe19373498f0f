/*
 * A Grasshopper component that splits one day into intervals from a list of hours and asks the
 * native solar routine for the sun direction at each interval's start, middle and end. The call
 * uses the given latitude, longitude, time zone, date and North direction. SolveInstance checks
 * the inputs one at a time and stops at the first failure with a runtime message, converting angle
 * inputs to radians before their range checks. The North vector becomes a signed angle through
 * Maths.SignedVectorAngle, which is passed to every native call. The middle vector also yields an
 * elevation angle and a deviation from North, and all six outputs are parallel lists with one
 * entry per interval.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Spec_SolarVectorCompute : GH_Component
    {
        /// <summary>
        /// Input indices follow the order of the Add calls in RegisterInputParams; reordering
        /// either one breaks the other.
        /// </summary>
        private const int IN_PARAM_HOUR_OF_DAY = 0;
        private const int IN_PARAM_NORTH_VECTOR = 1;
        private const int IN_PARAM_LATITUDE = 2;
        private const int IN_PARAM_LONGITUDE = 3;
        private const int IN_PARAM_TIME_ZONE = 4;
        private const int IN_PARAM_DATE = 5;

        private const int OUT_PARAM_VECTORS_START = 0;
        private const int OUT_PARAM_VECTORS_MIDDLE = 1;
        private const int OUT_PARAM_VECTORS_END = 2;
        private const int OUT_PARAM_INTERVALS = 3;
        private const int OUT_PARAM_ELEVATION_ANGLES = 4;
        private const int OUT_PARAM_NORTH_DEVIATIONS = 5;

        /// <summary>
        /// Hours are turned into milliseconds by multiplying by this value, so 12.0 gives
        /// 43,199,988 and 24.0 gives 86,399,976.
        /// </summary>
        private const uint HOUR_MILLIS_MAX = 3_599_999;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_SolarVectorCompute;

        public override Guid ComponentGuid => new Guid("8e80a81d-bbc5-4fb1-b631-4d178862afe2");

        public GH_Spec_SolarVectorCompute()
          : base("Solar Vector", "SolarVector",
              "Compute solar vector for place and date, in accordance with EN 17037:2018+A1:2021.",
              Config.Company + " " + Config.Title, "Direct Sunlight")
        {
            Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Default is 1441 values i·24/1440 for i = 0..1440, one minute apart from 0 to 24; as
            // it ends at 24, nothing is appended and 1440 one-minute intervals result.
            pManager.AddNumberParameter("Hours of Day", "Hrs",
                "A list of Hours of Day for which to create a ray in [0.0 to 24.0].\n" +
                "If passed a list of [h₀, h₁, ..., hₙ], the resulting rays will correspond to time intervals [h₀..h₁], [h₁..h₂], ..., [hₙ..24] (unless hₙ = 24, in which case it ends with [hₙ₋₁..hₙ]).\n" +
                "Units: Hours.",
                GH_ParamAccess.list, Enumerable.Range(0, 24 * 60 + 1).Select((i) => (double)i * 24 / (24 * 60)));

            pManager.AddVectorParameter("North Vector", "North",
                "Vector for Direct Sunlight evaluation, indicating direction of North.",
                GH_ParamAccess.item, new Vector3d(0, 1, 0));

            pManager.AddAngleParameter("Latitude", "LAT",
                "Latitude of the simulation location [-PI/2 to PI/2].\n" +
                "Units: radians, unless set manually set to degrees.",
                GH_ParamAccess.item);
            (pManager[IN_PARAM_LATITUDE] as Param_Number).UseDegrees = false;

            pManager.AddAngleParameter("Longitude", "LNG",
                "Longitude of the simulation location [-PI to PI].\n" +
                "Units: radians, unless set manually set to degrees.",
                GH_ParamAccess.item);
            (pManager[IN_PARAM_LONGITUDE] as Param_Number).UseDegrees = false;

            pManager.AddIntegerParameter("Time Zone Override", "TZ",
                "Time Zone in the place of measurement, not counting Daylight Savings Time.\n" +
                "If not provided, Time Zone is inferred based on Longitude (Std. Meridian).\n" +
                "In range [-12 to 11]. 0 is UTC.",
                GH_ParamAccess.item);
            (pManager[IN_PARAM_TIME_ZONE] as Param_Integer).Optional = true;

            pManager.AddTimeParameter("Date", "Date",
                "Date for the sun path simulation in [1 Jan 1900 to 31 Dec 2100].",
                GH_ParamAccess.item, new DateTime(2023, 3, 21));
        }

        /// <summary>
        /// Output indices must match this registration order, as the OUT_PARAM constants assume.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("Solar Vectors Start", "SolVecS",
                "Solar vectors corresponding to the start of each Hours of Day interval.\n" +
                "These are the vectors at the times specified in the Hours Of Day input.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter("Solar Vectors Middle", "SolVecM",
                "Solar vectors corresponding to the middle of each Hours of Day interval.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter("Solar Vectors End", "SolVecE",
                "Solar vectors corresponding to the end of each Hours of Day interval.",
                GH_ParamAccess.list);
            pManager.AddIntervalParameter("Hour Intervals", "HrInts",
                "Hours intervals corresponding to each middle solar vector.\n" +
                "Units: Hours.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Elevation Angles Middle", "ElevAngleM",
                "Elevation angles corresponding to each middle solar vector.\n" +
                "Units: Radians.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("North Deviations Middle", "NorthDevM",
                "North Deviations corresponding to each middle solar vector.\n" +
                "Units: Radians.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Inputs are read in the order hours, latitude, longitude, time zone, date, North; any
        /// early return leaves every output unset.
        /// </summary>
        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            List<double> hoursOfDay = new List<double>();
            double latitude = 0;
            double longitude = 0;
            int tz = 0;
            Vector3d north = new Vector3d();
            DateTime date = new DateTime();
            int day = 0;
            int month = 0;
            int year = 0;

            if (!DA.GetDataList(IN_PARAM_HOUR_OF_DAY, hoursOfDay))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Hours of Day.");
                return;
            }

            if (hoursOfDay.Any((h) => h < 0 || h > 24))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Hours of Day must be in [0.0 to 24.0].");
                return;
            }

            // Only descending neighbours are rejected; repeated values pass and give zero-length
            // intervals.
            for (int i = 0; i < hoursOfDay.Count - 1; i++)
            {
                if (hoursOfDay[i] > hoursOfDay[i + 1])
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Hours of Day must be ordered.");
                    return;
                }
            }

            // Closes the day: [6, 12] becomes [6, 12, 24] and yields [6..12] and [12..24]. A list
            // already ending at 24 is left as is, so [24] alone gives no intervals and every
            // output is an empty list.
            if (hoursOfDay.Last() < 24)
            {
                hoursOfDay.Add(24);
            }

            if (!DA.GetData(IN_PARAM_LATITUDE, ref latitude))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Latitude.");
                return;
            }
            // Conversion comes first so the range check below is always in radians; 90 degrees
            // becomes PI/2 and passes.
            if ((Params.Input[IN_PARAM_LATITUDE] as Param_Number).UseDegrees)
            {
                latitude = RhinoMath.ToRadians(latitude);
            }

            // The poles at exactly ±PI/2 are accepted; anything beyond them is an error.
            if (latitude < -Math.PI / 2 || latitude > Math.PI / 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Latitude must be in range [-PI/2 to PI/2] ([-90° to 90°]).");
                return;
            }

            if (!DA.GetData(IN_PARAM_LONGITUDE, ref longitude))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Longitude.");
                return;
            }
            if ((Params.Input[IN_PARAM_LONGITUDE] as Param_Number).UseDegrees)
            {
                longitude = RhinoMath.ToRadians(longitude);
            }

            if (longitude < -Math.PI || longitude > Math.PI)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Longitude must be in range [-PI to PI] ([-180° to 180°]).");
                return;
            }

            if (DA.GetData(IN_PARAM_TIME_ZONE, ref tz))
            {
                if (tz < -12 || tz > 11)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Time Zone must be in range [-12 to 11], if provided.");
                    return;
                }
            }
            else
            {
                // Int32.MaxValue stands for no time zone given; it is passed unchanged to every
                // native call.
                tz = Int32.MaxValue;
            }

            if (!DA.GetData(IN_PARAM_DATE, ref date))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Date.");
                return;
            }
            else
            {
                // Only the calendar date is used; the time of day carried by the Date input is
                // ignored.
                day = date.Day;
                month = date.Month;
                year = date.Year;

                // Years outside 1900 to 2100 stop the solve, matching the range stated in the Date
                // input's description.
                if (year < 1900 || year > 2100)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Year must be in range [1900 to 2100].");
                    return;
                }
            }

            // Unlike the other inputs, a missing North vector ends the solve without any message.
            if (!DA.GetData(IN_PARAM_NORTH_VECTOR, ref north))
            {
                return;
            }
            // Compares against Config.Epsilon, so a tiny Z from rounding passes but any larger
            // tilt fails.
            if (Math.Abs(north.Z) > Config.Epsilon)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "North vector must be horizontal.");
                return;
            }
            // IsValid rejects an unset vector; X and Y both within Epsilon of zero leave no
            // horizontal direction to measure.
            if (!north.IsValid || (Math.Abs(north.X) < Config.Epsilon && Math.Abs(north.Y) < Config.Epsilon))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "North vector is zero or invalid.");
                return;
            }

            Vector2d initNorm = new Vector2d(0.0, 1.0);
            Vector2d target2d = new Vector2d(north.X, north.Y);
            // Signed angle from +Y to North in the XY plane, counterclockwise positive: North (1,
            // 0) gives −PI/2, North (−1, 0) gives +PI/2, and the default (0, 1) gives 0.
            double northAngleRad = Maths.SignedVectorAngle(initNorm, target2d);
            Vector3d northUnit = north;
            // Unit copy used only for the North deviation dot product below.
            northUnit.Unitize();

            List<Vector3d> vectorsStart = new List<Vector3d>();
            List<Vector3d> vectorsMiddle = new List<Vector3d>();
            List<Vector3d> vectorsEnd = new List<Vector3d>();
            List<Interval> intervals = new List<Interval>();
            List<double> elevationAngles = new List<double>();
            List<double> northDeviations = new List<double>();
            for (int i = 0; i < hoursOfDay.Count - 1; i++)
            {
                double intervalStart = hoursOfDay[i];
                double intervalEnd = hoursOfDay[i + 1];
                // Interval k runs from hoursOfDay[k] to hoursOfDay[k+1]; every output list
                // receives its k-th entry in this pass.
                intervals.Add(new Interval(intervalStart, intervalEnd));

                // Start time in milliseconds, rounded and then cast to uint; hour 0 gives 0.
                uint millisStart = (uint)Math.Round((intervalStart) * HOUR_MILLIS_MAX);
                Vec3 solarVecStartNative;
                // Any nonzero native status aborts the whole solve, so no output list is set even
                // for intervals already computed.
                if (UltralightBindings.ultralight_solar_vector_for_location_and_date(&solarVecStartNative, (float)latitude, (float)longitude, (ushort)day, (ushort)month, (ushort)year, millisStart, tz, (float)northAngleRad, null, 0) != 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error!");
                    return;
                }
                var solarVecStart = new Vector3d(solarVecStartNative.x, solarVecStartNative.y, solarVecStartNative.z);
                vectorsStart.Add(solarVecStart);

                // Midpoint of the interval in hours, scaled the same way: [6..12] gives 9 hours,
                // 32,399,991 ms.
                uint millisMiddle = (uint)Math.Round((intervalStart + intervalEnd) * 0.5 * HOUR_MILLIS_MAX);
                Vec3 solarVecMiddleNative;
                if (UltralightBindings.ultralight_solar_vector_for_location_and_date(&solarVecMiddleNative, (float)latitude, (float)longitude, (ushort)day, (ushort)month, (ushort)year, millisMiddle, tz, (float)northAngleRad, null, 0) != 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error!");
                    return;
                }
                var solarVecMiddle = new Vector3d(solarVecMiddleNative.x, solarVecMiddleNative.y, solarVecMiddleNative.z);
                vectorsMiddle.Add(solarVecMiddle);
                // Horizontal projection of the middle vector, made unit length, used both for
                // elevation and for North deviation.
                var solarVecMiddleMapped = new Vector3d(solarVecMiddle.X, solarVecMiddle.Y, 0);
                solarVecMiddleMapped.Unitize();
                // Signed angle to [0, PI].
                var elevationAngle = Math.Acos(solarVecMiddle * solarVecMiddleMapped);
                // Sign correction, such as to respect [-PI, PI].
                if (solarVecMiddle.Z < 0)
                {
                    elevationAngle *= -1;
                }
                elevationAngles.Add(elevationAngle);

                // Unsigned, in [0, PI] from Math.Acos: a sun direction 90 degrees to either side
                // of North gives PI/2 either way.
                var northDeviation = Math.Acos(northUnit * solarVecMiddleMapped);
                northDeviations.Add(northDeviation);

                uint millisEnd = (uint)Math.Round(intervalEnd * HOUR_MILLIS_MAX);
                Vec3 solarVecEndNative;
                if (UltralightBindings.ultralight_solar_vector_for_location_and_date(&solarVecEndNative, (float)latitude, (float)longitude, (ushort)day, (ushort)month, (ushort)year, millisEnd, tz, (float)northAngleRad, null, 0) != 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error!");
                    return;
                }
                var solarVecEnd = new Vector3d(solarVecEndNative.x, solarVecEndNative.y, solarVecEndNative.z);
                vectorsEnd.Add(solarVecEnd);
            }

            // The six lists are written together only after every interval succeeded, all in the
            // same interval order.
            DA.SetDataList(OUT_PARAM_VECTORS_START, vectorsStart);
            DA.SetDataList(OUT_PARAM_VECTORS_MIDDLE, vectorsMiddle);
            DA.SetDataList(OUT_PARAM_VECTORS_END, vectorsEnd);
            DA.SetDataList(OUT_PARAM_INTERVALS, intervals);
            DA.SetDataList(OUT_PARAM_ELEVATION_ANGLES, elevationAngles);
            DA.SetDataList(OUT_PARAM_NORTH_DEVIATIONS, northDeviations);
        }
    }
}
