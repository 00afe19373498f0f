// Stand-in for the native Ultralight engine that the plug-in calls through UltralightBindings.
// The engine can't be had here, so this assembly is written from its callers: the same structs,
// enums and entry points, computing every result from its inputs with plain ray tracing.
// This file: the types shared with the callers.
using System.Runtime.InteropServices;

namespace Ultralight
{
    public enum MaterialType : uint
    {
        Lambertian = 0,
        Transparent = 1,
        Translucent = 2,
    }

    public enum SkyType : byte
    {
        SKY_TYPE_CONSTANT_SKY = 0,
        SKY_TYPE_CIE_1 = 1,
        SKY_TYPE_CIE_16 = 16,
    }

    public enum SatisfactionLevel : byte
    {
        Insufficient = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }

    public enum DsSensorBlendFunction : uint
    {
        Min = 0,
        Max = 1,
    }

    // The engine's own order; Germany stands at 26, the callers' default.
    public enum Country : uint
    {
        Austria, Belgium, Bulgaria, Croatia, Cyprus, CzechRepublic, Denmark, Estonia, Finland, France,
        Greece, Hungary, Iceland, Ireland, Italy, Latvia, Lithuania, Luxembourg, Malta, Netherlands,
        NorthMacedonia, Norway, Poland, Portugal, Romania, Serbia, Germany, Slovakia, Slovenia, Spain,
        Sweden, Switzerland, UnitedKingdom,
    }

    public enum UltralightBvhCreateStatus : uint { Ok, Err }
    public enum UltralightBvhDestroyStatus : uint { Ok, Err }
    public enum UltralightComputeDfStatus : uint { Ok, Err }
    public enum UltralightComputeDsStatus : uint { Ok, Err }
    public enum UltralightComputeCameraImageStatus : uint { Ok, Err }
    public enum UltralightBlendDsSensorsStatus : uint { Ok, Err }
    public enum UltralightEvaluateRoomStatus : uint { Ok, Err }
    public enum UltralightSolarVectorStatus : uint { Ok, Err }
    public enum UltralightDsTargetLevelsStatus : uint { Ok, Err }
    public enum UltralightCountryConstantsStatus : uint { Ok, Err }
    public enum UltralightDfGridCreateStatus : uint { Ok, Err, ErrGrid }
    public enum UltralightDfGridMoveDataStatus : uint { Ok, Err }
    public enum UltralightDfGridDestroyStatus : uint { Ok, Err }

    public struct UltralightBvhHandle
    {
        public ulong id;
    }

    public struct UltralightDfGridHandle
    {
        public ulong id;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vec2
    {
        public float x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vec3
    {
        public float x, y, z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsFloat2
    {
        public float x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsFloat3
    {
        public float x, y, z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Material
    {
        public MaterialType ty;
        public float p0, p1, p2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Triangle
    {
        public Vec3 v0, v1, v2;
        public uint material_index;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DfSensor
    {
        public Vec3 position;
        public Vec3 normal;
        public float value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct DsSensor
    {
        // The day in slots of five minutes; each holds the lit share of its slot, 0 to 255.
        public const int SLOT_COUNT = 288;
        public const uint SLOT_MILLIS = 24 * 3600 * 1000 / SLOT_COUNT;

        public DsFloat3 position;
        public DsFloat2 normal_planar;
        public uint millis;
        public SatisfactionLevel satisfaction_level;
        public fixed byte sunlight[SLOT_COUNT];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Camera
    {
        public Vec3 position;
        public Vec3 direction;
        public float film_w, film_h, film_distance;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CountryConstants
    {
        public float latitude, longitude;
        public int time_zone;
        public float min_elevation_angle, max_azimuth;
        public float df_100lx, df_300lx, df_500lx, df_750lx;
    }
}
