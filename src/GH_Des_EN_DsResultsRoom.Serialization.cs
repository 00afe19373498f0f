/*
 * Saves a room's Direct Sunlight results (conditions, hours, satisfaction level, position and
 * window sensors) and reads them back in one chain over the same item names.
 */
using GH_IO.Serialization;

namespace Ultralight
{
    public partial class GH_Des_EN_DsResultsRoom
    {
        public bool Write(GH_IWriter writer)
        {
            DsResultsSerialization.WriteConditions(writer, SERIALIZED_DATA_VERSION, _latitude, _longitude, _timeZone, _day, _month, _year, _northAngle);
            writer.SetDouble("RoomHours", _roomHours);
            writer.SetInt32("RoomSatisfactionLevel", (byte)_roomSatisfactionLevel);
            DsResultsSerialization.WritePosition(writer, _roomPosition);
            DsResultsSerialization.WriteSensors(writer, _windowSensors);
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            // The && chain stops at the first missing or invalid item; fields read before it keep
            // their new values when false is returned.
            return DsResultsSerialization.TryReadConditions(reader, SERIALIZED_DATA_VERSION, out _latitude, out _longitude, out _timeZone, out _day, out _month, out _year, out _northAngle) &&
                reader.TryGetDouble("RoomHours", ref _roomHours) &&
                DsResultsSerialization.TryReadLevel(reader, "RoomSatisfactionLevel", -1, out _roomSatisfactionLevel) &&
                DsResultsSerialization.TryReadPosition(reader, out _roomPosition) &&
                DsResultsSerialization.TryReadSensors(reader, out _windowSensors);
        }
    }
}
