using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Measura.Windows;

/// Flattens a page for the PNG and PDF exports: the plan with its highlights,
/// measurements, count marks and text notes, drawn by the overlays the canvas uses.
/// UI thread only (the overlays are WPF elements).
public static class ExportRenderer
{
    /// The page at its document size: a PDF page at <paramref name="dpi"/> (its document pixels
    /// are points), an image at its own pixels. The PNG's resolution is stamped so the
    /// flattened PDF page comes out the size of the document page in points. Frozen.
    public static BitmapSource RenderPageComposite(PlanViewModel vm, int page, BitmapSource background, int dpi)
    {
        Size size = vm.Document!.PagePixelSize(page);
        var rect = new Rect(size);
        double pixelsPerDoc = vm.Document.SourceExtension == ".pdf" ? dpi / 72.0 : 1.0;
        int pixelWidth = Math.Max(1, (int)Math.Round(size.Width * pixelsPerDoc));
        int pixelHeight = Math.Max(1, (int)Math.Round(size.Height * pixelsPerDoc));
        // DPI from the rounded pixel size so one DIP is exactly one document pixel.
        var target = new RenderTargetBitmap(pixelWidth, pixelHeight,
            96.0 * pixelWidth / size.Width, 96.0 * pixelHeight / size.Height, PixelFormats.Pbgra32);

        var plan = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(plan, BitmapScalingMode.HighQuality);
        using (var dc = plan.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, rect);
            dc.DrawImage(background, rect);
        }
        target.Render(plan);

        // Scale 1: one screen pixel of stroke or label per document pixel, as at 100 % zoom.
        // No draft, snap or selection: the export shows the takeoff, not the editing state.
        var highlights = new HighlightOverlay
        {
            Scale = 1,
            Items = vm.AllHighlights.Where(h => h.PageIndex == page).ToList(),
        };
        var measures = new MeasureOverlay
        {
            Scale = 1,
            ShowNames = false,
            Items = vm.AllMeasurements.Where(m => m.PageIndex == page).ToList(),
            Marks = vm.AllMarks.Where(mk => mk.PageIndex == page).ToList(),
            // A mark whose category is gone comes back null: the overlay skips it.
            CategoryOf = id => vm.GetCategory(id),
        };
        var notes = new TextOverlay
        {
            Scale = 1,
            Items = vm.AllTextNotes.Where(t => t.PageIndex == page).ToList(),
        };
        // The selection isn't part of the takeoff: its handles and frames stay off the export.
        var (measurement, highlight, note) = (vm.SelectedMeasurement, vm.SelectedHighlight, vm.SelectedTextNote);
        void ShowSelection(bool on)
        {
            if (measurement != null) measurement.IsSelected = on;
            if (highlight != null) highlight.IsSelected = on;
            if (note != null) note.IsSelected = on;
        }
        ShowSelection(false);
        try
        {
            foreach (var layer in new FrameworkElement[] { highlights, measures, notes })
            {
                // Detached from any window: measuring and arranging at the page size runs OnRender.
                layer.Width = size.Width;
                layer.Height = size.Height;
                layer.Measure(size);
                layer.Arrange(rect);
                target.Render(layer);
            }
        }
        finally { ShowSelection(true); }   // a failed export leaves the selection as it was

        var pixels = new byte[pixelWidth * pixelHeight * 4];
        target.CopyPixels(pixels, pixelWidth * 4, 0);
        double stamp = 72 * pixelsPerDoc;
        var result = BitmapSource.Create(pixelWidth, pixelHeight, stamp, stamp, PixelFormats.Pbgra32, null, pixels, pixelWidth * 4);
        result.Freeze();
        return result;
    }

    public static byte[] EncodePng(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
