using System.Windows;

namespace Measura.Core;

/// Plane geometry in document pixels.
public static class Geo
{
    /// Shoelace area of the polygon (closing edge implied), always positive.
    public static double PolygonAreaPx(IReadOnlyList<Point> pts)
    {
        int n = pts.Count;
        if (n < 3) return 0;
        double twice = 0;
        for (int i = 0; i < n; i++)
        {
            Point a = pts[i], b = pts[(i + 1) % n];
            twice += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(twice) / 2;
    }

    /// Sum of the segment lengths (open chain, no closing edge).
    public static double PolylineLengthPx(IReadOnlyList<Point> pts)
    {
        double len = 0;
        for (int i = 1; i < pts.Count; i++)
            len += (pts[i] - pts[i - 1]).Length;
        return len;
    }

    /// Area centroid of the polygon; the vertex mean when it has no area (a line, a point).
    public static Point Centroid(IReadOnlyList<Point> pts)
    {
        int n = pts.Count;
        if (n == 0) return new Point();
        // Relative to the first vertex, so far-from-origin pages keep their precision.
        Point o = pts[0];
        double twiceArea = 0, cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            double ax = pts[i].X - o.X, ay = pts[i].Y - o.Y;
            double bx = pts[(i + 1) % n].X - o.X, by = pts[(i + 1) % n].Y - o.Y;
            double cross = ax * by - bx * ay;
            twiceArea += cross;
            cx += (ax + bx) * cross;
            cy += (ay + by) * cross;
        }
        if (Math.Abs(twiceArea) < 1e-9)
        {
            double mx = 0, my = 0;
            foreach (var p in pts) { mx += p.X; my += p.Y; }
            return new Point(mx / n, my / n);
        }
        return new Point(o.X + cx / (3 * twiceArea), o.Y + cy / (3 * twiceArea));
    }

    /// Even-odd rule: a ray to the right crosses the boundary an odd number of times.
    public static bool PointInPolygon(Point p, IReadOnlyList<Point> poly)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Point a = poly[i], b = poly[j];
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// Shortest distance from p to the chain; a single point is the distance to it,
    /// an empty chain is infinitely far (never hit).
    public static double DistanceToPolyline(Point p, IReadOnlyList<Point> pts)
    {
        if (pts.Count == 0) return double.PositiveInfinity;
        if (pts.Count == 1) return (p - pts[0]).Length;
        double best = double.PositiveInfinity;
        for (int i = 1; i < pts.Count; i++)
            best = Math.Min(best, DistanceToSegment(p, pts[i - 1], pts[i]));
        return best;
    }

    private static double DistanceToSegment(Point p, Point a, Point b) => (p - NearestOnSegment(p, a, b)).Length;

    /// The point of segment ab closest to p (edge hits and vector edge snapping).
    internal static Point NearestOnSegment(Point p, Point a, Point b)
    {
        Vector ab = b - a;
        double len2 = ab.LengthSquared;
        if (len2 < 1e-18) return a;
        double t = Math.Clamp(Vector.Multiply(p - a, ab) / len2, 0, 1);
        return a + t * ab;
    }

    /// Douglas–Peucker: drops the vertices within tolerance of the simplified chain; keeps both ends.
    public static List<Point> Simplify(IReadOnlyList<Point> pts, double tolerance)
    {
        int n = pts.Count;
        if (n < 3) return new List<Point>(pts);
        var keep = new bool[n];
        keep[0] = keep[n - 1] = true;
        var spans = new Stack<(int First, int Last)>();
        spans.Push((0, n - 1));
        while (spans.Count > 0)
        {
            var (first, last) = spans.Pop();
            double maxDist = 0;
            int index = -1;
            for (int i = first + 1; i < last; i++)
            {
                double d = DistanceToSegment(pts[i], pts[first], pts[last]);
                if (d > maxDist) { maxDist = d; index = i; }
            }
            if (index >= 0 && maxDist > tolerance)
            {
                keep[index] = true;
                spans.Push((first, index));
                spans.Push((index, last));
            }
        }
        var result = new List<Point>();
        for (int i = 0; i < n; i++)
            if (keep[i]) result.Add(pts[i]);
        return result;
    }

    /// Rotates p about anchor to the nearest multiple of stepDegrees, keeping its distance (Shift-drawing).
    public static Point SnapAngle(Point anchor, Point p, double stepDegrees)
    {
        Vector v = p - anchor;
        double len = v.Length;
        if (len < 1e-12) return p;
        double step = stepDegrees * Math.PI / 180;
        double angle = Math.Round(Math.Atan2(v.Y, v.X) / step) * step;
        return new Point(anchor.X + len * Math.Cos(angle), anchor.Y + len * Math.Sin(angle));
    }
}
