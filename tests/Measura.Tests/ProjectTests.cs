/*
 * Saves a project through ProjectIO, loads it back, and checks that archives missing either part
 * are refused. It then checks how CalibrationScale converts its units to feet. Zip builds small
 * archives in memory, so the refusal tests need no files.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Measura.Windows;

namespace Measura.Tests;

public class ProjectTests
{
    [Fact]
    public void SavedProjectLoadsBackWithEveryListAndTheSource()
    {
        var cat = Guid.NewGuid();
        // Every list and dictionary gets one entry, with non-default values such as Fill false,
        // IsVisible false and a rotation, so a field lost on save or load changes the result.
        var manifest = new ProjectManifest
        {
            SourceExtension = ".pdf",
            PageCount = 2,
            DocumentDefault = new CalibrationDto { ValuePerDocPixel = 0.05, Unit = "ftin" },
            PageOverrides = { [1] = new CalibrationDto { ValuePerDocPixel = 0.002, Unit = "m" } },
            Measurements = { new MeasurementDto { Id = Guid.NewGuid(), Kind = "Linear", Label = "Wall", ColorArgb = 0xFF112233, Fill = false, LineStyle = "Dashed", Points = { new PointDto { X = 1, Y = 2 }, new PointDto { X = 3, Y = 4 } } } },
            Categories = { new CountCategoryDto { Id = cat, Name = "Outlets", Symbol = "Square", IsVisible = false } },
            Marks = { new CountMarkDto { Id = Guid.NewGuid(), CategoryId = cat, PageIndex = 1, Point = new PointDto { X = 5, Y = 6 } } },
            Highlights = { new HighlightDto { Id = Guid.NewGuid(), ColorArgb = 0xFFFFEB3B, Width = 24, Opacity = 0.35, Points = { new PointDto { X = 7, Y = 8 } } } },
            TextNotes = { new TextNoteDto { Id = Guid.NewGuid(), Text = "Note, \"quoted\"", AnchorX = 9, FontSize = 20, BoxWidth = 120, Rotation = 15, Bold = true } },
            ActiveCategoryId = cat,
            PageLabels = { [0] = "Ground floor" },
        };
        byte[] source = [37, 80, 68, 70, 1, 2, 3];
        // A fresh GUID name keeps parallel runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{ProjectIO.Extension}");

        ProjectIO.Save(path, manifest, source);
        var (loaded, bytes) = ProjectIO.Load(path);
        File.Delete(path);

        // Serializing both sides compares the whole object graph without needing equality on the
        // DTO types.
        Assert.Equal(JsonSerializer.Serialize(manifest), JsonSerializer.Serialize(loaded));
        // The source bytes must come back unchanged alongside the manifest.
        Assert.Equal(source, bytes);
    }

    /// <summary>
    /// The archive has a source entry but no project.json.
    /// </summary>
    [Fact]
    public void ZipWithoutProjectJsonIsRefused() =>
        Assert.Throws<InvalidDataException>(() => ProjectIO.FromBytes(Zip(("source.pdf", "%PDF"))));

    /// <summary>
    /// Here project.json is present but there is no source entry.
    /// </summary>
    [Fact]
    public void ZipWithoutSourceIsRefused() =>
        Assert.Throws<InvalidDataException>(() => ProjectIO.FromBytes(Zip(("project.json", "{\"pageCount\":1}"))));

    /// <summary>
    /// 0.01 m per pixel times 3.28084 ft per metre is 0.0328084 ft, checked to six places.
    /// </summary>
    [Fact]
    public void MetricScaleConvertsToFeet() =>
        Assert.Equal(0.0328084, new CalibrationScale("m", 0.01).FeetPerDocPixel, 6);

    /// <summary>
    /// Feet-and-inches scales already hold feet, so 0.25 passes through unchanged.
    /// </summary>
    [Fact]
    public void FeetInchesScaleCountsAsFeet() =>
        Assert.Equal(0.25, new CalibrationScale("ftin", 0.25).FeetPerDocPixel);

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream readable after the archive is disposed. Disposing the archive
        // first writes the central directory, which ToArray must include.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var s = zip.CreateEntry(name).Open())
                    s.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }
}
