/*
 * Wraps one apartment's direct sunlight result as a Grasshopper data item: total hours and
 * satisfaction level, per-room arrays, the window sensors, and the site and date values they came
 * with. The internal constructor stores these and derives one display position from the window
 * sensor positions. That position then drives the clipping box and the viewport marker and label.
 * CastTo lets the item feed satisfaction-level or number inputs, and Duplicate rebuilds through
 * the same constructor.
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
    public partial class GH_Des_EN_DsResultsApartment : IGH_Goo, GH_ISerializable, IGH_PreviewData
    {
        private const int SERIALIZED_DATA_VERSION = 0;

        /// <summary>
        /// Total direct sunlight for the apartment in hours; ToString and the viewport label split
        /// it into whole hours and minutes, and CastTo hands it out as a number.
        /// </summary>
        private double _apartmentHours;

        internal double ApartmentHours { get { return _apartmentHours; } }

        private SatisfactionLevel _apartmentSatisfactionLevel;

        internal SatisfactionLevel ApartmentSatisfactionLevel { get { return _apartmentSatisfactionLevel; } }

        /// <summary>
        /// Centre of the bounding box of the window sensor positions, set only in the constructors;
        /// it anchors the clipping box and the drawn marker and label.
        /// </summary>
        private Point3d _apartmentPosition;

        /// <summary>
        /// Per-room arrays meant to be read side by side by room index; this class only stores and
        /// returns them and never checks that their lengths agree.
        /// </summary>
        private int[] _roomWindowCounts;

        internal int[] RoomWindowCounts { get { return _roomWindowCounts; } }

        private double[] _roomHours;

        internal double[] RoomHours { get { return _roomHours; } }

        private SatisfactionLevel[] _roomSatisfactionLevels;

        internal SatisfactionLevel[] RoomSatisfactionLevels { get { return _roomSatisfactionLevels; } }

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
        /// Empty arrays, zero values and an Insufficient level; with no sensors the position is
        /// simply the origin.
        /// </summary>
        public GH_Des_EN_DsResultsApartment()
        {
            _roomWindowCounts = new int[] { };
            _roomHours = new double[] { };
            _roomSatisfactionLevels = new SatisfactionLevel[] { };
            _apartmentHours = 0;
            _apartmentSatisfactionLevel = SatisfactionLevel.Insufficient;
            _apartmentPosition = new Point3d();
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
        /// Stores every argument as given, arrays included without copying, then derives the
        /// display position; windowSensors must not be null because the loop below iterates it at
        /// once.
        /// </summary>
        internal GH_Des_EN_DsResultsApartment(
            double apartmentHours,
            SatisfactionLevel apartmentSatisfactionLevel,
            int[] apartmentWindowCountsPerRoom,
            double[] roomHours,
            SatisfactionLevel[] roomSatisfactionLevels,
            DsSensor[] windowSensors,
            float latitude,
            float longitude,
            int timeZone,
            UInt16 day,
            UInt16 month,
            UInt16 year,
            float northAngle)
        {
            _apartmentHours = apartmentHours;
            _apartmentSatisfactionLevel = apartmentSatisfactionLevel;
            _roomWindowCounts = apartmentWindowCountsPerRoom;
            _roomHours = roomHours;
            _roomSatisfactionLevels = roomSatisfactionLevels;
            _windowSensors = windowSensors;
            _latitude = latitude;
            _longitude = longitude;
            _timeZone = timeZone;
            _day = day;
            _month = month;
            _year = year;
            _northAngle = northAngle;

            // Starting from an empty box, each Union grows it to take in one sensor position, so
            // the centre is midway between the extremes on each axis; sensors at x = 0 and x = 10
            // give a centre x of 5.
            var apartmentPositionBox = BoundingBox.Empty;
            foreach (var windowSensor in _windowSensors)
            {
                var windowPosition = new Point3d(windowSensor.position.x, windowSensor.position.y, windowSensor.position.z);
                apartmentPositionBox.Union(windowPosition);
            }
            _apartmentPosition = apartmentPositionBox.Center;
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
            get { return "DS Apartment Results"; }
        }

        public string TypeDescription
        {
            get { return "Apartment Direct Sunlight evaluation Results."; }
        }

        public bool CastFrom(object source)
        {
            return false;
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a T that can hold both wrappers, such
        /// as object, receives the satisfaction level rather than the hours.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            // Cast to satisfaction level.
            if (typeof(T).IsAssignableFrom(typeof(GH_Des_EN_SatisfactionLevel)))
            {
                object obj = new GH_Des_EN_SatisfactionLevel(ApartmentSatisfactionLevel);
                target = (T)obj;
                return true;
            }

            // Cast to number.
            if (typeof(T).IsAssignableFrom(typeof(GH_Number)))
            {
                object obj = new GH_Number(ApartmentHours);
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
            // Goes through the internal constructor, so the position is recomputed from the
            // sensors; the arrays are passed along as they are.
            return new GH_Des_EN_DsResultsApartment(ApartmentHours, ApartmentSatisfactionLevel, RoomWindowCounts, RoomHours, RoomSatisfactionLevels, WindowSensors, Latitude, Longitude, TimeZone, Day, Month, Year, NorthAngle);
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
            // Both parts are floored, so 2.755 hours gives 2 h and 45.3 minutes floored to 45;
            // minutes are not zero-padded here, unlike the viewport label.
            int hours = (int)Math.Floor(_apartmentHours);
            int minutes = (int)Math.Floor((_apartmentHours - hours) * 60);
            return $"DS Apartment results: {hours}h {minutes}m of direct sunlight, satisfaction level {ApartmentSatisfactionLevel}.";
        }

        public BoundingBox ClippingBox
        {
            get
            {
                // A zero-size box at the position, inflated by 1 on every side into a 2-unit cube
                // around the marker and label.
                var apartmentPositionBox = new BoundingBox(_apartmentPosition, _apartmentPosition);
                apartmentPositionBox.Inflate(1);
                return apartmentPositionBox;
            }
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            // The colour is looked up by the level's numeric value, so every level needs an entry
            // in Config.ColorBySatisfactionLevel.
            args.Pipeline.DrawPoint(_apartmentPosition, PointStyle.X, 6, Config.ColorBySatisfactionLevel[(byte)_apartmentSatisfactionLevel]);
            int hours = (int)Math.Floor(_apartmentHours);
            int minutes = (int)Math.Floor((_apartmentHours - hours) * 60);
            // Same split as ToString but with two-digit minutes: 3.125 hours shows as 3h 07m,
            // placed 0.1 units above the position and centred.
            args.Pipeline.Draw2dText($"{hours}h {minutes:D2}m", args.Color, _apartmentPosition + new Vector3d(0, 0, 0.1), true, 24);
        }

        /// <summary>
        /// Nothing is drawn in shaded mode; the result appears only as the wire marker and its
        /// label.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }
    }
}
