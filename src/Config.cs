/*
 * Holds tolerance and colour constants used elsewhere in the plugin and builds display strings
 * from the executing assembly's own attributes. A private static field's initializer calls a
 * method that prints a "Loaded" line to the Rhino command line, so the message is written during
 * type initialization of Config. Company, Title and Version reload the assembly and scan its
 * attributes on every get, and VersionHint joins the three with single spaces.
 */
using System;
using System.Drawing;
using System.Reflection;

using Rhino;

namespace Ultralight
{
    internal class Config
    {
        /// <summary>
        /// Tolerance used by the solar vector component to test that the North vector has no Z
        /// component and that its X and Y are not both near zero.
        /// </summary>
        internal const double Epsilon = 1.1920929e-07;
        internal const double PlanarityThreshold = 0.001;

        /// <summary>
        /// Four colours running from red through orange and yellow-green to green, so a level used
        /// as an index must be 0 to 3.
        /// </summary>
        internal static readonly Color[] ColorBySatisfactionLevel = new Color[]
        {
            Color.FromArgb(255, 255, 0, 0),
            Color.FromArgb(255, 255, 128, 0),
            Color.FromArgb(255, 128, 255, 0),
            Color.FromArgb(255, 0, 255, 0),
        };

        public static string UltralightForDesignersHint = "for Designers";
        public static string UltralightForSpecialistsHint = "for Specialists";
        public static string UltralightForDesignersTabPrefix = "DES";
        public static string UltralightForSpecialistsTabPrefix = "SPEC";

        /// <summary>
        /// Exists only for its initializer's side effect; the stored value is always an empty
        /// string.
        /// </summary>
        private static string _printVersionAndBuildCommitHack = _printVersionAndBuildCommit();

        private static string _printVersionAndBuildCommit()
        {
            if (AssemblyInfo.BuildCommit.Length > 0)
            {
                RhinoApp.WriteLine("Loaded " + VersionHint + " (" + AssemblyInfo.BuildCommit + ")");
            }
            else
            {
                RhinoApp.WriteLine("Loaded " + VersionHint);
            }
            return "";
        }

        internal static string Company
        {
            get
            {
                string company = "";
                foreach (object attribute in Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true))
                {
                    if (attribute is AssemblyCompanyAttribute companyAttribute)
                    {
                        company = companyAttribute.Company;
                        break;
                    }
                }
                return company;
            }
        }

        internal static string Title
        {
            get
            {
                string title = "";
                foreach (object attribute in Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true))
                {
                    if (attribute is AssemblyTitleAttribute titleAttribute)
                    {
                        title = titleAttribute.Title;
                        break;
                    }
                }
                return title;
            }
        }

        internal static string Version
        {
            get
            {
                string version = "";
                foreach (object attribute in Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true))
                {
                    if (attribute is AssemblyFileVersionAttribute versionAttribute)
                    {
                        version += " " + versionAttribute.Version;
                        break;
                    }
                }
                if (AssemblyInfo.VersionInfo.Length > 0)
                {
                    version += "-" + AssemblyInfo.VersionInfo;
                }
                return version;
            }
        }

        internal static string VersionHint => Company + " " + Title + " " + Version;
    }
}
