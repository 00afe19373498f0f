/*
 * Covers the plugin's side around the components: the version line printed on load, and the
 * licence menu of the compute components. It also checks that each data type reads back what it
 * wrote and refuses corrupt chunks, and that parameter previews draw and bake their results. The
 * direct-sunlight cases build on DirectSunlightResultsTests.Pipeline, solve it, and then read
 * outputs from its Compute, Apartment and Room components.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace Ultralight.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter while the action runs and returns what was written;
        /// the finally block puts the previous writer back even if the action throws.
        /// </summary>
        static string Console(Action action)
        {
            var previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void ConfigPrintsTheLoadedLine()
        {
            // The print method is private and static, so it is found by reflection and invoked
            // with a null target.
            var print = typeof(Config).GetMethod("_printVersionAndBuildCommit", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("Loaded Welretro Ultralight  1.5.1 (5ce45e6)", Console(() => print.Invoke(null, null)).Trim());
        }

        /// <summary>
        /// Each compute component paired with the address its second menu item is expected to try
        /// to open.
        /// </summary>
        public static IEnumerable<object[]> ComputeComponents() => new[]
        {
            new object[] { new GH_Des_EN_DfCompute(), "https://license-portal.example/license" },
            new object[] { new GH_Des_EN_DsCompute(), "https://licensing.example/license" },
            new object[] { new GH_Des_DsComputePoint(), "https://vendor.example/license" },
            new object[] { new GH_Spec_DfCompute(), "https://vendor.example/license" },
            new object[] { new GH_Spec_DsCompute(), "https://vendor.example/license" },
        };

        [Theory]
        [MemberData(nameof(ComputeComponents))]
        public void LicenceMenuAsksForAKeyAndKeepsTheLicenceCheck(GH_Component component, string url)
        {
            var menu = new ToolStripDropDown();
            component.AppendAdditionalMenuItems(menu);
            Assert.Equal(new[] { "Enter License Key", "Get License Key" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));

            var doc = Host.Solve(component);
            // Solved with no inputs, the component must report at least one warning or error;
            // these are kept to compare after the click.
            var before = component.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Concat(component.Errors()).ToList();
            Assert.NotEmpty(before);
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "solved before the click");
            menu.Items[0].PerformClick();
            // The marker remark disappearing shows the click re-solved the component, while the
            // identical warnings and errors and the absent licence session show the licence check
            // still applies.
            Assert.DoesNotContain("solved before the click", component.Remarks());
            Assert.Equal(before, component.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Concat(component.Errors()));
            Assert.False(RhinoLicenseLibrary.License.HasSession("ultralight"));

            // Opening the address fails in the host, and the failure is written to the console
            // with the address appended.
            Assert.Contains("Error opening URL: " + url, Console(() => menu.Items[1].PerformClick()));
        }

        [Fact]
        public void DirectSunlightStaysInItsTrialAfterTheKeyIsAskedFor()
        {
            var pipeline = new DirectSunlightResultsTests.Pipeline(Vector3d.YAxis);
            pipeline.Solve();
            var menu = new ToolStripDropDown();
            pipeline.Compute.AppendAdditionalMenuItems(menu);
            var first = pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single();
            menu.Items[0].PerformClick();

            // A new result instance after the click means the component was solved again, and the
            // remark shows it still runs as a trial.
            Assert.NotSame(first, pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single());
            Assert.Contains(pipeline.Compute.Remarks(), r => r.StartsWith("Running in trial evaluation."));
        }

        /// <summary>
        /// Writes the item to a chunk and reads it into a fresh instance, checking the two ToString
        /// texts match. An empty chunk must fail to read, and the copy is returned so callers can
        /// compare fields that ToString does not show.
        /// </summary>
        static T RoundTrip<T>(T goo) where T : IGH_Goo, new()
        {
            var chunk = new GH_LooseChunk("data");
            Assert.True(goo.Write(chunk));
            var read = new T();
            Assert.True(read.Read(chunk));
            Assert.Equal(goo.ToString(), read.ToString());
            Assert.False(new T().Read(new GH_LooseChunk("empty")), typeof(T).Name + " reads an empty chunk");
            return read;
        }

        /// <summary>
        /// Compares two sensors field by field, including each of the SLOT_COUNT sunlight entries.
        /// </summary>
        static unsafe void SameSensor(DsSensor expected, DsSensor actual)
        {
            Assert.Equal((expected.position.x, expected.position.y, expected.position.z), (actual.position.x, actual.position.y, actual.position.z));
            Assert.Equal((expected.normal_planar.x, expected.normal_planar.y), (actual.normal_planar.x, actual.normal_planar.y));
            Assert.Equal((expected.millis, expected.satisfaction_level), (actual.millis, actual.satisfaction_level));
            for (int i = 0; i < DsSensor.SLOT_COUNT; i++)
                Assert.Equal(expected.sunlight[i], actual.sunlight[i]);
        }

        [Fact]
        public void EveryDataTypeReadsBackWhatItWrote()
        {
            // A sun direction of (1,2,0) is used, and a sensor overlay is wired to output 2 of the
            // room component, so sensor results exist to round-trip as well.
            var pipeline = new DirectSunlightResultsTests.Pipeline(new Vector3d(1, 2, 0));
            var sensors = new GH_Spec_DsSensorOverlay();
            sensors.Wire(0, pipeline.Room, 2);
            pipeline.Add(sensors);
            pipeline.Solve();

            var apartment = pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single();
            var readApartment = RoundTrip(apartment);
            Assert.Equal(apartment.RoomWindowCounts, readApartment.RoomWindowCounts);
            Assert.Equal(apartment.RoomHours, readApartment.RoomHours);
            Assert.Equal(apartment.RoomSatisfactionLevels, readApartment.RoomSatisfactionLevels);
            Assert.Equal(apartment.ClippingBox.Center, readApartment.ClippingBox.Center);
            Assert.Equal((apartment.Latitude, apartment.Longitude, apartment.TimeZone, apartment.NorthAngle), (readApartment.Latitude, readApartment.Longitude, readApartment.TimeZone, readApartment.NorthAngle));
            // Only the first three window sensors are compared one by one.
            for (int i = 0; i < 3; i++)
                SameSensor(apartment.WindowSensors[i], readApartment.WindowSensors[i]);
            var room = pipeline.Apartment.Out<GH_Des_EN_DsResultsRoom>(2)[0];
            var readRoom = RoundTrip(room);
            Assert.Equal(room.ClippingBox.Center, readRoom.ClippingBox.Center);
            Assert.Equal((room.Day, room.Month, room.Year), (readRoom.Day, readRoom.Month, readRoom.Year));
            SameSensor(room.WindowSensors[1], readRoom.WindowSensors[1]);
            var window = pipeline.Room.Out<GH_Des_EN_DsResultsWindow>(2)[0];
            var readWindow = RoundTrip(window);
            SameSensor(window.WindowSensor, readWindow.WindowSensor);
            Assert.Equal(window.PreviewMeshes.Lit.Faces.Count, readWindow.PreviewMeshes.Lit.Faces.Count);
            var sensor = sensors.Out<GH_Spec_DsResultsSensor>(0)[0];
            var readSensor = RoundTrip(sensor);
            SameSensor(sensor.Sensor, readSensor.Sensor);
            Assert.Equal(sensor.NorthAngle, readSensor.NorthAngle);
            Assert.Equal(sensor.PreviewMeshes.Shaded.Faces.Count, readSensor.PreviewMeshes.Shaded.Faces.Count);

            // Two sensor positions with their planar normals; the apartment sensors reuse them
            // with a window count of 1 per room.
            var roomSensors = new GH_Des_EN_DsSensorsRoom(new[] { new Point3d(1, 2, 3), new Point3d(4, 5, 6) }, new[] { new Vector2d(0, 1), new Vector2d(1, 0) });
            Assert.Equal(roomSensors.SensorNormals, RoundTrip(roomSensors).SensorNormals);
            var apartmentSensors = new GH_Des_EN_DsSensorsApartment(new[] { 1, 1 }, roomSensors.SensorPositions, roomSensors.SensorNormals);
            var readApartmentSensors = RoundTrip(apartmentSensors);
            Assert.Equal(apartmentSensors.SensorPositions, readApartmentSensors.SensorPositions);
            Assert.Equal(apartmentSensors.RoomWindowCounts, readApartmentSensors.RoomWindowCounts);
            Assert.Equal(SatisfactionLevel.Medium, RoundTrip(new GH_Des_EN_SatisfactionLevel(SatisfactionLevel.Medium)).SatisfactionLevel);
            var colours = RoundTrip(new GH_Spec_ColorInterval(Color.Red, Color.FromArgb(10, 20, 30)));
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), colours.Value.Item2.ToArgb());
            // A 3 by 2 image has exactly 6 pixels, and each must come back unchanged.
            var image = RoundTrip(new GH_Spec_RenderImage(new uint[] { 1, 2, 0xFF00FF00, 4, 5, 6 }, 3, 2));
            Assert.Equal(new uint[] { 1, 2, 0xFF00FF00, 4, 5, 6 }, image.Image);
            var mesh = Host.Quad(0, 0, 0, 1, 1, 0);
            // One colour per vertex of the quad; the fourth, blue, checks that per-vertex colours
            // survive the round trip.
            mesh.VertexColors.Add(Color.Red);
            mesh.VertexColors.Add(Color.Red);
            mesh.VertexColors.Add(Color.Red);
            mesh.VertexColors.Add(Color.Blue);
            var geometry = RoundTrip(new GH_SceneGeometry(mesh, new Material { ty = MaterialType.Translucent, p0 = 0.3f }));
            Assert.Equal(new Material { ty = MaterialType.Translucent, p0 = 0.3f }, geometry.Material);
            Assert.Equal(mesh.Vertices.ToList(), geometry.Mesh.Vertices.ToList());
            Assert.Equal(Color.Blue.ToArgb(), geometry.Mesh.VertexColors[3].ToArgb());
        }

        [Fact]
        public void ReadRefusesBadItems()
        {
            // Each case overwrites one field of an otherwise readable chunk with a value out of
            // range or inconsistent with the rest (level 9, material 7, version 1, two rooms for
            // an empty apartment, window count -1), and Read must return false.
            var chunk = new GH_LooseChunk("bad");
            chunk.SetInt32("SatisfactionLevel", 9);
            Assert.False(new GH_Des_EN_SatisfactionLevel().Read(chunk));

            chunk = new GH_LooseChunk("bad");
            new GH_SceneGeometry(Host.Quad(0, 0, 0, 1, 1, 0), new Material()).Write(chunk);
            chunk.SetInt64("MaterialType", 7);
            Assert.False(new GH_SceneGeometry().Read(chunk));

            chunk = new GH_LooseChunk("bad");
            new GH_Des_EN_DsResultsWindow().Write(chunk);
            chunk.SetInt32("Version", 1);
            Assert.False(new GH_Des_EN_DsResultsWindow().Read(chunk));

            chunk = new GH_LooseChunk("bad");
            new GH_Des_EN_DsResultsApartment().Write(chunk);
            chunk.SetInt32("RoomCount", 2);
            Assert.False(new GH_Des_EN_DsResultsApartment().Read(chunk));

            chunk = new GH_LooseChunk("bad");
            new GH_Des_EN_DsSensorsRoom().Write(chunk);
            chunk.SetInt32("WindowCount", -1);
            Assert.False(new GH_Des_EN_DsSensorsRoom().Read(chunk));
        }

        [Fact]
        public void PreviewsDrawTheResultsAndBakeTheirMeshes()
        {
            var pipeline = new DirectSunlightResultsTests.Pipeline(Vector3d.YAxis);
            var geometry = new GH_Des_EN_SceneGeometryOpaqueConstruct();
            // A vertical wall 4 wide and 3 high at y 5 is added as opaque scene geometry; its
            // preview box must end at y 5.
            geometry.Set(0, Host.Quad(0, 5, 0, 4, 5, 3));
            pipeline.Add(geometry);
            pipeline.Solve();
            var pipelineDisplay = new DisplayPipeline();
            var args = new GH_PreviewArgs(pipelineDisplay);

            var apartments = (GH_Des_EN_DsResultsApartmentParameter)pipeline.Compute.Params.Output[0];
            apartments.DrawViewportWires(args);
            apartments.DrawViewportMeshes(args);
            var hours = pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single().ApartmentHours;
            // Hours are shown as whole hours and two-digit minutes, e.g. 2.5 hours draws as "2h
            // 30m".
            Assert.Contains($"{(int)hours}h {(int)((hours - (int)hours) * 60):D2}m", pipelineDisplay.Drawn);
            Assert.True(apartments.ClippingBox.Center.DistanceTo(new Point3d(5, 0, 1.2)) < 1e-6);

            var windows = (GH_Des_EN_DsResultsWindowParameter)pipeline.Room.Params.Output[2];
            var fans = pipeline.Room.Out<GH_Des_EN_DsResultsWindow>(2);
            windows.DrawViewportMeshes(args);
            var drawnMesh = (Mesh)pipelineDisplay.Drawn.Last();
            // All window results are drawn as one combined mesh whose face count is the sum of
            // every lit and shaded preview face, with one colour per vertex.
            Assert.Equal(fans.Sum(f => f.PreviewMeshes.Lit.Faces.Count + f.PreviewMeshes.Shaded.Faces.Count), drawnMesh.Faces.Count);
            Assert.Equal(drawnMesh.Vertices.Count, drawnMesh.VertexColors.Count);
            var stored = new GH_Des_EN_DsResultsWindowParameter();
            // A parameter holding the same results as persistent data draws a mesh of the same
            // size as the wired one.
            stored.SetPersistentData(fans.ToArray());
            stored.CollectData();
            stored.DrawViewportMeshes(args);
            Assert.Equal(drawnMesh.Faces.Count, ((Mesh)pipelineDisplay.Drawn.Last()).Faces.Count);
            var box = windows.ClippingBox;
            Assert.True(box.Min.X < 0 && box.Max.X > 10 && box.Max.Z > 1.2 + 0.5);

            var sensors = new GH_Spec_DsResultsSensorParameter();
            // A parameter given only the third window result draws just that result's lit and
            // shaded faces.
            sensors.SetPersistentData(fans[2]);
            sensors.CollectData();
            sensors.DrawViewportMeshes(args);
            Assert.Equal(fans[2].PreviewMeshes.Lit.Faces.Count + fans[2].PreviewMeshes.Shaded.Faces.Count, ((Mesh)pipelineDisplay.Drawn.Last()).Faces.Count);

            var scene = (GH_SceneGeometryParameter)geometry.Params.Output[0];
            scene.DrawViewportMeshes(args);
            scene.DrawViewportWires(args);
            Assert.Equal(2, pipelineDisplay.Drawn.Skip(pipelineDisplay.Drawn.Count - 2).OfType<Mesh>().Count());
            Assert.Equal(5, scene.ClippingBox.Max.Y);

            var doc = RhinoDoc.ActiveDoc;
            int before = doc.Objects.Count;
            var ids = new List<Guid>();
            windows.BakeGeometry(doc, ids);
            // Baking adds two objects per window result and two for the sensor parameter, and the
            // document's object count rises by the same amount.
            Assert.Equal(2 * fans.Count, ids.Count);
            ids.Clear();
            sensors.BakeGeometry(doc, null, ids);
            Assert.Equal(2, ids.Count);
            Assert.Equal(before + 2 * fans.Count + 2, doc.Objects.Count);
        }
    }
}
