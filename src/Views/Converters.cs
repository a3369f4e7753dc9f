using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Measura.Windows;

/// True when the bound enum equals the parameter's name (tool buttons, line style checks);
/// checking a button sets the bound value to that name.
public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString() == parameter as string;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
}

/// Collapsed when true: the welcome screen and the Area-only / Linear-only menu items.
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// A palette index (a menu item's Tag) → its name, or with parameter "Brush" its swatch brush.
public sealed class PaletteConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The style's Header binding can read Tag before Tag is set: show nothing until it is.
        if (value == null) return DependencyProperty.UnsetValue;
        int i = int.Parse(value.ToString()!, CultureInfo.InvariantCulture);
        return parameter as string == "Brush" ? MeasurePalette.BrushAt(i) : MeasurePalette.NameAt(i);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// A symbol's name (a menu item's Tag) → "glyph name".
public sealed class SymbolLabelConverter : IValueConverter
{
    // The style's Header binding can read Tag before Tag is set: show nothing until it is.
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Enum.TryParse<CountSymbol>(value as string, out var symbol) ? $"{CountCategory.GlyphFor(symbol)}  {symbol}" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
