/*
 * Runs a direct-sunlight evaluation of apartment sensors against obstacle geometry through native
 * bindings and returns results per apartment. SolveInstance first checks the license session,
 * precision, apartments, north vector and obstacles. It then turns the obstacles into triangles
 * tagged with deduplicated material indices and flattens every sensor into one array in tree
 * order. Next it builds a BVH, runs the native computation over all sensors and destroys the BVH.
 * Last, it walks the apartment tree again in the same order, blends sensors per room and per
 * apartment, and converts milliseconds to hours for the output tree.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using RhinoLicenseLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using static Rhino.RhinoMath;

namespace Ultralight;

public class GH_Des_EN_DsCompute : GH_Component
{
    /// <summary>
    /// Number of sensors allowed when no license session is held. Larger inputs stop with an error
    /// and smaller ones run with a remark.
    /// </summary>
    const int EVALUATION_SENSOR_COUNT_LIMIT = 5;

    public GH_Des_EN_DsCompute()
      : base(
            "Direct Sunlight",
            "DirectSunlight",
            "Compute Direct Sunlight for an apartment within a scene containing obstacle geometry.\n" +
              $"North direction: World Y\n" +
              $"Units: meters\n" +
              $"The implementation is compliant with EN 17037:2018+A1:2021. The evaluation date is set to the 21st of March, as defined in EN 17037:2018+A1:2021.",
            $"{Config.Company} {Config.Title}",
            "Direct Sunlight")
    {
        // Shown under the component on the canvas. It is set once, when the component is
        // constructed.
        Message = $"{Config.VersionHint}\n{Config.UltralightForDesignersHint}";
    }

    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels, though it can still be placed by
    /// other means.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    protected override Bitmap Icon => Properties.Icon_GH_Des_EN_DsCompute;
    public override Guid ComponentGuid => new Guid("6283bf70-df0b-45b6-b681-855d9e6688a4");


    /// <summary>
    /// Display names built once from the Country enum. The array position equals the enum value, so
    /// an input index casts straight to Country.
    /// </summary>
    static readonly string[] CountryNames = GetCountryNames();
    static readonly ValueTuple<float, float, float> TargetHours = GetDsTargetLevels();
    /// <summary>
    /// Ray count chosen by the Precision input, indexed 0 to 2. Each count matches the stated step
    /// over a full day: 288 × 5 min, 1440 × 1 min and 7200 × 12 s all equal 24 hours.
    /// </summary>
    static readonly ushort[] RayCountPresets = [288, 1440, 7200];
    /// <summary>
    /// Fixed evaluation day. It is passed both to the native computation and into every result
    /// object, so the results carry the date they were computed for.
    /// </summary>
    static readonly ushort Day = 21, Month = 3, Year = 2019;

    const string LICENSE_PRODUCT = "ultralight";
    const string LICENSE_FEATURE = "ultralight";
    const string LICENSE_URL = "https://licensing.example/license";
    /// <summary>
    /// Tolerance used to treat the north vector's components as zero.
    /// </summary>
    const double SINGLE_EPSILON = 1.1920929e-07;
    /// <summary>
    /// Above this largest-magnitude coordinate only a warning is raised, and the obstacle is still
    /// used.
    /// </summary>
    const float OBSTACLE_MAX_COORDINATE = 16383.9f;
    const double SENSOR_MAX_COORDINATE = 2047;
    /// <summary>
    /// Converts native millisecond totals to hours, for example 5,400,000 ms / 3,600,000 = 1.5 h.
    /// </summary>
    const uint MILLIS_PER_HOUR = 3600000;

    /// <summary>
    /// These indices must follow the order of the Add calls in RegisterInputParams, because
    /// parameters are looked up by position.
    /// </summary>
    const int IN_PARAM_OBSTACLE_GEOMETRY = 0;
    const int IN_PARAM_DS_APARTMENTS = 1;
    const int IN_PARAM_NORTH_VECTOR = 2;
    const int IN_PARAM_COUNTRY_INDEX = 3;
    const int IN_PARAM_PRECISION = 4;
    const int OUT_PARAM_APT_RESULTS = 0;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGeometryParameter("Obstacle Geometry", "Geo", "Geometry that may obstruct the direct sunlight from reaching the sensors.\n" +
            $"Supported types:\n" +
            $"- Scene Geometry with opaque material (Non-Opaque geometry will be skipped)\n- Mesh\n- Geometry convertible to Mesh - BRep, Surface, Box, closed Curve\n" +
            $"Do not include glazing geometry.\n" +
            $"Provide a flat list of geometry common to apartments across all data tree branches." +
            $"Units: meters", GH_ParamAccess.list);
        // Optional, so apartments can be evaluated with no obstacles at all. In that case the BVH
        // is built from zero triangles.
        pManager[IN_PARAM_OBSTACLE_GEOMETRY].Optional = true;
        // Flatten mapping joins the incoming branches, and SolveInstance still rejects data whose
        // path count exceeds one.
        pManager[IN_PARAM_OBSTACLE_GEOMETRY].DataMapping = GH_DataMapping.Flatten;

        pManager.AddParameter(
            new GH_Des_EN_DsSensorsApartmentParameter(),
            "DS Apartment", "DSApt",
            "Apartments containing Direct Sunlight sensors distributed into rooms and windows in rooms.",
            GH_ParamAccess.tree
        );

        pManager.AddVectorParameter("North Vector", "North", "Vector for Direct Sunlight evaluation, indicating direction of North.", GH_ParamAccess.item, new Rhino.Geometry.Vector3d(0, 1, 0));

        {
            string options = "";
            // Builds the "index = name" lines for the tooltip, then trims the final newline.
            for (int i = 0; i < CountryNames.Length; ++i) { options += $"{i} = {CountryNames[i]}\n"; }
            options = options.TrimEnd('\n');
            pManager.AddIntegerParameter("Country Index", "Country", $"Index of the country where the evaluated project is located [0 to {Enum.GetValues(typeof(Country)).Length - 1}].\nUse right click to select from list.\n\n" + options, GH_ParamAccess.item, (int)Country.Germany);
            var input = pManager[IN_PARAM_COUNTRY_INDEX] as Param_Integer;
            // Named values fill the right-click menu. Each name maps to the same index the tooltip
            // lists.
            for (int i = 0; i < CountryNames.Length; ++i) { input.AddNamedValue(CountryNames[i], i); }
        }
        {
            pManager.AddIntegerParameter("Precision", "Prec", $"Interval between checked sun positions.\n" +
                $"Use right click to select from list.\n\n" +
                $"0 = Low (fast, 5 minute step)\n" +
                $"1 = Medium (default, 1 minute step)\n" +
                $"2 = High (slow, 12 second step)\n", GH_ParamAccess.item, 1);
            var input = pManager[IN_PARAM_PRECISION] as Param_Integer;
            input.AddNamedValue("Low (fast, 5 minute step)", 0);
            input.AddNamedValue("Medium (default, 1 minute step)", 1);
            input.AddNamedValue("High (slow, 12 second step)", 2);
        }
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new GH_Des_EN_DsResultsApartmentParameter(),
            "DS Apartment Results", "DSAptRes",
            "Results of Apartment evaluation for Direct Sunlight gains on the 21st of March.",
            GH_ParamAccess.tree);
    }

    protected override unsafe void SolveInstance(IGH_DataAccess DA)
    {
        bool hasSession = License.AcquireSession(Config.Company, Config.Title, LICENSE_PRODUCT, LICENSE_FEATURE);

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && doc.ModelUnitSystem != Rhino.UnitSystem.Meters)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The document units are not set to meters. Ensure all dimensions are in meters.");
        }

        int precisionIndex = 0;
        // The return value is ignored; the default of 1 set at registration normally supplies a
        // value.
        DA.GetData<int>(IN_PARAM_PRECISION, ref precisionIndex);
        if (precisionIndex < 0 || precisionIndex > 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Precision must be in range [0 to 2].");
            return;
        }
        ushort rayCount = RayCountPresets[precisionIndex];

        // The tree keeps its branch paths, and the results are later added under the same paths.
        DA.GetDataTree(IN_PARAM_DS_APARTMENTS, out GH_Structure<GH_Des_EN_DsSensorsApartment> aptTree);
        // A single null or invalid apartment stops the whole solve, so no partial output is
        // produced.
        if (aptTree.Any(a => a is null || !a.IsValid))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Some Direct Sunlight Apartments are null or invalid.");
            return;
        }

        // The sum of all RoomWindowCounts across every apartment sizes the flat sensor array
        // below. The code relies on each apartment's window counts adding up to its
        // SensorPositions length.
        int sensorCount = aptTree.SelectMany(a => a.RoomWindowCounts).Sum();

        // The session is acquired at the top of the solve, before any input is read, so the trial
        // limit can be checked against the sensor count.
        if (!hasSession)
        {
            string sensorName = "sensors";
            if (sensorCount > EVALUATION_SENSOR_COUNT_LIMIT)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Input too large. Trial evaluation limit is {EVALUATION_SENSOR_COUNT_LIMIT} {sensorName}, " +
                    $"your scene contains {sensorCount}. " +
                    $"Please enter license key by right-clicking this component.");
                return;
            }
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Running in trial evaluation. Limit is {EVALUATION_SENSOR_COUNT_LIMIT} {sensorName}, " +
                $"your scene contains {sensorCount}. " +
                $"Please enter license key by right-clicking this component.");
        }

        // Reads the raw volatile data so that a tree reaching this input is detected, despite the
        // Flatten mapping.
        if (Params.Input[IN_PARAM_OBSTACLE_GEOMETRY].VolatileData.PathCount > 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Provide a flat list of Obstacle Geometry.");
            return;
        }

        var geometry3d = new List<IGH_GeometricGoo>();
        DA.GetDataList(IN_PARAM_OBSTACLE_GEOMETRY, geometry3d);

        var northVectorGh = new Rhino.Geometry.Vector3d();
        if (!DA.GetData(IN_PARAM_NORTH_VECTOR, ref northVectorGh))
        {
            return;
        }
        // Only the horizontal part is used later, so any measurable Z is rejected rather than
        // projected away.
        if (Math.Abs(northVectorGh.Z) > SINGLE_EPSILON)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"North vector must be horizontal.");
            return;
        }
        // Catches both a non-finite vector and a horizontal vector of near-zero length, which
        // would leave no angle to measure.
        if (!northVectorGh.IsValid ||
            (Math.Abs(northVectorGh.X) < SINGLE_EPSILON &&
            Math.Abs(northVectorGh.Y) < SINGLE_EPSILON))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"North vector is zero or invalid.");
            return;
        }
        var northVectorGlobal = new Rhino.Geometry.Vector2d(0, 1);
        var northVectorLocal = new Rhino.Geometry.Vector2d(northVectorGh.X, northVectorGh.Y);
        // Signed angle from world Y to the given north, in degrees. It is passed to the native
        // computation and stored in each result.
        var northAngleDegrees = Maths.SignedVectorAngle(northVectorGlobal, northVectorLocal);

        int nonOpaqueCount = 0;
        int unsupportedCount = 0;
        // One shared Lambertian material is given to every mesh converted from plain geometry.
        var lambertianMaterial = default(Material);
        lambertianMaterial.ty = MaterialType.Lambertian;
        var materialGeometry = new List<GH_SceneGeometry>();
        foreach (var geo in geometry3d)
        {
            if (geo is GH_SceneGeometry sceneGeometry)
            {
                // Scene geometry keeps its own material and counts as opaque only when Lambertian.
                // Any other type is counted and skipped.
                if (sceneGeometry.Material.ty != MaterialType.Lambertian)
                {
                    nonOpaqueCount++;
                    continue;
                }
                materialGeometry.Add(sceneGeometry);
                continue;
            }

            var mesh = new GH_Mesh();
            // Tries both conversion directions: the mesh goo casting from the input, then the
            // input casting itself to a mesh.
            if (mesh.CastFrom(geo) || (geo != null && geo.CastTo(out mesh)))
            {
                if (mesh != null && mesh.IsValid) {
                    var trimesh = mesh.Value;
                    // Faces.Count differs from TriangleCount exactly when the mesh has quads, so
                    // only those meshes are copied and triangulated.
                    if (trimesh.Faces.Count != trimesh.Faces.TriangleCount)
                    {
                        // Triangulate a copy, the upstream mesh stays as it is
                        trimesh = trimesh.DuplicateMesh();
                        if (!trimesh.Faces.ConvertQuadsToTriangles())
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Mesh triangulation failed.");
                            // A triangulation failure stops the whole solve and does not just skip
                            // the mesh.
                            return;
                        }
                    }
                    materialGeometry.Add(new GH_SceneGeometry(trimesh, lambertianMaterial));
                    continue;
                }
            }
            // Reached by null items, by failed casts and by meshes that are null or invalid after
            // casting.
            unsupportedCount++;
        }

        if (nonOpaqueCount > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Only opaque Scene Geometry is supported. Skipped {nonOpaqueCount} " +
                $"non-opaque Scene Geometries.");
        }
        if (unsupportedCount > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipped {unsupportedCount} unsupported geometries.");
        }

        foreach (var geo in materialGeometry)
        {
            // The check uses each accepted obstacle's axis-aligned bounding box.
            var box = geo.Mesh.GetBoundingBox(false);
            if (box.Min.MaximumCoordinate > OBSTACLE_MAX_COORDINATE ||
                box.Max.MaximumCoordinate > OBSTACLE_MAX_COORDINATE)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Obstacle Geometry is too far from origin, the results might be inaccurate.");
                // Break after the first hit, so the warning appears once however many obstacles
                // are far out.
                break;
            }
        }

        int countryIndex = 0;
        if (!DA.GetData<int>(IN_PARAM_COUNTRY_INDEX, ref countryIndex))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to collect Country Index.");
            return;
        }
        if (countryIndex < 0 || countryIndex >= CountryNames.Length)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Country Index must be in range [0 to {CountryNames.Length - 1}].");
            return;
        }
        CountryConstants countryConstants;
        // Fills latitude, longitude, minimum elevation angle and time zone for the chosen country.
        // These feed the computation and are copied into each result.
        UltralightBindings.ultralight_country_constants((Country)countryIndex, &countryConstants);

        bool sensorTooFarDetected = false;
        // Sensors are flattened in branch order, then apartment order, then SensorPositions order.
        // The result loop below consumes them through ctr in that same order.
        var sensors = new DsSensor[sensorCount];
        int ctr = 0;
        foreach (var subtree in aptTree.Branches)
        {
            foreach (var apt in subtree)
            {
                for (int i = 0; i < apt.SensorPositions.Length; ++i)
                {
                    var position = apt.SensorPositions[i];
                    var direction = apt.SensorNormals[i];
                    // Inverse length of the normal's horizontal projection. Z is dropped, so the
                    // stored normal is a unit vector in plan; for example (3, 4, 5) becomes (0.6,
                    // 0.8).
                    double k = 1.0 / Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
                    float dirX = (float)(direction.X * k);
                    float dirY = (float)(direction.Y * k);
                    sensors[ctr] = default(DsSensor);
                    sensors[ctr].position.x = (float)position.X;
                    sensors[ctr].position.y = (float)position.Y;
                    sensors[ctr].position.z = (float)position.Z;
                    sensors[ctr].normal_planar.x = dirX;
                    sensors[ctr].normal_planar.y = dirY;
                    ++ctr;
                    // The flag only gathers the result, so one warning covers every far sensor.
                    sensorTooFarDetected |= position.MaximumCoordinate > SENSOR_MAX_COORDINATE;
                }
            }
        }
        if (sensorTooFarDetected)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Sensor is too far from origin, the results might be inaccurate.");
        }

        int triangleCount = 0;
        uint uniqueCount = 0;
        // Maps each distinct material to its first-seen index. The list keeps the same order, so
        // index i in the list equals the dictionary value.
        var uniqueMaterials = new Dictionary<Material, uint>(new MaterialEqualityComparer());
        var uniqueMaterialsList = new List<Material>();
        foreach (var geo in materialGeometry)
        {
            if (geo is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scene Geometry must not be null.");
                return;
            }
            var faceList = geo.Mesh.Faces;
            // First pass only counts triangles, so the triangle array can be allocated once at its
            // exact size.
            triangleCount += faceList.TriangleCount;

            if (!uniqueMaterials.ContainsKey(geo.Material))
            {
                uniqueMaterials.Add(geo.Material, uniqueCount);
                uniqueMaterialsList.Add(geo.Material);
                ++uniqueCount;
            }
        }
        int triangleCtr = 0;
        var triangles = new Triangle[triangleCount];
        foreach (var geo in materialGeometry)
        {
            var mesh = geo.Mesh;
            var material = geo.Material;
            // Every material was added in the first pass, so this lookup always finds an index.
            uniqueMaterials.TryGetValue(material, out uint materialIndex);

            var faceList = mesh.Faces;
            for (int i = 0; i < faceList.TriangleCount; ++i)
            {
                // v3 is not used; each triangle face is copied from its first three vertices.
                faceList.GetFaceVertices(i, out var v0, out var v1, out var v2, out var v3);
                triangles[triangleCtr].v0.x = v0.X;
                triangles[triangleCtr].v0.y = v0.Y;
                triangles[triangleCtr].v0.z = v0.Z;
                triangles[triangleCtr].v1.x = v1.X;
                triangles[triangleCtr].v1.y = v1.Y;
                triangles[triangleCtr].v1.z = v1.Z;
                triangles[triangleCtr].v2.x = v2.X;
                triangles[triangleCtr].v2.y = v2.Y;
                triangles[triangleCtr].v2.z = v2.Z;
                triangles[triangleCtr].material_index = materialIndex;
                ++triangleCtr;
            }
        }

        // One buffer is shared by all native calls as scratch space. On a failed status it holds
        // the message text, which is decoded as UTF-8 and printed to the command line.
        int workbufferSize = 8192;
        var workbuffer = new byte[workbufferSize];

        UltralightBvhHandle bvhHandle;
        // Pinning keeps the garbage collector from moving the arrays while native code holds
        // pointers into them.
        fixed (Triangle* pTriangles = triangles)
        fixed (byte* pWorkbuffer = workbuffer)
        {
            var bvhCreateStatus = UltralightBindings.ultralight_bvh_create(&bvhHandle, pTriangles, (nuint)triangleCount, pWorkbuffer, (nuint)workbuffer.Length);
            if (bvhCreateStatus != UltralightBvhCreateStatus.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                RhinoApp.WriteLine(Encoding.UTF8.GetString(workbuffer));
                return;
            }
        }

        // The native side receives materials in the order of uniqueMaterialsList, which matches
        // every triangle's material_index.
        var materials = new Material[uniqueMaterialsList.Count];
        for (int i = 0; i < uniqueMaterialsList.Count; ++i)
        {
            materials[i] = uniqueMaterialsList[i];
        }
        fixed (Material* pMaterials = materials)
        fixed (DsSensor* pDirectSunlightSensors = sensors)
        fixed (byte* pWorkbuffer = workbuffer)
        {
            // Writes each sensor's results back into the pinned sensors array in place. The later
            // per-room blending reads those values.
            var dsComputeStatus = UltralightBindings.ultralight_compute_ds(
                bvhHandle,
                pMaterials, (nuint)uniqueMaterialsList.Count,
                pDirectSunlightSensors, (nuint)sensors.Length,
                countryConstants.latitude, countryConstants.longitude, countryConstants.min_elevation_angle,
                Day, Month, Year,
                rayCount,
                countryConstants.time_zone,
                (float)northAngleDegrees,
                pWorkbuffer, (nuint)workbuffer.Length);
            if (dsComputeStatus != UltralightComputeDsStatus.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                RhinoApp.WriteLine(Encoding.UTF8.GetString(workbuffer));
                // The buffer is cleared so that any message from the destroy call below is not
                // mixed with the compute error text.
                Array.Clear(workbuffer, 0, workbuffer.Length);
            }

            // The BVH is destroyed before returning on a compute failure as well, so the native
            // handle is released on both paths.
            var bvhDestroyStatus = UltralightBindings.ultralight_bvh_destroy(bvhHandle, pWorkbuffer, (nuint)workbuffer.Length);
            if (bvhDestroyStatus != UltralightBvhDestroyStatus.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                RhinoApp.WriteLine(Encoding.UTF8.GetString(workbuffer));
            }

            // The return is delayed until after destroy, so both failures can be reported before
            // the solve stops.
            if (dsComputeStatus != UltralightComputeDsStatus.Ok || bvhDestroyStatus != UltralightBvhDestroyStatus.Ok)
            {
                return;
            }
        }

        // Restarts the flat-sensor cursor, so sensors are read back in the order they were
        // written.
        ctr = 0;

        uint targetLevelLow = 0, targetLevelMedium = 0, targetLevelHigh = 0;
        UltralightBindings.ultralight_ds_target_levels(
            &targetLevelLow,
            &targetLevelMedium,
            &targetLevelHigh);

        var results = new DataTree<GH_Des_EN_DsResultsApartment>();
        // Indexing Paths and Branches by the same i keeps each result under its input path, in the
        // order the sensors were flattened.
        for (int i = 0; i < aptTree.Paths.Count; ++i)
        {
            var path = aptTree.Paths[i];
            var branch = aptTree.Branches[i];
            int count = branch.Count;

            for (int j = 0; j < count; ++j)
            {
                var apt = aptTree.Branches[i][j];

                int roomCountInApartment = apt.RoomWindowCounts.Length;

                // Gathers this apartment's sensors for the apartment-wide blend. Rooms with no
                // windows add nothing to it.
                var aptSensors = new DsSensor[apt.SensorPositions.Length];

                var windowCounts = apt.RoomWindowCounts;
                var aptRoomResults = new double[roomCountInApartment];
                var aptRoomStatuses = new SatisfactionLevel[roomCountInApartment];
                
                int sensorCtr = 0;
                for (int k = 0; k < roomCountInApartment; k++)
                {
                    int windowCount = windowCounts[k];
                    // Rooms with no windows keep a result of 0 and the default satisfaction level.
                    if (windowCount == 0) { continue; }
                    var windowSensors = new DsSensor[windowCount];
                    for (int l = 0; l < windowCount; ++l)
                    {
                        var sensor = sensors[ctr];
                        aptSensors[sensorCtr] = sensor;
                        windowSensors[l] = sensor;
                        ++ctr;
                        ++sensorCtr;
                    }
                    DsSensor windowAggregate = new DsSensor();
                    fixed (DsSensor* pSensors = windowSensors)
                    fixed (byte* pWorkbuffer = workbuffer)
                    {
                        // Max blend merges the room's window sensors into one aggregate, which
                        // gives the room its time and satisfaction level.
                        var ultralightBlendDsSensorsStatus = UltralightBindings.ultralight_blend_ds_sensors(
                            pSensors, (nuint)windowSensors.Length, &windowAggregate, 
                            DsSensorBlendFunction.Max, pWorkbuffer, (nuint)workbuffer.Length);
                        if (ultralightBlendDsSensorsStatus != UltralightBlendDsSensorsStatus.Ok)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                            RhinoApp.WriteLine(Encoding.UTF8.GetString(workbuffer));
                            return;
                        }
                    }
                    // Milliseconds become hours, for example 7,200,000 ms gives 2.0 h.
                    aptRoomResults[k] = windowAggregate.millis / (double)MILLIS_PER_HOUR;
                    aptRoomStatuses[k] = windowAggregate.satisfaction_level;
                }

                DsSensor apartmentAggregate = new DsSensor();
                fixed (DsSensor* pSensors = aptSensors)
                fixed (byte* pWorkbuffer = workbuffer)
                {
                    // Blends all of the apartment's sensors at once, not the room aggregates, to
                    // get the apartment's hours.
                    var ultralightBlendDsSensorsStatus = UltralightBindings.ultralight_blend_ds_sensors(
                        pSensors, (nuint)aptSensors.Length, &apartmentAggregate, 
                        DsSensorBlendFunction.Max, pWorkbuffer, (nuint)workbuffer.Length);
                    if (ultralightBlendDsSensorsStatus != UltralightBlendDsSensorsStatus.Ok)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                        RhinoApp.WriteLine(Encoding.UTF8.GetString(workbuffer));
                        return;
                    }
                }
                double apartmentResult = apartmentAggregate.millis / (double)MILLIS_PER_HOUR;

                // The apartment status is the highest room status in the enum's ordering. Rooms
                // with no windows take part with their default value.
                var apartmentStatus = aptRoomStatuses.Max();

                // Each result carries the inputs needed to reproduce it: location, time zone, date
                // and north angle, together with the per-room data and sensors.
                var res = new GH_Des_EN_DsResultsApartment(
                      apartmentResult, apartmentStatus, 
                      windowCounts, aptRoomResults, aptRoomStatuses, 
                      aptSensors,
                      countryConstants.latitude, countryConstants.longitude, countryConstants.time_zone, Day, Month, Year, (float)northAngleDegrees);

                results.Add(res, path);
            }
        }

        DA.SetDataTree(OUT_PARAM_APT_RESULTS, results);
    }

    /// <summary>
    /// Converts the native target levels from milliseconds to hours, for example 3,600,000 becomes
    /// 1.0.
    /// </summary>
    static unsafe (float low, float medium, float high) GetDsTargetLevels()
    {
        uint low = 0, medium = 0, high = 0;
        UltralightBindings.ultralight_ds_target_levels(&low, &medium, &high);
        return (
            low / (float)MILLIS_PER_HOUR, 
            medium / (float)MILLIS_PER_HOUR, 
            high / (float)MILLIS_PER_HOUR);
    }

    /// <summary>
    /// Adds a space before each capital letter after the first. inserted shifts the insert position
    /// because name grows while j indexes the original, so "AbCdEf" becomes "Ab CdEf" and then "Ab
    /// Cd Ef".
    /// </summary>
    static string[] GetCountryNames()
    {
        var names = Enum.GetNames(typeof(Country));
        for (int i = 0; i < names.Length; ++i)
        {
            var name = names[i];
            int inserted = 0;
            for (int j = 1; j < names[i].Length; ++j)
            {
                if (char.IsUpper(names[i][j]))
                {
                    name = name.Insert(j + inserted, " ");
                    ++inserted;
                }
            }
            names[i] = name;
        }
        return names;
    }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
        // Which menu entries are offered depends on whether a session is currently held.
        if (!License.HasSession(LICENSE_PRODUCT))
        {
            Menu_AppendItem(menu, "Enter License Key", (_, _) =>
            {
                // Asks for the key dialog to appear on the next acquire. The acquire call follows
                // straight away, then expiring the solution reruns SolveInstance with the new
                // session.
                License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                License.AcquireSession(Config.Company, Config.Title, LICENSE_PRODUCT, LICENSE_FEATURE);
                Grasshopper.Instances.ActiveCanvas.Document.ExpireSolution();
            });
            Menu_AppendItem(menu, "Get License Key", (_, _) =>
            {
                try
                {
                    // The shell opens the address with the default handler. Any failure is shown
                    // in a message dialog and not rethrown.
                    Process.Start(new ProcessStartInfo(LICENSE_URL) { UseShellExecute = true });
                }
                catch
                {
                    Rhino.UI.Dialogs.ShowMessage($"Error opening URL: {LICENSE_URL}", $"Error message");
                }
            });
        }
        else
        {
            Menu_AppendItem(menu, "Remove License Key", (_, _) =>
            {
                var result = System.Windows.Forms.MessageBox.Show("Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.",
                        "Remove License Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    License.DropSession(LICENSE_PRODUCT);
                    // The recompute drops back to trial behaviour, so inputs over the sensor limit
                    // then stop with an error.
                    Grasshopper.Instances.ActiveCanvas.Document.ExpireSolution();
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "License key preserved.");
                }
            });
        }
        // The base items are appended after the license items.
        base.AppendAdditionalMenuItems(menu);
    }
}
