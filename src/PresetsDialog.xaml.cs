/*
 * Shows the user's presets in four tabs (area, linear, count, highlight), each a filtered view
 * over the one collection PresetService owns, so adding or removing through the service updates
 * the matching tab at once. Row edits save the whole collection right away through the service.
 * The _ready flag stays false until construction ends, so events raised while the window is wired
 * up do not save or overwrite the remembered tab. The chosen tab is written to settings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Measura.Windows;

public partial class PresetsDialog : Window
{
    private readonly PresetService _service;
    private readonly SettingsService _settings;
    private bool _ready;

    public PresetsDialog(PresetService service, SettingsService settings, PresetKind? initialKind = null)
    {
        InitializeComponent();
        _service = service;
        _settings = settings;

        AreaList.ItemsSource = ViewOf(PresetKind.Area);
        LinearList.ItemsSource = ViewOf(PresetKind.Linear);
        CountList.ItemsSource = ViewOf(PresetKind.Count);
        HighlightList.ItemsSource = ViewOf(PresetKind.Highlight);

        // An explicit initialKind wins over the remembered tab; a tag that matches no tab leaves
        // the default selection in place.
        var start = initialKind?.ToString() ?? _settings.Settings.LastPresetTab;
        SelectTab(start);
        _ready = true;
    }

    private ICollectionView ViewOf(PresetKind kind)
    {
        // Each call builds its own view, so the four filters stay independent although they share
        // one source collection.
        var view = new CollectionViewSource { Source = _service.Presets }.View;
        view.Filter = o => o is Preset p && p.Kind == kind;
        return view;
    }

    private void SelectTab(string tag)
    {
        foreach (var item in Tabs.Items)
            if (item is TabItem ti && (string)ti.Tag == tag)
            {
                Tabs.SelectedItem = ti;
                return;
            }
    }

    /// <summary>
    /// Falls back to Area when no tab is selected or its tag does not parse as a PresetKind.
    /// </summary>
    private PresetKind CurrentKind =>
        Tabs.SelectedItem is TabItem ti && Enum.TryParse((string)ti.Tag, out PresetKind k)
            ? k : PresetKind.Area;

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from combo boxes and lists inside the tabs, so only events
        // raised by a TabControl count as tab switches.
        if (!_ready || e.OriginalSource is not TabControl) return;
        _settings.Settings.LastPresetTab = CurrentKind.ToString();
        _settings.Save();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var kind = CurrentKind;
        // The colour index rotates by total preset count; with 7 presets and a palette of 6 the
        // new preset gets index 1. Highlights get the same 24 px band width the service seeds and
        // migrates to.
        _service.Add(new Preset
        {
            Kind = kind,
            Name = $"New {kind}",
            ColorIndex = _service.Presets.Count % MeasurePalette.Count,
            Symbol = CountSymbol.Dot,
            Width = kind == PresetKind.Highlight ? 24 : 0,
        });
    }

    // Preset rows edit live — commit on a user change so the shared Save() never
    // persists mid-construction half‑wired state.
    private void OnSwatchClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Preset p) return;
        // Custom color popup, same flow as measurements and highlights.
        ColorPickPopup.Open((FrameworkElement)sender, this, p.EffectiveColor,
            i => { p.SetPaletteColor(i); _service.Save(); },
            c => { p.SetCustomColor(c); _service.Save(); });
    }

    private void OnCycleSymbol(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Preset p)
        {
            // Steps through the first five symbol values by integer value, wrapping from 4 back to
            // 0.
            p.Symbol = (CountSymbol)(((int)p.Symbol + 1) % 5);
            _service.Save();
        }
    }

    private void OnWidthChanged(object sender, SelectionChangedEventArgs e) { if (_ready) _service.Save(); }
    private void OnFillChanged(object sender, RoutedEventArgs e) { if (_ready) _service.Save(); }
    private void OnLineStyleChanged(object sender, SelectionChangedEventArgs e) { if (_ready) _service.Save(); }

    private void OnDeletePreset(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Preset p)
            _service.Remove(p);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// A final save on close persists the collection whatever the handlers above did or skipped.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) => _service.Save();
}
