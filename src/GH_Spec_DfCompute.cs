/*
 * Grasshopper component that computes Daylight Factor for sensor points against one or more scenes
 * by calling the native `ultralight_compute_df` routine. SolveInstance checks the license session,
 * reads and validates the scene, position and normal trees and the scalar ray, bounce and sky
 * settings, and returns early with a runtime message on the first failure. Each scene branch is
 * paired with a sensor branch, and the sensors are packed into pinned `DfSensor` arrays whose
 * value fields the native call fills. Results are then written to an output tree whose paths
 * follow the principal input. The context menu offers license actions that re-run the solution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using System.Diagnostics;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;

namespace Ultralight
{
    public class GH_Spec_DfCompute : GH_Component
    {
        /// <summary>
        /// Input indices must match the order in which RegisterInputParams adds the parameters,
        /// because SolveInstance and RegisterInputParams both address inputs through these
        /// constants.
        /// </summary>
        const int IN_PARAM_SCENES = 0;
        const int IN_PARAM_SENSOR_POSITIONS = 1;
        const int IN_PARAM_SENSOR_NORMALS = 2;
        const int IN_PARAM_RAY_COUNT = 3;
        const int IN_PARAM_RAY_BOUNCE_COUNT = 4;
        const int IN_PARAM_SKY_TYPE = 5;

        const int OUT_PARAM_SENSOR_VALUES = 0;

        public GH_Spec_DfCompute()
          : base("Daylight Factor Raw", "DaylightFactorRaw",
              "Compute Daylight Factor for a Scene and a set of Sensors.",
              Config.Company + " " + Config.Title, "Daylight Factor")
        {
            // The message shown under the component on the canvas combines the version hint with
            // the specialist hint from Config.
            Message = $"{Config.VersionHint}\n{Config.UltralightForSpecialistsHint}";
        }
        
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_DfCompute;

        public override Guid ComponentGuid => new Guid("e8400e86-3f34-41fe-8966-410b0fe3bf66");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Scenes are read as a tree so that each branch can carry its own scene. SolveInstance
            // requires exactly one scene per branch.
            pManager.AddParameter(new GH_Spec_SceneParameter(), "Scene", "Scene", "A Scene for Daylight Factor computation.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Sensor Positions", "SenPos", "Positions in space for which to measure Daylight Factor.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Sensor Normals", "SenNorm", "Normals for Daylight Factor Sensors.\n" +
                                                                        "Normals orient the hemisphere in which Daylight Factor is measured around the Sensor Positions.\n" +
                                                                        "When Sensor Normal is zero, Daylight Factor is measured in a full sphere around the Sensor Position.", GH_ParamAccess.tree);
            // The default ray count is 1 << 11 = 2048. Ray Count and Ray Bounce Count use item
            // access, and SolveInstance rejects them when more than one value arrives.
            pManager.AddIntegerParameter("Ray Count",
                                        "Rays",
                                        $"Number of rays shot from each Sensor [1 to {int.MaxValue}].\n"
                                        + "Higher numbers provide more precision at the cost of computation speed.\n"
                                        + "Only accepts a single value per component.",
                                        GH_ParamAccess.item,
                                        1 << 11);
            // The default bounce count is 1 << 3 = 8. Zero is accepted and only negative values
            // are rejected.
            pManager.AddIntegerParameter("Ray Bounce Count",
                                        "Bounces",
                                        "Number of times each ray can bounce off of surfaces before expiring.\n"
                                        + "Only accepts a single value per component.",
                                        GH_ParamAccess.item,
                                        1 << 3);
            // The description text embeds the integer values of the SkyType members, so it stays
            // in step with the enum.
            pManager.AddIntegerParameter("Sky Type",
                                        "Sky",
                                        "Sky type for Daylight Factor computation.\n" +
                                        "Use right click to select from list.\n" +
                                        "\n" +
                                        "0 = Constant sky\n" +
                                        $"{((int)SkyType.SKY_TYPE_CIE_1)} = CIE Type 1 - Traditional Standard Sky\n" +
                                        $"{((int)SkyType.SKY_TYPE_CIE_16)} = CIE Type 16 - Traditional Overcast Sky\n",
                                        GH_ParamAccess.item,
                                        1);

            // Sky Type is optional and falls back to its default of 1 when nothing is connected.
            Params.Input[IN_PARAM_SKY_TYPE].Optional = true;

            // The cast to Param_Integer gives access to AddNamedValue, which fills the right-click
            // list with the three sky choices.
            Param_Integer IN_PARAM_SKY_TYPE_T = Params.Input[IN_PARAM_SKY_TYPE] as Param_Integer;
            IN_PARAM_SKY_TYPE_T.AddNamedValue("Constant sky", ((int)SkyType.SKY_TYPE_CONSTANT_SKY));
            IN_PARAM_SKY_TYPE_T.AddNamedValue("CIE Type 1 - Traditional Standard Sky", ((int)SkyType.SKY_TYPE_CIE_1));
            IN_PARAM_SKY_TYPE_T.AddNamedValue("CIE Type 16 - Traditional Overcast Sky", ((int)SkyType.SKY_TYPE_CIE_16));

        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Daylight Factor", "DF", "Daylight Factor values for provided Sensors.", GH_ParamAccess.tree);
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            // The license session is checked at the start of every solve. Without it, no input is
            // read and no output is set.
            if (!RhinoLicenseLibrary.License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Can not use this component without license. Please enter license key by right-clicking this component.");
                return;
            }

            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            // This is only a warning: coordinates are passed through unchanged, so the native
            // computation treats them as meters whatever the document units are.
            if (activeDoc != null && activeDoc.ModelUnitSystem != Rhino.UnitSystem.Meters)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");

            DA.GetDataTree(IN_PARAM_SCENES, out GH_Structure<GH_Spec_Scene> scenes);

            if (scenes.Any(s => s == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Scenes are null.");
                return;
            }

            if (scenes.Any(s => !s.IsValid))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Scenes are not valid.");
                return;
            }

            // A branch with zero scenes fails this test as well as a branch with two or more. The
            // later loops can therefore read Branches[i][0] without checking.
            if (scenes.Branches.Any(b => b.Count != 1))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Each branch can contain only one Scene.");
                return;
            }

            DA.GetDataTree(IN_PARAM_SENSOR_POSITIONS, out GH_Structure<GH_Point> sensorPositions);

            if (sensorPositions.Any(sp => sp == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor Positions are null.");
                return;
            }

            if (sensorPositions.Any(sp => !sp.IsValid))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor Positions are invalid.");
                return;
            }

            DA.GetDataTree(IN_PARAM_SENSOR_NORMALS, out GH_Structure<GH_Vector> sensorNormals);

            if (sensorNormals.Any(sn => sn == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor Normals are null.");
                return;
            }

            if (sensorNormals.Any(sn => !sn.IsValid))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor Normals are invalid.");
                return;
            }

            // A zero normal is allowed and later means a full-sphere sensor. A non-zero normal
            // shorter than Config.Epsilon is rejected here so that Unitize is never asked to scale
            // a near-degenerate vector.
            if (sensorNormals.Any(sn => !sn.Value.IsZero && sn.Value.IsTiny(Config.Epsilon)))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Sensor Normals are too tiny to normalize.");
                return;
            }

            // Normals are matched to positions branch by branch, with the last normal branch
            // reused for any extra position branches. So there may be fewer normal branches than
            // position branches, but not more.
            if (sensorPositions.PathCount < sensorNormals.PathCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provided more Sensor Normals branches than Sensor Positions branches.");
                return;
            }

            if (sensorNormals.Any(sn => sn.Value.Z < 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some Sensor Normals point downwards.");

            // Each position branch is compared with the normal branch it will actually use,
            // clamped to the last one. For example, with 3 position branches and 1 normal branch,
            // every position branch must hold at least as many points as normal branch 0.
            for (int i = 0; i < sensorPositions.PathCount; ++i)
            {
                if (sensorPositions.get_DataList(i).Count < sensorNormals.get_DataList(Math.Min(i, sensorNormals.PathCount - 1)).Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provided more Sensor Normals than Sensor Positions.");
                    return;
                }
            }

            int skyType = 0;

            // If GetData fails to deliver a sky type, the solve stops with a warning rather than
            // an error.
            if (!DA.GetData(IN_PARAM_SKY_TYPE, ref skyType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Sky Type.");
                return;
            }

            // The 0–255 range is checked before the byte cast so that out-of-range values cannot
            // wrap. For example, (byte)257 would become 1 and could pass the Enum.IsDefined test
            // as a valid sky.
            if (skyType < 0 ||
                skyType > 255 ||
                !Enum.IsDefined(typeof(SkyType), (byte)skyType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Sky Type.");
                return;
            }

            int rayCount = 0;
            DA.GetData(IN_PARAM_RAY_COUNT, ref rayCount);

            if (rayCount < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Ray Count must be in range [1 to {int.MaxValue}].");
                return;
            }

            // GetData on an item input delivers only one value. This check turns a multi-value
            // input into an error instead of silently using just one of the values.
            if (Params.Input[IN_PARAM_RAY_COUNT].VolatileData.DataCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray Count needs to receive only a single value on input.");
                return;
            }

            int rayBounceCount = 0;
            DA.GetData(IN_PARAM_RAY_BOUNCE_COUNT, ref rayBounceCount);

            if (rayBounceCount < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Ray Bounce Count must be in range [0 to {int.MaxValue}].");
                return;
            }

            if (Params.Input[IN_PARAM_RAY_BOUNCE_COUNT].VolatileData.DataCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray Bounce Count needs to receive only a single value on input.");
                return;
            }

            // Scanning stops at the first sensor outside the ±2047 cube, so the warning is added
            // at most once per solve.
            bool absoluteCoordinateWarning = false;
            for (int i = 0; i < sensorPositions.PathCount && !absoluteCoordinateWarning; ++i)
            {
                List<GH_Point> group = sensorPositions.get_DataList(i);
                for (int j = 0; j < group.Count && !absoluteCoordinateWarning; ++j)
                {
                    Point3d position = group[j].Value;
                    // The test uses the same float conversion that is applied to the values sent
                    // to the native code. Float spacing grows with magnitude: at 2048 (2^11)
                    // adjacent floats are 2^-12 ≈ 0.00024 apart.
                    if (Math.Abs((float)position.X) > 2047f ||
                        Math.Abs((float)position.Y) > 2047f ||
                        Math.Abs((float)position.Z) > 2047f)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Sensor is too far from origin, the results might be inaccurate.");
                        absoluteCoordinateWarning = true;
                    }
                }
            }

            // Output paths are taken from the principal input if one is set, or else from Sensor
            // Positions. The result tree therefore mirrors that input's branch structure.
            int principalParamIndex = IsValidPrincipalParameterIndex ? PrincipalParameterIndex : IN_PARAM_SENSOR_POSITIONS;
            IGH_Structure principalData = Params.Input[principalParamIndex].VolatileData;
            int pathCount = principalData.PathCount;
            IList<GH_Path> paths = principalData.Paths;

            var daylightFactorForPoints = new DataTree<double>();
            // One 8 KiB buffer is reused for every native call. The native routine receives its
            // length, and the buffer is decoded as UTF-8 only when that routine returns non-zero.
            byte[] errorBuffer = new byte[1 << 13]; // 8 KiB

            // When there are fewer scene branches than sensor branches, the last scene is held
            // back from the loop below. The leftovers block then evaluates it against every
            // remaining sensor branch. For example, with 2 scenes and 4 sensor branches, the loop
            // handles scene 0 with branch 0, and scene 1 later covers branches 1 to 3.
            bool leftoversPresent = scenes.PathCount < sensorPositions.PathCount;
            int sceneCount = scenes.PathCount - (leftoversPresent ? 1 : 0);
            for (int i = 0; i < sceneCount; ++i)
            {
                var scene = scenes.Branches[i][0];

                // When there are more scenes than sensor branches, the index is clamped. For
                // example, with 3 scenes and 1 sensor branch, every scene is evaluated against
                // branch 0 and each result goes to its own output path.
                int relativeSensorPositionBranch = Math.Min(i, sensorPositions.PathCount - 1);
                List<GH_Point> pointSensorGroup = sensorPositions.Branches[relativeSensorPositionBranch];

                int relativeSensorNormalBranch = Math.Min(relativeSensorPositionBranch, sensorNormals.PathCount - 1);
                List<GH_Vector> vectorSensorGroup = sensorNormals.Branches[relativeSensorNormalBranch];

                var sensorArray = new DfSensor[pointSensorGroup.Count];
                for (int j = 0; j < pointSensorGroup.Count; ++j)
                {
                    Point3d position = pointSensorGroup[j].Value;

                    sensorArray[j].position.x = (float)position.X;
                    sensorArray[j].position.y = (float)position.Y;
                    sensorArray[j].position.z = (float)position.Z;

                    // If a branch has fewer normals than points, the last normal is reused for the
                    // remaining points. For example, a single normal orients every sensor in the
                    // branch.
                    Vector3d normal = vectorSensorGroup[Math.Min(j, vectorSensorGroup.Count - 1)].Value;

                    // A zero normal is left at zero so that the sensor measures over a full
                    // sphere. Any other normal is unitized, which the earlier tiny-vector check
                    // makes possible.
                    if (!normal.IsZero)
                        normal.Unitize();

                    sensorArray[j].normal.x = (float)normal.X;
                    sensorArray[j].normal.y = (float)normal.Y;
                    sensorArray[j].normal.z = (float)normal.Z;
                }

                // The materials, sensors and error buffer are pinned for the duration of the call
                // so that the garbage collector cannot move them while native code reads and
                // writes them through raw pointers.
                fixed (Material* materialsPtr = scene.Materials)
                {
                    fixed (DfSensor* sensorArrayPtr = sensorArray)
                    {
                        fixed (byte* errorBufferPtr = errorBuffer)
                        {
                            // A non-zero return means failure. An error message is then shown and
                            // the native text is printed to the Rhino command line, and the solve
                            // ends without setting any output.
                            if (UltralightBindings.ultralight_compute_df(scene.Handle, materialsPtr, (UIntPtr)scene.Materials.Length, sensorArrayPtr, (UIntPtr)sensorArray.Length, (uint)rayCount, (uint)rayBounceCount, (SkyType)skyType, errorBufferPtr, (UIntPtr)errorBuffer.Length) != 0)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                                RhinoApp.WriteLine(Encoding.UTF8.GetString(errorBuffer));
                                return;
                            }
                        }
                    }
                }

                // The value field of each sensor is never assigned in this method, so these
                // numbers are the Daylight Factor values that the native call wrote into the
                // pinned array.
                List<double> currentGroupResult = sensorArray.Select(s => (double)s.value).ToList();

                GH_Path resultTreePath;
                // Scene branches beyond the principal input's path count get new paths made by
                // incrementing the last element of its final path. For example, with paths {0;0}
                // and {0;1} (pathCount 2) and i = 3, the offset is 3 − 2 + 1 = 2, which gives
                // {0;3}.
                if (pathCount > i)
                {
                    resultTreePath = paths[i];
                }
                else
                {
                    GH_Path lastPath = paths[pathCount - 1];
                    resultTreePath = lastPath.Increment(lastPath.Length - 1, i - pathCount + 1);
                }

                daylightFactorForPoints.EnsurePath(resultTreePath);
                daylightFactorForPoints.AddRange(currentGroupResult, resultTreePath);
            }

            // All remaining sensor branches are packed into one array so that the last scene needs
            // only a single native call. The results are then split back into their branches by a
            // running offset.
            if (leftoversPresent)
            {
                int lastSceneBranchIdx = scenes.PathCount - 1;
                var scene = scenes.Branches[lastSceneBranchIdx][0];

                int sensorCount = 0;
                // The loop starts at the last scene's index, because the main loop has already
                // produced results for every earlier sensor branch.
                for (int i = lastSceneBranchIdx; i < sensorPositions.PathCount; ++i)
                {
                    List<GH_Point> pointSensorGroup = sensorPositions.Branches[i];
                    sensorCount += pointSensorGroup.Count;
                }

                var sensorArray = new DfSensor[sensorCount];
                int offset = 0;
                for (int i = lastSceneBranchIdx; i < sensorPositions.PathCount; ++i)
                {
                    List<GH_Point> pointSensorGroup = sensorPositions.Branches[i];

                    // The normal branch is clamped per sensor branch, the same as in the main
                    // loop. Each position branch in the packed array keeps its own normals.
                    int relativeSensorNormalBranch = Math.Min(i, sensorNormals.PathCount - 1);
                    List<GH_Vector> vectorSensorGroup = sensorNormals.Branches[relativeSensorNormalBranch];

                    for (int j = 0; j < pointSensorGroup.Count; ++j, ++offset)
                    {
                        Point3d position = pointSensorGroup[j].Value;

                        sensorArray[offset].position.x = (float)position.X;
                        sensorArray[offset].position.y = (float)position.Y;
                        sensorArray[offset].position.z = (float)position.Z;

                        Vector3d normal = vectorSensorGroup[Math.Min(j, vectorSensorGroup.Count - 1)].Value;

                        if (!normal.IsZero)
                            normal.Unitize();

                        sensorArray[offset].normal.x = (float)normal.X;
                        sensorArray[offset].normal.y = (float)normal.Y;
                        sensorArray[offset].normal.z = (float)normal.Z;
                    }
                }

                fixed (Material* materialsPtr = scene.Materials)
                {
                    fixed (DfSensor* sensorArrayPtr = sensorArray)
                    {
                        fixed (byte* errorBufferPtr = errorBuffer)
                        {
                            if (UltralightBindings.ultralight_compute_df(scene.Handle, materialsPtr, (UIntPtr)scene.Materials.Length, sensorArrayPtr, (UIntPtr)sensorArray.Length, (uint)rayCount, (uint)rayBounceCount, (SkyType)skyType, errorBufferPtr, (UIntPtr)errorBuffer.Length) != 0)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                                RhinoApp.WriteLine(Encoding.UTF8.GetString(errorBuffer));
                                return;
                            }
                        }
                    }
                }

                // The offset is reset because this pass reads results in the same branch and point
                // order that the packing pass used to write sensors. Any change in one ordering
                // must be made in the other.
                offset = 0;
                for (int i = lastSceneBranchIdx; i < sensorPositions.PathCount; ++i)
                {
                    List<GH_Point> pointSensorGroup = sensorPositions.Branches[i];
                    var currentGroupResult = new List<double>(pointSensorGroup.Count);

                    GH_Path resultTreePath;
                    // Output paths follow the same rule as in the main loop, so the leftover
                    // branches continue the path numbering without gaps.
                    if (pathCount > i)
                    {
                        resultTreePath = paths[i];
                    }
                    else
                    {
                        GH_Path lastPath = paths[pathCount - 1];
                        resultTreePath = lastPath.Increment(lastPath.Length - 1, i - pathCount + 1);
                    }

                    for (int j = 0; j < pointSensorGroup.Count; ++j)
                        currentGroupResult.Add(sensorArray[offset++].value);

                    daylightFactorForPoints.EnsurePath(resultTreePath);
                    daylightFactorForPoints.AddRange(currentGroupResult, resultTreePath);
                }
            }

            // If an earlier error returned from the method, this line is not reached and no output
            // tree is set.
            DA.SetDataTree(OUT_PARAM_SENSOR_VALUES, daylightFactorForPoints);
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // Without an active session, the menu offers ways to obtain a license. With a session,
            // it offers only a way to remove the key.
            if (!RhinoLicenseLibrary.License.HasSession("ultralight"))
            {
                Menu_AppendItem(menu, "Enter License Key", (_, _) =>
                {
                    // The product-key dialog is requested first so that the AcquireSession call
                    // right after it can prompt for a key. The solution is then expired so that
                    // SolveInstance runs again with the new session state.
                    RhinoLicenseLibrary.License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                    RhinoLicenseLibrary.License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");
                    Instances.ActiveCanvas.Document.ExpireSolution();
                });
                Menu_AppendItem(menu, "Get License Key", (_, _) => {
                    try
                    {
                        // The page is opened through the shell. If that throws, the exception is
                        // caught and the address is shown in a Rhino dialog instead.
                        Process.Start(new ProcessStartInfo("https://vendor.example/license") { UseShellExecute = true });
                    }
                    catch
                    {
                        Rhino.UI.Dialogs.ShowMessage("Error opening URL: https://vendor.example/license", "Error message");
                    }
                });
            }
            else
            {
                Menu_AppendItem(menu, "Remove License Key", (_, _) =>
                {
                    // The key is removed only after a Yes answer. Dropping the session and
                    // expiring the solution make the next solve fail at the license check.
                    if (MessageBox.Show("Are you sure you want to remove the license key?\n" +
                                        "A new valid license key will need to be provided to restore full functionality.",
                                            "Remove License Key",
                                            MessageBoxButtons.YesNo,
                                            MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        RhinoLicenseLibrary.License.DropSession("ultralight");
                        Instances.ActiveCanvas.Document.ExpireSolution();
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "License key preserved.");
                    }
                });
            }

            base.AppendAdditionalMenuItems(menu);
        }
    }
}
