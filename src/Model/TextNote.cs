using System.Windows;
using System.Windows.Media;

namespace Measura.Windows.Model;

/// A text note on the plan; mirrors TextNoteDto with the anchor as a Point.
public sealed class TextNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int PageIndex { get; set; }
    public string Text { get; set; } = "";
    public Point Anchor { get; set; }
    public double FontSize { get; set; } = 20;
    public int ColorIndex { get; set; }
    public uint? ColorArgb { get; set; }
    public bool HasBackground { get; set; } = true;
    public uint BackgroundArgb { get; set; } = 0xFFFFFFFF;
    public double BackgroundOpacity { get; set; } = 0.75;
    // Null = wraps like a Word text box; number = fixed-width wrapping.
    public double? BoxWidth { get; set; }
    // Degrees clockwise on the page.
    public double Rotation { get; set; }
    public bool Bold { get; set; }
    public bool IsSelected { get; set; }

    public Color EffectiveColor => MeasurePalette.Effective(ColorIndex, ColorArgb);

    /// The background's RGB with BackgroundOpacity as its alpha.
    public Color BackgroundColor => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(BackgroundOpacity, 0, 1) * 255),
        (byte)(BackgroundArgb >> 16), (byte)(BackgroundArgb >> 8), (byte)BackgroundArgb);
}
