using System.Windows;

namespace Measura.Core;

public enum SnapKind { VectorVertex, VectorEdge, RasterCorner, RasterEdge }

/// Where a click lands after snapping; <see cref="None"/> leaves the raw point alone.
public readonly record struct SnapResult(bool Found, Point Point, SnapKind Kind)
{
    public static SnapResult None => default;
}

/// What the last snap looked at, for the F8 overlay (all in document coordinates).
public sealed class SnapDebug
{
    public Point CenterDoc { get; set; }
    public double RadiusDoc { get; set; }
    public List<Point> StrongPixels { get; } = new();
    public List<(Point A, Point B)> FittedLines { get; } = new();
    public SnapResult Result { get; set; }
}

/// Vector snapping to the page's other measurements first, then the raster lines of the plan.
public sealed class SnapEngine
{
    /// The current page's edge map; null while it is being built (raster snapping pauses).
    public EdgeMap? EdgeMap { get; set; }

    public SnapResult Resolve(Point raw, double radiusDoc, Measurement? exclude,
        IEnumerable<Measurement> measurements, SnapDebug? debug)
    {
        if (debug != null)
        {
            debug.CenterDoc = raw;
            debug.RadiusDoc = radiusDoc;
        }
        var result = Vertex(raw, radiusDoc, exclude, measurements);
        if (!result.Found) result = Edge(raw, radiusDoc, exclude, measurements);
        if (!result.Found && EdgeMap != null) result = RasterSnapper.Snap(EdgeMap, raw, radiusDoc, debug);
        if (debug != null) debug.Result = result;
        return result;
    }

    static SnapResult Vertex(Point raw, double radius, Measurement? exclude, IEnumerable<Measurement> measurements)
    {
        var result = SnapResult.None;
        double best = radius;
        foreach (var m in measurements)
        {
            if (ReferenceEquals(m, exclude)) continue;
            foreach (var p in m.Points)
            {
                double d = (p - raw).Length;
                if (d <= best) (best, result) = (d, new SnapResult(true, p, SnapKind.VectorVertex));
            }
        }
        return result;
    }

    static SnapResult Edge(Point raw, double radius, Measurement? exclude, IEnumerable<Measurement> measurements)
    {
        var result = SnapResult.None;
        double best = radius;
        foreach (var m in measurements)
        {
            if (ReferenceEquals(m, exclude)) continue;
            var pts = m.Points;
            // An area's closing edge (last → first) snaps like any other.
            int edges = m.Kind == MeasurementKind.Area && pts.Count > 2 ? pts.Count : pts.Count - 1;
            for (int i = 0; i < edges; i++)
            {
                var q = Geo.NearestOnSegment(raw, pts[i], pts[(i + 1) % pts.Count]);
                double d = (q - raw).Length;
                if (d <= best) (best, result) = (d, new SnapResult(true, q, SnapKind.VectorEdge));
            }
        }
        return result;
    }
}
