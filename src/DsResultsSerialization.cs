/*
 * Stores Direct Sunlight result data as named GH_IO items and reads it back with checks, so a
 * missing item, a version other than the expected one or an out-of-range value makes a read return
 * false rather than throw. Per-sensor items share one name and are told apart by the sensor's
 * index, with the count under SensorCount; the conditions and a position use unindexed names, so
 * one chunk holds one set of each. Each Try method stops at the first item it cannot read or
 * accept, and callers chain them with || or && so the remaining reads are skipped; out values read
 * before the failure may stay set.
 */
using System;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Ultralight
{
    /// <summary>
    /// Items shared by the Direct Sunlight results when they are written and read back.
    /// </summary>
    internal static class DsResultsSerialization
    {
        /// <summary>
        /// Writes one sensor under the given index; the sunlight slots are copied one by one into a
        /// managed byte array of SLOT_COUNT bytes, the form SetByteArray takes.
        /// </summary>
        internal static unsafe void WriteSensor(GH_IWriter writer, int index, DsSensor sensor)
        {
            writer.SetDouble("SensorPositionX", index, sensor.position.x);
            writer.SetDouble("SensorPositionY", index, sensor.position.y);
            writer.SetDouble("SensorPositionZ", index, sensor.position.z);
            // Only the x and y of normal_planar are kept; TryReadSensor rebuilds it as a DsFloat2
            // from these two items.
            writer.SetDouble("SensorNormalX", index, sensor.normal_planar.x);
            writer.SetDouble("SensorNormalY", index, sensor.normal_planar.y);
            // The uint is stored as an Int32 and TryReadSensor refuses negative values, so only
            // millis from 0 to int.MaxValue read back.
            writer.SetInt32("SensorMillis", index, (int)sensor.millis);
            // The level goes in as its byte value widened to Int32; TryReadLevel accepts only 0 to
            // 255 and a defined member.
            writer.SetInt32("SensorSatisfactionLevel", index, (byte)sensor.satisfaction_level);
            byte[] sunlight = new byte[DsSensor.SLOT_COUNT];
            for (int i = 0; i < sunlight.Length; i++)
            {
                sunlight[i] = sensor.sunlight[i];
            }
            writer.SetByteArray("SensorSunlight", index, sunlight);
        }

        internal static unsafe bool TryReadSensor(GH_IReader reader, int index, out DsSensor sensor)
        {
            // Start from a zeroed sensor so a failed read hands back default values rather than
            // leftovers.
            sensor = default(DsSensor);
            double x = 0, y = 0, z = 0, normalX = 0, normalY = 0;
            int millis = 0;
            if (!reader.TryGetDouble("SensorPositionX", index, ref x) || !reader.TryGetDouble("SensorPositionY", index, ref y) || !reader.TryGetDouble("SensorPositionZ", index, ref z) ||
                !reader.TryGetDouble("SensorNormalX", index, ref normalX) || !reader.TryGetDouble("SensorNormalY", index, ref normalY) ||
                !reader.TryGetInt32("SensorMillis", index, ref millis) || millis < 0 ||
                !TryReadLevel(reader, "SensorSatisfactionLevel", index, out sensor.satisfaction_level))
            {
                return false;
            }
            // A null array or one whose length differs from SLOT_COUNT is refused, so the copy
            // below fills every slot and no more.
            byte[] sunlight = reader.GetByteArray("SensorSunlight", index);
            if (sunlight == null || sunlight.Length != DsSensor.SLOT_COUNT)
            {
                return false;
            }
            // The stored doubles are narrowed to float here, so values come back at float
            // precision.
            sensor.position = new DsFloat3 { x = (float)x, y = (float)y, z = (float)z };
            sensor.normal_planar = new DsFloat2 { x = (float)normalX, y = (float)normalY };
            sensor.millis = (uint)millis;
            for (int i = 0; i < sunlight.Length; i++)
            {
                sensor.sunlight[i] = sunlight[i];
            }
            return true;
        }

        /// <summary>
        /// The count goes first, unindexed, then each sensor under its array index, which is the
        /// layout TryReadSensors expects; sensors must not be null.
        /// </summary>
        internal static void WriteSensors(GH_IWriter writer, DsSensor[] sensors)
        {
            writer.SetInt32("SensorCount", sensors.Length);
            for (int i = 0; i < sensors.Length; i++)
            {
                WriteSensor(writer, i, sensors[i]);
            }
        }

        internal static bool TryReadSensors(GH_IReader reader, out DsSensor[] sensors)
        {
            sensors = null;
            int count = 0;
            // A negative count is refused; a count of zero gives an empty array and true.
            if (!reader.TryGetInt32("SensorCount", ref count) || count < 0)
            {
                return false;
            }
            sensors = new DsSensor[count];
            for (int i = 0; i < count; i++)
            {
                // Returns at the first sensor that fails, leaving sensors a partly filled array
                // with default entries from that index on.
                if (!TryReadSensor(reader, i, out sensors[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a SatisfactionLevel stored as Int32: a negative index means the unindexed item of
        /// that name, any other index the indexed one. On a missing item or a value that is not a
        /// member it returns false with level set to Insufficient.
        /// </summary>
        internal static bool TryReadLevel(GH_IReader reader, string name, int index, out SatisfactionLevel level)
        {
            level = SatisfactionLevel.Insufficient;
            int value = 0;
            bool found = index < 0 ? reader.TryGetInt32(name, ref value) : reader.TryGetInt32(name, index, ref value);
            // The range test must come before the byte cast: 256 would otherwise wrap to 0 and
            // could pass as a defined level. Enum.IsDefined throws when the value's type is not
            // the enum's underlying type, so passing a byte relies on SatisfactionLevel being
            // byte-based.
            if (!found || value < 0 || value > byte.MaxValue || !Enum.IsDefined(typeof(SatisfactionLevel), (byte)value))
            {
                return false;
            }
            level = (SatisfactionLevel)(byte)value;
            return true;
        }

        /// <summary>
        /// Position items carry no index, so a chunk holds only one position.
        /// </summary>
        internal static void WritePosition(GH_IWriter writer, Point3d position)
        {
            writer.SetDouble("PositionX", position.X);
            writer.SetDouble("PositionY", position.Y);
            writer.SetDouble("PositionZ", position.Z);
        }

        /// <summary>
        /// position is built from whatever was read even when an item is missing (missing ones stay
        /// 0), so callers must check the return value.
        /// </summary>
        internal static bool TryReadPosition(GH_IReader reader, out Point3d position)
        {
            double x = 0, y = 0, z = 0;
            bool found = reader.TryGetDouble("PositionX", ref x) && reader.TryGetDouble("PositionY", ref y) && reader.TryGetDouble("PositionZ", ref z);
            position = new Point3d(x, y, z);
            return found;
        }

        /// <summary>
        /// The place, date and north angle the results were computed for, with the data version.
        /// </summary>
        internal static void WriteConditions(GH_IWriter writer, int version, float latitude, float longitude, int timeZone, ushort day, ushort month, ushort year, float northAngle)
        {
            // The version is stored with the conditions so TryReadConditions can refuse data
            // written with any other version number.
            writer.SetInt32("Version", version);
            writer.SetSingle("Latitude", latitude);
            writer.SetSingle("Longitude", longitude);
            writer.SetInt32("TimeZone", timeZone);
            // The ushort date parts are widened to Int32; TryReadConditions range-checks them
            // before narrowing back.
            writer.SetInt32("Day", day);
            writer.SetInt32("Month", month);
            writer.SetInt32("Year", year);
            writer.SetSingle("NorthAngle", northAngle);
        }

        internal static bool TryReadConditions(GH_IReader reader, int version, out float latitude, out float longitude, out int timeZone, out ushort day, out ushort month, out ushort year, out float northAngle)
        {
            int readVersion = -1, readDay = 0, readMonth = 0, readYear = 0;
            latitude = longitude = northAngle = 0;
            timeZone = 0;
            day = month = year = 0;
            if (!reader.TryGetInt32("Version", ref readVersion) || readVersion != version ||
                !reader.TryGetSingle("Latitude", ref latitude) || !reader.TryGetSingle("Longitude", ref longitude) ||
                !reader.TryGetInt32("TimeZone", ref timeZone) || !reader.TryGetSingle("NorthAngle", ref northAngle) ||
                !reader.TryGetInt32("Day", ref readDay) || !reader.TryGetInt32("Month", ref readMonth) || !reader.TryGetInt32("Year", ref readYear) ||
                readDay < 0 || readDay > ushort.MaxValue || readMonth < 0 || readMonth > ushort.MaxValue || readYear < 0 || readYear > ushort.MaxValue)
            {
                return false;
            }
            // The narrowing casts keep the value because the check above limited each date part to
            // 0..65535; 70000 is refused there instead of wrapping to 4464 here.
            day = (ushort)readDay;
            month = (ushort)readMonth;
            year = (ushort)readYear;
            return true;
        }
    }
}
