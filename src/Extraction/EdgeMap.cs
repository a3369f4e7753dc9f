using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Measura.Extraction;

/// The Sobel gradient of the page's grey levels, at a bounded size, for raster snapping.
/// Map pixel (x, y) covers [x, x+1) × [y, y+1) in map units; doc = map × DocPerPixel.
public sealed class EdgeMap
{
    public int Width { get; }
    public int Height { get; }
    public double DocPerPixel { get; }
    /// Sobel components, pointing from dark to light (the image border stays 0).
    public short[] Gx { get; }
    public short[] Gy { get; }

    internal EdgeMap(int width, int height, byte[] gray, double docPerPixel)
    {
        Width = width;
        Height = height;
        DocPerPixel = docPerPixel;
        Gx = new short[width * height];
        Gy = new short[width * height];
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x, up = i - width, down = i + width;
                Gx[i] = (short)(gray[up + 1] + 2 * gray[i + 1] + gray[down + 1] - gray[up - 1] - 2 * gray[i - 1] - gray[down - 1]);
                Gy[i] = (short)(gray[down - 1] + 2 * gray[down] + gray[down + 1] - gray[up - 1] - 2 * gray[up] - gray[up + 1]);
            }
        }
    }

    public double Strength(int x, int y)
    {
        int i = y * Width + x;
        return Math.Sqrt(Gx[i] * Gx[i] + Gy[i] * Gy[i]);
    }

    /// Runs off the UI thread on a frozen bitmap. The bitmap's WPF size is the page's doc size
    /// (RenderPage sets its DPI so), so the map keeps Width-in-DIPs / map pixels as its scale.
    public static EdgeMap Build(BitmapSource src, int maxSide)
    {
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(src.PixelWidth, src.PixelHeight));
        BitmapSource bmp = scale < 1 ? new TransformedBitmap(src, new ScaleTransform(scale, scale)) : src;
        // Premultiplied BGRA so transparent areas (PNG backgrounds) read as white paper.
        var bgra = new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var px = new byte[w * h * 4];
        bgra.CopyPixels(px, w * 4, 0);
        var gray = new byte[w * h];
        for (int i = 0; i < gray.Length; i++)
        {
            int b = px[4 * i], g = px[4 * i + 1], r = px[4 * i + 2], a = px[4 * i + 3];
            gray[i] = (byte)Math.Min(255, (29 * b + 150 * g + 77 * r) / 256 + 255 - a);
        }
        return new EdgeMap(w, h, gray, src.Width / w);
    }
}
