using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Measura.Windows;

/// Draws every measurement plus the in-progress draft. Sits on the
/// canvas, above the page. Uses document-pixel coordinates with the
/// surface's LayoutTransform applied from the parent.
///
/// Editing note: anything that moves a measurement must recalc
/// <see cref="Measurement.Points"/> + value text and call
/// <see cref="Invalidate"/>.
public sealed class MeasureOverlay : FrameworkElement
{
    /// <summary>
    /// All sizes below are screen pixels. They are divided by Scale at draw time so they keep the
    /// same on-screen size at any zoom.
    /// </summary>
    private const double StrokePx = 2.5;
    private const double SelectedStrokePx = 4.0;
    private const double HandlePx = 9;
    private const double GhostHandlePx = 7;
    private const double DraftHandlePx = 8;
    private const double FirstVertexRingPx = 14;
    private const double LabelFontPx = 12.5;
    private const double SmallLabelFontPx = 10;
    private const double MarkPx = 16;

    private readonly Typeface _typeface = new("Segoe UI");

    public IEnumerable<Measurement>? Items { get; set; }
    public bool ShowNames { get; set; }

    // Draft preview — null Kind means no draft is in flight.
    public MeasurementKind? DraftKind { get; set; }
    public IReadOnlyList<Point>? DraftPoints { get; set; }
    public Point? CursorDoc { get; set; }
    public bool DraftClosable { get; set; }

    // Counts
    public IEnumerable<CountMark>? Marks { get; set; }
    public Func<Guid, CountCategory?>? CategoryOf { get; set; }
    public CountMark? SelectedMark { get; set; }

    /// <summary>
    /// This must match the zoom the parent's LayoutTransform applies, or every divided-by-Scale
    /// size will be wrong on screen.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    /// Currently active snap target (drawn as a magnetic indicator).
    public SnapResult ActiveSnap { get; set; } = SnapResult.None;
    public SnapDebug? Debug { get; set; }

    public void Invalidate() => InvalidateVisual();

    /// <summary>
    /// Magnetic-snap indicator — one glyph per snap kind, sized for
    /// the current zoom so it stays a constant on-screen size.
    /// </summary>
    private static void DrawSnapIndicator(DrawingContext dc, SnapResult snap, double s)
    {
        // For every kind, the wider translucent-white halo is drawn first and the coloured pen on
        // top, so the glyph reads on both dark and light plan content.
        bool vector = snap.Kind is SnapKind.VectorVertex or SnapKind.VectorEdge;
        var color = vector ? Color.FromRgb(0xF0, 0x52, 0x00) : Color.FromRgb(0x02, 0x8C, 0x59);
        double size = 11 / s;
        var pen = new Pen(new SolidColorBrush(color), 2.2 / s);
        var halo = new Pen(new SolidColorBrush(Color.FromArgb(0xB4, 255, 255, 255)), 4 / s);
        var c = snap.Point;
        double r = size / 2;
        switch (snap.Kind)
        {
            case SnapKind.VectorVertex:
                dc.DrawEllipse(null, halo, c, r, r);
                dc.DrawEllipse(null, pen, c, r, r);
                break;
            case SnapKind.VectorEdge:
                var rect = new Rect(c.X - r, c.Y - r, size, size);
                dc.DrawRectangle(null, halo, rect);
                dc.DrawRectangle(null, pen, rect);
                break;
            case SnapKind.RasterCorner:
                var diamond = Diamond(c, r * 1.25);
                dc.DrawGeometry(null, halo, diamond);
                dc.DrawGeometry(null, pen, diamond);
                break;
            case SnapKind.RasterEdge:
                dc.DrawLine(halo, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
                dc.DrawLine(halo, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
                dc.DrawLine(pen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
                dc.DrawLine(pen, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
                break;
        }
    }

    private static Geometry Diamond(Point c, double r) => Polygon(new Point(c.X, c.Y - r),
        new Point(c.X + r, c.Y), new Point(c.X, c.Y + r), new Point(c.X - r, c.Y));

    /// <summary>Debug view: the candidate disc, every strong pixel (red),
    /// the fitted line segments (green), and the resulting snap (magenta).</summary>
    private static void DrawSnapDebug(DrawingContext dc, SnapDebug d, double s)
    {
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF)), 1 / s),
            d.CenterDoc, d.RadiusDoc, d.RadiusDoc);
        var strongBrush = new SolidColorBrush(Color.FromArgb(0x96, 0xE5, 0x10, 0x10));
        double dot = 1.4 / s;
        foreach (var px in d.StrongPixels)
            dc.DrawEllipse(strongBrush, null, px, dot, dot);
        var linePen = new Pen(new SolidColorBrush(Color.FromRgb(0x10, 0xC0, 0x30)), 1.8 / s);
        foreach (var (a, b) in d.FittedLines)
            dc.DrawLine(linePen, a, b);
        if (d.Result.Found)
        {
            double r = 4 / s;
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xE0, 0x10, 0xB0)), null,
                d.Result.Point, r, r);
        }
    }

    private void DrawMarks(DrawingContext dc, double s)
    {
        // Both are required; without CategoryOf no mark can be resolved, so nothing is drawn.
        if (Marks == null || CategoryOf == null) return;
        double size = MarkPx / s;
        foreach (var m in Marks)
        {
            var cat = CategoryOf(m.CategoryId);
            if (cat == null || !cat.IsVisible) continue;   // hidden category → not drawn
            var color = cat.EffectiveColor;
            // Selection is matched by reference, so a different instance equal to SelectedMark is
            // not highlighted.
            DrawSymbol(dc, m.Point, cat.Symbol, color, size, ReferenceEquals(m, SelectedMark), s);
        }
    }

    private static void DrawSymbol(DrawingContext dc, Point c, CountSymbol symbol,
        Color color, double size, bool selected, double s)
    {
        double r = size / 2;
        var fill = new SolidColorBrush(color);
        // The ring is 14% of the symbol size, floored at 0.01 so the pen never has zero or
        // negative thickness.
        var ring = new Pen(new SolidColorBrush(System.Windows.Media.Colors.White),
            Math.Max(size * 0.14, 0.01));
        if (selected)
        {
            // The selection ring sits at 1.8× the radius: a 4 px white pen first, then a 2 px pen
            // in the category colour over it.
            double hr = r * 1.8;
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(System.Windows.Media.Colors.White), 4 / s),
                c, hr, hr);
            dc.DrawEllipse(null, new Pen(fill, 2 / s), c, hr, hr);
        }
        switch (symbol)
        {
            case CountSymbol.Dot:
                dc.DrawEllipse(fill, ring, c, r, r);
                break;
            case CountSymbol.Square:
                dc.DrawRectangle(fill, ring, new Rect(c.X - r, c.Y - r, size, size));
                break;
            case CountSymbol.Triangle:
                dc.DrawGeometry(fill, ring, Polygon(new Point(c.X, c.Y - r),
                    new Point(c.X + r, c.Y + r * 0.85), new Point(c.X - r, c.Y + r * 0.85)));
                break;
            case CountSymbol.Diamond:
                dc.DrawGeometry(fill, ring, Polygon(new Point(c.X, c.Y - r),
                    new Point(c.X + r, c.Y), new Point(c.X, c.Y + r), new Point(c.X - r, c.Y)));
                break;
            case CountSymbol.Cross:
                double arm = size * 0.3;
                // The white pen is wider than the coloured arm by 0.18× size and is drawn first,
                // so a white outline shows around the coloured cross.
                var crossWhite = new Pen(new SolidColorBrush(System.Windows.Media.Colors.White), arm + size * 0.18)
                { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
                var cross = new Pen(fill, arm) { StartLineCap = System.Windows.Media.PenLineCap.Round,
                    EndLineCap = System.Windows.Media.PenLineCap.Round };
                dc.DrawLine(crossWhite, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
                dc.DrawLine(crossWhite, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
                dc.DrawLine(cross, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
                dc.DrawLine(cross, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
                break;
        }
    }

    /// <summary>
    /// Needs at least one point, because pts[0] is read unconditionally. The figure is always
    /// closed and filled, and the geometry is frozen.
    /// </summary>
    private static Geometry Polygon(params Point[] pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
            for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Clamped so a zero Scale cannot divide by zero. At Scale 2, the 2.5 px stroke becomes
        // 1.25 document units, which is 2.5 px again after the zoom.
        double s = Math.Max(Scale, 1e-9);
        double stroke = StrokePx / s;
        double selStroke = SelectedStrokePx / s;

        // Drawing order sets stacking: measurements, then count marks, then the draft, then debug,
        // then the snap indicator on top of everything.
        if (Items != null)
        {
            foreach (var m in Items)
                DrawMeasurement(dc, m, s, m.IsSelected ? selStroke : stroke);
        }

        DrawMarks(dc, s);
        DrawDraft(dc, s, stroke);

        if (Debug != null) DrawSnapDebug(dc, Debug, s);

        if (ActiveSnap.Found)
            DrawSnapIndicator(dc, ActiveSnap, s);
    }

    private void DrawMeasurement(DrawingContext dc, Measurement m, double s, double strokeThickness)
    {
        // DrawShape reads Points[0], so empty measurements must stop here.
        if (m.Points.Count == 0) return;
        var color = m.EffectiveColor;

        // The dash style comes from m.LineStyle when the kind is Linear.
        var pen = new Pen(new SolidColorBrush(color), strokeThickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        // WPF dash lengths are multiples of pen thickness, so 4-on/3-off scales with the stroke.
        // Only Linear measurements honour LineStyle.
        if (m.Kind == MeasurementKind.Linear && m.LineStyle == LineStyle.Dashed)
        {
            pen.DashStyle = new DashStyle(new[] { 4.0, 3 }, 0);
            pen.DashCap = PenLineCap.Flat;
        }

        // Selection halo behind the shape.
        if (m.IsSelected)
        {
            // The halo is drawn before the shape and is 4 screen px wider, so about 2 px of white
            // shows on each side of the stroke.
            var halo = new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                               strokeThickness + (4 / s));
            DrawShape(dc, m, fill: null, pen: halo);
        }

        // Shape — line or polygon, optionally filled.
        if (m.Kind == MeasurementKind.Area)
        {
            // Alpha 56/255 gives roughly a 22% tint of the measurement colour.
            var fill = m.Fill
                ? new SolidColorBrush(Color.FromArgb(56, color.R, color.G, color.B))
                : null;
            DrawShape(dc, m, fill, pen);
        }
        else
        {
            DrawShape(dc, m, fill: null, pen: pen);
        }

        // Vertex handles + midpoint ghosts when selected.
        if (m.IsSelected)
        {
            double r = HandlePx / s;
            double gr = GhostHandlePx / s;

            foreach (var p in m.Points)
                DrawHandle(dc, p, r, color);

            int n = m.Points.Count;
            // A closed area with at least 3 points also gets a midpoint on the closing edge; the
            // modulo wraps the last vertex back to the first. With 4 points an area gets 4 ghosts
            // and a line gets 3; a single point gets none.
            int segs = m.Kind == MeasurementKind.Area && n >= 3 ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Point a = m.Points[i], b = m.Points[(i + 1) % n];
                var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                DrawGhostHandle(dc, mid, gr, color);
            }
        }

        // Label at centroid for areas.
        if (m.Kind == MeasurementKind.Area)
        {
            string areaText = string.IsNullOrWhiteSpace(m.Label)
                ? m.ValueText
                : m.Label + "  ·  " + m.ValueText;
            DrawLabel(dc, Geo.Centroid(m.Points), areaText, color, s);
        }
        else if (ShowNames)
        {
            // Show-names ON — label sits just above the chain's
            // length-midpoint.
            var onPoint = MidOfRun(m.Points);
            // Shifted up by MarkPx screen pixels so the pill sits above the stroke instead of
            // covering it.
            onPoint.Y -= MarkPx / s;       // a tad above the run
            string linText = string.IsNullOrWhiteSpace(m.Label)
                ? m.ValueText
                : m.Label + "  ·  " + m.ValueText;
            DrawLabel(dc, onPoint, linText, color, s);
        }
        else
        {
            // Show Names OFF — just the value, sized down and placed
            // at the midpoint along the polyline's arc length AND
            // rotated to follow the local segment direction.
            var (pt, angleDeg) = MidOfRunWithAngle(m.Points);
            DrawSmallLabel(dc, pt, LinearLabelText(m), color, s, angleDeg);
        }
    }

    /// Linear annotations always label the value text.
    private static string LinearLabelText(Measurement m) => m.ValueText;

    private static void DrawShape(DrawingContext dc, Measurement m, Brush? fill, Pen pen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is filled only when a brush is given, and closed only for areas, so the
            // closing edge is stroked for polygons alone.
            ctx.BeginFigure(m.Points[0], isFilled: fill != null, isClosed: m.Kind == MeasurementKind.Area);
            for (int i = 1; i < m.Points.Count; i++)
                ctx.LineTo(m.Points[i], isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        dc.DrawGeometry(fill, pen, geo);
    }

    /// <summary>
    /// Draft preview — polyline through placed vertices, a cursor
    /// segment from the last vertex to where the user is pointing,
    /// and handles per committed vertex. Sized in screen pixels so
    /// the preview reads at any zoom.
    /// </summary>
    private void DrawDraft(DrawingContext dc, double s, double stroke)
    {
        if (DraftKind is not { } kind) return;
        if (DraftPoints == null || DraftPoints.Count == 0) return;

        var color = System.Windows.Media.Color.FromRgb(0x02, 0x8C, 0x59);
        var pen = new Pen(new SolidColorBrush(color), stroke)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        // A single placed point draws no polyline, only its handle and the cursor segment.
        if (DraftPoints.Count >= 2)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(DraftPoints[0], isFilled: false, isClosed: false);
                for (int i = 1; i < DraftPoints.Count; i++)
                    ctx.LineTo(DraftPoints[i], isStroked: true, isSmoothJoin: false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        if (CursorDoc is { } cursor)
        {
            var dotted = new Pen(new SolidColorBrush(color), stroke);
            dotted.DashStyle = new DashStyle(new[] { 4.0, 3 }, 0);
            // Indexing [^1] is safe because the count was checked as non-zero above.
            dc.DrawLine(dotted, DraftPoints[^1], cursor);
        }

        // Every committed vertex gets a handle; the first one is
        // bigger when the draft can close so the user sees the snap
        // target. Sized in screen pixels so they read at any zoom.
        for (int i = 0; i < DraftPoints.Count; i++)
        {
            bool firstClosable = i == 0 && DraftClosable;
            // For example, at Scale 2 the closable first vertex is 7 doc units across versus 4 for
            // the others.
            double r = (firstClosable ? FirstVertexRingPx : DraftHandlePx) / s;
            DrawHandle(dc, DraftPoints[i], r, color);
        }
    }

    private static void DrawHandle(DrawingContext dc, Point at, double size, Color color)
    {
        double r = size / 2;
        var fill = new SolidColorBrush(Colors.White);
        var pen = new Pen(new SolidColorBrush(color), size * 0.22);
        dc.DrawRectangle(fill, pen, new Rect(at.X - r, at.Y - r, size, size));
    }

    private static void DrawGhostHandle(DrawingContext dc, Point at, double size, Color color)
    {
        double r = size / 2;
        var fill = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255));
        var pen  = new Pen(new SolidColorBrush(Color.FromArgb(150, color.R, color.G, color.B)),
                           size * 0.20);
        dc.DrawEllipse(fill, pen, at, r, r);
    }

    /// <summary>
    /// Label = rounded-rect pill filled with the accent colour and
    /// white text inside, centred on the given anchor.
    /// </summary>
    private void DrawLabel(DrawingContext dc, Point atDoc, string text, Color color, double s)
    {
        // Floored so FormattedText always gets a positive size even at extreme zoom.
        double fontSize = Math.Max(LabelFontPx / s, 0.01);
        double pixelsPerDip = 1.0;
        // If the DPI lookup throws, it is ignored and text is laid out at 1.0 pixels per DIP.
        try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }

        var ft = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, _typeface, fontSize,
            Brushes.White, pixelsPerDip)
        { TextAlignment = TextAlignment.Left };

        double padX = 6 / s, padY = 3 / s;
        double w = ft.Width + padX * 2, h = ft.Height + padY * 2;
        var rect = new Rect(atDoc.X - w / 2, atDoc.Y - h / 2, w, h);

        var bg = new SolidColorBrush(color);
        dc.DrawRoundedRectangle(bg, null, rect, 4 / s, 4 / s);
        dc.DrawText(ft, new Point(rect.X + padX, rect.Y + padY));
    }

    /// <summary>Tiny translucent-white pill with colour text for the linear value
    /// text under Show Names OFF.
    /// Accepts an optional anchor angle (degrees) — when non-zero the
    /// pill rotates around its anchor so the text follows the linear's
    /// direction. The rotation is wrapped in a Transform so the caller
    /// doesn't need to compute rotated geometry by hand.</summary>
    private void DrawSmallLabel(DrawingContext dc, Point atDoc, string text, Color color,
                                double s, double angleDeg = 0)
    {
        double fontSize = Math.Max(SmallLabelFontPx / s, 0.01);
        double pixelsPerDip = 1.0;
        try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
        var ft = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, _typeface, fontSize,
            new SolidColorBrush(color), pixelsPerDip)
        { TextAlignment = TextAlignment.Left };
        double padX = 3 / s, padY = 1 / s;
        double w = ft.Width + padX * 2, h = ft.Height + padY * 2;
        var rect = new Rect(atDoc.X - w / 2, atDoc.Y - h / 2, w, h);
        // Push and Pop are both gated on the same flag, so the transform stack stays balanced.
        bool rotated = Math.Abs(angleDeg) > 1e-6;
        // The anchor is the pill's centre, so the pill spins in place around the measured point.
        if (rotated)
            dc.PushTransform(new System.Windows.Media.RotateTransform(angleDeg, atDoc.X, atDoc.Y));
        // Subtle pill backing for legibility on busy plan content;
        // the value text reads in the linear's stroke colour.
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)),   // whiteWash
            null, rect, 2 / s, 2 / s);
        dc.DrawText(ft, new Point(rect.X + padX, rect.Y + padY));
        if (rotated) dc.Pop();
    }

    /// <summary>
    /// Location AND angle of the polyline's arc-length midpoint —
    /// the value label follows the segment direction so a diagonal
    /// wall reads as diagonal text instead of a horizontally-clipped
    /// run. For multi-segment chains we use the segment the
    /// midpoint falls on, which is what an estimator expects.
    ///
    /// The angle is normalised to [-90°, +90°) so the text is
    /// always legible (never rendered upside-down) even when the
    /// underlying segment runs back-to-left.
    /// </summary>
    private static (Point at, double angleDeg) MidOfRunWithAngle(IReadOnlyList<Point> pts)
    {
        if (pts.Count == 0) return (default, 0);
        if (pts.Count == 1) return (pts[0], 0);

        // Walk the segments until the accumulated length reaches half. For (0,0),(10,0),(10,30)
        // the total is 40 and half is 20. The first segment ends at 10, and the second gives t =
        // (20 − 10) / 30 = 1/3, so the point is (10,10). The angle is 90°, which normalises to
        // −90°.
        double half = Geo.PolylineLengthPx(pts) / 2;
        double acc = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var d = pts[i] - pts[i - 1];
            double l = d.Length;
            if (acc + l >= half)
            {
                // Guards zero-length segments. If all points coincide, the total is 0 and the
                // first segment matches with t = 0.
                double t = l < 1e-9 ? 0 : (half - acc) / l;
                var point = pts[i - 1] + t * d;
                double angle = UprightAngle(d);
                return (point, angle);
            }
            acc += l;
        }
        // Fallback (shouldn't fire): use the final segment's angle
        // at the last vertex.
        var last = pts[^1] - pts[^2];
        return (pts[^1], UprightAngle(last));
    }

    /// <summary>
    /// Direction angle in degrees, normalised to [-90°, +90°) so
    /// text rotated to it stays legible (no upside-down labels).
    /// Convention: 0° = pointing right, +90° = pointing down
    /// (screen coords, Y increases downward).
    /// </summary>
    private static double UprightAngle(Vector dir)
    {
        // Atan2 gives (−180°, 180°], which is folded by ±180° into [−90°, 90°). For example,
        // (−1,0) gives 180° → 0°, (0,1) gives 90° → −90°, and (−1,−1) gives −135° → 45°.
        double a = Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
        if (a >= 90)  a -= 180;
        else if (a < -90) a += 180;
        return a;
    }

    /// <summary>Point-only variant of the arc-length midpoint.</summary>
    private static Point MidOfRun(IReadOnlyList<Point> pts)
    {
        // Same walk as MidOfRunWithAngle without the angle; keep the two in step so labels land at
        // the same point in both Show Names modes.
        if (pts.Count == 0) return default;
        if (pts.Count == 1) return pts[0];

        double half = Geo.PolylineLengthPx(pts) / 2;
        double acc = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            double l = (pts[i] - pts[i - 1]).Length;
            if (acc + l >= half)
            {
                double t = l < 1e-9 ? 0 : (half - acc) / l;
                return pts[i - 1] + t * (pts[i] - pts[i - 1]);
            }
            acc += l;
        }
        return pts[^1];
    }
}
