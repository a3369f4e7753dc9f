using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace Measura.Pdf;

/// An imported plan: a PDF (any number of pages) or one image. Document space is
/// PDF points for a PDF page and image pixels for an image; PagePixelSize is that size.
/// The source bytes are kept as they came so a saved project embeds the file unchanged.
public sealed class PlanDocument
{
    /// PDFium (behind Docnet's process-wide DocLib) is not thread-safe, and pages render
    /// on worker threads while the loader may run on the UI thread: every Docnet call holds this.
    internal static readonly object PdfiumLock = new();

    // Pages render at 2× their points so the plan stays sharp when zoomed in.
    private const double RenderScale = 2.0;
    // Keeps a huge sheet from asking PDFium for a bitmap larger than WPF can show.
    private const double MaxRenderSide = 8192;

    private readonly Size[] _pageSizes;
    private readonly BitmapSource? _image;

    private PlanDocument(string displayName, byte[] sourceBytes, string sourceExtension,
        Size[] pageSizes, BitmapSource? image)
    {
        DisplayName = displayName;
        SourceBytes = sourceBytes;
        SourceExtension = sourceExtension;
        _pageSizes = pageSizes;
        _image = image;
    }

    internal static PlanDocument ForPdf(string displayName, byte[] bytes, Size[] pagePoints) =>
        new(displayName, bytes, ".pdf", pagePoints, null);

    /// The image must be frozen and at 96 DPI, so its WPF size is its pixel size.
    internal static PlanDocument ForImage(string displayName, byte[] bytes, string extension, BitmapSource image) =>
        new(displayName, bytes, extension, [new Size(image.PixelWidth, image.PixelHeight)], image);

    public string DisplayName { get; }
    public int PageCount => _pageSizes.Length;
    public byte[] SourceBytes { get; }
    /// Lower-case with the dot: ".pdf", ".png", ".jpg" or ".jpeg".
    public string SourceExtension { get; }

    public Size PagePixelSize(int page) => _pageSizes[page];

    /// The whole page on white, with its DPI set so the bitmap's WPF size equals
    /// PagePixelSize(page). Callable off the UI thread; not frozen for PDF pages.
    public BitmapSource RenderPage(int page) => _image ?? RenderPdfPage(page);

    private BitmapSource RenderPdfPage(int page)
    {
        Size points = _pageSizes[page];
        double scale = Math.Min(RenderScale, MaxRenderSide / Math.Max(points.Width, points.Height));
        int width, height;
        byte[] bgra;
        lock (PdfiumLock)
        {
            // A reader per render: nothing native outlives the call, and the scale can differ per page.
            using var reader = DocLib.Instance.GetDocReader(SourceBytes, new PageDimensions(scale));
            using var pageReader = reader.GetPageReader(page);
            // Docnet truncates the scaled size, so the bitmap's size comes from the reader.
            width = pageReader.GetPageWidth();
            height = pageReader.GetPageHeight();
            bgra = pageReader.GetImage(RenderFlags.RenderAnnotations);
        }

        ComposeOverWhite(bgra);
        return BitmapSource.Create(width, height,
            96.0 * width / points.Width, 96.0 * height / points.Height,
            PixelFormats.Bgr32, null, bgra, width * 4);
    }

    /// PDFium leaves the page transparent where nothing is drawn; its BGRA is not
    /// premultiplied. Blend each pixel over white in place.
    private static void ComposeOverWhite(byte[] bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            int a = bgra[i + 3];
            if (a == 255) continue;
            int white = 255 * (255 - a);
            bgra[i] = (byte)((bgra[i] * a + white + 127) / 255);
            bgra[i + 1] = (byte)((bgra[i + 1] * a + white + 127) / 255);
            bgra[i + 2] = (byte)((bgra[i + 2] * a + white + 127) / 255);
            bgra[i + 3] = 255;
        }
    }
}
