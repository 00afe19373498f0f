/*
 * Computes how many hours of direct sunlight reach each point in a Grasshopper data tree of sensor
 * points on one fixed evaluation day, using the native routines exposed through
 * UltralightBindings. SolveInstance checks its inputs in a set order: precision, sensors, the
 * trial limit, north, obstacles and country. It then turns the obstacles into triangle meshes,
 * flattens them into a Triangle array with per-material indices, builds a native BVH handle and
 * runs the evaluation, which writes milliseconds into the DsSensor array. Finally it destroys the
 * handle and rebuilds an output tree with the same paths and order as the input. The context menu
 * manages the licence session, which decides whether the trial sensor limit applies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper;
using Rhino.Geometry;
using Rhino;

namespace Ultralight
{
    /// <summary>
    /// Grasshopper component for standalone points. Input and output indices below must match the
    /// order in which the parameters are registered, because pManager and DA address parameters by
    /// that position.
    /// </summary>
    public class GH_Des_DsComputePoint : GH_Component
    {

        /// <summary>
        /// Trial-mode sensor limit, quoted in the runtime messages shown when no licence session is
        /// held.
        /// </summary>
        private const int EVALUATION_SENSOR_COUNT_LIMIT = 1;

        // Input Parameter Configuration
        private const int
            IN_PARAM_OBSTACLE_GEOMETRY = 0,
            IN_PARAM_DS_SENSORS = 1,
            IN_PARAM_NORTH_VECTOR = 2,
            IN_PARAM_COUNTRY_INDEX = 3,
            IN_PARAM_PRECISION = 4;

        // Output Parameter Configuration
        private const int
            OUT_PARAM_PER_SENSOR_TIME = 0;

        // Country Names
        private static readonly string[] CountryNames = GetCountryNames();

        // Presets to control accuracy vs performance
        private static readonly ushort[] RayCountPresets = new ushort[]
        {
            288,    // 5 minute intervals
            1440,   // 1 minute intervals
            7200    // 12 second intervals
        };

        // EN 17037 defined evaluation date
        private static readonly ushort Day = 21;
        /// <summary>
        /// Day, Month and Year are passed to the native evaluation in that order, as unsigned
        /// 16-bit values.
        /// </summary>
        private static readonly ushort Month = 3;
        private static readonly ushort Year = 2019;

        public GH_Des_DsComputePoint()
          : base(
                "Direct Sunlight at Point",
                "DirectSunlightPt",
                "Compute Direct Sunlight for a standalone sensor point within a scene containing obstacle geometry.\n"+
                "North direction: World Y\nUnits: meters\n"+
                $" The evaluation date is set to the 21st of March, as defined in EN 17037:2018+A1:2021.",
                Config.Company + " " + Config.Title, "Direct Sunlight"
            )
        {
            // Message is the text Grasshopper draws beneath the component on the canvas.
            Message = Config.VersionHint + "\n" + Config.UltralightForDesignersHint;
        }

        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps the component off the toolbar panels; it can still be placed
            // by search or loaded from files.
            get { return GH_Exposure.hidden; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get => Properties.Icon_GH_Des_DsComputeStandalone;
        }

        /// <summary>
        /// This GUID is how saved definitions find the component, so changing it stops existing
        /// files from loading it.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("{9cc3ced4-ded6-433f-afe4-cb9cab59df76}");


        /// <summary>
        /// Parameters are registered in the exact order of the IN_PARAM constants; adding or
        /// reordering one means renumbering those constants.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter(
                "Obstacle Geometry", "Geo",
                "Geometry that may obstruct direct sunlight from reaching the sensors.\n" +
                "Supported types:\n" +
                "- Scene Geometry with opaque material (Non-Opaque geometry will be skipped)\n" +
                "- Mesh\n" +
                "- Geometry convertible to Mesh - BRep, Surface, Box, closed Curve\n" +
                "Do not include glazing geometry.\n" +
                "Provide a flat list of geometry common to sensors across all data tree branches.\n" +
                "Units: meters",
                GH_ParamAccess.list);
            
            // Optional, so a scene with no obstacles still solves; the triangle array is then
            // empty and every sensor is evaluated unobstructed.
            pManager[IN_PARAM_OBSTACLE_GEOMETRY].Optional = true;
            // Flattening merges all incoming branches into one list, so every sensor branch is
            // tested against the same set of obstacles.
            pManager[IN_PARAM_OBSTACLE_GEOMETRY].DataMapping = GH_DataMapping.Flatten;

            // Tree access reads the whole branch structure at once, so the output can reproduce
            // the same paths.
            pManager.AddPointParameter(
                "DS Sensor", "DSPt",
                "Standalone sensor points for Direct Sunlight evaluation.",
                GH_ParamAccess.tree 
            );

            // The default +Y matches the fixed building north used in SolveInstance, which gives a
            // rotation of zero.
            pManager.AddVectorParameter(
                "North Vector", "North",
                "Vector for Direct Sunlight evaluation, indicating direction of North.",
                GH_ParamAccess.item, new Vector3d(0, 1, 0)
            );

            string countryHelpText = "";
            // Builds one "index = name" line per country for the tooltip; TrimEnd removes the
            // trailing newline left by the last entry.
            for (int i = 0; i < CountryNames.Length; ++i)
            {
                countryHelpText += i.ToString() + " = " + CountryNames[i] + "\n";
            }
            countryHelpText = countryHelpText.TrimEnd('\n');
            pManager.AddIntegerParameter(
                "Country Index", "Country",
                "Index of the country where the evaluated project is located [0 to 32].\n"+
                "Use right click to select from list.\n\n" +
                countryHelpText, 
                GH_ParamAccess.item, (int)Country.Germany
            );
            // The named values fill the right-click list. Index i is later cast to (Country)i,
            // which only lines up when the enum values run from 0 without gaps.
            Param_Integer countryParam = pManager[IN_PARAM_COUNTRY_INDEX] as Param_Integer;
            for (var i = 0; i < CountryNames.Length; i++)
            {
                countryParam.AddNamedValue(CountryNames[i], i);
            }

            // The default of 1 selects 1440 sun positions from RayCountPresets.
            pManager.AddIntegerParameter(
                "Precision" , "Prec",
                "Result precision\n" +
                "Interval between checked sun positions.\n" +
                "Use right click to select from list.\n\n" +
                "0 = Low (fast, 5 minute step)\n" +
                "1 = Medium (default, 1 minute step)\n" +
                "2 = High (slow, 12 second step)\n",
                GH_ParamAccess.item, 1 // medium accuracy is defult
            );
            Param_Integer presetParam = pManager[IN_PARAM_PRECISION] as Param_Integer;
            presetParam.AddNamedValue("Low (fast, 5 minute step)", 0);
            presetParam.AddNamedValue("Medium (default, 1 minute step)", 1);
            presetParam.AddNamedValue("High (slow, 12 second step)", 2);

        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Tree output mirroring the sensor tree, holding one value in hours per input point.
            pManager.AddNumberParameter(
                "Sunlight hours", "Hrs",
                "Duration of Direct Sunlight reaching the sensor points on " +
                "the 21st of March.\n" +
                "Units: hours",
                GH_ParamAccess.tree
            );
        }

        /// <summary>
        /// Each failed check adds a runtime message and returns before any native call. The later
        /// native steps share one error buffer, and the BVH handle lives only between its create
        /// and destroy calls.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Trial mode is whatever the session acquisition reports; the menu items below can
            // change this and trigger a new solve.
            bool trialMode = !RhinoLicenseLibrary.License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");

            var doc = RhinoDoc.ActiveDoc;
            // Only a warning: coordinates are never rescaled, so any other unit system is read as
            // if it were meters.
            if (doc != null && doc.ModelUnitSystem != UnitSystem.Meters)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The document units are not set to meters. Ensure all dimensions are in meters.");
            }

            int precisionIndex = 0;
            DA.GetData(IN_PARAM_PRECISION, ref precisionIndex);
            // Checked before indexing RayCountPresets, so values such as -1 or 3 stop with an
            // error instead of throwing.
            if(precisionIndex < 0 || precisionIndex >= RayCountPresets.Length )
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Precision must be in range [0 to {RayCountPresets.Length - 1}].");
                return;
            }
            // One ray per sun position over the day, for example index 1 gives 1440 = 24 × 60, one
            // position per minute.
            var SingleSensorRayCount = RayCountPresets[precisionIndex];

            // Standalone sensors
            DA.GetDataTree(IN_PARAM_DS_SENSORS, out GH_Structure<GH_Point> allSensors);
            // A single null or invalid point stops the whole solve instead of being skipped, which
            // keeps sensor array slots aligned with tree items for the output pass.
            if ( allSensors.Any( s => s is null || !s.IsValid ) )
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Some Direct Sunlight Sensor points are null or invalid.");
                return;
            }
            // DataCount counts items across all branches, for example branches of 3 and 2 points
            // give 5, and it sizes the native sensor array.
            var SensorCount = allSensors.DataCount;
            
            // Trial functionalty
            if (trialMode)
            {
                string SensorCountPlurality = "sensor";
                // In trial mode, more than one sensor is an error. Zero or one sensor runs, with
                // only an informational message.
                if (SensorCount > 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Input too large. Trial evaluation limit is {EVALUATION_SENSOR_COUNT_LIMIT} {SensorCountPlurality}, " +
                        $"your scene contains {SensorCount}. " +
                        $"Please enter license key by right-clicking this component.");
                    return;
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                        $"Running in trial evaluation. Limit is {EVALUATION_SENSOR_COUNT_LIMIT} {SensorCountPlurality}, " +
                        $"your scene contains {SensorCount}. " +
                        $"Please enter license key by right-clicking this component.");
                }
            }

            // Obstacle shapes
            var obstacleGoos = new List<IGH_GeometricGoo>();
            // The return value is ignored; with the input optional and empty, the list simply
            // stays empty.
            DA.GetDataList(IN_PARAM_OBSTACLE_GEOMETRY, obstacleGoos);

            // Direction of north
            var CompassNorth = new Vector3d();
            if (!DA.GetData(IN_PARAM_NORTH_VECTOR, ref CompassNorth))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to collect North vector.");
                return;
            }
            // A tilted north vector is rejected rather than projected onto the XY plane.
            if (Math.Abs(CompassNorth.Z) > Config.Epsilon)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"North vector must be horizontal.");
                return;
            }
            // A horizontal vector with both X and Y within Config.Epsilon of zero has no usable
            // direction, so the angle below would be undefined.
            if (!CompassNorth.IsValid || ( Math.Abs(CompassNorth.X) < Config.Epsilon && Math.Abs(CompassNorth.Y) < Config.Epsilon ) )
            {
                
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"North vector is zero or invalid.");
                return;
            }
            var BuildingNorth = new Vector2d(0, 1); // Direction of building north is always the same (+Y)
            var CompassNorth2 = new Vector2d(CompassNorth.X, CompassNorth.Y);
            // Angle from the fixed +Y building north to the given compass north, passed to the
            // native evaluation as a float. For north (1,0,0) its size is a quarter turn, and its
            // sign follows Maths.SignedVectorAngle.
            double BuildingNorthRotation = Maths.SignedVectorAngle(BuildingNorth, CompassNorth2);

            /*
             * GEOMETRY
             */

            int nonOpaqueSkippedCount = 0;
            int unsupportedSkippedCount = 0;
            // One shared Lambertian material is given to every converted mesh, so all of them fall
            // into a single material index later.
            Material geometryMaterial = new Material();
            geometryMaterial.ty = MaterialType.Lambertian;
            var sceneGeometries = new List<GH_SceneGeometry>();

            foreach (var geometry in obstacleGoos)
            {
                // Geometry stored as scene geometry
                if (geometry is GH_SceneGeometry GhSceneGeometry)
                {
                    // Scene geometry keeps its own material; only Lambertian materials are treated
                    // as opaque, and the others are counted for the warning.
                    if (GhSceneGeometry.Material.ty != MaterialType.Lambertian)
                    {
                        ++nonOpaqueSkippedCount;
                        continue;
                    }

                    sceneGeometries.Add(GhSceneGeometry);
                    continue;
                }

                // Try convert to mesh
                GH_Mesh ghMesh = new GH_Mesh();
                // CastFrom is tried first. The null guard ensures CastTo is only called on an
                // existing object.
                if (ghMesh.CastFrom(geometry) || (geometry != null && geometry.CastTo(out ghMesh)))
                {
                    // Mesh resulted in error
                    if (ghMesh is null || !ghMesh.IsValid)
                    {
                        // A cast that succeeds but yields a null or invalid mesh is counted as
                        // unsupported rather than aborting.
                        ++unsupportedSkippedCount;
                        continue;
                    }

                    // No exception
                    var mesh = ghMesh.Value;
                    // Face count and triangle count differ only when the mesh holds quads, so pure
                    // triangle meshes skip the copy.
                    if(mesh.Faces.Count != mesh.Faces.TriangleCount)
                    {
                        // MeshFaces is not a triangle mesh; triangulate a copy, the upstream mesh stays as it is
                        mesh = mesh.DuplicateMesh();
                        // Triangulation works on the duplicate. If it fails, the whole solve stops
                        // rather than dropping that obstacle.
                        if(!mesh.Faces.ConvertQuadsToTriangles())
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Mesh triangulation failed.");
                            return;
                        }
                    }

                    sceneGeometries.Add(new GH_SceneGeometry(mesh, geometryMaterial));
                
                    continue;
                }


                // Reached only by inputs that are neither scene geometry nor castable to a mesh.
                ++unsupportedSkippedCount;
            }

            if (nonOpaqueSkippedCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Only opaque Scene Geometry is supported. Skipped {nonOpaqueSkippedCount} " +
                    $"non-opaque Scene Geometries.");
            }

            if (unsupportedSkippedCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Skipped {unsupportedSkippedCount} unsupported geometries.");
            }

            // Only a warning, based on the largest absolute coordinate of each bounding box
            // corner; such meshes are still sent to the native side.
            if (sceneGeometries.Any(
                scene_geo => scene_geo.Mesh.GetBoundingBox(false).Min.MaximumCoordinate > 16383.9f || 
                             scene_geo.Mesh.GetBoundingBox(false).Max.MaximumCoordinate > 16383.9f)
                )
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Mesh is too far from origin, the results might be inaccurate.");
            }

            // Index of the country, where the building is located
            int countryIndex = 0;
            if (!DA.GetData(IN_PARAM_COUNTRY_INDEX, ref countryIndex))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to collect Country Index.");
                return;
            }
            // Range check before the cast to Country, so out-of-range indices never reach the
            // native lookup.
            if (countryIndex < 0 || countryIndex >= CountryNames.Length)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Country Index must be in range [0 to {CountryNames.Length - 1}].");
                return;
            }
            CountryConstants countryConstants;
            unsafe
            {
                // Fills the latitude, longitude and time zone that are passed to the evaluation
                // below.
                UltralightBindings.ultralight_country_constants((Country)countryIndex, &countryConstants);
            }

            /*
             * Standalone sensors
             */
            bool sensorPosTooBig = false;
            // Sensors are written branch by branch in enumeration order; the output pass reads
            // them back in that same order.
            var cppSensors = new DsSensor[SensorCount];
            int cppSensorIndex = 0;
            foreach (var branch in allSensors.Branches)
            {
                foreach (var sensor in branch){
                    cppSensors[cppSensorIndex] = new DsSensor();
                    var pt = sensor.Value; //Rhino 3d point
                    // Coordinates narrow from double to float here, which loses precision far from
                    // the origin.
                    cppSensors[cppSensorIndex].position.x = (float)pt.X;
                    cppSensors[cppSensorIndex].position.y = (float)pt.Y;
                    cppSensors[cppSensorIndex].position.z = (float)pt.Z;
                    ++cppSensorIndex;
                    // The flag is OR-accumulated, so any number of distant points produces a
                    // single warning.
                    sensorPosTooBig |= pt.MaximumCoordinate > 2047.0;
                }
            }
            if (sensorPosTooBig)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Sensor is too far from origin, the results might be inaccurate.");
            }


            // First pass: it sums triangle counts to size the array and gives each distinct
            // material an index.
            uint cppMaterialIndex = 0;
            int triangleCount = 0;
            var materialToIndex = new Dictionary<Material, uint>(
                new MaterialEqualityComparer()
            );
            var indexedMaterials = new List<Material>();
            foreach (var sceneGeometry in sceneGeometries)
            {
                if (sceneGeometry is null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Scene Geometry must not be null.");
                    return;
                }

                var mesh = sceneGeometry.Mesh;

                // MeshFaces guarantees triangle mesh at this point
                var faceList = mesh.Faces;
                triangleCount += faceList.TriangleCount;

                // Equality comes from MaterialEqualityComparer. Indices are handed out in
                // first-seen order, so indexedMaterials[k] always holds the material with index k.
                if (!materialToIndex.ContainsKey(sceneGeometry.Material))
                {
                    materialToIndex.Add(sceneGeometry.Material, cppMaterialIndex);
                    indexedMaterials.Add(sceneGeometry.Material);
                    ++cppMaterialIndex; //< cppMaterialIndex is equal to materialToIndex.Count()
                                        //< modifying that increment requires adjusting these type constraints: C++(uint32_t)/C#(UInt32)
                }
            }

            /*
             * STL
             */
            
            int curTriangleIndex = 0;
            // Sized exactly from the first pass; the second pass visits the same geometries in the
            // same order, so it fills every slot with no overrun.
            var stl = new Triangle[triangleCount];

            foreach (var sceneGeometry in sceneGeometries)
            {
                var mesh = sceneGeometry.Mesh;
                var material = sceneGeometry.Material;
                // The lookup cannot miss, because the first pass added the material of every
                // geometry in this list.
                materialToIndex.TryGetValue(material, out var materialIndex);

                // MeshFaces guarantees triangle mesh at this point
                var faceList = mesh.Faces;
                for(int i=0; i<faceList.TriangleCount; ++i)
                {
                    Point3f v0, v1, v2, v3; //< v3 not used, mesh is triangle
                    // The fourth vertex is discarded; each face is read as the triangle v0, v1,
                    // v2.
                    faceList.GetFaceVertices(i, out v0, out v1, out v2, out v3);

                    stl[curTriangleIndex].v0.x = v0.X;
                    stl[curTriangleIndex].v0.y = v0.Y;
                    stl[curTriangleIndex].v0.z = v0.Z;
                    
                    stl[curTriangleIndex].v1.x = v1.X;
                    stl[curTriangleIndex].v1.y = v1.Y;
                    stl[curTriangleIndex].v1.z = v1.Z;
                    
                    stl[curTriangleIndex].v2.x = v2.X;
                    stl[curTriangleIndex].v2.y = v2.Y;
                    stl[curTriangleIndex].v2.z = v2.Z;

                    // Ties the triangle to its entry in cppMaterialsArray, which is passed to the
                    // native evaluation.
                    stl[curTriangleIndex].material_index = materialIndex;

                    ++curTriangleIndex;
                }
            }

            /*
             * BVH
             */
            UltralightBvhHandle bvh;
            // One 8192-byte buffer receives native error text for create, compute and destroy. It
            // is decoded as UTF-8 in full, trailing zero bytes included.
            var errorMsg = new byte[8192];
            unsafe
            {
                // Pinning keeps the garbage collector from moving the arrays while the native code
                // holds their pointers.
                fixed(Triangle* t = stl) 
                {
                    fixed (byte* errorMsgPtr = errorMsg)
                    {
                        UltralightBvhCreateStatus createStatus = UltralightBindings.ultralight_bvh_create(
                            &bvh,// output bvh handle
                            t,  // input - stl array
                            (nuint)triangleCount, // input - stl array length
                            errorMsgPtr, (nuint)errorMsg.Length
                        );
                        // On failure the handle is not used and the method returns at once.
                        if (createStatus != UltralightBvhCreateStatus.Ok)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                            RhinoApp.WriteLine($"{Encoding.UTF8.GetString(errorMsg)}");
                            return;
                        }
                    }
                }
            }
            // Copied to an array because a List cannot be pinned with fixed.
            var cppMaterialsArray = new Material[indexedMaterials.Count];
            for(int i=0; i< indexedMaterials.Count; ++i)
            {
                cppMaterialsArray[i] = indexedMaterials[i];
            }

            /*
             * DS Evaluation
             */
            unsafe
            {
                fixed(Material* mat = cppMaterialsArray) 
                {
                    fixed(DsSensor* sensor = cppSensors)
                    {
                        fixed (byte* errorMsgPtr = errorMsg)
                        {
                            // The native call writes the sunlit duration in milliseconds into each
                            // DsSensor's millis field, in array order.
                            UltralightComputeDsStatus computeStatus = UltralightBindings.ultralight_compute_ds(
                                bvh, // input bvh handle
                                mat, // input - color (to material) conversion array
                                (nuint)indexedMaterials.Count, // input - color (to material) conversion array length
                                sensor, (nuint)cppSensors.Length, // sensors and length
                                countryConstants.latitude, countryConstants.longitude, 0.0f, // latitude, longitude, altitude
                                Day, Month, Year, // day, month, year
                                SingleSensorRayCount,
                                countryConstants.time_zone, // time zone
                                (float)BuildingNorthRotation,
                                errorMsgPtr, (nuint)errorMsg.Length
                            );
                            if (computeStatus != UltralightComputeDsStatus.Ok)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                                RhinoApp.WriteLine($"{Encoding.UTF8.GetString(errorMsg)}");
                                // Cleared so that a later destroy error is not printed mixed with
                                // leftover compute text.
                                Array.Clear(errorMsg, 0, errorMsg.Length); // Clear for reuse
                            }

                            // Destroy runs whether or not the compute call succeeded, so the
                            // native handle is released on both paths.
                            UltralightBvhDestroyStatus destroyStatus = UltralightBindings.ultralight_bvh_destroy(bvh, errorMsgPtr, (nuint)errorMsg.Length);
                            if (destroyStatus != UltralightBvhDestroyStatus.Ok)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Internal error! (See Rhino command line for detailed message)");
                                RhinoApp.WriteLine($"{Encoding.UTF8.GetString(errorMsg)}");
                            }

                            // Returns only after both calls, so a compute failure still reaches
                            // the destroy above.
                            if(computeStatus != UltralightComputeDsStatus.Ok || destroyStatus != UltralightBvhDestroyStatus.Ok)
                                return;
                        }
                    }
                }
            }

            /*
             * GH Representation
             */
            var DSPerPtTimes = new DataTree<double>();

            // Reset to walk cppSensors in the same path and branch order used when filling it,
            // keeping results matched to their points.
            cppSensorIndex = 0;
            for (int i = 0; i < allSensors.Paths.Count; i++)
            {
                GH_Path path = allSensors.Paths[i];
                int listCount = allSensors.Branches[i].Count;

                // EnsurePath also creates branches for empty input branches, so the output tree
                // keeps every input path.
                DSPerPtTimes.EnsurePath(path);

                for (int j = 0; j < listCount; j++)
                {
                    var millis = ( (double)cppSensors[cppSensorIndex].millis );
                    // Milliseconds to hours, for example 5,400,000 ms / 3,600,000 = 1.5 hours.
                    var hours = millis / (double)( 1000 * 60 * 60 );
                    DSPerPtTimes.Add(hours, path);
                    cppSensorIndex++;
                }
            }

            DA.SetDataTree(OUT_PARAM_PER_SENSOR_TIME, DSPerPtTimes);
        }

        /// <summary>
        /// Reads the native target levels, which are in milliseconds, and converts them to hours
        /// with the same 3.6E6 divisor used for the output.
        /// </summary>
        private static unsafe (float low, float medium, float high) GetDsTargetLevels()
        {
            UInt32 low;
            UInt32 medium;
            UInt32 high;
            UltralightBindings.ultralight_ds_target_levels(&low, &medium, &high);
            return ((float)low/3.6E6f, (float)medium/3.6E6f, (float)high/3.6E6f);
        }

        private static string[] GetCountryNames()
        {
            // Enum.GetNames lists names in enum value order, so array position i matches the
            // integer i offered in the country list.
            var names = Enum.GetNames(typeof(Country));
            for (int i = 0; i < names.Length; ++i){
                string annotated = names[i];
                int insertedCount = 0;
                for (int j = 1; j < names[i].Length; ++j)
                {
                    // A space goes before each capital letter after the first, so "AbCd" becomes
                    // "Ab Cd". insertedCount shifts the insert position past spaces already added
                    // to the copy.
                    if (char.IsUpper(names[i][j]))
                    {
                        annotated = annotated.Insert(j + insertedCount, " ");
                        ++insertedCount;
                    }
                }
                names[i] = annotated;
            }

            return names;
        }

        /// <summary>
        /// Without a session the menu offers to enter or obtain a key; with one, it offers to
        /// remove it.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (!RhinoLicenseLibrary.License.HasSession("ultralight"))
            {
                GH_DocumentObject.Menu_AppendItem(menu, "Enter License Key", (_, _) =>
                {
                    // Asks for the product key during the next acquisition, then expires the
                    // solution so SolveInstance reruns and recomputes trial mode.
                    RhinoLicenseLibrary.License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                    RhinoLicenseLibrary.License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");
                    Instances.ActiveCanvas.Document.ExpireSolution();
                });
                GH_DocumentObject.Menu_AppendItem(menu, "Get License Key", (_, _) =>
                {
                    // Opens the licensing page through the shell's default handler; any failure
                    // shows a message dialog instead of throwing.
                    try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/license"){UseShellExecute = true});}
                    catch {Rhino.UI.Dialogs.ShowMessage("Error opening URL: https://vendor.example/license", "Error message");}
                });
            }
            else
            {
                GH_DocumentObject.Menu_AppendItem(menu, "Remove License Key", (_, _) =>
                {
                    if (MessageBox.Show(
                        "Are you sure you want to remove the license key?\n" +
                        "A new valid license key will need to be provided to restore full functionality.",
                        "Remove License Key",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    ) == DialogResult.Yes)
                    {
                        // Dropping the session and re-solving puts the component back under the
                        // trial limit on its next run.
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

            // Base menu items are appended after the licence entries.
            base.AppendAdditionalMenuItems(menu);
        }
    }
}
