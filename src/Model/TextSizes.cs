using System.Globalization;

namespace Measura.Windows.Model;

/// The text-note sizes the menus offer, in document pixels (points on a PDF page).
public static class TextSizes
{
    public static readonly (string Name, double Size)[] Sizes =
    [
        ("Small", 14),
        ("Medium", 20),
        ("Large", 28),
        ("Huge", 40),
    ];

    /// The menu name of a size; a size set some other way (an old project, the demo) reads as "31 pt".
    public static string NameFor(double size)
    {
        foreach (var (name, s) in Sizes)
            if (Math.Abs(s - size) < 0.01) return name;
        return size.ToString("0.#", CultureInfo.InvariantCulture) + " pt";
    }
}
