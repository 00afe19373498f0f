/*
 * Grasshopper component that unpacks one direct-sunlight sensor result into separate outputs.
 * These are the sensor position and planar normal, the sunlit duration in hours, the satisfaction
 * level, the location and date the result belongs to, a north vector, and the lit and shaded
 * preview meshes. It reads fields of the result and its sensor, converts them to Rhino and
 * Grasshopper types, and sets each output once. The only computation is unit and angle conversion.
 * A missing, null or invalid input raises an error and leaves all outputs empty.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    public class GH_Spec_DsResultsSensorDeconstruct : GH_Component
    {
        /// <summary>
        /// Index of the single input, matching RegisterInputParams.
        /// </summary>
        private const int IN_PARAM_DS_SENSOR = 0;

        /// <summary>
        /// Output indices follow the order of the Add calls in RegisterOutputParams, so inserting
        /// an output means renumbering every later constant.
        /// </summary>
        private const int OUT_PARAM_POSITION = 0;
        private const int OUT_PARAM_NORMAL = 1;
        private const int OUT_PARAM_HOURS = 2;
        private const int OUT_PARAM_SATISFACTION = 3;
        private const int OUT_PARAM_LATITUDE = 4;
        private const int OUT_PARAM_LONGITUDE = 5;
        private const int OUT_PARAM_TIMEZONE = 6;
        private const int OUT_PARAM_DAY = 7;
        private const int OUT_PARAM_MONTH = 8;
        private const int OUT_PARAM_YEAR = 9;
        private const int OUT_PARAM_NORTH_VECTOR = 10;
        private const int OUT_PARAM_LIT_MESH = 11;
        private const int OUT_PARAM_SHADED_MESH = 12;

        public GH_Spec_DsResultsSensorDeconstruct()
            : base(
                name: "Deconstruct DS Sensor Result",
                nickname: "DeconDSSensor",
                description: "Deconstructs a DS Sensor Result into the input conditions and result fan geometry.",
                category: Config.Company + " " + Config.Title,
                subCategory: "Direct Sunlight"
            )
        {
            this.Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DsSensorDeconstruct;

        /// <summary>
        /// Grasshopper uses this GUID to restore the component from saved files; changing it breaks
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("77dd7421-cd5a-4e6c-b4db-c48887ec8cf9");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Uses the same sensor-result parameter type that the mask and overlay components
            // output, so their results can be wired in directly.
            pManager.AddParameter(
                param: new GH_Spec_DsResultsSensorParameter(),
                name: "DS Sensor Result",
                nickname: "DSSensor",
                description: "DS Sensor Result to deconstruct",
                access: GH_ParamAccess.item
            );
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter(
                name: "Position",
                nickname: "Pos",
                description: "Position of the sensor",
                access: GH_ParamAccess.item
            );
            pManager.AddVectorParameter(
                name: "Normal",
                nickname: "Nor",
                description: "Normal vector of the sensor (planar)",
                access: GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                name: "Hours",
                nickname: "Hrs",
                description: "Hours of direct sunlight",
                access: GH_ParamAccess.item
            );
            // Wrapped in SolveInstance as GH_Des_EN_SatisfactionLevel, the goo type this parameter
            // holds.
            pManager.AddParameter(
                param: new GH_Des_EN_SatisfactionLevelParameter(),
                name: "Satisfaction Level",
                nickname: "Sat",
                description: "Satisfaction level according to EN 17037 (Insufficient, Low, Medium, High)",
                access: GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                name: "Latitude",
                nickname: "Lat",
                description: "Latitude of the location",
                access: GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                name: "Longitude",
                nickname: "Lon",
                description: "Longitude of the location",
                access: GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                name: "Time Zone",
                nickname: "TZ",
                description: "Time zone offset in hours",
                access: GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                name: "Day",
                nickname: "Day",
                description: "Day of the month",
                access: GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                name: "Month",
                nickname: "Mon",
                description: "Month of the year",
                access: GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                name: "Year",
                nickname: "Year",
                description: "Year",
                access: GH_ParamAccess.item
            );
            // Not stored in the result; SolveInstance derives it from the stored north angle.
            pManager.AddVectorParameter(
                name: "North Vector",
                nickname: "North",
                description: "Vector pointing north",
                access: GH_ParamAccess.item
            );

            // Both meshes are taken as they are from the result's PreviewMeshes.
            pManager.AddMeshParameter(
                name: "Lit Mesh",
                nickname: "Lit",
                description: "Mesh representing the lit part of the sensor fan",
                access: GH_ParamAccess.item
            );
            pManager.AddMeshParameter(
                name: "Shaded Mesh",
                nickname: "Shaded",
                description: "Mesh representing the shaded part of the sensor fan",
                access: GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Spec_DsResultsSensor sensorResult = null;
            // The order of the checks matters: the null test short-circuits before IsValid is
            // read.
            if (!DA.GetData(IN_PARAM_DS_SENSOR, ref sensorResult) || sensorResult == null ||  !sensorResult.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid DS Sensor Result input");
                return;
            }

            // Sensor coordinates are copied component by component into Rhino's double-based
            // point.
            var sensorPosition = new Point3d(sensorResult.Sensor.position.x, sensorResult.Sensor.position.y, sensorResult.Sensor.position.z);
            // The sensor stores its normal as a planar direction, so Z is set to zero.
            var normal = new Vector3d(sensorResult.Sensor.normal_planar.x, sensorResult.Sensor.normal_planar.y, 0.0f);
            // The sensor stores sunlit time in milliseconds; dividing by 1000, 60 and 60 gives
            // hours. For example, 9,000,000 ms becomes 2.5 h.
            var hours = sensorResult.Sensor.millis / 1000.0 / 60.0 / 60.0;

            // NorthAngle is in radians and rotates the +Y axis counterclockwise in the XY plane: 0
            // gives (0, 1, 0) and PI/2 gives (-1, 0, 0).
            var northVector = new Vector3d(-Math.Sin(sensorResult.NorthAngle), Math.Cos(sensorResult.NorthAngle), 0.0f);


            DA.SetData(OUT_PARAM_POSITION, new GH_Point(sensorPosition));
            DA.SetData(OUT_PARAM_NORMAL, new GH_Vector(normal));
            DA.SetData(OUT_PARAM_HOURS, new GH_Number(hours));
            // The sensor's raw satisfaction level is wrapped in the goo type that matches the
            // output parameter.
            DA.SetData(OUT_PARAM_SATISFACTION, new GH_Des_EN_SatisfactionLevel(sensorResult.Sensor.satisfaction_level));
            DA.SetData(OUT_PARAM_LATITUDE, new GH_Number(sensorResult.Latitude));
            DA.SetData(OUT_PARAM_LONGITUDE, new GH_Number(sensorResult.Longitude));
            DA.SetData(OUT_PARAM_TIMEZONE, new GH_Integer(sensorResult.TimeZone));
            DA.SetData(OUT_PARAM_DAY, new GH_Integer(sensorResult.Day));
            DA.SetData(OUT_PARAM_MONTH, new GH_Integer(sensorResult.Month));
            DA.SetData(OUT_PARAM_YEAR, new GH_Integer(sensorResult.Year));
            DA.SetData(OUT_PARAM_NORTH_VECTOR, new GH_Vector(northVector));


            DA.SetData(OUT_PARAM_LIT_MESH, new GH_Mesh(sensorResult.PreviewMeshes.Lit));
            DA.SetData(OUT_PARAM_SHADED_MESH, new GH_Mesh(sensorResult.PreviewMeshes.Shaded));
        }
    }
}
