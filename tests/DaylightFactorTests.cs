/*
 * Checks the daylight-factor components by building small scenes from quads, feeding them in as
 * Scene Geometry, solving each component through Host and reading its outputs, errors and remarks.
 * Every check sets inputs, calls Host.Solve, and only then reads Out, Numbers, Errors or Remarks,
 * because the outputs exist only after a solve. Box and Opaque are internal so the Direct Sunlight
 * tests can build the same opaque scenes. The raw-engine check pins managed arrays and passes them
 * to the native binding, which writes each sensor's value back into the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace Ultralight.Tests
{
    public class DaylightFactorTests
    {
        /// <summary>
        /// Converts the quads of the given mesh and returns that same instance, so a caller's mesh
        /// is changed in place rather than copied.
        /// </summary>
        static Mesh Triangulated(Mesh mesh)
        {
            mesh.Faces.ConvertQuadsToTriangles();
            return mesh;
        }

        /// <summary>
        /// Wraps a triangulated mesh with a Lambertian material whose p0 is 0.5. The same mesh
        /// object is passed on, so Box and WindowedRoom quads are triangulated before they reach
        /// any component.
        /// </summary>
        internal static GH_SceneGeometry Opaque(Mesh mesh) => new GH_SceneGeometry(Triangulated(mesh), new Material { ty = MaterialType.Lambertian, p0 = 0.5f });

        // A closed box from (x0, y0, 0) to (x1, y1, 2.7) as opaque Scene Geometry.
        internal static IEnumerable<GH_SceneGeometry> Box(double x0, double y0, double x1, double y1) => new[]
        {
            Host.Quad(x0, y0, 0, x1, y1, 0), Host.Quad(x0, y0, 2.7, x1, y1, 2.7), Host.Quad(x0, y0, 0, x1, y0, 2.7),
            Host.Quad(x0, y1, 0, x1, y1, 2.7), Host.Quad(x0, y0, 0, x0, y1, 2.7), Host.Quad(x1, y0, 0, x1, y1, 2.7),
        }.Select(Opaque);

        // A 2 x 5 m room whose south wall (y = 0) has a glazed window from x 0.5 to 1.5 and z 0.9 to 2.1.
        static IEnumerable<GH_SceneGeometry> WindowedRoom() => new[]
        {
            Host.Quad(0, 0, 0, 2, 5, 0), Host.Quad(0, 0, 2.7, 2, 5, 2.7), Host.Quad(0, 5, 0, 2, 5, 2.7), Host.Quad(0, 0, 0, 0, 5, 2.7), Host.Quad(2, 0, 0, 2, 5, 2.7),
            Host.Quad(0, 0, 0, 0.5, 0, 2.7), Host.Quad(1.5, 0, 0, 2, 0, 2.7), Host.Quad(0.5, 0, 0, 1.5, 0, 0.9), Host.Quad(0.5, 0, 2.1, 1.5, 0, 2.7),
        }.Select(Opaque).Append(new GH_SceneGeometry(Triangulated(Host.Quad(0.5, 0, 0.9, 1.5, 0, 2.1)), new Material { ty = MaterialType.Transparent, p0 = 0.85f }));

        /// <summary>
        /// Three boundaries give three rooms: one at x 100–102 with no geometry over it, one inside
        /// the closed box at x 50–52, and the windowed room at the origin. This lets open sky, full
        /// enclosure and a single window be compared in one solve.
        /// </summary>
        [Fact]
        public void DaylightFactorRatesAnOpenAClosedAndAWindowedRoom()
        {
            var df = new GH_Des_EN_DfCompute();
            // The closed box and the windowed room go into one scene, so every boundary is
            // evaluated against both.
            df.Set(0, Box(50, 0, 52, 2).Concat(WindowedRoom()).ToArray());
            // Each boundary sits on its own path, so the results come back one branch per room, in
            // path order.
            df.SetBranch(1, new GH_Path(0), Host.Rectangle(100, 0, 102, 2));
            df.SetBranch(1, new GH_Path(1), Host.Rectangle(50, 0, 52, 2));
            df.SetBranch(1, new GH_Path(2), Host.Rectangle(0, 0, 2, 5));
            // Input 4 is the precision, kept at 0 here, inside the accepted range of 0 to 2.
            df.Set(4, 0);
            Host.Solve(df);

            var paths = df.Params.Output[0].VolatileData.Paths;
            // Reads one result branch by index; branch i belongs to the boundary set on path i.
            List<double> Room(int i) => df.Params.Output[0].VolatileData.get_Branch(i).Cast<GH_Number>().Select(n => n.Value).ToList();
            Assert.Equal(3, paths.Count);
            // The open-sky room has a single sensor whose value must fall between 99 and 101.
            Assert.InRange(Room(0).Single(), 99, 101);
            Assert.Equal(0, Room(1).Single());
            var windowed = Room(2);
            // The 2 × 5 m room yields 4 sensors, so the scene holds 1 + 1 + 4 = 6 sensors, which
            // matches the 6 grid cells and the trial remark below.
            Assert.Equal(4, windowed.Count);
            Assert.All(windowed, v => Assert.InRange(v, 0.01, 50));
            // Each value is paired with the next one in the branch; every pair must rise, so the
            // list runs from the sensor farthest from the window to the nearest.
            Assert.True(windowed.Zip(windowed.Skip(1), (far, near) => far < near).All(x => x), "DF falls with the distance from the window");
            Assert.Equal(new[] { "High", "Insufficient", "Insufficient" }, df.Out<GH_Des_EN_SatisfactionLevel>(1).Select(s => s.ToString()));
            Assert.Equal(6, df.Out<GH_Rectangle>(2).Count);
            // 6 sensors are under the trial limit of 12, so the component runs and only adds a
            // remark.
            Assert.Contains(df.Remarks(), r => r.StartsWith("Running in trial evaluation. Limit is 12 sensors, your scene contains 6."));
            Assert.Empty(df.Errors());
        }

        /// <summary>
        /// A 10 × 10 boundary makes more cells than the trial limit of 12, so the computation is
        /// refused, yet output 2 still carries every grid cell while output 0 stays empty.
        /// </summary>
        [Fact]
        public void DaylightFactorOverTheTrialLimitRefusesButOutputsItsGridCells()
        {
            var df = new GH_Des_EN_DfCompute();
            df.Set(1, Host.Rectangle(0, 0, 10, 10));
            Host.Solve(df);

            Assert.Contains(df.Errors(), e => e.StartsWith("Input too large. Trial evaluation limit is 12 sensors, your scene contains "));
            Assert.True(df.Out<GH_Rectangle>(2).Count > 12);
            Assert.True(df.Params.Output[0].VolatileData.IsEmpty);
        }

        /// <summary>
        /// Each mistake must raise exactly one error. The inputs not under test are kept valid: a 2
        /// × 2 rectangle, country 26 and precision 0.
        /// </summary>
        [Theory]
        [InlineData("curve", "Received non-Polyline curves on input.")]
        [InlineData("sloped", "The Boundary Polylines are not on a common horizontal plane.")]
        [InlineData("precision", "Precision must be in range [0 to 2].")]
        [InlineData("country", "The Country Index must be in range [0 to 32].")]
        public void DaylightFactorAnswersItsOwnChecks(string mistake, string error)
        {
            var df = new GH_Des_EN_DfCompute();
            Curve bounds = Host.Rectangle(0, 0, 2, 2);
            if (mistake == "curve")
                bounds = new ArcCurve(new Circle(new Point3d(1, 1, 0), 1));
            if (mistake == "sloped")
                bounds = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 1), new Point3d(0, 0, 0) });
            df.Set(1, bounds);
            // 33 is one past the largest country index, 32.
            df.Set(3, mistake == "country" ? 33 : 26);
            df.Set(4, mistake == "precision" ? 3 : 0);
            Host.Solve(df);

            Assert.Equal(error, df.Errors().Single());
        }

        /// <summary>
        /// The component form must refuse without a licence and leave output 0 empty; the engine
        /// call behind it is then made directly on the built Scene.
        /// </summary>
        [Fact]
        public unsafe void DaylightFactorRawRefusesWithoutLicenceAndItsEngineCallRatesSensorsInAScene()
        {
            var scene = new GH_Spec_SceneConstruct();
            scene.Set(0, Box(10, 10, 12, 12).ToArray());
            var raw = new GH_Spec_DfCompute();
            raw.Wire(0, scene);
            raw.Set(1, new Point3d(0, 0, 0.85), new Point3d(11, 11, 1));
            raw.Set(2, new Vector3d(0, 0, 1));
            Host.Solve(scene, raw);

            Assert.Equal("Can not use this component without license. Please enter license key by right-clicking this component.", raw.Errors().Single());
            Assert.True(raw.Params.Output[0].VolatileData.IsEmpty);

            // Behind the licence check: the same engine call on the Scene the Scene component built.
            var built = scene.Out<GH_Spec_Scene>(0).Single();
            // Sensor 0 stands in the open outside the box, sensor 1 sits inside the closed box at
            // (11, 11, 1), and sensor 2 has no normal set.
            var sensors = new[]
            {
                new DfSensor { position = new Vec3 { x = 0, y = 0, z = 0.85f }, normal = new Vec3 { z = 1 } },
                new DfSensor { position = new Vec3 { x = 11, y = 11, z = 1 }, normal = new Vec3 { z = 1 } },
                new DfSensor { position = new Vec3 { x = 0, y = 0, z = 0.85f } },
            };
            // Both arrays stay pinned for the whole native call, since the engine reads the
            // materials and writes into the sensors through raw pointers.
            fixed (Material* materials = built.Materials)
            fixed (DfSensor* sensorsPtr = sensors)
            {
                var status = UltralightBindings.ultralight_compute_df(built.Handle, materials, (nuint)built.Materials.Length, sensorsPtr, (nuint)sensors.Length, 2048, 8, SkyType.SKY_TYPE_CIE_16, null, 0);
                Assert.Equal(UltralightComputeDfStatus.Ok, status);
            }
            // The values are read after the fixed block, because the engine writes them straight
            // into the managed sensor array.
            Assert.InRange(sensors[0].value, 99, 101);
            Assert.Equal(0, sensors[1].value);
            // With no normal: the mean spherical illuminance, 9/21 of the horizontal one under this sky.
            Assert.InRange(sensors[2].value, 42, 44);
        }

        /// <summary>
        /// Sets only the optional inputs that are passed, so every other input keeps its default.
        /// It checks that the component emits one cell per sensor point and returns just the
        /// points.
        /// </summary>
        static List<Point3d> GridSensors(Curve[] bounds, Vector3d? orientation = null, double? distance = null, double? density = null, double? dimension = null)
        {
            var grid = new GH_Spec_EN_DfGridConstruct();
            grid.Set(0, bounds);
            if (orientation.HasValue) grid.Set(1, orientation.Value);
            if (distance.HasValue) grid.Set(2, distance.Value);
            if (density.HasValue) grid.Set(3, density.Value);
            if (dimension.HasValue) grid.Set(4, dimension.Value);
            Host.Solve(grid);
            Assert.Equal(grid.Out<GH_Point>(0).Count, grid.Out<GH_Rectangle>(1).Count);
            return grid.Out<GH_Point>(0).Select(p => p.Value).ToList();
        }

        /// <summary>
        /// A 6 × 4 rectangle with a 1 × 1 hole at its middle, and an orientation of (1, 1, 0) that
        /// turns the cells by 45°.
        /// </summary>
        [Fact]
        public void DaylightFactorGridPlacesSensorsAndRotatedCellsInsideTheBoundaries()
        {
            var grid = new GH_Spec_EN_DfGridConstruct();
            grid.Set(0, Host.Rectangle(0, 0, 6, 4), Host.Rectangle(2.5, 1.5, 3.5, 2.5));
            grid.Set(1, new Vector3d(1, 1, 0));
            Host.Solve(grid);

            var sensors = grid.Out<GH_Point>(0).Select(p => p.Value).ToList();
            var cells = grid.Out<GH_Rectangle>(1).Select(r => r.Value).ToList();
            Assert.Equal(sensors.Count, cells.Count);
            Assert.True(sensors.Count > 10);
            // No sensor lies in the band around the hole from x 2 to 4 and y 1 to 3, so the inner
            // boundary removes cells.
            Assert.DoesNotContain(sensors, p => p.X > 2 && p.X < 4 && p.Y > 1 && p.Y < 3);
            // With default inputs, sensors keep at least 0.5 from the outer edges: x stays in
            // 0.5–5.5 and y in 0.5–3.5.
            Assert.All(sensors, p => Assert.True(p.X >= 0.5 && p.X <= 5.5 && p.Y >= 0.5 && p.Y <= 3.5));
            // Each sensor lies at the centre of its cell, and points and cells share the same
            // order.
            Assert.All(sensors.Zip(cells, (p, c) => p.DistanceTo(c.Center)), d => Assert.True(d < 1e-6));
            var edge = cells[0].Corner(1) - cells[0].Corner(0);
            // The first cell's first edge makes π/4 with the X axis, matching the (1, 1, 0)
            // orientation to three decimals.
            Assert.Equal(Math.PI / 4, Vector3d.VectorAngle(edge, new Vector3d(1, 0, 0)), 3);

            var sparse = GridSensors(new Curve[] { Host.Rectangle(0, 0, 6, 4) });
            // A zero orientation leaves the grid as it is.
            Assert.Equal(sparse, GridSensors(new Curve[] { Host.Rectangle(0, 0, 6, 4) }, orientation: Vector3d.Zero));
            // Distance 1.0 pulls the sensors to at least 1 from the edges, and density 2.0 still
            // gives more sensors than the default grid.
            var dense = GridSensors(new Curve[] { Host.Rectangle(0, 0, 6, 4) }, distance: 1.0, density: 2.0);
            Assert.True(dense.Count > sparse.Count);
            Assert.All(dense, p => Assert.True(p.X >= 1 && p.X <= 5 && p.Y >= 1 && p.Y <= 3));

            // A 1.2 m wide corridor with dimension 1.5 keeps a single row of sensors, all on the
            // centre line y = 0.6.
            var corridor = GridSensors(new Curve[] { Host.Rectangle(0, 0, 8, 1.2) }, dimension: 1.5);
            Assert.True(corridor.Count > 1);
            Assert.All(corridor, p => Assert.Equal(0.6, p.Y, 5));
            // A 1 × 1.2 closet with dimension 1.5 gives one sensor at its centre, (0.5, 0.6).
            var closet = GridSensors(new Curve[] { Host.Rectangle(0, 0, 1, 1.2) }, dimension: 1.5);
            Assert.True(closet.Single().DistanceTo(new Point3d(0.5, 0.6, 0)) < 1e-6);
        }

        /// <summary>
        /// The polyline runs out to x 4 and straight back, so it encloses no area.
        /// </summary>
        [Fact]
        public void DaylightFactorGridRefusesAZeroAreaBoundary()
        {
            var grid = new GH_Spec_EN_DfGridConstruct();
            grid.Set(0, new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(0, 0, 0) }));
            Host.Solve(grid);
            Assert.Equal("Error creating the grid - make sure the boundaries are of non-zero area.", grid.Errors().Single());
        }

        /// <summary>
        /// Indices 26 and 23 give Germany and Portugal. Outputs 1 and 2 are in radians, converted
        /// to degrees here and compared to two places.
        /// </summary>
        [Fact]
        public void CountryConstantsGiveTheCountryAndItsConstants()
        {
            var countries = new GH_Spec_EN_CountryConstants();
            countries.Set(0, 26, 23);
            Host.Solve(countries);

            Assert.Equal(new[] { "Germany", "Portugal" }, countries.Out<GH_String>(0).Select(s => s.Value));
            Assert.Equal(52.52, countries.Numbers(1)[0] * 180 / Math.PI, 2);
            Assert.Equal(-9.14, countries.Numbers(2)[1] * 180 / Math.PI, 2);
            Assert.Equal(new[] { 1, 0 }, countries.Out<GH_Integer>(3).Select(i => i.Value));
            // Output 7 is larger for the first country than for the second, and for Germany it
            // equals three times output 6 to four places.
            var df300 = countries.Numbers(7);
            Assert.True(df300[0] > df300[1], "the northern capital needs a higher Daylight Factor");
            Assert.Equal(countries.Numbers(6)[0] * 3, df300[0], 4);

            // Index 33 is outside 0–32, so it must give exactly one range error.
            var wrong = new GH_Spec_EN_CountryConstants();
            wrong.Set(0, 33);
            Host.Solve(wrong);
            Assert.Equal("The Country Index must be in range [0 to 32].", wrong.Errors().Single());
        }

        [Fact]
        public void CountryNamesAgreeAcrossTheComponents()
        {
            var countries = new GH_Spec_EN_CountryConstants();
            // Indices 0 to 32 are boxed as objects so that all 33 are set on input 0 in one call.
            countries.Set(0, Enumerable.Range(0, 33).Cast<object>().ToArray());
            Host.Solve(countries);
            var names = countries.Out<GH_String>(0).Select(s => s.Value).ToList();

            Assert.Contains("Czech Republic", names);
            Assert.Contains("United Kingdom", names);
            // Input 3 of each of the three components must list the same 33 names, in the same
            // order, as the constants component. It must default to 26, and its description must
            // end with the entry for index 32.
            foreach (var component in new Grasshopper.Kernel.GH_Component[] { new GH_Des_EN_DfCompute(), new GH_Des_EN_DsCompute(), new GH_Des_DsComputePoint() })
            {
                var param = (Param_Integer)component.Params.Input[3];
                Assert.Equal(names, param.NamedValues.Select(v => v.Name));
                Assert.Equal(26, param.PersistentData.Single().Value);
                Assert.EndsWith($"32 = {names[32]}", param.Description);
            }
        }
    }
}
