using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Measura.Windows;

/// Draws the highlighter strokes of a page under the measurements, the stroke
/// being painted, and the brush ring that stands in for the cursor. Document-pixel
/// coordinates; the surface transform is applied from the parent.
public sealed class HighlightOverlay : FrameworkElement
{
    private const double OutlinePx = 1.5;
    private const double RingPx = 1;

    public double Scale { get; set; } = 1.0;
    public IEnumerable<Highlight>? Items { get; set; }

    // The stroke in progress — null when not painting.
    public IReadOnlyList<Point>? DraftPoints { get; set; }
    public Color DraftColor { get; set; }
    public double DraftWidth { get; set; }
    public double DraftOpacity { get; set; }

    // Brush ring at the cursor — null hides it.
    public Point? BrushPreviewCenter { get; set; }
    public Color BrushPreviewColor { get; set; }
    public double BrushPreviewWidth { get; set; }

    public void Invalidate() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double s = Math.Max(Scale, 1e-9);

        if (Items != null)
        {
            foreach (var h in Items)
                DrawStroke(dc, h.Points, h.Color, h.Width, h.Opacity, h.IsSelected, s);
        }

        if (DraftPoints != null)
            DrawStroke(dc, DraftPoints, DraftColor, DraftWidth, DraftOpacity, false, s);

        if (BrushPreviewCenter is { } c)
        {
            double r = BrushPreviewWidth / 2;
            // White halo under the coloured ring so it reads on dark and light plans alike.
            dc.DrawEllipse(null, new Pen(Brushes.White, 3 * RingPx / s), c, r, r);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(BrushPreviewColor), RingPx / s), c, r, r);
        }
    }

    /// A stroke is painted opaque inside one opacity layer, so where it crosses
    /// itself it does not darken; a single point is a dot of the stroke's width.
    private static void DrawStroke(DrawingContext dc, IReadOnlyList<Point> pts, Color color,
        double width, double opacity, bool selected, double s)
    {
        if (pts.Count == 0) return;
        var brush = new SolidColorBrush(color);
        double r = width / 2;
        Geometry? path = null;
        Pen? pen = null;

        dc.PushOpacity(opacity);
        if (pts.Count == 1)
        {
            dc.DrawEllipse(brush, null, pts[0], r, r);
        }
        else
        {
            path = Polyline(pts);
            pen = new Pen(brush, width)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            dc.DrawGeometry(null, pen, path);
        }
        dc.Pop();

        if (!selected) return;
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x22, 0x26)), OutlinePx / s);
        if (path == null)
            dc.DrawEllipse(null, outline, pts[0], r, r);
        else
            dc.DrawGeometry(null, outline, path.GetWidenedPathGeometry(pen).GetOutlinedPathGeometry());
    }

    private static Geometry Polyline(IReadOnlyList<Point> pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
            ctx.PolyLineTo(pts.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }
}
