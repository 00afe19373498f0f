/*
 * Computes daylight factor values for rooms in a Grasshopper component. Boundary polylines are
 * checked first, then native calls build each room's sensor grid, the scene meshes are flattened
 * into one triangle array with shared materials, and native code traces rays against a BVH built
 * from those triangles to fill in sensor values. The sensors of every room go into one flat list,
 * and a parallel list of per-room counts later splits them back into the input tree's branches and
 * rates each room. Grid cells are output before the license check, and every native handle is
 * created, used and destroyed in a fixed order that shares one error buffer.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.UI;
using RhinoLicenseLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Rhino;

namespace Ultralight
{
    public class GH_Des_EN_DfCompute : GH_Component
    {
        // For trial evaluation
        private const int EVALUATION_SENSOR_COUNT_LIMIT = 12;

        /// <summary>
        /// Built once from the Country enum names with spaces inserted, so array index i matches
        /// enum value i; the Country Index input and the (Country) cast in SolveInstance both
        /// depend on that match.
        /// </summary>
        private static readonly string[] CountryNames = GetCountryNames();
        /// <summary>
        /// Indexed by the Precision input together with the two arrays below, so all three need the
        /// same length and order; for example, precision 1 selects 2048 rays, 8 bounces and a
        /// density factor of 1.0.
        /// </summary>
        private static readonly uint[] RayCountPresets = {
            512,
            2048,
            4096,
        };
        private static readonly uint[] BounceCountPresets = {
            4,
            8,
            16,
        };
        /// <summary>
        /// Passed to native grid creation as its overdensification argument.
        /// </summary>
        private static readonly float[] DensityFactorPresets = {
            0.5f,
            1.0f,
            4.0f,
        };

        /// <summary>
        /// These indices must match the order in which RegisterInputParams adds the parameters,
        /// because pManager and DA look inputs up by position.
        /// </summary>
        private const int IN_PARAM_SCENE_GEOMETRY = 0;
        private const int IN_PARAM_BOUNDS         = 1;
        private const int IN_PARAM_ORIENTATIONS   = 2;
        private const int IN_PARAM_COUNTRY_INDEX  = 3;
        private const int IN_PARAM_PRECISION      = 4;

        /// <summary>
        /// These follow the order of RegisterOutputParams and are used only by the SetDataTree
        /// calls.
        /// </summary>
        private const int OUT_PARAM_SENSOR_VALUES = 0;
        private const int OUT_PARAM_SAT_LEVELS    = 1;
        private const int OUT_PARAM_GRID_CELLS    = 2;

        /// <summary>
        /// Sensor height, added to the lowest Z of each room's joined boundary; the same value
        /// places every sensor and every grid cell plane.
        /// </summary>
        private const float ElevationPreset = 0.85f;
        /// <summary>
        /// Sent to native grid creation and also used to scale the returned grid centre into the
        /// half-extent of each drawn cell.
        /// </summary>
        private const float DistanceThresholdPreset = 0.5f;
        /// <summary>
        /// Passed to grid creation; a room that fails it gets zero sensors rather than an error
        /// status.
        /// </summary>
        private const float MinRoomDimensionPreset = 3.0f;

        public GH_Des_EN_DfCompute()
            : base("Daylight Factor",
                   "DaylightFactor",
                   "Compute Daylight Factor for a room defined by its 2D boundary polylines within a scene consisting of opaque and glazing materials.\n" +
                   "Units: meters\n" +
                   "The implementation is compliant with EN 17037:2018+A1:2021.",
                   Config.Company + " " + Config.Title,
                   "Daylight Factor")
        {
            Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
        }

        /// <summary>
        /// Hidden exposure keeps the component out of the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Des_EN_DfCompute;
        public override Guid ComponentGuid => new Guid("E96B4DF0-8C98-4C27-8CD0-0D4A5E9A8AD8");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Flatten mapping merges whatever tree arrives into one list, because the same scene
            // is shared by every room; SolveInstance still rejects volatile data that has more
            // than one path.
            pManager.AddParameter(new GH_SceneGeometryParameter(), "Scene Geometry", "Geo", "Scene Geometry with Opaque or Glazing Material.\nProvide a flat list of geometry common to rooms across all data tree branches.", GH_ParamAccess.list);
            pManager[IN_PARAM_SCENE_GEOMETRY].Optional = true;
            pManager[IN_PARAM_SCENE_GEOMETRY].DataMapping = GH_DataMapping.Flatten;

            // Each branch is one room. Graft mapping puts every incoming curve into its own
            // branch, so a flat list of polylines becomes one room per curve.
            pManager.AddCurveParameter("Room Boundaries", "RoomBounds", "Planar closed Polylines representing room boundaries.\nA single room can be represented by multiple polylines - either as detached spaces or interruptions in plan, such as columns or obstacles.\nThe boundary should be positioned at the room's floor level.\nWhen defining multiple rooms, make sure each room's boundaries are stored in a separate data tree branch.\nUnits: meters", GH_ParamAccess.tree);
            pManager[IN_PARAM_BOUNDS].DataMapping = GH_DataMapping.Graft;

            // Branch i of this tree is paired with branch i of the boundary tree by position, not
            // by path, and each branch may hold at most one vector.
            pManager.AddVectorParameter("Grid Orientations", "Orient", "A planar vector defining the grid orientation. This allows customizing the orientation of generated sensor grids per each branch of the Room Boundaries tree.", GH_ParamAccess.tree);
            pManager[IN_PARAM_ORIENTATIONS].Optional = true;
            pManager[IN_PARAM_ORIENTATIONS].DataMapping = GH_DataMapping.Graft;

            // Builds the "index = name" lines for the tooltip; TrimEnd removes the trailing
            // newline.
            string countryListing = "";
            for (int i = 0; i < CountryNames.Length; i++)
            {
                countryListing += $"{i.ToString()} = {CountryNames[i]}\n";
            }
            countryListing = countryListing.TrimEnd('\n');
            pManager.AddIntegerParameter("Country Index", "Country", $"Index of the country where the evaluated project is located [0 to 32].\nUse right click to select from list.\n\n{countryListing}", GH_ParamAccess.item, (int)Country.Germany);
            Param_Integer countryIndexParam = pManager[IN_PARAM_COUNTRY_INDEX] as Param_Integer;
            // Named values let the user pick a country from the right-click menu; each value
            // equals the array index, which is also the enum value.
            for (int i = 0; i < CountryNames.Length; i++)
            {
                countryIndexParam.AddNamedValue(CountryNames[i], i);
            }

            // The default of 1 selects the middle entry of each preset array.
            pManager.AddIntegerParameter("Precision", "Prec", "Result precision\nUse right click to select from list.\n\n0 = Low (fast)\n1 = Medium (norm default)\n2 = High (slow)\n", GH_ParamAccess.item, 1);
            Param_Integer precisionParam = pManager[IN_PARAM_PRECISION] as Param_Integer;
            precisionParam.AddNamedValue("Low (fast)", 0);
            precisionParam.AddNamedValue("Medium (norm default)", 1);
            precisionParam.AddNamedValue("High (slow)", 2);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Both this output and the satisfaction output receive branches on the same paths as
            // the room boundary input.
            pManager.AddNumberParameter("Daylight Factor", "DF", "Daylight Factor values for room sensors.\nThe sensors are computed automatically in accordance with EN 17037:2018+A1:2021.", GH_ParamAccess.tree);
            pManager.AddParameter(new GH_Des_EN_SatisfactionLevelParameter(), "Satisfaction Level", "Satis", $"Satisfaction level per room according to EN 17037:2018+A1:2021. These are:" +
                $"\n\n{SatisfactionLevel.Insufficient} = (M < 300lx, P < 100lx)" +
                $"\n{SatisfactionLevel.Low} = (M >= 300lx, P >= 100lx)" +
                $"\n{SatisfactionLevel.Medium} = (M >= 500lx, P >= 300lx)" +
                $"\n{SatisfactionLevel.High} = (M >= 750lx, P >= 300lx)" +
                $"\n\nwhere M is the median and P is the 5 percentile of the sensor values.", GH_ParamAccess.tree);
            pManager.AddRectangleParameter("Grid Cells", "Grid", "Rectangular areas where Daylight Factor values were calculated.\n" + "The sensor  grid cells are computed automatically in accordance with EN 17037:2018+A1:2021.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Runs the whole pipeline in one pass. Any failed check or native status adds a runtime
        /// message and returns, so outputs that were not set yet stay empty. The grid cell output
        /// is set partway through, so a failure after that point still leaves the cells visible.
        /// </summary>
        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            // The license session is acquired here but checked only after the grids are built, so
            // grid previews work without a license.
            bool hasLicense = License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");

            {
                // Wrong document units only raise a warning; coordinates are used as given, with
                // no unit conversion.
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    if (doc.ModelUnitSystem != UnitSystem.Meters)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
                    }
                }
            }

            // If GetData fails, precision stays 0 and the low presets are used.
            int precision = 0;
            DA.GetData(IN_PARAM_PRECISION, ref precision);
            // This range check guards the indexing into the three preset arrays.
            if (precision < 0 || precision > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Precision must be in range [0 to 2].");
                return;
            }
            uint rayCount = RayCountPresets[precision];
            uint bounceCount = BounceCountPresets[precision];
            float overdensification = DensityFactorPresets[precision];

            GH_Structure<GH_Curve> boundsPerRoom;
            DA.GetDataTree(IN_PARAM_BOUNDS, out boundsPerRoom);
            // DataCount counts items over all branches, so a tree that has only empty branches
            // also stops here.
            if (boundsPerRoom.DataCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Boundary Polylines provided.");
                return;
            }
            // Every curve is checked before any native work starts, so a bad curve aborts before
            // any output is produced.
            foreach (List<GH_Curve> branch in boundsPerRoom.Branches)
            {
                foreach (GH_Curve goo in branch)
                {
                    if (goo == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Boundary Polylines are null.");
                        return;
                    }

                    if (goo.IsValid == false)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Boundary Polylines are invalid.");
                        return;
                    }

                    // TryGetPolyline further down relies on this check, and its return value is
                    // ignored there.
                    if (goo.Value.IsPolyline() == false)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Received non-Polyline curves on input.");
                        return;
                    }
                }
            }

            GH_Structure<GH_Vector> orientations;
            DA.GetDataTree(IN_PARAM_ORIENTATIONS, out orientations);

            // Extra orientation branches only raise a warning; the loop bound below skips them.
            if (orientations.Branches.Count > boundsPerRoom.Branches.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Provided more Orientations than Boundary Polylines. Ignoring excess Orientations.");
            }
            // Only branches that have a matching room are validated.
            for (int i = 0; i < Math.Min(orientations.Branches.Count, boundsPerRoom.Branches.Count); ++i)
            {
                List<GH_Vector> perBranch = orientations.Branches[i];
                if (perBranch.Count > 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "More than one Orientation per branch provided.");
                    return;
                }
                foreach (GH_Vector goo in perBranch)
                {
                    if (goo == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Orientations are null.");
                        return;
                    }
                    if (goo.IsValid == false)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Orientations are invalid.");
                        return;
                    }
                    Vector3d testPlanar = goo.Value;
                    // Any Z component larger in magnitude than Config.Epsilon is rejected, because
                    // only X and Y are used to derive the grid angle.
                    if (Math.Abs(testPlanar.Z) > Config.Epsilon)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Orientations must be planar.");
                        return;
                    }
                    // A vector with both X and Y near zero has no direction in the plan, so no
                    // rotation angle can be derived from it.
                    if (Math.Abs(testPlanar.X) < Config.Epsilon && Math.Abs(testPlanar.Y) < Config.Epsilon)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Orientations projected onto the XY plane must be non-zero.");
                        return;
                    }
                }
            }

            int countryIndex = 0;
            if (!DA.GetData(IN_PARAM_COUNTRY_INDEX, ref countryIndex))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Country Index.");
                return;
            }
            // Typed integers are not limited by the named values, so the range is checked
            // explicitly against the number of country names.
            if (countryIndex < 0 || countryIndex >= CountryNames.Length)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The Country Index must be in range [0 to {CountryNames.Length - 1}].");
                return;
            }

            // One 8192-byte buffer receives error text from every native call. It is cleared after
            // failures that do not return, so later messages do not pick up stale bytes.
            byte[] errorMessageBuffer = new byte[8 * 1024];

            // Sensors of all rooms are appended here in room order; sensorCounts records how many
            // belong to each room.
            List<DfSensor> sensors = new List<DfSensor>();

            // Boundary polylines from different rooms may be aligned oddly, carry around the sensor count per grid branch.
            List<int> sensorCounts = new List<int>();
            // Grid cell data
            DataTree<Rectangle3d> rectangleTree = new DataTree<Rectangle3d>();

            // These flags accumulate across all rooms, so each related message is reported once
            // after the loop.
            bool wereLinesOpen = false;
            bool wereLinesFarFromOrigin = false;
            bool wereRoomsTooSmall = false;
            bool generatedOrientation = false;

            for (int outBranchIndex = 0; outBranchIndex < boundsPerRoom.Branches.Count; ++outBranchIndex)
            {
                GH_Path branchPath = boundsPerRoom.Paths[outBranchIndex];
                // EnsurePath creates the branch even when a room yields no cells, so the grid
                // output keeps every input path.
                rectangleTree.EnsurePath(branchPath);

                List<GH_Curve> roomPolylines = boundsPerRoom.Branches[outBranchIndex];
                // An empty branch still records a count of 0, which keeps sensorCounts aligned
                // with the room index used later.
                if (roomPolylines.Count == 0)
                {
                    sensorCounts.Add(0);
                    continue;
                }

                // Join room polylines in case of interruptions (columns) and non-contiguous spaces.
                Polyline roomPolyline = new Polyline();
                // The points of every polyline in the room are appended end to end into one
                // sequence that is passed to native grid creation.
                foreach (GH_Curve goo in roomPolylines)
                {
                    Polyline linePoints;
                    goo.Value.TryGetPolyline(out linePoints);

                    // This would trigger unless input polysource is given in meters
                    if (wereLinesFarFromOrigin == false)
                    {
                        foreach (Point3d point in linePoints)
                        {
                            // Sets the flag when any point's largest absolute coordinate exceeds
                            // 2047; for example, a point at (3000, 0, 0), typical of millimetre
                            // input, sets it. Once the flag is set, the scan is skipped for later
                            // curves.
                            wereLinesFarFromOrigin |= point.MaximumCoordinate > (1 << 11) - 1;
                        }
                    }

                    // An open piece is closed by repeating its first point; for example, A,B,C
                    // becomes A,B,C,A.
                    if (linePoints.IsClosed == false)
                    {
                        linePoints.Add(linePoints[0]);
                        wereLinesOpen = true;
                    }
                    roomPolyline.AddRange(linePoints);
                }

                // All branch's Boundary polylines must be on the same horizontal plane - sensor level is defined by a constant.
                double heightDiff = roomPolyline.BoundingBox.Max.Z - roomPolyline.BoundingBox.Min.Z;
                // The Z range of all joined points in the room must stay within
                // Config.PlanarityThreshold, because one sensor height is derived from the minimum
                // Z.
                if (heightDiff > Config.PlanarityThreshold)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Boundary Polylines are not on a common horizontal plane.");
                    return;
                }

                double gridRotationOffset = 0.0;
                Vector3d preferredOrientation = new Vector3d();
                // The branch's vector is used only when a branch exists at this index and holds an
                // item; otherwise the orientation is taken from the geometry.
                if (orientations.Branches.Count > outBranchIndex && orientations.Branches[outBranchIndex].Count > 0)
                {
                    preferredOrientation = orientations.Branches[outBranchIndex][0].Value;
                }
                else
                {
                    // Falls back to the direction of the first segment of the joined polyline; the
                    // remark is added only once per solve.
                    preferredOrientation = roomPolyline[1] - roomPolyline[0];
                    if (generatedOrientation == false)
                    {
                        generatedOrientation = true;
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "New orientation vectors were created from boundary polylines.");
                    }
                }
                // Z is dropped, so only the plan direction sets the grid angle.
                Vector2d gridOrientation = new Vector2d(preferredOrientation.X, preferredOrientation.Y);
                Vector2d stdOrientation = new Vector2d(0.0, 1.0);
                // The angle is measured from +Y; an orientation along +Y gives 0, so the grid is
                // unrotated.
                gridRotationOffset = Maths.SignedVectorAngle(stdOrientation, gridOrientation);

                // Extract building boundary points into a managed structure
                Vec2[] roomBoundaries = new Vec2[roomPolyline.Count];
                for (int i = 0; i < roomPolyline.Count; i++)
                {
                    Point3d p = roomPolyline[i];
                    Vec2 v;
                    v.x = (float)p.X;
                    v.y = (float)p.Y;
                    roomBoundaries[i] = v;
                }

                // Compute sensors
                UltralightDfGridHandle gridHandle;
                Vec2 gridCentre;

                // Native grid creation writes the number of sensors in the grid to this variable.
                nuint sensorsBufferSize = 0;
                // fixed pins the managed arrays so the pointers stay valid for the whole native
                // call.
                fixed (Vec2* boundsBasePtr = roomBoundaries)
                fixed (byte* messageBufferBasePtr = errorMessageBuffer)
                {
                    UltralightDfGridCreateStatus status = UltralightBindings.ultralight_df_grid_create(
                        &gridHandle,
                        &gridCentre,
                        &sensorsBufferSize,
                        boundsBasePtr,
                        (nuint)roomBoundaries.Length,
                        DistanceThresholdPreset,
                        overdensification,
                        (float)gridRotationOffset,
                        MinRoomDimensionPreset,
                        messageBufferBasePtr,
                        (nuint)errorMessageBuffer.Length);

                    // A grid with zero sensors is recorded as a too-small room, and processing
                    // continues with the next step.
                    wereRoomsTooSmall |= sensorsBufferSize == 0;

                    // Only ErrGrid and Err stop the solve; any other status goes on to copy the
                    // data.
                    if (status == UltralightDfGridCreateStatus.ErrGrid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error creating the grid - make sure the boundaries are of non-zero area.");
                        return;
                    }
                    if (status == UltralightDfGridCreateStatus.Err)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                        return;
                    }
                }

                // Grid sensor positions are computed on the C side - copy them directly into managed memory
                Vec2[] sensorsBuffer = new Vec2[sensorsBufferSize];
                bool hasErrors = false;
                // With zero sensors, the copy is skipped and the empty buffer makes this room
                // contribute no sensors.
                if (sensorsBufferSize > 0)
                {
                    fixed (Vec2* sensorsBasePtr = sensorsBuffer)
                    fixed (byte* messageBufferBasePtr = errorMessageBuffer)
                    {
                        UltralightDfGridMoveDataStatus status = UltralightBindings.ultralight_df_grid_move_data(
                            gridHandle,
                            sensorsBasePtr,
                            sensorsBufferSize,
                            messageBufferBasePtr,
                            (nuint)errorMessageBuffer.Length);
                        if (status != UltralightDfGridMoveDataStatus.Ok)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                            RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                            Array.Clear(errorMessageBuffer, 0, errorMessageBuffer.Length);
                            // The return is deferred so the grid handle below is still destroyed
                            // when the copy fails.
                            hasErrors = true;
                        }
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Sensor positions were generated.");
                }

                // Destroy runs whether or not the copy succeeded, so the handle is released before
                // any return for this room.
                fixed (byte* messageBufferBasePtr = errorMessageBuffer)
                {
                    UltralightDfGridDestroyStatus status = UltralightBindings.ultralight_df_grid_destroy(
                        gridHandle,
                        messageBufferBasePtr,
                        (nuint)errorMessageBuffer.Length);
                    if (status != UltralightDfGridDestroyStatus.Ok)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                        return;
                    }
                }

                if (hasErrors)
                {
                    return;
                }

                // Also cache grid cell geometry for visualization purposes
                Vector3d gridCellSubtraction = new Vector3d(gridCentre.x, gridCentre.y, 0) * DistanceThresholdPreset;
                double meshMinZ = roomPolyline.BoundingBox.Min.Z;
                // The plane sits at sensor height with its origin at (0, 0), and the corner points
                // are placed in that plane.
                Plane gridCellSamplePlane = new Plane(new Point3d(0.0, 0.0, meshMinZ + ElevationPreset), Vector3d.ZAxis);

                for (int j = 0; j < sensorsBuffer.Length; ++j)
                {
                    // default zeroes every field, including the value that the native compute step
                    // fills in later.
                    DfSensor sensor = default(DfSensor);
                    sensor.position.x = sensorsBuffer[j].x;
                    sensor.position.y = sensorsBuffer[j].y;
                    // sensor.position.z is constant for each sensor
                    sensor.position.z = (float)(meshMinZ + ElevationPreset);
                    // normal is constant for each sensor
                    sensor.normal.x = 0.0f;
                    sensor.normal.y = 0.0f;
                    sensor.normal.z = 1.0f;
                    sensors.Add(sensor);

                    // Rectangles
                    Point3d origin = new Point3d(sensor.position.x, sensor.position.y, sensor.position.z);
                    Point3d cornerMin = origin - gridCellSubtraction;
                    Point3d cornerMax = origin + gridCellSubtraction;

                    // Rotates about the vertical axis through the sensor by the grid angle, so
                    // cells built axis-aligned line up with the rotated grid.
                    var r = Transform.Rotation(gridRotationOffset, origin);

                    Rectangle3d rect = new Rectangle3d(gridCellSamplePlane, cornerMin, cornerMax);
                    rect.Transform(r);

                    rectangleTree.Add(rect, branchPath);
                }

                // This count is what later tells each room how many entries of the flat sensor
                // array to take.
                sensorCounts.Add(sensorsBuffer.Length);
            }

            // Output only grid cells as a preview
            DA.SetDataTree(OUT_PARAM_GRID_CELLS, rectangleTree);

            // Everything below here from line boundaries will output preview only
            if (!hasLicense)
            {
                string sensorCountMessage = "sensors";
                if (sensors.Count > EVALUATION_SENSOR_COUNT_LIMIT)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Input too large. Trial evaluation limit is {EVALUATION_SENSOR_COUNT_LIMIT} {sensorCountMessage}, " +
                    $"your scene contains {sensors.Count}. " +
                    "Please enter license key by right-clicking this component.");
                    return;
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Running in trial evaluation. Limit is {EVALUATION_SENSOR_COUNT_LIMIT} {sensorCountMessage}, " +
                    $"your scene contains {sensors.Count}. " +
                    "Please enter license key by right-clicking this component.");
                }
            }

            if (wereLinesOpen)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some input Boundary Polylines were open, and so were closed at runtime.");
            }

            if (wereLinesFarFromOrigin)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some input Boundary Polylines were too far from the origin, and so the results may be inaccurate.");
            }

            // If no room produced sensors, there is nothing to trace; if only some rooms did, the
            // solve continues and the empty rooms just get empty branches.
            if (sensors.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "All rooms are too small for the sensor grid according to EN 17037:2018+A1:2021.");
                return;
            }
            else if (wereRoomsTooSmall)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some rooms are too small for the sensor grid according to EN 17037:2018+A1:2021.");
            }

            // Reads the volatile data directly and rejects it when it spans more than one path.
            if (Params.Input[IN_PARAM_SCENE_GEOMETRY].VolatileData.PathCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a flat list of Scene geometry.");
                return;
            }

            // Gather input geometry into a format ready for Ultralight.
            List<GH_SceneGeometry> sceneGeometry = new List<GH_SceneGeometry>();
            DA.GetDataList(IN_PARAM_SCENE_GEOMETRY, sceneGeometry);

            // The first pass only counts triangles, to size the array, and assigns material
            // indices.
            int totalTriangleCount = 0;
            uint materialCounter = 0;
            // Materials the comparer finds equal share one index, and indices follow first-seen
            // order, so index i always matches materialList[i]; for example, glass, wall, glass
            // maps to 0, 1, 0.
            Dictionary<Material, uint> materialMap = new Dictionary<Material, uint>(new MaterialEqualityComparer());
            List<Material> materialList = new List<Material>();
            foreach (GH_SceneGeometry goo in sceneGeometry)
            {
                // Null entries are rejected only in this first pass; the second pass relies on it.
                if (goo == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scene Geometry must not be null.");
                    return;
                }
                var faces = goo.Mesh.Faces;
                totalTriangleCount += faces.TriangleCount;
                if (!materialMap.ContainsKey(goo.Material))
                {
                    materialMap.Add(goo.Material, materialCounter);
                    materialList.Add(goo.Material);
                    ++materialCounter;
                }
            }

            int triangleListIndex = 0;
            Triangle[] sceneTriangles = new Triangle[totalTriangleCount];
            foreach (GH_SceneGeometry goo in sceneGeometry)
            {
                Mesh mesh = goo.Mesh;
                Material meshMaterial = goo.Material;
                uint meshMaterialIndex;
                // The return value is ignored because the first pass added every material to the
                // map.
                materialMap.TryGetValue(meshMaterial, out meshMaterialIndex);

                MeshFaceList faces = mesh.Faces;
                for (int i = 0; i < faces.TriangleCount; ++i)
                {
                    Point3f p0, p1, p2, p3;
                    // The fourth vertex is not used; only three corners go into each Triangle.
                    faces.GetFaceVertices(i, out p0, out p1, out p2, out p3);

                    sceneTriangles[triangleListIndex].v0.x = p0.X;
                    sceneTriangles[triangleListIndex].v0.y = p0.Y;
                    sceneTriangles[triangleListIndex].v0.z = p0.Z;

                    sceneTriangles[triangleListIndex].v1.x = p1.X;
                    sceneTriangles[triangleListIndex].v1.y = p1.Y;
                    sceneTriangles[triangleListIndex].v1.z = p1.Z;

                    sceneTriangles[triangleListIndex].v2.x = p2.X;
                    sceneTriangles[triangleListIndex].v2.y = p2.Y;
                    sceneTriangles[triangleListIndex].v2.z = p2.Z;

                    // This index points into the material array that is passed to the compute
                    // call.
                    sceneTriangles[triangleListIndex].material_index = meshMaterialIndex;

                    ++triangleListIndex;
                }
            }

            // Compute BVH
            UltralightBvhHandle bvhHandle;
            fixed (Triangle* trianglesBasePtr = sceneTriangles)
            fixed (byte* messageBufferBasePtr = errorMessageBuffer)
            {
                // One BVH is built over all scene triangles and is shared by the sensors of every
                // room.
                UltralightBvhCreateStatus status = UltralightBindings.ultralight_bvh_create(
                    &bvhHandle, 
                    trianglesBasePtr,
                    (nuint)totalTriangleCount,
                    messageBufferBasePtr,
                    (nuint)errorMessageBuffer.Length);
                if (status != UltralightBvhCreateStatus.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                    return;
                }
            }

            // Compute sensor values
            DfSensor[] sensorArray = sensors.ToArray();
            // The list is copied into an array for pinning, keeping the order that material_index
            // refers to.
            Material[] materialArray = new Material[materialList.Count];
            for (int i = 0; i < materialList.Count; ++i)
            {
                materialArray[i] = materialList[i];
            }
            fixed (Material* materialsBasePtr = materialArray)
            fixed (DfSensor* sensorArrayBasePtr = sensorArray)
            fixed (byte* messageBufferBasePtr = errorMessageBuffer)
            {
                UltralightComputeDfStatus computeStatus = UltralightBindings.ultralight_compute_df(
                    bvhHandle,
                    materialsBasePtr,
                    (nuint)materialList.Count,
                    sensorArrayBasePtr,
                    (nuint)sensorArray.Length,
                    rayCount,
                    bounceCount,
                    SkyType.SKY_TYPE_CIE_1,
                    messageBufferBasePtr,
                    (nuint)errorMessageBuffer.Length);
                if (computeStatus != UltralightComputeDfStatus.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                    // Cleared so that a message from the destroy call is not mixed with this text.
                    Array.Clear(errorMessageBuffer, 0, errorMessageBuffer.Length);
                }

                // Destroy runs even when the compute call failed, so the BVH handle is always
                // released inside this block.
                UltralightBvhDestroyStatus destroyStatus = UltralightBindings.ultralight_bvh_destroy(
                    bvhHandle,
                    messageBufferBasePtr,
                    (nuint)errorMessageBuffer.Length);
                if (destroyStatus != UltralightBvhDestroyStatus.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                }

                // The return is taken only after both native calls have run and reported their
                // errors.
                if (computeStatus != UltralightComputeDfStatus.Ok || destroyStatus != UltralightBvhDestroyStatus.Ok)
                {
                    return;
                }
            }

            // 3D gridding is done - sensors have values; now extract them back into Grasshopper structures
            CountryConstants constants;
            // Fetches the country's daylight factor thresholds for 100, 300, 500 and 750 lx, which
            // are used for the room ratings.
            UltralightBindings.ultralight_country_constants((Country)countryIndex, &constants);

            var perRoomDataTree = new DataTree<double>();
            var perRoomSatisfaction = new DataTree<GH_Des_EN_SatisfactionLevel>();
            // Running position in the flat sensor array, advanced by each room's count; for
            // example, counts [4, 0, 6] read entries 0–3, then none, then 4–9.
            int sensorTreeIndex = 0;
            for (int roomIndex = 0; roomIndex < boundsPerRoom.Paths.Count; ++roomIndex)
            {
                GH_Path roomDataPath = boundsPerRoom.Paths[roomIndex];
                perRoomDataTree.EnsurePath(roomDataPath);
                perRoomSatisfaction.EnsurePath(roomDataPath);

                // Distribute sensor values into appropriate data tree branches
                int sensorValueCount = sensorCounts[roomIndex];
                float[] dataValuesList = new float[sensorValueCount];
                for (int i = 0; i < sensorValueCount; ++i)
                {
                    float val = sensorArray[sensorTreeIndex].value;
                    dataValuesList[i] = val;
                    perRoomDataTree.Add(val, roomDataPath);
                    ++sensorTreeIndex;
                }

                // Daylight can not be evaluated - don't try wildly guessing from zero-size data buffers
                if (dataValuesList.Length == 0)
                {
                    continue;
                }

                // Compute room satisfaction level
                SatisfactionLevel satis = SatisfactionLevel.Insufficient;
                fixed (float* valuesBasePtr = dataValuesList)
                fixed (byte* messageBufferBasePtr = errorMessageBuffer)
                {
                    // The native code rates the room from its sensor values against the four
                    // country thresholds.
                    UltralightEvaluateRoomStatus evalStatus = UltralightBindings.ultralight_evaluate_df_room(
                        valuesBasePtr,
                        (nuint)dataValuesList.Length,
                        constants.df_100lx,
                        constants.df_300lx,
                        constants.df_500lx,
                        constants.df_750lx,
                        &satis,
                        messageBufferBasePtr,
                        (nuint)errorMessageBuffer.Length);
                    if (evalStatus != UltralightEvaluateRoomStatus.Ok)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        RhinoApp.WriteLine(Encoding.UTF8.GetString(errorMessageBuffer));
                        return;
                    }
                }

                perRoomSatisfaction.Add(new GH_Des_EN_SatisfactionLevel(satis), roomDataPath);
            }

            DA.SetDataTree(OUT_PARAM_SENSOR_VALUES, perRoomDataTree);
            DA.SetDataTree(OUT_PARAM_SAT_LEVELS, perRoomSatisfaction);
        }

        /// <summary>
        /// Inserts a space before each uppercase letter after the first character. inserted counts
        /// the spaces already added, so j + inserted maps the original position into the growing
        /// string; for example, "NewZealand" becomes "New Zealand".
        /// </summary>
        private static string[] GetCountryNames()
        {
            string[] countries = System.Enum.GetNames(typeof(Country));
            for (int i = 0; i < countries.Length; ++i)
            {
                string final = countries[i];
                int inserted = 0;
                for (int j = 1; j < countries[i].Length; ++j)
                {
                    if (char.IsUpper(countries[i][j]))
                    {
                        final = final.Insert(j + inserted, " ");
                        ++inserted;
                    }
                }
                countries[i] = final;
            }
            return countries;
        }

        /// <summary>
        /// Without a session, the menu offers entering or getting a key; with one, it offers
        /// removal. Entries that change the license expire the solution so SolveInstance runs
        /// again.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (License.HasSession("ultralight") == false)
            {
                // Asks for the key dialog to be shown on the next acquire, acquires right away,
                // then recomputes so the license check sees the new session.
                GH_DocumentObject.Menu_AppendItem(menu, "Enter License Key", (object _, EventArgs _) =>
                {
                    License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                    License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");
                    Instances.ActiveCanvas.Document.ExpireSolution();
                });
                GH_DocumentObject.Menu_AppendItem(menu, "Get License Key", (object _, EventArgs _) =>
                {
                    // Opens the link through the shell; any failure is caught and reported in a
                    // dialog.
                    try
                    {
                        Process.Start(new ProcessStartInfo("https://license-portal.example/license")
                        {
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        Dialogs.ShowMessage("Error opening URL: https://license-portal.example/license", "Error message");
                    }
                });
            }
            else
            {
                GH_DocumentObject.Menu_AppendItem(menu, "Remove License Key", (object _, EventArgs _) =>
                {
                    // Only a Yes answer drops the session and recomputes; any other answer leaves
                    // the license unchanged.
                    DialogResult result = MessageBox.Show("Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.", "Remove License Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (result == DialogResult.Yes)
                    {
                        License.DropSession("ultralight");
                        Instances.ActiveCanvas.Document.ExpireSolution();
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "License key preserved.");
                    }
                });
            }

            // The base items are appended after the license entries.
            base.AppendAdditionalMenuItems(menu);
        }
    }
}
