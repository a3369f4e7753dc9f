/*
 * Handles the main window's export commands and its two-page split view. CSV and JSON exports
 * build a data package from the view model. Image exports rasterize each page, composite the
 * overlays at ExportDpi and encode them as PNG, and the PDF export assembles those PNGs into a
 * flattened PDF. The image exports run inside RunExportAsync, which shows a progress overlay and
 * uses _exporting to refuse a second export while one is running. Page renders wait on the shared
 * _pdfGate and reuse the view model's full-page cache. In split mode an active pane receives
 * input, and the right pane loads pages progressively, using a per-pane display token to drop
 * stale renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Measura.Windows
{
    /// <summary>
    /// Main window: open a PDF, calibrate a known length, measure on it.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only while RunExportAsync is running its work; another export request made in that
        /// time returns without doing anything.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// True while the right pane is shown; UpdateActivePaneVisual reads it to choose between
        /// the bordered and borderless looks.
        /// </summary>
        private bool _splitOn;

        // ---------------- text notes ----------------
        private bool _placingText;
        private Point _textPlaceStartScreen;
        private Point _textPlaceStartDoc;
        private bool _textDraggedPlace;
        private TextNote? _editingNote;
        private bool _editingIsNew;
        private TextNote? _textDragNote;
        private Point _textDragOldAnchor;
        private Vector _textDragGrab;
        private TextNote? _textRotateNote;
        private double _rotateGrabAngle;
        private double _rotateStart;
        private TextNote? _textResizeNote;
        private double _resizeStartFont;
        private double _resizeStartDist;
        private Point _resizeCenter;
        private TextGeom _textGeomBefore;
        private const double TextHandleHitPx = 11;

        // ---------------- active pane (two-page split) ----------------
        /// <summary>The pane currently receiving clicks/wheel (tracks the last pane touched).</summary>
        private CanvasPane? _activePane;

        // ---------------- pan / cursor ----------------
        private bool _isPanning;
        private Point _lastPanScreen;
        private Point _mouseDownScreen;
        private bool _draggedSinceDown;
        private bool _spaceDown;
        private bool _spacePanning;
        private bool _autopanHooked;
        private Point _cursorDoc;

        // ---------------- calibration / drafting ----------------
        private CalibrationState _calState;
        private Point _calFirstDoc;
        private System.Windows.Shapes.Line? _calLine;
        private System.Windows.Shapes.Line? _rubberLine;
        private System.Windows.Shapes.Ellipse? _p1Marker;
        private System.Windows.Shapes.Ellipse? _p2Marker;
        private Point? _p1Doc;
        private Point? _p2Doc;
        private bool _isDrafting;

        // ---------------- highlight painting ----------------
        private bool _painting;
        private Point _lastPaintScreen;
        private bool _paintDragged;
        private const double HighlightClickPx = 4;
        private Point? _brushPreviewDoc;

        // ---------------- vertex drag / snapping ----------------
        private Measurement? _dragMeas;
        private List<Point>? _dragOldPoints;
        private const double VertexGrabPx = 11;
        private int _edgeMapToken;
        private bool _debugSnap;
        private SnapDebug? _lastSnapDebug;
        private Point _drawCursor;
        private const double SnapScreenPx = 14;
        private const double BaseStrokePx = 2;
        private const double MarkerScreenPx = 9;
        private const double CloseThresholdPx = 12;
        private const double AngleSnapDegrees = 15;

        // ---------------- sidebar / page display ----------------
        private const double SidebarRailWidth = 28;
        private const double SidebarMinWidth = 150, SidebarMaxWidth = 800;
        private bool _sidebarCollapsed;
        private int _displayToken;
        private bool _fullPageReady;
        private const int SpinnerDelayMs = 150;
        private const double ThumbRowHeight = 92;
        private const double ThumbMaxFraction = 0.4;
        private const double AutopanMarginPx = 24;
        private const double AutopanMaxPx = 18;
        private const double MarkHitRadiusPx = 13;
        private const double GhostGrabPx = 9;
        private const double EdgeHitPx = 6;
        private string? _renameOld;
        private string? _lastHighlightPresetName;

        // ---------------- packaged exports ----------------
        private const int ExportDpi = 150;   // PDF pages are rendered at this resolution for PNG / PDF export

        /// <summary>
        /// Synchronous export with no overlay: builds a fresh package from the current view-model
        /// state, and any failure goes to ExportFailed.
        /// </summary>
        private void OnExportCsv(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasDocument) return;
            var path = AskSavePath("csv", "CSV (Comma-Separated Values)|*.csv");
            if (path == null) return;
            try
            {
                var pkg = ExportData.Build(_vm, DateTime.Now);
                // The CSV is written as UTF-8 with a byte-order mark, so readers that look for one
                // detect the encoding; the JSON export below writes no mark.
                File.WriteAllText(path, ExportData.ToCsv(pkg), new UTF8Encoding(true));
                _vm.StatusText = $"Exported CSV → {Path.GetFileName(path)}.";
            }
            catch (Exception ex) { ExportFailed("CSV", ex); }
        }

        private void OnExportJson(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasDocument) return;
            var path = AskSavePath("json", "JSON|*.json");
            if (path == null) return;
            try
            {
                var pkg = ExportData.Build(_vm, DateTime.Now);
                File.WriteAllText(path, ExportData.ToJson(pkg), new UTF8Encoding(false));
                _vm.StatusText = $"Exported JSON → {Path.GetFileName(path)}.";
            }
            catch (Exception ex) { ExportFailed("JSON", ex); }
        }

        private async void OnExportPngCurrent(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasDocument) return;
            // The page index is captured before the save dialog opens, so the page exported is the
            // one current when the command was invoked.
            var page = _vm.CurrentPageIndex;
            // In a multi-page document the default name gets a two-digit page suffix: index 2
            // gives "-page-03", so a base name "site" becomes "site-page-03.png".
            var path = AskSavePath("png", "PNG image|*.png", _vm.MultiPage ? $"-page-{page + 1:00}" : "");
            if (path == null) return;

            await RunExportAsync("PNG", async progress =>
            {
                progress.Report("Rendering page…");
                var bg = await RasterizePageAsync(page);
                var snap = ExportRenderer.RenderPageComposite(_vm, page, bg, ExportDpi);
                var png = ExportRenderer.EncodePng(snap);
                // Only the file write goes to the thread pool; the continuations of this lambda
                // resume on the UI thread where compositing and encoding happen.
                await Task.Run(() => File.WriteAllBytes(path, png));
                _vm.StatusText = $"Exported PNG → {Path.GetFileName(path)}.";
            });
        }

        private async void OnExportPngAll(object sender, RoutedEventArgs e)
        {
            // This command does nothing for a single-page document or when no document is open.
            if (!_vm.HasDocument || !_vm.MultiPage) return;
            var folder = AskFolder();
            if (folder == null) return;
            var baseName = SourceBaseName();

            await RunExportAsync("PNG (All Pages)", async progress =>
            {
                for (int p = 0; p < _vm.PageCount; p++)
                {
                    progress.Report($"Rendering page {p + 1} of {_vm.PageCount}…");
                    var bg = await RasterizePageAsync(p);
                    var snap = ExportRenderer.RenderPageComposite(_vm, p, bg, ExportDpi);
                    var png = ExportRenderer.EncodePng(snap);
                    // Each page goes to its own file named like "site-page-01.png" in the chosen
                    // folder, and File.WriteAllBytes replaces any file already there.
                    var file = Path.Combine(folder, $"{baseName}-page-{p + 1:00}.png");
                    await Task.Run(() => File.WriteAllBytes(file, png));
                }
                _vm.StatusText = $"Exported {_vm.PageCount} page PNGs → {folder}.";
            });
        }

        private async void OnExportPdf(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasDocument) return;
            var path = AskSavePath("pdf", "PDF document|*.pdf");
            if (path == null) return;

            await RunExportAsync("Flattened PDF", async progress =>
            {
                // Every page's PNG bytes stay in memory until the PDF is written, so memory use
                // grows with the page count.
                var pngs = new List<byte[]>(_vm.PageCount);
                for (int p = 0; p < _vm.PageCount; p++)
                {
                    progress.Report($"Rendering page {p + 1} of {_vm.PageCount}…");
                    var bg = await RasterizePageAsync(p);
                    var snap = ExportRenderer.RenderPageComposite(_vm, p, bg, ExportDpi);
                    pngs.Add(ExportRenderer.EncodePng(snap));
                }
                progress.Report("Assembling PDF…");
                // The PDF is assembled off the UI thread; any exception it throws reaches
                // RunExportAsync and is reported through ExportFailed.
                await Task.Run(() => Exporters.WriteFlattenedPdf(pngs, path));
                _vm.StatusText = $"Exported PDF → {Path.GetFileName(path)}.";
            });
        }

        /// <summary>
        /// Opens a modal dialog owned by this window; unlike the other exports it does not require
        /// a loaded document.
        /// </summary>
        private void OnExportWorksheet(object sender, RoutedEventArgs e)
        {
            var dlg = new WorksheetDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// The source page at full resolution for export, reusing the viewer's cache and render
        /// gate so an export never fights the viewer over the PDF renderer.
        /// </summary>
        private async Task<BitmapSource> RasterizePageAsync(int page)
        {
            // A cached full page is returned at once without taking the gate.
            if (_vm.CachedFullPage(page) is { } cached) return cached;

            // Callers check HasDocument first, so Document is expected to be non-null here.
            var doc = _vm.Document!;
            return await Task.Run(async () =>
            {
                // Holding the gate keeps this render from running at the same time as the viewer's
                // gated renders, and the finally releases it even when RenderPage throws.
                await _pdfGate.WaitAsync();
                try
                {
                    var src = doc.RenderPage(page);
                    // Freezing lets the bitmap be used on the UI thread after it was created on a
                    // pool thread; render exceptions are not caught here and propagate to
                    // RunExportAsync.
                    if (!src.IsFrozen) src.Freeze();
                    return src;
                }
                finally { _pdfGate.Release(); }
            });
        }

        /// <summary>
        /// Runs an export under the overlay, serialized so two can't overlap (double-click
        /// guard). Progress messages update the overlay's status text.
        /// </summary>
        private async Task RunExportAsync(string title, Func<IProgress<string>, Task> work)
        {
            // This is a plain flag, not a lock; every caller runs on the UI thread, so a second
            // click during an export is silently ignored.
            if (_exporting) return;
            _exporting = true;
            ExportStatusText.Text = $"Exporting {title}…";
            ExportOverlay.Visibility = Visibility.Visible;

            // Progress<string> is created on the UI thread, so a Report call from any thread posts
            // its message back to update the overlay text.
            var progress = new Progress<string>(msg => ExportStatusText.Text = msg);
            try
            {
                await work(progress);
            }
            catch (Exception ex)
            {
                // Any exception from the work becomes a status message and a warning box, and the
                // finally then hides the overlay and clears the flag.
                ExportFailed(title, ex);
            }
            finally
            {
                ExportOverlay.Visibility = Visibility.Collapsed;
                _exporting = false;
            }
        }

        /// <summary>
        /// Reports a failure in two ways: it puts the exception message in the status bar and shows
        /// it in a modal warning box owned by this window.
        /// </summary>
        private void ExportFailed(string what, Exception ex)
        {
            _vm.StatusText = $"{what} export failed: {ex.Message}";
            MessageBox.Show(this,
                $"Could not export {what}.\n\n{ex.Message}",
                "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------------- shared helpers ----------------

        private string SourceBaseName() =>
            Path.GetFileNameWithoutExtension(_vm.Document?.DisplayName ?? "export");

        /// <summary>
        /// Suggests a file name built from the source name, the suffix and the extension, and
        /// appends an "All files" entry to the filter; returns null when the dialog is cancelled.
        /// </summary>
        private string? AskSavePath(string ext, string filter, string suffix = "")
        {
            var dlg = new SaveFileDialog
            {
                FileName = SourceBaseName() + suffix + "." + ext,
                DefaultExt = "." + ext,
                Filter = filter + "|All files|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        private string? AskFolder()
        {
            var dlg = new OpenFolderDialog { Title = "Choose a folder for the page PNGs" };
            return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
        }

        /// <summary>
        /// Headless acceptance hook: write every export deliverable for the loaded document
        /// to <paramref name="outDir"/>.
        /// </summary>
        internal void RunExportTest(string outDir)
        {
            // Runs synchronously on the calling thread, rendering each page directly without the
            // gate or the page cache, and any exception propagates to the caller.
            Directory.CreateDirectory(outDir);
            // A fixed timestamp keeps the exported package identical from run to run.
            var now = new DateTime(2026, 1, 1, 12, 0, 0);
            var pkg = ExportData.Build(_vm, now);
            File.WriteAllText(Path.Combine(outDir, "export.csv"), ExportData.ToCsv(pkg), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(outDir, "export.json"), ExportData.ToJson(pkg), new UTF8Encoding(false));

            var pngs = new List<byte[]>();
            for (int p = 0; p < _vm.PageCount; p++)
            {
                var bg = _vm.Document!.RenderPage(p);
                var snap = ExportRenderer.RenderPageComposite(_vm, p, bg, ExportDpi);
                var png = ExportRenderer.EncodePng(snap);
                pngs.Add(png);
                // PNG files use the document's base name, while the CSV, JSON and PDF use fixed
                // names in the output folder.
                File.WriteAllBytes(Path.Combine(outDir, $"{SourceBaseName()}-page-{p + 1:00}.png"), png);
            }
            Exporters.WriteFlattenedPdf(pngs, Path.Combine(outDir, "export.pdf"));
        }

        // ---------------- active pane ----------------
        private int ActivePage => ActivePane.PageIndex;
        /// <summary>
        /// A null result means the active page has no calibration, which is exactly what
        /// ActivePageCalibrated tests.
        /// </summary>
        private CalibrationScale? ActiveCal => _vm.EffectiveCalibration(ActivePage);
        private bool ActivePageCalibrated => ActiveCal != null;

        /// <summary>
        /// Falls back to the view model's stored width and height when no document is open.
        /// </summary>
        private Size ActiveDocSize =>
            _vm.Document?.PagePixelSize(ActivePage) ?? new Size(_vm.DocumentWidth, _vm.DocumentHeight);
        /// <summary>
        /// For the current page the view model's current-page collection is used directly; other
        /// pages filter the full list by page index.
        /// </summary>
        private IEnumerable<Highlight> HighlightsOn(int page) =>
            page == _vm.CurrentPageIndex ? _vm.CurrentPageHighlights
                                         : _vm.AllHighlights.Where(h => h.PageIndex == page);
        private IEnumerable<Measurement> MeasurementsOn(int page) =>
            page == _vm.CurrentPageIndex ? _vm.CurrentPageMeasurements
                                         : _vm.AllMeasurements.Where(m => m.PageIndex == page);
        /// <summary>
        /// Count marks have no current-page shortcut and are always filtered from the full list.
        /// </summary>
        private IEnumerable<CountMark> MarksOn(int page) =>
            _vm.AllMarks.Where(mk => mk.PageIndex == page);
        private IEnumerable<TextNote> TextNotesOn(int page) =>
            page == _vm.CurrentPageIndex ? _vm.CurrentPageTextNotes
                                         : _vm.AllTextNotes.Where(t => t.PageIndex == page);

        /// <summary>
        /// The right viewport shares the left pane's mouse handlers, and those handlers tell the
        /// panes apart through SetActivePaneFromSender.
        /// </summary>
        private void HookRightPane()
        {
            RightPane.Viewport.MouseWheel += OnViewportMouseWheel;
            RightPane.Viewport.MouseDown += OnViewportMouseDown;
            RightPane.Viewport.MouseMove += OnViewportMouseMove;
            RightPane.Viewport.MouseUp += OnViewportMouseUp;
            RightPane.Viewport.MouseLeave += OnViewportMouseLeave;
            RightPane.TextEditBox.KeyDown += OnTextEditKeyDown;
            RightPane.TextEditBox.LostFocus += OnTextEditLostFocus;
            // The split ratio is saved only when a splitter drag finishes, not on every move.
            PaneSplitter.DragCompleted += (_, _) => SaveSplitRatio();
            _vm.PageLabelsChanged += UpdateRightPageText;
        }

        private void SetActivePaneFromSender(object sender)
        {
            // Every sender other than the right viewport, including a non-Canvas one, is treated
            // as the left pane.
            if (sender is Canvas c && ReferenceEquals(c, RightPane.Viewport)) SetActivePane(RightPane);
            else SetActivePane(LeftPane);
        }

        /// <summary>Move the active highlight to the pane touched; refresh chrome/readouts.</summary>
        private void SetActivePane(CanvasPane pane)
        {
            // Touching the pane that is already active changes nothing, so an in-progress draft or
            // paint stroke there survives.
            if (ReferenceEquals(ActivePane, pane)) return;
            // The pending text edit is committed while _activePane still points at the old pane,
            // so it completes against the pane it was started in.
            if (_editingNote != null) CommitTextEdit(); // finalize the OLD pane's note first
            // Drafts and paint strokes belong to the old pane's page, so they are cancelled before
            // the switch.
            CancelDraft();
            CancelPaint();
            _activePane = pane;
            // The snapping edge map is rebuilt from the new pane's image, and kept as before when
            // that pane has no image yet.
            if (pane.PageImage is { } img) RebuildEdgeMapFrom(img);
            UpdateActivePaneVisual();
            UpdateCursorForTool();
            RefreshOverlay();
            UpdateToolStatus();
        }

        /// <summary>Accent border on the touched pane when split; cleared when single.</summary>
        private void UpdateActivePaneVisual()
        {
            // In single-pane mode both borders are cleared; in split mode the active pane gets a
            // 2-pixel accent border and the other gets none.
            if (!_splitOn)
            {
                LeftPane.BorderBrush = null;
                RightPane.BorderBrush = null;
                LeftPane.BorderThickness = new Thickness(0);
                RightPane.BorderThickness = new Thickness(0);
                return;
            }
            var accent = (Brush)FindResource("BrandBrush");
            bool right = ReferenceEquals(ActivePane, RightPane);
            LeftPane.BorderBrush = right ? null : accent;
            RightPane.BorderBrush = right ? accent : null;
            LeftPane.BorderThickness = new Thickness(right ? 0 : 2);
            RightPane.BorderThickness = new Thickness(right ? 2 : 0);
        }

        /// <summary>Headless acceptance hook: split open with a chosen right page (bypasses the
        /// toggle and persisted settings).</summary>
        internal void DebugEnterSplit(int rightPage)
        {
            // Sets a 50/50 split and shows the right pane directly, leaving SplitToggle and the
            // saved settings unchanged.
            _splitOn = true;
            LeftCol.Width = new GridLength(0.5, GridUnitType.Star);
            RightCol.Width = new GridLength(0.5, GridUnitType.Star);
            SplitterCol.Width = new GridLength(6);
            PaneSplitter.Width = 6;
            PaneSplitter.Visibility = Visibility.Visible;
            RightHost.Visibility = Visibility.Visible;

            int rp = Math.Clamp(rightPage, 0, Math.Max(0, _vm.PageCount - 1));
            RightPane.PageIndex = rp;
            // When the page is not cached it is rendered synchronously, frozen and stored in the
            // cache for later loads.
            var bmp = _vm.CachedFullPage(rp) ?? _vm.Document!.RenderPage(rp);
            if (!bmp.IsFrozen) bmp.Freeze();
            _vm.CacheFullPage(rp, bmp);
            RightPane.PageImage = bmp;
            RightPane.FullPageReady = true;
            SizePaneLayers(RightPane);

            UpdateRightPageText();
            UpdateActivePaneVisual();
            // Layout is forced first so the viewports have real sizes, because FitPane does
            // nothing while either viewport size is zero.
            PaneGrid.UpdateLayout();
            FitPane(LeftPane);
            FitPane(RightPane);
            RefreshOverlay();
        }

        // ---------------- split toggle + column sizing ----------------
        private void OnToggleSplit(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) toggle state is treated as off.
            if (SplitToggle.IsChecked == true) EnterSplit();
            else LeaveSplit();
        }

        private void EnterSplit()
        {
            // With no document the toggle is switched back off and nothing else changes.
            if (!_vm.HasDocument) { SplitToggle.IsChecked = false; return; }
            _splitOn = true;
            // The saved ratio is clamped to 0.2–0.8; a stored 0.9 gives star widths of 0.8 for the
            // left pane and 0.2 for the right.
            double ratio = Math.Clamp(_settings.Settings.SplitRatio, 0.2, 0.8);
            LeftCol.Width = new GridLength(ratio, GridUnitType.Star);
            RightCol.Width = new GridLength(1 - ratio, GridUnitType.Star);
            SplitterCol.Width = new GridLength(6);
            PaneSplitter.Width = 6;
            PaneSplitter.Visibility = Visibility.Visible;
            RightHost.Visibility = Visibility.Visible;

            // Refresh every thumbnail so the right-pane picker shows current previews.
            RenderAllThumbnailsNow();

            // The saved right page is clamped to the current document, so a stored 12 in a 5-page
            // document shows index 4.
            int rp = Math.Clamp(_settings.Settings.RightPage, 0, Math.Max(0, _vm.PageCount - 1));
            // The load is not awaited; RenderGatedAsync turns render failures into null, so the
            // discarded task does not carry render errors.
            _ = LoadRightPageAsync(rp, fit: true);
            UpdateRightPageText();
            UpdateActivePaneVisual();
            _settings.Settings.SplitOn = true;
            _settings.Save();
        }

        private void LeaveSplit()
        {
            // _splitOn is cleared before the pane switch, so the UpdateActivePaneVisual call
            // inside SetActivePane already removes the borders.
            _splitOn = false;
            // Input moves back to the left pane before the right pane is hidden, so clicks never
            // target a hidden pane.
            if (ReferenceEquals(ActivePane, RightPane)) SetActivePane(LeftPane);
            LeftCol.Width = new GridLength(1, GridUnitType.Star);
            SplitterCol.Width = new GridLength(0);
            RightCol.Width = new GridLength(0);
            PaneSplitter.Width = 0;
            PaneSplitter.Visibility = Visibility.Collapsed;
            RightHost.Visibility = Visibility.Collapsed;
            RightPicker.Visibility = Visibility.Collapsed;
            UpdateActivePaneVisual();
            _settings.Settings.SplitOn = false;
            _settings.Save();
            RefreshOverlay();
        }

        private void SaveSplitRatio()
        {
            // The total excludes the splitter; a left pane of 600 and a right of 400 store a ratio
            // of 0.6.
            double w = LeftPane.ActualWidth + RightHost.ActualWidth;
            // This guard skips saving while the panes have no width, which avoids dividing by
            // zero.
            if (w > 1)
            {
                _settings.Settings.SplitRatio = Math.Clamp(LeftPane.ActualWidth / w, 0.2, 0.8);
                _settings.Save();
            }
            RefreshOverlay();
        }

        // ---------------- right-pane transport ----------------
        private void OnRightPrev(object sender, RoutedEventArgs e) => GoRightToPage(RightPane.PageIndex - 1);
        private void OnRightNext(object sender, RoutedEventArgs e) => GoRightToPage(RightPane.PageIndex + 1);

        private void OnRightChoosePage(object sender, RoutedEventArgs e)
        {
            RenderAllThumbnailsNow();
            RightPicker.Visibility = Visibility.Visible;
        }

        private void OnRightPickThumb(object sender, RoutedEventArgs e)
        {
            RightPicker.Visibility = Visibility.Collapsed;
            // Only an int stored in Tag navigates; any other sender just closes the picker.
            if (sender is FrameworkElement el && el.Tag is int page) GoRightToPage(page);
        }

        /// <summary>
        /// Clamps the index, starts a fitted load, updates the header and persists the page so the
        /// next EnterSplit opens on it.
        /// </summary>
        private void GoRightToPage(int page)
        {
            page = Math.Clamp(page, 0, Math.Max(0, _vm.PageCount - 1));
            _ = LoadRightPageAsync(page, fit: true);
            UpdateRightPageText();
            _settings.Settings.RightPage = page;
            _settings.Save();
        }

        private void UpdateRightPageText()
        {
            int i = RightPane.PageIndex;
            var label = _vm.PageLabel(i);
            // A page with a label shows it after a dash, as in "Page 3 of 10  —  Ground floor";
            // without one only the number shows.
            RightPageText.Text = $"Page {i + 1} of {_vm.PageCount}" + (label != null ? $"  —  {label}" : "");
        }

        // ---------------- right-pane page display (progressive, cancellable) ----------------
        /// <summary>
        /// Progressive load for the RIGHT pane: a cached full page is shown at once; otherwise the
        /// thumbnail stands in (or the loading overlay when there is none) until the sharp render
        /// lands. Stale loads drop.
        /// </summary>
        private async Task LoadRightPageAsync(int page, bool fit)
        {
            var doc = _vm.Document;
            // With no document loaded the pane is left untouched.
            if (doc == null) return;
            RightPane.PageIndex = page;
            // Each load takes a new token, and any earlier load whose token no longer matches is
            // dropped when its render finishes.
            var token = ++RightPane.DisplayToken;
            RightPane.FullPageReady = false;

            var cached = _vm.CachedFullPage(page);
            if (cached != null)
            {
                ApplyRightPage(page, token, cached, fit);
                return;
            }

            // The thumbnail stands in while the page renders, and the loading overlay appears only
            // when there is no thumbnail.
            RightPane.PageImage = _vm.ThumbnailImage(page);
            RightPane.LoadingOverlay.Visibility = RightPane.PageImage is null
                ? Visibility.Visible : Visibility.Collapsed;
            var bmp = await RenderGatedAsync(doc, page);
            // The failure message is shown only if this load is still the latest, so a superseded
            // failure stays silent.
            if (bmp is null && token == RightPane.DisplayToken)
            {
                RightPane.LoadingOverlay.Visibility = Visibility.Collapsed;
                _vm.StatusText = $"Page {page + 1} could not be rendered.";
            }
            if (bmp is null || token != RightPane.DisplayToken) return;
            // A successful render is cached, so later loads and exports of this page skip
            // rendering.
            _vm.CacheFullPage(page, bmp);
            ApplyRightPage(page, token, bmp, fit);
        }

        private void ApplyRightPage(int page, int token, BitmapSource bmp, bool fit)
        {
            // Checked again here because a newer load may have started, or the page index may have
            // changed, since this one was scheduled.
            if (token != RightPane.DisplayToken || page != RightPane.PageIndex) return;
            RightPane.FullPageReady = true;
            RightPane.PageImage = bmp;
            RightPane.LoadingOverlay.Visibility = Visibility.Collapsed;
            SizePaneLayers(RightPane);
            // The snapping edge map follows the new image only when the right pane is the one
            // taking input.
            if (ReferenceEquals(ActivePane, RightPane)) RebuildEdgeMapFrom(bmp);
            RefreshOverlay();
            // Fitting waits for Loaded priority so layout has finished with the newly sized layers
            // before FitPane reads the viewport size.
            if (fit) Dispatcher.BeginInvoke(() => FitPane(RightPane),
                DispatcherPriority.Loaded);
        }

        /// <summary>Rasterize a page under the shared render gate. Off the UI thread; frozen.</summary>
        private async Task<BitmapSource?> RenderGatedAsync(PlanDocument doc, int page) =>
            await Task.Run(async () =>
            {
                // Unlike RasterizePageAsync, a failed render returns null instead of throwing, and
                // the finally releases the gate in both cases.
                await _pdfGate.WaitAsync();
                try
                {
                    var src = doc.RenderPage(page);
                    if (!src.IsFrozen) src.Freeze();
                    return src;
                }
                catch { return null; }
                finally { _pdfGate.Release(); }
            });

        /// <summary>Size a pane's canvas + modeless layers to its current page's PDF pixels.</summary>
        private void SizePaneLayers(CanvasPane pane)
        {
            // All five layers get the page's pixel size so overlays line up with the image in
            // document coordinates; nothing changes when the size is unknown or zero.
            var size = _vm.Document?.PagePixelSize(pane.PageIndex) ?? default;
            double w = size.Width, h = size.Height;
            if (w <= 0 || h <= 0) return;
            pane.PlanImage.Width = w; pane.PlanImage.Height = h;
            pane.Overlay.Width = w; pane.Overlay.Height = h;
            pane.MeasureLayer.Width = w; pane.MeasureLayer.Height = h;
            pane.HighlightLayer.Width = w; pane.HighlightLayer.Height = h;
            pane.TextLayer.Width = w; pane.TextLayer.Height = h;
        }

        /// <summary>Fit a pane's current page into its own viewport (independent of the other).</summary>
        private void FitPane(CanvasPane pane)
        {
            var size = _vm.Document?.PagePixelSize(pane.PageIndex) ?? default;
            double w = size.Width, h = size.Height;
            double vw = pane.Viewport.ActualWidth, vh = pane.Viewport.ActualHeight;
            if (w <= 0 || h <= 0 || vw <= 0 || vh <= 0) return;
            // The scale fits the page and leaves a 3% margin, and the offsets centre it: a
            // 2000×1000 page in an 800×600 viewport gets scale 0.388, a 776×388 image and offsets
            // of 12 and 106.
            double fit = Math.Min(vw / w, vh / h) * 0.97;
            pane.ViewTransform.Matrix = new Matrix(fit, 0, 0, fit, (vw - w * fit) / 2, (vh - h * fit) / 2);
        }
    }
}
