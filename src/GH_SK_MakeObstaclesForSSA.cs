/*
 * Grasshopper component that, for each sensor point and its facing normal, builds two meshes for
 * shading-angle analysis: an equivalent obstacle and an obstacle model. SolveInstance validates
 * the sensor trees and scalar inputs, flattens the lot curves into ground-level polylines and
 * merges the building geometry into one mesh used for every sensor. For each sensor it measures
 * the horizontal angular span of every lot and merges overlapping spans. The equivalent obstacle
 * is a fixed 10-unit half-disc with a wall whose height follows the equivalent angle. The obstacle
 * mesh is built from walls outside the lot spans, ground sectors inside them and the building
 * mesh, and both outputs are written only if no error stops the solve part way.
 */
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Ultralight
{
    public class GH_SK_MakeObstaclesForSSA : GH_Component
    {
        /// <summary>
        /// Input indices must match the order in which RegisterInputParams adds the parameters, and
        /// the output indices below follow RegisterOutputParams the same way.
        /// </summary>
        private const int PARAM_IN_SENSOR_POSITIONS = 0;
        private const int PARAM_IN_SENSOR_NORMALS = 1;
        private const int PARAM_IN_EQUIVALENT_ANGLE = 2;
        private const int PARAM_IN_MY_LOTS = 3;
        private const int PARAM_IN_MY_GEOMETRY = 4;
        private const int PARAM_IN_MY_GROUND_ELEVATION = 5;

        private const int PARAM_OUT_EQUIVALENT_OBSTACLES = 0;
        private const int PARAM_OUT_OBSTACLES = 1;

        /// <summary>
        /// Sets the component's name, nickname and description, and the tab and panel it appears
        /// under; the tab name is built from Config values.
        /// </summary>
        public GH_SK_MakeObstaclesForSSA()
          : base("SSA Obstacles", "SSA",
                "Prepare obstacles for Summary Shading Angle computation according to STN 73 0580-1:2025.\n" +
                "Specific for Slovakia.",
                Config.Company + " " + Config.Title, "Country Specific")
        {
            // Shows the version hint under the component on the canvas.
            Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon => Properties.Icon_GH_SK_MakeObstaclesForSSA;

        /// <summary>
        /// Grasshopper matches saved component instances to this class by this GUID, so it has to
        /// stay fixed for existing definitions to load.
        /// </summary>
        public override Guid ComponentGuid => new("d9cd6ef5-d6fd-4655-9f95-eefb3534fff2");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both sensor inputs are trees; positions and normals are paired first by branch index
            // and then by item index within the branch.
            pManager.AddPointParameter("Sensor Positions", "SP", "Positions of the sensors.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Sensor Normals", "SN", "Normals of the sensors.", GH_ParamAccess.tree);

            // The angle is read in radians; the default is 25 degrees converted, and SolveInstance
            // accepts values from 0 to pi/2.
            pManager.AddNumberParameter("Equivalent Angle", "EA", "Equivalent angle for the sensor.", GH_ParamAccess.item, RhinoMath.ToRadians(25.0));

            pManager.AddCurveParameter("My Lots", "ML", "Lots of the building.", GH_ParamAccess.list);
            pManager.AddGeometryParameter("My Geometry", "MG", "Geometry of the building.", GH_ParamAccess.list);
            // Only the building geometry may be left empty; with none connected, each obstacle
            // mesh holds only the parts derived from the lots.
            pManager[PARAM_IN_MY_GEOMETRY].Optional = true;

            pManager.AddNumberParameter("Ground Elevation", "GE", "Vertical distance of the actual ground from the world zero Z coordinate.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output branches are numbered by input branch index rather than by the input paths,
            // as built with GH_Path in the sensor loop.
            pManager.AddMeshParameter("Equivalent Obstacle", "EO", "Equivalent obstacle for the sensor.", GH_ParamAccess.tree);
            pManager.AddMeshParameter("Obstacle", "O", "Obstacle for the sensor.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A failed read ends the solve without adding a message of its own.
            if (!DA.GetDataTree(PARAM_IN_SENSOR_POSITIONS, out GH_Structure<GH_Point> gh_sensorPositions))
            {
                return;
            }

            if (!DA.GetDataTree(PARAM_IN_SENSOR_NORMALS, out GH_Structure<GH_Vector> gh_sensorNormals))
            {
                return;
            }

            // Both the branch count and every branch's item count must match; a single mismatched
            // branch stops the whole solve.
            if (gh_sensorNormals.Branches.Count != gh_sensorPositions.Branches.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Number of sensor positions and normals must be the same.");
                return;
            }

            for (int i = 0; i < gh_sensorPositions.Branches.Count; i++)
            {
                if (gh_sensorPositions.Branches[i].Count != gh_sensorNormals.Branches[i].Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Number of sensor positions and normals must be the same.");
                    return;
                }
            }

            double equivalentAngle = 0.0;

            if (!DA.GetData(PARAM_IN_EQUIVALENT_ANGLE, ref equivalentAngle))
            {
                return;
            }

            // The check is in radians; a value of 0 makes every wall top built below fall to the
            // sensor's own altitude.
            if (equivalentAngle < 0.0 || equivalentAngle > (Math.PI / 2))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Equivalent angle must be between 0 and 90 degrees.");

                return;
            }

            double groundElevation = 0.0;

            if (!DA.GetData(PARAM_IN_MY_GROUND_ELEVATION, ref groundElevation))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get ground elevation.");

                return;
            }

            // Only the lowest sensor across all branches is checked: less than Config.Epsilon
            // above the ground is an error and less than 2 units is a warning, e.g. sensors at Z
            // 0.5 and 6 over ground 0 give the warning.
            var min_sensor_position = gh_sensorPositions.Min(p => p.Value.Z);
            if (min_sensor_position - groundElevation < Config.Epsilon)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Sensor is too close to the ground or under ground.");

                return;
            }
            else if (min_sensor_position - groundElevation < 2.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Sensor is less than 2 meters above the ground.");
            }

            var myLots = new List<Curve>();

            // Lots are required, since the angular spans that shape the obstacle mesh come from
            // them.
            if (!DA.GetDataList(PARAM_IN_MY_LOTS, myLots))
            {
                return;
            }

            // Check – none null lot in list

            if (myLots.Any(lot => lot == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some of My lots are null.");

                return;
            }

            // Convert Curves to Polylines

            List<Polyline> myLotPolylines = new(myLots.Count);

            foreach (var lot in myLots)
            {
                // Each lot curve is approximated by a polyline (tolerance 0.1, angle tolerance
                // 0.01, segment lengths 1 to 10) and every vertex is dropped to the ground
                // elevation, so all later angle and distance work is planar at that height.
                var polyline = new Polyline(lot.ToPolyline(0.1, 0.01, 1.0, 10.0).ToPolyline().Select(point => new Point3d(point.X, point.Y, groundElevation)));
                myLotPolylines.Add(polyline);
            }

            // Collect My Geometry

            var myGeometry = new List<GeometryBase>();

            // The return value is ignored, so an unconnected optional input just leaves the list
            // empty.
            DA.GetDataList(PARAM_IN_MY_GEOMETRY, myGeometry);

            // Check – none null geometry in list

            if (myGeometry.Any(geometry => geometry == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some of My geometry is null.");

                return;
            }

            // Add geometry to my mesh

            var myMesh = new Mesh();

            foreach (var geometry in myGeometry)
            {
                // Each geometry adds its faces to myMesh; the first failed conversion or
                // unsupported type stops the whole solve.
                if (geometry is Brep brep)
                {
                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Minimal);

                    if (meshes == null || meshes.Length == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create mesh from Brep.");

                        return;
                    }

                    foreach (var mesh in meshes)
                    {
                        mesh.Faces.ConvertQuadsToTriangles();
                        myMesh.Append(mesh);
                    }
                }
                else if (geometry is Mesh mesh)
                {
                    // Triangulation changes this mesh object itself before its faces are copied
                    // into myMesh.
                    mesh.Faces.ConvertQuadsToTriangles();

                    myMesh.Append(mesh);
                }
                else if (geometry.HasBrepForm)
                {
                    var convertedBrep = Brep.TryConvertBrep(geometry);

                    if (convertedBrep == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to convert to Brep.");

                        return;
                    }

                    // Unlike the Brep branch, these meshes use FastRenderMesh and are not
                    // triangulated, so quads can remain in myMesh.
                    var meshes = Mesh.CreateFromBrep(convertedBrep, MeshingParameters.FastRenderMesh);

                    if (meshes == null || meshes.Length == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create mesh from Brep.");

                        return;
                    }

                    foreach (var _mesh in meshes)
                    {
                        myMesh.Append(_mesh);
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry must be a Brep or a Mesh.");
                    return;
                }
            }

            // The lowest point of the combined building is compared with the ground; a gap above
            // Config.Epsilon only adds a blank-level remark and does not stop the solve.
            var myBoundingBox = myMesh.GetBoundingBox(true);

            if (Math.Abs(myBoundingBox.Min.Z - groundElevation) > Config.Epsilon)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Proposed building is not on the ground.");
            }

            // Both trees get one branch per input branch, created even when a sensor in that
            // branch produces no meshes.
            var equivalentObstacles = new DataTree<GH_Mesh>();
            var obstacles = new DataTree<GH_Mesh>();

            for (int i = 0; i < gh_sensorPositions.Branches.Count; i++)
            {
                // Paths are rebuilt as {i}, so the input branch paths themselves are not carried
                // over.
                GH_Path path = new GH_Path(i);

                equivalentObstacles.EnsurePath(path);
                obstacles.EnsurePath(path);

                var origins = gh_sensorPositions.Branches[i];
                var normals = gh_sensorNormals.Branches[i];

                for (int j = 0; j < origins.Count; j++)
                {
                    var normal = normals[j];

                    // X is the sensor normal flattened to the ground plane; it is the forward
                    // direction from which all later angles are measured.
                    Vector3d X = new(normal.Value.X, normal.Value.Y, 0.0);

                    // A normal with no horizontal part cannot define forward, and this return
                    // discards the results of all sensors processed so far.
                    if (X.IsZero)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Normal vector cannot be vertical.");
                        return;
                    }

                    X.Unitize();

                    // Project sensor position onto horizontal plane (set Z to ground level)
                    var sensorPosition = origins[j].Value;
                    var sensorAltitude = sensorPosition.Z;
                    // All footprint geometry is built at ground level from this point;
                    // sensorAltitude is kept to lift wall tops relative to the sensor.
                    var projectedSensorPosition = new Point3d(sensorPosition.X, sensorPosition.Y, groundElevation);

                    // For each lot

                    List<LotInterval> lotIntervals = new();

                    foreach (Polyline lotPolyline in myLotPolylines)
                    {
                        // An empty polyline contributes no interval, so lotIntervals ends up empty
                        // only when no lot polyline has any points.
                        if (lotPolyline.Count == 0)
                        {
                            continue;
                        }

                        // Angles are measured counterclockwise about Z from the backward
                        // direction, in [0, 2pi), so forward is pi, the sensor's left lies above
                        // pi and its right below pi.
                        var backwardDirection = -X;

                        Point3d lotStartPoint = Point3d.Unset;
                        Point3d lotEndPoint = Point3d.Unset;

                        double lotStartAngle = double.MaxValue;
                        double lotEndAngle = double.MinValue;

                        foreach (Point3d lotPoint in lotPolyline)
                        {
                            Vector3d sensorToLot = lotPoint - projectedSensorPosition;
                            sensorToLot.Unitize();

                            // Example with X = (1,0,0): a lot point at (10,5) relative to the
                            // sensor gives atan2(-0.447, -0.894) = -2.678, shifted to 3.605, which
                            // is pi + 0.464, a point left of forward.
                            double angle = Math.Atan2(Vector3d.CrossProduct(backwardDirection, sensorToLot).Z, backwardDirection * sensorToLot);

                            if (angle < 0)
                            {
                                angle += Math.PI * 2;
                            }

                            if (angle < lotStartAngle)
                            {
                                lotStartAngle = angle;
                                lotStartPoint = lotPoint;
                            }

                            if (angle > lotEndAngle)
                            {
                                lotEndAngle = angle;
                                lotEndPoint = lotPoint;
                            }
                        }

                        // Start takes the vertex with the largest angle (left-most) and End the
                        // one with the smallest (right-most), so each interval runs from left to
                        // right.
                        LotInterval lotInterval = new()
                        {
                            Start = lotEndPoint,
                            End = lotStartPoint,
                            StartAngle = lotEndAngle,
                            EndAngle = lotStartAngle,
                        };

                        lotIntervals.Add(lotInterval);
                    }

                    // Such a sensor gets neither mesh, but its branch still exists from
                    // EnsurePath.
                    if (lotIntervals.Count == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Sensor cannot see any of the lots.");
                        continue;
                    }

                    // Sort by start angle descending
                    lotIntervals.Sort((intervalA, intervalB) => intervalB.StartAngle.CompareTo(intervalA.StartAngle));

                    // Merge overlapping intervals

                    List<LotInterval> mergedIntervals = new();

                    // After sorting, intervals run from the left-most start towards the right.
                    // LotInterval is a struct, so currentInterval is a copy and extending it
                    // leaves lotIntervals untouched until it is added to mergedIntervals.
                    var currentInterval = lotIntervals[0];

                    for (int r = 1; r < lotIntervals.Count; r++)
                    {
                        var interval = lotIntervals[r];

                        // The next interval starts at or right of the current start and overlaps
                        // when its start is not right of the current end. Example: current 3.5 to
                        // 3.0 and next 3.2 to 2.8 merge to 3.5 to 2.8; next 3.1 to 3.05 lies
                        // inside and changes nothing; a next start of 2.5 leaves a gap and closes
                        // the current interval.
                        if (currentInterval.EndAngle <= interval.StartAngle)
                        {
                            if (currentInterval.EndAngle >= interval.EndAngle)
                            {
                                currentInterval.End = interval.End;
                                currentInterval.EndAngle = interval.EndAngle;
                            }
                        }
                        else
                        {
                            mergedIntervals.Add(currentInterval);
                            currentInterval = interval;
                        }
                    }

                    // The last open interval is always added, so mergedIntervals holds at least
                    // one interval, ordered left to right and non-overlapping.
                    mergedIntervals.Add(currentInterval);

                    // Create equivalent obstacle (radius=10m) from horizontal sensor normal and equivalent angle

                    double stepAngle = 2 * Math.PI / 128.0;

                    // The equivalent obstacle is a half-disc of radius 10 on the ground in front
                    // of the sensor plus a wall along its arc, built as four strips that share no
                    // vertices.
                    Mesh eo = new();

                    // Vertex 0 is the centre referenced by both floor fans.
                    eo.Vertices.Add(projectedSensorPosition);

                    Vector3d radialVector = X;
                    radialVector.Unitize();
                    radialVector *= 10.0;

                    eo.Vertices.Add(projectedSensorPosition + radialVector);

                    // Left floor fan: a positive rotation about Z turns from forward towards the
                    // sensor's left, adding one triangle per step up to 90 degrees.
                    for (int k = 1; k <= 32; k++)
                    {
                        radialVector.Rotate(stepAngle, Vector3d.ZAxis);
                        eo.Vertices.Add(projectedSensorPosition + radialVector);
                        eo.Faces.AddFace(0, eo.Vertices.Count - 2, eo.Vertices.Count - 1);
                    }

                    radialVector = X;
                    radialVector.Unitize();
                    radialVector *= 10.0;

                    eo.Vertices.Add(projectedSensorPosition + radialVector);

                    // The wall height above the sensor at angle a from forward is
                    // 10·tan(EA)·cos(a); the top adds sensorAltitude - groundElevation because the
                    // base point sits at ground elevation. With EA of 25 degrees this gives 4.66
                    // at forward and 3.30 at 45 degrees.
                    var verticalOffset = 10.0 * Math.Tan(equivalentAngle);

                    eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, verticalOffset + sensorAltitude - groundElevation));

                    // Columns at steps 1 to 31; each quad joins the previous bottom and top
                    // vertices with the new ones, and the column at 90 degrees is added after the
                    // loop at the sensor's height.
                    for (int k = 1; k < 32; k++)
                    {
                        double radius = verticalOffset * Math.Cos(stepAngle * k);
                        radialVector.Rotate(stepAngle, Vector3d.ZAxis);
                        eo.Vertices.Add(projectedSensorPosition + radialVector);
                        eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, radius + sensorAltitude - groundElevation));
                        eo.Faces.AddFace(eo.Vertices.Count - 4, eo.Vertices.Count - 3, eo.Vertices.Count - 1, eo.Vertices.Count - 2);
                    }

                    radialVector.Rotate(stepAngle, Vector3d.ZAxis);
                    eo.Vertices.Add(projectedSensorPosition + radialVector);
                    eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, sensorAltitude - groundElevation));
                    eo.Faces.AddFace(eo.Vertices.Count - 4, eo.Vertices.Count - 3, eo.Vertices.Count - 1, eo.Vertices.Count - 2);

                    radialVector = X;
                    radialVector.Unitize();
                    radialVector *= 10.0;

                    eo.Vertices.Add(projectedSensorPosition + radialVector);

                    // The right floor fan mirrors the left with negative rotation; the reversed
                    // vertex order keeps these faces oriented the same way as the left fan's.
                    for (int k = 1; k <= 32; k++)
                    {
                        radialVector.Rotate(-stepAngle, Vector3d.ZAxis);
                        eo.Vertices.Add(projectedSensorPosition + radialVector);
                        eo.Faces.AddFace(0, eo.Vertices.Count - 1, eo.Vertices.Count - 2);
                    }

                    radialVector = X;
                    radialVector.Unitize();
                    radialVector *= 10.0;

                    eo.Vertices.Add(projectedSensorPosition + radialVector);

                    eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, verticalOffset + sensorAltitude - groundElevation));

                    for (int k = 1; k < 32; k++)
                    {
                        double radius = verticalOffset * Math.Cos(stepAngle * k);
                        radialVector.Rotate(-stepAngle, Vector3d.ZAxis);
                        eo.Vertices.Add(projectedSensorPosition + radialVector);
                        eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, radius + sensorAltitude - groundElevation));
                        // The same wall mirrored to the right; the swapped vertex order keeps the
                        // quads facing the same way as on the left.
                        eo.Faces.AddFace(eo.Vertices.Count - 4, eo.Vertices.Count - 2, eo.Vertices.Count - 1, eo.Vertices.Count - 3);
                    }

                    radialVector.Rotate(-stepAngle, Vector3d.ZAxis);
                    eo.Vertices.Add(projectedSensorPosition + radialVector);
                    eo.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, sensorAltitude - groundElevation));
                    eo.Faces.AddFace(eo.Vertices.Count - 4, eo.Vertices.Count - 2, eo.Vertices.Count - 1, eo.Vertices.Count - 3);


                    // One equivalent obstacle is added per sensor, in sensor order within the
                    // branch.
                    equivalentObstacles.Add(new GH_Mesh(eo), path);

                    // Create sensor interval visualization mesh

                    Mesh m = new Mesh();

                    // Left side (from horizontal to left-most interval start)
                    Point3d startPoint = mergedIntervals[0].Start;
                    // The left-most merged start; the left wall runs from its direction round to
                    // 90 degrees left, at that point's distance.
                    Vector3d startVector = startPoint - projectedSensorPosition;

                    // VectorAngle is unsigned (0 to pi), so a start more than 90 degrees from
                    // forward on either side skips the left wall; a start right of forward is made
                    // negative below.
                    double startAngle = Vector3d.VectorAngle(startVector, X);

                    if (startAngle <= Math.PI / 2)
                    {
                        if (Vector3d.CrossProduct(X, startVector).Z < 0)
                        {
                            startAngle = -startAngle;
                        }

                        // The step count keeps roughly the equivalent obstacle's resolution: a
                        // start 30 degrees left gives floor(10.67) = 10 and 22 steps of 0.0476
                        // rad, while 30 degrees right gives floor(-10.67) = -11 and 43 steps of
                        // 0.0487 rad.
                        int intervals = (int)Math.Floor(startAngle / stepAngle);
                        int iterations = 32 - intervals;

                        double angleStep = (Math.PI / 2 - startAngle) / iterations;

                        m.Vertices.Add(projectedSensorPosition);
                        m.Vertices.Add(startPoint);

                        radialVector = startVector;

                        m.Vertices.Add(projectedSensorPosition + radialVector);

                        for (int k = 1; k <= iterations; k++)
                        {
                            radialVector.Rotate(angleStep, Vector3d.ZAxis);
                            m.Vertices.Add(projectedSensorPosition + radialVector);
                            m.Faces.AddFace(0, m.Vertices.Count - 2, m.Vertices.Count - 1);
                        }

                        radialVector = startVector;
                        m.Vertices.Add(projectedSensorPosition + radialVector);

                        // Heights follow the equivalent obstacle's profile scaled to the start
                        // point's distance, length·tan(EA)·cos(angle), so from the sensor the wall
                        // top rises at the same elevation angle as the equivalent obstacle in that
                        // direction.
                        var startVerticalOffset = startVector.Length * Math.Tan(equivalentAngle) * Math.Cos(startAngle);
                        m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, startVerticalOffset + sensorAltitude - groundElevation));

                        for (int k = 1; k < iterations; k++)
                        {
                            double angle = startAngle + angleStep * k;
                            double radius = startVector.Length * Math.Tan(equivalentAngle) * Math.Cos(angle);

                            radialVector.Rotate(angleStep, Vector3d.ZAxis);
                            m.Vertices.Add(projectedSensorPosition + radialVector);
                            m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, radius + sensorAltitude - groundElevation));
                            m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);
                        }

                        radialVector.Rotate(angleStep, Vector3d.ZAxis);
                        m.Vertices.Add(projectedSensorPosition + radialVector);
                        m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, sensorAltitude - groundElevation));
                        m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);
                    }

                    // Right side (from right-most interval end to horizontal)
                    Point3d endPoint = mergedIntervals[mergedIntervals.Count - 1].End;
                    // Mirror of the left side for the right-most end, sweeping negatively to 90
                    // degrees right; here a point left of forward is the one made negative.
                    Vector3d endVector = endPoint - projectedSensorPosition;

                    double backwardAngle = Vector3d.VectorAngle(endVector, X);

                    if (backwardAngle <= Math.PI / 2)
                    {
                        if (Vector3d.CrossProduct(X, endVector).Z > 0)
                        {
                            backwardAngle = -backwardAngle;
                        }

                        int intervals = (int)Math.Floor(backwardAngle / stepAngle);
                        int iterations = 32 - intervals;

                        double angleStep = (Math.PI / 2 - backwardAngle) / iterations;

                        // If the left side was skipped, this becomes vertex 0, so index 0 used by
                        // the fan below is the sensor's ground point either way.
                        m.Vertices.Add(projectedSensorPosition);
                        m.Vertices.Add(endPoint);

                        radialVector = endVector;

                        m.Vertices.Add(projectedSensorPosition + radialVector);

                        for (int k = 1; k <= iterations; k++)
                        {
                            radialVector.Rotate(-angleStep, Vector3d.ZAxis);
                            m.Vertices.Add(projectedSensorPosition + radialVector);
                            m.Faces.AddFace(0, m.Vertices.Count - 1, m.Vertices.Count - 2);
                        }

                        radialVector = endVector;
                        m.Vertices.Add(projectedSensorPosition + radialVector);

                        var endVerticalOffset = endVector.Length * Math.Tan(equivalentAngle) * Math.Cos(backwardAngle);
                        m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, endVerticalOffset + sensorAltitude - groundElevation));

                        for (int k = 1; k < iterations; k++)
                        {
                            double radius = endVector.Length * Math.Tan(equivalentAngle) * Math.Cos(backwardAngle + angleStep * k);

                            radialVector.Rotate(-angleStep, Vector3d.ZAxis);
                            m.Vertices.Add(projectedSensorPosition + radialVector);
                            m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, radius + sensorAltitude - groundElevation));
                            m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 2, m.Vertices.Count - 1, m.Vertices.Count - 3);
                        }

                        radialVector.Rotate(-angleStep, Vector3d.ZAxis);
                        m.Vertices.Add(projectedSensorPosition + radialVector);
                        m.Vertices.Add(projectedSensorPosition + radialVector + new Vector3d(0, 0, sensorAltitude - groundElevation));
                        m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 2, m.Vertices.Count - 1, m.Vertices.Count - 3);
                    }

                    // Triangles between intervals
                    for (int k = 0; k < mergedIntervals.Count - 1; k++)
                    {
                        // Between neighbouring merged intervals lies a direction with no lot; it
                        // gets a ground triangle and a wall from the previous end to the next
                        // start.
                        var previousInterval = mergedIntervals[k];
                        var nextInterval = mergedIntervals[k + 1];

                        // Triangles

                        m.Vertices.Add(projectedSensorPosition);
                        m.Vertices.Add(previousInterval.End);
                        m.Vertices.Add(nextInterval.Start);
                        m.Faces.AddFace(m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);

                        // Rectangles

                        var meshIndex = m.Vertices.Count;

                        var previousVector = previousInterval.End - projectedSensorPosition;
                        var nextVector = nextInterval.Start - projectedSensorPosition;

                        var previousBackwardAngle = Vector3d.VectorAngle(previousVector, X);
                        var nextBackwardAngle = Vector3d.VectorAngle(nextVector, X);

                        // Heights use the unsigned angle from forward, so the profile is symmetric
                        // left and right, as in the equivalent obstacle.
                        var previousVerticalOffset = previousVector.Length * Math.Tan(equivalentAngle) * Math.Cos(previousBackwardAngle);
                        var nextVerticalOffset = nextVector.Length * Math.Tan(equivalentAngle) * Math.Cos(nextBackwardAngle);

                        // These faces are added before their vertices; the indices rely on the
                        // four vertices appended right after, in the order marked 0 to 3.
                        m.Faces.AddFace(meshIndex, meshIndex + 1, meshIndex + 2);
                        m.Faces.AddFace(meshIndex + 2, meshIndex + 3, meshIndex + 0);

                        m.Vertices.Add(previousInterval.End); // 0
                        m.Vertices.Add(nextInterval.Start); // 1
                        m.Vertices.Add(nextInterval.Start + new Vector3d(0, 0, nextVerticalOffset + sensorAltitude - groundElevation)); // 2
                        m.Vertices.Add(previousInterval.End + new Vector3d(0, 0, previousVerticalOffset + sensorAltitude - groundElevation)); // 3
                    }


                    // Where a lot lies, the mesh gets a flat ground sector from the sensor to the
                    // lot's extreme points and then radially out to 100 and 5000 units beyond
                    // them, with no wall.
                    for (int k = 0; k < mergedIntervals.Count; k++)
                    {
                        var interval = mergedIntervals[k];

                        Point3d intervalStart = interval.Start;
                        Point3d intervalEnd = interval.End;

                        Vector3d toIntervalStart = intervalStart - projectedSensorPosition;
                        Vector3d toIntervalEnd = intervalEnd - projectedSensorPosition;

                        double intervalStartAngle = Vector3d.VectorAngle(toIntervalStart, X);
                        double intervalEndAngle = Vector3d.VectorAngle(toIntervalEnd, X);

                        Point3d startVectorEnd = intervalStart;
                        Point3d endVectorEnd = intervalEnd;
                        Vector3d startVector2 = toIntervalStart;
                        Vector3d endVector2 = toIntervalEnd;

                        // An endpoint more than 90 degrees from forward is replaced by a point at
                        // the same distance exactly 90 degrees to the same side, so the sector
                        // stays in the front half-plane.
                        if (intervalStartAngle > Math.PI / 2)
                        {
                            Vector3d altStartVector = X;
                            bool cpStart = Vector3d.CrossProduct(X, toIntervalStart).Z < 0;
                            altStartVector.Rotate(cpStart ? -Math.PI / 2 : Math.PI / 2, Vector3d.ZAxis);
                            altStartVector.Unitize();
                            altStartVector *= toIntervalStart.Length;
                            startVectorEnd = projectedSensorPosition + altStartVector;
                            startVector2 = altStartVector;
                        }

                        if (intervalEndAngle > Math.PI / 2)
                        {
                            Vector3d altEndVector = X;
                            bool cpEnd = Vector3d.CrossProduct(X, toIntervalEnd).Z < 0;
                            altEndVector.Rotate(cpEnd ? -Math.PI / 2 : Math.PI / 2, Vector3d.ZAxis);
                            altEndVector.Unitize();
                            altEndVector *= toIntervalEnd.Length;
                            endVectorEnd = projectedSensorPosition + altEndVector;
                            endVector2 = altEndVector;
                        }

                        var startVectorLength = startVector2.Length;
                        var endVectorLength = endVector2.Length;

                        startVector2.Unitize();
                        endVector2.Unitize();

                        m.Vertices.Add(projectedSensorPosition);
                        m.Vertices.Add(startVectorEnd);
                        m.Vertices.Add(endVectorEnd);
                        m.Faces.AddFace(m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);

                        // Each quad joins the previous pair of points to a new pair pushed outward
                        // along their own ray directions.
                        m.Vertices.Add(startVectorEnd + startVector2 * (100.0)); // 0
                        m.Vertices.Add(endVectorEnd + endVector2 * (100.0)); // 1
                        m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);

                        m.Vertices.Add(startVectorEnd + startVector2 * (5000.0)); // 0
                        m.Vertices.Add(endVectorEnd + endVector2 * (5000.0)); // 1
                        m.Faces.AddFace(m.Vertices.Count - 4, m.Vertices.Count - 3, m.Vertices.Count - 1, m.Vertices.Count - 2);
                    }

                    // Every sensor's obstacle mesh also receives a copy of the whole building
                    // mesh.
                    m.Append(myMesh);

                    obstacles.Add(new GH_Mesh(m), path);
                }
            }

            // Reached only when every sensor passed its checks; any earlier return leaves both
            // outputs unset.
            DA.SetDataTree(PARAM_OUT_EQUIVALENT_OBSTACLES, equivalentObstacles);
            DA.SetDataTree(PARAM_OUT_OBSTACLES, obstacles);
        }

        /// <summary>
        /// The part of the horizon a lot takes, seen from the sensor: its two extreme points and their angles.
        /// </summary>
        private struct LotInterval
        {
            /// <summary>
            /// Angles are measured counterclockwise from the sensor's backward direction; Start
            /// holds the point with the largest angle and End the one with the smallest, so
            /// StartAngle is never below EndAngle.
            /// </summary>
            public Point3d Start;
            public Point3d End;
            public double StartAngle;
            public double EndAngle;
        }
    }
}
