/*
 * Grasshopper component that takes two colours and outputs a GH_Spec_ColorInterval built from
 * them, From first and To second. A failed read of either input gives a warning and sets no
 * output, while a null colour gives an error and a null output.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Linq;

namespace Ultralight
{
    public class GH_Spec_ConstructColorInterval : GH_Component
    {
        /// <summary>
        /// Inputs
        /// </summary>
        private const int PARAM_IN_COLOUR_FROM = 0;
        /// <summary>
        /// Indices follow the order in which RegisterInputParams adds the parameters.
        /// </summary>
        private const int PARAM_IN_COLOUR_TO = 1;

        /// <summary>
        /// Outputs
        /// </summary>
        private const int PARAM_OUT_COLOUR_INTERVAL = 0;

        /// <summary>
        /// Places the component in the Geometry panel of the tab named from Config values and shows
        /// the version hint.
        /// </summary>
        public GH_Spec_ConstructColorInterval()
          : base("Colour Interval", "ColInt",
              "Construct a Colour Interval.",
              Config.Company + " " + Config.Title, "Geometry")
        {
            Message = Config.VersionHint;
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddColourParameter("From", "F", "Colour at the beginning of the interval.", GH_ParamAccess.item);
            pManager.AddColourParameter("To", "T", "Colour at the end of the interval.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The output uses the custom GH_Spec_ColorIntervalParameter rather than a built-in
            // parameter type.
            pManager.AddParameter(new GH_Spec_ColorIntervalParameter(), "Colour Interval", "CI", "Colour Interval.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Nullable colours start as null so that an unset value can be told apart from any
            // real colour after GetData.
            Color? ghFromColor = null;

            if (!DA.GetData(PARAM_IN_COLOUR_FROM, ref ghFromColor))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect the From Colour.");
                return;
            }

            Color? ghToColor = null;

            if (!DA.GetData(PARAM_IN_COLOUR_TO, ref ghToColor))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect the To Colour.");
                return;
            }

            // Unlike read failures, null colours clear the output explicitly and are reported as
            // errors.
            if (null == ghFromColor)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "From Colour is null.");
                DA.SetData(PARAM_OUT_COLOUR_INTERVAL, null);
                return;
            }

            if (null == ghToColor)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "To Colour is null.");
                DA.SetData(PARAM_OUT_COLOUR_INTERVAL, null);
                return;
            }

            // Value unwraps the nullables, which the checks above guarantee are set.
            DA.SetData(PARAM_OUT_COLOUR_INTERVAL, new GH_Spec_ColorInterval(ghFromColor.Value, ghToColor.Value));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_ConstructColorInterval;

        /// <summary>
        /// Grasshopper matches saved instances to this class by this GUID, so it has to stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("50b785b7-baa6-4f4a-9670-d096589cb9f0");
    }
}
