using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;

namespace Measura.Pdf;

/// Opens a plan from a file (import) or from the bytes embedded in a project (open).
/// Failures throw with a message the import and open dialogs show as is.
public static class DocumentLoader
{
    public static PlanDocument LoadSourceFromFile(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        EnsureSupported(extension);
        return LoadSourceFromBytes(File.ReadAllBytes(path), extension, Path.GetFileName(path));
    }

    public static PlanDocument LoadSourceFromBytes(byte[] bytes, string extension, string displayName)
    {
        extension = extension.ToLowerInvariant();
        EnsureSupported(extension);
        return extension == ".pdf"
            ? LoadPdf(bytes, displayName)
            : LoadImage(bytes, extension, displayName);
    }

    private static void EnsureSupported(string extension)
    {
        if (extension is not (".pdf" or ".png" or ".jpg" or ".jpeg"))
            throw new NotSupportedException($"Unsupported file type '{extension}'. Import a PDF, PNG or JPG.");
    }

    private static PlanDocument LoadPdf(byte[] bytes, string displayName)
    {
        Size[] pages;
        try
        {
            lock (PlanDocument.PdfiumLock)
            {
                // At scale 1 a page's pixel size is its size in points: the document space.
                using var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1.0));
                pages = new Size[reader.GetPageCount()];
                for (int i = 0; i < pages.Length; i++)
                {
                    using var page = reader.GetPageReader(i);
                    pages[i] = new Size(page.GetPageWidth(), page.GetPageHeight());
                }
            }
        }
        // Docnet throws ArgumentException for an empty file.
        catch (Exception ex) when (ex is DocnetException or ArgumentException)
        {
            throw new InvalidDataException(
                $"“{displayName}” could not be read as a PDF. It may be damaged or password-protected.", ex);
        }
        if (pages.Length == 0)
            throw new InvalidDataException($"“{displayName}” has no pages.");
        return PlanDocument.ForPdf(displayName, bytes, pages);
    }

    private static PlanDocument LoadImage(byte[] bytes, string extension, string displayName)
    {
        BitmapSource image;
        try
        {
            using var stream = new MemoryStream(bytes);
            image = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

            // Document space is image pixels, so the bitmap must show at one DIP per pixel:
            // a file saved at another DPI is re-created at 96 with the same pixels.
            if (Math.Abs(image.DpiX - 96) > 0.01 || Math.Abs(image.DpiY - 96) > 0.01)
            {
                int stride = (image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;
                var pixels = new byte[stride * image.PixelHeight];
                image.CopyPixels(pixels, stride, 0);
                image = BitmapSource.Create(image.PixelWidth, image.PixelHeight, 96, 96,
                    image.Format, image.Palette, pixels, stride);
            }
        }
        catch (Exception ex)
        {
            // WPF's codecs fail with several exception types; the dialog only needs to say which file.
            throw new InvalidDataException($"“{displayName}” could not be read as an image.", ex);
        }
        image.Freeze();
        return PlanDocument.ForImage(displayName, bytes, extension, image);
    }
}
