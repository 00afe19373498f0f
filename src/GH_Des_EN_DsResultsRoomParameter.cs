/*
 * Grasshopper persistent parameter for room-level direct sunlight results, with hidden exposure so
 * it is absent from the toolbar. Prompting never asks the user: the plural prompt yields an empty
 * list and the singular one a new default value, both accepted. Preview drawing and the clipping
 * box come from the base class's Preview_ helpers.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Des_EN_DsResultsRoomParameter : GH_PersistentParam<GH_Des_EN_DsResultsRoom>, IGH_PreviewObject
    {
        public GH_Des_EN_DsResultsRoomParameter()
          : base("DS Room Results", "DSRoomRes",
              "Direct Sunlight evaluation results for Room.",
              Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Des_EN_DsResultsRoomParameter;

        /// <summary>
        /// Must stay constant, as saved Grasshopper files refer to this parameter by it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c53472b2-fe77-4ce5-bfeb-43e8c631ddee");

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Des_EN_DsResultsRoom> values)
        {
            values = new List<GH_Des_EN_DsResultsRoom>();
            return GH_GetterResult.accept;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Des_EN_DsResultsRoom value)
        {
            value = new GH_Des_EN_DsResultsRoom();
            return GH_GetterResult.accept;
        }

        public bool Hidden { get; set; }

        public bool IsPreviewCapable => true;

        /// <summary>
        /// Recomputed by the base class from the current data each time it is read.
        /// </summary>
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
