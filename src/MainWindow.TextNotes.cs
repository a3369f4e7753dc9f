/*
 * Builds the main window, wires its events, and draws each pane's highlight, measurement and text
 * layers from the view model and the saved settings. It also runs the text-note tools: placing a
 * note, typing it in an inline TextBox, then dragging, rotating, resizing or restyling it. Each
 * gesture is held in shared fields that a begin method sets and its end method clears, with the
 * mouse captured while it runs. Drags, rotations, resizes and text edits pass their before and
 * after states to the view model when they end. Style commands change the selected note if there
 * is one, and otherwise change the saved defaults for the next note. The element accessors all go
 * through ActivePane, so input and editing act on whichever pane is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Measura.Core;

namespace Measura.Windows;

// Construction, each pane's overlays, text notes (place, edit, move, rotate, resize, style) and the sidebar
public partial class MainWindow : Window
{
    /// <summary>
    /// Text of the note when editing began. CommitTextEdit compares the box's text with it to skip
    /// unchanged edits, and passes it as the undo value.
    /// </summary>
    private string _editOldText = "";

    private readonly PlanViewModel _vm = new();
    private readonly SettingsService _settings = new();
    private readonly List<Point> _draftPoints = new();
    private readonly List<Point> _highlightPoints = new();
    private int _dragVertexIndex = -1;   // < 0 = not dragging a vertex

    private readonly SnapEngine _snapEngine = new();
    /// <summary>
    /// Latest snap result. RefreshPaneOverlay shows it only while snap feedback applies, and
    /// otherwise passes SnapResult.None.
    /// </summary>
    private SnapResult _lastSnap = SnapResult.None;

    // Serializes PDF opens.
    private readonly SemaphoreSlim _pdfGate = new(1, 1);

    /// <summary>
    /// InitializeComponent has to run first, because the named elements and the pane accessors used
    /// below only exist after it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        // Input on the ACTIVE pane's viewport; HookRightPane wires the right one.
        Viewport.MouseWheel += OnViewportMouseWheel;
        Viewport.MouseDown += OnViewportMouseDown;
        Viewport.MouseMove += OnViewportMouseMove;
        Viewport.MouseUp += OnViewportMouseUp;
        Viewport.MouseLeave += OnViewportMouseLeave;
        TextEditBox.KeyDown += OnTextEditKeyDown;
        TextEditBox.LostFocus += OnTextEditLostFocus;
        HookRightPane();

        // The welcome screen only raises requests; this window opens the import or project dialog
        // for them.
        Welcome.ImportRequested += (_, _) => ImportDialog();
        Welcome.OpenProjectRequested += (_, _) => OpenProjectDialog();

        // Every visual change in the view model redraws the overlays.
        _vm.VisualChanged += RefreshOverlay;
        _vm.ToolChanged += OnToolChanged;
        _vm.PropertyChanged += OnVmPropertyChanged;

        if (!App.HeadlessMode)
        {
            // First-run defaults for the highlight presets, seeded once. Skipped under HEADLESS
            // so the real settings are not written.
            if (!_settings.Settings.HighlightPresetsSeeded)
            {
                _vm.Presets.EnsureHighlightDefaults();
                _settings.Settings.HighlightPresetsSeeded = true;
                _settings.Save();
            }

            RestoreWindowPlacement();
        }
        // The menu check mark is read from settings even in headless mode, where saved placement
        // and preset seeding are skipped.
        ShowNamesMenuItem.IsChecked = _settings.Settings.ShowMeasureNamesOnCanvas;
        RestoreSidebarSplit();
        RestoreSidebar();
        RestoreThumbStrip();
        // The viewport's size isn't final at construction, so re-clamp the thumbnail strip once things have laid out.
        Loaded += (_, _) => RestoreThumbStrip();
        // A NaN height means the strip has no explicit height yet, so there is nothing to re-apply
        // on resize.
        SizeChanged += (_, _) => { if (!double.IsNaN(ThumbScroller.Height)) ApplyThumbStrip(ThumbScroller.Height); };
        UpdateToolStatus();
    }

    /// <summary>
    /// Pushes the current state into one pane's three layers and invalidates each one. Drafts, the
    /// brush preview, snap feedback and the hidden editing note are applied only to the active
    /// pane, so the other pane shows finished items only.
    /// </summary>
    private void RefreshPaneOverlay(CanvasPane pane)
    {
        int pageIndex = pane.PageIndex;
        double scale = pane.Scale;
        bool active = ActivePane == pane;

        var hl = pane.HighlightLayer;
        hl.Scale = scale;
        hl.Items = HighlightsOn(pageIndex);
        // The in-progress stroke uses the default colour and the saved width at a fixed 0.35
        // opacity.
        if (active && _painting)
        {
            hl.DraftPoints = _highlightPoints;
            hl.DraftColor = DefaultHighlightColor;
            hl.DraftWidth = _settings.Settings.HighlightWidth;
            hl.DraftOpacity = 0.35;
        }
        else
        {
            hl.DraftPoints = null;
        }
        // The brush circle shows only with the Highlight tool and a known cursor position.
        if (active && _vm.CurrentTool == Tool.Highlight && _brushPreviewDoc is { } cursor)
        {
            hl.BrushPreviewCenter = cursor;
            hl.BrushPreviewColor = DefaultHighlightColor;
            hl.BrushPreviewWidth = _settings.Settings.HighlightWidth;
        }
        else
        {
            hl.BrushPreviewCenter = null;
        }
        hl.Invalidate();

        var ml = pane.MeasureLayer;
        ml.Scale = scale;
        ml.ShowNames = _settings.Settings.ShowMeasureNamesOnCanvas;
        ml.Items = MeasurementsOn(pageIndex);
        ml.Marks = MarksOn(pageIndex);
        ml.CategoryOf = id => _vm.GetCategory(id);
        // The selected mark is passed on only if it lies on this pane's page.
        ml.SelectedMark = _vm.SelectedMark?.PageIndex == pageIndex ? _vm.SelectedMark : null;
        if (active && _isDrafting)
        {
            ml.DraftKind = DraftIsArea ? MeasurementKind.Area : MeasurementKind.Linear;
            ml.DraftPoints = _draftPoints;
            ml.CursorDoc = _drawCursor;
            ml.DraftClosable = DraftClosableNow();
        }
        else
        {
            ml.DraftKind = null;
            ml.DraftPoints = null;
            ml.CursorDoc = null;
            ml.DraftClosable = false;
        }
        // Snap feedback also for the Mark tool and while dragging, even between draft points.
        bool feedback = active
            && (_vm.CurrentTool is Tool.Area or Tool.Linear or Tool.Count || _isDrafting
                || _dragMeas != null || _calState != CalibrationState.Off);
        ml.ActiveSnap = feedback ? _lastSnap : SnapResult.None;
        // Debug overlay too while dragging, so the 14 px search area can be compared with a
        // corner the cursor has naturally stopped at.
        ml.Debug = feedback && _debugSnap ? _lastSnapDebug : null;
        ml.Invalidate();

        var tl = pane.TextLayer;
        tl.Scale = scale;
        tl.Items = TextNotesOn(pageIndex);
        tl.Skip = active ? _editingNote : null;   // the live box is showing while editing
        tl.Invalidate();
    }

    /// <summary>
    /// Angle of p around c in degrees, from Atan2, in the range (-180, 180]. For example, c = (0,0)
    /// and p = (0,10) gives 90.
    /// </summary>
    private static double AngleDeg(Point c, Point p) => Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;

    // ---- Text-note styling (toolbar swatches, keyboard, context menu) ----

    private static double NormalizeDeg(double d)
    {
        d %= 360;
        return d < 0 ? d + 360 : d;
    }

    /// <summary>The default colour for the next text note.</summary>
    private Color DefaultTextColor
    {
        // Drops the alpha byte and takes bits 16–23, 8–15 and 0–7 as R, G and B. For example,
        // 0xFF336699 gives (0x33, 0x66, 0x99).
        get
        {
            uint a = _settings.Settings.TextColorArgb;
            return Color.FromRgb((byte)(a >> 16), (byte)(a >> 8), (byte)a);
        }
    }

    private uint DefaultTextColorArgb => _settings.Settings.TextColorArgb;
    private double DefaultTextSize => _settings.Settings.TextFontSize;
    private bool DefaultTextBold => _settings.Settings.TextBold;
    private bool DefaultTextBackground => _settings.Settings.TextBackground;

    /// <summary>Device pixels per DIP; 1 when it can't be read.</summary>
    private double PixelsPerDip()
    {
        // Falls back to 1 if the value is not positive or if the DPI query throws.
        try { double p = VisualTreeHelper.GetDpi(this).PixelsPerDip; return p > 0 ? p : 1; }
        catch { return 1; }
    }

    /// <summary>Headless probe: selects the first note on the current page.</summary>
    internal void DebugSelectFirstTextNote()
    {
        // Does nothing if the page has no notes.
        var n = _vm.CurrentPageTextNotes.FirstOrDefault();
        if (n != null) { _vm.SelectedTextNote = n; RefreshOverlay(); }
    }
    /// <summary>
    /// Commits any open edit first, so starting a new note does not lose the typed text. The mouse
    /// capture makes sure the release reaches EndTextPlacement even outside the viewport.
    /// </summary>
    private void StartTextPlacement(Point screen, Point doc)
    {
        if (_editingNote != null) CommitTextEdit();
        _placingText = true;
        _textDraggedPlace = false;
        _textPlaceStartScreen = screen;
        _textPlaceStartDoc = doc;
        Viewport.CaptureMouse();
    }

    /// <summary>
    /// Returns false when no placement is running, so the caller can try other handling.
    /// </summary>
    private bool UpdateTextPlacement(Point screen)
    {
        if (!_placingText) return false;
        // Once the cursor has moved more than 4 screen pixels, the gesture counts as a drag, even
        // if the cursor comes back.
        if ((screen - _textPlaceStartScreen).Length > 4) _textDraggedPlace = true;
        return true;
    }

    private void EndTextPlacement(Point screen)
    {
        if (!_placingText) return;
        _placingText = false;
        if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();

        // A drag sets a wrapping width of at least 60 document units, and the anchor takes the
        // leftmost X but keeps the starting Y. For example, start (200,50) and release (120,90)
        // give width 80 and anchor (120,50). A plain click leaves BoxWidth null, so the note does
        // not wrap.
        var cursorDoc = ScreenToDocument(screen);
        double? boxWidth = null;
        Point anchor = _textPlaceStartDoc;
        if (_textDraggedPlace)
        {
            boxWidth = Math.Max(60, Math.Abs(cursorDoc.X - _textPlaceStartDoc.X));
            anchor = new Point(Math.Min(_textPlaceStartDoc.X, cursorDoc.X), _textPlaceStartDoc.Y);
        }
        // The note is built from the current defaults but is not added to the view model until
        // CommitTextEdit gets non-blank text.
        var note = new TextNote
        {
            PageIndex = ActivePage,
            Anchor = anchor,
            Text = "",
            FontSize = DefaultTextSize,
            ColorArgb = DefaultTextColorArgb,
            Bold = DefaultTextBold,
            HasBackground = DefaultTextBackground,
            BoxWidth = boxWidth
        };
        BeginTextEdit(note, isNew: true);
    }

    // ---- Text editing ------------------------------------------------------

    private void BeginTextEdit(TextNote note, bool isNew)
    {
        // An edit already open on a different note is committed. Re-entering the same note keeps
        // the current edit.
        if (_editingNote != null && !ReferenceEquals(_editingNote, note)) CommitTextEdit();
        _editingNote = note;
        _editingIsNew = isNew;
        _editOldText = note.Text;
        // Skip stops the layer from drawing the note while the live box stands in for it.
        TextLayer.Skip = note;
        RefreshOverlay();

        var pos = DocumentToScreen(note.Anchor);
        // The box sits a few pixels up and left of the anchor's screen position.
        TextEditBox.Margin = new Thickness(pos.X - 3, pos.Y - 2, 0, 0);
        TextEditBox.FontWeight = note.Bold ? FontWeights.Bold : FontWeights.Normal;
        // Font size follows the zoom, with a minimum of 6. For example, 12 at scale 0.25 would be
        // 3, so it becomes 6.
        TextEditBox.FontSize = Math.Max(6, note.FontSize * CurrentScale);
        TextEditBox.Foreground = new SolidColorBrush(note.EffectiveColor);
        TextEditBox.Background = note.HasBackground ? new SolidColorBrush(note.BackgroundColor) : Brushes.White;
        // A wrapped note gives the box its scaled width, at least 24. An unwrapped note clears the
        // width so the box sizes to its text.
        if (note.BoxWidth is { } w)
        {
            TextEditBox.TextWrapping = TextWrapping.Wrap;
            TextEditBox.Width = Math.Max(24, w * CurrentScale);
        }
        else
        {
            TextEditBox.TextWrapping = TextWrapping.NoWrap;
            TextEditBox.ClearValue(FrameworkElement.WidthProperty);
        }
        TextEditBox.Text = note.Text;
        TextEditBox.Visibility = Visibility.Visible;
        TextEditBox.Focus();
        TextEditBox.SelectAll();
        TextEditBox.CaretIndex = TextEditBox.Text.Length;
    }

    // Enter places the note ("type, then Enter"); Escape drops the edit.
    private void OnTextEditKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { CommitTextEdit(); e.Handled = true; }
        else if (e.Key == Key.Escape) { CancelTextEdit(); e.Handled = true; }
    }

    /// <summary>
    /// Clicking away commits rather than cancels.
    /// </summary>
    private void OnTextEditLostFocus(object sender, RoutedEventArgs e)
    {
        if (_editingNote != null) CommitTextEdit();
    }

    private void CommitTextEdit()
    {
        var note = _editingNote;
        if (note == null) return;
        bool isNew = _editingIsNew;
        string old = _editOldText;
        // _editingNote is cleared before the box is hidden and the viewport is focused. A
        // LostFocus raised by those steps then finds no note and returns early, instead of
        // committing twice.
        _editingNote = null;

        string newText = TextEditBox.Text;
        HideTextEditBox();

        // Blank or whitespace text deletes an existing note. A new note was never added, so it is
        // simply dropped.
        if (string.IsNullOrWhiteSpace(newText))
        {
            if (!isNew) _vm.RemoveTextNote(note);   // emptying a note deletes it
            // A cancelled new note leaves nothing behind.
        }
        else if (isNew)
        {
            // The text is set before AddTextNote, and the note's style becomes the default for the
            // next note.
            note.Text = newText;
            _vm.AddTextNote(note);
            _vm.SelectedTextNote = note;
            SaveLastTextStyle(note);
        }
        else if (newText != old)
        {
            // Nothing is recorded when the text is unchanged.
            _vm.RecordTextEdit(note, "Edit text", () => note.Text = newText, () => note.Text = old);
        }

        TextLayer.Skip = null;
        RefreshOverlay();
        Viewport.Focus();
    }

    /// <summary>
    /// The box text is never written to the note, so an existing note keeps its text, and a new
    /// note, never added, disappears.
    /// </summary>
    private void CancelTextEdit()
    {
        if (_editingNote == null) return;
        _editingNote = null;
        HideTextEditBox();
        TextLayer.Skip = null;
        RefreshOverlay();
        Viewport.Focus();
    }

    private void HideTextEditBox()
    {
        TextEditBox.Visibility = Visibility.Collapsed;
        TextEditBox.Text = "";
    }

    // ---- Hit-test / move ---------------------------------------------------

    private TextNote? TextNoteAt(Point doc)
    {
        // Reads the DPI once for the whole loop. Returns null when no note on the current page
        // contains the point.
        double pixelsPerDip = PixelsPerDip();
        for (int i = _vm.CurrentPageTextNotes.Count - 1; i >= 0; i--)   // topmost first
            if (TextOverlay.Contains(_vm.CurrentPageTextNotes[i], doc, pixelsPerDip))
                return _vm.CurrentPageTextNotes[i];
        return null;
    }

    /// <summary>
    /// Only the selected note can be dragged, and only by pressing inside it. The grab offset keeps
    /// the note from jumping: with anchor (100,100) pressed at (110,105), the offset is (-10,-5),
    /// so moving to (200,200) puts the anchor at (190,195).
    /// </summary>
    private bool TryBeginTextDrag(Point doc)
    {
        if (_vm.SelectedTextNote is not { } note) return false;
        if (!TextOverlay.Contains(note, doc, PixelsPerDip())) return false;
        _textDragNote = note;
        _textDragOldAnchor = note.Anchor;
        _textDragGrab = note.Anchor - doc;   // keeps the grab point under the cursor
        Viewport.CaptureMouse();
        return true;
    }

    private bool UpdateTextDrag(Point doc)
    {
        if (_textDragNote == null) return false;
        // The anchor changes live for display; the move is handed to the view model only when the
        // drag ends.
        _textDragNote.Anchor = doc + _textDragGrab;
        RefreshOverlay();
        return true;
    }

    private void EndTextDrag()
    {
        if (_textDragNote == null) return;
        var note = _textDragNote;
        _textDragNote = null;
        if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();
        // Hands the view model both the starting and the final anchor of the drag.
        _vm.MoveTextNote(note, _textDragOldAnchor, note.Anchor);
    }

    // ---- Rotate / resize ---------------------------------------------------

    private bool TryBeginTextRotate(Point doc)
    {
        if (_vm.SelectedTextNote is not { } note) return false;
        // The handle's hit radius is set in screen pixels and divided by the zoom to get document
        // units. At scale 2 it covers half as many document units as pixels.
        var handle = TextOverlay.RotateHandlePoint(note, PixelsPerDip(), CurrentScale);
        if ((doc - handle).Length > TextHandleHitPx / CurrentScale) return false;
        _textRotateNote = note;
        _textGeomBefore = TextGeom.Of(note);
        _rotateStart = note.Rotation;
        // Records where the grab sits around the note's centre, so rotation follows how far the
        // cursor turns from there rather than snapping to the cursor's absolute angle.
        _rotateGrabAngle = AngleDeg(TextOverlay.Center(note, PixelsPerDip()), doc);
        Viewport.CaptureMouse();
        return true;
    }

    private bool UpdateTextRotate(Point doc)
    {
        if (_textRotateNote == null) return false;
        var note = _textRotateNote;
        double delta = AngleDeg(TextOverlay.Center(note, PixelsPerDip()), doc) - _rotateGrabAngle;
        // For example, a start of 30°, a grab angle of 90° and a cursor now at 120° give 60°.
        double angle = _rotateStart + delta;
        // Holding Shift rounds to a multiple of AngleSnapDegrees before the angle is normalised to
        // [0, 360).
        if (IsAngleSnap)
        {
            angle = Math.Round(angle / AngleSnapDegrees) * AngleSnapDegrees;
        }
        note.Rotation = NormalizeDeg(angle);
        RefreshOverlay();
        return true;
    }

    private void EndTextRotate()
    {
        if (_textRotateNote == null) return;
        var note = _textRotateNote;
        _textRotateNote = null;
        if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();
        RecordGeomEdit(note, "Rotate text", _textGeomBefore);
    }

    private bool TryBeginTextResize(Point doc)
    {
        if (_vm.SelectedTextNote is not { } note) return false;
        double pixelsPerDip = PixelsPerDip();
        var handle = TextOverlay.ResizeHandlePoint(note, pixelsPerDip);
        if ((doc - handle).Length > TextHandleHitPx / CurrentScale) return false;
        _textResizeNote = note;
        _textGeomBefore = TextGeom.Of(note);
        _resizeStartFont = note.FontSize;
        _resizeCenter = TextOverlay.Center(note, pixelsPerDip);
        // Distance from the centre measured in the note's OWN (unrotated) frame, else rotated
        // text would resize along two axes at once.
        var local = TextOverlay.RotateAbout(doc, _resizeCenter, -note.Rotation);
        // The minimum of 1 keeps the ratio in UpdateTextResize from dividing by zero when the
        // press lands on the centre.
        _resizeStartDist = Math.Max(1, (local - _resizeCenter).Length);
        Viewport.CaptureMouse();
        return true;
    }

    private bool UpdateTextResize(Point doc)
    {
        if (_textResizeNote == null) return false;
        var note = _textResizeNote;
        var local = TextOverlay.RotateAbout(doc, _resizeCenter, -note.Rotation);

        // A wrapped note resizes its wrap width, from the anchor's X to the cursor in the note's
        // own frame, clamped to 40–4000. An unwrapped note scales its font instead.
        if (note.BoxWidth != null)
        {
            // Wrapped box: horizontal extent sets the wrap width.
            note.BoxWidth = Math.Clamp(local.X - note.Anchor.X, 40, 4000);
        }
        else
        {
            // The font scales by the cursor's distance from the centre compared with the start.
            // For example, a start distance of 50 with font 12, moved to 100, gives 24, clamped to
            // 8–400.
            double ratio = (local - _resizeCenter).Length / _resizeStartDist;
            note.FontSize = Math.Clamp(_resizeStartFont * ratio, 8, 400);
        }
        RefreshOverlay();
        return true;
    }

    private void EndTextResize()
    {
        if (_textResizeNote == null) return;
        var note = _textResizeNote;
        _textResizeNote = null;
        if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();
        RecordGeomEdit(note, "Resize text", _textGeomBefore);
    }

    /// <summary>
    /// Records nothing when the geometry is unchanged, such as a press on a handle without any
    /// movement. Otherwise it passes actions that re-apply the after state and restore the before
    /// state.
    /// </summary>
    private void RecordGeomEdit(TextNote t, string label, TextGeom before)
    {
        var after = TextGeom.Of(t);
        if (before.Equals(after)) return;
        _vm.RecordTextEdit(t, label, () => after.Apply(t), () => before.Apply(t));
    }

    // ---- Style: toolbar swatches + context menu ---------------------------

    private ContextMenu BuildTextMenu()
    {
        // The menu is rebuilt each time it opens, so its checks match the current selection or
        // defaults. The first item is a disabled heading.
        var menu = new ContextMenu();
        var sel = _vm.SelectedTextNote;

        menu.Items.Add(new MenuItem { Header = sel == null ? "Text style" : "Selected text", IsEnabled = false });
        for (int i = 0; i < MeasurePalette.Count; i++)
        {
            // Each iteration gets its own copy of the index; a lambda capturing i would see the
            // value left after the loop ends.
            int idx = i;
            var item = new MenuItem { Header = MeasurePalette.NameAt(i) };
            item.Icon = new Rectangle { Width = 12, Height = 12, Fill = MeasurePalette.BrushAt(i) };
            item.Click += (_, _) => ApplyTextPaletteColor(idx);
            menu.Items.Add(item);
        }
        var custom = new MenuItem { Header = "Custom color…" };
        custom.Click += (_, _) => PickCustomTextColor();
        menu.Items.Add(custom);

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Size", IsEnabled = false });
        // The size item whose name matches the current size is shown checked.
        string currentSize = TextSizes.NameFor(sel?.FontSize ?? DefaultTextSize);
        foreach (var (name, size) in TextSizes.Sizes)
        {
            var s = new MenuItem { Header = name, IsCheckable = true, IsChecked = name == currentSize };
            s.Click += (_, _) => ApplyTextSize(size);
            menu.Items.Add(s);
        }

        menu.Items.Add(new Separator());
        var bold = new MenuItem { Header = "Bold", IsCheckable = true, IsChecked = sel?.Bold ?? DefaultTextBold };
        bold.Click += (_, _) => ToggleTextBold();
        menu.Items.Add(bold);
        var bg = new MenuItem { Header = "Background", IsCheckable = true, IsChecked = sel?.HasBackground ?? DefaultTextBackground };
        bg.Click += (_, _) => ToggleTextBackground();
        menu.Items.Add(bg);
        return menu;
    }

    private void PickCustomTextColor()
    {
        // The picker starts from the selected note's colour, or from the default colour if no note
        // is selected.
        var dialog = new ColorPickerDialog(_vm.SelectedTextNote?.EffectiveColor ?? DefaultTextColor) { Owner = this };
        if (dialog.ShowDialog() == true)
            ApplyTextCustomColor(dialog.SelectedColor);
    }

    /// <summary>Selected text → recolour it; otherwise set the default for the next note.</summary>
    private void ApplyTextPaletteColor(int idx)
    {
        if (_vm.SelectedTextNote is { } t)
            StyleEdit(t, "Recolor text", () => { t.ColorArgb = null; t.ColorIndex = idx; });   // no custom colour: use the palette entry
        else
            SaveTextColor(MeasurePalette.ColorAt(idx));
    }

    private void ApplyTextCustomColor(Color c)
    {
        if (_vm.SelectedTextNote is { } t)
            StyleEdit(t, "Recolor text", () => { t.ColorIndex = MeasurePalette.NearestIndex(c); t.ColorArgb = Pack(c); });
        else
            SaveTextColor(c);
    }

    private void ApplyTextSize(double size)
    {
        if (_vm.SelectedTextNote is { } t) StyleEdit(t, "Resize text", () => t.FontSize = size);
        else { _settings.Settings.TextFontSize = size; _settings.Save(); }
        // The status display is updated whether the selected note or the default changed.
        UpdateToolStatus();
    }

    private void ToggleTextBold()
    {
        if (_vm.SelectedTextNote is { } t) StyleEdit(t, "Bold text", () => t.Bold = !t.Bold);
        else { _settings.Settings.TextBold = !_settings.Settings.TextBold; _settings.Save(); }
    }

    private void ToggleTextBackground()
    {
        if (_vm.SelectedTextNote is { } t) StyleEdit(t, "Text background", () => t.HasBackground = !t.HasBackground);
        else { _settings.Settings.TextBackground = !_settings.Settings.TextBackground; _settings.Save(); }
    }

    private void SaveTextColor(Color c)
    {
        _settings.Settings.TextColorArgb = Pack(c);
        _settings.Save();
        UpdateToolStatus();
    }

    /// <summary>
    /// Called after a new note is committed, so the next note starts with the same colour, size,
    /// weight and background.
    /// </summary>
    private void SaveLastTextStyle(TextNote t)
    {
        _settings.Settings.TextColorArgb = Pack(t.EffectiveColor);
        _settings.Settings.TextFontSize = t.FontSize;
        _settings.Settings.TextBold = t.Bold;
        _settings.Settings.TextBackground = t.HasBackground;
        _settings.Save();
    }

    /// <summary>
    /// Alpha is always forced to 0xFF. For example, (0x33, 0x66, 0x99) packs to 0xFF336699.
    /// </summary>
    private static uint Pack(Color c) => 0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    /// <summary>
    /// Captures every style field, including the background colour and opacity that the menu does
    /// not change, so undo and redo restore the whole style.
    /// </summary>
    private static TextStyleSnapshot SnapshotStyle(TextNote t) =>
        new TextStyleSnapshot(t.ColorIndex, t.ColorArgb, t.FontSize, t.Bold, t.HasBackground, t.BackgroundArgb, t.BackgroundOpacity);

    private static void Restore(TextNote t, TextStyleSnapshot s)
    {
        t.ColorArgb = s.ColorArgb;
        t.ColorIndex = s.ColorIndex;
        t.FontSize = s.FontSize;
        t.Bold = s.Bold;
        t.HasBackground = s.HasBackground;
        t.BackgroundArgb = s.BackgroundArgb;
        t.BackgroundOpacity = s.BackgroundOpacity;
    }

    /// <summary>
    /// Applies the change first, then compares snapshots. No entry is recorded if nothing changed,
    /// and the recorded actions restore the after or before snapshot.
    /// </summary>
    private void StyleEdit(TextNote t, string label, Action apply)
    {
        var before = SnapshotStyle(t);
        apply();
        var after = SnapshotStyle(t);
        if (before.Equals(after)) return;
        _vm.RecordTextEdit(t, label, () => Restore(t, after), () => Restore(t, before));
    }

    // ---- Active pane accessors ----

    internal PlanViewModel ViewModel => _vm;

    /// <summary>
    /// With no active pane set, it falls back to LeftPane and stores that choice.
    /// </summary>
    private CanvasPane ActivePane => _activePane ??= LeftPane;
    private Canvas Viewport => ActivePane.Viewport;
    private MatrixTransform ViewTransform => ActivePane.ViewTransform;
    private Image PlanImage => ActivePane.PlanImage;
    private HighlightOverlay HighlightLayer => ActivePane.HighlightLayer;
    private MeasureOverlay MeasureLayer => ActivePane.MeasureLayer;
    private TextOverlay TextLayer => ActivePane.TextLayer;
    private Canvas Overlay => ActivePane.Overlay;
    private TextBox TextEditBox => ActivePane.TextEditBox;
    private Border LoadingOverlay => ActivePane.LoadingOverlay;

    /// <summary>
    /// Converts the screen-pixel snap radius to document units at the current zoom.
    /// </summary>
    private double SnapRadiusDoc => SnapScreenPx / CurrentScale;
    /// <summary>
    /// The modifier keys are read at the moment of use: Alt turns snapping off, and Shift turns on
    /// angle snapping.
    /// </summary>
    private static bool IsSnapBypass => (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
    private static bool IsAngleSnap => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    // ---- Sidebar ----

    private void RestoreSidebar()
    {
        // A saved width that is NaN or outside the accepted range falls back to 300.
        double w = _settings.Settings.SidebarWidth;
        if (double.IsNaN(w) || w < SidebarMinWidth || w > SidebarMaxWidth) w = 300;
        SidebarContent.Width = w;

        _sidebarCollapsed = _settings.Settings.SidebarCollapsed;
        ApplySidebarState(animate: false);
    }

    private void OnToggleSidebar(object sender, RoutedEventArgs e) => ToggleSidebar();
    private void OnToggleSidebarMenu(object sender, RoutedEventArgs e) => ToggleSidebar();

    private void ToggleSidebar()
    {
        // The collapsed state is applied with animation and then saved, so it survives a restart.
        _sidebarCollapsed = !_sidebarCollapsed;
        ApplySidebarState(animate: true);
        _settings.Settings.SidebarCollapsed = _sidebarCollapsed;
        _settings.Save();
    }

    // The resizer on the sidebar's edge: content and border keep one width, within the
    // range that RestoreSidebar accepts; collapsed to the rail, a drag changes nothing.
    private void OnSidebarResizeDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (_sidebarCollapsed) return;
        double w = Math.Clamp(SidebarContent.Width + e.HorizontalChange, SidebarMinWidth, SidebarMaxWidth);
        SidebarContent.Width = w;
        Sidebar.Width = w;
    }

    private void OnSidebarResizeDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (_sidebarCollapsed) return;
        // The width is saved only when the drag ends, not on every delta.
        _settings.Settings.SidebarWidth = SidebarContent.Width;
        _settings.Save();
    }
}
