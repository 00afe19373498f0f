/*
 * Grasshopper component that, for each window normal, keeps the hour intervals whose paired solar
 * vector is high enough above the horizon and points within a set horizontal angle of that normal.
 * Inputs are checked first, and any failed fetch or out-of-range value adds a runtime message and
 * returns before any output is set. The elevation tests and horizontal projections depend only on
 * the sun, so they are computed once into two arrays indexed like the solar list. Each normal is
 * then flattened, unitized and compared by dot product against those cached projections. The
 * result is one output branch per normal, holding the passing intervals and one boolean per solar
 * vector.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Ultralight
{
    public class GH_Spec_DsIntervalFilter : GH_Component
    {
        /// <summary>
        /// Input indices must match the order in which RegisterInputParams adds the parameters;
        /// reordering either side reads the wrong input without any error.
        /// </summary>
        private const int PARAM_IN_SOLAR_VECTORS = 0;
        private const int PARAM_IN_HOUR_INTERVALS = 1;
        private const int PARAM_IN_WINDOW_NORMALS = 2;
        private const int PARAM_IN_MIN_ELEVATION_ANGLE = 3;
        private const int PARAM_IN_MAX_WINDOW_DEVIATION_ANGLE = 4;

        /// <summary>
        /// Output indices are tied in the same way to the order of the calls in
        /// RegisterOutputParams.
        /// </summary>
        private const int PARAM_OUT_HOUR_INTERVALS = 0;
        private const int PARAM_OUT_INCLUSION_PATTERN = 1;

        public GH_Spec_DsIntervalFilter()
            : base(
                name: "DS Interval Filter",
                nickname: "DSIntFltr",
                description: "Filter out time intervals where solar vectors fall below the threshold elevation angle and exceed the threshold deviation angle from the window normal.",
                category: Config.Company + " " + Config.Title,
                subCategory: "Direct Sunlight"
            )
        {
            this.Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override Bitmap Icon => Properties.Icon_GH_Spec_DsIntervalFilter;

        /// <summary>
        /// Grasshopper uses this GUID to restore the component from saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("37a16d24-d776-4af9-8822-ead95d8b8a8e");

        /// <summary>
        /// Solar vectors and hour intervals are parallel lists matched by index. With the defaults,
        /// the angle tests filter almost nothing: a minimum elevation of 0 leaves only the
        /// above-horizon check, and a maximum deviation of PI has a cosine of -1, which every
        /// horizontal direction meets.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddVectorParameter(
                "Solar Vectors", "SolVec",
                "Solar vectors corresponding to the Hours of Day intervals.",
                GH_ParamAccess.list
            );

            pManager.AddIntervalParameter(
                "Hours of Day", "Hrs",
                "Hours of Day intervals corresponding to the Solar Vectors.\nUnits: Domains of hours in range 0.0 to 24.0",
                GH_ParamAccess.list
            );

            pManager.AddVectorParameter(
                "Normals", "N",
                "Window normals. The deviation of Solar rays from this vector will be checked.",
                GH_ParamAccess.tree
            );

            pManager.AddNumberParameter(
                "Minimum Elevation Angle", "MEA",
                "Minimum elevation angle of a Solar vector to be included in the output, measured from the horizontal layer.\nUnits: radians",
                GH_ParamAccess.item,
                0.0d
            );

            pManager.AddNumberParameter(
                "Maximum Deviation Angle", "MDA",
                "Maximum deviation angle of a Solar vector from the Window normal, included in the output, measured on vectors projected onto the horizontal plane.\nUnits: radians",
                GH_ParamAccess.item,
                Math.PI
            );
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntervalParameter(
                "Hours of Day", "Hrs",
                "Hours of Day intervals when Solar vectors are above the threshold elevation angle and below the threshold deviation angle from the window normal.",
                GH_ParamAccess.tree
            );

            pManager.AddBooleanParameter(
                "Pattern", "P",
                "Boolean pattern indicating which Solar vectors and their corresponding Hours of Day intervals exceed the threshold elevation angle and fall below the threshold deviation angle from the window normal.",
                GH_ParamAccess.tree
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // collect inputs

            var solarVectors = new List<GH_Vector>();
            if (!DA.GetDataList(PARAM_IN_SOLAR_VECTORS, solarVectors))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Solar vectors.");
                return;
            }

            var hourIntervals = new List<GH_Interval>();
            if (!DA.GetDataList(PARAM_IN_HOUR_INTERVALS, hourIntervals))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Hours of Day intervals.");
                return;
            }

            // Index i pairs a solar vector with an interval in both the prefilter arrays and the
            // final output, so unequal counts are rejected rather than truncated.
            if (solarVectors.Count != hourIntervals.Count)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The number of Solar vectors and Hours of Day intervals must match.");
                return;
            }
            
            if (!DA.GetDataTree(PARAM_IN_WINDOW_NORMALS, out GH_Structure<GH_Vector> windowNormals))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Window normals.");
                return;
            }

            double minElevAngle = 0.0;
            if (!DA.GetData(PARAM_IN_MIN_ELEVATION_ANGLE, ref minElevAngle))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Minimum elevation angle.");
                return;
            }

            double maxWindowDevAngle = 0.0;
            if (!DA.GetData(PARAM_IN_MAX_WINDOW_DEVIATION_ANGLE, ref maxWindowDevAngle))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Maximum deviation angle.");
                return;
            }

            // Both tests later compare cosines, and cosine only decreases over 0..PI/2 and 0..PI,
            // so the angle order turns into a reversed cosine order only inside these ranges.
            if (minElevAngle < 0.0 || minElevAngle > Math.PI / 2.0)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Minimum elevation angle must be between 0 and PI/2.");
                return;
            }

            if (maxWindowDevAngle < 0.0 || maxWindowDevAngle > Math.PI)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Maximum deviation angle must be between 0 and PI.");
                return;
            }

            // none of the checks rely on window-specific information so
            // they can be done only once

            double minElevAngleCos = Math.Cos(minElevAngle);
            // vectorIsValid holds the elevation result for each solar vector and projVectors holds
            // its unit horizontal direction; the window loop reads both by the solar index.
            var vectorIsValid = new bool[solarVectors.Count];
            var projVectors = new Vector3d[solarVectors.Count]; // normalized `solarVector` with Z = 0
            for (int i = 0; i < solarVectors.Count; ++i)
            {
                // A single null vector aborts the whole solve.
                if (solarVectors[i] == null)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Null Solar vector.");
                    return;
                }

                var solarVector = solarVectors[i].Value;
                // A vector with practically no horizontal component points straight up or down and
                // has no usable direction. It is marked only by the sign of Z and given a zero
                // projection, which the window loop excludes anyway.
                if (Math.Max(Math.Abs(solarVector.X), Math.Abs(solarVector.Y)) <= 2.22275874948508e-162)
                {
                    vectorIsValid[i] = solarVector.Z > 0.0;
                    projVectors[i] = Vector3d.Zero;
                    continue;
                }
                if (solarVector.X == 0.0 && solarVector.Y == 0.0)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Zero or vertical Solar vector.");
                    return;
                }

                // At unit length, the horizontal length equals the cosine of the elevation angle.
                double solarVectorLen = Math.Sqrt(solarVector.X * solarVector.X + solarVector.Y * solarVector.Y + solarVector.Z * solarVector.Z);
                solarVector /= solarVectorLen;

                var projVector = new Vector3d(solarVector.X, solarVector.Y, 0.0);
                double projectedLen = Math.Sqrt(projVector.X * projVector.X + projVector.Y * projVector.Y);
                // projectedLen is nonzero here because the near-vertical case was already skipped.
                projVector /= projectedLen;

                // For a unit vector above the horizon, elevation ≥ minimum exactly when the
                // horizontal length ≤ cos(minimum). Example: a minimum of 0.5 rad gives cos ≈
                // 0.878; the vector (1, 0, 1) has horizontal length ≈ 0.707 after normalizing, so
                // it passes, matching its elevation of about 0.785 rad.
                bool isValid = solarVector.Z > 0.0 && projectedLen <= minElevAngleCos;

                vectorIsValid[i] = isValid;
                projVectors[i] = projVector;
            }

            // Angle ≤ maximum exactly when the dot product of the unit directions is ≥
            // cos(maximum).
            double maxWindowDevAngleCos = Math.Cos(maxWindowDevAngle);

            var outputIntervals = new DataTree<GH_Interval>();
            var outputPatterns = new DataTree<GH_Boolean>();
            // Branches and Paths of the structure are read with the same index.
            for (int windowPathIdx = 0; windowPathIdx < windowNormals.Branches.Count; ++windowPathIdx)
            {
                var windowBranch = windowNormals.Branches[windowPathIdx];
                var windowPath = windowNormals.Paths[windowPathIdx];
                for (int windowNormalIdx = 0; windowNormalIdx < windowBranch.Count; ++windowNormalIdx)
                {
                    // A null or vertical normal aborts the solve and drops every branch built so
                    // far, because outputs are set only at the end.
                    if (windowBranch[windowNormalIdx] == null)
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Null Window normal.");
                        return;
                    }

                    var windowNormal = windowBranch[windowNormalIdx].Value;
                    if (Math.Max(Math.Abs(windowNormal.X), Math.Abs(windowNormal.Y)) <= 2.22275874948508e-162)
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Zero or vertical window normal.");
                        return;
                    }

                    var projWindowNormal = new Vector3d(windowNormal.X, windowNormal.Y, 0.0);
                    double projWindowNormalSize = projWindowNormal.X * projWindowNormal.X + projWindowNormal.Y * projWindowNormal.Y;
                    // Only a normal whose squared horizontal length falls outside a narrow band
                    // around 1 is unitized. A false result from Unitize means the vector could not
                    // be scaled.
                    if (projWindowNormalSize < 0.9999999850988388 || projWindowNormalSize > 1.0000000149011612)
                    {
                        // unitize if the calculated length squared is not close to 1.0

                        if (!projWindowNormal.Unitize())
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to unitize window normal.");
                            return;
                        }
                    }

                    // Each normal gets its own branch: its input path with the item index
                    // appended. For example, normal 1 on {0;2} writes to {0;2;1}.
                    var path = windowPath.AppendElement(windowNormalIdx);
                    // Creating the branch here keeps an interval branch for every normal, even one
                    // where no interval passes, so the two trees share paths.
                    outputIntervals.EnsurePath(path);
                    for (int solarVectorIdx = 0; solarVectorIdx < solarVectors.Count; ++solarVectorIdx)
                    {
                        // Every solar vector adds exactly one boolean, so each pattern branch has
                        // as many items as the solar list, in the same order, while the interval
                        // branch holds only the passing ones.
                        if (!vectorIsValid[solarVectorIdx])
                        {
                            outputPatterns.Add(new GH_Boolean(false), path);
                            continue;
                        }

                        var projSolarVector = projVectors[solarVectorIdx];
                        // A zero projection means the sun is near vertical and has no horizontal
                        // direction to compare, so it is excluded.
                        if (projSolarVector == Vector3d.Zero)
                        {
                            outputPatterns.Add(new GH_Boolean(false), path);
                            continue;
                        }

                        // the dot product projWindowNormal * projSolarVector gives us the cosine of the angle
                        // between the normal and the solar vector

                        if (!(projWindowNormal * projSolarVector >= maxWindowDevAngleCos))
                        {
                            // Reached when the cosine of the horizontal angle is below the limit,
                            // or when it is NaN, since the test is written as a negated ≥.
                            // Example: normal (1,0,0) and direction (0.707,0.707,0) give 0.707
                            // (45°), which is excluded for a maximum of 0.5 rad (cos ≈ 0.878) and
                            // kept for 1.0 rad (cos ≈ 0.540).
                            outputPatterns.Add(new GH_Boolean(false), path);
                            continue;
                        }

                        // The interval lands in the branch only after it passes the elevation,
                        // projection and deviation tests.
                        outputIntervals.Add(hourIntervals[solarVectorIdx], path);
                        outputPatterns.Add(new GH_Boolean(true), path);
                    }
                }
            }

            // Both trees are set together, only after every normal has been processed.
            DA.SetDataTree(PARAM_OUT_HOUR_INTERVALS, outputIntervals);
            DA.SetDataTree(PARAM_OUT_INCLUSION_PATTERN, outputPatterns);
        }
    }
}
