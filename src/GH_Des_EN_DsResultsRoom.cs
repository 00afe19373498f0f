/*
 * Wraps one room's direct sunlight result as a Grasshopper data item: hours, satisfaction level,
 * the room's window sensors and the site and date values. The internal constructor derives a
 * display position from the sensor positions, and the clipping box and viewport drawing both use
 * it. CastTo exposes the level or the hours to other inputs, and Duplicate reruns the constructor.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.Kernel.Types;
using GH_IO;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.Geometry;

namespace Ultralight
{
    public partial class GH_Des_EN_DsResultsRoom : IGH_Goo, GH_ISerializable, IGH_PreviewData
    {
        private const int SERIALIZED_DATA_VERSION = 0;

        /// <summary>
        /// Direct sunlight for the room in hours; CastTo returns it as a number and the text
        /// outputs split it into hours and minutes.
        /// </summary>
        private double _roomHours;

        internal double RoomHours { get { return _roomHours; } }

        private SatisfactionLevel _roomSatisfactionLevel;

        internal SatisfactionLevel RoomSatisfactionLevel { get { return _roomSatisfactionLevel; } }

        /// <summary>
        /// Derived from the window sensors in the constructor and not exposed; used only for the
        /// clipping box and viewport drawing.
        /// </summary>
        private Point3d _roomPosition;

        private DsSensor[] _windowSensors;

        internal DsSensor[] WindowSensors { get { return _windowSensors; } }

        private float _latitude;

        internal float Latitude { get { return _latitude; } }

        private float _longitude;

        internal float Longitude { get { return _longitude; } }

        private int _timeZone;

        internal int TimeZone { get { return _timeZone; } }

        private UInt16 _day;

        internal UInt16 Day { get { return _day; } }

        private UInt16 _month;

        internal UInt16 Month { get { return _month; } }

        private UInt16 _year;

        internal UInt16 Year { get { return _year; } }

        private float _northAngle;

        internal float NorthAngle { get { return _northAngle; } }

        /// <summary>
        /// Defaults with no sensors, so the position stays at the origin and the level is
        /// Insufficient.
        /// </summary>
        public GH_Des_EN_DsResultsRoom()
        {
            _roomHours = 0;
            _roomSatisfactionLevel = SatisfactionLevel.Insufficient;
            _roomPosition = new Point3d();
            _windowSensors = new DsSensor[] { };
            _latitude = 0;
            _longitude = 0;
            _timeZone = 0;
            _day = 0;
            _month = 0;
            _year = 0;
            _northAngle = 0;
        }

        /// <summary>
        /// The sensor array is stored without copying and must not be null, since the position loop
        /// walks it straight away.
        /// </summary>
        internal GH_Des_EN_DsResultsRoom(
            double roomHours,
            SatisfactionLevel roomSatisfaction,
            DsSensor[] windowSensors,
            float latitude,
            float longitude,
            int timeZone,
            UInt16 day,
            UInt16 month,
            UInt16 year,
            float northAngle)
        {
            _roomHours = roomHours;
            _roomSatisfactionLevel = roomSatisfaction;
            _windowSensors = windowSensors;
            _latitude = latitude;
            _longitude = longitude;
            _timeZone = timeZone;
            _day = day;
            _month = month;
            _year = year;
            _northAngle = northAngle;

            // Each Union widens the box to include one sensor position, and the box centre becomes
            // the room's position; two sensors at z = 1 and z = 3 put it at z = 2.
            var roomPositionBox = BoundingBox.Empty;
            foreach (var windowSensor in _windowSensors)
            {
                var windowPosition = new Point3d(windowSensor.position.x, windowSensor.position.y, windowSensor.position.z);
                roomPositionBox.Union(windowPosition);
            }
            _roomPosition = roomPositionBox.Center;
        }

        /// <summary>
        /// The value is always valid, so always return true.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// The value is always valid, so always return "Always valid".
        /// </summary>
        public string IsValidWhyNot
        {
            get { return "Always valid"; }
        }

        /// <summary>
        /// The type name is used when Grasshopper needs to convert this instance to text.
        /// </summary>
        public string TypeName
        {
            get { return "DS Room Results"; }
        }

        public string TypeDescription
        {
            get { return "Room Direct Sunlight evaluation Results."; }
        }

        public bool CastFrom(object source)
        {
            return false;
        }

        /// <summary>
        /// Order matters: a target type that accepts both wrappers, such as object, gets the
        /// satisfaction level, and any other unmatched type leaves target at its default and
        /// returns false.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            // Cast to satisfaction level.
            if (typeof(T).IsAssignableFrom(typeof(GH_Des_EN_SatisfactionLevel)))
            {
                object obj = new GH_Des_EN_SatisfactionLevel(RoomSatisfactionLevel);
                target = (T)obj;
                return true;
            }

            // Cast to number.
            if (typeof(T).IsAssignableFrom(typeof(GH_Number)))
            {
                object obj = new GH_Number(RoomHours);
                target = (T)obj;
                return true;
            }

            target = default(T);
            return false;
        }

        /// <summary>
        /// Creates a true duplicate of this class.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            // The new instance gets the same sensor array and recomputes its position from it.
            return new GH_Des_EN_DsResultsRoom(RoomHours, RoomSatisfactionLevel, WindowSensors, Latitude, Longitude, TimeZone, Day, Month, Year, NorthAngle);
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
            // 1.5 hours splits into 1 h and 30 m; flooring means a fraction of a minute is
            // dropped, not rounded.
            int hours = (int)Math.Floor(_roomHours);
            int minutes = (int)Math.Floor((_roomHours - hours) * 60);
            return $"DS Room results: {hours}h {minutes}m of direct sunlight, satisfaction level {_roomSatisfactionLevel}.";
        }

        public BoundingBox ClippingBox
        {
            get
            {
                // Inflating the single-point box by 1 in every direction gives a 2-unit cube,
                // enough room for the marker at the position.
                var roomPositionBox = new BoundingBox(_roomPosition, _roomPosition);
                roomPositionBox.Inflate(1);
                return roomPositionBox;
            }
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            // The marker colour comes from Config.ColorBySatisfactionLevel, indexed by the level's
            // numeric value.
            args.Pipeline.DrawPoint(_roomPosition, PointStyle.X, 6, Config.ColorBySatisfactionLevel[(byte)_roomSatisfactionLevel]);
            int hours = (int)Math.Floor(_roomHours);
            int minutes = (int)Math.Floor((_roomHours - hours) * 60);
            // Minutes are padded to two digits here, so 0.1 hours draws as 0h 06m, raised 0.1
            // units in Z and centred on that point.
            args.Pipeline.Draw2dText($"{hours}h {minutes:D2}m", args.Color, _roomPosition + new Vector3d(0, 0, 0.1), true, 24);
        }

        /// <summary>
        /// No shaded geometry is drawn for a room result.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }
    }
}
