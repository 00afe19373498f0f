/*
 * Builds the viewport preview for one direct-sunlight sensor. MakePreviewMesh samples 64 sun
 * vectors from the native solar routine. For each pair of consecutive samples above the horizon,
 * it takes the highest sensor.sunlight byte over the time slots between them. RayLengthAndColor
 * maps that byte to a triangle length and colour, and normals of both meshes are rebuilt once all
 * faces are in.
 */
using System.Drawing;

using Rhino.Geometry;

namespace Ultralight
{
    public struct DSPreviewMeshes
    {
        public Mesh Shaded;
        public Mesh Lit;

        public DSPreviewMeshes()
        {
            Shaded = new Mesh();
            Lit = new Mesh();
        }
    }

    public class DsSensorPreview
    {
        private const double MinRayLength = 0.5;
        internal const double MaxRayLength = 1.0;
        private const int MaxDiscVertices = 64;

        private static readonly Color MinColor = Color.FromArgb(154, 159, 166);
        private static readonly Color MaxColor = Color.FromArgb(255, 255, 3);

        /// <summary>
        /// Linear blend by value/255: 0 gives length 0.5 and the grey MinColor, 255 gives length
        /// 1.0 and MaxColor; 128 gives t≈0.502, length≈0.751 and red 154+101×0.502 truncated to
        /// 204.
        /// </summary>
        private static (double, Color) RayLengthAndColor(byte value)
        {
            double t = value / 255.0;
            double length = MinRayLength + (MaxRayLength - MinRayLength) * t;
            Color color = Color.FromArgb(
                (byte)(MinColor.R + (MaxColor.R - MinColor.R) * t),
                (byte)(MinColor.G + (MaxColor.G - MinColor.G) * t),
                (byte)(MinColor.B + (MaxColor.B - MinColor.B) * t));
            return (length, color);
        }

        /// <summary>
        /// A fan of rays from the sensor towards the sun over the day, at most MaxDiscVertices of them,
        /// each as long and as bright as the sunlight the sensor saw then: lit parts in one mesh, shaded in the other.
        /// </summary>
        internal static unsafe DSPreviewMeshes MakePreviewMesh(DsSensor sensor, float latitude, float longitude, int timeZone, ushort day, ushort month, ushort year, float northAngle)
        {
            const uint MillisPerDay = 24 * 3600 * 1000;
            var meshes = new DSPreviewMeshes();
            var origin = new Point3d(sensor.position.x, sensor.position.y, sensor.position.z);
            var sunVectors = new Vector3d[MaxDiscVertices];
            var millis = new uint[MaxDiscVertices];
            for (int i = 0; i < MaxDiscVertices; i++)
            {
                // Samples run evenly from 0 to a full day, since the divisor is 63 and the last
                // sample is 86,400,000 ms; the ulong product is needed because 63 × 86,400,000
                // exceeds the uint range.
                millis[i] = (uint)((ulong)i * MillisPerDay / (MaxDiscVertices - 1));
                Vec3 sun;
                // Any nonzero status from the native call returns both meshes empty.
                if (UltralightBindings.ultralight_solar_vector_for_location_and_date(&sun, latitude, longitude, day, month, year, millis[i], timeZone, northAngle, null, 0) != 0)
                {
                    return meshes;
                }
                sunVectors[i] = new Vector3d(sun.x, sun.y, sun.z);
            }

            for (int i = 0; i + 1 < MaxDiscVertices; i++)
            {
                // A wedge is drawn only when both of its bounding sun vectors are above the
                // horizon.
                if (sunVectors[i].Z <= 0 || sunVectors[i + 1].Z <= 0)
                {
                    continue;
                }

                // The most sunlight any time slot between the two rays saw.
                byte value = 0;
                for (uint slot = millis[i] / DsSensor.SLOT_MILLIS; slot < DsSensor.SLOT_COUNT && slot * DsSensor.SLOT_MILLIS < millis[i + 1]; slot++)
                {
                    value = System.Math.Max(value, sensor.sunlight[slot]);
                }

                var (length, color) = RayLengthAndColor(value);
                Mesh mesh = value > 0 ? meshes.Lit : meshes.Shaded;
                // Each triangle gets its own three vertices and three colours, keeping
                // VertexColors aligned with Vertices and stopping colours from blending into
                // neighbouring wedges.
                int a = mesh.Vertices.Add(origin);
                int b = mesh.Vertices.Add(origin + sunVectors[i] * length);
                int c = mesh.Vertices.Add(origin + sunVectors[i + 1] * length);
                mesh.Faces.AddFace(a, b, c);
                mesh.VertexColors.Add(color);
                mesh.VertexColors.Add(color);
                mesh.VertexColors.Add(color);
            }

            meshes.Shaded.RebuildNormals();
            meshes.Lit.RebuildNormals();
            return meshes;
        }
    }
}
