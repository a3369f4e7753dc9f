using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Measura.Windows;

public static class Exporters
{
    /// A flattened PDF: one page per rendered PNG, each page the image's size at its
    /// resolution (so a 192-dpi render of a letter page is a letter page again).
    public static void WriteFlattenedPdf(IReadOnlyList<byte[]> pngs, string path)
    {
        using var document = new PdfDocument();
        foreach (var png in pngs)
        {
            using var image = XImage.FromStream(new MemoryStream(png));
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(image.PointWidth);
            page.Height = XUnit.FromPoint(image.PointHeight);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
        }
        document.Save(path);
    }
}
