/*
 * Carries the direct sunlight result for one sensor together with the site and date conditions it
 * was computed for, and derives preview meshes from these. The internal constructor and Read both
 * rebuild the meshes with DsSensorPreview.MakePreviewMesh, so the meshes are not written to the
 * archive and are recreated from the stored data. Archive storage goes through
 * DsResultsSerialization with a fixed data version and sensor index 0. The result can be cast to
 * hours of sunlight, to one combined mesh or to the sensor point, and it bakes as two mesh
 * objects.
 */
using System;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Spec_DsResultsSensor : IGH_Goo, GH_IO.GH_ISerializable, IGH_BakeAwareObject
    {
        /// <summary>
        /// The same constant is handed to both WriteConditions and TryReadConditions, so writing
        /// and reading use one version value.
        /// </summary>
        private const int SERIALIZED_DATA_VERSION = 0;

        /// <summary>
        /// Leaves PreviewMeshes at its default; meshes are computed only by the internal
        /// constructor and by Read.
        /// </summary>
        public GH_Spec_DsResultsSensor()
        {
            this.Sensor = default(DsSensor);
            this.Latitude = 0f;
            this.Longitude = 0f;
            this.TimeZone = 0;
            this.Day = 0;
            this.Month = 0;
            this.Year = 0;
            this.NorthAngle = 0f;
            this.PreviewMeshes = default(DSPreviewMeshes);
        }
        /// <summary>
        /// Builds the preview meshes immediately from the given sensor and conditions.
        /// </summary>
        internal GH_Spec_DsResultsSensor(DsSensor sensor, float latitude, float longitude, int timeZone, ushort day, ushort month, ushort year, float northAngle)
        {
            this.Sensor = sensor;
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.TimeZone = timeZone;
            this.Day = day;
            this.Month = month;
            this.Year = year;
            this.NorthAngle = northAngle;
            this.PreviewMeshes = DsSensorPreview.MakePreviewMesh(sensor, latitude, longitude, timeZone, day, month, year, northAngle);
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
                return "DS Sensor Result";
            }
        }

        public string TypeDescription
        {
            get
            {
                return "Sensor Direct Sunlight evaluation Results";
            }
        }

        public bool CastFrom(object source)
        {
            return false;
        }

        /// <summary>
        /// Tests targets in the order number, mesh, point, so a type that GH_Number satisfies, such
        /// as IGH_Goo or object, gets the hours value. Hours are the milliseconds divided by
        /// 3,600,000; e.g. 9,000,000 ms gives 2.5.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            if (typeof(T).IsAssignableFrom(typeof(GH_Number)))
            {
                GH_Number gh_Number = new GH_Number(Sensor.millis / 1000.0 / 60.0 / 60.0);
                target = (T)(object)gh_Number;
                return true;
            }
            if (typeof(T).IsAssignableFrom(typeof(GH_Mesh)))
            {
                    
                // Joins the shaded and lit preview meshes into one new mesh, so the cast yields a
                // single GH_Mesh.
                Mesh mesh = new Mesh();
                mesh.Append(this.PreviewMeshes.Shaded);
                mesh.Append(this.PreviewMeshes.Lit);
                GH_Mesh gh_Mesh = new GH_Mesh(mesh);
                target = (T)(object)gh_Mesh;
                return true;
            }
            if (typeof(T).IsAssignableFrom(typeof(GH_Point)))
            {
                GH_Point gh_Point = new GH_Point(new Point3d(Sensor.position.x, Sensor.position.y, Sensor.position.z));
                target = (T)(object)gh_Point;
                return true;
            }
            target = default(T);
            return false;
        }

        /// <summary>
        /// Goes through the internal constructor, so the copy recomputes its preview meshes from
        /// the same sensor and conditions.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            return new GH_Spec_DsResultsSensor(Sensor, Latitude, Longitude, TimeZone, Day, Month, Year, NorthAngle);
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
        /// Splits the hours into whole hours and whole minutes, both rounded down: 9,000,000 ms is
        /// 2.5 h and prints as 2h 30m.
        /// </summary>
        public override string ToString()
        {
            double hoursExact = this.Sensor.millis / 1000.0 / 60.0 / 60.0;
            double hours = Math.Floor(hoursExact);
            double minutes = Math.Floor(60.0 * (hoursExact - hours));
            return string.Format("DS Sensor results: {0}h {1}m of Direct Sunlight, satisfaction level {2}.", hours, minutes, this.Sensor.satisfaction_level);
        }
        public bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            DsResultsSerialization.WriteConditions(writer, SERIALIZED_DATA_VERSION, this.Latitude, this.Longitude, this.TimeZone, this.Day, this.Month, this.Year, this.NorthAngle);
            DsResultsSerialization.WriteSensor(writer, 0, this.Sensor);
            return true;
        }
        /// <summary>
        /// Reads the conditions, then the sensor, directly into the fields and stops at the first
        /// failure; on success it rebuilds the preview meshes, which Write does not store.
        /// </summary>
        public bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!DsResultsSerialization.TryReadConditions(reader, SERIALIZED_DATA_VERSION, out this.Latitude, out this.Longitude, out this.TimeZone, out this.Day, out this.Month, out this.Year, out this.NorthAngle) ||
                !DsResultsSerialization.TryReadSensor(reader, 0, out this.Sensor))
            {
                return false;
            }
            this.PreviewMeshes = DsSensorPreview.MakePreviewMesh(this.Sensor, this.Latitude, this.Longitude, this.TimeZone, this.Day, this.Month, this.Year, this.NorthAngle);
            return true;
        }
        /// <summary>
        /// Boxes only the sensor point, inflated by 1 in every direction, so the box is a 2-unit
        /// cube around it.
        /// </summary>
        public BoundingBox ClippingBox
        {
            get
            {
                Point3d position = new Point3d(this.Sensor.position.x, this.Sensor.position.y, this.Sensor.position.z);
                BoundingBox result = new BoundingBox(position, position);
                result.Inflate(1.0);
                return result;
            }
        }

        public bool IsBakeCapable
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Passes new attributes instead of null, so the other overload duplicates them rather than
        /// asking the document for defaults.
        /// </summary>
        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            this.BakeGeometry(doc, new ObjectAttributes(), obj_ids);
        }
        /// <summary>
        /// Uses the document's default attributes when none are given and a duplicate otherwise, so
        /// the caller's object is not tied to the new objects. The shaded mesh is added before the
        /// lit one, and both ids are appended to obj_ids.
        /// </summary>
        public void BakeGeometry(RhinoDoc doc, ObjectAttributes attributes, List<Guid> obj_ids)
        {
            ObjectAttributes attr = (attributes == null) ? doc.CreateDefaultAttributes() : attributes.Duplicate();
            obj_ids.Add(doc.Objects.AddMesh(PreviewMeshes.Shaded, attr));
            obj_ids.Add(doc.Objects.AddMesh(PreviewMeshes.Lit, attr));
        }
        public DSPreviewMeshes PreviewMeshes;
        internal DsSensor Sensor;
        internal float Latitude;
        internal float Longitude;
        internal int TimeZone;
        internal ushort Day;
        internal ushort Month;
        internal ushort Year;
        internal float NorthAngle;
    }
}
