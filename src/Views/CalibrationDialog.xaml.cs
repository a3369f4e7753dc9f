using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Measura.Windows;

/// Asks for the real length of the span just measured on the page, its unit,
/// and whether the scale is the document default or this page's own.
public partial class CalibrationDialog : Window
{
    // 12' 6"  ·  12'6  ·  12 6  ·  12'  ·  6"  ·  12.5 (decimal feet)
    private static readonly Regex FeetInches = new(
        @"^\s*(?:(?<ft>[0-9]+(?:\.[0-9]+)?)\s*(?:'|ft)?)?\s*(?:(?<in>[0-9]+(?:\.[0-9]+)?)\s*(?:""|in)?)?\s*$",
        RegexOptions.IgnoreCase);

    /// The entered length in <see cref="Unit"/>; feet for "ftin".
    public double EnteredLength { get; private set; }
    /// "ft", "ftin", "in", "yd", "m", "cm" or "mm".
    public string Unit { get; private set; } = "ft";
    public CalibrationScope Scope { get; private set; }

    public CalibrationDialog(double lenPx, bool hasAnyDefault)
    {
        InitializeComponent();
        SpanText.Text = $"Measured span: {lenPx:0.#} px on the page.";
        // The document's first calibration becomes its default; after that a page-only one is likelier.
        AllPagesRadio.IsChecked = !hasAnyDefault;
        ThisPageRadio.IsChecked = hasAnyDefault;
        Loaded += (_, _) => LengthBox.Focus();
    }

    private string SelectedUnit => (string)UnitBox.SelectedValue;

    private void OnUnitChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FtInHint != null)
            FtInHint.Visibility = SelectedUnit == "ftin" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        string unit = SelectedUnit;
        string text = LengthBox.Text.Trim();
        if (text.Length == 0)
        {
            Refuse("Enter the real length of the measured span.");
            return;
        }
        double? length = unit == "ftin" ? ParseFeetInches(text) : ParseNumber(text);
        if (length == null || !double.IsFinite(length.Value))   // "NaN" and "Infinity" parse as numbers
        {
            Refuse($"“{text}” isn't a length Measura can read.");
            return;
        }
        if (length <= 0)
        {
            Refuse("The length must be greater than zero.");
            return;
        }

        EnteredLength = length.Value;
        Unit = unit;
        Scope = ThisPageRadio.IsChecked == true ? CalibrationScope.ThisPageOnly : CalibrationScope.DocumentDefault;
        DialogResult = true;
    }

    private void Refuse(string message)
    {
        MessageBox.Show(this, message, "Calibrate", MessageBoxButton.OK, MessageBoxImage.Warning);
        LengthBox.Focus();
        LengthBox.SelectAll();
    }

    /// The user's own decimal separator first, then the invariant one.
    private static double? ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            ? v : null;

    /// Feet plus optional inches, as feet.
    private static double? ParseFeetInches(string text)
    {
        var m = FeetInches.Match(text);
        if (!m.Success) return null;
        double feet = m.Groups["ft"].Success ? double.Parse(m.Groups["ft"].Value, CultureInfo.InvariantCulture) : 0;
        double inches = m.Groups["in"].Success ? double.Parse(m.Groups["in"].Value, CultureInfo.InvariantCulture) : 0;
        return feet + inches / 12;
    }
}
