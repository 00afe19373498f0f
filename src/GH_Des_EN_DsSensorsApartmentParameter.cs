/*
 * Carries Direct Sunlight apartment sensor objects as a hidden Grasshopper parameter, the
 * apartment-level input to a Direct Sunlight evaluation. Values can reach it only through wires,
 * because both Rhino prompts cancel. Viewport preview and the clipping box are delegated directly
 * to the base parameter's standard routines, so nothing is cached here.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Display;

namespace Ultralight
{
    public class GH_Des_EN_DsSensorsApartmentParameter : GH_PersistentParam<GH_Des_EN_DsSensorsApartment>, IGH_PreviewObject
    {

        /// <summary>
        /// The category string is the ribbon tab built from Config.Company and Config.Title;
        /// "Parameters" is the subcategory.
        /// </summary>
        public GH_Des_EN_DsSensorsApartmentParameter() : base(
			"DS Apartment Sensors", "DSApt",
			"Direct Sunlight Apartment containing multiple DS Rooms with sensors." + "\n" +
            "Input for Direct Sunlight evaluation." ,
            Config.Company + " " + Config.Title, "Parameters")
        {
        }

        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps the parameter off the component toolbar.
            get { return GH_Exposure.hidden; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_Des_EN_DsSensorsApartmentParameter; }
        }

        public override Guid ComponentGuid
        {
            // Fixed identifier used by saved definitions to find this parameter type; changing it
            // breaks them.
            get { return new Guid("87AA1D2C-1828-4237-A72C-230860A3BD8F"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Des_EN_DsSensorsApartment> values)
        {
            // Assigns an empty list and returns cancel, so choosing values from Rhino stores
            // nothing.
            values = new List<GH_Des_EN_DsSensorsApartment>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Des_EN_DsSensorsApartment value)
        {
            value = new GH_Des_EN_DsSensorsApartment();
            return GH_GetterResult.cancel;
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable {get { return true; }}

        /// <summary>
        /// Recomputed on every read by the base routine.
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
