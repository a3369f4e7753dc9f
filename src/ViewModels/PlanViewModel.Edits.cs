/*
 * Keeps the plan's measurements, highlights, text notes and count marks in document-order lists,
 * and mirrors the current page's measurements, highlights and notes into observable collections.
 * Every add, remove, recolor and restyle goes through Do or Change with a matching reverse action.
 * Added and Removed capture the item's index before acting, so Put and Take can replay the step in
 * either direction and restore document order. One count category at a time is active, and
 * SetActive copies that into each category's IsActive flag. The pending Area and Linear presets
 * hold the style for the next measurement of that kind.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace Measura.Windows.ViewModels;

// Content, counting, styling and presets: every change here is one undo step.
public sealed partial class PlanViewModel
{
    /// <summary>
    /// Document order across all pages; the CurrentPage collections are filtered views of these
    /// lists.
    /// </summary>
    private readonly List<Measurement> _measurements = new();
    private readonly List<Highlight> _highlights = new();
    private readonly List<TextNote> _notes = new();
    private readonly List<CountMark> _marks = new();
    /// <summary>
    /// Null when no category is active, for example after Clear or after the last category is
    /// deleted.
    /// </summary>
    private CountCategory? _activeCategory;
    private Preset? _pendingArea;
    private Preset? _pendingLinear;

    // ---------------- content ----------------

    // The current page's items in document order; the sidebar and the canvas read these.
    public ObservableCollection<Measurement> CurrentPageMeasurements { get; } = new();
    public ObservableCollection<Highlight> CurrentPageHighlights { get; } = new();
    public ObservableCollection<TextNote> CurrentPageTextNotes { get; } = new();

    public IReadOnlyList<Measurement> AllMeasurements => _measurements;
    public IReadOnlyList<Highlight> AllHighlights => _highlights;
    public IReadOnlyList<TextNote> AllTextNotes => _notes;
    public IReadOnlyList<CountMark> AllMarks => _marks;

    public void AddMeasurement(Measurement m)
    {
        // The value is computed from the page's effective calibration before the item enters the
        // lists.
        RefreshValue(m);
        Added($"add “{m.Label}”", _measurements, CurrentPageMeasurements, x => x.PageIndex, m);
    }

    public void RemoveMeasurement(Measurement m) =>
        Removed($"delete “{m.Label}”", _measurements, CurrentPageMeasurements, x => x.PageIndex, m);

    public void AddHighlight(Highlight h) => Added("add highlight", _highlights, CurrentPageHighlights, x => x.PageIndex, h);
    public void RemoveHighlight(Highlight h) => Removed("delete highlight", _highlights, CurrentPageHighlights, x => x.PageIndex, h);
    public void AddTextNote(TextNote t) => Added("add text", _notes, CurrentPageTextNotes, x => x.PageIndex, t);
    public void RemoveTextNote(TextNote t) => Removed("delete text", _notes, CurrentPageTextNotes, x => x.PageIndex, t);
    /// <summary>
    /// Marks have no page collection, so Put and Take only touch _marks.
    /// </summary>
    public void AddMark(CountMark mk) => Added("add mark", _marks, null, x => x.PageIndex, mk);
    public void RemoveMark(CountMark mk) => Removed("remove mark", _marks, null, x => x.PageIndex, mk);

    /// <summary>
    /// The index is taken before Do, so a redo after undo puts the item back at the same spot.
    /// Example: with 3 items, at is 3, undo removes the item, and redo inserts it at 3 again.
    /// </summary>
    private void Added<T>(string label, List<T> all, ObservableCollection<T>? page, Func<T, int> pageOf, T item) where T : class
    {
        int at = all.Count;
        Do(label, () => Put(all, page, pageOf, item, at), () => Take(all, page, item));
    }

    private void Removed<T>(string label, List<T> all, ObservableCollection<T>? page, Func<T, int> pageOf, T item) where T : class
    {
        // Undo reinserts at this captured index, restoring the item's place among its neighbours.
        int at = all.IndexOf(item);
        Do(label, () => Take(all, page, item), () => Put(all, page, pageOf, item, at));
    }

    // Inserts at a document-order index, and into the page list at the matching place.
    private void Put<T>(List<T> all, ObservableCollection<T>? page, Func<T, int> pageOf, T item, int at)
    {
        // Items on other pages go only into the full list.
        all.Insert(at, item);
        // The page position is the number of earlier items on the current page. Example: all is
        // A(p0), B(p1), C(p0); inserting D at 2 on page 0 counts only A, so the page list becomes
        // A, D, C.
        if (page != null && pageOf(item) == _page)
            page.Insert(all.Take(at).Count(x => pageOf(x) == _page), item);
    }

    private void Take<T>(List<T> all, ObservableCollection<T>? page, T item) where T : class
    {
        // Remove on the page collection is a no-op when the item is on another page.
        all.Remove(item);
        page?.Remove(item);
        Deselect(item);
    }

    // ---------------- counting ----------------

    public ObservableCollection<CountCategory> Categories { get; } = new();

    public CountCategory? ActiveCategory => _activeCategory;
    public string ActiveCategoryName => _activeCategory?.Name ?? "Count";

    /// A new category ("Count N" unless named) in the next palette colour, made active.
    public CountCategory AddCategory(string? name = null)
    {
        // n starts at Count + 1 and skips names already taken. Example: with "Count 1" and "Count
        // 3" present, n starts at 3, which is taken, so the new name is "Count 4". The colour is
        // the category count before adding, wrapped by the palette size.
        int n = Categories.Count + 1;
        while (name == null && Categories.Any(c => c.Name == $"Count {n}")) n++;
        var cat = new CountCategory { Name = name ?? $"Count {n}", ColorIndex = Categories.Count % MeasurePalette.Count };
        AddCategoryStep(cat);
        return cat;
    }

    private void AddCategoryStep(CountCategory cat)
    {
        // The previously active category is captured so undo reactivates it rather than leaving
        // none.
        var before = _activeCategory;
        Do($"add category “{cat.Name}”",
            () => { Categories.Add(cat); SetActive(cat); },
            () => { Categories.Remove(cat); SetActive(before); });
    }

    /// The category the next count goes into: the active one, else the first, else a new one.
    public CountCategory EnsureActiveCategory()
    {
        // Activating an existing category here is not an undo step; only the AddCategory branch
        // records one.
        if (_activeCategory != null) return _activeCategory;
        if (Categories.Count > 0) { SetActive(Categories[0]); return Categories[0]; }
        return AddCategory();
    }

    // The redraw refreshes the tool strip, which a click on a row doesn't when Count is already on.
    public void SetActiveCategory(CountCategory cat) { SetActive(cat); RaiseVisualChanged(); }

    /// <summary>
    /// Passing null clears every IsActive flag.
    /// </summary>
    private void SetActive(CountCategory? cat)
    {
        _activeCategory = cat;
        foreach (var c in Categories) c.IsActive = c == cat;
        Raise(nameof(ActiveCategory), nameof(ActiveCategoryName));
    }

    public CountCategory? GetCategory(Guid id) => Categories.FirstOrDefault(c => c.Id == id);

    public bool CategoryHasMarks(CountCategory cat) => _marks.Any(mk => mk.CategoryId == cat.Id);

    /// Deletes a category with its marks; undo brings both back where they were.
    public void RemoveCategory(CountCategory cat)
    {
        int at = Categories.IndexOf(cat);
        // Each mark is paired with its index in _marks; the pairs are in ascending index order.
        var marks = _marks.Select((mk, i) => (mk, i)).Where(x => x.mk.CategoryId == cat.Id).ToList();
        bool wasActive = cat == _activeCategory;
        Do($"delete category “{cat.Name}”",
            () =>
            {
                foreach (var (mk, _) in marks) Take(_marks, null, mk);
                Categories.Remove(cat);
                // Deleting the active category activates the first remaining one, or none when the
                // list is now empty.
                if (wasActive) SetActive(Categories.FirstOrDefault());
            },
            () =>
            {
                Categories.Insert(at, cat);
                // Reinserting in ascending index order puts each mark back at its original index.
                // Example: marks taken from 1 and 3 go back at 1, then at 3.
                foreach (var (mk, i) in marks) _marks.Insert(i, mk);
                if (wasActive) SetActive(cat);
            });
    }

    /// The nearest mark of a visible category on the current page; with onlyIfNear, none beyond radius.
    public CountMark? NearestMark(Point doc, double radius, bool onlyIfNear)
    {
        // Marks whose category is hidden or cannot be found are skipped; MinBy gives null when
        // nothing is left.
        var best = _marks
            .Where(mk => mk.PageIndex == _page && GetCategory(mk.CategoryId)?.IsVisible == true)
            .MinBy(mk => (mk.Point - doc).Length);
        // Example: the nearest mark is 12 away and the radius is 10; with onlyIfNear the result is
        // null, without it that mark.
        return best != null && onlyIfNear && (best.Point - doc).Length > radius ? null : best;
    }

    /// Counting into a preset: its category if one has that name, else a new one in its style.
    public void ApplyCountPreset(Preset p)
    {
        // Names match exactly; an existing category keeps its own colour and symbol, and
        // activating it is not an undo step.
        if (Categories.FirstOrDefault(c => c.Name == p.Name) is { } existing) SetActive(existing);
        else AddCategoryStep(new CountCategory { Name = p.Name, ColorIndex = p.ColorIndex, ColorArgb = p.ColorArgb, Symbol = p.Symbol });
    }

    /// <summary>
    /// Index and custom ARGB change as one pair, so undo restores both; a palette pick clears the
    /// custom colour.
    /// </summary>
    public void RecolorCategory(CountCategory c, int paletteIndex) =>
        Change($"recolor “{c.Name}”", (c.ColorIndex, c.ColorArgb), (paletteIndex, (uint?)null), v => (c.ColorIndex, c.ColorArgb) = v);

    /// <summary>
    /// Keeps the exact colour plus the nearest palette index, as Preset.SetCustomColor does.
    /// </summary>
    public void RecolorCategoryCustom(CountCategory c, Color color) =>
        Change($"recolor “{c.Name}”", (c.ColorIndex, c.ColorArgb), (MeasurePalette.NearestIndex(color), (uint?)Argb(color)), v => (c.ColorIndex, c.ColorArgb) = v);

    public void RestyleCategory(CountCategory c, CountSymbol symbol) =>
        Change($"change the symbol of “{c.Name}”", c.Symbol, symbol, v => c.Symbol = v);

    /// Keeps every category's "on this page / in all" tally current.
    private void RefreshCounts()
    {
        // Example: a category with marks on pages 0, 0 and 2, viewed on page 0, reads "2 / 3".
        // Every category scans all marks.
        foreach (var c in Categories)
        {
            int total = 0, here = 0;
            foreach (var mk in _marks)
                if (mk.CategoryId == c.Id) { total++; if (mk.PageIndex == _page) here++; }
            c.CountText = $"{here} / {total}";
        }
    }

    // ---------------- styling ----------------

    public void RecolorMeasurement(Measurement m, int paletteIndex) =>
        Change($"recolor “{m.Label}”", (m.ColorIndex, m.ColorArgb), (paletteIndex, (uint?)null), v => (m.ColorIndex, m.ColorArgb) = v);

    public void RecolorMeasurementCustom(Measurement m, Color color) =>
        Change($"recolor “{m.Label}”", (m.ColorIndex, m.ColorArgb), (MeasurePalette.NearestIndex(color), (uint?)Argb(color)), v => (m.ColorIndex, m.ColorArgb) = v);

    public void SetMeasurementFill(Measurement m, bool fill) =>
        Change(fill ? $"fill “{m.Label}”" : $"unfill “{m.Label}”", m.Fill, fill, v => m.Fill = v);

    /// <summary>
    /// The label uses the enum name in lower case, for example "solid line for …".
    /// </summary>
    public void SetMeasurementLineStyle(Measurement m, LineStyle style) =>
        Change($"{style.ToString().ToLowerInvariant()} line for “{m.Label}”", m.LineStyle, style, v => m.LineStyle = v);

    /// <summary>
    /// Change gets the old and the new value so undo can put the old one back.
    /// </summary>
    public void RecolorHighlight(Highlight h, Color color) => Change("recolor highlight", h.Color, color, v => h.Color = v);

    public void ResizeHighlight(Highlight h, double width) => Change("resize highlight", h.Width, width, v => h.Width = v);

    public PresetService Presets { get; } = new();

    /// The style the next Area or Linear measurement takes (a saved preset or an ad-hoc one).
    public Preset? PendingPreset(MeasurementKind kind) => kind == MeasurementKind.Area ? _pendingArea : _pendingLinear;

    public void SetPendingPreset(Preset p)
    {
        // Any kind other than Area fills the Linear slot.
        if (p.Kind == PresetKind.Area) _pendingArea = p;
        else _pendingLinear = p;
    }

    /// <summary>
    /// A goes in the top byte, then R, G and B. Example: A 0xFF, R 0x21, G 0x96, B 0xF3 packs to
    /// 0xFF2196F3.
    /// </summary>
    private static uint Argb(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
}
