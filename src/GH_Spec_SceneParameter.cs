/*
 * Carries raytracing scene objects as a Grasshopper parameter in the fifth toolbar group. The same
 * scene type is used for Direct Sunlight, Daylight Factor and Rendering. Values arrive only
 * through wires, because both Rhino prompts cancel. Mesh and wire preview and the clipping box all
 * go through the base parameter's standard routines.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;

namespace Ultralight
{
    public class GH_Spec_SceneParameter : GH_PersistentParam<GH_Spec_Scene>, IGH_PreviewObject
    {
        /// <summary>
        /// Tab name from Config.Company and Config.Title; subcategory "Parameters".
        /// </summary>
        public GH_Spec_SceneParameter() : base(
			"Scene", "Scene",
			"A Scene for raytracing (Direct Sunlight, Daylight Factor and Rendering)." ,
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure
        {
            // Fifth exposure group of the toolbar.
            get { return GH_Exposure.quinary; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_Spec_SceneParameter; }
        }

        public override Guid ComponentGuid
        {
            // Fixed id by which saved definitions locate this parameter type.
            get { return new Guid("4D17BA32-6ED6-44DA-B935-E4DB7EBAF4E6"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Spec_Scene> values)
        {
            // Assigns an empty list and cancels, so no scene can be set from Rhino.
            values = new List<GH_Spec_Scene>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Spec_Scene value)
        {
            value = new GH_Spec_Scene();
            return GH_GetterResult.cancel;
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable {get { return true; }}

        /// <summary>
        /// Recomputed by the base routine each time it is read.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox { get { return Preview_ComputeClippingBox(); } }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            Preview_DrawMeshes( args );
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            Preview_DrawWires( args );
        }
        #endregion
        
    }
}
