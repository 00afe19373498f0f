// Stand-in for the native Ultralight engine (see Types.cs). This file: the entry points, as the
// callers use them. Each returns a status and, when it fails, writes a NUL-terminated message into
// the error buffer (which may be null).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ultralight
{
    public static unsafe class UltralightBindings
    {
        const uint MillisPerDay = 24 * 3600 * 1000;
        const uint TargetLow = 5400000, TargetMedium = 10800000, TargetHigh = 14400000;

        static readonly Dictionary<ulong, Scene> Scenes = new Dictionary<ulong, Scene>();
        static readonly Dictionary<ulong, Vec2[]> Grids = new Dictionary<ulong, Vec2[]>();
        static ulong s_nextHandle;

        static ulong Register<T>(Dictionary<ulong, T> table, T value)
        {
            lock (table)
            {
                table.Add(++s_nextHandle, value);
                return s_nextHandle;
            }
        }

        static bool Find<T>(Dictionary<ulong, T> table, ulong handle, out T value)
        {
            lock (table)
                return table.TryGetValue(handle, out value);
        }

        static bool Remove<T>(Dictionary<ulong, T> table, ulong handle, byte* error, nuint errorLength)
        {
            lock (table)
            {
                if (table.Remove(handle))
                    return true;
            }
            return Fail(error, errorLength, "Unknown handle.");
        }

        static bool Fail(byte* error, nuint errorLength, string message)
        {
            if (error == null || errorLength == 0)
                return false;
            var bytes = Encoding.UTF8.GetBytes(message);
            int count = (int)Math.Min((ulong)bytes.Length, (ulong)errorLength - 1);
            for (int i = 0; i < count; i++)
                error[i] = bytes[i];
            error[count] = 0;
            return false;
        }

        static T[] Copy<T>(T* items, nuint count) where T : unmanaged
        {
            var array = new T[(int)count];
            for (int i = 0; i < array.Length; i++)
                array[i] = items[i];
            return array;
        }

        // The scene and materials of a call, checked against each other.
        static bool Lookup(UltralightBvhHandle bvh, Material* materials, nuint materialCount, byte* error, nuint errorLength, out Scene scene, out Material[] materialArray)
        {
            materialArray = Copy(materials, materialCount);
            if (!Find(Scenes, bvh.id, out scene))
                return Fail(error, errorLength, "Unknown BVH handle.");
            if (scene.TriangleCount > 0 && scene.MaxMaterialIndex >= materialCount)
                return Fail(error, errorLength, "A triangle refers to a material that was not given.");
            return true;
        }

        public static UltralightBvhCreateStatus ultralight_bvh_create(UltralightBvhHandle* bvh, Triangle* triangles, nuint triangleCount, byte* error, nuint errorLength)
        {
            if (bvh == null || (triangles == null && triangleCount > 0))
            {
                Fail(error, errorLength, "Null pointer.");
                return UltralightBvhCreateStatus.Err;
            }
            bvh->id = Register(Scenes, new Scene(Copy(triangles, triangleCount)));
            return UltralightBvhCreateStatus.Ok;
        }

        public static UltralightBvhDestroyStatus ultralight_bvh_destroy(UltralightBvhHandle bvh, byte* error, nuint errorLength)
        {
            return Remove(Scenes, bvh.id, error, errorLength) ? UltralightBvhDestroyStatus.Ok : UltralightBvhDestroyStatus.Err;
        }

        static SatisfactionLevel Level(uint millis) =>
            millis >= TargetHigh ? SatisfactionLevel.High :
            millis >= TargetMedium ? SatisfactionLevel.Medium :
            millis >= TargetLow ? SatisfactionLevel.Low : SatisfactionLevel.Insufficient;

        // Daylight Factor in percent: illuminance from the hemisphere about the normal (the mean
        // spherical illuminance when the normal is zero) over that of an unobstructed horizontal plane.
        public static UltralightComputeDfStatus ultralight_compute_df(UltralightBvhHandle bvh, Material* materials, nuint materialCount, DfSensor* sensors, nuint sensorCount, uint rayCount, uint bounceCount, SkyType skyType, byte* error, nuint errorLength)
        {
            if (!Enum.IsDefined(typeof(SkyType), skyType) || rayCount == 0)
            {
                Fail(error, errorLength, "Invalid sky type or ray count.");
                return UltralightComputeDfStatus.Err;
            }
            if (!Lookup(bvh, materials, materialCount, error, errorLength, out var scene, out var materialArray))
                return UltralightComputeDfStatus.Err;
            double horizontal = Sky.HorizontalIlluminance(skyType);
            for (int i = 0; i < (int)sensorCount; i++)
            {
                var position = new V3(sensors[i].position);
                var normal = new V3(sensors[i].normal);
                bool sphere = normal.Length == 0;
                var tracer = new PathTracer(scene, materialArray, skyType, bounceCount, i * 7919 + 1);
                double sum = 0;
                for (uint k = 0; k < rayCount; k++)
                {
                    // A Fibonacci lattice: evenly spread, cosine-weighted about the normal or uniform over the sphere.
                    double u1 = (k + 0.5) / rayCount, u2 = k * 0.6180339887498949 % 1.0;
                    double z = 1 - 2 * u1, r = Math.Sqrt(Math.Max(0, 1 - z * z));
                    var direction = sphere ? new V3(r * Math.Cos(2 * Math.PI * u2), r * Math.Sin(2 * Math.PI * u2), z) : PathTracer.CosineDirection(normal.Unit, u1, u2);
                    sum += tracer.Radiance(position, direction);
                }
                sensors[i].value = (float)(100 * Math.PI * sum / rayCount / horizontal);
            }
            return UltralightComputeDfStatus.Ok;
        }

        // A pinhole camera; each pixel packs its grey level as r in the lowest byte, then g, b and a.
        public static UltralightComputeCameraImageStatus ultralight_compute_camera_image(UltralightBvhHandle bvh, Material* materials, nuint materialCount, Camera* camera, uint* image, ushort width, ushort height, ushort raysPerPixel, ushort bounceCount, SkyType skyType, byte* error, nuint errorLength)
        {
            if (camera == null || image == null || width == 0 || height == 0 || raysPerPixel == 0 || !Enum.IsDefined(typeof(SkyType), skyType))
            {
                Fail(error, errorLength, "Invalid camera, image or sky.");
                return UltralightComputeCameraImageStatus.Err;
            }
            if (!Lookup(bvh, materials, materialCount, error, errorLength, out var scene, out var materialArray))
                return UltralightComputeCameraImageStatus.Err;
            var forward = new V3(camera->direction);
            if (forward.Length == 0)
            {
                Fail(error, errorLength, "The camera direction is zero.");
                return UltralightComputeCameraImageStatus.Err;
            }
            forward = forward.Unit;
            var right = V3.Cross(forward, new V3(0, 0, 1));
            right = right.Length < 1e-9 ? V3.Cross(forward, new V3(0, 1, 0)).Unit : right.Unit;
            var up = V3.Cross(right, forward);
            var origin = new V3(camera->position);
            double average = Sky.HorizontalIlluminance(skyType) / Math.PI;
            for (int y = 0; y < height; y++)
            {
                var tracer = new PathTracer(scene, materialArray, skyType, bounceCount, y + 1);
                var jitter = new Random(y);
                for (int x = 0; x < width; x++)
                {
                    double sum = 0;
                    for (int k = 0; k < raysPerPixel; k++)
                    {
                        double sx = ((x + jitter.NextDouble()) / width - 0.5) * camera->film_w;
                        double sy = (0.5 - (y + jitter.NextDouble()) / height) * camera->film_h * height / width;
                        sum += tracer.Radiance(origin, (forward * camera->film_distance + right * sx + up * sy).Unit);
                    }
                    uint grey = (uint)Math.Round(255 * Math.Pow(Math.Min(1, sum / raysPerPixel / average), 1 / 2.2));
                    image[y * width + x] = grey | grey << 8 | grey << 16 | 0xFF000000u;
                }
            }
            return UltralightComputeCameraImageStatus.Ok;
        }

        // Sun positions spread over the day; each counts when the sun stands above the minimum elevation,
        // in front of the window (when the sensor has a normal) and no opaque triangle is in the way.
        public static UltralightComputeDsStatus ultralight_compute_ds(UltralightBvhHandle bvh, Material* materials, nuint materialCount, DsSensor* sensors, nuint sensorCount, float latitude, float longitude, float minElevationAngle, ushort day, ushort month, ushort year, ushort rayCount, int timeZone, float northAngle, byte* error, nuint errorLength)
        {
            if (rayCount == 0)
            {
                Fail(error, errorLength, "The ray count must be positive.");
                return UltralightComputeDsStatus.Err;
            }
            if (!Lookup(bvh, materials, materialCount, error, errorLength, out var scene, out var materialArray))
                return UltralightComputeDsStatus.Err;
            double step = (double)MillisPerDay / rayCount;
            var suns = new V3[rayCount];
            for (int k = 0; k < rayCount; k++)
            {
                if (!Sun.Vector(latitude, longitude, day, month, year, (k + 0.5) * step, timeZone, northAngle, out suns[k]))
                {
                    Fail(error, errorLength, "Invalid date.");
                    return UltralightComputeDsStatus.Err;
                }
            }
            double minZ = Math.Sin(minElevationAngle);
            Func<int, bool> opaque = t => materialArray[scene.MaterialIndex(t)].ty == MaterialType.Lambertian;
            for (int i = 0; i < (int)sensorCount; i++)
            {
                var sensor = sensors + i;
                var position = new V3(sensor->position.x, sensor->position.y, sensor->position.z);
                double nx = sensor->normal_planar.x, ny = sensor->normal_planar.y;
                var litTime = new double[DsSensor.SLOT_COUNT];
                int lit = 0;
                for (int k = 0; k < rayCount; k++)
                {
                    var sun = suns[k];
                    if (sun.Z <= minZ || ((nx != 0 || ny != 0) && sun.X * nx + sun.Y * ny <= 0) || scene.Intersect(position, sun, opaque, out _) >= 0)
                        continue;
                    lit++;
                    double start = k * step, end = start + step;
                    for (int s = (int)(start / DsSensor.SLOT_MILLIS); s < DsSensor.SLOT_COUNT && s * (double)DsSensor.SLOT_MILLIS < end; s++)
                        litTime[s] += Math.Min(end, (s + 1.0) * DsSensor.SLOT_MILLIS) - Math.Max(start, s * (double)DsSensor.SLOT_MILLIS);
                }
                for (int s = 0; s < DsSensor.SLOT_COUNT; s++)
                    sensor->sunlight[s] = (byte)Math.Round(255 * Math.Min(1, litTime[s] / DsSensor.SLOT_MILLIS));
                sensor->millis = (uint)Math.Round(lit * step);
                sensor->satisfaction_level = Level(sensor->millis);
            }
            return UltralightComputeDsStatus.Ok;
        }

        // Per slot the least or most sunlight of the sensors, at the centre of their bounding box.
        public static UltralightBlendDsSensorsStatus ultralight_blend_ds_sensors(DsSensor* sensors, nuint sensorCount, DsSensor* result, DsSensorBlendFunction function, byte* error, nuint errorLength)
        {
            if (sensors == null || result == null || sensorCount == 0 || !Enum.IsDefined(typeof(DsSensorBlendFunction), function))
            {
                Fail(error, errorLength, "Nothing to blend or an invalid blend function.");
                return UltralightBlendDsSensorsStatus.Err;
            }
            var blended = default(DsSensor);
            var min = new V3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = -min;
            double nx = 0, ny = 0;
            for (int i = 0; i < (int)sensorCount; i++)
            {
                var p = new V3(sensors[i].position.x, sensors[i].position.y, sensors[i].position.z);
                min = V3.Min(min, p);
                max = V3.Max(max, p);
                nx += sensors[i].normal_planar.x;
                ny += sensors[i].normal_planar.y;
            }
            double length = Math.Sqrt(nx * nx + ny * ny);
            var centre = (min + max) / 2;
            blended.position = new DsFloat3 { x = (float)centre.X, y = (float)centre.Y, z = (float)centre.Z };
            blended.normal_planar = length > 0 ? new DsFloat2 { x = (float)(nx / length), y = (float)(ny / length) } : default(DsFloat2);
            double millis = 0;
            for (int s = 0; s < DsSensor.SLOT_COUNT; s++)
            {
                byte value = (sensors + 0)->sunlight[s];
                for (int i = 1; i < (int)sensorCount; i++)
                    value = function == DsSensorBlendFunction.Min ? Math.Min(value, (sensors + i)->sunlight[s]) : Math.Max(value, (sensors + i)->sunlight[s]);
                blended.sunlight[s] = value;
                millis += value / 255.0 * DsSensor.SLOT_MILLIS;
            }
            blended.millis = (uint)Math.Round(millis);
            blended.satisfaction_level = Level(blended.millis);
            *result = blended;
            return UltralightBlendDsSensorsStatus.Ok;
        }

        public static UltralightSolarVectorStatus ultralight_solar_vector_for_location_and_date(Vec3* vector, float latitude, float longitude, ushort day, ushort month, ushort year, uint millis, int timeZone, float northAngle, byte* error, nuint errorLength)
        {
            if (vector == null || !Sun.Vector(latitude, longitude, day, month, year, millis, timeZone, northAngle, out var sun))
            {
                Fail(error, errorLength, "Invalid date.");
                return UltralightSolarVectorStatus.Err;
            }
            *vector = new Vec3 { x = (float)sun.X, y = (float)sun.Y, z = (float)sun.Z };
            return UltralightSolarVectorStatus.Ok;
        }

        // EN 17037's 1.5 h, 3 h and 4 h of direct sunlight, in milliseconds.
        public static UltralightDsTargetLevelsStatus ultralight_ds_target_levels(uint* low, uint* medium, uint* high)
        {
            if (low == null || medium == null || high == null)
                return UltralightDsTargetLevelsStatus.Err;
            *low = TargetLow;
            *medium = TargetMedium;
            *high = TargetHigh;
            return UltralightDsTargetLevelsStatus.Ok;
        }

        public static UltralightCountryConstantsStatus ultralight_country_constants(Country country, CountryConstants* constants)
        {
            if (constants == null || !Countries.TryGet(country, out var value))
                return UltralightCountryConstantsStatus.Err;
            *constants = value;
            return UltralightCountryConstantsStatus.Ok;
        }

        public static UltralightDfGridCreateStatus ultralight_df_grid_create(UltralightDfGridHandle* grid, Vec2* cellSize, nuint* sensorCount, Vec2* bounds, nuint boundsCount, float distanceThreshold, float densityFactor, float rotation, float dimensionThreshold, byte* error, nuint errorLength)
        {
            *sensorCount = 0;
            string message = DfGrid.Create(Copy(bounds, boundsCount), distanceThreshold, densityFactor, rotation, dimensionThreshold, out var size, out var sensors, out bool zeroArea);
            if (message != null)
            {
                Fail(error, errorLength, message);
                return zeroArea ? UltralightDfGridCreateStatus.ErrGrid : UltralightDfGridCreateStatus.Err;
            }
            grid->id = Register(Grids, sensors);
            *cellSize = size;
            *sensorCount = (nuint)sensors.Length;
            return UltralightDfGridCreateStatus.Ok;
        }

        public static UltralightDfGridMoveDataStatus ultralight_df_grid_move_data(UltralightDfGridHandle grid, Vec2* sensors, nuint sensorCount, byte* error, nuint errorLength)
        {
            if (!Find(Grids, grid.id, out var points) || (ulong)points.Length != sensorCount)
            {
                Fail(error, errorLength, "Unknown grid handle or wrong sensor count.");
                return UltralightDfGridMoveDataStatus.Err;
            }
            for (int i = 0; i < points.Length; i++)
                sensors[i] = points[i];
            return UltralightDfGridMoveDataStatus.Ok;
        }

        public static UltralightDfGridDestroyStatus ultralight_df_grid_destroy(UltralightDfGridHandle grid, byte* error, nuint errorLength)
        {
            return Remove(Grids, grid.id, error, errorLength) ? UltralightDfGridDestroyStatus.Ok : UltralightDfGridDestroyStatus.Err;
        }

        public static UltralightEvaluateRoomStatus ultralight_evaluate_df_room(float* values, nuint valueCount, float df100, float df300, float df500, float df750, SatisfactionLevel* level, byte* error, nuint errorLength)
        {
            if (values == null || level == null || valueCount == 0)
            {
                Fail(error, errorLength, "No values to evaluate.");
                return UltralightEvaluateRoomStatus.Err;
            }
            *level = DfGrid.Evaluate(Copy(values, valueCount), df100, df300, df500, df750);
            return UltralightEvaluateRoomStatus.Ok;
        }
    }
}
