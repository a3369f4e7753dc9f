using System.Windows.Media;

namespace Measura.Windows.Model;

/// A named count (e.g. "Outlets"): its symbol and colour; its marks are CountMarks.
public sealed class CountCategory : Observable
{
    private string _name = "";
    private CountSymbol _symbol;
    private int _colorIndex;
    private uint? _colorArgb;
    private bool _isVisible = true;
    private string _countText = "0 / 0";
    private bool _isActive;

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get => _name; set => SetField(ref _name, value); }

    public CountSymbol Symbol
    {
        get => _symbol;
        set { if (SetField(ref _symbol, value)) Raise(nameof(SymbolGlyph)); }
    }

    public string SymbolGlyph => GlyphFor(Symbol);

    public static string GlyphFor(CountSymbol symbol) => symbol switch
    {
        CountSymbol.Dot => "●",
        CountSymbol.Square => "■",
        CountSymbol.Triangle => "▲",
        CountSymbol.Diamond => "◆",
        _ => "✚",
    };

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

    public bool IsVisible { get => _isVisible; set => SetField(ref _isVisible, value); }

    /// "on this page / in all" — kept current by the view model; the delete prompt reads the number after the slash.
    public string CountText { get => _countText; set => SetField(ref _countText, value); }

    /// The category new clicks count into; set by the view model.
    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }
}
