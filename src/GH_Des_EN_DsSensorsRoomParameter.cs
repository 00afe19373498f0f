/*
 * Carries Direct Sunlight room sensor objects as a hidden Grasshopper parameter, used as input to
 * a Direct Sunlight evaluation. Values can only arrive through wires, because both Rhino prompts
 * cancel. Preview drawing and the clipping box are passed straight to the base parameter's
 * standard routines, without any caching in this class.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Display;

namespace Ultralight
{
    public class GH_Des_EN_DsSensorsRoomParameter : GH_PersistentParam<GH_Des_EN_DsSensorsRoom>, IGH_PreviewObject
    {

        /// <summary>
        /// Category is the ribbon tab made from Config.Company and Config.Title, with "Parameters"
        /// as subcategory.
        /// </summary>
        public GH_Des_EN_DsSensorsRoomParameter() : base(
			"DS Room Sensors", "DSRoom",
			"Direct Sunlight Room containing multiple window sensor positions and normals." + "\n" +
            "Input for Direct Sunlight evaluation." ,
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps it off the toolbar.
            get { return GH_Exposure.hidden; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_Des_EN_DsSensorsRoomParameter; }
        }

        public override Guid ComponentGuid
        {
            // Saved definitions locate this parameter type by this id, so it has to stay fixed.
            get { return new Guid("30B122B8-AE71-4F94-B7B0-0657BC74F79D"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Des_EN_DsSensorsRoom> values)
        {
            // An empty list and cancel: nothing can be set from Rhino.
            values = new List<GH_Des_EN_DsSensorsRoom>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Des_EN_DsSensorsRoom value)
        {
            value = new GH_Des_EN_DsSensorsRoom();
            return GH_GetterResult.cancel;
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable {get { return true; }}

        /// <summary>
        /// Computed afresh on each read by the base routine.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox { get { return Preview_ComputeClippingBox(); } }

        public void DrawViewportWires(IGH_PreviewArgs args) {
            Preview_DrawWires( args );
        }

        public void DrawViewportMeshes( IGH_PreviewArgs args ) {
            Preview_DrawMeshes( args );
        }
        #endregion
        
    }
}
