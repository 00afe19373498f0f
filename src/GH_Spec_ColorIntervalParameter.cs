/*
 * Carries colour interval objects as a Grasshopper parameter in the fourth toolbar group. Values
 * are set only through wires, because both Rhino prompts cancel. Previews and the clipping box are
 * handled by the base parameter's standard routines, and the preview members sit partly outside
 * the region named for them.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Display;

namespace Ultralight
{
    public class GH_Spec_ColorIntervalParameter : GH_PersistentParam<GH_Spec_ColorInterval>, IGH_PreviewObject
    {

        /// <summary>
        /// Tab name from Config.Company and Config.Title; subcategory "Parameters".
        /// </summary>
        public GH_Spec_ColorIntervalParameter() : base(
			"Colour Interval", "CI",
			"Contains a collection of " + Config.Title + " Colour Intervals." ,
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure
        {
            // Places the parameter in the fourth exposure group of the toolbar.
            get { return GH_Exposure.quarternary; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_Spec_ColorIntervalParameter; }
        }

        public override Guid ComponentGuid
        {
            // Fixed id by which saved definitions find this parameter type.
            get { return new Guid("037ABD36-5AD6-419E-85AB-132A040E44B6"); }
        }

        /// <summary>
        /// Computed anew on every read by the base routine.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox => Preview_ComputeClippingBox();

        public void DrawViewportWires(IGH_PreviewArgs args) {
            Preview_DrawWires( args );
        }

        public void DrawViewportMeshes( IGH_PreviewArgs args ) {
            Preview_DrawMeshes( args );
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable {get { return true; }}

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Spec_ColorInterval> values)
        {
            // Empty list and cancel, so nothing is taken from Rhino.
            values = new List<GH_Spec_ColorInterval>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Spec_ColorInterval value)
        {
            value = new GH_Spec_ColorInterval();
            return GH_GetterResult.cancel;
        }
        #endregion
        
    }
}
