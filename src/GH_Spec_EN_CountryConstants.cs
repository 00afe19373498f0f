/*
 * Exposes one country's constants from the native Ultralight library as separate Grasshopper
 * outputs. Display names come from the Country enum's member names, with spaces inserted before
 * capitals. The same name list supplies the input's description text, its named values and the
 * range check. A valid index is cast to Country and handed to the native call, which fills a
 * CountryConstants struct. Each field of that struct is then written to its output. Position i in
 * the name list and the enum value i are treated as the same country throughout.
 */
using System;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Ultralight
{
    public class GH_Spec_EN_CountryConstants : GH_Component
    {
        #region Parameter indices
        /// <summary>
        /// The input index and output indices below must match the order in which the parameters
        /// are registered.
        /// </summary>
        const int IN_PARAM_COUNTRY_INDEX = 0;

        const int OUT_PARAM_NAME = 0;
        const int OUT_PARAM_LATITUDE = 1;
        const int OUT_PARAM_LONGITUDE = 2;
        const int OUT_PARAM_TIME_ZONE = 3;
        const int OUT_PARAM_ELEVATION = 4;
        const int OUT_PARAM_AZIMUTH = 5;
        const int OUT_PARAM_DF_100_LX = 6;
        const int OUT_PARAM_DF_300_LX = 7;
        const int OUT_PARAM_DF_500_LX = 8;
        const int OUT_PARAM_DF_750_LX = 9;
        #endregion

        /// <summary>
        /// The array is rebuilt on every access, and it is read many times during registration and
        /// solving. Every caller gets a new array, so changing one does not affect the others.
        /// </summary>
        internal string[] CountryNames
        {
            get
            {
                // The result is a separate array whose entries are replaced one by one below,
                // while the enum itself is left untouched.
                var result = System.Linq.Enumerable.ToArray(System.Enum.GetNames(typeof(Country)));
                for (int index = 0; index < result.Length; index += 1)
                {
                    string name = result[index];
                    // The scan starts at 1, so a leading capital gets no space. The position is
                    // read from the unmodified enum name, and the space is inserted into the copy.
                    // For a single interior capital, a name such as "NewLand" becomes "New Land".
                    for (int charIndex = 1; charIndex < result[index].Length; charIndex += 1)
                    {
                        if (char.IsUpper(result[index][charIndex]))
                            name = name.Insert(charIndex, " ");
                    }
                    result[index] = name;
                }
                return result;
            }
        }
        #region Constructor
        //
        // Create a new instance of this component.
        public GH_Spec_EN_CountryConstants() :
            base(
                "Country Constants",
                "Country",
                "Deconstruct Country into its associated constants from EN 17037:2018+A1:2021.",
                Config.Company + " " + Config.Title,
                "Country Specific"
                ) { Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint; }
        #endregion

        #region Component properties
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_EN_CountryConstants;

        public override Guid ComponentGuid => new Guid("42b5648b-8a65-4ba8-8df7-71e03928a21f");
        #endregion

        #region Inputs and outputs
        //
        // Register input parameters.
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Builds one "index = name" line per country so the input's tooltip doubles as a
            // lookup table.
            string description = "";
            for (int i = 0; i < CountryNames.Length; i += 1)
            {
                description += i + " = " + CountryNames[i] + "\n";
            }
            // Only the trailing newline left by the last entry is removed.
            description = description.TrimEnd('\n');
            // The default is Germany's enum value cast to int, so an unconnected input resolves to
            // that country.
            pManager.AddIntegerParameter("Country Index", "CountryIdx", "Index of the country to deconstruct [0 to 32].\n" + description, GH_ParamAccess.item, (int)Country.Germany);
            // The indexer returns the base parameter type. The cast is needed to reach
            // AddNamedValue, which lets the user pick a country by name from the input's menu.
            Grasshopper.Kernel.Parameters.Param_Integer countryIndex = pManager[IN_PARAM_COUNTRY_INDEX] as Param_Integer;

            for (int i = 0; i < CountryNames.Length; i += 1)
                countryIndex.AddNamedValue(CountryNames[i], i);
        }

        //
        // Register output parameters.
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(      "Country Name",             "Name",     "Name of the country.",                                                                                                                         GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Latitude",                 "LAT",      "Latitude of the country, based on its capital.\nUnits: radians.",                                                                              GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Longitude",                "LNG",      "Longitude of the country, based on its capital.\nUnits: radians.",                                                                             GH_ParamAccess.item);
            pManager.AddIntegerParameter(   "Time Zone",                "TZ",       "Time Zone of the country, not counting Daylight Savings Time.\nIn range [-12 to 11].",                                                         GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Minimum Elevation Angle",  "MEA",      "Minimum solar rays' elevation angle, for Direct Sunlight computation.\nUnits: radians.",                                                       GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Maximum Window Azimuth",   "MWA",      "Maximum window azimuth,for Direct Sunlight computation.\nUnits: radians.",                                                                     GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Daylight Factor 100lx",    "100",      "Daylight Factor required to achieve 100lx.",                                                                                                   GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Daylight Factor 300lx",    "300",      "Daylight Factor required to achieve 300lx.",                                                                                                   GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Daylight Factor 500lx",    "500",      "Daylight Factor required to achieve 500lx.",                                                                                                   GH_ParamAccess.item);
            pManager.AddNumberParameter(    "Daylight Factor 750lx",    "750",      "Daylight Factor required to achieve 750lx.",                                                                                                   GH_ParamAccess.item);
        }
        #endregion

        #region SolveInstance - the main CPU functionality
        //
        // This is the method that actually does the work.
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int countryIndex = 0;
            // If no value can be read, the solve stops with only a warning and sets no outputs.
            if (!DA.GetData(IN_PARAM_COUNTRY_INDEX, ref countryIndex))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Country Index."); return; }
            // The bound is the enum's member count, so only indices with a formatted name get
            // through. For example, with 33 names the valid range is 0 to 32.
            if (countryIndex < 0 || countryIndex >= CountryNames.Length)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The Country Index must be in range [0 to {CountryNames.Length - 1}]."); return; }
            // An unsafe block is needed to pass the address of the local struct. A stack local
            // needs no pinning.
            unsafe
            {
                CountryConstants countryConstants = new CountryConstants();

                // The native call fills the struct in place through the pointer. The fields read
                // below hold whatever it wrote.
                UltralightBindings.ultralight_country_constants((Country)countryIndex, &countryConstants);

                // The name output comes from the formatted managed names, not from the native
                // library.
                DA.SetData(OUT_PARAM_NAME, CountryNames[countryIndex]);
                DA.SetData(OUT_PARAM_LATITUDE, countryConstants.latitude);
                DA.SetData(OUT_PARAM_LONGITUDE, countryConstants.longitude);
                DA.SetData(OUT_PARAM_TIME_ZONE, countryConstants.time_zone);
                DA.SetData(OUT_PARAM_ELEVATION, countryConstants.min_elevation_angle);
                DA.SetData(OUT_PARAM_AZIMUTH, countryConstants.max_azimuth);
                DA.SetData(OUT_PARAM_DF_100_LX, countryConstants.df_100lx);
                DA.SetData(OUT_PARAM_DF_300_LX, countryConstants.df_300lx);
                DA.SetData(OUT_PARAM_DF_500_LX, countryConstants.df_500lx);
                DA.SetData(OUT_PARAM_DF_750_LX, countryConstants.df_750lx);
            }
        }
        #endregion
    }
}
