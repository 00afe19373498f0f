/*
 * Wraps one window sensor's direct sunlight result as a Grasshopper data item, along with the site
 * and date values used to evaluate it. The internal constructor builds a pair of preview meshes,
 * shaded and lit, from the sensor and those values. CastTo turns the item into a satisfaction
 * level, hours, a combined mesh, a point or a full sensor result. Baking writes the same two
 * meshes into the Rhino document, while the viewport draws only a coloured marker and an hours
 * label at the sensor position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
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
    public partial class GH_Des_EN_DsResultsWindow : IGH_Goo, GH_ISerializable, IGH_PreviewData, IGH_BakeAwareObject
    {
        private const int SERIALIZED_DATA_VERSION = 0;

        /// <summary>
        /// The sensor carries the position, satisfaction level and sunlight duration in
        /// milliseconds that every output here reads.
        /// </summary>
        private DsSensor _windowSensor;

        internal DsSensor WindowSensor { get { return _windowSensor; } }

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
        /// Shaded and Lit meshes read by the mesh cast and by baking; they are built only in the
        /// constructors.
        /// </summary>
        public DSPreviewMeshes PreviewMeshes;

        /// <summary>
        /// Starts from an empty sensor and an empty preview mesh set, so the mesh cast and baking
        /// have nothing meaningful to add.
        /// </summary>
        public GH_Des_EN_DsResultsWindow()
        {
            _windowSensor = new DsSensor();
            _latitude = 0;
            _longitude = 0;
            _timeZone = 0;
            _day = 0;
            _month = 0;
            _year = 0;
            _northAngle = 0;
            PreviewMeshes = new DSPreviewMeshes();
        }

        /// <summary>
        /// Stores the sensor and site and date values, then builds the preview meshes from the same
        /// values.
        /// </summary>
        internal GH_Des_EN_DsResultsWindow(
            DsSensor windowSensor,
            float latitude,
            float longitude,
            int timeZone,
            UInt16 day,
            UInt16 month,
            UInt16 year,
            float northAngle)
        {
            _windowSensor = windowSensor;
            _latitude = latitude;
            _longitude = longitude;
            _timeZone = timeZone;
            _day = day;
            _month = month;
            _year = year;
            _northAngle = northAngle;

            // Built once here, so Duplicate, which reruns this constructor, rebuilds the meshes
            // instead of sharing them.
            PreviewMeshes = DsSensorPreview.MakePreviewMesh(windowSensor, latitude, longitude, timeZone, day, month, year, northAngle);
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
            get { return "DS Window Results"; }
        }

        public string TypeDescription
        {
            get { return "Window Direct Sunlight evaluation Results."; }
        }

        public bool CastFrom(object source)
        {
            return false;
        }

        /// <summary>
        /// Checked in order and the first match wins; a target such as object therefore gets the
        /// satisfaction level.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            // Cast to satisfaction level.
            if (typeof(T).IsAssignableFrom(typeof(GH_Des_EN_SatisfactionLevel)))
            {
                object obj = new GH_Des_EN_SatisfactionLevel(WindowSensor.satisfaction_level);
                target = (T)obj;
                return true;
            }

            // Cast to number.
            if (typeof(T).IsAssignableFrom(typeof(GH_Number)))
            {
                // Dividing by 1000.0 forces floating-point division: 9,000,000 ms becomes 9,000 s,
                // then 150 min, then 2.5 hours.
                object obj = new GH_Number(WindowSensor.millis / 1000.0 / 60.0 / 60.0);
                target = (T)obj;
                return true;
            }

            // Cast to mesh.
            if (typeof(T).IsAssignableFrom(typeof(GH_Mesh)))
            {
                // Shaded and Lit are appended into one new mesh, so the output is a single mesh
                // holding both parts.
                var mesh = new Mesh();
                mesh.Append(PreviewMeshes.Shaded);
                mesh.Append(PreviewMeshes.Lit);
                object obj = new GH_Mesh(mesh);
                target = (T)obj;
                return true;
            }

            // Cast to point.
            if (typeof(T).IsAssignableFrom(typeof(GH_Point)))
            {
                // The sensor position is rebuilt as a Rhino point from its x, y and z fields.
                object obj = new GH_Point(new Point3d(_windowSensor.position.x, _windowSensor.position.y, _windowSensor.position.z));
                target = (T)obj;
                return true;
            }

            // Cast to a full sensor type.
            if (typeof(T).IsAssignableFrom(typeof(GH_Spec_DsResultsSensor)))
            {
                // Passes the sensor along with all site and date values, so the full sensor result
                // keeps the same inputs this item was built from.
                object obj = new GH_Spec_DsResultsSensor(_windowSensor, _latitude, _longitude, _timeZone, _day, _month, _year, _northAngle);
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
            // Reruns the internal constructor, which rebuilds the preview meshes from the same
            // sensor and values.
            return new GH_Des_EN_DsResultsWindow(WindowSensor, Latitude, Longitude, TimeZone, Day, Month, Year, NorthAngle);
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
            // Converts milliseconds to hours, then floors both parts: 5,400,000 ms gives 1.5 hours
            // and prints as 1h 30m.
            double hoursExact = _windowSensor.millis / 1000.0 / 60.0 / 60.0;
            double hours = Math.Floor(hoursExact);
            double minutes = Math.Floor((60.0 * (hoursExact - hours)));

            return $"DS Window results: {hours}h {minutes}m of direct sunlight, satisfaction level {_windowSensor.satisfaction_level}.";
        }

        public BoundingBox ClippingBox
        {
            get
            {

                // The box is the sensor position inflated by 1 on each side, a 2-unit cube.
                var windowPosition = new Point3d(_windowSensor.position.x, _windowSensor.position.y, _windowSensor.position.z);
                var windowPositionBox = new BoundingBox(windowPosition, windowPosition);
                windowPositionBox.Inflate(1);
                return windowPositionBox;
            }
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            var windowPosition = new Point3d();
            windowPosition.X = _windowSensor.position.x;
            windowPosition.Y = _windowSensor.position.y;
            windowPosition.Z = _windowSensor.position.z;
            args.Pipeline.DrawPoint(windowPosition, PointStyle.X, 6, Config.ColorBySatisfactionLevel[(byte)_windowSensor.satisfaction_level]);
            // Same conversion as ToString, but minutes are drawn with two digits, so 3,900,000 ms
            // (1.0833 hours) shows as 1h 05m.
            double hoursExact = _windowSensor.millis / 1000.0 / 60.0 / 60.0;
            int hours = (int)Math.Floor(hoursExact);
            int minutes = (int)Math.Floor(60.0 * (hoursExact - hours));
            args.Pipeline.Draw2dText($"{hours}h {minutes:D2}m", args.Color, windowPosition + new Vector3d(0, 0, 0.1), true, 24);
        }

        /// <summary>
        /// The preview meshes are not drawn here; they reach Rhino only through the mesh cast or
        /// baking.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }

        public bool IsBakeCapable
        {
            get { return true; }
        }
        public void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, new Rhino.DocObjects.ObjectAttributes(), obj_ids);
        }

        /// <summary>
        /// Adds two mesh objects, and their ids are appended in order: Shaded first, then Lit.
        /// </summary>
        public void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes attributes, List<Guid> obj_ids)
        {
            // Null attributes fall back to the document defaults; otherwise a duplicate is used so
            // the caller's object is not changed.
            var attr = attributes == null ? doc.CreateDefaultAttributes() : attributes.Duplicate();
            obj_ids.Add(doc.Objects.AddMesh(PreviewMeshes.Shaded, attr));
            obj_ids.Add(doc.Objects.AddMesh(PreviewMeshes.Lit, attr));
        }
    }
}
