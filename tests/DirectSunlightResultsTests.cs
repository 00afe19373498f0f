/*
 * Checks the Direct Sunlight results chain: apartment results break down into rooms, then into
 * windows, then into hours, and sensor results can be overlaid, masked, sampled and deconstructed.
 * Pipeline wires the sensors, the compute component and the three breakdowns once, and each check
 * may hang more components from its Room output before one shared solve. The raw-engine checks pin
 * managed arrays for the native DS call and read the hours it writes back. Berlin's latitude and
 * longitude are kept in radians, the unit the solar, DS and engine inputs receive here.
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
    public class DirectSunlightResultsTests
    {
        /// <summary>
        /// Degrees times π / 180, because the latitude and longitude inputs below take radians.
        /// </summary>
        const double Berlin = 52.52 * Math.PI / 180, BerlinLongitude = 13.405 * Math.PI / 180;

        // An apartment with an east and a west window in one room and a south window in another,
        // computed by Direct Sunlight with its north turned by the vector, and broken down to windows.
        internal class Pipeline
        {
            /// <summary>
            /// The components are exposed so that checks can read their outputs or wire further
            /// components onto them.
            /// </summary>
            public readonly GH_Des_EN_DsCompute Compute = new GH_Des_EN_DsCompute();
            public readonly GH_Des_EN_DsResultsApartmentBreakdown Apartment = new GH_Des_EN_DsResultsApartmentBreakdown();
            public readonly GH_Des_EN_DsResultsRoomBreakdown Room = new GH_Des_EN_DsResultsRoomBreakdown();
            public readonly GH_Des_EN_DsResultsWindowBreakdown Window = new GH_Des_EN_DsResultsWindowBreakdown();
            /// <summary>
            /// Every object the pipeline owns, plus any passed to Add, so that Solve hands all of
            /// them to one Host.Solve call.
            /// </summary>
            readonly List<GH_DocumentObject> _objects = new List<GH_DocumentObject>();

            /// <summary>
            /// The first room has two sensors at x 0 and 3, facing +X and −X. The second room has
            /// one sensor at x 10 facing −Y. With north along Y, these are the east, west and south
            /// windows.
            /// </summary>
            public Pipeline(Vector3d north)
            {
                var first = new GH_Des_EN_DsSensorsRoomConstruct();
                first.Set(0, new Point3d(0, 0, 1.2), new Point3d(3, 0, 1.2));
                first.Set(1, new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0));
                var second = new GH_Des_EN_DsSensorsRoomConstruct();
                second.Set(0, new Point3d(10, 0, 1.2));
                second.Set(1, new Vector3d(0, -1, 0));
                var apartment = new GH_Des_EN_DsSensorsApartmentConstruct();
                apartment.Wire(0, first);
                apartment.Wire(0, second);
                Compute.Wire(1, apartment);
                Compute.Set(2, north);
                // Each breakdown takes output 2 of the one before: the apartment's rooms, then the
                // room's windows.
                Apartment.Wire(0, Compute);
                Room.Wire(0, Apartment, 2);
                Window.Wire(0, Room, 2);
                _objects.AddRange(new GH_DocumentObject[] { first, second, apartment, Compute, Apartment, Room, Window });
            }

            public void Add(params GH_DocumentObject[] objects) => _objects.AddRange(objects);

            public void Solve() => Host.Solve(_objects.ToArray());
        }

        [Fact]
        public void BreakdownsMatchWhatTheApartmentHeld()
        {
            var pipeline = new Pipeline(Vector3d.YAxis);
            pipeline.Solve();

            // The apartment result is read from the compute component, so each breakdown must
            // agree with it.
            var apartment = pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single();
            Assert.Equal(apartment.ApartmentHours, pipeline.Apartment.Numbers(0).Single());
            Assert.Equal(apartment.ApartmentSatisfactionLevel.ToString(), pipeline.Apartment.Out<GH_Des_EN_SatisfactionLevel>(1).Single().ToString());
            var rooms = pipeline.Apartment.Out<GH_Des_EN_DsResultsRoom>(2);
            Assert.Equal(apartment.RoomHours, rooms.Select(r => r.RoomHours));
            // The first room holds its two window sensors and the second its one, matching how the
            // rooms were built.
            Assert.Equal(new[] { 2, 1 }, rooms.Select(r => r.WindowSensors.Length));

            // Each room breaks down into its windows, each window into its hours.
            var roomHours = pipeline.Room.Numbers(0);
            Assert.Equal(apartment.RoomHours, roomHours);
            var windows = pipeline.Room.Out<GH_Des_EN_DsResultsWindow>(2);
            Assert.Equal(3, windows.Count);
            var windowHours = pipeline.Window.Numbers(0);
            // Hours are milliseconds divided by 3,600,000; for example, 7,200,000 ms gives 2.0 h.
            Assert.Equal(apartment.WindowSensors.Select(s => s.millis / 3600000.0), windowHours);
            Assert.True(windowHours[0] > 2 && windowHours[1] > 2, "the east and the west window both see the sun");
            // The first room's hours must lie within 0.1 of the sum of its east and west windows'
            // hours.
            Assert.InRange(roomHours[0], windowHours[0] + windowHours[1] - 0.1, windowHours[0] + windowHours[1] + 0.1);
            // The apartment's hours match the larger room total to one decimal.
            Assert.Equal(roomHours.Max(), apartment.ApartmentHours, 1);
            Assert.Equal(new[] { SatisfactionLevel.High, SatisfactionLevel.High }, apartment.RoomSatisfactionLevels);
        }

        /// <summary>
        /// The component form must refuse without a licence; the same native DS call is then made
        /// directly on the built Scene.
        /// </summary>
        [Fact]
        public unsafe void DirectSunlightRawRefusesWithoutLicenceAndItsEngineCallCountsTheSun()
        {
            var scene = new GH_Spec_SceneConstruct();
            scene.Set(0, DaylightFactorTests.Box(10, 10, 12, 12).ToArray());
            var raw = new GH_Spec_DsCompute();
            raw.Wire(0, scene);
            raw.Set(1, new Point3d(0, 0, 1));
            raw.Set(3, Berlin);
            raw.Set(4, BerlinLongitude);
            Host.Solve(scene, raw);
            Assert.Equal("Can not use this component without license. Please enter license key by right-clicking this component.", raw.Errors().Single());
            Assert.True(raw.Params.Output[0].VolatileData.IsEmpty);

            // Behind the licence check: the same engine call on the Scene the Scene component built.
            var built = scene.Out<GH_Spec_Scene>(0).Single();
            // Sensor 0 stands in the open at (0, 0, 1), and sensor 1 is inside the closed box at
            // (11, 11, 1).
            var sensors = new[] { new DsSensor { position = new DsFloat3 { z = 1 } }, new DsSensor { position = new DsFloat3 { x = 11, y = 11, z = 1 } } };
            // Both arrays stay pinned during the call, since the engine writes hours and
            // satisfaction levels back through the pointer.
            fixed (Material* materials = built.Materials)
            fixed (DsSensor* sensorsPtr = sensors)
            {
                var status = UltralightBindings.ultralight_compute_ds(built.Handle, materials, (nuint)built.Materials.Length, sensorsPtr, 2, (float)Berlin, (float)BerlinLongitude, 0, 21, 3, 2023, 1440, int.MaxValue, 0, null, 0);
                Assert.Equal(UltralightComputeDsStatus.Ok, status);
            }
            // The open sensor gets between 11.5 and 12.5 hours, and the enclosed one gets none.
            Assert.InRange(sensors[0].millis / 3600000.0, 11.5, 12.5);
            Assert.Equal(SatisfactionLevel.High, sensors[0].satisfaction_level);
            Assert.Equal(0u, sensors[1].millis);
        }

        /// <summary>
        /// The same four hours are computed twice, once with the default north and once with north
        /// along +X, so the noon vectors can be compared.
        /// </summary>
        [Fact]
        public void SolarVectorsPointAtTheSunForThePlaceAndDate()
        {
            var solar = new GH_Spec_SolarVectorCompute();
            solar.Set(0, 11.0, 12.0, 12.5, 13.0);
            solar.Set(2, Berlin);
            solar.Set(3, BerlinLongitude);
            solar.Set(4, 1);
            var turned = new GH_Spec_SolarVectorCompute();
            turned.Set(0, 11.0, 12.0, 12.5, 13.0);
            turned.Set(1, new Vector3d(1, 0, 0));
            turned.Set(2, Berlin);
            turned.Set(3, BerlinLongitude);
            turned.Set(4, 1);
            Host.Solve(solar, turned);

            // Each interval starts at its hour and ends at the next hour; the last one ends at 24.
            var intervals = solar.Out<GH_Interval>(3).Select(i => i.Value).ToList();
            Assert.Equal(new[] { 11.0, 12.0, 12.5, 13.0 }, intervals.Select(i => i.T0));
            Assert.Equal(24.0, intervals.Last().T1);
            // Index 1 is the 12.0 hour, whose vector has no X part and points to −Y.
            var noon = solar.Out<GH_Vector>(1)[1].Value;
            Assert.Equal(0, noon.X, 2);
            Assert.True(noon.Y < 0, "the noon sun stands in the south");
            // The largest elevation falls at index 1. In degrees it rounds to 90 − 52.52, and
            // output 5 at that index is about π.
            var elevations = solar.Numbers(4);
            Assert.Equal(1, elevations.IndexOf(elevations.Max()));
            Assert.Equal(90 - 52.52, elevations[1] * 180 / Math.PI, 0);
            Assert.Equal(Math.PI, solar.Numbers(5)[1], 1);
            Assert.True(elevations[3] < 0, "the interval to midnight has the sun below the horizon in its middle");
            // With north along X, the south sun lies along -X.
            var turnedNoon = turned.Out<GH_Vector>(1)[1].Value;
            Assert.Equal(noon.Y, turnedNoon.X, 5);
            Assert.Equal(noon.Z, turnedNoon.Z, 5);

            // Hours of 13 then 12 are out of order, so they give one error.
            var wrong = new GH_Spec_SolarVectorCompute();
            wrong.Set(0, 13.0, 12.0);
            wrong.Set(2, Berlin);
            wrong.Set(3, BerlinLongitude);
            Host.Solve(wrong);
            Assert.Equal("Hours of Day must be ordered.", wrong.Errors().Single());
        }

        /// <summary>
        /// Twenty-four hourly sun vectors are filtered for two windows: one facing −Y and one given
        /// as the unnormalised (2, 0, 0). Input 3 sets 10° in radians.
        /// </summary>
        [Fact]
        public void IntervalFilterKeepsTheHoursTheWindowSeesTheSunAboveTheElevation()
        {
            var solar = new GH_Spec_SolarVectorCompute();
            solar.Set(0, Enumerable.Range(0, 24).Select(h => (object)(double)h).ToArray());
            solar.Set(2, Berlin);
            solar.Set(3, BerlinLongitude);
            solar.Set(4, 1);
            var filter = new GH_Spec_DsIntervalFilter();
            filter.Wire(0, solar, 1);
            filter.Wire(1, solar, 3);
            filter.Set(2, new Vector3d(0, -1, 0), new Vector3d(2, 0, 0));
            filter.Set(3, 10 * Math.PI / 180);
            filter.Set(4, Math.PI / 2);
            Host.Solve(solar, filter);

            var data = filter.Params.Output[0].VolatileData;
            // Results come back on one branch per window: {0;0} for the first and {0;1} for the
            // second.
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, data.Paths.Select(p => p.ToString()));
            List<Interval> Hours(int window) => data.get_Branch(window).Cast<GH_Interval>().Select(i => i.Value).ToList();
            var south = Hours(0);
            var east = Hours(1);
            // The −Y window keeps the intervals starting at 7 to 16, and the +X window keeps those
            // starting at 7 to 11.
            Assert.Equal(new[] { 7.0, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, south.Select(i => i.T0));
            Assert.Equal(new[] { 7.0, 8, 9, 10, 11 }, east.Select(i => i.T0));
            // Output 1 holds one flag per hour for each window: 24 × 2 = 48.
            Assert.Equal(24, filter.Out<GH_Boolean>(1).Count / 2);

            // One vector against two intervals must give a count-mismatch error.
            var wrong = new GH_Spec_DsIntervalFilter();
            wrong.Set(0, new Vector3d(0, -1, 1));
            wrong.Set(1, new Interval(0, 1), new Interval(1, 2));
            wrong.Set(2, new Vector3d(0, -1, 0));
            Host.Solve(wrong);
            Assert.Equal("The number of Solar vectors and Hours of Day intervals must match.", wrong.Errors().Single());
        }

        /// <summary>
        /// Turns each sensor result's milliseconds into hours, in output order.
        /// </summary>
        static List<double> SensorHours(GH_Component component) => component.Out<GH_Spec_DsResultsSensor>(0).Select(r => r.Sensor.millis / 3600000.0).ToList();

        /// <summary>
        /// Overlay with input 1 set to 1, overlay with the default, mask, sample and to-hours all
        /// read the windows from Room output 2 and solve together with the pipeline.
        /// </summary>
        [Fact]
        public void SensorResultsOverlayMaskSampleAndTurnToHours()
        {
            var pipeline = new Pipeline(Vector3d.YAxis);
            var max = new GH_Spec_DsSensorOverlay();
            max.Wire(0, pipeline.Room, 2);
            max.Set(1, 1);
            var min = new GH_Spec_DsSensorOverlay();
            min.Wire(0, pipeline.Room, 2);
            var mask = new GH_Spec_DsSensorMask();
            mask.Wire(0, pipeline.Room, 2);
            mask.Set(1, new Interval(6, 7.5), new Interval(9, 7));
            var sample = new GH_Spec_DsSensorSample();
            sample.Wire(0, pipeline.Room, 2);
            sample.Set(1, new Interval(6, 9));
            var hours = new GH_Spec_DsSensorToHours();
            hours.Wire(0, pipeline.Room, 2);
            var targets = new GH_Spec_EN_DsTargetLevels();
            pipeline.Add(max, min, mask, sample, hours, targets);
            pipeline.Solve();

            var windows = pipeline.Window.Numbers(0);
            // Per room: the east and west windows never see the sun at once.
            Assert.Equal(windows[0] + windows[1], SensorHours(max)[0], 1);
            Assert.InRange(SensorHours(min)[0], 0, 0.1);
            Assert.Equal(windows[2], SensorHours(max)[1], 2);
            var blended = max.Out<GH_Spec_DsResultsSensor>(0)[0];
            // The blended sensor's x is 1.5, the mean of the two positions at x 0 and x 3.
            Assert.Equal(1.5f, blended.Sensor.position.x);
            Assert.Equal(SatisfactionLevel.High, blended.Sensor.satisfaction_level);
            // 2 h minus 5 s is 7,195,000 ms, which prints as 1h 59m, so minutes are truncated
            // rather than rounded.
            blended.Sensor.millis = 2 * 3600000 - 5000;
            Assert.StartsWith("DS Sensor results: 1h 59m of Direct Sunlight", blended.ToString());

            var masked = SensorHours(mask);
            var sampled = sample.Numbers(0);
            // The mask with intervals (6, 7.5) and (9, 7) yields the same first-room hours as
            // sampling 6 to 9. The second room, whose window faces −Y, gets none in that span.
            Assert.Equal(sampled[0], masked[0], 6);
            Assert.InRange(sampled[0], 0.5, 3);
            Assert.Equal(0, sampled[1], 6);
            Assert.Equal(SatisfactionLevel.Insufficient, mask.Out<GH_Spec_DsResultsSensor>(0)[0].Sensor.satisfaction_level);

            // To-hours yields the same values as the window breakdown.
            Assert.Equal(windows, hours.Numbers(0));
            // With no inputs set, the target levels are 1.5, 3 and 4.
            Assert.Equal(new[] { 1.5, 3, 4 }, new[] { targets.Numbers(0).Single(), targets.Numbers(1).Single(), targets.Numbers(2).Single() });
        }

        /// <summary>
        /// Two pipelines with different north vectors feed one overlay. The turned pipeline is
        /// solved first, then the other one with the overlay added.
        /// </summary>
        [Fact]
        public void OverlayRefusesResultsOfDifferentPlaces()
        {
            var north = new Pipeline(Vector3d.YAxis);
            var turned = new Pipeline(new Vector3d(1, 0, 0));
            var overlay = new GH_Spec_DsSensorOverlay();
            overlay.Params.Input[0].AddSource(north.Room.Params.Output[2]);
            overlay.Params.Input[0].AddSource(turned.Room.Params.Output[2]);
            turned.Solve();
            north.Add(overlay);
            north.Solve();
            // Distinct is applied because the same error may be raised more than once.
            Assert.Equal("Some Sensor results can not be overlaid (e.g. have different lat/lng or time zone).", overlay.Errors().Distinct().Single());
            Assert.True(overlay.Params.Output[0].VolatileData.IsEmpty);
        }

        /// <summary>
        /// North (1, 1, 0) must come back unitised, alongside the first window's position, normal,
        /// hours and level.
        /// </summary>
        [Fact]
        public void DeconstructGivesBackTheConditionsOfTheResult()
        {
            var north = new Vector3d(1, 1, 0);
            var pipeline = new Pipeline(north);
            var deconstruct = new GH_Spec_DsResultsSensorDeconstruct();
            deconstruct.Wire(0, pipeline.Room, 2);
            pipeline.Add(deconstruct);
            pipeline.Solve();

            var window = pipeline.Compute.Out<GH_Des_EN_DsResultsApartment>(0).Single().WindowSensors[0];
            Assert.True(deconstruct.Out<GH_Point>(0)[0].Value.DistanceTo(new Point3d(0, 0, 1.2)) < 1e-6);
            Assert.Equal(new Vector3d(1, 0, 0), deconstruct.Out<GH_Vector>(1)[0].Value);
            Assert.Equal(window.millis / 3600000.0, deconstruct.Numbers(2)[0]);
            Assert.Equal(window.satisfaction_level.ToString(), deconstruct.Out<GH_Des_EN_SatisfactionLevel>(3)[0].ToString());
            // The engine fills the stack-allocated struct through its address; the deconstructed
            // latitude and longitude must match Germany's constants.
            var constants = new CountryConstants();
            unsafe { UltralightBindings.ultralight_country_constants(Country.Germany, &constants); }
            Assert.Equal(constants.latitude, deconstruct.Numbers(4)[0], 6);
            Assert.Equal(constants.longitude, deconstruct.Numbers(5)[0], 6);
            // Outputs 6 to 9 give 1, 21, 3 and 2019.
            Assert.Equal(new[] { 1, 21, 3, 2019 }, new[] { 6, 7, 8, 9 }.Select(i => deconstruct.Out<GH_Integer>(i)[0].Value));
            var northOut = deconstruct.Out<GH_Vector>(10)[0].Value;
            north.Unitize();
            Assert.True((northOut - north).Length < 1e-6, $"north vector {northOut} should be {north}");
            Assert.True(deconstruct.Out<GH_Mesh>(11)[0].Value.Faces.Count > 0);
            Assert.True(deconstruct.Out<GH_Mesh>(12)[0].Value.Faces.Count > 0);
        }
    }
}
