/*
 * Reports the three Direct Sunlight target levels supplied by the native Ultralight library. The
 * component takes no inputs. On each solve, it asks the native side to write three unsigned
 * millisecond totals into local variables. Each total is then converted to hours and written to
 * its output.
 */
using System;

using Grasshopper.Kernel;

namespace Ultralight
{
    public class GH_Spec_EN_DsTargetLevels : GH_Component
    {
        #region Parameter indices
        /// <summary>
        /// Output indices follow the order in which the three outputs are registered.
        /// </summary>
        const int OUT_PARAM_LOW = 0;
        const int OUT_PARAM_MEDIUM = 1;
        const int OUT_PARAM_HIGH = 2;
        #endregion

        #region Constructor
        public GH_Spec_EN_DsTargetLevels() :
            base(
                "Direct Sunlight Target Levels",
                "DirectSunlightTgt",
                "Get target levels (in hours) for Direct Sunlight simulation according to EN 17037:2018+A1:2021.",
                Config.Company + " " + Config.Title,
                "Direct Sunlight"
                ) { Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint; }
        #endregion

        #region Component properties
        public override GH_Exposure Exposure => GH_Exposure.quinary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_EN_DsTargetLevels;

        public override Guid ComponentGuid => new Guid("8287c947-02e2-4746-bec7-1b355217e221");
        #endregion

        #region Inputs and Outputs
        protected override void RegisterInputParams(GH_InputParamManager pManager) 
        {

        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Low", "Lo", "Number of hours for a room to satisfy the Low Direct Sunlight level.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Medium", "Med", "Number of hours for a room to satisfy the Medium Direct Sunlight level.", GH_ParamAccess.item);
            pManager.AddNumberParameter("High", "Hi", "Number of hours for a room to satisfy the High Direct Sunlight level.", GH_ParamAccess.item);
        }
        #endregion

        #region SolveInstance
        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            // The values start at zero, and the native call overwrites them through the pointers
            // passed to it.
            UInt32 low = 0, medium = 0, high = 0;
            UltralightBindings.ultralight_ds_target_levels(&low, &medium, &high);
            // 3,600,000 is the number of milliseconds in one hour. For example, 7,200,000 ms
            // becomes 2.0 hours. The conversion is done in single precision.
            DA.SetData(OUT_PARAM_LOW, (Single)low / 3600000.0f);
            DA.SetData(OUT_PARAM_MEDIUM, (Single)medium / 3600000.0f);
            DA.SetData(OUT_PARAM_HIGH, (Single)high / 3600000.0f);
        }
        #endregion
    }
}
