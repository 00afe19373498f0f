/*
 * Saves a single window's Direct Sunlight results, the conditions plus one sensor, and on reading
 * rebuilds the preview meshes from them.
 */
using GH_IO.Serialization;

namespace Ultralight
{
    public partial class GH_Des_EN_DsResultsWindow
    {
        public bool Write(GH_IWriter writer)
        {
            DsResultsSerialization.WriteConditions(writer, SERIALIZED_DATA_VERSION, _latitude, _longitude, _timeZone, _day, _month, _year, _northAngle);
            // The one sensor sits at index 0 with no SensorCount item, so this data is read with
            // TryReadSensor, not TryReadSensors.
            DsResultsSerialization.WriteSensor(writer, 0, _windowSensor);
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            if (!DsResultsSerialization.TryReadConditions(reader, SERIALIZED_DATA_VERSION, out _latitude, out _longitude, out _timeZone, out _day, out _month, out _year, out _northAngle) ||
                !DsResultsSerialization.TryReadSensor(reader, 0, out _windowSensor))
            {
                return false;
            }
            // Preview meshes are not stored; they are recomputed from the sensor and conditions,
            // and only once both have been read.
            PreviewMeshes = DsSensorPreview.MakePreviewMesh(_windowSensor, _latitude, _longitude, _timeZone, _day, _month, _year, _northAngle);
            return true;
        }
    }
}
