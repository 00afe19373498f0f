using System.Drawing;

namespace Ultralight
{
    public class DsSensorPreview
    {
        private const double MinRayLength = 0.5;
        internal const double MaxRayLength = 1.0;
        private const int MaxDiscVertices = 64;

        private static readonly Color MinColor = Color.FromArgb(154, 159, 166);
        private static readonly Color MaxColor = Color.FromArgb(255, 255, 3);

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
    }
}
