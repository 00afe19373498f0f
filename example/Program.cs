// The host's part, done as Grasshopper does it: load the plug-in assembly, list what it offers,
// then build and solve one small definition, a room with a window, and print its results.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Ultralight;

/// <summary>
/// Loads Ultralight.dll from the program's folder, creates its one GH_AssemblyInfo and one instance
/// of each concrete document object type that has a public parameterless constructor, and prints
/// that catalogue sorted by subcategory, then name. It then wires scene components into a
/// daylight-factor computation and, through room and apartment sensor components, into a
/// direct-sunlight computation, with the opaque component feeding both. Geometry enters as volatile
/// data on the scene inputs, one solution runs, and the outputs and runtime messages of the two
/// computations are printed. The exit code is 1 when the first output of either computation is
/// empty.
/// </summary>
static class Program
{
    static int Main()
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ultralight.dll"));
        // Single throws unless exactly one type in the assembly derives from GH_AssemblyInfo, so a
        // plug-in with none or with two stops the program here.
        var info = (GH_AssemblyInfo)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
        Console.WriteLine($"Plug-in: {info.Name} {info.Version} by {info.AuthorName} - {info.Description}");

        // Abstract types and types without a public parameterless constructor are skipped, because
        // Activator.CreateInstance below needs one; the instances are made only to read their
        // names and categories.
        var objectTypes = assembly.GetTypes().Where(t => typeof(GH_DocumentObject).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
        foreach (var obj in objectTypes.Select(t => (GH_DocumentObject)Activator.CreateInstance(t)).OrderBy(o => o.SubCategory).ThenBy(o => o.Name))
            Console.WriteLine($"  {obj.Name} [{obj.Category} / {obj.SubCategory}]");

        var doc = new GH_Document();
        Instances.ActiveCanvas.Document = doc;

        // A room of 4 x 3 x 2.7 m with a window of 2 x 1.2 m in its south wall (y = 0).
        var opaque = new GH_Des_EN_SceneGeometryOpaqueConstruct();
        var glazing = new GH_Des_EN_SceneGeometryGlazingConstruct();
        // When the z values differ, builds a one-face mesh with corners (x0,y0,z0), (x1,y1,z0),
        // (x1,y1,z1) and (x0,y0,z1), a wall running from (x0,y0) to (x1,y1); Quad(0, 0, 0, 0, 3,
        // 2.7), for example, is the west wall from (0,0,0) to (0,3,2.7). Equal z values give the
        // horizontal rectangle (x0,y0), (x1,y0), (x1,y1), (x0,y1) at that height.
        Mesh Quad(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var mesh = new Mesh();
            bool vertical = z0 != z1;
            mesh.Vertices.Add(x0, y0, z0);
            mesh.Vertices.Add(x1, vertical ? y1 : y0, vertical ? z0 : z1);
            mesh.Vertices.Add(x1, y1, z1);
            mesh.Vertices.Add(x0, vertical ? y0 : y1, vertical ? z1 : z0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }
        // Floor, ceiling, north, west and east walls come first, then the south wall in four
        // pieces: x 0 to 1 and x 3 to 4 at full height, and x 1 to 3 below z 0.9 and above z 2.1.
        // This leaves exactly the 2 x 1.2 opening that the glazing quad fills.
        var walls = new[]
        {
            Quad(0, 0, 0, 4, 3, 0), Quad(0, 0, 2.7, 4, 3, 2.7),
            Quad(0, 3, 0, 4, 3, 2.7), Quad(0, 0, 0, 0, 3, 2.7), Quad(4, 0, 0, 4, 3, 2.7),
            Quad(0, 0, 0, 1, 0, 2.7), Quad(3, 0, 0, 4, 0, 2.7), Quad(1, 0, 0, 3, 0, 0.9), Quad(1, 0, 2.1, 3, 0, 2.7),
        };
        // The nine walls go into branch {0} of the first input, at indices 0 to 8.
        for (int i = 0; i < walls.Length; i++)
            opaque.Params.Input[0].AddVolatileData(new GH_Path(0), i, walls[i]);
        glazing.Params.Input[0].AddVolatileData(new GH_Path(0), 0, Quad(1, 0, 0.9, 3, 0, 2.1));

        var daylightFactor = new GH_Des_EN_DfCompute();
        // Both scene outputs feed the same first input, which appends each source's branches in
        // the order the sources were added, opaque before glazing.
        daylightFactor.Params.Input[0].AddSource(opaque.Params.Output[0]);
        daylightFactor.Params.Input[0].AddSource(glazing.Params.Output[0]);
        // The floor outline of the 4 x 3 room, closed by repeating its first point.
        daylightFactor.Params.Input[1].AddVolatileData(new GH_Path(0), 0, new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 3, 0), new Point3d(0, 3, 0), new Point3d(0, 0, 0) }));
        daylightFactor.Params.Input[4].AddVolatileData(new GH_Path(0), 0, 0);

        var room = new GH_Des_EN_DsSensorsRoomConstruct();
        // The sensor sits at mid-width of the window, 1.2 m up and between the sill and the head,
        // with its direction pointing to negative y, out of the room through the south wall.
        room.Params.Input[0].AddVolatileData(new GH_Path(0), 0, new Point3d(2, 0, 1.2));
        room.Params.Input[1].AddVolatileData(new GH_Path(0), 0, new Vector3d(0, -1, 0));
        var apartment = new GH_Des_EN_DsSensorsApartmentConstruct();
        apartment.Params.Input[0].AddSource(room.Params.Output[0]);
        var directSunlight = new GH_Des_EN_DsCompute();
        // Direct sunlight receives only the opaque meshes; the glazing is wired to the
        // daylight-factor computation alone.
        directSunlight.Params.Input[0].AddSource(opaque.Params.Output[0]);
        directSunlight.Params.Input[1].AddSource(apartment.Params.Output[0]);

        foreach (var component in new GH_Component[] { opaque, glazing, daylightFactor, room, apartment, directSunlight })
            doc.AddObject(component, false);
        doc.NewSolution(false);

        foreach (var component in new GH_Component[] { daylightFactor, directSunlight })
        {
            Console.WriteLine($"{component.Name}:");
            foreach (var output in component.Params.Output)
                Console.WriteLine($"  {output.Name}: {string.Join(", ", output.VolatileData.AllData(true))}");
            // Messages are printed by level: errors first, then warnings, then remarks.
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var message in component.RuntimeMessages(level))
                    Console.WriteLine($"  {level}: {message}");
        }
        // Exit code 0 only when both computations produced data in their first output.
        return daylightFactor.Params.Output[0].VolatileData.IsEmpty || directSunlight.Params.Output[0].VolatileData.IsEmpty ? 1 : 0;
    }
}
