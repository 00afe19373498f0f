/*
 * Turns a tree of direct-sunlight sensor results into a tree of hour values with the same branch
 * paths and item order. Each result's millisecond total is divided down to hours. A null result
 * raises an error message and produces a null output item in its place.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

namespace Ultralight
{
    public class GH_Spec_DsSensorToHours : GH_Component
    {
        #region Parameter indices
        /// <summary>
        /// Input and output indices follow the order in which the parameters are registered below.
        /// </summary>
        const int IN_PARAM_SENSOR_RESULTS = 0;

        const int OUT_PARAM_HOURS = 0;
        #endregion

        #region Constructor
        public GH_Spec_DsSensorToHours() :
            base(
                "DS Sensor Results to Hours",
                "SenToHrs",
                "Convert Direct Sunlight Sensor Results to a number of hours of Direct Sunlight per day.",
                Config.Company + " " + Config.Title,
                "Direct Sunlight"
                ) { Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint; }
        #endregion

        #region Component Properties
        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DsSensorToHours;

        public override Guid ComponentGuid => new Guid("ce1e660f-de5d-4a0e-ad65-42b79d7d7c77");
        #endregion

        #region Handled I/O
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH_Spec_DsResultsSensorParameter(),
                "DS Sensor Results", "DSSenRes",
                "Direct Sunlight Results for provided positions in the individual sensors.",
                GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Direct Sunlight Hours", "DSHrs", 
                "Number of hours of Direct Sunlight per day.", 
                GH_ParamAccess.tree);
        }
        #endregion

        #region SolveInstance
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Grasshopper.Kernel.Data.GH_Structure<GH_Spec_DsResultsSensor> sensorResults;
            if (!DA.GetDataTree(IN_PARAM_SENSOR_RESULTS, out sensorResults))
                return;

            Grasshopper.DataTree<Grasshopper.Kernel.Types.GH_Number> hoursTree = new Grasshopper.DataTree<Grasshopper.Kernel.Types.GH_Number>();
            for (int i = 0; i < sensorResults.Paths.Count; i += 1)
            {
                Grasshopper.Kernel.Data.GH_Path path = sensorResults.Paths[i];
                // The path is created before its items are read, so a branch with no results still
                // appears in the output as an empty branch.
                hoursTree.EnsurePath(path);
                List<GH_Spec_DsResultsSensor> branchResults = sensorResults.Branches[i];
                for (int j = 0; j < branchResults.Count; j += 1)
                {
                    GH_Spec_DsResultsSensor result = branchResults[j];
                    // Adding null instead of skipping keeps every later item at the same index as
                    // its input, so output items stay paired with the sensors they came from.
                    if (result == null)
                    { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Found null DS Sensor Results."); hoursTree.Add(null, path); continue; }
                    // The stored total is in milliseconds, divided by 1000, 60 and 60 in turn. For
                    // example, 9,000,000 ms gives 9000 s, then 150 min, then 2.5 hours. The cast
                    // to double comes first, so the divisions are not done in integer arithmetic.
                    double hours = (double)result.Sensor.millis / 1000.0 / 60.0 / 60.0;
                    hoursTree.Add(new Grasshopper.Kernel.Types.GH_Number(hours), path);
                }
            }

            DA.SetDataTree(OUT_PARAM_HOURS, hoursTree);
        }
        #endregion
    }
}
