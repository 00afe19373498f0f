/*
 * Splits Brep or Mesh input into faces that become daylight sensors and faces that are set aside.
 * For each input item it outputs an evaluation mesh, a remaining mesh, and one sensor point and
 * one unit normal per evaluation face. SolveInstance reads and range-checks the inputs and
 * flattens lot outlines into polylines at z = 0. It then starts one task per non-null geometry;
 * each task meshes the item, unifies its normals, and sorts every face by the elevation of its
 * normal and, when lots exist, by whether a lot edge falls inside an angular cone around the
 * normal's horizontal direction. After all tasks finish, the results are written into trees, and
 * EvaluationData carries each task's result back.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ultralight
{
    public class GH_Spec_MakeEvaluationMesh : GH_Component
    {
        /// <summary>
        /// Input indices must match the order of the Add calls in RegisterInputParams, since DA and
        /// pManager address parameters by position.
        /// </summary>
        private const int PARAM_IN_GEOMETRY = 0;
        private const int PARAM_IN_FACE_SIZE = 1;
        private const int PARAM_IN_OPT_NORMAL_ELEVATION_ANGLE_THRESHOLD = 2;
        private const int PARAM_IN_SENSOR_OFFSET_DISTANCE = 3;
        private const int PARAM_IN_LOTS = 4;
        private const int PARAM_IN_MAX_DEVIATION_ANGLE = 5;

        /// <summary>
        /// Output indices must match the order of the Add calls in RegisterOutputParams.
        /// </summary>
        private const int PARAM_OUT_EVALUATION_MESH = 0;
        private const int PARAM_OUT_REMAINING_MESH = 1;
        private const int PARAM_OUT_SENSORS = 2;
        private const int PARAM_OUT_NORMALS = 3;

        public GH_Spec_MakeEvaluationMesh()
          : base("Evaluation Mesh", "EvMsh",
            "Make Mesh for daylight evaluation.",
            Config.Company + " " + Config.Title, "Geometry")
        {
            // Message is the text Grasshopper shows beneath the component on the canvas.
            Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_MakeEvaluationMesh;

        /// <summary>
        /// Saved Grasshopper definitions locate the component by this GUID, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f6c93087-0199-4507-aec1-b357c4140532");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Brep or Mesh to evaluate.", GH_ParamAccess.list);
            // Face Size has no default, so GetData fails when it is left empty; SolveInstance then
            // accepts the omission only if every geometry item is already a mesh.
            pManager.AddNumberParameter("Face Size", "F", "Maximum size of the faces of the mesh. Only applies to Breps that are converted to meshes.", GH_ParamAccess.item);
            pManager[PARAM_IN_FACE_SIZE].Optional = true;
            // Angles on this input and on Max Lot Angle are in radians. The default of 90 degrees
            // disables elevation filtering, because the threshold is compared through its cosine,
            // which is about zero.
            pManager.AddNumberParameter("Max Normal Elevation", "MNE", "Threshold for the normal elevation angle. (Optional)\nIf the (absolute value of the) elevation of a normal of a face is above this limit, the face will not count. This helps remove horizontal surfaces.", GH_ParamAccess.item, RhinoMath.ToRadians(90));
            pManager.AddNumberParameter("Sensor Offset", "D", "Distance of the sensor from the mesh.\nThis is to prevent the sensor from being on the surface of the geometry.", GH_ParamAccess.item, 0.1);
            pManager.AddCurveParameter("Lots", "L", "Outlines of lots that should be taken into consideration. (Optional)\nOnly faces facing the lots will be turned into sensors.", GH_ParamAccess.list);
            pManager[PARAM_IN_LOTS].Optional = true;
            pManager.AddNumberParameter("Max Lot Angle", "MLA", "Maximum normal deviation angle to the lot to make the face count as a sensor.", GH_ParamAccess.item, RhinoMath.ToRadians(90));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Evaluation Mesh", "EM", "Mesh for evaluation.", GH_ParamAccess.tree);
            pManager.AddMeshParameter("Remaining Mesh", "RM", "Mesh not intended for evaluation.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Sensors", "S", "Sensors for evaluation.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Normals", "N", "Normals of the faces of the mesh.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ActiveDoc can be null when there is no open document, and then the unit check is
            // skipped. A unit mismatch only reports an error; the solve still runs.
            var doc = RhinoDoc.ActiveDoc;
            if (doc is not null && doc.ModelUnitSystem != UnitSystem.Meters)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The document units are not set to meters. Ensure all dimensions are in meters.");
            }

            List<IGH_GeometricGoo> inputGeometryList = [];
            if (!DA.GetDataList(PARAM_IN_GEOMETRY, inputGeometryList))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect geometry.");
                return;
            }

            double faceSize = 0;
            // This if has no braces and governs the whole foreach. A null list item also fails the
            // GH_Mesh test and triggers the warning. If all items are meshes, faceSize stays 0 and
            // the meshing parameters get zero edge lengths, which only Brep conversion would use.
            if (!DA.GetData(PARAM_IN_FACE_SIZE, ref faceSize))
                // Face size not required if ALL inputs are meshes.
                foreach (IGH_GeometricGoo geometry in inputGeometryList)
                {
                    if (geometry is not GH_Mesh)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Face size must be provided for geometry that is not a Mesh.");
                        return;
                    }
                }

            double sensorDistance = 0;
            if (!DA.GetData(PARAM_IN_SENSOR_OFFSET_DISTANCE, ref sensorDistance))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect sensor offset distance.");
                return;
            }
            // A zero or negative offset only adds a remark; the sensor offset is still applied
            // along the face normal.
            if (sensorDistance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Sensor distance negative. The sensors will be inside valid geometry.");
            }
            // The offset is cast to float because it scales a Vector3f face normal.
            float sensorOffset = (float)sensorDistance;

            double elevationAngleThreshold = 0;
            // The input has a registered default, so this fallback only covers a failed read; an
            // out-of-range value stops the solve.
            if (!DA.GetData(PARAM_IN_OPT_NORMAL_ELEVATION_ANGLE_THRESHOLD, ref elevationAngleThreshold))
            {
                elevationAngleThreshold = Math.PI / 2;
            }
            else if (elevationAngleThreshold < 0 || elevationAngleThreshold > Math.PI / 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Elevation angle threshold must be between 0 and PI/2.");
                return;
            }

            // Collect lot outlines
            List<Curve> lotOutlines = [];
            DA.GetDataList(PARAM_IN_LOTS, lotOutlines);
            // Any null lot stops the whole solve rather than being skipped.
            if (lotOutlines.Any(lot => lot is null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some of the Lots are null.");
                return;
            }
            if (lotOutlines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No Lots were provided. Lot visibility filtering will not be applied.");
            }
            List<Polyline> lots = new(lotOutlines.Count);
            foreach (Curve item in lotOutlines)
            {
                // Each lot curve is approximated by a polyline (tolerance 0.1, angle tolerance
                // 0.01, segment lengths 1.0 to 10.0), and every vertex is dropped to z = 0. The
                // visibility test is therefore purely two-dimensional in plan.
                Polyline lot = new([.. item.ToPolyline(0.1, 0.01, 1.0, 10.0).ToPolyline().Select(p => new Point3d(p.X, p.Y, 0))]);
                lots.Add(lot);
            }

            // Collect maximum normal deviation angle.
            double maxDeviationAngle = 0;
            if (!DA.GetData(PARAM_IN_MAX_DEVIATION_ANGLE, ref maxDeviationAngle))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to collect maximum deviation angle.");
                return;
            }
            // The range is (0, PI]: zero is rejected because the cone would have no width.
            if (maxDeviationAngle <= 0 || maxDeviationAngle > Math.PI)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Maximum Deviation Angle must be between 0 and PI.");
                return;
            }
            // For a unit normal, the dot product with its unit horizontal direction equals the
            // cosine of its elevation. Comparing cosines therefore avoids an acos per face. For
            // example, a threshold of 60 degrees gives 0.5, and a normal rising 70 degrees gives
            // about 0.34, which is below 0.5 and rejected.
            double minElevationDot = Math.Cos(elevationAngleThreshold);

            // Evaluation mesh
            MeshingParameters mp = MeshingParameters.QualityRenderMesh;
            // Edge lengths are bounded between half the face size and the face size. For example,
            // a face size of 2 gives edges from 1 to 2. Disabling SimplePlanes makes planar
            // regions obey these limits too, so flat walls still get evenly spaced sensors.
            mp.MinimumEdgeLength = faceSize * 0.5;
            mp.MaximumEdgeLength = faceSize;
            mp.SimplePlanes = false;

            // Counted from several tasks at once, hence the Interlocked increment below.
            int inputMeshCount = 0;
            DataTree<GH_Mesh> evaluationMeshes = new();
            DataTree<GH_Mesh> remainingMeshes = new();
            DataTree<GH_Point> sensors = new();
            DataTree<GH_Vector> normals = new();
            // RunCount is 1 on the first iteration of a solve. So run n takes the nth input branch
            // path, clamped to the last one when there are more runs than branches. For example,
            // paths {0} and {1} with RunCount 2 give root {1}, and item 3 lands in {1;3}.
            IList<GH_Path> geometryPaths = Params.Input[PARAM_IN_GEOMETRY].VolatileData.Paths;
            GH_Path rootPath = geometryPaths[Math.Min(RunCount, geometryPaths.Count) - 1];

            List<Task<EvaluationData>> tasks = [];
            for (int index = 0; index < inputGeometryList.Count; index++)
            {
                GH_Path path = rootPath.AppendElement(index);
                // Every item gets a branch in all four trees, even when it is null or fails, so
                // branch indices stay aligned with input indices.
                evaluationMeshes.EnsurePath(path);
                remainingMeshes.EnsurePath(path);
                sensors.EnsurePath(path);
                normals.EnsurePath(path);

                IGH_GeometricGoo geometry = inputGeometryList[index];
                if (geometry is null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Evaluation geometry is null at index {index}.");
                    // Null items still receive a null entry in Remaining Mesh so the branch is not
                    // empty; no task is started for them.
                    remainingMeshes.Add(null, path);
                    continue;
                }

                // Each task captures its own path and geometry, which are declared inside the
                // loop. The meshing parameters, lots and thresholds are shared by all tasks and
                // only read.
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    Mesh geometryMesh = new();
                    // An empty Brep is needed only as the ref target of GH_Convert.ToBrep below.
                    var geometryBrep = new Brep();

                    // The conversions are tried in a fixed order: native Brep, native Mesh, cast
                    // to Mesh, conversion to Brep, then cast to Brep. The first that succeeds
                    // wins. Only native GH_Mesh inputs are counted as already being meshes.
                    if (geometry is GH_Brep brep)
                    {
                        // Convert brep to rhino surface mesh
                        var brepMeshes = Mesh.CreateFromBrep(brep.Value, mp);
                        if (brepMeshes is null)
                        {
                            return new EvaluationData { Path = path, Successful = false };
                        }
                        foreach (var tempMesh in brepMeshes)
                        {
                            geometryMesh.Append(tempMesh);
                        }
                    }
                    else if (geometry is GH_Mesh ghMesh)
                    {
                        // Copy geometry
                        geometryMesh.Append(ghMesh.Value);
                        Interlocked.Increment(ref inputMeshCount);
                    }
                    else if (geometry.CastTo(out Mesh castMesh))
                    {
                        // Copy if castable to mesh
                        geometryMesh.Append(castMesh);
                    }
                    else if (GH_Convert.ToBrep(geometry, ref geometryBrep, GH_Conversion.Both))
                    {
                        // Convert to brep and then to mesh
                        var brepMeshes = Mesh.CreateFromBrep(geometryBrep, mp);
                        if (brepMeshes is null)
                        {
                            return new EvaluationData { Path = path, Successful = false };
                        }
                        foreach (var tempMesh in brepMeshes)
                        {
                            geometryMesh.Append(tempMesh);
                        }
                    }
                    else if (geometry.CastTo(out Brep castBrep))
                    {
                        // Convert brep to rhino surface mesh
                        var brepMeshes = Mesh.CreateFromBrep(castBrep, mp);
                        if (brepMeshes is null)
                        {
                            return new EvaluationData { Path = path, Successful = false };
                        }
                        foreach (var tempMesh in brepMeshes)
                        {
                            geometryMesh.Append(tempMesh);
                        }
                    }
                    else
                    {
                        return new EvaluationData
                        {
                            Path = path,
                            Successful = false,
                        };
                    }
                    // Clean mesh
                    geometryMesh.Weld(Math.PI);
                    geometryMesh.FaceNormals.ComputeFaceNormals();
                    geometryMesh.UnifyNormals(); // Essential for the elevation threshold to be correct
                    geometryMesh.RebuildNormals();
                    // Unit face normals make the elevation dot product a true cosine and make the
                    // sensor lie exactly sensorOffset from the face centre.
                    geometryMesh.FaceNormals.UnitizeFaceNormals();

                    // Create evaluation mesh
                    int faces = geometryMesh.Faces.Count;
                    Mesh evMesh = new();
                    Mesh remainingMesh = new();
                    var faceSensors = new List<GH_Point>(faces);
                    var faceNormals = new List<GH_Vector>(faces);

                    for (int i = 0; i < faces; i++)
                    {
                        // Create sensor
                        Point3d center = geometryMesh.Faces.GetFaceCenter(i);
                        Vector3f normal = geometryMesh.FaceNormals[i];
                        Point3d sensor = center + normal * sensorOffset;
                        // An exact zero horizontal component means a horizontal face, whose
                        // horizontal direction cannot be unitized. Such faces are kept only when
                        // elevation filtering is off, and then they skip the lot test entirely.
                        if (normal.X == 0 && normal.Y == 0)
                        {
                            // Ignore horizontal faces if the mesh is horizontal.
                            if (elevationAngleThreshold >= Math.PI / 2)
                            {
                                CopyFace(evMesh, geometryMesh, geometryMesh.Faces[i]);
                                faceSensors.Add(new(sensor));
                                faceNormals.Add(new(normal));
                            }
                            else
                            {
                                CopyFace(remainingMesh, geometryMesh, geometryMesh.Faces[i]);
                            }
                        }
                        else
                        {
                            // Element of the xy projection of the normal
                            Vector3f normalAzimuth = new(normal.X, normal.Y, 0);
                            normalAzimuth.Unitize();

                            if (normalAzimuth * normal < minElevationDot)
                            {
                                // The normal is too steep.
                                CopyFace(remainingMesh, geometryMesh, geometryMesh.Faces[i]);
                            }
                            else if (lots.Count == 0)
                            {
                                // No lots to check against.
                                CopyFace(evMesh, geometryMesh, geometryMesh.Faces[i]);
                                faceSensors.Add(new(sensor));
                                faceNormals.Add(new(normal));
                            }
                            else
                            {
                                // Project the sensor on the ground
                                Point3d groundedSensor = new(sensor.X, sensor.Y, 0);

                                // Cone with vertex AT the target point
                                var outsideRay = normalAzimuth;
                                // The two rays bound a horizontal cone of half-angle
                                // maxDeviationAngle around the horizontal direction of the normal,
                                // centred on the grounded sensor. For example, with a direction of
                                // (1,0) and 45 degrees, the rays point to 45 and -45 degrees.
                                outsideRay.Rotate(maxDeviationAngle, Vector3f.ZAxis);
                                var insideRay = normalAzimuth;
                                insideRay.Rotate(-maxDeviationAngle, Vector3f.ZAxis);

                                bool faceSkyVisibility = false;
                                foreach (Polyline lot in lots)
                                {
                                    // Only consecutive point pairs are tested, so no extra edge
                                    // joins the last vertex back to the first.
                                    for (int i1 = 0; i1 < lot.Count - 1; i1++)
                                    {
                                        var p0 = lot[i1];
                                        var p1 = lot[i1 + 1];

                                        var vecP0 = new Vector3d(p0) - new Vector3d(groundedSensor);
                                        var vecP1 = new Vector3d(p1) - new Vector3d(groundedSensor);
                                        // An edge whose two ends both lie behind the face,
                                        // relative to its horizontal direction, is ignored.
                                        if (normalAzimuth * vecP0 < 0 && normalAzimuth * vecP1 < 0)
                                        {
                                            continue;
                                        }

                                        // Each flag is a side-of-line test against a cone ray. In
                                        // the 45-degree example, a point at (0,1) relative to the
                                        // sensor gives a cross product Z of -0.707, so p0inRay is
                                        // true. A point at (1,0) leaves both of its flags false,
                                        // which means it lies between the two rays.
                                        bool p0inRay = Vector3d.CrossProduct(vecP0, outsideRay).Z < 0;
                                        bool p1inRay = Vector3d.CrossProduct(vecP1, outsideRay).Z < 0;

                                        bool p0outRay = Vector3d.CrossProduct(vecP0, insideRay).Z > 0;
                                        bool p1outRay = Vector3d.CrossProduct(vecP1, insideRay).Z > 0;

                                        // One point is inside and one is outside
                                        if (p0inRay != p1inRay ||
                                            p0outRay != p1outRay ||
                                            (!p0inRay && !p0outRay))
                                        {
                                            // This face's normal can see at least part of this lot's horizon
                                            faceSkyVisibility = true;
                                            // The first visible edge decides the face, so both the
                                            // edge loop and the lot loop stop early.
                                            break;
                                        }
                                    }
                                    if (faceSkyVisibility)
                                    {
                                        break;
                                    }
                                }

                                if (faceSkyVisibility)
                                {
                                    CopyFace(evMesh, geometryMesh, geometryMesh.Faces[i]);
                                    faceSensors.Add(new(sensor));
                                    faceNormals.Add(new(normal));
                                }
                                else
                                {
                                    CopyFace(remainingMesh, geometryMesh, geometryMesh.Faces[i]);
                                }
                            }
                        }
                    }

                    // An empty result becomes an empty GH_Mesh wrapper rather than a wrapper
                    // around a mesh with no faces.
                    var evGh = evMesh.Faces.Count == 0 ? new GH_Mesh() : new GH_Mesh(evMesh);
                    var remainingGh = remainingMesh.Faces.Count == 0 ? new GH_Mesh() : new GH_Mesh(remainingMesh);

                    return new EvaluationData
                    {
                        Path = path,
                        EvaluationMesh = evGh,
                        RemainingMesh = remainingGh,
                        Sensors = faceSensors,
                        Normals = faceNormals,
                        Successful = true,
                    };
                }));
            }
            // Wait for tasks to finish
            Task.WaitAll(tasks.ToArray());

            // Results are read in task order, but each carries its own path, so placement does not
            // depend on order.
            foreach (var task in tasks)
            {
                EvaluationData result = task.Result;
                var path = result.Path;
                // A failed item gets a null in Remaining Mesh, and its other branches stay empty.
                if (result.Successful == false)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create the Evaluation mesh for geometry.");
                    remainingMeshes.Add(null, path);
                    continue;
                }
                evaluationMeshes.Add(result.EvaluationMesh, path);
                remainingMeshes.Add(result.RemainingMesh, path);
                sensors.AddRange(result.Sensors, path);
                normals.AddRange(result.Normals, path);
            }

            if (inputMeshCount != 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{inputMeshCount} of the input geometries are already meshes. They were not rebuilt.");
            }
            DA.SetDataTree(PARAM_OUT_EVALUATION_MESH, evaluationMeshes);
            DA.SetDataTree(PARAM_OUT_SENSORS, sensors);
            DA.SetDataTree(PARAM_OUT_NORMALS, normals);
            DA.SetDataTree(PARAM_OUT_REMAINING_MESH, remainingMeshes);
        }

        /// <summary>
        /// Each copied face gets fresh vertices, so faces in the target mesh share no vertices and
        /// the output meshes are unwelded. For example, copying 10 triangles adds 30 vertices.
        /// </summary>
        private static void CopyFace(Mesh target, Mesh source, MeshFace face)
        {
            // RhinoCommon reports a face as a triangle when C equals D, and as a quad otherwise,
            // so for a given face only one of these branches adds it.
            if (face.IsTriangle)
            {
                target.Faces.AddFace(
                    target.Vertices.Add(source.Vertices[face.A]),
                    target.Vertices.Add(source.Vertices[face.B]),
                    target.Vertices.Add(source.Vertices[face.C])
                );
            }
            if (face.IsQuad)
            {
                target.Faces.AddFace(
                    target.Vertices.Add(source.Vertices[face.A]),
                    target.Vertices.Add(source.Vertices[face.B]),
                    target.Vertices.Add(source.Vertices[face.C]),
                    target.Vertices.Add(source.Vertices[face.D])
                );
            }
        }

        /// <summary>
        /// A failed result sets only Path and Successful; the mesh and list fields are left at
        /// their defaults and are not read.
        /// </summary>
        internal struct EvaluationData
        {
            internal GH_Path Path;
            internal GH_Mesh EvaluationMesh;
            internal GH_Mesh RemainingMesh;
            internal List<GH_Point> Sensors;
            internal List<GH_Vector> Normals;
            internal bool Successful;
        }
    }
}
