using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Measura.Windows.Model;

/// A saved style for the next area, linear, count category or highlighter stroke.
/// PresetService writes it as JSON (enum names); the PresetsDialog rows edit it live.
public sealed class Preset : Observable
{
    private string _name = "";
    private int _colorIndex;
    private uint? _colorArgb;
    private bool _fill;
    private LineStyle _lineStyle;
    private CountSymbol _symbol;
    private double _width;

    public PresetKind Kind { get; set; }

    public string Name { get => _name; set => SetField(ref _name, value); }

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

    public bool Fill { get => _fill; set => SetField(ref _fill, value); }

    public LineStyle LineStyle { get => _lineStyle; set => SetField(ref _lineStyle, value); }

    public CountSymbol Symbol { get => _symbol; set => SetField(ref _symbol, value); }

    public double Width { get => _width; set => SetField(ref _width, value); }

    [JsonIgnore]
    public Color EffectiveColor => MeasurePalette.Effective(ColorIndex, ColorArgb);

    public void SetPaletteColor(int i)
    {
        ColorArgb = null;
        ColorIndex = i;
    }

    /// Keeps the exact colour, plus the nearest palette entry as the fallback index.
    public void SetCustomColor(Color c)
    {
        ColorIndex = MeasurePalette.NearestIndex(c);
        ColorArgb = MeasurePalette.Pack(c);
    }
}
