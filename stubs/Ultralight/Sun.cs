// Stand-in for the native Ultralight engine (see Types.cs). This file: the sun's position and the
// country table.
using System;

namespace Ultralight
{
    static class Sun
    {
        // Unit vector towards the sun (x east, y north, z up) at local standard time, from NOAA's
        // general solar position formulas; the north angle turns it counter-clockwise about z.
        public static bool Vector(double latitude, double longitude, int day, int month, int year, double millis, int timeZone, double northAngle, out V3 vector)
        {
            vector = default(V3);
            if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return false;
            int dayOfYear = new DateTime(year, month, day).DayOfYear;
            int daysInYear = DateTime.IsLeapYear(year) ? 366 : 365;
            double hour = millis / 3600000.0;
            double longitudeDegrees = longitude * 180 / Math.PI;
            if (timeZone == int.MaxValue)
                timeZone = (int)Math.Round(longitudeDegrees / 15);

            double g = 2 * Math.PI / daysInYear * (dayOfYear - 1 + (hour - 12) / 24);
            double equationOfTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g) - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double declination = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
            double trueSolarMinutes = hour * 60 + equationOfTime + 4 * longitudeDegrees - 60 * timeZone;
            double hourAngle = (trueSolarMinutes / 4 - 180) * Math.PI / 180;

            double east = -Math.Cos(declination) * Math.Sin(hourAngle);
            double north = Math.Cos(latitude) * Math.Sin(declination) - Math.Sin(latitude) * Math.Cos(declination) * Math.Cos(hourAngle);
            double up = Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle);
            double cos = Math.Cos(northAngle), sin = Math.Sin(northAngle);
            vector = new V3(east * cos - north * sin, east * sin + north * cos, up).Unit;
            return true;
        }
    }

    static class Countries
    {
        // Capitals' published positions (degrees, WGS 84) and standard time zones, by Country. The other constants are estimates
        // made here, not EN 17037's tables: the median external diffuse illuminance falls with
        // latitude as 30000 - 300 * latitude lx, the minimum sun elevation is a third of the
        // equinox noon elevation kept within 5 to 18 degrees, and the maximum window azimuth is
        // the 90 degrees that a vertical window can face.
        static readonly (double Latitude, double Longitude, int TimeZone)[] Capitals =
        {
            (48.2082, 16.3738, 1), (50.8503, 4.3517, 1), (42.6977, 23.3219, 2), (45.8150, 15.9819, 1),
            (35.1856, 33.3823, 2), (50.0755, 14.4378, 1), (55.6761, 12.5683, 1), (59.4370, 24.7536, 2),
            (60.1699, 24.9384, 2), (48.8566, 2.3522, 1), (37.9838, 23.7275, 2), (47.4979, 19.0402, 1),
            (64.1466, -21.9426, 0), (53.3498, -6.2603, 0), (41.9028, 12.4964, 1), (56.9496, 24.1052, 2),
            (54.6872, 25.2797, 2), (49.6116, 6.1319, 1), (35.8989, 14.5146, 1), (52.3676, 4.9041, 1),
            (41.9981, 21.4254, 1), (59.9139, 10.7522, 1), (52.2297, 21.0122, 1), (38.7223, -9.1393, 0),
            (44.4268, 26.1025, 2), (44.7866, 20.4489, 1), (52.5200, 13.4050, 1), (48.1486, 17.1077, 1),
            (46.0569, 14.5058, 1), (40.4168, -3.7038, 1), (59.3293, 18.0686, 1), (46.9480, 7.4474, 1),
            (51.5074, -0.1278, 0),
        };

        public static bool TryGet(Country country, out CountryConstants constants)
        {
            constants = default(CountryConstants);
            if ((uint)country >= Capitals.Length)
                return false;
            var capital = Capitals[(int)country];
            double diffuseIlluminance = 30000 - 300 * capital.Latitude;
            constants.latitude = (float)(capital.Latitude * Math.PI / 180);
            constants.longitude = (float)(capital.Longitude * Math.PI / 180);
            constants.time_zone = capital.TimeZone;
            constants.min_elevation_angle = (float)(Math.Max(5, Math.Min(18, (90 - capital.Latitude) / 3)) * Math.PI / 180);
            constants.max_azimuth = (float)(Math.PI / 2);
            constants.df_100lx = (float)(100 * 100 / diffuseIlluminance);
            constants.df_300lx = (float)(100 * 300 / diffuseIlluminance);
            constants.df_500lx = (float)(100 * 500 / diffuseIlluminance);
            constants.df_750lx = (float)(100 * 750 / diffuseIlluminance);
            return true;
        }
    }
}
