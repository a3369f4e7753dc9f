/*
 * Builds and opens a popup under an anchor control with one swatch button per palette colour, the
 * current colour outlined thicker in black, plus a Custom… button. Choosing a swatch closes the
 * popup and reports its palette index through onPaletteIndex. Custom… closes it, opens the colour
 * dialog seeded with the current colour, and calls onCustomColor only when that dialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Measura.Windows;

/// The palette swatches under a colour button, plus Custom… for the colour wheel.
public static class ColorPickPopup
{
    private const int SwatchesPerRow = 6;
    private const double SwatchPx = 20;

    public static void Open(FrameworkElement anchor, Window owner, Color current,
        Action<int> onPaletteIndex, Action<Color> onCustomColor)
    {
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
        };

        // Each swatch gets SwatchPx plus an 8 px allowance, so a row is 6 × (20 + 8) + 1 = 169 px
        // and the panel wraps after the sixth.
        var swatches = new WrapPanel { Width = SwatchesPerRow * (SwatchPx + 8) + 1 };
        for (int i = 0; i < MeasurePalette.Count; i++)
        {
            // Copied per iteration so each click handler reports its own index.
            int index = i;
            var color = MeasurePalette.ColorAt(i);
            // Compares RGB only, so a current colour that differs only in alpha still marks its
            // swatch.
            bool isCurrent = color.R == current.R && color.G == current.G && color.B == current.B;
            var button = new Button
            {
                Margin = new Thickness(1),
                Padding = new Thickness(2),
                ToolTip = MeasurePalette.NameAt(i),
                Content = new Border
                {
                    Width = SwatchPx,
                    Height = SwatchPx,
                    Background = MeasurePalette.BrushAt(i),
                    BorderBrush = isCurrent ? Brushes.Black : new SolidColorBrush(Color.FromRgb(0x9A, 0x9C, 0xA0)),
                    BorderThickness = new Thickness(isCurrent ? 3 : 1),
                },
            };
            button.Click += (_, _) =>
            {
                popup.IsOpen = false;
                onPaletteIndex(index);
            };
            swatches.Children.Add(button);
        }

        var custom = new Button { Content = "Custom…", Margin = new Thickness(1, 6, 1, 0), Padding = new Thickness(8, 2, 8, 2) };
        custom.Click += (_, _) =>
        {
            popup.IsOpen = false;
            var dialog = new ColorPickerDialog(current) { Owner = owner };
            if (dialog.ShowDialog() == true)
                onCustomColor(dialog.SelectedColor);
        };

        var panel = new StackPanel();
        panel.Children.Add(swatches);
        panel.Children.Add(custom);
        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xCA, 0xCE)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Child = panel,
        };
        popup.IsOpen = true;
    }
}
