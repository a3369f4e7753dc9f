using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Measura.Core;

namespace Measura.Windows;

// Types private to the window: calibration state and text-note snapshots for undo
public partial class MainWindow : Window
{
    private enum CalibrationState { Off, AwaitingFirst, AwaitingSecond }

    /// <summary>Geometry of a text note.</summary>
    private readonly record struct TextGeom(double FontSize, double? BoxWidth, double Rotation)
    {
        /// <summary>
        /// Captures only the fields that rotate and resize change. RecordGeomEdit compares two of
        /// these snapshots and records nothing when they are equal.
        /// </summary>
        public static TextGeom Of(TextNote t) => new(t.FontSize, t.BoxWidth, t.Rotation);

        public void Apply(TextNote t)
        {
            t.FontSize = FontSize;
            t.BoxWidth = BoxWidth;
            t.Rotation = Rotation;
        }
    }

    /// <summary>Visual style of a text note.</summary>
    private readonly record struct TextStyleSnapshot(
        int ColorIndex, uint? ColorArgb, double FontSize, bool Bold,
        bool HasBackground, uint BackgroundArgb, double BackgroundOpacity);
}
