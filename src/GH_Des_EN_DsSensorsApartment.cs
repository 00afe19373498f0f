/*
 * Holds the sensor input for a direct sunlight evaluation of an apartment as three arrays: an
 * integer array of per-room counts, plus matching arrays of 3D sensor positions and 2D horizontal
 * normals. Instances are built either empty by the public constructor or from existing arrays by
 * the internal one, and then travel through Grasshopper as goo values. Write and Read store the
 * arrays in a Grasshopper archive as counts followed by indexed entries. The preview draws each
 * sensor as a point with an arrow along its normal. Positions and normals are always read together
 * by index, so the two arrays need to be the same length.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    /// <summary>
    /// Implements the goo, serialization and preview interfaces directly instead of deriving from
    /// GH_Goo, so each interface member is written out here; casting is refused in both directions.
    /// </summary>
    public class GH_Des_EN_DsSensorsApartment : IGH_Goo, GH_IO.GH_ISerializable, IGH_PreviewData
    {
        /// <summary>
        /// Returns the stored array itself, not a copy, so writing into it changes this instance
        /// and any duplicate that shares the array.
        /// </summary>
        internal int[] RoomWindowCounts
        {
            get
            {
                return this._roomWindowCounts;
            }
        }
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
        /// Starts with empty arrays rather than null, so ToString, Write and the preview code can
        /// read Length without a null check.
        /// </summary>
        public GH_Des_EN_DsSensorsApartment()
        {
            this._sensorPositions = Array.Empty<Point3d>();
            this._sensorNormals = Array.Empty<Vector2d>();
            this._roomWindowCounts = Array.Empty<int>();
        }
        /// <summary>
        /// Keeps the caller's arrays by reference; positions and normals should have equal length,
        /// because Write and DrawViewportWires index both with the same counter.
        /// </summary>
        internal GH_Des_EN_DsSensorsApartment(int[] roomWindowCounts, Point3d[] sensorPositions, Vector2d[] sensorNormals)
        {
            this._roomWindowCounts = roomWindowCounts;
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
                return "DS Apartment Sensors";
            }
        }
        public string TypeDescription
        {
            get
            {
                return "Direct Sunlight Apartment evaluation input containing multiple DS Rooms with sensors.";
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
        /// Hands the current arrays to the new instance, so the copy shares them; Read assigns new
        /// arrays instead of editing the old ones, which keeps a duplicate unaffected by a later
        /// Read.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            return new GH_Des_EN_DsSensorsApartment(RoomWindowCounts, SensorPositions, SensorNormals);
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
        /// Counts room entries, e.g. a count array of length 1 gives "1 room" and length 3 gives "3
        /// rooms".
        /// </summary>
        public override string ToString()
        {
            int roomCount = this.RoomWindowCounts.Length;
            return string.Format("DS Apartment containing {0} {1}.", roomCount, (roomCount == 1) ? "room" : "rooms");
        }
        /// <summary>
        /// Writes both counts first so Read can size its arrays before fetching indexed items;
        /// WindowCount comes from the position array, and sensor i is stored as five doubles under
        /// index i.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {

            int roomCount = this.RoomWindowCounts.Length;
            int windowCount = this.SensorPositions.Length;
            writer.SetInt32("WindowCount", windowCount);
            writer.SetInt32("RoomCount", roomCount);
            for (int i = 0; i < windowCount; i++)
            {
                Point3d position = this.SensorPositions[i];
                writer.SetDouble("SensorPositionX", i, position.X);
                writer.SetDouble("SensorPositionY", i, position.Y);
                writer.SetDouble("SensorPositionZ", i, position.Z);
                // Uses the same index as the position, so a normal array shorter than the position
                // array throws IndexOutOfRangeException here.
                Vector2d normal = this.SensorNormals[i];
                writer.SetDouble("SensorNormalX", i, normal.X);
                writer.SetDouble("SensorNormalY", i, normal.Y);
            }
            // Room counts share one key and differ only by index j, which Read fetches back in the
            // same order.
            for (int j = 0; j < roomCount; j++)
            {
                writer.SetInt32("RoomWindowCounts", j, this.RoomWindowCounts[j]);
            }
            return true;
        }
        /// <summary>
        /// Rejects a missing or negative count before allocating anything. After that it fills
        /// fresh arrays, and a missing coordinate or a missing or negative room count returns
        /// false, leaving whichever arrays were already assigned on the instance.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            int windowCount = 0;
            if (!reader.TryGetInt32("WindowCount", ref windowCount) || windowCount < 0)
            {
                return false;
            }
            int roomCount = 0;
            if (!reader.TryGetInt32("RoomCount", ref roomCount) || roomCount < 0)
            {
                return false;
            }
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
                // Assigning through the array element changes the stored Point3d in place, since
                // array access gives a writable location for a struct.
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
            this._roomWindowCounts = new int[roomCount];
            for (int j = 0; j < roomCount; j++)
            {
                int roomWindowCount = 0;
                if (!reader.TryGetInt32("RoomWindowCounts", j, ref roomWindowCount) || roomWindowCount < 0)
                {
                    return false;
                }
                this._roomWindowCounts[j] = roomWindowCount;
            }
            return true;
        }
        /// <summary>
        /// Grows from BoundingBox.Empty by each sensor position; with no sensors the box stays
        /// empty.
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
        /// Draws a size-4 point per sensor and an arrow along its normal lifted to 3D with zero Z,
        /// so the arrow is horizontal at the sensor's height and as long as the normal; e.g.
        /// position (5,5,3) with normal (0,1) gives an arrow ending at (5,6,3).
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
        /// Left empty, so this type has only a wire preview.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }
        private Point3d[] _sensorPositions;
        private Vector2d[] _sensorNormals;
        private int[] _roomWindowCounts;
    }
}
