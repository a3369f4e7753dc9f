namespace Measura.Windows;

/// <summary>
/// Document-pixel to real-unit conversion.
///
/// <see cref="ValuePerDocPixel"/> is the user-typed real-world distance
/// per ONE DOCUMENT PIXEL AT DOC.SCALE 1.
///
/// <see cref="Unit"/> is one of the canonical strings:
///   "ft" | "in" | "yd" | "m" | "cm" | "mm"
/// </summary>
public sealed record CalibrationScale(string Unit, double ValuePerDocPixel)
{
    /// Feet per document pixel.
    public double FeetPerDocPixel => ValuePerDocPixel * UnitToFeet(Unit);

    /// <summary>
    /// An unrecognised unit falls back to 1.0, so it is treated as feet. For example, 0.5 per pixel
    /// in "in" gives 0.5 / 12 ≈ 0.0417 ft per pixel.
    /// </summary>
    public static double UnitToFeet(string unit) => unit switch
    {
        "ft" => 1.0,
        "in" => 1.0 / 12.0,
        "yd" => 3.0,
        "m"  => 3.280839895,
        "cm" => 0.03280839895,
        "mm" => 0.003280839895,
        _    => 1.0,
    };

    public string Describe() => $"1 px = {ValuePerDocPixel:0.######} {Unit}";
}
