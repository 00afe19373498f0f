/*
 * Declares a Grasshopper persistent parameter holding apartment-level direct sunlight results,
 * kept off the toolbar by hidden exposure. Both prompt overrides accept at once, with an empty
 * list or a freshly constructed value. The viewport preview methods pass straight through to the
 * base class's Preview_ helpers.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Des_EN_DsResultsApartmentParameter : GH_PersistentParam<GH_Des_EN_DsResultsApartment>, IGH_PreviewObject
    {
        public GH_Des_EN_DsResultsApartmentParameter()
          : base("DS Apartment Results", "DSAptRes",
              "Direct Sunlight evaluation results for Apartment.",
              Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Des_EN_DsResultsApartmentParameter;

        /// <summary>
        /// Fixed identifier by which Grasshopper matches saved definitions to this parameter, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("ffe3f2e3-bfc6-4cdf-b4bd-7186f3ae5a20");

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Des_EN_DsResultsApartment> values)
        {
            values = new List<GH_Des_EN_DsResultsApartment>();
            return GH_GetterResult.accept;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Des_EN_DsResultsApartment value)
        {
            value = new GH_Des_EN_DsResultsApartment();
            return GH_GetterResult.accept;
        }

        /// <summary>
        /// Plain auto-property backing the IGH_PreviewObject preview toggle.
        /// </summary>
        public bool Hidden { get; set; }

        public bool IsPreviewCapable => true;

        public BoundingBox ClippingBox => Preview_ComputeClippingBox();

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            Preview_DrawWires(args);
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            Preview_DrawMeshes(args);
        }
    }
}
