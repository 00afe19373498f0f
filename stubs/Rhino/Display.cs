// Stand-in for RhinoCommon's display pipeline (see Rhino.cs). Drawing is the renderer's part:
// the pipeline only keeps what it was asked to draw.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>
    /// Each draw method records only its point, text, line or mesh and ignores style, size, colour
    /// and material, so appearance cannot be checked.
    /// </summary>
    public enum PointStyle
    {
        None = 0,
        ControlPoint = 1,
        RoundControlPoint = 2,
        Simple = 3,
        RoundSimple = 4,
        ActivePoint = 5,
        RoundActivePoint = 6,
        ArrowTail = 7,
        ArrowTip = 8,
        Heart = 9,
        Chevron = 10,
        Triangle = 11,
        X = 12,
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
    }

    public class DisplayPipeline
    {
        public List<object> Drawn { get; } = new List<object>();

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Drawn.Add(point);
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) => Drawn.Add(text);
        public void DrawArrow(Line line, Color color) => Drawn.Add(line);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Drawn.Add(mesh);
        public void DrawMeshWires(Mesh mesh, Color color) => Drawn.Add(mesh);
        public void DrawMeshFalseColors(Mesh mesh) => Drawn.Add(mesh);
    }
}
