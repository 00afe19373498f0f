/*
 * Carries satisfaction level values as a hidden Grasshopper parameter with no viewport preview and
 * no baking. They can be set only through wires, because both Rhino prompts cancel. Each value
 * applies to Daylight Factor results per sensor and to Direct Sunlight results per apartment, room
 * and window.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Display;

namespace Ultralight
{
    public class GH_Des_EN_SatisfactionLevelParameter : GH_PersistentParam<GH_Des_EN_SatisfactionLevel>
    {

        /// <summary>
        /// The tab name joins Config.Company and Config.Title; the subcategory is "Parameters".
        /// </summary>
        public GH_Des_EN_SatisfactionLevelParameter() : base(
			"Satisfaction Level", "Satis",
			"Satisfaction Level according to EN 17037:2018+A1:2021 applicable to Daylight Factor results per sensor and"
            + " " + "Direct Sunlight results per apartment, room and window." ,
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
            get { return Properties.Icon_GH_Des_EN_SatisfactionLevelParameter; }
        }

        public override Guid ComponentGuid
        {
            // Fixed id that saved definitions use to find this parameter type.
            get { return new Guid("F3D02827-AE30-430D-884A-BA0EAB9D8DD6"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Des_EN_SatisfactionLevel> values)
        {
            // Assigns an empty list and cancels, so picking from Rhino stores nothing.
            values = new List<GH_Des_EN_SatisfactionLevel>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Des_EN_SatisfactionLevel value)
        {
            value = new GH_Des_EN_SatisfactionLevel();
            return GH_GetterResult.cancel;
        }
    }
}
