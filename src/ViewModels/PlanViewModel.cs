using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Measura.Windows.ViewModels;

/// <summary>
/// Everything MainWindow shows and edits: the document and its pages, the annotations, the
/// calibration, count categories, the selection, undo/redo and the project file state.
/// Edits go through here so each one is one undo step, marks the project dirty and redraws.
/// </summary>
public sealed partial class PlanViewModel : INotifyPropertyChanged
{
    private const double ThumbWidth = 160;

    private int _page;
    private BitmapSource? _planImage;
    private string _statusText = "";
    private Tool _tool = Tool.Pan;
    private readonly Dictionary<int, BitmapSource> _fullPages = new();
    private readonly Dictionary<int, string> _pageLabels = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? VisualChanged;
    public event Action<Tool>? ToolChanged;
    public event Action? PageLabelsChanged;

    // ---------------- document & pages ----------------

    public PlanDocument? Document { get; private set; }
    public bool HasDocument => Document != null;
    public int PageCount => Document?.PageCount ?? 0;
    public bool MultiPage => PageCount > 1;

    public int CurrentPageIndex
    {
        get => _page;
        set
        {
            if (Math.Clamp(value, 0, Math.Max(0, PageCount - 1)) != _page) ShowPage(value);
        }
    }

    /// 1-based, for the page box. An out-of-range entry clamps, and the box re-reads.
    public int PageNumber
    {
        get => _page + 1;
        set
        {
            CurrentPageIndex = value - 1;
            Raise(nameof(PageNumber));
        }
    }

    public void GoToPage(int index) => CurrentPageIndex = index;
    public void NextPage() => CurrentPageIndex = _page + 1;
    public void PrevPage() => CurrentPageIndex = _page - 1;

    public double DocumentWidth => Document?.PagePixelSize(_page).Width ?? 0;
    public double DocumentHeight => Document?.PagePixelSize(_page).Height ?? 0;

    /// The left pane's picture: the thumbnail stand-in, then the full render.
    public BitmapSource? PlanImage
    {
        get => _planImage;
        set { _planImage = value; Raise(nameof(PlanImage)); }
    }

    public BitmapSource? CachedFullPage(int page) => _fullPages.GetValueOrDefault(page);
    public void CacheFullPage(int page, BitmapSource bmp) => _fullPages[page] = bmp;

    public ObservableCollection<PageThumb> Thumbnails { get; } = new();

    public BitmapSource? ThumbnailImage(int page) =>
        page >= 0 && page < Thumbnails.Count ? Thumbnails[page].Image : null;

    /// Draws a page's card once. Queued renders can outlive the document they were
    /// scheduled for, hence the range check.
    public void RenderThumbnailIfNeeded(int page)
    {
        if (Document is not { } doc || page < 0 || page >= Thumbnails.Count || Thumbnails[page].Image != null) return;
        var src = CachedFullPage(page) ?? doc.RenderPage(page);
        double s = ThumbWidth / src.PixelWidth;
        var small = new WriteableBitmap(new TransformedBitmap(src, new ScaleTransform(s, s)));
        var size = doc.PagePixelSize(page);
        // Copied out so the card doesn't keep the full-size page alive, at the DPI that keeps its WPF
        // size the page's doc size: it stands in for the page on the canvas and in EdgeMap.Build.
        var thumb = BitmapSource.Create(small.PixelWidth, small.PixelHeight,
            96 * small.PixelWidth / size.Width, 96 * small.PixelHeight / size.Height, small.Format, small.Palette,
            small.BackBuffer, small.BackBufferStride * small.PixelHeight, small.BackBufferStride);
        thumb.Freeze();
        Thumbnails[page].Image = thumb;
    }

    /// The user's title for a page, or null when it has none.
    public string? PageLabel(int page) => _pageLabels.GetValueOrDefault(page);

    /// Renames a page; a blank name goes back to "Page N".
    public void RenamePage(int page, string text)
    {
        string? before = PageLabel(page);
        string? after = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (before == after) return;
        Do($"Rename page {page + 1}", () => SetPageLabel(page, after), () => SetPageLabel(page, before));
    }

    private void SetPageLabel(int page, string? label)
    {
        if (label == null) _pageLabels.Remove(page);
        else _pageLabels[page] = label;
        if (page < Thumbnails.Count) Thumbnails[page].Title = ThumbTitle(page);
        PageLabelsChanged?.Invoke();
    }

    private string ThumbTitle(int page) => PageLabel(page) ?? $"Page {page + 1}";

    private void BuildThumbnails()
    {
        Thumbnails.Clear();
        for (int i = 0; i < PageCount; i++)
            Thumbnails.Add(new PageThumb { PageIndex = i, Title = ThumbTitle(i) });
    }

    /// Switches to a page (clamped) and always announces it, so MainWindow loads it even when
    /// the index is unchanged (a new document opens on page 0 again).
    private void ShowPage(int index)
    {
        _page = Math.Clamp(index, 0, Math.Max(0, PageCount - 1));
        ClearSelection();   // Delete must not remove something on a page that isn't showing
        Fill(CurrentPageMeasurements, _measurements.Where(m => m.PageIndex == _page));
        Fill(CurrentPageHighlights, _highlights.Where(h => h.PageIndex == _page));
        Fill(CurrentPageTextNotes, _notes.Where(t => t.PageIndex == _page));
        RefreshCounts();
        Raise(nameof(CurrentPageIndex), nameof(PageNumber), nameof(DocumentWidth), nameof(DocumentHeight),
              nameof(LinearAsFeetInches), nameof(IsCurrentPageCalibrated), nameof(CurrentEffectiveCalibration));
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    // ---------------- selection ----------------
    // At most one thing is selected; its IsSelected flag mirrors that for the overlays.

    private Measurement? _selMeasurement;
    private CountMark? _selMark;
    private Highlight? _selHighlight;
    private TextNote? _selNote;

    public Measurement? SelectedMeasurement
    {
        get => _selMeasurement;
        set { if (value != _selMeasurement) Select(value); }
    }

    public CountMark? SelectedMark
    {
        get => _selMark;
        set { if (value != _selMark) Select(value); }
    }

    public Highlight? SelectedHighlight
    {
        get => _selHighlight;
        set { if (value != _selHighlight) Select(value); }
    }

    public TextNote? SelectedTextNote
    {
        get => _selNote;
        set { if (value != _selNote) Select(value); }
    }

    private void Select(object? item)
    {
        if (_selMeasurement != null) _selMeasurement.IsSelected = false;
        if (_selHighlight != null) _selHighlight.IsSelected = false;
        if (_selNote != null) _selNote.IsSelected = false;
        _selMeasurement = item as Measurement;
        _selMark = item as CountMark;
        _selHighlight = item as Highlight;
        _selNote = item as TextNote;
        if (_selMeasurement != null) _selMeasurement.IsSelected = true;
        if (_selHighlight != null) _selHighlight.IsSelected = true;
        if (_selNote != null) _selNote.IsSelected = true;
        Raise(nameof(SelectedMeasurement), nameof(SelectedMark), nameof(SelectedHighlight), nameof(SelectedTextNote));
        RaiseVisualChanged();
    }

    private void ClearSelection()
    {
        if (_selMeasurement != null || _selMark != null || _selHighlight != null || _selNote != null) Select(null);
    }

    // An item leaving the document can't stay selected.
    private void Deselect(object item)
    {
        if (item == _selMeasurement || item == _selMark || item == _selHighlight || item == _selNote) Select(null);
    }

    // ---------------- misc ----------------

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; Raise(nameof(StatusText)); }
    }

    public Tool CurrentTool
    {
        get => _tool;
        set
        {
            if (value == _tool) return;
            _tool = value;
            Raise(nameof(CurrentTool));
            ToolChanged?.Invoke(value);
        }
    }

    public void RaiseVisualChanged() => VisualChanged?.Invoke();

    private void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
