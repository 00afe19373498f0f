// The host's part for the tests: a document the components are solved in, as Grasshopper solves them.
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

// The host's state (the active document, the canvas, the licence session) is shared: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ultralight.Tests
{
    static class Host
    {
        // Adds the components to a new document shown on the canvas and solves it.
        public static GH_Document Solve(params GH_DocumentObject[] objects)
        {
            // A new document on every call, so no objects or results carry over from an earlier
            // test.
            var doc = new GH_Document();
            // The document is set on the shared canvas before anything is added; that shared
            // canvas is why tests never run in parallel.
            Instances.ActiveCanvas.Document = doc;
            foreach (var obj in objects)
                doc.AddObject(obj, false);
            doc.NewSolution(false);
            return doc;
        }

        // Persistent data, which the input keeps when the solution expires.
        public static void Set(this GH_Component component, int input, params object[] items)
        {
            var param = component.Params.Input[input];
            // Reached through reflection so any input type works. The items array is passed as one
            // argument so it is not spread across the parameters.
            param.GetType().GetMethod("SetPersistentData").Invoke(param, new object[] { items });
        }

        /// <summary>
        /// Volatile data, unlike Set: the input does not keep it when the solution expires. Item i
        /// goes to index i of the given branch.
        /// </summary>
        public static void SetBranch(this GH_Component component, int input, GH_Path path, params object[] items)
        {
            for (int i = 0; i < items.Length; i++)
                component.Params.Input[input].AddVolatileData(path, i, items[i]);
        }

        public static void Wire(this GH_Component target, int input, GH_Component source, int output = 0) => target.Params.Input[input].AddSource(source.Params.Output[output]);

        /// <summary>
        /// Flattens all branches in path order. Nulls are kept, so the count matches the output's
        /// items.
        /// </summary>
        public static List<T> Out<T>(this GH_Component component, int output) where T : class, IGH_Goo => component.Params.Output[output].VolatileData.AllData(false).Cast<T>().ToList();

        public static List<double> Numbers(this GH_Component component, int output) => component.Out<GH_Number>(output).Select(n => n.Value).ToList();

        public static IList<string> Errors(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);
        public static IList<string> Warnings(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
        public static IList<string> Remarks(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Remark);

        /// <summary>
        /// The first corner is repeated at the end so the polyline is closed.
        /// </summary>
        public static PolylineCurve Rectangle(double x0, double y0, double x1, double y1, double z = 0) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) });

        // A planar quad from one corner to the opposite one; vertical when the heights differ.
        public static Mesh Quad(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var mesh = new Mesh();
            // When the heights differ, the wall runs along the XY diagonal. For example, Quad(0,
            // 5, 0, 4, 5, 3) is a wall on y = 5 from x 0 to 4 and z 0 to 3. When the heights are
            // equal, it is a flat quad at that height.
            bool vertical = z0 != z1;
            mesh.Vertices.Add(x0, y0, z0);
            mesh.Vertices.Add(x1, vertical ? y1 : y0, vertical ? z0 : z1);
            mesh.Vertices.Add(x1, y1, z1);
            mesh.Vertices.Add(x0, vertical ? y0 : y1, vertical ? z1 : z0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }
    }
}
