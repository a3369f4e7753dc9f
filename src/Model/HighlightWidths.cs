using System.Globalization;

namespace Measura.Windows.Model;

/// The highlighter widths the menus and PresetsDialog offer, in document pixels.
public static class HighlightWidths
{
    public static readonly (string Name, double Width)[] Sizes =
    [
        ("Thin", 12),
        ("Medium", 18),
        ("Wide", 24),
        ("Extra wide", 36),
    ];

    /// The menu name of a width; any other width (a demo stroke, an old preset) reads as "30 px".
    public static string NameFor(double width)
    {
        foreach (var (name, w) in Sizes)
            if (Math.Abs(w - width) < 0.01) return name;
        return width.ToString("0.#", CultureInfo.InvariantCulture) + " px";
    }
}
