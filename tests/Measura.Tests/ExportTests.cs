/*
 * Checks the export formatting from end to end. It covers the unit strings from Units, the CSV and
 * JSON text that ExportData makes from one sample package, and the flattened PDF that Exporters
 * writes from PNG images. The PDF test builds its PNGs in memory with Png, which compresses grey
 * scanlines and passes each chunk to Chunk, where Be supplies the big-endian lengths and fields.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Measura.Core;
using Measura.Windows;
using PdfSharp.Pdf.IO;

namespace Measura.Tests;

public class ExportTests
{
    /// <summary>
    /// 11.99 ft is 11 ft 11.88 in, and the inches round to 12, so the expected text carries into
    /// the feet instead of showing 11' 12".
    /// </summary>
    [Fact]
    public void FeetInchesRoundUpToTheNextFoot() =>
        Assert.Equal("12' 0\"", Units.Linear(11.99, true));

    [Fact]
    public void DecimalValuesUseTwoPlacesAndGrouping()
    {
        Assert.Equal("12.50 ft", Units.Linear(12.5, false));
        Assert.Equal("12' 6\"", Units.Linear(12.5, true));
        Assert.Equal("1,234.56 sq ft", Units.Area(1234.5601));
    }

    /// <summary>
    /// One area row with a comma and quotes in its name and text, one linear row with no quantity,
    /// and one count total, so each quoting case and each empty-field case appears.
    /// </summary>
    private static ExportData.Package Sample() => new()
    {
        Project = "Job",
        Source = "plan.pdf",
        ExportedAt = new DateTime(2026, 1, 1, 12, 0, 0),
        Pages = { new ExportData.PageInfo { Page = 1, PageName = "Level 1", Scale = "1 px = 0.05 ft", Unit = "ft" } },
        Rows =
        {
            new ExportData.Row { Page = 1, PageName = "Level 1", Kind = "Area", Name = "Room, \"big\"", Quantity = 1234.5678, Unit = "sq ft", Text = "1,234.57 sq ft" },
            new ExportData.Row { Page = 1, PageName = "Level 1", Kind = "Linear", Name = "Wall", Unit = "ft", Text = "" },
        },
        Counts = { new ExportData.CountTotal { Category = "Outlets", Page = 1, PageName = "Level 1", Count = 3 } },
    };

    [Fact]
    public void CsvQuotesFieldsThatNeedIt()
    {
        var lines = ExportData.ToCsv(Sample()).Split("\r\n");

        Assert.Equal("Page,Page name,Kind,Name,Quantity,Unit,Text", lines[0]);
        // The quantity 1234.5678 is written with two places and no grouping. The name and the text
        // are quoted because they hold a comma, and the quotes inside them are doubled.
        Assert.Equal("1,Level 1,Area,\"Room, \"\"big\"\"\",1234.57,sq ft,\"1,234.57 sq ft\"", lines[1]);
        // A null quantity leaves an empty field between the commas.
        Assert.Equal("1,Level 1,Linear,Wall,,ft,", lines[2]);
        // Count totals follow the rows as extra lines, with kind Count, the count as the quantity
        // and the unit ea.
        Assert.Equal("1,Level 1,Count,Outlets,3,ea,", lines[3]);
    }

    [Fact]
    public void JsonIsCamelCase()
    {
        using var doc = JsonDocument.Parse(ExportData.ToJson(Sample()));
        var root = doc.RootElement;

        Assert.Equal("Job", root.GetProperty("project").GetString());
        Assert.Equal("1 px = 0.05 ft", root.GetProperty("pages")[0].GetProperty("scale").GetString());
        // Unlike the CSV, the JSON keeps the full 1234.5678 and writes a missing quantity as null.
        Assert.Equal(1234.5678, root.GetProperty("rows")[0].GetProperty("quantity").GetDouble());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("rows")[1].GetProperty("quantity").ValueKind);
        Assert.Equal(3, root.GetProperty("counts")[0].GetProperty("count").GetInt32());
    }

    [Fact]
    public void FlattenedPdfHasAPagePerPngAtItsResolution()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
        // A 200 by 100 image at 144 dpi should give a page of 200/144*72 = 100 by 50 points; at 72
        // dpi one pixel maps to one point.
        Exporters.WriteFlattenedPdf([Png(200, 100, 144), Png(72, 144, 72)], path);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Because the file is deleted before the asserts, a failing assert still leaves no temp
        // file behind.
        File.Delete(path);

        Assert.Equal(2, pdf.PageCount);
        Assert.Equal(100, pdf.Pages[0].Width.Point, 1);
        Assert.Equal(50, pdf.Pages[0].Height.Point, 1);
        Assert.Equal(72, pdf.Pages[1].Width.Point, 1);
        Assert.Equal(144, pdf.Pages[1].Height.Point, 1);
    }

    // A grey RGB PNG with its resolution in a pHYs chunk.
    private static byte[] Png(int w, int h, int dpi)
    {
        // Each scanline is one filter byte followed by three bytes per pixel, so w = 200 gives 601
        // bytes per row.
        var rows = new byte[(w * 3 + 1) * h];
        Array.Fill(rows, (byte)128);
        for (int y = 0; y < h; y++) rows[y * (w * 3 + 1)] = 0; // filter: none
        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest)) z.Write(rows);

        // pHYs stores pixels per metre: 144 dpi / 0.0254 m is about 5669.3, which rounds to 5669.
        int ppm = (int)Math.Round(dpi / 0.0254);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", [.. Be(w), .. Be(h), 8, 2, 0, 0, 0]);
        // The trailing 1 declares the unit as the metre.
        Chunk(png, "pHYs", [.. Be(ppm), .. Be(ppm), 1]);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static byte[] Be(int v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        return b;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        // A bitwise CRC-32 over the chunk type and data but not the length, which PNG expects in
        // each chunk's trailer.
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        s.Write(Be(data.Length));
        s.Write(body);
        s.Write(Be((int)~crc));
    }
}
