/*
 * Drives the scene, render, evaluation-mesh, colour, obstacle and unit-factor components the way a
 * Grasshopper document would. Inputs are set as persistent data by input index, and components are
 * wired where one feeds another. Every component involved is then solved together through
 * Host.Solve, and the checks read the output items and the exact runtime message text. Two local
 * mesh builders supply a ready triangle and a closed box, so the components see input that is
 * valid, already triangulated, or volumetric.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Ultralight.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// One triangle standing in the XZ plane with corners (0,0,0), (1,0,0) and (0,0,1); it is
        /// vertical and already triangular, so components pass it through without triangulating.
        /// </summary>
        static Mesh Triangle()
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(1, 0, 0);
            mesh.Vertices.Add(0, 0, 1);
            mesh.Faces.AddFace(0, 1, 2);
            return mesh;
        }

        /// <summary>
        /// Merges the per-face meshes of a unit box into one mesh; welding with an angle of pi
        /// joins the coincident vertices along every edge whatever the crease angle, so the result
        /// is closed and reads as volumetric.
        /// </summary>
        static Mesh ClosedBox()
        {
            var box = new Mesh();
            foreach (var face in Mesh.CreateFromBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1))), new MeshingParameters()))
                box.Append(face);
            box.Weld(Math.PI);
            return box;
        }

        /// <summary>
        /// Host.Quad(0,0,0,2,0,3) is a vertical 2 by 3 quad; its one quad face becomes 2 triangles
        /// while Triangle() stays at 1, which gives the {2,1} counts and exactly one triangulation
        /// remark.
        /// </summary>
        [Fact]
        public void OpaqueAndGlazingGeometryCarryTheirMaterialAndCheckTheMesh()
        {
            var opaque = new GH_Des_EN_SceneGeometryOpaqueConstruct();
            opaque.Set(0, Host.Quad(0, 0, 0, 2, 0, 3), Triangle());
            opaque.Set(1, 0.7);
            var glazing = new GH_Des_EN_SceneGeometryGlazingConstruct();
            // Glazing gets a vertical quad, a horizontal quad (both corners at z 0) and the closed
            // box; each still yields a pane, and since no transparency was set every pane carries
            // 0.85.
            glazing.Set(0, Host.Quad(0, 0, 0, 2, 0, 3), Host.Quad(0, 0, 0, 2, 2, 0), ClosedBox());
            Host.Solve(opaque, glazing);

            var walls = opaque.Out<GH_SceneGeometry>(0);
            Assert.Equal(new[] { 2, 1 }, walls.Select(w => w.Mesh.Faces.TriangleCount));
            Assert.All(walls, w => Assert.Equal(w.Mesh.Faces.Count, w.Mesh.Faces.TriangleCount));
            Assert.All(walls, w => Assert.Equal(new Material { ty = MaterialType.Lambertian, p0 = 0.7f }, w.Material));
            Assert.Equal("Mesh was triangulated.", opaque.Remarks().Single());
            var panes = glazing.Out<GH_SceneGeometry>(0);
            Assert.Equal(3, panes.Count);
            Assert.All(panes, p => Assert.Equal(new Material { ty = MaterialType.Transparent, p0 = 0.85f }, p.Material));
            // The warnings list keeps solve order, so the expected sequence pins down the order in
            // which the glazing inputs are checked as well as their text.
            Assert.Equal(new[] { "Window glazing should be vertical.", "Volumetric glazing is not supported.", "Window glazing should be vertical." }, glazing.Warnings());

            // Out-of-range values are treated differently: a reflectance of 1.2 is only a warning
            // and a transparency of -0.1 is an error, yet both components leave output 0 empty.
            var dark = new GH_Des_EN_SceneGeometryOpaqueConstruct();
            dark.Set(0, Triangle());
            dark.Set(1, 1.2);
            var clear = new GH_Des_EN_SceneGeometryGlazingConstruct();
            clear.Set(0, Triangle());
            clear.Set(1, -0.1);
            Host.Solve(dark, clear);
            Assert.Equal("Reflectance must be in range [0 to 1].", dark.Warnings().Single());
            Assert.Equal("Transparency must be in range [0 to 1].", clear.Errors().Single());
            Assert.True(dark.Params.Output[0].VolatileData.IsEmpty && clear.Params.Output[0].VolatileData.IsEmpty);
        }

        [Fact]
        public void SceneGeometryTakesAMaterialTypeAndItsParameter()
        {
            var geometry = new GH_Spec_SceneGeometryConstruct();
            geometry.Set(0, Host.Quad(0, 0, 0, 1, 1, 0));
            // Three material types against a single mesh: longest-list matching yields three
            // geometries, pairing type 0, 1 and 2 with parameters 0.2, 0.8 and 0.5 in turn.
            geometry.Set(1, 0, 1, 2);
            geometry.Set(2, 0.2, 0.8, 0.5);
            Host.Solve(geometry);
            var materials = geometry.Out<GH_SceneGeometry>(0).Select(g => g.Material).ToList();
            Assert.Equal(new[] { MaterialType.Lambertian, MaterialType.Transparent, MaterialType.Translucent }, materials.Select(m => m.ty).ToArray());
            Assert.Equal(new[] { 0.2f, 0.8f, 0.5f }, materials.Select(m => m.p0));
            Assert.All(geometry.Remarks(), r => Assert.Equal("Mesh was triangulated.", r));

            // Each bad case changes one input (type 3, or parameter 1.5 while type 0 stays valid)
            // and must raise exactly that one error.
            foreach (var (type, parameter, error) in new[] { (3, 0.5, "Invalid Material Type. Must be either 0 (Opaque), 1 (Transparent), or 2 (Translucent)"), (0, 1.5, "Material Parameter must be in range [0 to 1].") })
            {
                var wrong = new GH_Spec_SceneGeometryConstruct();
                wrong.Set(0, Triangle());
                wrong.Set(1, type);
                wrong.Set(2, parameter);
                Host.Solve(wrong);
                Assert.Equal(error, wrong.Errors().Single());
            }
        }

        [Fact]
        public void SceneSharesEqualMaterialsAndRefusesMeshesThatAreNotTriangles()
        {
            var material = new Material { ty = MaterialType.Lambertian, p0 = 0.4f };
            var scene = new GH_Spec_SceneConstruct();
            // The first and third geometries share one Material value, so the built scene holds 3
            // triangles but only 2 distinct materials.
            scene.Set(0, new GH_SceneGeometry(Triangle(), material), new GH_SceneGeometry(Triangle(), new Material { ty = MaterialType.Transparent, p0 = 0.9f }), new GH_SceneGeometry(Triangle(), material));
            var quads = new GH_Spec_SceneConstruct();
            quads.Set(0, new GH_SceneGeometry(Host.Quad(0, 0, 0, 1, 1, 0), material));
            var empty = new GH_Spec_SceneConstruct();
            // A default GH_SceneGeometry has no mesh; the scene component still emits a valid,
            // empty scene and reports it with a remark.
            empty.Set(0, new GH_SceneGeometry());
            Host.Solve(scene, quads, empty);

            var built = scene.Out<GH_Spec_Scene>(0).Single();
            Assert.True(built.IsValid);
            Assert.Equal(2, built.Materials.Length);
            Assert.Equal("Scene with 3 triangles and 2 materials", built.ToString());
            Assert.Equal("Mesh must contain only triangle faces. Please triangulate the mesh upfront.", quads.Errors().Single());
            Assert.Equal("An empty Scene has been created.", empty.Remarks().Single());
            Assert.True(empty.Out<GH_Spec_Scene>(0).Single().IsValid);
        }

        [Fact]
        public void RenderImagesTheSceneAndThePreviewShowsTheImage()
        {
            var scene = new GH_Spec_SceneConstruct();
            // Camera at (0,0,1.35) looking toward (0,5,1.35) with a 16 by 8 image; the box from
            // DaylightFactorTests sits between y 4 and 6, in front of the camera, while the open
            // scene renders only sky.
            scene.Set(0, DaylightFactorTests.Box(-1, 4, 1, 6).ToArray());
            var open = new GH_Spec_SceneConstruct();
            open.Set(0, new GH_SceneGeometry());
            var renders = new[] { scene, open }.Select(s =>
            {
                var render = new GH_Spec_Render();
                render.Wire(0, s);
                render.Set(1, new Point3d(0, 0, 1.35));
                render.Set(2, new Point3d(0, 5, 1.35));
                render.Set(3, 16);
                render.Set(4, 8);
                return render;
            }).ToArray();
            var preview = new GH_Spec_RenderImagePreview();
            preview.Wire(0, renders[0]);
            var doc = Host.Solve(scene, open, renders[0], renders[1], preview);

            var image = renders[0].Out<GH_Spec_RenderImage>(0).Single();
            var sky = renders[1].Out<GH_Spec_RenderImage>(0).Single();
            Assert.Equal((16, 8), (image.ImageWidth, image.ImageHeight));
            Assert.Equal(16 * 8, image.Image.Length);
            // Pixels are stored row by row, so pixel (x,y) sits at index y*16+x; the low byte is
            // read as the grey level.
            int Grey(GH_Spec_RenderImage i, int x, int y) => (int)(i.Image[y * 16 + x] & 0xFF);
            Assert.True(Grey(sky, 8, 2) > 150, "the open sky is bright");
            Assert.True(Grey(image, 8, 2) < Grey(sky, 8, 2) - 10, "the box in front of the sky is darker");
            // The corner pixel (0,0) is identical in both images, so the box must not reach the
            // image's top-left corner.
            Assert.Equal(Grey(sky, 0, 0), Grey(image, 0, 0));
            // Each pixel's top byte must be 0xFF, whatever the rendered colour.
            Assert.All(image.Image, p => Assert.Equal(0xFFu, p >> 24));

            // The preview draws the image on the canvas, inside its grown bounds.
            var attributes = preview.Attributes;
            // After the solve the preview lays out larger: 16+4 by 8+4, i.e. the image plus a
            // 2-pixel margin on each side, as the offsets below assume.
            attributes.PerformLayout();
            Assert.True(attributes.Bounds.Width >= 20 && attributes.Bounds.Height >= 12);
            var canvas = new Grasshopper.GUI.Canvas.GH_Canvas();
            attributes.RenderToCanvas(canvas, Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects);
            // Canvas position = bounds corner + 2-pixel margin + image pixel (8,2), so the drawn
            // red channel must equal that pixel's grey.
            var drawn = canvas.Surface.GetPixel((int)attributes.Bounds.X + 2 + 8, (int)attributes.Bounds.Y + 2 + 2);
            Assert.Equal(Grey(image, 8, 2), drawn.R);

            // When its input goes, the preview clears and lets the image go.
            var shown = (Bitmap)typeof(GH_Spec_RenderImagePreview).GetField("_preview", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(preview);
            preview.Params.Input[0].Sources.Clear();
            preview.ExpireSolution(true);
            // Reading Width on a disposed GDI+ Bitmap throws ArgumentException, which shows the
            // preview released its image.
            Assert.Throws<ArgumentException>(() => shown.Width);
            attributes.PerformLayout();
            // With no image the height falls back to 20, and the unwired input produces the
            // collect-data warning.
            Assert.Equal(20, attributes.Bounds.Height);
            Assert.Equal("Input parameter Img failed to collect data", preview.Warnings().Single());
        }

        /// <summary>
        /// Inputs 5 and 7 are rays per pixel and sky type; in the second case 4 rays is an allowed
        /// count, so only the sky value 2 is rejected.
        /// </summary>
        [Theory]
        [InlineData(3, 1, "The number of rays per pixel must be one of 1, 2, 4, 8, 12, 16, 32.")]
        [InlineData(4, 2, "Invalid Sky Type.")]
        public void RenderChecksRaysAndSky(int rays, int sky, string error)
        {
            var scene = new GH_Spec_SceneConstruct();
            scene.Set(0, new GH_SceneGeometry());
            var render = new GH_Spec_Render();
            render.Wire(0, scene);
            render.Set(1, new Point3d(0, 0, 1));
            render.Set(2, new Point3d(0, 1, 1));
            render.Set(5, rays);
            render.Set(7, sky);
            Host.Solve(scene, render);
            Assert.Equal(error, render.Errors().Single());
        }

        [Fact]
        public void EvaluationMeshSplitsFacesByElevationAndLotsWithSensorsOffAlongTheNormals()
        {
            // A 4 by 2 by 3 box with face sizes of 1: the vertical sides split into 12+12+6+6 = 36
            // unit faces, and the horizontal top and bottom give 8+8 = 16.
            var box = Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4, 2, 3)));
            var plain = new GH_Spec_MakeEvaluationMesh();
            // The second item is already a mesh, so it keeps its single face and is counted in the
            // "not rebuilt" remark.
            plain.Set(0, box, Host.Quad(10, 0, 0, 12, 0, 3));
            plain.Set(1, 1.0);
            plain.Set(2, 1.0);
            var lots = new GH_Spec_MakeEvaluationMesh();
            lots.Set(0, box);
            lots.Set(1, 1.0);
            lots.Set(2, 1.0);
            lots.Set(4, Host.Rectangle(-10, -30, 14, -10));
            Host.Solve(plain, lots);

            var evaluated = plain.Out<GH_Mesh>(0);
            Assert.Equal(new[] { 36, 1 }, evaluated.Select(m => m.Value.Faces.Count));
            Assert.Equal(16, plain.Out<GH_Mesh>(1)[0].Value.Faces.Count);
            Assert.Equal("1 of the input geometries are already meshes. They were not rebuilt.", plain.Remarks().Last());
            var sensors = plain.Out<GH_Point>(2).Select(p => p.Value).ToList();
            var normals = plain.Out<GH_Vector>(3).Select(n => n.Value).ToList();
            // One sensor per evaluation face: 36 box faces plus the mesh's 1.
            Assert.Equal(37, sensors.Count);
            var mesh = evaluated[0].Value;
            for (int i = 0; i < mesh.Faces.Count; i++)
                Assert.True((mesh.Faces.GetFaceCenter(i) + normals[i] * 0.1 - sensors[i]).Length < 1e-5);
            // Normals are horizontal, which fits output 0 holding only the vertical faces.
            Assert.All(normals, n => Assert.Equal(0, n.Z, 6));

            // Only the faces that look at the lot in the south count.
            Assert.Equal(24, lots.Out<GH_Mesh>(0).Single().Value.Faces.Count);
            Assert.DoesNotContain(lots.Out<GH_Vector>(3), n => n.Value.Y > 0.5);

            // Two face sizes for one branch of geometry: a mesh for each, in the geometry's branch.
            var sizes = new GH_Spec_MakeEvaluationMesh();
            sizes.Set(0, box);
            // Two face sizes for one geometry give two meshes: 36 faces at size 1 and 36*4 = 144
            // at size 0.5.
            sizes.Set(1, 1.0, 0.5);
            sizes.Set(2, 1.0);
            Host.Solve(sizes);
            Assert.Empty(sizes.Errors());
            Assert.Equal(new[] { 36, 144 }, sizes.Out<GH_Mesh>(0).Select(m => m.Value.Faces.Count));

            var wrong = new GH_Spec_MakeEvaluationMesh();
            // No face size at all leaves a Brep unmeshable, which is only a warning.
            wrong.Set(0, box);
            Host.Solve(wrong);
            Assert.Equal("Face size must be provided for geometry that is not a Mesh.", wrong.Warnings().Single());
        }

        [Fact]
        public void EvaluationMeshColoursGroupFacesByIntervalInLinearColour()
        {
            var colours = new GH_Spec_ConstructColorInterval();
            colours.Set(0, Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255));
            colours.Set(1, Color.FromArgb(0, 0, 255), Color.FromArgb(0, 255, 0));
            var mesh = new Mesh();
            // Four separate triangles, each with its own three vertices, so face i owns vertices
            // 3i to 3i+2.
            for (int i = 0; i < 4; i++)
            {
                mesh.Vertices.Add(i, 0, 0);
                mesh.Vertices.Add(i + 1, 0, 0);
                mesh.Vertices.Add(i, 1, 0);
                mesh.Faces.AddFace(3 * i, 3 * i + 1, 3 * i + 2);
            }
            var meshColours = new GH_Spec_EvaluationMeshColors();
            meshColours.Set(0, mesh);
            // Values 0 and 0.5 fall in [0,1] and 1.5 in [1,2]; 3.0 fits no interval, so only 2+1
            // faces come out, grouped by interval.
            meshColours.Set(1, 0.0, 0.5, 1.5, 3.0);
            meshColours.Set(2, new Interval(0, 1), new Interval(1, 2));
            meshColours.Wire(3, colours);
            Host.Solve(colours, meshColours);

            Assert.Equal("From Color [A=255, R=255, G=0, B=0] to Color [A=255, R=0, G=0, B=255]", colours.Out<GH_Spec_ColorInterval>(0)[0].ToString());
            var meshes = meshColours.Out<GH_Mesh>(0).Select(m => m.Value).ToList();
            Assert.Equal(new[] { 2, 1 }, meshes.Select(m => m.Faces.Count));
            void Near(Color expected, Color actual) => Assert.True(Math.Abs(expected.R - actual.R) <= 1 && Math.Abs(expected.G - actual.G) <= 1 && Math.Abs(expected.B - actual.B) <= 1, $"{actual} should be {expected}");
            Assert.Equal(Color.FromArgb(255, 0, 0), meshes[0].VertexColors[0]);
            // Value 0.5 is halfway from red to blue, mixed in linear light: 0.5 linear encodes to
            // about 187 in sRGB, where a plain sRGB midpoint would give 128. Vertex 3 is the first
            // vertex of the second face.
            Near(Color.FromArgb(187, 0, 187), meshes[0].VertexColors[3]);
            // 1.5 is halfway through the blue-to-green interval, giving (0,187,187) by the same
            // linear mixing.
            Near(Color.FromArgb(0, 187, 187), meshes[1].VertexColors[0]);

            // One value for four faces, a gap between [0,1] and [2,3], and two value intervals for
            // one colour interval each raise their own warning, in this order.
            var mismatched = new GH_Spec_EvaluationMeshColors();
            mismatched.Set(0, mesh);
            mismatched.Set(1, 0.5);
            mismatched.Set(2, new Interval(0, 1), new Interval(2, 3));
            mismatched.Set(3, new GH_Spec_ColorInterval(Color.Red, Color.Blue));
            Host.Solve(mismatched);
            Assert.Equal(new[]
            {
                "The number of Face Values does not match the number of input Mesh Faces. The longest list data matching is applied.",
                "Value intervals are not consecutive.",
                "The number of Value Intervals should match the number of Colour Intervals. Longest list data matching will be applied.",
            }, mismatched.Warnings());
        }

        [Fact]
        public void SsaObstaclesBuildAnEquivalentObstacleAndTheObstaclePerSensor()
        {
            var ssa = new GH_SK_MakeObstaclesForSSA();
            // Branch 0 holds two sensors at height 3 and branch 1 one sensor at height 6, all 0.1
            // in front of y 0 and facing -Y; the normals use the same branches.
            ssa.SetBranch(0, new GH_Path(0), new Point3d(0, -0.1, 3), new Point3d(2, -0.1, 3));
            ssa.SetBranch(0, new GH_Path(1), new Point3d(0, -0.1, 6));
            ssa.SetBranch(1, new GH_Path(0), new Vector3d(0, -1, 0), new Vector3d(0, -1, 0));
            ssa.SetBranch(1, new GH_Path(1), new Vector3d(0, -1, 0));
            ssa.Set(3, Host.Rectangle(-10, -30, 10, -10));
            var building = Brep.CreateFromBox(new BoundingBox(new Point3d(-5, 0, 0), new Point3d(5, 8, 6)));
            ssa.Set(4, building);
            Host.Solve(ssa);

            var equivalent = ssa.Params.Output[0].VolatileData;
            // The equivalent obstacles keep the sensors' branch structure: 2 meshes in branch 0
            // and 1 in branch 1.
            Assert.Equal(new[] { 2, 1 }, Enumerable.Range(0, 2).Select(i => equivalent.get_Branch(i).Count));
            var first = ((GH_Mesh)equivalent.get_Branch(0)[0]).Value;
            var top = first.GetBoundingBox(true);
            // The obstacle stands 10 in front of the sensor (y -0.1-10 = -10.1) and rises to the
            // 25 degree line from it: 3 + 10*tan 25° ≈ 7.663.
            Assert.Equal(3 + 10 * Math.Tan(25 * Math.PI / 180), top.Max.Z, 3);
            Assert.Equal(-10.1, top.Min.Y, 3);
            var obstacles = ssa.Out<GH_Mesh>(1);
            Assert.Equal(3, obstacles.Count);
            // The per-sensor obstacles come out flattened to 3, and each includes the building,
            // whose far side is at y 8.
            Assert.All(obstacles, o => Assert.True(o.Value.GetBoundingBox(true).Max.Y >= 8, "the building is part of the obstacle"));
            Assert.Empty(ssa.Errors());

            // Each bad case breaks one rule: a sensor at z -1, or one position given two normals.
            foreach (var (z, count, error) in new[] { (-1.0, 1, "Sensor is too close to the ground or under ground."), (3.0, 2, "Number of sensor positions and normals must be the same.") })
            {
                var wrong = new GH_SK_MakeObstaclesForSSA();
                wrong.Set(0, new Point3d(0, -0.1, z));
                wrong.Set(1, Enumerable.Repeat((object)new Vector3d(0, -1, 0), count).ToArray());
                wrong.Set(3, Host.Rectangle(-10, -30, 10, -10));
                Host.Solve(wrong);
                Assert.Equal(error, wrong.Errors().Single());
            }
        }

        [Fact]
        public void UnitConversionFactorFollowsTheDocumentUnits()
        {
            // With no inputs the factor follows the document's model units; deaf is fixed to
            // millimetres and told not to follow (input 1 false), so it reports 1000 from metres.
            var listening = new GH_Spec_UnitConversionFactor();
            var deaf = new GH_Spec_UnitConversionFactor();
            deaf.Set(0, (int)UnitSystem.Millimeters);
            deaf.Set(1, false);
            var wrong = new GH_Spec_UnitConversionFactor();
            wrong.Set(0, 99);
            var wrapped = new GH_Spec_UnitConversionFactor();
            // 256 + the millimetre code equals that code in its low byte, yet it is still refused
            // as invalid.
            wrapped.Set(0, 256 + (int)UnitSystem.Millimeters);
            var doc = Host.Solve(listening, deaf, wrong, wrapped);
            try
            {
                Assert.Equal(1.0, listening.Numbers(0).Single());
                Assert.Equal("Meters", listening.Out<GH_String>(1).Single().Value);
                Assert.Equal(1000.0, deaf.Numbers(0).Single(), 9);
                Assert.Equal("Invalid target units value.", wrong.Errors().Single());
                Assert.Equal("Invalid target units value.", wrapped.Errors().Single());

                // Changing the document's units updates the listening component without another
                // Solve call, to 0.3048 for feet, while the fixed one stays at 1000.
                RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Feet;
                Assert.Equal(0.3048, listening.Numbers(0).Single(), 9);
                Assert.Equal("Feet", listening.Out<GH_String>(1).Single().Value);
                Assert.Equal(1000.0, deaf.Numbers(0).Single(), 9);

                // Deleted, it no longer listens.
                doc.RemoveObject(listening, false);
                // The static backing field of DocumentPropertiesChanged is read by reflection;
                // after removal no handler may target the deleted component, and a null field
                // counts as no handlers.
                var handlers = (Delegate)typeof(RhinoDoc).GetField(nameof(RhinoDoc.DocumentPropertiesChanged), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                Assert.DoesNotContain(listening, handlers?.GetInvocationList().Select(h => h.Target) ?? new object[0]);
            }
            finally
            {
                // The active document is shared by every test, so its units are put back to metres
                // even when an assertion fails.
                RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Meters;
            }
        }
    }
}
