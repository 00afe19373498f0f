// Stand-in for the native Ultralight engine (see Types.cs). This file: Daylight Factor sensor grids
// and room evaluation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ultralight
{
    static class DfGrid
    {
        // Closed rings given one after another, each ending on its first point.
        static List<(double X, double Y)[]> Rings(Vec2[] points)
        {
            var rings = new List<(double, double)[]>();
            for (int start = 0; start < points.Length;)
            {
                int end = start + 1;
                while (end < points.Length && !(points[end].x == points[start].x && points[end].y == points[start].y))
                    end++;
                rings.Add(points.Skip(start).Take(Math.Min(end, points.Length - 1) - start + 1).Select(p => ((double)p.x, (double)p.y)).ToArray());
                start = end + 1;
            }
            return rings;
        }

        static IEnumerable<((double X, double Y) A, (double X, double Y) B)> Edges(List<(double X, double Y)[]> rings) =>
            rings.SelectMany(r => r.Select((p, i) => (p, r[(i + 1) % r.Length])));

        // Even-odd rule over the edges of every ring.
        static bool Inside(List<(double X, double Y)[]> rings, double x, double y)
        {
            bool inside = false;
            foreach (var (a, b) in Edges(rings))
                if ((a.Y > y) != (b.Y > y) && x < a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                    inside = !inside;
            return inside;
        }

        static double DistanceToBoundary(List<(double X, double Y)[]> rings, double x, double y)
        {
            double best = double.MaxValue;
            foreach (var (a, b) in Edges(rings))
            {
                double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
                double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / length));
                best = Math.Min(best, Math.Sqrt(Math.Pow(a.X + t * dx - x, 2) + Math.Pow(a.Y + t * dy - y, 2)));
            }
            return best;
        }

        // Cell centres along one grid axis: a single centre when the room is narrower than the
        // threshold, else cells of about the nominal size inside the distance margin.
        static (double[] Centres, double Size, bool Narrow) Axis(double min, double max, double distance, double cell, double dimensionThreshold)
        {
            if (max - min < dimensionThreshold)
                return (new[] { (min + max) / 2 }, max - min, true);
            double span = max - min - 2 * distance;
            if (span <= 0)
                return (new double[0], 0, false);
            int count = (int)Math.Ceiling(span / cell - 1e-9);
            double size = span / count;
            return (Enumerable.Range(0, count).Select(i => min + distance + (i + 0.5) * size).ToArray(), size, false);
        }

        // Sensor grid turned by the rotation (counter-clockwise from world Y); cells sized after EN 12464-1's
        // p = 0.2 * 5^log10(d) for the room's longer dimension d, divided by the density factor.
        public static string Create(Vec2[] bounds, double distance, double density, double rotation, double dimensionThreshold, out Vec2 cellSize, out Vec2[] sensors, out bool zeroArea)
        {
            cellSize = default(Vec2);
            sensors = new Vec2[0];
            zeroArea = false;
            if (density <= 0)
                return "The density factor must be positive.";
            var rings = Rings(bounds);
            double area = rings.Sum(r => Math.Abs(r.Select((p, i) => p.X * r[(i + 1) % r.Length].Y - r[(i + 1) % r.Length].X * p.Y).Sum()) / 2);
            if (area < 1e-9)
            {
                zeroArea = true;
                return "The boundaries enclose no area.";
            }
            double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
            var local = rings.SelectMany(r => r).Select(p => (U: p.X * cos + p.Y * sin, V: -p.X * sin + p.Y * cos)).ToList();
            double u0 = local.Min(p => p.U), u1 = local.Max(p => p.U), v0 = local.Min(p => p.V), v1 = local.Max(p => p.V);
            double cell = 0.2 * Math.Pow(5, Math.Log10(Math.Max(u1 - u0, v1 - v0))) / density;
            var us = Axis(u0, u1, distance, cell, dimensionThreshold);
            var vs = Axis(v0, v1, distance, cell, dimensionThreshold);
            var points = new List<Vec2>();
            foreach (double v in vs.Centres)
            {
                foreach (double u in us.Centres)
                {
                    double x = u * cos - v * sin, y = u * sin + v * cos;
                    if (!Inside(rings, x, y))
                        continue;
                    if (!us.Narrow && !vs.Narrow && DistanceToBoundary(rings, x, y) < distance - 1e-6)
                        continue;
                    points.Add(new Vec2 { x = (float)x, y = (float)y });
                }
            }
            cellSize = new Vec2 { x = (float)us.Size, y = (float)vs.Size };
            sensors = points.ToArray();
            return null;
        }

        // Median and 5th percentile of the values against the thresholds, as the callers state them.
        public static SatisfactionLevel Evaluate(float[] values, float df100, float df300, float df500, float df750)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            double Percentile(double p)
            {
                double position = p * (sorted.Length - 1);
                int low = (int)Math.Floor(position), high = Math.Min(low + 1, sorted.Length - 1);
                return sorted[low] + (sorted[high] - sorted[low]) * (position - low);
            }
            double median = Percentile(0.5), fifth = Percentile(0.05);
            if (median >= df750 && fifth >= df300)
                return SatisfactionLevel.High;
            if (median >= df500 && fifth >= df300)
                return SatisfactionLevel.Medium;
            if (median >= df300 && fifth >= df100)
                return SatisfactionLevel.Low;
            return SatisfactionLevel.Insufficient;
        }
    }
}
