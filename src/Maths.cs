/*
 * Computes a signed 2D angle: the arccos of the normalized dot product gives its size and the sign
 * of the perp-dot product its direction, counterclockwise positive.
 */
using System;

using Rhino.Geometry;

namespace Ultralight
{
    internal class Maths
    {
        internal static double SignedVectorAngle(Vector2d from, Vector2d to)
        {
            double cosine = from * to / Math.Sqrt(from.SquareLength * to.SquareLength);
            // A zero vector makes the cosine NaN, giving 0; clamping absorbs rounding past ±1.
            double angle = double.IsNaN(cosine) ? 0.0 : Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine)));
            double perpDot = PerpDot(from, to);
            if (perpDot == 0.0)
            {
                return angle;
            }
            return angle * Math.Sign(perpDot);
        }

        internal static double PerpDot(Vector2d a, Vector2d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }
    }
}
