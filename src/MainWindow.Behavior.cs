/*
 * Runs the main window's behavior: sidebar and window layout, file open, import and save, update
 * checks, page loading with an in-memory raster cache, snapping, and the page-thumbnail strip.
 * Page loads are tracked by a display token. Each new load increments _displayToken, and
 * background renders, spinner timers and cache applies drop their result when their token is no
 * longer current. Edge maps for snapping use a separate token in the same way. Every path that
 * replaces the document first calls ConfirmDiscardOrSave, then ResetCanvasState, before handing
 * the document to the view model. Layout changes the user makes are written to settings and saved
 * right away.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Measura.Windows
{
    // Sidebar/window behavior, render cache, snapping, frame management
    public partial class MainWindow
    {

        /// <summary>
        /// Collapsing shrinks the sidebar to the rail width, and expanding restores
        /// SidebarContent.Width. The content and rail visibility switch at once, while only the
        /// width change is animated (150 ms ease-out), and only when asked and not headless.
        /// </summary>
        void ApplySidebarState(bool animate)
        {
            double target = _sidebarCollapsed ? SidebarRailWidth : SidebarContent.Width;

            SidebarContent.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            SidebarRail.Visibility = _sidebarCollapsed ? Visibility.Visible : Visibility.Collapsed;
            ShowSidebarMenuItem.IsChecked = !_sidebarCollapsed;

            if (animate && !App.HeadlessMode)
            {
                var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                };
                // The handler runs after the animation reaches its target. It replaces the
                // animated value with an equal local value, so the width stays the same but
                // becomes settable again.
                anim.Completed += (_, _) =>
                {
                    Sidebar.BeginAnimation(WidthProperty, null);   // release so the resizer can resize later
                    Sidebar.Width = target;
                };
                Sidebar.BeginAnimation(WidthProperty, anim);
            }
            else
            {
                // Any animation still running is cleared before the width is set, because an
                // active animation would otherwise keep overriding the local value.
                Sidebar.BeginAnimation(WidthProperty, null);
                Sidebar.Width = target;
            }
        }

        // ===== sidebar split: Measure and Categories share the sidebar height =====
        const double SidebarSplitDefault = 1.0 / 2.4;   // Categories is ~1.4× the height of Measure

        /// <summary>
        /// The fraction is Measure's share of the sidebar height. NaN or values outside (0,1) fall
        /// back to the default, and the rest are clamped to 0.15–0.85. For example, a saved 0.05
        /// becomes 0.15, while the default 1/2.4 ≈ 0.417 gives Categories 0.583, about 1.4 times
        /// Measure.
        /// </summary>
        void RestoreSidebarSplit()
        {
            double fraction = _settings.Settings.SidebarSplit;
            if (double.IsNaN(fraction) || fraction <= 0 || fraction >= 1)
            {
                fraction = SidebarSplitDefault;
            }
            fraction = Math.Clamp(fraction, 0.15, 0.85);

            // The two star heights sum to 1, so the rows split whatever height the grid has in
            // that ratio.
            MeasureRow.Height = new GridLength(fraction, GridUnitType.Star);
            CategoriesRow.Height = new GridLength(1 - fraction, GridUnitType.Star);
        }

        /// <summary>
        /// The split is saved from the rows' laid-out heights rather than from the drag delta. The
        /// total &gt; 1 check skips rows that have no real height yet. For example, heights of 300
        /// and 500 store 0.375.
        /// </summary>
        void OnSidebarSplitterDragCompleted(object? sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            double total = MeasureRow.ActualHeight + CategoriesRow.ActualHeight;
            if (total > 1)
            {
                _settings.Settings.SidebarSplit = Math.Clamp(MeasureRow.ActualHeight / total, 0.15, 0.85);
                _settings.Save();
            }
        }

        /// <summary>
        /// All four saved values must be present and accepted by WindowPlacement.IsUsable;
        /// otherwise a default centered rectangle is used. Manual startup location makes the window
        /// honor the assigned Left and Top.
        /// </summary>
        void RestoreWindowPlacement()
        {
            var s = _settings.Settings;
            Rect rect = s.WindowLeft is { } l && s.WindowTop is { } t
                     && s.WindowWidth is { } w && s.WindowHeight is { } h
                     && WindowPlacement.IsUsable(l, t, w, h)
                      ? new Rect(l, t, w, h)
                      : WindowPlacement.DefaultCentered();

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = rect.Left;
            Top = rect.Top;
            Width = rect.Width;
            Height = rect.Height;

            // Normal bounds are set before maximizing, so un-maximizing returns to the saved size
            // and position.
            if (s.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// RestoreBounds holds the normal-state rectangle even while the window is maximized. If it
        /// is empty or has no positive width, the current Left, Top, Width and Height are used
        /// instead. The maximized flag is stored separately.
        /// </summary>
        void SaveWindowPlacement()
        {
            var s = _settings.Settings;
            Rect bounds = RestoreBounds;
            if (bounds.IsEmpty || double.IsNaN(bounds.Width) || bounds.Width <= 0)
            {
                bounds = new Rect(Left, Top, Width, Height);
            }
            s.WindowLeft = bounds.Left;
            s.WindowTop = bounds.Top;
            s.WindowWidth = bounds.Width;
            s.WindowHeight = bounds.Height;
            s.WindowMaximized = WindowState == WindowState.Maximized;
            _settings.Save();
        }


        /// <summary>
        /// Only changes to the current page index trigger a reaction; all other view-model property
        /// changes are ignored here.
        /// </summary>
        void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_vm.CurrentPageIndex))
            {
                OnPageChanged();
            }
        }
        
        /// <summary>
        /// In headless mode no prompt is shown. Otherwise a Cancel answer, a cancelled Save As or a
        /// failed save keeps the window open. Placement is saved only when the close goes ahead.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (App.HeadlessMode)
            {
                base.OnClosing(e);
                return;
            }
            if (!ConfirmDiscardOrSave())
            {
                e.Cancel = true;
            }
            else
            {
                SaveWindowPlacement();
            }
            base.OnClosing(e);
        }

        // ===== Coordinate helpers (screen space ↔ document space) =====
        
        public Point ScreenToDocument(Point screen)
        {
            // Matrix is a struct, so Invert changes only this local copy and leaves ViewTransform
            // untouched. A non-invertible matrix, such as a zero scale, returns the point
            // unchanged.
            var inverse = ViewTransform.Matrix;
            if (!inverse.HasInverse)
            {
                return screen;
            }
            inverse.Invert();
            return inverse.Transform(screen);
        }
        
        public Point DocumentToScreen(Point doc)
        {
            return ViewTransform.Matrix.Transform(doc);
        }
        
        /// <summary>
        /// M11 is read as the zoom factor and floored at 1e-9 so it stays positive. For example,
        /// M11 = 1.5 shows "zoom: 150%".
        /// </summary>
        double CurrentScale => Math.Max(ViewTransform.Matrix.M11, 1e-9);

        // ===== View actions =====
        
        void SetMatrix(Matrix m)
        {
            // Every view change goes through here, so the zoom readout, scale-dependent
            // calibration and the overlay stay in step with the matrix.
            ViewTransform.Matrix = m;
            OnViewChanged();
        }
        
        void OnViewChanged()
        {
            ZoomReadout.Text = $"zoom: {(CurrentScale * 100):0}%";
            UpdateCalibrationForScale();
            RefreshOverlay();
        }

        // ===== Menu: File =====
        
        void OnOpen(object sender, System.Windows.RoutedEventArgs e) => OpenOrImportDialog();

        /// <summary>
        /// The unsaved-changes prompt comes first, and declining it leaves everything as it was.
        /// Canvas state is cleared before the view model returns to the welcome state.
        /// </summary>
        void OnNewProject(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!ConfirmDiscardOrSave())
            {
                return;
            }
            ResetCanvasState();
            _vm.ResetToWelcome();
            _vm.StatusText = "New project.";
        }

        void OnImportMenu(object sender, System.Windows.RoutedEventArgs e) => ImportDialog();

        void OnSaveMenu(object sender, System.Windows.RoutedEventArgs e) => DoSave();
        
        void OnSaveAsMenu(object sender, System.Windows.RoutedEventArgs e) => DoSaveAs();

        void OnExit(object sender, System.Windows.RoutedEventArgs e) => this.Close();

        void OnUndoMenu(object sender, System.Windows.RoutedEventArgs e)
        {
            // Undo and redo do nothing while a draft is in progress, so history is not changed
            // under an unfinished measurement.
            if (!_isDrafting)
            {
                _vm.Undo();
            }
        }

        void OnRedoMenu(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isDrafting)
            {
                _vm.Redo();
            }
        }

        void OnToggleSnapDebugMenu(object sender, System.Windows.RoutedEventArgs e)
        {
            ToggleSnapDebug();
        }

        void OnToggleShowNames(object sender, System.Windows.RoutedEventArgs e)
        {
            // The menu item's current checked state is stored as the setting, then the overlay is
            // redrawn to match.
            _settings.Settings.ShowMeasureNamesOnCanvas = ShowNamesMenuItem.IsChecked;
            _settings.Save();
            RefreshOverlay();   // redraw with or without measurement names
        }

        /// <summary>
        /// A manual check records LastUpdateCheck even when the fetch fails, which also delays the
        /// next daily auto check. A null manifest reports failure, and a version that is not newer
        /// reports up to date. A newer version always opens the dialog, even one the user chose to
        /// skip.
        /// </summary>
        async void OnCheckForUpdates(object sender, System.Windows.RoutedEventArgs e)
        {
            var s = _settings.Settings;
            _vm.StatusText = "Checking for updates…";

            UpdateManifest? manifest = await UpdateService.FetchAsync(s.UpdateUrl);
            s.LastUpdateCheck = DateTime.UtcNow;
            _settings.Save();

            if (manifest == null)
            {
                System.Windows.MessageBox.Show(this,
                    "Couldn't check for updates right now. Please try again later.",
                    "Check for Updates", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                _vm.StatusText = "Update check failed.";
                return;
            }

            if (!UpdateService.IsNewer(manifest.Version, UpdateService.CurrentVersion))
            {
                System.Windows.MessageBox.Show(this,
                    $"You're on the latest version ({UpdateService.CurrentVersionText}).",
                    "Check for Updates", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                _vm.StatusText = "Up to date.";
                return;
            }

            _vm.StatusText = $"Update {manifest.Version} available.";
            ShowUpdateDialog(manifest);
        }

        // ===== Auto-update check (runs once a day on startup when enabled) =====

        internal void StartAutoUpdateCheck() { _ = AutoUpdateCheckAsync(); }

        /// <summary>
        /// The check returns without fetching when auto-check is off or the last check was less
        /// than a day ago. For example, a check 20 hours earlier returns immediately. The timestamp
        /// is saved after every fetch, including one that returned nothing.
        /// </summary>
        async Task AutoUpdateCheckAsync()
        {
            var s = _settings.Settings;
            if (!s.AutoCheck) return;

            // Both writers store DateTime.UtcNow, so this subtraction compares UTC times.
            if (s.LastUpdateCheck is { } last && DateTime.UtcNow - last < TimeSpan.FromDays(1))
                return;

            UpdateManifest? manifest = await UpdateService.FetchAsync(s.UpdateUrl);
            s.LastUpdateCheck = DateTime.UtcNow;
            _settings.Save();
            if (manifest == null) return;

            if (!UpdateService.IsNewer(manifest.Version, UpdateService.CurrentVersion)) return;

            // auto-check respects "skip this version"; manual check does not
            if (string.Equals(s.SkippedVersion, manifest.Version, StringComparison.Ordinal)) return;

            ShowUpdateDialog(manifest);
        }

        /// <summary>
        /// When the window is not loaded yet, the dialog is not shown and the manifest is dropped
        /// rather than queued.
        /// </summary>
        void ShowUpdateDialog(UpdateManifest manifest)
        {
            if (!IsLoaded) return;
            var dialog = new UpdateDialog(UpdateService.CurrentVersion, manifest, _settings) { Owner = this };
            dialog.ShowDialog();
        }

        void OnAbout(object sender, System.Windows.RoutedEventArgs e)
        {
            new AboutDialog { Owner = this }.ShowDialog();
        }

        // ===== Open / Import / Save / Open Project =====
        
        void OpenOrImportDialog()
        {
            // The unsaved-changes prompt runs before the file picker, so cancelling it never opens
            // the picker.
            if (!ConfirmDiscardOrSave())
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open project or import a plan",
                Filter = "All supported (*.measura;*.pdf;*.png;*.jpg;*.jpeg)|*.measura;*.pdf;*.png;*.jpg;*.jpeg"
                       + "|Measura project (*.measura)|*.measura"
                       + "|Plans (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg"
                       + "|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            OpenOrImport(dialog.FileName);
        }
        
        void ImportDialog()
        {
            if (!ConfirmDiscardOrSave())
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import a plan",
                Filter = "Plans (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) == true)
            {
                ImportSourceFromPath(dialog.FileName);
            }
        }

        void OpenProjectDialog()
        {
            if (!ConfirmDiscardOrSave())
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open project",
                Filter = "Measura project (*.measura)|*.measura|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) == true)
            {
                OpenProjectFromPath(dialog.FileName);
            }
        }
        
        /// <summary>
        /// A path whose extension matches ProjectIO.Extension in any letter case opens as a
        /// project. Every other path is passed to the import loader, which decides whether it can
        /// read the file.
        /// </summary>
        void OpenOrImport(string path)
        {
            bool isProject = string.Equals(System.IO.Path.GetExtension(path), ProjectIO.Extension,
                                           StringComparison.OrdinalIgnoreCase);
            if (isProject)
            {
                OpenProjectFromPath(path);
            }
            else
            {
                ImportSourceFromPath(path);
            }
        }

        /// <summary>
        /// This entry point does not call ConfirmDiscardOrSave; it goes straight to open or import.
        /// </summary>
        internal void LoadPlanFromPath(string fileName) => OpenOrImport(fileName);
        
        /// <summary>
        /// The file is loaded before any state is reset, so a loader exception shows an error and
        /// leaves the current document and canvas untouched. The split view is reopened before the
        /// tool is forced to Pan.
        /// </summary>
        void ImportSourceFromPath(string path)
        {
            try
            {
                _vm.StatusText = "Importing…";
                PlanDocument doc = DocumentLoader.LoadSourceFromFile(path);
                ResetCanvasState();
                _vm.SetImported(doc);
                ScheduleThumbnails();
                ReopenSavedSplit();
                _vm.CurrentTool = Tool.Pan;     // never start by editing a stray measurement
                // The message differs for multi-page imports, reporting the page count, and for
                // single pages, which are reminded that saving creates the project file.
                _vm.StatusText = doc.PageCount > 1
                    ? $"Imported {doc.PageCount} pages (untitled). Calibrate, then measure."
                    : "Imported (untitled). Calibrate, then measure. Save to create a .measura.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Could not import the file:\n\n" + ex.Message, "Import a plan",
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _vm.StatusText = "Import failed.";
            }
        }
        
        /// <summary>
        /// ProjectIO.Load returns the manifest together with the embedded source bytes. These are
        /// decoded using the manifest's recorded source extension, with the project file name
        /// passed alongside. As with import, a failure in these loading steps leaves the current
        /// document in place.
        /// </summary>
        void OpenProjectFromPath(string path)
        {
            try
            {
                _vm.StatusText = "Opening…";
                (ProjectManifest manifest, byte[] sourceBytes) = ProjectIO.Load(path);
                PlanDocument doc = DocumentLoader.LoadSourceFromBytes(sourceBytes, manifest.SourceExtension,
                                                                      System.IO.Path.GetFileName(path));
                ResetCanvasState();
                _vm.LoadProject(doc, manifest, path);
                ScheduleThumbnails();
                ReopenSavedSplit();
                _vm.CurrentTool = Tool.Pan;
                _vm.StatusText = "Opened " + _vm.ProjectName + ".";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Could not open the project:\n\n" + ex.Message, "Open project",
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _vm.StatusText = "Open failed.";
            }
        }
        
        // A split saved on (AppSettings.SplitOn) reopens once a document is open.
        void ReopenSavedSplit()
        {
            // The toggle is checked and the split entered only when the saved setting asks for it
            // and the window is not headless.
            if (_settings.Settings.SplitOn && !App.HeadlessMode) { SplitToggle.IsChecked = true; EnterSplit(); }
        }

        /// <summary>
        /// Drops any in-progress draft and calibration visuals and turns calibration off.
        /// OnPageChanged performs the same three steps.
        /// </summary>
        void ResetCanvasState()
        {
            CancelDraft();
            ClearCalibrationVisuals();
            _calState = CalibrationState.Off;
        }
        
        /// <summary>
        /// Returns false when there is no document. Without a project path it falls through to Save
        /// As. The result tells ConfirmDiscardOrSave whether the caller may continue.
        /// </summary>
        bool DoSave()
        {
            if (!_vm.HasDocument)
            {
                return false;
            }
            if (!_vm.HasProjectPath)
            {
                return DoSaveAs();
            }
            return WriteProject(_vm.ProjectPath);
        }
        
        bool DoSaveAs()
        {
            if (!_vm.HasDocument)
            {
                return false;
            }
            // An already-saved project suggests its own name; a new one suggests Untitled.measura.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save project",
                Filter = "Measura project (*.measura)|*.measura",
                DefaultExt = ProjectIO.Extension,
                AddExtension = true,
                FileName = _vm.HasProjectPath ? _vm.ProjectName : "Untitled.measura",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }
            return WriteProject(dialog.FileName);
        }
        
        /// <summary>
        /// The path is recorded and the project marked clean only after ProjectIO.Save succeeds. On
        /// failure an error is shown, false is returned, and the dirty state stays.
        /// </summary>
        bool WriteProject(string path)
        {
            try
            {
                ProjectIO.Save(path, _vm.BuildManifest(), _vm.SourceBytes);
                _vm.SetSavedPath(path);
                _vm.MarkClean();
                _vm.StatusText = "Saved " + _vm.ProjectName + ".";
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Could not save the project:\n\n" + ex.Message, "Save",
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }
        
        // Asks to save when there are unsaved changes. Returns false if the caller should abort.
        bool ConfirmDiscardOrSave()
        {
            // A clean document proceeds without asking.
            if (!_vm.IsDirty)
            {
                return true;
            }
            var answer = System.Windows.MessageBox.Show(this,
                "Save changes to “" + _vm.ProjectName + "”?", "Measura",
                System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Exclamation);
            // Yes returns the save result, so a cancelled Save As or a failed write also aborts.
            // No discards and proceeds. Cancel, or closing the box, aborts.
            return answer switch
            {
                System.Windows.MessageBoxResult.Yes => DoSave(),
                System.Windows.MessageBoxResult.No => true,
                _ => false,
            };
        }

        // ===== Pages & rendering cache =====

        // Page switch: reset per-page state, then load the new page.
        void OnPageChanged()
        {
            // Editing always returns to the left pane, which is set to show the new page. The edge
            // map is cleared so snapping cannot use the previous page's edges until a new map is
            // built.
            _activePane = LeftPane;
            LeftPane.PageIndex = _vm.CurrentPageIndex;     // restore pane 0 displayed page
            if (_splitOn) { UpdateActivePaneVisual(); }
            CancelDraft();
            ClearCalibrationVisuals();
            _calState = CalibrationState.Off;
            _snapEngine.EdgeMap = null;
            SyncLayerSizes();
            // Fitting is posted at Loaded priority, so it runs after layout has picked up the
            // layer sizes just synced.
            Dispatcher.BeginInvoke(FitToWindow, DispatcherPriority.Loaded);

            RefreshOverlay();                              // clears measure + highlight immediately
            UpdateCursorForTool();                // tool mode still applies
            BringCurrentThumbnailIntoView();
            // The load is started without awaiting. Stale completions are filtered by the display
            // token inside it.
            _ = LoadCurrentPageAsync();
        }

        // ---- Render cache: memory first ------------------------------------
        // Full-page rasters are cached in memory per page; the thumbnail fills
        // the frame until the full raster is ready.

        async Task LoadCurrentPageAsync()
        {
            PlanDocument? doc = _vm.Document;
            if (App.HeadlessMode || doc == null)
            {
                return;
            }
            int index = _vm.CurrentPageIndex;
            // Incrementing the token invalidates every earlier load. If the user flips from page 3
            // to 4 to 5, page 4's render is skipped or discarded because its token no longer
            // matches.
            int token = ++_displayToken;
            _fullPageReady = false;

            // Cached raster or thumbnail appears on the first painted frame.
            BitmapSource? full = _vm.CachedFullPage(index);
            // On a cache hit the raster is shown at once and the neighbors are prefetched; no
            // render or spinner is involved.
            if (full != null)
            {
                ApplyFullPage(index, token, full);
                PrefetchNeighbors(index);
                return;
            }

            // Without a cached raster the thumbnail fills the frame. The spinner is scheduled only
            // when there is no thumbnail at all.
            BitmapSource? thumb = _vm.ThumbnailImage(index);
            _vm.PlanImage = thumb;          // fill frame with thumb now; no blank white card
            if (thumb != null)
            {
                HideSpinner();
            }
            else
            {
                ScheduleSpinner(token);     // only if it really takes a while
            }

            BitmapSource? bmp = await RenderPageAsync(doc, index, token);
            // A null result means the render failed or was skipped as stale. Failure is reported
            // only when this load is still current; stale loads return silently.
            if (bmp == null || token != _displayToken)
            {
                if (token == _displayToken)
                {
                    _fullPageReady = true;      // the render failed: nothing more is coming, so no spinner
                    HideSpinner();
                    _vm.StatusText = $"Page {index + 1} could not be rendered.";
                }
                return;
            }
            // The raster is cached before being applied, so returning to this page later takes the
            // cache-hit path.
            _vm.CacheFullPage(index, bmp);
            ApplyFullPage(index, token, bmp);
            PrefetchNeighbors(index);
        }

        /// <summary>
        /// Renders on a thread-pool thread while holding _pdfGate. The token is rechecked after the
        /// wait, because the user may have moved on while it was queued. Any exception yields null,
        /// and the finally block releases the gate on every path.
        /// </summary>
        async Task<BitmapSource?> RenderPageAsync(PlanDocument doc, int index, int token)
        {
            return await Task.Run(async () =>
            {
                await _pdfGate.WaitAsync();
                try
                {
                    if (token != _displayToken)
                    {
                        return null;
                    }
                    BitmapSource bmp = doc.RenderPage(index);
                    if (!bmp.IsFrozen)
                    {
                        bmp.Freeze();               // cache-safe + cross-thread
                    }
                    return bmp;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    _pdfGate.Release();
                }
            });
        }

        /// <summary>
        /// The token and the page index must both still match. The ready flag is set before hiding
        /// the spinner, so a pending ScheduleSpinner that wakes later does not show it. The edge
        /// map is built from the full raster, never from the thumbnail.
        /// </summary>
        void ApplyFullPage(int index, int token, BitmapSource bmp)
        {
            if (token != _displayToken || index != _vm.CurrentPageIndex)
            {
                return;
            }
            _fullPageReady = true;
            _vm.PlanImage = bmp;
            HideSpinner();
            SyncLayerSizes();
            RebuildEdgeMapFrom(bmp);
        }

        /// <summary>
        /// After SpinnerDelayMs the spinner appears only if this load is still current and its full
        /// raster has not arrived, so fast renders never flash it.
        /// </summary>
        async void ScheduleSpinner(int token)
        {
            await Task.Delay(SpinnerDelayMs);
            if (token == _displayToken && !_fullPageReady)
            {
                ShowSpinner();
            }
        }

        void ShowSpinner() => LoadingOverlay.Visibility = Visibility.Visible;
        void HideSpinner() => LoadingOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Tries the next page, then the previous one, skipping indexes outside the document and
        /// pages already cached. For example, at page 0 of 3 only page 1 is prefetched.
        /// </summary>
        void PrefetchNeighbors(int center)
        {
            foreach (int n in new[] { center + 1, center - 1 })
            {
                if (n < 0 || n >= _vm.PageCount || _vm.CachedFullPage(n) != null)
                {
                    continue;
                }
                _ = PrefetchAsync(n);
            }
        }

        /// <summary>
        /// Prefetches carry no token; relevance is judged by distance from the current page
        /// instead. A render is skipped if the page is more than two away once the gate is
        /// acquired, and its result is cached only if still within two afterwards. For example,
        /// prefetching page 6 after the user jumps to page 9 does nothing.
        /// </summary>
        async Task PrefetchAsync(int index)
        {
            PlanDocument? doc = _vm.Document;
            if (doc == null)
            {
                return;
            }
            BitmapSource? bmp = await Task.Run(async () =>
            {
                await _pdfGate.WaitAsync();
                try
                {
                    if (Math.Abs(index - _vm.CurrentPageIndex) > 2)
                    {
                        return null;            // user moved on; skip
                    }
                    BitmapSource b = doc.RenderPage(index);
                    if (!b.IsFrozen)
                    {
                        b.Freeze();
                    }
                    return b;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    _pdfGate.Release();
                }
            });
            if (bmp != null && Math.Abs(index - _vm.CurrentPageIndex) <= 2)
            {
                _vm.CacheFullPage(index, bmp);
            }
        }

        // Synchronous page load, without the background render path.
        internal void ForceSyncPageLoad()
        {
            // Renders on the calling thread when the page is not cached. It bypasses the display
            // token and does not rebuild the edge map, and render exceptions propagate to the
            // caller.
            PlanDocument? doc = _vm.Document;
            if (doc == null)
            {
                return;
            }
            int index = _vm.CurrentPageIndex;
            BitmapSource bmp = _vm.CachedFullPage(index) ?? doc.RenderPage(index);
            if (!bmp.IsFrozen)
            {
                bmp.Freeze();
            }
            _vm.CacheFullPage(index, bmp);
            _vm.PlanImage = bmp;
            _fullPageReady = true;
            HideSpinner();
            SyncLayerSizes();
        }

        // ---- Edge map for snapping (built off-thread) ---
        
        void RebuildEdgeMapFrom(BitmapSource src)
        {
            // Snapping has no edge map while the build runs. The build calls EdgeMap.Build with
            // 1500 on a worker thread and posts the result to the dispatcher. It is installed only
            // if no newer build started meanwhile. An exception leaves the map null for this page.
            _snapEngine.EdgeMap = null;
            int token = ++_edgeMapToken;
            _ = Task.Run(() =>
            {
                try
                {
                    var em = EdgeMap.Build(src, 1500);
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (token == _edgeMapToken)
                        {
                            _snapEngine.EdgeMap = em;
                        }
                    });
                }
                catch { /* no snapping for this page */ }
            });
        }

        // ---- Snap resolution (raw → snap engine → optional raster debug → angle) ----
        
        Point ApplySnap(Point raw, Point? angleAnchor = null, Measurement? exclude = null)
        {
            // A debug record is created only while snap debugging is on, and the previous snap
            // result is cleared on every call.
            _lastSnapDebug = _debugSnap ? new SnapDebug() : null;
            _lastSnap = SnapResult.None;

            // Normally the snap engine resolves against the current page's measurements, leaving
            // out the excluded one. When snapping is bypassed, the raster snapper still runs if
            // debugging is on, but only to fill the debug record; _lastSnap stays None.
            if (!IsSnapBypass)
            {
                _lastSnap = _snapEngine.Resolve(raw, SnapRadiusDoc, exclude, _vm.CurrentPageMeasurements, _lastSnapDebug);
            }
            else if (_lastSnapDebug != null && _snapEngine.EdgeMap != null)
            {
                RasterSnapper.Snap(_snapEngine.EdgeMap, raw, SnapRadiusDoc, _lastSnapDebug);
            }

            if (_lastSnap.Found)                       // a found snap wins over angle snapping
            {
                return _lastSnap.Point;
            }

            // Angle snapping applies only when no point snap was found and an anchor was given.
            if (IsAngleSnap && angleAnchor != null)
                return Geo.SnapAngle(angleAnchor.Value, raw, AngleSnapDegrees);

            return raw;
        }

        /// <summary>
        /// Flips the debug flag, keeps the menu check mark and status text in step with it, and
        /// redraws so the overlay appears or disappears.
        /// </summary>
        void ToggleSnapDebug()
        {
            _debugSnap = !_debugSnap;
            SnapDebugMenuItem.IsChecked = _debugSnap;
            _vm.StatusText = _debugSnap ? "Snap debug overlay on." : "Snap debug overlay off.";
            RefreshOverlay();
        }

        // ===== Page-card rename + strip height =====

        // Double-click a page card's label to rename the page.
        void OnThumbLabelClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click starts renaming. The edit box is seeded with the page's current
            // label, or empty text when it has none.
            if (e.ClickCount != 2) return;
            if ((sender as System.Windows.FrameworkElement)?.DataContext is not PageThumb t) return;
            t.EditText = _vm.PageLabel(t.PageIndex) ?? "";
            t.IsEditing = true;               // DataTrigger shows TextBox, hides TextBlock
            e.Handled = true;
        }

        void OnThumbEditVisible(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Focus and select-all are posted to the dispatcher, so they run after the box's
            // visibility change has been processed.
            if (sender is System.Windows.Controls.TextBox tb && (bool)e.NewValue)
                Dispatcher.BeginInvoke(() => { tb.Focus(); tb.SelectAll(); });
        }

        void OnThumbEditKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb ||
                tb.DataContext is not PageThumb t) return;
            // Enter commits the text. Escape leaves editing without renaming, and since IsEditing
            // is then false, the following focus loss does not save either.
            if (e.Key == System.Windows.Input.Key.Enter) { CommitThumbRename(t, tb.Text); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Escape) { t.IsEditing = false; e.Handled = true; }
        }

        void OnThumbEditLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Commits only while still editing. Enter and Escape have already cleared IsEditing,
            // so the blur that follows them does not commit a second time.
            if (sender is System.Windows.Controls.TextBox tb &&
                tb.DataContext is PageThumb t && t.IsEditing)
                CommitThumbRename(t, tb.Text);          // blur / click-away saves
        }

        void CommitThumbRename(PageThumb t, string text)
        {
            // Editing ends before the rename is applied, which hides the box whatever RenamePage
            // does with the text.
            t.IsEditing = false;
            _vm.RenamePage(t.PageIndex, text);
        }

        // Current height of the page strip (the ScrollViewer they live in), whether it's
        // set (drag) or still Auto (first restore) - ActualHeight covers both.
        double CurrentThumbStripHeight =>
            !double.IsNaN(ThumbScroller.Height) ? ThumbScroller.Height : ThumbScroller.ActualHeight;

        // Restore the saved strip height at startup (called once settings are applied).
        void RestoreThumbStrip() => ApplyThumbStrip(_settings.Settings.ThumbStripHeight);

        /// <summary>
        /// Each drag step adds the pointer's vertical change to the current height. For example,
        /// 120 plus 15 becomes 135, then ApplyThumbStrip clamps it.
        /// </summary>
        void OnThumbStripDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
            => ApplyThumbStrip(CurrentThumbStripHeight + e.VerticalChange);

        void OnThumbStripDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // A NaN height, meaning the single-row auto layout, is saved as 0, which a later
            // restore also treats as single-row.
            _settings.Settings.ThumbStripHeight = double.IsNaN(ThumbScroller.Height) ? 0 : ThumbScroller.Height;
            _settings.Save();
            BringCurrentThumbnailIntoView();
        }

        // Clamped between 0 and a fraction of the window height. Height drives the grid slot
        // regardless of the ListBox's content size.
        void ApplyThumbStrip(double h)
        {
            // The upper limit is the larger of ThumbRowHeight and the window height times
            // ThumbMaxFraction. Before layout, when ActualHeight is still 0, the window's Height
            // is used. A NaN request is treated as 0.
            double max = Math.Max(ThumbRowHeight,
                                  (ActualHeight > 0 ? ActualHeight : Height) * ThumbMaxFraction);
            h = Math.Clamp(double.IsNaN(h) ? 0 : h, 0, max);

            // Heights above 100 switch to wrapped cards with vertical scrolling. For example, 80
            // gives the single horizontal row, and 250 gives wrapped cards if the limit allows it.
            if (h > 100)
            {
                // Enough room for more than one row of cards: wrap them (multi-line, vertical scroll).
                ThumbScroller.Height = h;
                ThumbScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ThumbScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                ThumbList.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)
                    ThumbList.FindResource("ThumbWrapPanel");
            }
            else
            {
                // Too short for wrapping: back to one horizontal row with an Auto-height ScrollViewer.
                ThumbScroller.Height = double.NaN;
                ThumbScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                ThumbScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ThumbList.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)
                    ThumbList.FindResource("ThumbRowPanel");
            }
        }

        // ---- Thumbnail strip ---------------------------------------------

        void OnThumbnailClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicks on a card whose label is being edited do not change pages. Otherwise the page
            // changes and focus moves to the viewport.
            if (sender is System.Windows.FrameworkElement el
                && el.DataContext is PageThumb t)
            {
                if (t.IsEditing) return;      // let the rename TextBox handle clicks
                _vm.GoToPage(t.PageIndex);
                Viewport.Focus();
            }
        }

        void ScheduleThumbnails()
        {
            // Single-page documents get no thumbnails.
            if (!_vm.MultiPage) return;
            for (int i = 0; i < _vm.Thumbnails.Count; i++)
            {
                // A C# for-loop variable is shared across iterations, so each queued callback
                // needs its own copy of the index.
                int idx = i;
                // Background priority lets input and layout run between thumbnail renders.
                Dispatcher.BeginInvoke(() => _vm.RenderThumbnailIfNeeded(idx),
                    DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Renders every thumbnail synchronously on the calling thread, without the multi-page
        /// check.
        /// </summary>
        internal void RenderAllThumbnailsNow()
        {
            for (int i = 0; i < _vm.Thumbnails.Count; i++)
                _vm.RenderThumbnailIfNeeded(i);
        }

        /// <summary>
        /// Posted at Loaded priority so the list has generated its item containers. If the
        /// container for the current page does not exist, nothing is scrolled.
        /// </summary>
        void BringCurrentThumbnailIntoView()
        {
            if (!_vm.MultiPage) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (ThumbList.ItemContainerGenerator.ContainerFromIndex(
                        _vm.CurrentPageIndex) is System.Windows.FrameworkElement fe)
                    fe.BringIntoView();
            }, DispatcherPriority.Loaded);
        }

        // ===== Rendering helpers =====
        

        void SyncLayerSizes()
        {
            // The image and all three drawing layers get the document's size, so they share one
            // coordinate space under the view transform.
            double w = _vm.DocumentWidth;
            double h = _vm.DocumentHeight;
            PlanImage.Width = w; PlanImage.Height = h;
            Overlay.Width = w; Overlay.Height = h;
            MeasureLayer.Width = w; MeasureLayer.Height = h;
            HighlightLayer.Width = w; HighlightLayer.Height = h;
        }
    }
}
