/*
 * Moves a plan between a loaded PlanDocument, the in-memory model and the ProjectManifest DTOs,
 * and keeps the document and per-page calibration. SetImported, LoadProject and ResetToWelcome all
 * call Clear first and Open last; LoadProject fills the lists in between and recomputes each
 * measurement's value before Open shows page 0. BuildManifest mirrors that mapping in the other
 * direction. Calibration changes go through Do with the previous scale as the undo value, and each
 * of them recomputes every measurement through ScalesChanged.
 */
using System.IO;
using System.Windows;

namespace Measura.Windows.ViewModels;

// The project lifecycle (import, open, save, new), dirty state, and calibration.
public sealed partial class PlanViewModel
{
    private bool _isDirty;
    /// <summary>
    /// Set from outside through ActivePageCalibrated, independent of the current page's own
    /// calibration.
    /// </summary>
    private bool _activePageCalibrated;
    /// <summary>
    /// Null means the document has no default scale.
    /// </summary>
    private CalibrationScale? _documentDefault;
    /// <summary>
    /// Keyed by zero-based page index; a page without an entry falls back to _documentDefault.
    /// </summary>
    private readonly Dictionary<int, CalibrationScale> _pageOverrides = new();

    // ---------------- lifecycle ----------------

    /// A freshly imported plan: untitled and clean.
    public void SetImported(PlanDocument doc)
    {
        Clear();
        // A null path leaves ProjectPath null, so the project shows as "Untitled" until saved.
        Open(doc, null);
    }

    /// An opened `.measura`: every manifest field back into the model.
    public void LoadProject(PlanDocument doc, ProjectManifest manifest, string path)
    {
        Clear();
        _documentDefault = Scale(manifest.DocumentDefault);
        // Calibration is restored before the measurements so the RefreshValue pass further down
        // sees the loaded scales.
        foreach (var (page, cal) in manifest.PageOverrides) _pageOverrides[page] = Scale(cal)!;
        // Blank labels are dropped rather than stored.
        foreach (var (page, label) in manifest.PageLabels)
            if (!string.IsNullOrWhiteSpace(label)) _pageLabels[page] = label;

        // Any Kind string other than "Linear" loads as Area; an unknown or missing LineStyle
        // parses case-insensitively and otherwise becomes Solid.
        _measurements.AddRange(manifest.Measurements.Select(d => new Measurement
        {
            Id = d.Id, PageIndex = d.PageIndex, Label = d.Label, Points = Points(d.Points),
            Kind = d.Kind == nameof(MeasurementKind.Linear) ? MeasurementKind.Linear : MeasurementKind.Area,
            ColorIndex = d.ColorIndex, ColorArgb = d.ColorArgb,
            Fill = d.Fill ?? false,   // older projects: the default, no fill
            LineStyle = Enum.TryParse<LineStyle>(d.LineStyle, true, out var ls) ? ls : LineStyle.Solid,
        }));
        // An unknown Symbol name becomes Dot.
        foreach (var d in manifest.Categories)
            Categories.Add(new CountCategory
            {
                Id = d.Id, Name = d.Name, ColorIndex = d.ColorIndex, ColorArgb = d.ColorArgb, IsVisible = d.IsVisible,
                Symbol = Enum.TryParse<CountSymbol>(d.Symbol, true, out var sym) ? sym : CountSymbol.Dot,
            });
        _marks.AddRange(manifest.Marks.Select(d => new CountMark
        {
            Id = d.Id, CategoryId = d.CategoryId, PageIndex = d.PageIndex, Point = new Point(d.Point.X, d.Point.Y),
        }));
        _highlights.AddRange(manifest.Highlights.Select(d => new Highlight
        {
            Id = d.Id, PageIndex = d.PageIndex, Width = d.Width, Opacity = d.Opacity, Points = Points(d.Points),
            Color = MeasurePalette.Unpack(d.ColorArgb),
        }));
        _notes.AddRange(manifest.TextNotes.Select(d => new TextNote
        {
            Id = d.Id, PageIndex = d.PageIndex, Text = d.Text, Anchor = new Point(d.AnchorX, d.AnchorY),
            FontSize = d.FontSize, ColorIndex = d.ColorIndex, ColorArgb = d.ColorArgb,
            HasBackground = d.HasBackground, BackgroundArgb = d.BackgroundArgb, BackgroundOpacity = d.BackgroundOpacity,
            BoxWidth = d.BoxWidth, Rotation = d.Rotation, Bold = d.Bold,
        }));
        // An id that matches no category leaves no category active.
        SetActive(manifest.ActiveCategoryId is { } id ? GetCategory(id) : null);
        // The manifest stores only points, so every value is recomputed here from the calibration
        // loaded above.
        foreach (var m in _measurements) RefreshValue(m);
        // Open comes last so the first page shown already has the whole model.
        Open(doc, path);
    }

    /// Back to the welcome screen: no document.
    public void ResetToWelcome()
    {
        Clear();
        Open(null, null);
    }

    private void Open(PlanDocument? doc, string? path)
    {
        // Thumbnails are built after Document is set; for ResetToWelcome the document is null.
        Document = doc;
        BuildThumbnails();
        ProjectPath = path;
        // A freshly opened or imported plan starts clean, whatever the previous one was.
        IsDirty = false;
        Raise(nameof(Document), nameof(HasDocument), nameof(PageCount), nameof(MultiPage),
              nameof(ProjectPath), nameof(HasProjectPath), nameof(ProjectName), nameof(WindowTitle), nameof(HasAnyDefault));
        ShowPage(0);
    }

    // Empties the document's content and caches; presets, the pending styles and the tool stay.
    private void Clear()
    {
        // Selection is cleared before the lists it points into are emptied.
        ClearSelection();
        PlanImage = null;
        _measurements.Clear();
        _highlights.Clear();
        _notes.Clear();
        _marks.Clear();
        Categories.Clear();
        SetActive(null);
        _documentDefault = null;
        _pageOverrides.Clear();
        _pageLabels.Clear();
        _fullPages.Clear();
        // Undo and redo are emptied so no step refers to the previous document.
        _undo.Clear();
        _redo.Clear();
    }

    /// Everything the project file stores, in the manifest's shape.
    public ProjectManifest BuildManifest() => new()
    {
        SourceExtension = Document!.SourceExtension,
        PageCount = PageCount,
        DocumentDefault = Dto(_documentDefault),
        PageOverrides = _pageOverrides.ToDictionary(kv => kv.Key, kv => Dto(kv.Value)!),
        Measurements = _measurements.Select(m => new MeasurementDto
        {
            Id = m.Id, PageIndex = m.PageIndex, Kind = m.Kind.ToString(), Points = Dtos(m.Points), Label = m.Label,
            ColorIndex = m.ColorIndex, ColorArgb = m.ColorArgb, Fill = m.Fill, LineStyle = m.LineStyle.ToString(),
        }).ToList(),
        Categories = Categories.Select(c => new CountCategoryDto
        {
            Id = c.Id, Name = c.Name, Symbol = c.Symbol.ToString(), ColorIndex = c.ColorIndex, ColorArgb = c.ColorArgb,
            IsVisible = c.IsVisible,
        }).ToList(),
        Marks = _marks.Select(mk => new CountMarkDto
        {
            Id = mk.Id, CategoryId = mk.CategoryId, PageIndex = mk.PageIndex, Point = new PointDto { X = mk.Point.X, Y = mk.Point.Y },
        }).ToList(),
        Highlights = _highlights.Select(h => new HighlightDto
        {
            Id = h.Id, PageIndex = h.PageIndex, ColorArgb = Argb(h.Color), Width = h.Width, Opacity = h.Opacity, Points = Dtos(h.Points),
        }).ToList(),
        TextNotes = _notes.Select(t => new TextNoteDto
        {
            Id = t.Id, PageIndex = t.PageIndex, Text = t.Text, AnchorX = t.Anchor.X, AnchorY = t.Anchor.Y,
            FontSize = t.FontSize, ColorIndex = t.ColorIndex, ColorArgb = t.ColorArgb, HasBackground = t.HasBackground,
            BackgroundArgb = t.BackgroundArgb, BackgroundOpacity = t.BackgroundOpacity, BoxWidth = t.BoxWidth,
            Rotation = t.Rotation, Bold = t.Bold,
        }).ToList(),
        ActiveCategoryId = _activeCategory?.Id,
        PageLabels = new Dictionary<int, string>(_pageLabels),
    };

    /// The unchanged source document, embedded in the project on save.
    public byte[] SourceBytes => Document?.SourceBytes ?? [];

    /// <summary>
    /// Null means the project has never been saved or opened from a file.
    /// </summary>
    public string? ProjectPath { get; private set; }
    public bool HasProjectPath => ProjectPath != null;
    public string ProjectName => ProjectPath != null ? Path.GetFileName(ProjectPath) : "Untitled";
    /// <summary>
    /// Example: a dirty project saved as plan.measura reads "Measura — plan.measura*".
    /// </summary>
    public string WindowTitle => "Measura — " + ProjectName + (IsDirty ? "*" : "");

    /// <summary>
    /// Leaves IsDirty as it is; MarkClean is a separate call.
    /// </summary>
    public void SetSavedPath(string path)
    {
        ProjectPath = path;
        Raise(nameof(ProjectPath), nameof(HasProjectPath), nameof(ProjectName), nameof(WindowTitle));
    }

    public bool IsDirty
    {
        get => _isDirty;
        // WindowTitle is raised too because it carries the asterisk.
        private set
        {
            // Unchanged values raise nothing.
            if (value == _isDirty) return;
            _isDirty = value;
            Raise(nameof(IsDirty), nameof(WindowTitle));
        }
    }

    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// Null in gives null out, in both directions, so an absent default round-trips.
    /// </summary>
    private static CalibrationScale? Scale(CalibrationDto? d) => d == null ? null : new CalibrationScale(d.Unit, d.ValuePerDocPixel);
    private static CalibrationDto? Dto(CalibrationScale? s) => s == null ? null : new CalibrationDto { Unit = s.Unit, ValuePerDocPixel = s.ValuePerDocPixel };
    private static List<Point> Points(List<PointDto> pts) => pts.Select(p => new Point(p.X, p.Y)).ToList();
    private static List<PointDto> Dtos(List<Point> pts) => pts.Select(p => new PointDto { X = p.X, Y = p.Y }).ToList();

    // ---------------- calibration ----------------

    /// Stores length / lenPx as the document default or as one page's own scale ("ftin" kept:
    /// it converts as feet and shows lengths in feet-inches).
    public void ApplyCalibration(double length, string unit, double lenPx, CalibrationScope scope, int? page = null)
    {
        // The scale is units per document pixel. Example: 10 ft drawn over 200 document pixels
        // gives 0.05.
        var scale = new CalibrationScale(unit, length / lenPx);
        if (scope == CalibrationScope.DocumentDefault)
        {
            // The earlier default may be null, so undo can return the document to uncalibrated.
            var before = _documentDefault;
            Do("calibrate the document", () => SetDefault(scale), () => SetDefault(before));
        }
        else
        {
            // The page defaults to the current one; the label shows it one-based.
            int p = page ?? _page;
            // Null when the page had no override, so undo removes the override instead of storing
            // null.
            var before = _pageOverrides.GetValueOrDefault(p);
            Do($"calibrate page {p + 1}", () => SetOverride(p, scale), () => SetOverride(p, before));
        }
    }

    /// Drops the current page's own scale so it follows the document default again.
    public void ResetPageToDefault()
    {
        int p = _page;
        // A page without its own scale records no undo step.
        if (!_pageOverrides.TryGetValue(p, out var before)) return;
        Do($"reset page {p + 1} to the default scale", () => SetOverride(p, null), () => SetOverride(p, before));
    }

    private void SetDefault(CalibrationScale? scale)
    {
        _documentDefault = scale;
        ScalesChanged();
    }

    private void SetOverride(int page, CalibrationScale? scale)
    {
        // Removing the key, not storing null, makes EffectiveCalibration fall back to the default.
        if (scale == null) _pageOverrides.Remove(page);
        else _pageOverrides[page] = scale;
        ScalesChanged();
    }

    private void ScalesChanged()
    {
        // Measurements on every page are recomputed, since the default applies to all pages
        // without an override.
        foreach (var m in _measurements) RefreshValue(m);
        Raise(nameof(HasAnyDefault), nameof(CurrentEffectiveCalibration), nameof(IsCurrentPageCalibrated), nameof(LinearAsFeetInches));
    }

    private void RefreshValue(Measurement m)
    {
        var scale = EffectiveCalibration(m.PageIndex);
        // The "ftin" unit passes true so the value shows in feet-inches.
        m.Refresh(scale, scale?.Unit == "ftin");
    }

    /// The page's own scale, else the document default; null = not calibrated.
    public CalibrationScale? EffectiveCalibration(int page) => _pageOverrides.GetValueOrDefault(page) ?? _documentDefault;

    /// <summary>
    /// Example: with an override on page 2, page 2 uses it and other pages use the default; with
    /// neither, this is null.
    /// </summary>
    public CalibrationScale? CurrentEffectiveCalibration => EffectiveCalibration(_page);
    public bool IsCurrentPageCalibrated => CurrentEffectiveCalibration != null;
    public bool HasAnyDefault => _documentDefault != null;
    public bool LinearAsFeetInches => CurrentEffectiveCalibration?.Unit == "ftin";

    /// Whether the pane being worked in is calibrated (MainWindow sets it; the Area and Linear
    /// buttons enable on it).
    public bool ActivePageCalibrated
    {
        get => _activePageCalibrated;
        set
        {
            // Raises only when the value actually changes.
            if (value == _activePageCalibrated) return;
            _activePageCalibrated = value;
            Raise(nameof(ActivePageCalibrated));
        }
    }
}
