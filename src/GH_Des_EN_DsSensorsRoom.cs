/*
 * Holds the sensor input for a direct sunlight evaluation of one room as two parallel arrays, one
 * of 3D sensor positions and one of 2D horizontal normals. The arrays can be written to a
 * Grasshopper archive as a count plus indexed coordinates and read back. Each sensor is previewed
 * as a point with an arrow. Every member that walks the arrays indexes positions and normals
 * together, so the two must have the same length.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    /// <summary>
    /// Implements the goo, serialization and preview interfaces itself; casting in either direction
    /// is refused.
    /// </summary>
    public class GH_Des_EN_DsSensorsRoom : IGH_Goo, GH_IO.GH_ISerializable, IGH_PreviewData
    {
        /// <summary>
        /// Returns the stored array, not a copy, so changes through it are seen by every instance
        /// sharing it.
        /// </summary>
        internal Point3d[] SensorPositions
        {
            get
            {
                return this._sensorPositions;
            }
        }
        internal Vector2d[] SensorNormals
        {
            get
            {
                return this._sensorNormals;
            }
        }

        /// <summary>
        /// Uses empty arrays rather than null so Length is always readable.
        /// </summary>
        public GH_Des_EN_DsSensorsRoom()
        {
            this._sensorPositions = Array.Empty<Point3d>();
            this._sensorNormals = Array.Empty<Vector2d>();
        }
        /// <summary>
        /// Stores the given arrays by reference; the normals array should be at least as long as
        /// the positions, since the normals are indexed by position count.
        /// </summary>
        internal GH_Des_EN_DsSensorsRoom(Point3d[] sensorPositions, Vector2d[] sensorNormals)
        {
            this._sensorPositions = sensorPositions;
            this._sensorNormals = sensorNormals;
        }
        public bool IsValid
        {
            get
            {
                return true;
            }
        }

        public string IsValidWhyNot
        {
            get
            {
                return "Always valid";
            }
        }

        public string TypeName
        {
            get
            {
                return "DS Room Sensors";
            }
        }

        public string TypeDescription
        {
            get
            {
                return "Direct Sunlight Room evaluation input containing multiple window sensor positions and normals.";
            }
        }
        public bool CastFrom(object source)
        {
            return false;
        }
        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }
        /// <summary>
        /// The copy receives the same array objects; Read replaces arrays rather than changing
        /// them, so reading into one instance does not alter the other.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            return new GH_Des_EN_DsSensorsRoom(SensorPositions, SensorNormals);
        }
        public IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public object ScriptVariable()
        {
            return this;
        }
        /// <summary>
        /// Uses the singular only for exactly one sensor: 0 gives "0 windows", 1 gives "1 window".
        /// </summary>
        public override string ToString()
        {
            int windowCount = this.SensorPositions.Length;
            return string.Format("DS Room containing {0} {1}.", windowCount, (windowCount == 1) ? "window" : "windows");
        }
        /// <summary>
        /// Writes the count first so Read can allocate before reading indexed items, then five
        /// doubles per sensor, keyed by the sensor's index.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            int windowCount = this.SensorPositions.Length;
            writer.SetInt32("WindowCount", windowCount);
            for (int i = 0; i < windowCount; i++)
            {
                Point3d position = this.SensorPositions[i];
                writer.SetDouble("SensorPositionX", i, position.X);
                writer.SetDouble("SensorPositionY", i, position.Y);
                writer.SetDouble("SensorPositionZ", i, position.Z);
                // Same index as the position, so a shorter normals array throws here.
                Vector2d normal = this.SensorNormals[i];
                writer.SetDouble("SensorNormalX", i, normal.X);
                writer.SetDouble("SensorNormalY", i, normal.Y);
            }

            return true;
        }
        /// <summary>
        /// A missing or negative count returns false before anything changes; a missing coordinate
        /// later returns false with the new, partly filled arrays already on the instance.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            int windowCount = 0;
            if (!reader.TryGetInt32("WindowCount", ref windowCount) || windowCount < 0)
            {
                return false;
            }
            // Allocates fresh arrays rather than writing into the old ones, which may be shared
            // with a duplicate.
            this._sensorPositions = new Point3d[windowCount];
            this._sensorNormals = new Vector2d[windowCount];
            for (int i = 0; i < windowCount; i++)
            {
                double positionX = 0.0;
                double positionY = 0.0;
                double positionZ = 0.0;
                if (!reader.TryGetDouble("SensorPositionX", i, ref positionX) || !reader.TryGetDouble("SensorPositionY", i, ref positionY) || !reader.TryGetDouble("SensorPositionZ", i, ref positionZ))
                {
                    return false;
                }
                // Writes components into the array element in place, which works because array
                // access yields a variable, not a copy.
                this._sensorPositions[i].X = positionX;
                this._sensorPositions[i].Y = positionY;
                this._sensorPositions[i].Z = positionZ;
                double normalX = 0.0;
                double normalY = 0.0;
                if (!reader.TryGetDouble("SensorNormalX", i, ref normalX) || !reader.TryGetDouble("SensorNormalY", i, ref normalY))
                {
                    return false;
                }
                this._sensorNormals[i].X = normalX;
                this._sensorNormals[i].Y = normalY;
            }
            return true;
        }
        /// <summary>
        /// Starts from BoundingBox.Empty and unions each position; an empty room gives an empty
        /// box.
        /// </summary>
        public BoundingBox ClippingBox
        {
            get
            {
                BoundingBox box = BoundingBox.Empty;
                foreach (Point3d position in this.SensorPositions)
                {
                    box.Union(position);
                }
                return box;
            }
        }
        /// <summary>
        /// The arrow runs from the sensor along its normal with Z set to 0, so it stays at the
        /// sensor's height; e.g. normal (1,0) at (2,3,1) ends at (3,3,1).
        /// </summary>
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            for (int i = 0; i < this.SensorPositions.Length; i++)
            {
                Point3d position = this.SensorPositions[i];
                args.Pipeline.DrawPoint(position, Rhino.Display.PointStyle.ActivePoint, 4, args.Color);
                Vector2d normal = this.SensorNormals[i];
                args.Pipeline.DrawArrow(new Line(position, position + new Vector3d(normal.X, normal.Y, 0.0)), args.Color);
            }
        }
        /// <summary>
        /// Left empty: only wires are previewed.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }
        private Point3d[] _sensorPositions;
        private Vector2d[] _sensorNormals;
    }
}
