using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Measura.Windows;

/// Draws the text notes of a page above the measurements. Document-pixel
/// coordinates; the surface transform is applied from the parent.
///
/// The static geometry is what MainWindow hit-tests with; it measures the box
/// through the same <see cref="Format"/> + <see cref="Box(TextNote, FormattedText)"/>
/// the drawing uses, so what is drawn is what is hit.
public sealed class TextOverlay : FrameworkElement
{
    /// Gap between the text and its box edge, as a share of the font size.
    private const double PadEm = 0.2;
    /// Rotate handle's distance above the box, in screen pixels.
    private const double RotateHandleGapPx = 22;
    private const double RotateHandlePx = 10;
    private const double ResizeHandlePx = 9;

    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface BoldFace = new(new FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Color SelectColor = Color.FromRgb(0x1E, 0x88, 0xE5);

    public double Scale { get; set; } = 1.0;
    public IEnumerable<TextNote>? Items { get; set; }
    /// The note being edited in the live text box: not drawn.
    public TextNote? Skip { get; set; }

    public void Invalidate() => InvalidateVisual();

    // ---- Geometry (shared by drawing and MainWindow's hit-tests) ----------

    public static bool Contains(TextNote note, Point doc, double pixelsPerDip)
    {
        var box = Box(note, pixelsPerDip);
        return box.Contains(RotateAbout(doc, Mid(box), -note.Rotation));
    }

    public static Point Center(TextNote note, double pixelsPerDip) => Mid(Box(note, pixelsPerDip));

    /// The rotate handle sits a fixed screen distance above the top centre, rotated with the note.
    public static Point RotateHandlePoint(TextNote note, double pixelsPerDip, double scale)
    {
        var box = Box(note, pixelsPerDip);
        return RotateAbout(RotateHandleLocal(box, scale), Mid(box), note.Rotation);
    }

    /// The resize handle is the box's bottom-right corner, rotated with the note.
    public static Point ResizeHandlePoint(TextNote note, double pixelsPerDip)
    {
        var box = Box(note, pixelsPerDip);
        return RotateAbout(box.BottomRight, Mid(box), note.Rotation);
    }

    /// <paramref name="p"/> turned by <paramref name="degrees"/> about <paramref name="center"/>,
    /// clockwise on screen — the same sense as a RotateTransform.
    public static Point RotateAbout(Point p, Point center, double degrees)
    {
        var m = Matrix.Identity;
        m.RotateAt(degrees, center.X, center.Y);
        return m.Transform(p);
    }

    private static Rect Box(TextNote note, double pixelsPerDip) =>
        Box(note, Format(note, pixelsPerDip, Brushes.Black));

    /// The note's text laid out in document pixels, wrapped at BoxWidth when it has one.
    private static FormattedText Format(TextNote note, double pixelsPerDip, Brush brush)
    {
        var ft = new FormattedText(note.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            note.Bold ? BoldFace : Face, note.FontSize, brush, pixelsPerDip);
        if (note.BoxWidth is { } w) ft.MaxTextWidth = w;
        return ft;
    }

    /// The anchor is the text's top-left; the box adds the padding all round and
    /// keeps a wrapped note at its full BoxWidth even when the text is short.
    private static Rect Box(TextNote note, FormattedText ft)
    {
        double pad = note.FontSize * PadEm;
        double w = note.BoxWidth ?? ft.Width;
        return new Rect(note.Anchor.X - pad, note.Anchor.Y - pad, w + 2 * pad, ft.Height + 2 * pad);
    }

    private static Point Mid(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    private static Point RotateHandleLocal(Rect box, double scale) =>
        new(box.X + box.Width / 2, box.Top - RotateHandleGapPx / scale);

    // ---- Drawing -----------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        if (Items == null) return;
        double s = Math.Max(Scale, 1e-9);
        double ppd = 1.0;
        try { ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }

        foreach (var note in Items)
        {
            if (ReferenceEquals(note, Skip)) continue;
            var ft = Format(note, ppd, new SolidColorBrush(note.EffectiveColor));
            var box = Box(note, ft);
            var c = Mid(box);

            dc.PushTransform(new RotateTransform(note.Rotation, c.X, c.Y));
            if (note.HasBackground)
                dc.DrawRectangle(new SolidColorBrush(note.BackgroundColor), null, box);
            dc.DrawText(ft, note.Anchor);
            if (note.IsSelected) DrawSelection(dc, box, s);
            dc.Pop();
        }
    }

    /// Dashed frame, the rotate handle on its stem above the top centre, and the
    /// resize handle on the bottom-right corner — drawn in the note's rotated frame.
    private static void DrawSelection(DrawingContext dc, Rect box, double s)
    {
        var brush = new SolidColorBrush(SelectColor);
        var halo = new Pen(new SolidColorBrush(Color.FromArgb(0xC8, 255, 255, 255)), 3 / s);
        var frame = new Pen(brush, 1.2 / s) { DashStyle = new DashStyle(new[] { 4.0, 3 }, 0) };
        dc.DrawRectangle(null, halo, box);
        dc.DrawRectangle(null, frame, box);

        var top = new Point(box.X + box.Width / 2, box.Top);
        var knob = RotateHandleLocal(box, s);
        var pen = new Pen(brush, 1.5 / s);
        dc.DrawLine(pen, top, knob);
        double r = RotateHandlePx / 2 / s;
        dc.DrawEllipse(Brushes.White, pen, knob, r, r);

        double h = ResizeHandlePx / s;
        var corner = box.BottomRight;
        dc.DrawRectangle(Brushes.White, pen, new Rect(corner.X - h / 2, corner.Y - h / 2, h, h));
    }
}
