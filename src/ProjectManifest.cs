namespace Measura.Windows;

/// <summary>
/// Properties absent from an older project.json keep these initializer values when deserialized.
/// </summary>
public sealed class ProjectManifest
{
    /// <summary>
    /// A file with no SchemaVersion also reads as 8, so a missing field does not mark a project as
    /// old.
    /// </summary>
    public int SchemaVersion { get; set; } = 8; // 8 adds per-annotation colorArgb
    public string SourceExtension { get; set; } = ""; // ".pdf" or ".png" — name of the embedded source
    public int PageCount { get; set; }
    public CalibrationDto? DocumentDefault { get; set; }
    /// <summary>
    /// Keys are zero-based page indexes, written as JSON property-name strings.
    /// </summary>
    public Dictionary<int, CalibrationDto> PageOverrides { get; set; } = new();
    public List<MeasurementDto> Measurements { get; set; } = new();
    public List<CountCategoryDto> Categories { get; set; } = new();
    public List<CountMarkDto> Marks { get; set; } = new();
    public List<HighlightDto> Highlights { get; set; } = new();
    public List<TextNoteDto> TextNotes { get; set; } = new();
    public Guid? ActiveCategoryId { get; set; }
    // User page titles (blank = auto "Page N"). Absent in pre-1.3.3 projects.
    public Dictionary<int, string> PageLabels { get; set; } = new();
}

public sealed class TextNoteDto
{
    public Guid Id { get; set; }
    public int PageIndex { get; set; }
    public string Text { get; set; } = "";
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    public double FontSize { get; set; }
    public int ColorIndex { get; set; }
    public uint? ColorArgb { get; set; }
    /// <summary>
    /// Notes saved without these fields come back with a white background at 0.75 opacity.
    /// </summary>
    public bool HasBackground { get; set; } = true;
    public uint BackgroundArgb { get; set; } = 0xFFFFFFFF;
    public double BackgroundOpacity { get; set; } = 0.75;
    // Null = wraps like a Word text box; number = fixed-width wrapping.
    public double? BoxWidth { get; set; }
    // Degrees CW on the page; absent = 0 (upright).
    public double Rotation { get; set; }
    // Removed in schema 6; kept so an old project's property round-trips
    // into the next save instead of being lost.
    public bool Bold { get; set; }
}

public sealed class HighlightDto
{
    public Guid Id { get; set; }
    public int PageIndex { get; set; }
    /// <summary>
    /// Not nullable, unlike the other DTOs, so a highlight has no palette fallback.
    /// </summary>
    public uint ColorArgb { get; set; }
    public double Width { get; set; }
    public double Opacity { get; set; }
    public List<PointDto> Points { get; set; } = new();
}

public sealed class CalibrationDto
{
    public double ValuePerDocPixel { get; set; }
    public string Unit { get; set; } = "ft"; // FootInch is encoded as "ftin"
}

public sealed class PointDto
{
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class MeasurementDto
{
    public Guid Id { get; set; }
    public int PageIndex { get; set; }
    public string Kind { get; set; } = "Area"; // Area | Linear
    public List<PointDto> Points { get; set; } = new();
    public string Label { get; set; } = "";
    public int ColorIndex { get; set; }      // palette fallback
    public uint? ColorArgb { get; set; }     // exact color (schema 8+)
    public bool? Fill { get; set; }          // null = the global default; absent in old projects
    public string? LineStyle { get; set; }   // null = solid
}

public sealed class CountCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "Dot";
    public int ColorIndex { get; set; }
    public uint? ColorArgb { get; set; }   // exact color; older projects fall back to ColorIndex
    public bool IsVisible { get; set; } = true;
}

public sealed class CountMarkDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Refers to a CountCategoryDto.Id in Categories.
    /// </summary>
    public Guid CategoryId { get; set; }
    public int PageIndex { get; set; }
    /// <summary>
    /// A mark saved without a point loads at the origin.
    /// </summary>
    public PointDto Point { get; set; } = new();
}
