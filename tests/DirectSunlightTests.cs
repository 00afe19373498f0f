/*
 * Checks the Direct Sunlight compute component, the room and apartment sensor builders it takes as
 * input, and the per-point component. Apartment wires a room component into an apartment component
 * without solving, so each check decides what to solve or wire next. SolvedApartment solves both
 * itself and returns the resulting value, which is then set on the compute input directly. Scenes
 * mix opaque, transparent, raw mesh, Brep and null inputs to exercise which geometries are used,
 * skipped or warned about.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace Ultralight.Tests
{
    public class DirectSunlightTests
    {
        // A DS Room Sensors component for the windows and a DS Apartment Sensors component over it.
        static (GH_Des_EN_DsSensorsRoomConstruct Room, GH_Des_EN_DsSensorsApartmentConstruct Apartment) Apartment(Point3d[] positions, Vector3d[] normals)
        {
            var room = new GH_Des_EN_DsSensorsRoomConstruct();
            room.Set(0, positions.Cast<object>().ToArray());
            room.Set(1, normals.Cast<object>().ToArray());
            var apartment = new GH_Des_EN_DsSensorsApartmentConstruct();
            apartment.Wire(0, room);
            return (room, apartment);
        }

        /// <summary>
        /// Builds a one-window apartment and returns its solved value, ready to be set on an input
        /// instead of wired.
        /// </summary>
        static GH_Des_EN_DsSensorsApartment SolvedApartment(Point3d position, Vector3d normal)
        {
            var (room, apartment) = Apartment(new[] { position }, new[] { normal });
            Host.Solve(room, apartment);
            return apartment.Out<GH_Des_EN_DsSensorsApartment>(0).Single();
        }

        [Fact]
        public void DirectSunlightRatesAnOpenAShadedAndANorthWindow()
        {
            var ds = new GH_Des_EN_DsCompute();
            var glass = new GH_SceneGeometry(Host.Quad(18, -1, 0, 22, -1, 3), new Material { ty = MaterialType.Transparent, p0 = 0.9f });
            // The box in front of x 20 shades the second window, and the quad at y 5 stands in
            // front of the +Y window at x 40. The opaque wall at y 3 is behind the first window.
            // The glass is skipped as non-opaque and the null as unsupported, which gives the two
            // warnings.
            ds.Set(0, Brep.CreateFromBox(new BoundingBox(new Point3d(18, -3, 0), new Point3d(22, -2, 6))), Host.Quad(35, 5, 0, 45, 5, 10), DaylightFactorTests.Opaque(Host.Quad(-5, 3, 0, 5, 3, 10)), glass, null);
            // Three one-window apartments: an open −Y window, a −Y window shaded by the box, and a
            // +Y window facing the quad.
            ds.Set(1, SolvedApartment(new Point3d(0, 0, 1.2), new Vector3d(0, -1, 0)), SolvedApartment(new Point3d(20, 0, 1.2), new Vector3d(0, -1, 0)), SolvedApartment(new Point3d(40, 0, 1.2), new Vector3d(0, 1, 0)));
            Host.Solve(ds);

            var results = ds.Out<GH_Des_EN_DsResultsApartment>(0);
            Assert.Equal(3, results.Count);
            Assert.InRange(results[0].ApartmentHours, 8, 11);
            Assert.Equal(SatisfactionLevel.High, results[0].ApartmentSatisfactionLevel);
            Assert.InRange(results[1].ApartmentHours, 0.5, results[0].ApartmentHours - 2);
            Assert.Equal(0, results[2].ApartmentHours);
            Assert.Equal(SatisfactionLevel.Insufficient, results[2].ApartmentSatisfactionLevel);
            // With no date set, the results are for day 21, month 3, year 2019.
            Assert.Equal(new[] { 21, 3, 2019 }, new int[] { results[0].Day, results[0].Month, results[0].Year });
            Assert.Equal(new[] { "Only opaque Scene Geometry is supported. Skipped 1 non-opaque Scene Geometries.", "Skipped 1 unsupported geometries." }, ds.Warnings());
            // The raw quad mesh in the input data still has a quad face after the solve.
            Assert.True(ds.Params.Input[0].VolatileData.AllData(false).OfType<GH_Mesh>().Single().Value.Faces[0].IsQuad);
            // Three sensors are under the trial limit of 5.
            Assert.Contains(ds.Remarks(), r => r.StartsWith("Running in trial evaluation. Limit is 5 sensors, your scene contains 3."));
        }

        /// <summary>
        /// Six windows exceed the limit of 5, (0, 1, 1) is not a horizontal north, and precision 3
        /// is outside 0 to 2.
        /// </summary>
        [Theory]
        [InlineData(6, 0, "Input too large. Trial evaluation limit is 5 sensors, your scene contains 6. Please enter license key by right-clicking this component.")]
        [InlineData(1, 1, "North vector must be horizontal.")]
        [InlineData(1, 2, "Precision must be in range [0 to 2].")]
        public void DirectSunlightAnswersItsChecks(int windows, int mistake, string error)
        {
            // Every position shares the single −Y normal.
            var (room, apartment) = Apartment(Enumerable.Range(0, windows).Select(i => new Point3d(i, 0, 1.2)).ToArray(), new[] { new Vector3d(0, -1, 0) });
            var ds = new GH_Des_EN_DsCompute();
            ds.Wire(1, apartment);
            if (mistake == 1)
                ds.Set(2, new Vector3d(0, 1, 1));
            if (mistake == 2)
                ds.Set(4, 3);
            Host.Solve(room, apartment, ds);
            Assert.Equal(error, ds.Errors().Single());
        }

        [Fact]
        public void RoomSensorsPairPositionsWithNormalsAndApartmentsGatherRooms()
        {
            // Three positions share one normal (0, −3, 0), and one position gets two normals, so
            // each builder raises its own message.
            var (room, apartment) = Apartment(new[] { new Point3d(0, 0, 1.2), new Point3d(1, 0, 1.2), new Point3d(2, 0, 1.2) }, new[] { new Vector3d(0, -3, 0) });
            var (other, _) = Apartment(new[] { new Point3d(5, 0, 1.2) }, new[] { new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) });
            apartment.Wire(0, other);
            Host.Solve(room, other, apartment);

            // Reusing the last normal is reported at Blank level, not as a warning.
            Assert.Equal("More positions than normals. Excess positions will match with the last provided normal.", room.RuntimeMessages(GH_RuntimeMessageLevel.Blank).Single());
            Assert.Equal("More normals than positions. The last position will be reused with different normals.", other.Warnings().Single());
            var sensors = apartment.Out<GH_Des_EN_DsSensorsApartment>(0).Single();
            // The room counts are 3 and 2, because the two normals of the second room share its
            // one position.
            Assert.Equal(new[] { 3, 2 }, sensors.RoomWindowCounts);
            // The normal (0, −3, 0) is stored with Y equal to −1.
            Assert.All(sensors.SensorNormals.Take(3), n => Assert.Equal(-1, n.Y));
            // Index 4 is the second sensor of the second room, which reuses the position (5, 0,
            // 1.2).
            Assert.Equal(new Point3d(5, 0, 1.2), sensors.SensorPositions[4]);

            // A sloped normal and a zero normal each give their own error.
            foreach (var (normal, error) in new[] { (new Vector3d(0, -1, 0.5), "Window sensor Normals must be horizontal."), (Vector3d.Zero, "Window sensor Normals must not be zero when projected on the horizontal plane.") })
            {
                var bad = new GH_Des_EN_DsSensorsRoomConstruct();
                bad.Set(0, new Point3d(0, 0, 1.2));
                bad.Set(1, normal);
                Host.Solve(bad);
                Assert.Equal(error, bad.Errors().Single());
            }
        }

        /// <summary>
        /// Two branches make two sensors, over the limit of 1 for this component.
        /// </summary>
        [Fact]
        public void DirectSunlightAtPointGivesHoursWithinItsTrialLimit()
        {
            var point = new GH_Des_DsComputePoint();
            point.Set(0, Host.Quad(-1, -1, 3, 1, 1, 3));
            point.SetBranch(1, new GH_Path(0), new Point3d(10, 0, 1));
            point.SetBranch(1, new GH_Path(1), new Point3d(0, 0, 1));
            Host.Solve(point);
            Assert.Equal("Input too large. Trial evaluation limit is 1 sensor, your scene contains 2. Please enter license key by right-clicking this component.", point.Errors().Single());

            var open = new GH_Des_DsComputePoint();
            // The quad at z −3 lies below the sensor, so the sky is open, and the null is skipped
            // with a warning.
            open.Set(0, Host.Quad(-1, -1, -3, 1, 1, -3), null);
            open.Set(1, new Point3d(10, 0, 1));
            Host.Solve(open);
            // The open point gets between 11.5 and 12.5 hours.
            Assert.InRange(open.Numbers(0).Single(), 11.5, 12.5);
            Assert.Empty(open.Errors());
            Assert.Equal("Skipped 1 unsupported geometries.", open.Warnings().Single());
            Assert.True(open.Params.Input[0].VolatileData.AllData(false).OfType<GH_Mesh>().Single().Value.Faces[0].IsQuad);
        }
    }
}
