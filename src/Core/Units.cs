using System.Globalization;

namespace Measura.Core;

/// How lengths and areas read on the canvas, the sidebar and the exports.
public static class Units
{
    public static string Linear(double feet, bool asFeetInches)
    {
        if (!asFeetInches)
            return feet.ToString("N2", CultureInfo.InvariantCulture) + " ft";

        // Round to whole inches first, so 11.6" becomes the next foot and not 12".
        long totalInches = (long)Math.Round(feet * 12, MidpointRounding.AwayFromZero);
        return string.Create(CultureInfo.InvariantCulture, $"{totalInches / 12}' {totalInches % 12}\"");
    }

    public static string Area(double sqFt) =>
        sqFt.ToString("N2", CultureInfo.InvariantCulture) + " sq ft";
}
