/*
 * Carries scene geometry, meaning geometry with an applied material, as a Grasshopper parameter
 * shown in the primary toolbar section. Values arrive only through wires, because both Rhino
 * prompts cancel. Mesh and wire preview and the clipping box are delegated to the base parameter's
 * standard routines.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Display;

namespace Ultralight
{
    public class GH_SceneGeometryParameter : GH_PersistentParam<GH_SceneGeometry>, IGH_PreviewObject
    {

        /// <summary>
        /// The tab joins Config.Company and Config.Title, with "Parameters" as subcategory.
        /// </summary>
        public GH_SceneGeometryParameter() : base(
			"Scene Geometry", "SG",
			"Geometry with an applied Material for Daylight Factor and Direct Sunlight evaluation and for Rendering."  ,
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure
        {
            // Primary exposure places it in the first group of the toolbar panel.
            get { return GH_Exposure.primary; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_SceneGeometryParameter; }
        }

        public override Guid ComponentGuid
        {
            // Saved definitions refer to this parameter type by this id, so it must stay fixed.
            get { return new Guid("63C6DF43-5E09-408D-9C86-017E415E7C2D"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_SceneGeometry> values)
        {
            // Empty list plus cancel: no geometry can be picked from Rhino here.
            values = new List<GH_SceneGeometry>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_SceneGeometry value)
        {
            value = new GH_SceneGeometry();
            return GH_GetterResult.cancel;
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable {get { return true; }}

        /// <summary>
        /// Recomputed by the base routine on every read.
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
