/*
 * Builds a Daylight Factor sensor grid from planar boundary polylines by handing the geometry to
 * the native Ultralight library. Inputs are validated first. All boundaries are then merged into
 * one closed-ring point list, checked to lie at one height, and flattened to single-precision XY
 * pairs. The native side creates a grid handle and reports a sensor count and cell size. The
 * sensors are then moved into a managed buffer, and the handle is destroyed. The destroy call is
 * reached even when the move fails, and it must come after the move. Finally, each sensor is
 * placed at the boundary height and given a rectangular cell rotated to the grid orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Spec_EN_DfGridConstruct : GH_Component
    {
        #region Parameter indices

        /// <summary>
        /// Input and output indices follow the order in which the parameters are registered.
        /// </summary>
        const int IN_PARAM_BOUNDS = 0;
        const int IN_PARAM_ORIENTATION = 1;
        const int IN_PARAM_DISTANCE_THRESHOLD = 2;
        const int IN_PARAM_DENSITY_FACTOR = 3;
        const int IN_PARAM_DIMENSION_THRESHOLD = 4;

        /// <summary>
        /// These presets serve as the registered defaults and also as the starting values for the
        /// variables read in SolveInstance.
        /// </summary>
        const float DistanceThresholdPreset = 0.5f;
        const float DensityFactorPreset = 1.0f;
        const float DimensionThresholdPreset = 1.0f;

        const int OUT_PARAM_SENSOR_POSITIONS = 0;
        const int OUT_PARAM_GRID_CELLS = 1;
        #endregion

        #region Constructor
        public GH_Spec_EN_DfGridConstruct() :
            base(
                "Daylight Factor Grid",
                "DaylightFactorGrid",
                "Create a Sensor grid for Daylight Factor computation from Polyline boundaries, in accordance with EN 17037:2018+A1:2021.\nAs an interpretation of STN 73 0580, a single row of sensors will be placed along the longer, valid axis. If neither axis is valid, it places a single sensor in the middle.",
                Config.Company + " " + Config.Title,
                "Daylight Factor"
                ) { Message = Config.VersionHint + "\n" + Config.UltralightForSpecialistsHint; }
        #endregion

        #region Component Properties
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_EN_DfGridConstruct;

        public override Guid ComponentGuid => new Guid("ca87c2a0-72bb-4f5d-8b8c-2e5889dfce22");
        #endregion

        #region Handled I/O

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundaries", "Bounds", "Planar Polylines representing room boundaries.\nA single room can be represented by multiple polylines - either as detached spaces or interruptions in plan, such as columns or obstacles.\nUnits: meters", GH_ParamAccess.list);
            // The default orientation, +Y, is the same vector used as the base of the angle
            // measurement, so it produces a rotation of zero.
            pManager.AddVectorParameter("Grid Orientation", "Orient", "A planar vector defining the grid orientation.", GH_ParamAccess.item, new Vector3d(0.0, 1.0, 0.0));
            pManager.AddNumberParameter("Obstacle Distance Threshold", "ObstDist", "The minimum distance the Sensors need to be from any obstacles.", GH_ParamAccess.item, DistanceThresholdPreset);
            pManager.AddNumberParameter("Density Factor", "Density", "The Sensor grid Density factor.", GH_ParamAccess.item, DensityFactorPreset);
            pManager.AddNumberParameter("Dimension Threshold", "DimThresh", "The minimum dimension of the room in X and Y directions.\nIf the room is smaller than this threshold, a single row of sensors will be placed in the middle.", GH_ParamAccess.item, DimensionThresholdPreset);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Sensor Positions", "SenPos", 
                "Daylight Factor Sensor positions.\nThe Sensor Positions are vertically aligned with the boundary polyline.\nDaylight Factor evaluation may require the sensors to be vertically elevated.", 
                GH_ParamAccess.list);
            pManager.AddRectangleParameter("Grid Cells", "Cells", 
                "Rectangular areas representing the Sensors.\nThe Grid Cells are vertically aligned with the boundary polyline.\nDaylight Factor evaluation may require the sensors to be vertically elevated.", 
                GH_ParamAccess.list);
        }
        #endregion
        #region SolveInstance

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            #region Check the document units
            // ActiveDoc can be null, and then the unit check is skipped. A non-metre document only
            // raises a warning, and the solve continues.
            Rhino.RhinoDoc rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
            if (rhinoDoc != null && rhinoDoc.ModelUnitSystem != Rhino.UnitSystem.Meters)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
            #endregion

            #region Process input
            List<Curve> lcBounds = new List<Curve>();
            if (!DA.GetDataList(IN_PARAM_BOUNDS, lcBounds)) 
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Boundary Polylines."); return; }
            // An empty list ends the solve silently, with no message.
            if (lcBounds.Count == 0) return;
            // Any single null, non-polyline or invalid curve aborts the whole solve. Partial
            // results are never produced.
            foreach (Curve curve in lcBounds)
            {
                if (curve == null)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Boundary Polylines are null."); return; }
                if (!curve.IsPolyline())
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Received non-Polyline curves on input."); return; }
                if (!curve.IsValid)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Boundary Polylines are invalid."); return; }
            }

            double fDistanceThreshold = DistanceThresholdPreset;
            if (!DA.GetData(IN_PARAM_DISTANCE_THRESHOLD, ref fDistanceThreshold))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Distance Threshold."); return; }
            // Zero passes this check. Only negative values are rejected here and for the two other
            // thresholds.
            if (fDistanceThreshold < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The distance threshold must be non-negative."); return; }

            double fDensityFactor = DensityFactorPreset;
            if (!DA.GetData(IN_PARAM_DENSITY_FACTOR, ref fDensityFactor))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Density Factor."); return; }
            if (fDensityFactor < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The density factor must be non-negative."); return; }

            Vector3d vOrientation = new Vector3d(0.0, 1.0, 0.0);
            if (!DA.GetData(IN_PARAM_ORIENTATION, ref vOrientation))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Orientation."); return; }
            // The vector must lie in the XY plane within Config.Epsilon, because only its X and Y
            // components are used for the angle.
            if (Math.Abs(vOrientation.Z) > Config.Epsilon)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Orientation must be planar."); return; }
            Vector2d Base = new Vector2d(0.0, 1.0);
            Vector2d Orientation = new Vector2d(vOrientation.X, vOrientation.Y);
            // The signed angle from +Y to the given direction is later passed both to the native
            // grid routine and to Transform.Rotation, which takes radians.
            double fOrientation = Maths.SignedVectorAngle(Base, Orientation);

            double fDimensionThreshold = DimensionThresholdPreset;
            if (!DA.GetData(IN_PARAM_DIMENSION_THRESHOLD, ref fDimensionThreshold))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Dimension Threshold."); return; }
            if (fDimensionThreshold < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The dimension threshold must be non-negative."); return; }

            bool wereLinesOpen = false;
            Polyline plBounds = new Polyline();
            foreach (Curve curve in lcBounds) 
            {
                Polyline pl;
                // The success flag is ignored. The IsPolyline check above is what allows the
                // conversion to be relied on here.
                curve.TryGetPolyline(out pl);
                // An open outline is closed by repeating its first point. For example, an open A,
                // B, C becomes A, B, C, A, so every ring in the merged list ends where it starts.
                if (!pl.IsClosed)
                {
                    pl.Add(pl[0]);
                    wereLinesOpen = true;
                }
                // All rings are joined into one polyline. The native routine receives a single
                // flat point array, with the repeated start points marking where one ring closes.
                plBounds.AddRange(pl);
            }
            if (wereLinesOpen)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some input Boundary Polylines were open, and so were closed at runtime.");
            #endregion

            #region Check that the boundary polygons form a single horizontal plane and populate the C-API format
            double minZ, maxZ;
            {
                var bbox = plBounds.BoundingBox;
                maxZ = bbox.Max.Z;
                minZ = bbox.Min.Z;
            }
            // The boundaries count as horizontal only if their total vertical spread is within
            // Config.PlanarityThreshold. minZ is kept as the height for every output sensor and
            // cell.
            if (maxZ - minZ > Config.PlanarityThreshold)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Boundary Polylines are not on a horizontal plane."); return; }

            // Z is dropped, and X and Y are narrowed to single precision to match the native Vec2
            // layout.
            var bounds = new Vec2[plBounds.Count];
            for (int i = 0; i < plBounds.Count; ++i) 
            {
                var point = plBounds[i];
                Vec2 p;
                p.x = (Single)point.X;
                p.y = (Single)point.Y;
                bounds[i] = p;
            }
            #endregion

            #region Call the creation routine and check for any errors
            UIntPtr sensorCount = UIntPtr.Zero;
            // The native calls write any error text as UTF-8 bytes into this fixed-size buffer.
            // The same buffer is reused by the create, move and destroy calls.
            const int errStrCapacity = 8192;
            byte[] errStr = new byte[errStrCapacity];

            // Pinning keeps both arrays at fixed addresses while the native code reads the bounds
            // and writes error text.
            fixed (Vec2* pBounds = bounds)
            fixed (byte* pErrStr = errStr)
            {
                var gridHandle = new UltralightDfGridHandle();
                var gridCellDimensions = new Vec2();

                // On return, the native routine has filled the grid handle, the cell dimensions
                // and the sensor count through the pointers passed to it.
                UltralightDfGridCreateStatus r = 
                    UltralightBindings.ultralight_df_grid_create(&gridHandle, &gridCellDimensions, &sensorCount, pBounds, (UIntPtr)bounds.Length, (Single)fDistanceThreshold, (Single)fDensityFactor, (Single)fOrientation, (Single)fDimensionThreshold, pErrStr, (UIntPtr)errStr.Length);
                // ErrGrid gets a user-facing explanation. Only the generic Err status sends the
                // native message to the Rhino command line.
                if (r == UltralightDfGridCreateStatus.ErrGrid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error creating the grid - make sure the boundaries are of non-zero area."); return;
                }
                else if (r == UltralightDfGridCreateStatus.Err)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    // The whole buffer is decoded, so any unused trailing zero bytes become part
                    // of the printed string.
                    Rhino.RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errStr));
                    Array.Clear(errStr, 0, errStr.Length); 
                    return;
                }
                #endregion

                #region Receive the data array
                // The managed buffer is sized from the count reported by the create call, and the
                // same count is passed back so the native side knows how much it may write.
                var sensorsBuffer = new Vec2[sensorCount.ToUInt64()];
                bool failed = false;
                // With zero sensors, the move is skipped and only a warning is raised. The handle
                // is still destroyed, and empty lists are output.
                if (sensorCount.ToUInt64() > 0)
                {
                    fixed (Vec2* pSensors = sensorsBuffer)
                    {
                        if (UltralightBindings.ultralight_df_grid_move_data(gridHandle, pSensors, sensorCount, pErrStr, (UIntPtr)errStr.Length) != UltralightDfGridMoveDataStatus.Ok)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                            Rhino.RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errStr));
                            Array.Clear(errStr, 0, errStr.Length);
                            // The failure is recorded rather than returned on, so the handle below
                            // is still destroyed before the method exits.
                            failed = true;
                        }
                    }
                }
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Sensor positions were generated.");
                #endregion

                #region Clean up the grid pointer
                // Destruction follows the move, because the move reads from the handle. If
                // destruction fails, the solve returns without outputs, even when the sensors were
                // received.
                if (UltralightBindings.ultralight_df_grid_destroy(gridHandle, pErrStr, (UIntPtr)errStr.Length) != UltralightDfGridDestroyStatus.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                    Rhino.RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errStr));
                    return;
                }
                if (failed)
                    return;
                #endregion

                #region Output the sensor positions
                List<Rhino.Geometry.Point3d> sensorPositions = new List<Rhino.Geometry.Point3d>();
                foreach (Vec2 sensor in sensorsBuffer) 
                    sensorPositions.Add(new Rhino.Geometry.Point3d(sensor.x, sensor.y, minZ));
                #endregion

                #region Output the cells
                // This is half of the cell's width and depth. For example, cell dimensions of 1.2
                // by 0.8 give (0.6, 0.4, 0), so a sensor at (5, 3) gets corners (4.4, 2.6) and
                // (5.6, 3.4).
                Vector3d diagonal = new Vector3d(gridCellDimensions.x, gridCellDimensions.y, 0) * 0.5f;
                double centreX = 0, centreY = 0;
                // The rectangle plane is world XY lifted to minZ. The corners already lie at that
                // height, so building the rectangle does not shift them.
                var pl = new Plane(new Point3d(centreX, centreY, minZ), Vector3d.ZAxis);
                List<Rhino.Geometry.Rectangle3d> cells = new List<Rhino.Geometry.Rectangle3d>();
                foreach (Rhino.Geometry.Point3d sensorPosition in sensorPositions)
                {
                    Rhino.Geometry.Point3d p = sensorPosition - diagonal;
                    Rhino.Geometry.Point3d q = sensorPosition + diagonal;
                    // Each cell is first built axis-aligned around its sensor, then rotated by the
                    // grid angle about the vertical axis through that sensor. This leaves the
                    // sensor position unchanged while matching the cell to the grid's orientation.
                    Rhino.Geometry.Transform xform = Rhino.Geometry.Transform.Rotation(fOrientation, sensorPosition);
                    Rhino.Geometry.Rectangle3d cell = new Rhino.Geometry.Rectangle3d(pl, p, q);
                    cell.Transform(xform);
                    cells.Add(cell);
                }
                #endregion

                DA.SetDataList(OUT_PARAM_SENSOR_POSITIONS, sensorPositions);
                DA.SetDataList(OUT_PARAM_GRID_CELLS, cells);
            }
        }
        #endregion
    }
}
