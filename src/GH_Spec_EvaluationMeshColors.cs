/*
 * Colours a mesh by per-face values: for each value interval, a new mesh is built from the faces
 * whose value falls in that interval. Each of those faces gets one colour, blended between the
 * interval's two colour ends according to where its value sits in the interval. The blend is done
 * in linear light, and the result is converted back to sRGB bytes. Inputs are read and checked
 * first, then each interval is processed in input order. Exactly one output mesh is produced per
 * input interval, so output item i belongs to value interval i and to colour interval i, clamped
 * to the last one.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Rhino.Geometry;

namespace Ultralight
{
    /// <summary>
    /// Maps numerical values (e.g., daylight factor) onto a colored Mesh based on user-defined intervals and colors.
    /// </summary>
    public class GH_Spec_EvaluationMeshColors : GH_Component
    {
        #region Constructor

        public GH_Spec_EvaluationMeshColors()
          : base("Evaluation Mesh Colours", "EvalMeshCol", "Assign colours to Mesh based on daylighting evaluation.", Config.Company + " " + Config.Title, "Geometry")
        {
            // The version hint appears as the component's message label on the canvas.
            Message = Config.VersionHint;
        }

        #endregion Constructor

        #region Properties

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_EvaluationMeshColors;
        /// <summary>
        /// Grasshopper identifies this component by this Guid in saved definitions, so changing it
        /// detaches existing documents from the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1cd8d0d4-ced0-4e03-8b58-ea925ab31b3c");

        #endregion Properties

        #region Input Parameters
        /// <summary>
        /// These indices must follow the order of the Add calls in RegisterInputParams, because
        /// Grasshopper numbers parameters by registration order.
        /// </summary>
        private const int PARAM_IN_MESH = 0;
        private const int PARAM_IN_PER_FACE_VALUES = 1;
        private const int PARAM_IN_VALUE_INTERVALS = 2;
        private const int PARAM_IN_COLOR_INTERVALS = 3;
        #endregion Input Parameters

        #region Output Parameters
        /// <summary>
        /// There is only one output, so this index is zero.
        /// </summary>
        private const int PARAM_OUT_MESH = 0;
        #endregion

        #region Define I/O

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh to get the faces from.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Face Values", "V", "Numerical values per face.", GH_ParamAccess.list);
            pManager.AddIntervalParameter("Value Intervals", "I", "Value Intervals.\nThe interval is closed on the lower end and open on the upper end.", GH_ParamAccess.list);
            // Colour intervals use the custom parameter type, whose Value is unpacked below as a
            // (low-end, high-end) colour pair.
            pManager.AddParameter(new GH_Spec_ColorIntervalParameter(), "Colour Intervals", "CI", "Colour Intervals.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // This is a list output with one item per value interval, including empty entries for
            // intervals that matched no face.
            pManager.AddMeshParameter("Colored Meshes", "CM", "Faces that belong into a common interval are collected into a single mesh with the respective color interval applied.", GH_ParamAccess.list);
        }

        #endregion Define I/O

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // collect and check input data

            Mesh inMesh = null;
            // A missing or failed mesh input stops the solve before any value is read.
            if (!DA.GetData(PARAM_IN_MESH, ref inMesh))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Failed to collect Mesh.");
                return;
            }

            if (inMesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $@"Mesh is null.");
                return;
            }

            List<double> inValues = new List<double>();
            if (!DA.GetDataList(PARAM_IN_PER_FACE_VALUES, inValues))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Failed to collect Face Values.");
                return;
            }

            // This mismatch only warns; the face loop reuses the last value for every face past
            // the end of the list, and any values beyond the face count are ignored.
            if (inValues.Count != inMesh.Faces.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"The number of Face Values does not match the number of input Mesh Faces. The longest list data matching is applied.");
            }

            // Collect input value intervals.
            List<Interval> inIntervals = new List<Interval>();
            if (!DA.GetDataList(PARAM_IN_VALUE_INTERVALS, inIntervals))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Failed to collect Value Intervals.");
                return;
            }

            foreach (Interval interval in inIntervals)
            {
                // A decreasing interval is still used, because the face filter below relies on Min
                // and Max, which do not depend on direction.
                if (interval.IsDecreasing)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Value interval is decreasing.");
                }
            }

            // Ensure sorted from low to high interval.
            List<Interval> valueIntervals = new List<Interval>(inIntervals);
            // Sorting by upper bound orders the copy low to high for the gap check only; the faces
            // are still processed from inIntervals in their original order.
            valueIntervals.Sort((a, b) => a.Max.CompareTo(b.Max));

            // Ensure that the intervals are consecutive (unbroken).
            for (int i = 0; i < valueIntervals.Count - 1; i++)
            {
                Interval currentInterval = valueIntervals[i];
                Interval nextInterval = valueIntervals[i + 1];
                // For example, [0,10) followed by [12,20) warns here, because the range from 10 to
                // 12 would colour no face. The loop warns once for each gap or overlap found.
                if (currentInterval.Max != nextInterval.Min)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Value intervals are not consecutive.");
                }
            }

            List<GH_Spec_ColorInterval> colorIntervals = new List<GH_Spec_ColorInterval>();
            if (!DA.GetDataList(PARAM_IN_COLOR_INTERVALS, colorIntervals))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Failed to collect Colour Intervals.");
                return;
            }

            // This mismatch also only warns; interval indices past the last colour interval reuse
            // that last colour interval.
            if (inIntervals.Count != colorIntervals.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"The number of Value Intervals should match the number of Colour Intervals. Longest list data matching will be applied.");
            }

            // process each interval into a separate mesh volume

            List<Mesh> meshes = new List<Mesh>(inIntervals.Count);

            // The outer loop runs over intervals and the inner loop over every face, so a face is
            // tested against each interval. If intervals overlap, the same face can appear in
            // several output meshes.
            for (int intervalIdx = 0; intervalIdx < inIntervals.Count; intervalIdx++)
            {
                Mesh submesh = new Mesh();
                Interval interval = inIntervals[intervalIdx];

                for (int valueIdx = 0; valueIdx < inMesh.Faces.Count; valueIdx++)
                {
                    // Clamping the index to Count - 1 is what applies the longest-list matching
                    // described in the warning above.
                    double val = inValues[Math.Min(valueIdx, inValues.Count - 1)];

                    // This keeps only values in the half-open range [Min, Max). A zero-width
                    // interval matches nothing, so the ratio below never divides by zero.
                    if (val < interval.Min || val >= interval.Max)
                        continue;

                    // Get color of current intervall
                    Color lowEndColor;
                    // The colour pair is looked up again for every face, but it only depends on
                    // the interval index.
                    Color highEndColor;
                    (lowEndColor, highEndColor) = colorIntervals[Math.Min(intervalIdx, colorIntervals.Count - 1)].Value;

                    // Compute ratio that represents tho position of value within interval as percentage.
                    // [0.0, 1.0)
                    float ratio = (float)((val - interval.T0) / (interval.T1 - interval.T0));

                    // Map R, G, and B separately.
                    var (r0, g0, b0) = SrgbBytesToLinear(lowEndColor.R, lowEndColor.G, lowEndColor.B);
                    // The endpoints are converted to linear light before blending, so the midpoint
                    // of a blend is not a plain average of the sRGB bytes.
                    var (r1, g1, b1) = SrgbBytesToLinear(highEndColor.R, highEndColor.G, highEndColor.B);

                    // This simply extend the linear interpolation to include switching interpolation color space.
                    float newR = r0 + (r1 - r0) * ratio;
                    // The ratio stays within [0, 1], so each blended channel stays between the two
                    // endpoint channels. For example, with interval [10,20) and a value of 15, the
                    // ratio is 0.5 and each channel lands halfway between its endpoints in linear
                    // space.
                    float newG = g0 + (g1 - g0) * ratio;
                    float newB = b0 + (b1 - b0) * ratio;

                    // yielding sRGB bytes
                    var (rr, gg, bb) = LinearToSrgbBytes(newR, newG, newB);

                    // For 8-bit sRGB color space conversion values may typically map to a single byte value.
                    Color newColor = Color.FromArgb(rr, gg, bb);

                    // The filter loop's index is the face index, so valueIdx selects both the
                    // value and the face.
                    MeshFace meshFace = inMesh.Faces[valueIdx];
                    if (meshFace.IsTriangle)
                    {
                        // Each face gets fresh copies of its vertices instead of sharing them.
                        // This lets neighbouring faces in the same output mesh keep separate
                        // colours.
                        int iA = submesh.Vertices.Add(inMesh.Vertices[meshFace.A]);
                        int iB = submesh.Vertices.Add(inMesh.Vertices[meshFace.B]);
                        int iC = submesh.Vertices.Add(inMesh.Vertices[meshFace.C]);

                        // The new indices come from the submesh's own vertex list, not from the
                        // input mesh.
                        submesh.Faces.AddFace(iA, iB, iC);

                        // Use color for face / VERTEX!
                        submesh.VertexColors.Add(newColor);
                        // One colour is added per vertex added above, in the same order. This
                        // keeps VertexColors the same length as Vertices, which Rhino needs for
                        // the colours to line up with their vertices.
                        submesh.VertexColors.Add(newColor);
                        submesh.VertexColors.Add(newColor);
                    }
                    else if (meshFace.IsQuad)
                    {
                        int iA = submesh.Vertices.Add(inMesh.Vertices[meshFace.A]);
                        int iB = submesh.Vertices.Add(inMesh.Vertices[meshFace.B]);
                        int iC = submesh.Vertices.Add(inMesh.Vertices[meshFace.C]);
                        int iD = submesh.Vertices.Add(inMesh.Vertices[meshFace.D]);

                        // Quads keep all four corners, with the same winding A, B, C, D as the
                        // input face.
                        submesh.Faces.AddFace(iA, iB, iC, iD);

                        // Use color for face / VERTEX!
                        submesh.VertexColors.Add(newColor);
                        // A quad needs four colour entries to match its four new vertices.
                        submesh.VertexColors.Add(newColor);
                        submesh.VertexColors.Add(newColor);
                        submesh.VertexColors.Add(newColor);
                    }
                    else
                    {
                        // The warning is added once for each skipped face.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $@"Face is neither a triangle nor a quad. Skipping.");
                    }
                }

                // Degenerate faces are removed and normals are rebuilt after all faces are added,
                // so shading in the output matches the copied geometry.
                submesh.Faces.CullDegenerateFaces();
                submesh.RebuildNormals();

                // Even an empty submesh is added, which keeps one list entry for each interval.
                meshes.Add(submesh);
            }

            // convert meshes that would be empty to GH_Mesh with null

            List<GH_Mesh> ghMeshes = new List<GH_Mesh>(meshes.Count);
            // Empty meshes become an empty GH_Mesh instead of being dropped, so output indices
            // stay aligned with the value intervals.
            foreach (Mesh item in meshes)
            {
                if (item.Faces.Count > 0)
                {
                    ghMeshes.Add(new GH_Mesh(item));
                }
                else
                {
                    // An empty GH_Mesh holds no geometry.
                    ghMeshes.Add(new GH_Mesh());
                }
            }

            // convert results to GH_Mesh and set output data

            DA.SetDataList(PARAM_OUT_MESH, ghMeshes);
        }

        #region sRGB conversion from Github Copilot.

        // The decimal value of the interger depict the raw bits in 32-bit float representation.
        private static readonly uint[] D3DX_SRGB_TABLE = {
                0u,
                966730420u,
                975119028u,
                980333582u,
                983507636u,
                986114913u,
                988722190u,
                990592605u,
                991896244u,
                993199883u,
                994503521u,
                995840397u,
                997257613u,
                998498758u,
                999286294u,
                1000114173u,
                1000982967u,
                1001893231u,
                1002845513u,
                1003840353u,
                1004878273u,
                1005959792u,
                1006859189u,
                1007444306u,
                1008051971u,
                1008682430u,
                1009335915u,
                1010012663u,
                1010712905u,
                1011436867u,
                1012184775u,
                1012956849u,
                1013753311u,
                1014574370u,
                1015220904u,
                1015656351u,
                1016104411u,
                1016565189u,
                1017038786u,
                1017525299u,
                1018024829u,
                1018537473u,
                1019063328u,
                1019602489u,
                1020155051u,
                1020721109u,
                1021300752u,
                1021894073u,
                1022501164u,
                1023122113u,
                1023583593u,
                1023908060u,
                1024239590u,
                1024578223u,
                1024924003u,
                1025276974u,
                1025637180u,
                1026004658u,
                1026379451u,
                1026761600u,
                1027151147u,
                1027548131u,
                1027952593u,
                1028364572u,
                1028784111u,
                1029211242u,
                1029646007u,
                1030088446u,
                1030538596u,
                1030996495u,
                1031462185u,
                1031867239u,
                1032107925u,
                1032352560u,
                1032601162u,
                1032853750u,
                1033110341u,
                1033370954u,
                1033635606u,
                1033904315u,
                1034177099u,
                1034453975u,
                1034734960u,
                1035020072u,
                1035309330u,
                1035602747u,
                1035900341u,
                1036202130u,
                1036508130u,
                1036818358u,
                1037132831u,
                1037451564u,
                1037774575u,
                1038101879u,
                1038433493u,
                1038769433u,
                1039109714u,
                1039454353u,
                1039803368u,
                1040156769u,
                1040350983u,
                1040532096u,
                1040715427u,
                1040900984u,
                1041088773u,
                1041278804u,
                1041471083u,
                1041665618u,
                1041862416u,
                1042061485u,
                1042262832u,
                1042466467u,
                1042672393u,
                1042880620u,
                1043091152u,
                1043304001u,
                1043519172u,
                1043736673u,
                1043956510u,
                1044178691u,
                1044403222u,
                1044630111u,
                1044859364u,
                1045090990u,
                1045324994u,
                1045561383u,
                1045800166u,
                1046041347u,
                1046284939u,
                1046530940u,
                1046779360u,
                1047030207u,
                1047283488u,
                1047539212u,
                1047797380u,
                1048058000u,
                1048321080u,
                1048581314u,
                1048715324u,
                1048850573u,
                1048987066u,
                1049124805u,
                1049263794u,
                1049404035u,
                1049545533u,
                1049688289u,
                1049832308u,
                1049977592u,
                1050124145u,
                1050271970u,
                1050421070u,
                1050571447u,
                1050723106u,
                1050876050u,
                1051030280u,
                1051185801u,
                1051342616u,
                1051500727u,
                1051660137u,
                1051820851u,
                1051982872u,
                1052146200u,
                1052310839u,
                1052476793u,
                1052644065u,
                1052812657u,
                1052982573u,
                1053153815u,
                1053326387u,
                1053500291u,
                1053675531u,
                1053852109u,
                1054030028u,
                1054209291u,
                1054389901u,
                1054571860u,
                1054755173u,
                1054939841u,
                1055125867u,
                1055313255u,
                1055502006u,
                1055692125u,
                1055883613u,
                1056076474u,
                1056270710u,
                1056466324u,
                1056663319u,
                1056861698u,
                1057013037u,
                1057113614u,
                1057214887u,
                1057316857u,
                1057419526u,
                1057522895u,
                1057626966u,
                1057731739u,
                1057837216u,
                1057943399u,
                1058050289u,
                1058157886u,
                1058266193u,
                1058375211u,
                1058484941u,
                1058595385u,
                1058706543u,
                1058818417u,
                1058931009u,
                1059044319u,
                1059158350u,
                1059273102u,
                1059388576u,
                1059504774u,
                1059621697u,
                1059739347u,
                1059857725u,
                1059976832u,
                1060096670u,
                1060217239u,
                1060338540u,
                1060460576u,
                1060583347u,
                1060706854u,
                1060831100u,
                1060956085u,
                1061081810u,
                1061208276u,
                1061335486u,
                1061463440u,
                1061592139u,
                1061721585u,
                1061851778u,
                1061982721u,
                1062114414u,
                1062246859u,
                1062380056u,
                1062514007u,
                1062648714u,
                1062784176u,
                1062920397u,
                1063057376u,
                1063195116u,
                1063333614u,
                1063472879u,
                1063612905u,
                1063753699u,
                1063895254u,
                1064037581u,
                1064180671u,
                1064324536u,
                1064469167u,
                1064614574u,
                1064760750u,
                1064907705u,
                1065055430u,
                1065203936u,
                1065353216u
    };

        /// <summary>
        /// Converts an 8-bit sRGB color channel (0–255) to float in linear color space (0.0–1.0).
        /// The sRGB value is just looked up in the table directly
        /// </summary>
        static float SrgbByteToLinear(byte value)
        {
            // GetBytes and ToSingle use the same machine byte order, so this reinterprets the
            // stored uint bits as a float instead of converting the number. Indexing by the raw
            // byte covers the table's entries 0 to 255.
            return BitConverter.ToSingle(BitConverter.GetBytes(D3DX_SRGB_TABLE[value]), 0);
        }

        /// <summary>
        /// Converts a tuple of 3 8-bit sRGB color channels (0–255) to float in linear color space (0.0–1.0).
        /// The sRGB value is just looked up in the table directly
        /// </summary>
        (float,float,float) SrgbBytesToLinear(byte r, byte g, byte b)
        {
            // Each channel is converted on its own through the same table lookup, in R, G, B
            // order.
            return (
                SrgbByteToLinear(r),
                SrgbByteToLinear(g),
                SrgbByteToLinear(b)
                );
        }

        /// <summary>
        /// Converts a linear float color channel (0.0–1.0) to float in sRGB color space (0.0–1.0)
        /// </summary>
        static float LinearToSrgbFloat(float val)
        {
            // Inputs below this threshold use the linear segment of the sRGB curve. For example,
            // 0.001 becomes 0.01292, which LinearToSrgbBytes turns into 0.01292 × 255 ≈ 3.29,
            // rounded to 3.
            if (val < 0.0031308f)
            {
                val *= 12.92f;
            }
            else
            {
                // This is the power segment of the sRGB curve. For example, 0.5 gives 1.055 ×
                // 0.5^(1/2.4) − 0.055 ≈ 0.7354.
                val = 1.055f * (float)Math.Pow(val, 1.0f / 2.4f) - 0.055f;
            }
            // No clamping happens here, so the result stays in [0, 1] only if the input does.
            return val;
        }

        /// <summary>
        /// Converts a linear float color channel (0.0–1.0) to byte in sRGB color space (0–255)
        /// </summary>
        public static (byte, byte, byte) LinearToSrgbBytes(float r, float g, float b)
        {
            // Each channel is scaled to 0–255 and rounded to the nearest byte. Continuing the
            // example, 0.7354 × 255 ≈ 187.5, which rounds to 188. The byte cast relies on
            // LinearToSrgbFloat returning a value in [0, 1].
            return (
                    (byte)Math.Round(LinearToSrgbFloat(r) * 255f),
                    (byte)Math.Round(LinearToSrgbFloat(g) * 255f),
                    (byte)Math.Round(LinearToSrgbFloat(b) * 255f)
                );
        }

        #endregion sRGB conversion from Github Copilot.
    }
}
