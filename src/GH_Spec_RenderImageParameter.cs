/*
 * Carries rendered images as a Grasshopper parameter in the seventh toolbar group, with no preview
 * or baking. Images arrive only through wires, because both Rhino prompts cancel.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;

namespace Ultralight
{
    public class GH_Spec_RenderImageParameter : GH_PersistentParam<GH_Spec_RenderImage>
    {
        /// <summary>
        /// Tab from Config.Company and Config.Title; subcategory "Parameters".
        /// </summary>
        public GH_Spec_RenderImageParameter() : base(
            "Rendered Image", "RI",
            "Result of Rendering a Scene.",
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_RenderImageParameter;

        public override Guid ComponentGuid
        {
            // Saved definitions identify this parameter type by this fixed id.
            get { return new Guid( "4C05B115-5A72-4888-BB07-1A03CC4B3CD8" ); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Spec_RenderImage> values)
        {
            // Empty list and cancel: images cannot be picked from Rhino.
            values = new List<GH_Spec_RenderImage>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Spec_RenderImage value)
        {
            value = new GH_Spec_RenderImage();
            return GH_GetterResult.cancel;
        }
    }
}
