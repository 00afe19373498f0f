/*
 * Grasshopper component that combines several direct-sunlight sensor results into one by a chosen
 * Min or Max blend. It rejects inputs whose location, time zone, date or north angle differ from
 * those of the first result. It then copies the sensors into one array and passes it to the native
 * blend call together with an error buffer. The blended sensor is wrapped as a new result that
 * carries the inputs' shared conditions.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ultralight
{
    public class GH_Spec_DsSensorOverlay : GH_Component
    {
        private const int IN_PARAM_SENSOR_RESULTS = 0;
        private const int IN_PARAM_BLEND_FUNCTION = 1;

        private const int OUT_PARAM_SENSOR_RESULTS = 0;

        public GH_Spec_DsSensorOverlay()
            : base(
                name: "Overlay DS Sensor Results",
                nickname: "Overlay",
                description: "Blend two or more DS Sensor Results into one.",
                category: Config.Company + " " + Config.Title,
                subCategory: "Direct Sunlight"
            )
        {
            this.Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DsSensorOverlay;

        public override Guid ComponentGuid => new Guid("d25538bb-7603-4abf-afd0-03bb8ee30760");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "DS Sensor Results",
                nickname: "DSSenRes",
                description: "Direct Sunlight results for provided positions in the individual sensors.",
                access: GH_ParamAccess.list
            );

            // Min is the default blend.
            pManager.AddIntegerParameter(
                name: "Blend Function",
                nickname: "Blend",
                description: "The function used to blend the sensor data:\n\n0 = Min\n1 = Max",
                access: GH_ParamAccess.item,
                defaultValue: (int)DsSensorBlendFunction.Min);

            var param = pManager[IN_PARAM_BLEND_FUNCTION] as Grasshopper.Kernel.Parameters.Param_Integer;
            // Named values label 0 and 1 so the function can be picked by name on the input.
            param.AddNamedValue("Min", (int)DsSensorBlendFunction.Min);
            param.AddNamedValue("Max", (int)DsSensorBlendFunction.Max);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "Blended DS Sensor Results",
                nickname: "BlendedDSSenRes",
                description: "Blended DS Sensor Result. Has Sunlight Hours of the input DS Sensor Results blended with the selected function. Its position is the center of the inputs' bounding box.",
                access: GH_ParamAccess.item
            );
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            var sensorResults = new List<GH_Spec_DsResultsSensor>();
            if (!DA.GetDataList(IN_PARAM_SENSOR_RESULTS, sensorResults))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect the Sensor Results.");
                return;
            }

            // An empty list ends the solve with no message and no output.
            if (sensorResults.Count == 0)
            {
                return;
            }

            if (sensorResults.Any(s => s == null))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor results are null.");
                return;
            }

            // all inputs must share the conditions of the first one

            float latitude = sensorResults[0].Latitude;
            float longitude = sensorResults[0].Longitude;
            int timeZone = sensorResults[0].TimeZone;
            ushort day = sensorResults[0].Day;
            ushort month = sensorResults[0].Month;
            ushort year = sensorResults[0].Year;
            float northAngle = sensorResults[0].NorthAngle;

            // The comparison is exact, so results whose values differ only by rounding are still
            // rejected.
            if (sensorResults.Any(s =>
                s.Latitude != latitude
                || s.Longitude != longitude
                || s.TimeZone != timeZone
                || s.Day != day
                || s.Month != month
                || s.Year != year
                || s.NorthAngle != northAngle))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor results can not be overlaid (e.g. have different lat/lng or time zone).");
                return;
            }

            int blendFunctionValue = 0;
            if (!DA.GetData(IN_PARAM_BLEND_FUNCTION, ref blendFunctionValue))
            {
                // A missing blend value returns without a message.
                return;
            }

            // Casting to uint turns a negative value into a large number that is not a defined
            // member, so it also fails here; for example, -1 becomes 4294967295.
            if (!Enum.IsDefined(typeof(DsSensorBlendFunction), (uint)blendFunctionValue))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Blend Function. Must be either 0 (Min) or 1 (Max)");
                return;
            }

            var blendFunction = (DsSensorBlendFunction)(uint)blendFunctionValue;

            // The sensors are copied into a contiguous array so the native function can read all
            // of them through one pointer.
            var sensors = new DsSensor[sensorResults.Count];
            for (int i = 0; i < sensorResults.Count; ++i)
            {
                sensors[i] = sensorResults[i].Sensor;
            }

            var blendedSensor = default(DsSensor);
            var errorBuffer = new byte[8192];
            // fixed pins the array and the buffer so their addresses stay valid during the native
            // call; the pointers must not be used outside this block.
            fixed (DsSensor* sensorsPtr = sensors)
            fixed (byte* errorBufferPtr = errorBuffer)
            {
                // Passes the input count, the slot that receives the blended sensor, the blend
                // function and the buffer capacity. A nonzero return means failure, and its
                // message is read from the buffer as UTF-8 and echoed to the Rhino command line.
                if ((uint)UltralightBindings.ultralight_blend_ds_sensors(sensorsPtr, (nuint)sensors.Length, &blendedSensor, blendFunction, errorBufferPtr, (nuint)errorBuffer.Length) != 0)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    Rhino.RhinoApp.WriteLine(Encoding.UTF8.GetString(errorBuffer));
                    return;
                }
            }

            // Conditions come from the first input, which the earlier check showed every input
            // shares.
            var blendedResult = new GH_Spec_DsResultsSensor(blendedSensor, latitude, longitude, timeZone, day, month, year, northAngle);
            DA.SetData(OUT_PARAM_SENSOR_RESULTS, blendedResult);
        }
    }
}
