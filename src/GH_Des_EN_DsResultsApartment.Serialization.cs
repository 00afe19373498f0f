/*
 * Saves an apartment's Direct Sunlight results into a GH_IO chunk and reads them back: the shared
 * conditions and position through DsResultsSerialization, the apartment's hours and level, one
 * indexed entry per room, then the window sensors. Read uses the same item names and returns false
 * at the first missing or invalid item, after which fields already read stay overwritten.
 */
using GH_IO.Serialization;

namespace Ultralight
{
    public partial class GH_Des_EN_DsResultsApartment
    {
        public bool Write(GH_IWriter writer)
        {
            DsResultsSerialization.WriteConditions(writer, SERIALIZED_DATA_VERSION, _latitude, _longitude, _timeZone, _day, _month, _year, _northAngle);
            writer.SetDouble("ApartmentHours", _apartmentHours);
            writer.SetInt32("ApartmentSatisfactionLevel", (byte)_apartmentSatisfactionLevel);
            DsResultsSerialization.WritePosition(writer, _apartmentPosition);
            // The room count comes from _roomWindowCounts, and _roomHours and
            // _roomSatisfactionLevels are read at the same indices, so they must be at least as
            // long.
            writer.SetInt32("RoomCount", _roomWindowCounts.Length);
            for (int i = 0; i < _roomWindowCounts.Length; i++)
            {
                writer.SetInt32("RoomWindowCounts", i, _roomWindowCounts[i]);
                writer.SetDouble("RoomHours", i, _roomHours[i]);
                writer.SetInt32("RoomSatisfactionLevels", i, (byte)_roomSatisfactionLevels[i]);
            }
            DsResultsSerialization.WriteSensors(writer, _windowSensors);
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            int roomCount = 0;
            // The -1 below asks TryReadLevel for the unindexed apartment level; a negative room
            // count is refused.
            if (!DsResultsSerialization.TryReadConditions(reader, SERIALIZED_DATA_VERSION, out _latitude, out _longitude, out _timeZone, out _day, out _month, out _year, out _northAngle) ||
                !reader.TryGetDouble("ApartmentHours", ref _apartmentHours) ||
                !DsResultsSerialization.TryReadLevel(reader, "ApartmentSatisfactionLevel", -1, out _apartmentSatisfactionLevel) ||
                !DsResultsSerialization.TryReadPosition(reader, out _apartmentPosition) ||
                !reader.TryGetInt32("RoomCount", ref roomCount) || roomCount < 0)
            {
                return false;
            }
            // The room arrays are replaced before the loop, so a failure inside it leaves them
            // sized to roomCount but only partly filled.
            _roomWindowCounts = new int[roomCount];
            _roomHours = new double[roomCount];
            _roomSatisfactionLevels = new SatisfactionLevel[roomCount];
            for (int i = 0; i < roomCount; i++)
            {
                // A negative window count is refused like a negative room count.
                if (!reader.TryGetInt32("RoomWindowCounts", i, ref _roomWindowCounts[i]) || _roomWindowCounts[i] < 0 ||
                    !reader.TryGetDouble("RoomHours", i, ref _roomHours[i]) ||
                    !DsResultsSerialization.TryReadLevel(reader, "RoomSatisfactionLevels", i, out _roomSatisfactionLevels[i]))
                {
                    return false;
                }
            }
            // The sensors are read last and their result is the result of Read.
            return DsResultsSerialization.TryReadSensors(reader, out _windowSensors);
        }
    }
}
