using System.Windows;
using System.Windows.Media;

namespace Measura.Windows.Model;

/// An area (closed polygon) or linear (polyline) takeoff in document pixels.
public sealed class Measurement : Observable
{
    private string _label = "";
    private int _colorIndex;
    private uint? _colorArgb;
    private bool _fill;
    private LineStyle _lineStyle;
    private bool _isSelected;
    private string _valueText = "";

    public Guid Id { get; set; } = Guid.NewGuid();
    public int PageIndex { get; set; }
    public MeasurementKind Kind { get; set; }
    public List<Point> Points { get; set; } = new();

    public string Label { get => _label; set => SetField(ref _label, value); }

    public int ColorIndex
    {
        get => _colorIndex;
        set { if (SetField(ref _colorIndex, value)) Raise(nameof(EffectiveColor)); }
    }

    public uint? ColorArgb
    {
        get => _colorArgb;
        set { if (SetField(ref _colorArgb, value)) Raise(nameof(EffectiveColor)); }
    }

    public Color EffectiveColor => MeasurePalette.Effective(ColorIndex, ColorArgb);

    public bool Fill
    {
        get => _fill;
        set { if (SetField(ref _fill, value)) Raise(nameof(NoFill)); }
    }

    public bool NoFill => !Fill;

    public LineStyle LineStyle { get => _lineStyle; set => SetField(ref _lineStyle, value); }

    public bool IsArea => Kind == MeasurementKind.Area;

    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    /// The formatted value shown on the canvas and in the sidebar; "" until the first Refresh.
    public string ValueText { get => _valueText; private set => SetField(ref _valueText, value); }

    /// Sq ft for an area, ft for a linear; null while the page is not calibrated. Read by the exports.
    public double? Quantity { get; private set; }

    /// Recomputes the value from the points; call after any change to Points or to the page's scale.
    public void Refresh(CalibrationScale? scale, bool feetInches)
    {
        if (scale == null)
        {
            Quantity = null;
            ValueText = "not calibrated";
            return;
        }
        double f = scale.FeetPerDocPixel;
        if (Kind == MeasurementKind.Area)
        {
            double sqFt = Geo.PolygonAreaPx(Points) * f * f;
            Quantity = sqFt;
            ValueText = Units.Area(sqFt);
        }
        else
        {
            double feet = Geo.PolylineLengthPx(Points) * f;
            Quantity = feet;
            ValueText = Units.Linear(feet, feetInches);
        }
    }
}
