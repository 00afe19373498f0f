using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    public class GH_Des_EN_DsSensorsApartment : IGH_Goo, GH_IO.GH_ISerializable, IGH_PreviewData
    {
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
        public GH_Des_EN_DsSensorsApartment()
        {
            this._sensorPositions = Array.Empty<Point3d>();
            this._sensorNormals = Array.Empty<Vector2d>();
            this._roomWindowCounts = Array.Empty<int>();
        }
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
        public override string ToString()
        {
            int num = this.RoomWindowCounts.Length;
            return string.Format("DS Apartment containing {0} {1}.", num, (num == 1) ? "room" : "rooms");
        }
        public bool Write(GH_IWriter writer)
        {

            int num = this.RoomWindowCounts.Length;
            int num2 = this.SensorPositions.Length;
            writer.SetInt32("WindowCount", num2);
            writer.SetInt32("RoomCount", num);
            for (int i = 0; i < num2; i++)
            {
                Point3d point3d = this.SensorPositions[i];
                writer.SetDouble("SensorPositionX", i, point3d.X);
                writer.SetDouble("SensorPositionY", i, point3d.Y);
                writer.SetDouble("SensorPositionZ", i, point3d.Z);
                Vector2d vector2d = this.SensorNormals[i];
                writer.SetDouble("SensorNormalX", i, vector2d.X);
                writer.SetDouble("SensorNormalY", i, vector2d.Y);
            }
            for (int j = 0; j < num; j++)
            {
                writer.SetInt32("RoomWindowCounts", j, this.RoomWindowCounts[j]);
            }
            return true;
        }
        public bool Read(GH_IReader reader)
        {
            int value = 0;
            if (!reader.TryGetInt32("WindowCount", ref value) || value < 0)
            {
                return false;
            }
            int value2 = 0;
            if (!reader.TryGetInt32("RoomCount", ref value2) || value2 < 0)
            {
                return false;
            }
            this._sensorPositions = new Point3d[value];
            this._sensorNormals = new Vector2d[value];
            for (int i = 0; i < value; i++)
            {
                double value3 = 0.0;
                double value4 = 0.0;
                double value5 = 0.0;
                if (!reader.TryGetDouble("SensorPositionX", i, ref value3) || !reader.TryGetDouble("SensorPositionY", i, ref value4) || !reader.TryGetDouble("SensorPositionZ", i, ref value5))
                {
                    return false;
                }
                this._sensorPositions[i].X = value3;
                this._sensorPositions[i].Y = value4;
                this._sensorPositions[i].Z = value5;
                double value6 = 0.0;
                double value7 = 0.0;
                if (!reader.TryGetDouble("SensorNormalX", i, ref value6) || !reader.TryGetDouble("SensorNormalY", i, ref value7))
                {
                    return false;
                }
                this._sensorNormals[i].X = value6;
                this._sensorNormals[i].Y = value7;
            }
            this._roomWindowCounts = new int[value2];
            for (int j = 0; j < value2; j++)
            {
                int value8 = 0;
                if (!reader.TryGetInt32("RoomWindowCounts", j, ref value8) || value8 < 0)
                {
                    return false;
                }
                this._roomWindowCounts[j] = value8;
            }
            return true;
        }
        public BoundingBox ClippingBox
        {
            get
            {
                BoundingBox empty = BoundingBox.Empty;
                foreach (Point3d point3d in this.SensorPositions)
                {
                    empty.Union(point3d);
                }
                return empty;
            }
        }
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            for (int i = 0; i < this.SensorPositions.Length; i++)
            {
                Point3d point3d = this.SensorPositions[i];
                args.Pipeline.DrawPoint(point3d, Rhino.Display.PointStyle.ActivePoint, 4, args.Color);
                Vector2d vector2d = this.SensorNormals[i];
                args.Pipeline.DrawArrow(new Line(point3d, point3d + new Vector3d(vector2d.X, vector2d.Y, 0.0)), args.Color);
            }
        }
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }
        private Point3d[] _sensorPositions;
        private Vector2d[] _sensorNormals;
        private int[] _roomWindowCounts;
    }
}
