/*
 * Drives the tool status strip, the two-click Calibrate tool and the drafting of Area and Linear
 * measurements for the main window. Status strip handlers choose a target: the selected
 * measurement of the tool's kind if there is one, otherwise an editable pending preset from
 * EnsurePendingAdHoc, so an edit either changes the selection or shapes the next drawing.
 * Calibration keeps its progress in _calState and the point fields, and draws with overlay shapes
 * that are created once and resized on each zoom change. Drafting collects snapped vertices in
 * _draftPoints, but only on a calibrated page, and FinishDraft turns them into a Measurement
 * stamped from the pending preset. Most handlers end with UpdateToolStatus or RefreshOverlay,
 * which calls it, so the strip reflects the change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Measura.Windows;

// The tool status strip, the Calibrate tool and drafting a measurement
public partial class MainWindow
{
    // ---------------- Toolbar-status controls ----------------
    // The property strip for the active tool; which controls show is set per tool
    // by UpdateToolStatus.

    private void ShowStatusName(string name)
    {
        // A null or empty name shows the italic placeholder in the muted brush. The button is made
        // visible in both cases, and nothing here hides it again.
        bool empty = string.IsNullOrEmpty(name);
        ToolStatusNameText.Text = empty ? "name…" : name;
        ToolStatusNameText.FontStyle = empty ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        ToolStatusNameText.Foreground = (System.Windows.Media.Brush)FindResource(empty ? "MutedInkBrush" : "InkBrush");
        ToolStatusNameBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sets the readout text and reveals its button. Hiding the button is not done here.
    /// </summary>
    private void ShowStatusSize(string text)
    {
        ToolStatusSize.Text = text;
        ToolStatusSizeBtn.Visibility = Visibility.Visible;
    }

    // The selected measurement if it is of the given kind, else null.
    private Measurement? SelectedOfKind(MeasurementKind k) =>
        _vm.SelectedMeasurement is { } sel && sel.Kind == k ? sel : null;

    // The reconfigurable ad-hoc preset for Area/Linear (the live draft's if one exists) —
    // the target a Properties edit reconfigures in place rather than spawning new presets.
    private Preset EnsurePendingAdHoc(MeasurementKind kind)
    {
        // A pending preset that is not in the saved preset list is already ad hoc, so it is
        // returned and edited directly. A pending preset that is in the list is pinned, and
        // editing it would change the saved preset.
        Preset? pp = _vm.PendingPreset(kind);
        if (pp != null && !_vm.Presets.Presets.Contains(pp)) return pp;   // already editable
        // Opt out of a pinned preset (or none pending) → fresh editable, seeded from it.
        var np = new Preset
        {
            Kind = kind == MeasurementKind.Area ? PresetKind.Area : PresetKind.Linear, Name = pp?.Name ?? "",
            ColorIndex = pp?.ColorIndex ?? NextColorIndex(), ColorArgb = pp?.ColorArgb,
            Fill = pp?.Fill ?? false, LineStyle = pp?.LineStyle ?? LineStyle.Solid,
        };
        // The new preset becomes pending, so later calls return it from the first branch. It is
        // seeded from the pinned preset, so a pinned filled, dashed Area yields an ad-hoc Area
        // with the same name, colour, fill and style.
        _vm.SetPendingPreset(np);
        return np;
    }

    // --- Colour: palette/picker swatch popup. Targets the selection when one is selected,
    //     otherwise the active tool's preset (Count's per-category colour rides the same
    //     popup, retargeted per click).
    private void OnStatusColorClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Area and Linear share one case. The palette callback passes only an index and the custom
        // callback passes only a colour, which is what StatusRecolorMeasure expects.
        switch (_vm.CurrentTool)
        {
            case Tool.Area:
            case Tool.Linear:
            {
                var kind = _vm.CurrentTool == Tool.Area ? MeasurementKind.Area : MeasurementKind.Linear;
                var sel = SelectedOfKind(kind);
                // The swatch falls back from the selection to the pending preset and then to the
                // colour NextColorIndex would give, which matches what FinishDraft stamps on a
                // measurement drawn without a preset.
                var current = sel?.EffectiveColor
                              ?? _vm.PendingPreset(kind)?.EffectiveColor
                              ?? MeasurePalette.ColorAt(NextColorIndex());
                ColorPickPopup.Open(ToolStatusSwatchBtn, this, current,
                    idx => StatusRecolorMeasure(kind, idx, null),
                    c => StatusRecolorMeasure(kind, null, c));
                break;
            }
            case Tool.Count:
                var cat = _vm.ActiveCategory;
                // Without an active category the Count popup does not open at all.
                if (cat == null) break;
                ColorPickPopup.Open(ToolStatusSwatchBtn, this, cat.EffectiveColor,
                    idx => _vm.RecolorCategory(cat, idx),
                    c => _vm.RecolorCategoryCustom(cat, c));
                break;
            case Tool.Highlight:
                ColorPickPopup.Open(ToolStatusSwatchBtn, this,
                    _vm.SelectedHighlight?.Color ?? DefaultHighlightColor,
                    idx => ApplyHighlightColor(MeasurePalette.ColorAt(idx)),
                    c => ApplyHighlightColor(c));
                break;
            case Tool.Text:
                ColorPickPopup.Open(ToolStatusSwatchBtn, this,
                    _vm.SelectedTextNote?.EffectiveColor ?? DefaultTextColor,
                    idx => { ApplyTextPaletteColor(idx); UpdateToolStatus(); },
                    c => { ApplyTextCustomColor(c); UpdateToolStatus(); });
                break;
        }
    }

    // --- Fill (Area tool): applies to the selected area, else to the next one drawn.
    private void OnStatusFillClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // ToggleButton.IsChecked is bool? post-click — compare against the FILL state,
        // not the check state (checked = outline, unchecked = fill).
        bool wasChecked = ToolStatusFillCheck.IsChecked == true;
        // With no selected Area the fill goes onto the ad-hoc preset, so a pinned preset is never
        // changed. For example, checking the toggle gives Fill = false and the "no fill" message.
        var sel = SelectedOfKind(MeasurementKind.Area);
        if (sel != null)
        {
            _vm.SetMeasurementFill(sel, !wasChecked);
        }
        else
        {
            EnsurePendingAdHoc(MeasurementKind.Area).Fill = !wasChecked;
            _vm.StatusText = wasChecked ? "Next Area: no fill (border + label)." : "Next Area: filled.";
        }
        UpdateToolStatus();
    }

    /// <summary>
    /// Callers pass exactly one of paletteIndex and custom. If paletteIndex is null, custom must
    /// hold a value, because .Value is read on it.
    /// </summary>
    private void StatusRecolorMeasure(MeasurementKind kind, int? paletteIndex, System.Windows.Media.Color? custom)
    {
        var sel = SelectedOfKind(kind);
        if (sel != null)
        {
            if (paletteIndex is int i) _vm.RecolorMeasurement(sel, i);
            else _vm.RecolorMeasurementCustom(sel, custom!.Value);
        }
        else
        {
            // Without a selection, the next drawing's ad-hoc preset is recoloured. A pinned
            // pending preset is first replaced by an ad-hoc copy.
            var pp = EnsurePendingAdHoc(kind);
            if (paletteIndex is int i) pp.SetPaletteColor(i);
            else pp.SetCustomColor(custom!.Value);
            _vm.StatusText = $"Next {kind} color set.";
        }
        UpdateToolStatus();
    }

    // --- Symbol (Count tool): the active category's glyph.
    private void OnStatusSymbolClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Acts only for the Count tool, and only when it has an active category.
        if (_vm.CurrentTool != Tool.Count) return;
        if (_vm.ActiveCategory is not { } cat) return;
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = ToolStatusSymbolBtn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        // Adds one checkable item per CountSymbol value and checks the current one. Each handler
        // captures its own per-iteration symbol.
        foreach (CountSymbol symbol in System.Enum.GetValues<CountSymbol>())
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = $"{CountCategory.GlyphFor(symbol)} {symbol}", IsCheckable = true, IsChecked = cat.Symbol == symbol,
            };
            item.Click += (_, _) => { _vm.RestyleCategory(cat, symbol); UpdateToolStatus(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // --- Size (Highlight/Linear/Text): width/weight popup per tool.
    private void OnStatusSizeClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The menu is built fresh on every click. It is opened only for Highlight, Linear and
        // Text; other tools return before IsOpen, so their menu is never shown.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = ToolStatusSizeBtn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        switch (_vm.CurrentTool)
        {
            case Tool.Highlight:
            {
                // Items are checked by name: the one whose name equals the name found for the
                // selected highlight's width, or for the settings width when nothing is selected.
                string current = HighlightWidths.NameFor(_vm.SelectedHighlight?.Width ?? _settings.Settings.HighlightWidth);
                foreach (var (name, width) in HighlightWidths.Sizes)
                {
                    var item = new System.Windows.Controls.MenuItem { Header = name, IsCheckable = true, IsChecked = name == current };
                    item.Click += (_, _) => ApplyHighlightWidth(width);
                    menu.Items.Add(item);
                }
                break;
            }
            case Tool.Linear:
            {
                // For Linear the size control is the line style. It uses the same fallback as
                // FinishDraft: selection, then pending preset, then Solid.
                var cur = SelectedOfKind(MeasurementKind.Linear)?.LineStyle
                           ?? _vm.PendingPreset(MeasurementKind.Linear)?.LineStyle
                           ?? LineStyle.Solid;
                foreach (LineStyle ls in System.Enum.GetValues(typeof(LineStyle)))
                {
                    var item = new System.Windows.Controls.MenuItem { Header = ls.ToString(), IsCheckable = true, IsChecked = cur == ls };
                    item.Click += (_, _) =>
                    {
                        // The selection is read again at click time, so the item acts on whatever
                        // is selected when it is clicked, not when the menu was built.
                        var sel = SelectedOfKind(MeasurementKind.Linear);
                        if (sel != null) _vm.SetMeasurementLineStyle(sel, ls);
                        else { EnsurePendingAdHoc(MeasurementKind.Linear).LineStyle = ls; _vm.StatusText = $"Next Linear will be {ls}."; }
                        UpdateToolStatus();
                    };
                    menu.Items.Add(item);
                }
                break;
            }
            case Tool.Text:
            {
                var sel = _vm.SelectedTextNote;
                // Size, Bold and Background fall back to the DefaultText values when no text note
                // is selected.
                string currentSize = TextSizes.NameFor(sel?.FontSize ?? DefaultTextSize);
                foreach (var (name, size) in TextSizes.Sizes)
                {
                    var item = new System.Windows.Controls.MenuItem { Header = name, IsCheckable = true, IsChecked = name == currentSize };
                    item.Click += (_, _) => { ApplyTextSize(size); UpdateToolStatus(); };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new System.Windows.Controls.Separator());
                var bold = new System.Windows.Controls.MenuItem { Header = "Bold", IsCheckable = true, IsChecked = sel?.Bold ?? DefaultTextBold };
                bold.Click += (_, _) => { ToggleTextBold(); UpdateToolStatus(); };
                menu.Items.Add(bold);
                var bg = new System.Windows.Controls.MenuItem { Header = "Background", IsCheckable = true, IsChecked = sel?.HasBackground ?? DefaultTextBackground };
                bg.Click += (_, _) => { ToggleTextBackground(); UpdateToolStatus(); };
                menu.Items.Add(bg);
                break;
            }
            default:
                return;   // Area/Count have no scalar-size control
        }
        menu.IsOpen = true;
    }

    // --- Name: click the readout → inline TextBox (pre-filled; clear + Enter for
    //     unnamed). Retargeting mirrors Colour.
    private void OnStatusNameClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The pre-fill picks the same target that CommitStatusName renames: category name,
        // selected label, pending preset name or last highlight preset name. Other tools start
        // empty.
        string current = _vm.CurrentTool switch
        {
            Tool.Count => _vm.ActiveCategory?.Name ?? "",
            Tool.Area => SelectedOfKind(MeasurementKind.Area)?.Label ?? _vm.PendingPreset(MeasurementKind.Area)?.Name ?? "",
            Tool.Linear => SelectedOfKind(MeasurementKind.Linear)?.Label ?? _vm.PendingPreset(MeasurementKind.Linear)?.Name ?? "",
            Tool.Highlight => _lastHighlightPresetName ?? "",
            _ => "",
        };
        ToolStatusNameBox.Text = current;
        // The read-only button is swapped for the text box. The box is collapsed again by a commit
        // or by Escape.
        ToolStatusNameBtn.Visibility = Visibility.Collapsed;
        ToolStatusNameBox.Visibility = Visibility.Visible;
        ToolStatusNameBox.Focus();
        // Selecting all lets typing replace the old name in one go.
        ToolStatusNameBox.SelectAll();
    }

    private void OnStatusNameKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits. Marking the key handled stops it from being processed further.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitStatusName(ToolStatusNameBox.Text);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape collapses the box without committing. Because LostFocus commits only while
            // the box is visible, the typed text is then thrown away.
            ToolStatusNameBox.Visibility = Visibility.Collapsed;
            UpdateToolStatus();
            e.Handled = true;
        }
    }

    private void OnStatusNameLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // The visibility check prevents a second commit: after Enter, CommitStatusName has already
        // collapsed the box, so a LostFocus that follows does nothing.
        if (ToolStatusNameBox.Visibility == Visibility.Visible)
            CommitStatusName(ToolStatusNameBox.Text);
    }

    private void CommitStatusName(string text)
    {
        // The box is collapsed first, so focus leaving it during the work below does not commit
        // again.
        ToolStatusNameBox.Visibility = Visibility.Collapsed;
        text = text.Trim();
        switch (_vm.CurrentTool)
        {
            case Tool.Count:
                // Category renames ignore empty text and an unchanged name. The old name is passed
                // so the rename can be recorded.
                if (_vm.ActiveCategory is { } cat && text.Length > 0 && text != cat.Name)
                {
                    string old = cat.Name;
                    cat.Name = text;
                    _vm.RecordCategoryRename(cat, old);
                }
                break;
            case Tool.Area:
            case Tool.Linear:
            {
                var kind = _vm.CurrentTool == Tool.Area ? MeasurementKind.Area : MeasurementKind.Linear;
                var sel = SelectedOfKind(kind);
                if (sel != null)
                {
                    // A selected measurement may be renamed to empty text, unlike categories and
                    // presets.
                    if (text != sel.Label)
                    {
                        string old = sel.Label;
                        sel.Label = text;
                        _vm.RecordMeasurementRename(sel, old);
                    }
                }
                else if (_vm.PendingPreset(kind) is { } pending
                         && _vm.Presets.Presets.Contains(pending))
                {
                    // Selected preset: the live flyout name doubles as a Properties rename.
                    if (text.Length > 0 && text != pending.Name)
                    {
                        // A pinned preset is renamed and saved at once. Empty text leaves it
                        // unchanged.
                        pending.Name = text;
                        _vm.Presets.Save();
                        _vm.StatusText = $"Preset renamed to “{text}”.";
                    }
                }
                else
                {
                    // Empty text is stored on the ad-hoc preset as well. FinishDraft treats a
                    // blank name as unset and falls back to NextLabel.
                    EnsurePendingAdHoc(kind).Name = text;
                    if (text.Length > 0) _vm.StatusText = $"Next {kind} will be named “{text}”.";
                }
                break;
            }
            case Tool.Highlight:
                // Only renames a Highlight preset found by the remembered name. With no remembered
                // name, or empty text, nothing changes.
                if (!string.IsNullOrEmpty(_lastHighlightPresetName) && text.Length > 0 && text != _lastHighlightPresetName)
                {
                    if (_vm.Presets.OfKind(PresetKind.Highlight)
                            .FirstOrDefault(p => p.Name == _lastHighlightPresetName) is { } pp)
                    {
                        pp.Name = text;
                        _vm.Presets.Save();
                        _vm.StatusText = $"Preset renamed to “{text}”.";
                    }
                    // Updated even when no preset matched, so the next pre-fill shows the text
                    // just typed.
                    _lastHighlightPresetName = text;   // sync the name pre-fill
                }
                break;
        }
        UpdateToolStatus();
    }

    // QA probe support — add a highlight stroke and make it the current selection
    // without a mouse sweep.
    internal void DebugSelectHighlightDoodle()
    {
        // Builds a stroke on page 0 directly from fixed document points, without any pointer
        // input.
        var pts = new List<System.Windows.Point>
        {
            new(360, 300), new(660, 300), new(660, 520),
            new(430, 520), new(430, 360), new(720, 360),   // interior notch at x=430/y=360..520
        };
        var h = new Highlight
        {
            PageIndex = 0,
            Color = System.Windows.Media.Color.FromRgb(0x21, 0x96, 0xF3),
            Width = 44,
            Opacity = 0.35,
            Points = pts,
        };
        // The highlight is added before it is selected, and the overlay is then redrawn to show
        // it.
        _vm.AddHighlight(h);
        _vm.SelectedHighlight = h;
        RefreshOverlay();
    }

    // QA probe support — engage the highlight tool + park a brush preview at a
    // document-space point.
    internal void DebugShowBrushAt(System.Windows.Point doc)
    {
        // The tool is switched before the preview point is parked, so the cursor update applies to
        // the Highlight tool.
        _vm.CurrentTool = Tool.Highlight;
        _brushPreviewDoc = doc;
        UpdateCursorForTool();
        RefreshOverlay();
    }

    /// <summary>
    /// Only switches the tool. The span itself is picked by HandleCalibrateClick on the following
    /// clicks.
    /// </summary>
    private void OnCalibratePage(object sender, RoutedEventArgs e) =>
        _vm.CurrentTool = Tool.Calibrate;

    private void OnResetOverride(object sender, RoutedEventArgs e)
    {
        _vm.ResetPageToDefault();
        _vm.StatusText = "Page reset to the document default scale.";
    }

    // ---------------- The Calibrate tool ----------------

    /// <summary>First click sets the first point and shows a line to the cursor; second click
    /// locks the span, asks for the real value, and applies it to this page.</summary>
    private void HandleCalibrateClick(System.Windows.Point doc)
    {
        // The overlay shapes are created on first use.
        EnsureCalibrationShapes();
        // Any state other than AwaitingSecond starts a fresh span, discarding earlier points.
        if (_calState != CalibrationState.AwaitingSecond)
        {
            // The first point snaps without an anchor. The second point snaps relative to the
            // first.
            doc = ApplySnap(doc, null, null);
            _calFirstDoc = doc;
            _p1Doc = doc;
            _p2Doc = null;
            // The rubber-band line starts as a zero-length segment on the first point.
            _rubberLine.X1 = _rubberLine.X2 = doc.X;
            _rubberLine.Y1 = _rubberLine.Y2 = doc.Y;
            _rubberLine.Visibility = Visibility.Visible;
            _calLine.Visibility = Visibility.Collapsed;   // while picking the second point the rubber-band line shows the span
            _p2Marker.Visibility = Visibility.Collapsed;
            _p1Marker.Visibility = Visibility.Visible;
            // Called after _p1Doc is set, because PlaceMarker skips markers that have no point.
            UpdateCalibrationForScale();
            _calState = CalibrationState.AwaitingSecond;
            _vm.StatusText = "Calibrate: click the second point of the known dimension.";
            return;
        }

        doc = ApplySnap(doc, _calFirstDoc, null);
        // The span is measured in document pixels. For example, (100,100) to (400,500) gives 500.
        double lenPx = (doc - _calFirstDoc).Length;
        // A span under one pixel is rejected. The state stays AwaitingSecond, so the next click
        // retries the second point.
        if (lenPx < 1)
        {
            _vm.StatusText = "Points are too close together — pick two distinct points.";
            return;
        }
        _p2Doc = doc;
        _rubberLine.Visibility = Visibility.Collapsed;
        _calLine.X1 = _calFirstDoc.X;
        _calLine.Y1 = _calFirstDoc.Y;
        _calLine.X2 = doc.X;
        _calLine.Y2 = doc.Y;
        _calLine.Visibility = Visibility.Visible;         // locked span
        _p2Marker.Visibility = Visibility.Visible;
        UpdateCalibrationForScale();

        // The modal dialog receives the pixel span and whether any default scale already exists.
        var dlg = new CalibrationDialog(lenPx, _vm.HasAnyDefault) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The entered length, unit, pixel span, scope and page are handed to the view model.
            // The message shows the page 1-based, so ActivePage 0 reads "page 1".
            _vm.ApplyCalibration(dlg.EnteredLength, dlg.Unit, lenPx, dlg.Scope, ActivePage);
            string scopeMsg = dlg.Scope == CalibrationScope.ThisPageOnly ? $"page {ActivePage + 1} only" : "all pages (document default)";
            _vm.StatusText = $"Calibrated {scopeMsg}: {dlg.EnteredLength:0.###} {dlg.Unit} over {lenPx:0.#} px.";
        }
        else
        {
            _vm.StatusText = "Calibration cancelled.";
        }

        // Both outcomes reset the state, clear the visuals and switch to Pan, so calibrating again
        // means choosing the tool again.
        _calState = CalibrationState.Off;
        ClearCalibrationVisuals();
        _vm.CurrentTool = Tool.Pan;
    }

    private void EnsureCalibrationShapes()
    {
        // _calLine stands for all four shapes, since they are always created together.
        if (_calLine != null) return;
        _calLine = new System.Windows.Shapes.Line
        {
            Stroke = System.Windows.Media.Brushes.LimeGreen,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            Visibility = Visibility.Collapsed,
        };
        _rubberLine = new System.Windows.Shapes.Line
        {
            Stroke = System.Windows.Media.Brushes.Yellow,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
            Visibility = Visibility.Collapsed,
        };
        _p1Marker = MakeMarker();
        _p2Marker = MakeMarker();
        // The shapes are added to the overlay once. After that they are only shown, hidden and
        // resized.
        Overlay.Children.Add(_calLine);
        Overlay.Children.Add(_rubberLine);
        Overlay.Children.Add(_p1Marker);
        Overlay.Children.Add(_p2Marker);
    }

    /// <summary>
    /// The marker gets no size here. PlaceMarker sets its size and position for the current zoom.
    /// </summary>
    private static System.Windows.Shapes.Ellipse MakeMarker() => new()
    {
        Fill = System.Windows.Media.Brushes.Orange,
        Stroke = System.Windows.Media.Brushes.Black,
        Visibility = Visibility.Collapsed,
    };

    private void ClearCalibrationVisuals()
    {
        // Clearing the points makes PlaceMarker skip both markers on later scale updates.
        _p1Doc = _p2Doc = null;
        if (_calLine != null) _calLine.Visibility = Visibility.Collapsed;
        if (_rubberLine != null) _rubberLine.Visibility = Visibility.Collapsed;
        if (_p1Marker != null) _p1Marker.Visibility = Visibility.Collapsed;
        if (_p2Marker != null) _p2Marker.Visibility = Visibility.Collapsed;
    }

    // Keeps the calibration line and markers a constant on-screen size at any zoom.
    private void UpdateCalibrationForScale()
    {
        // Screen sizes are divided by the zoom. For example, a 10-pixel marker at zoom 2 is 5
        // document units, which is again 10 pixels on screen.
        double scale = CurrentScale;
        double stroke = BaseStrokePx / scale;
        if (_calLine != null) _calLine.StrokeThickness = stroke;
        if (_rubberLine != null)
        {
            _rubberLine.StrokeThickness = stroke;
            _rubberLine.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
        }
        double markerSize = MarkerScreenPx / scale;
        PlaceMarker(_p1Marker, _p1Doc, markerSize);
        PlaceMarker(_p2Marker, _p2Doc, markerSize);
    }

    private static void PlaceMarker(System.Windows.Shapes.Ellipse? marker, System.Windows.Point? doc, double sizeDoc)
    {
        // Skips markers that are not created yet and points that are not set.
        if (marker == null || !doc.HasValue) return;
        marker.Width = sizeDoc;
        marker.Height = sizeDoc;
        // The outline is 12% of the diameter. The marker is centred on its point: x = 200 with
        // size 10 gives left 195.
        marker.StrokeThickness = sizeDoc * 0.12;
        System.Windows.Controls.Canvas.SetLeft(marker, doc.Value.X - sizeDoc / 2);
        System.Windows.Controls.Canvas.SetTop(marker, doc.Value.Y - sizeDoc / 2);
    }

    // ---------------- Overlay rendering / refresh ----------------

    /// <summary>Rebuilds the overlay of each visible pane and refreshes the tool status strip.</summary>
    private void RefreshOverlay()
    {
        RefreshPaneOverlay(LeftPane);
        // The right pane is redrawn only while split view is on.
        if (_splitOn) RefreshPaneOverlay(RightPane);
        // The calibration flag is pushed to the view model before the strip is refreshed.
        _vm.ActivePageCalibrated = ActivePageCalibrated;
        UpdateToolStatus();
    }

    /// <summary>
    /// Any tool other than Area drafts as Linear in FinishDraft.
    /// </summary>
    private bool DraftIsArea => _vm.CurrentTool == Tool.Area;

    // ---------------- Drafting ----------------

    private void AddDraftVertex(System.Windows.Point doc)
    {
        // No vertex is taken on an uncalibrated page, so a draft always starts on a calibrated
        // page.
        if (!ActivePageCalibrated)
        {
            _vm.StatusText = "Calibrate this page before measuring.";
            return;
        }

        // The closing test uses the raw click, before snapping, and needs at least three vertices.
        // A screen threshold of 8 at zoom 2 becomes 4 document units.
        if (DraftIsArea && _draftPoints.Count >= 3)
        {
            double closeDoc = CloseThresholdPx / CurrentScale;
            if ((doc - _draftPoints[0]).Length <= closeDoc)
            {
                FinishDraft();
                return;
            }
        }

        // Snapping is anchored on the last vertex. The first vertex has no anchor.
        doc = ApplySnap(doc, _draftPoints.Count > 0 ? _draftPoints[^1] : null, null);
        _isDrafting = true;
        _draftPoints.Add(doc);
        UpdateAutopanHook();
        RefreshOverlay();
        UpdateDraftStatus();
    }

    private void RemoveLastVertex()
    {
        // Does nothing when there is no draft. Removing the only vertex ends the draft.
        if (!_isDrafting || _draftPoints.Count == 0) return;
        _draftPoints.RemoveAt(_draftPoints.Count - 1);
        if (_draftPoints.Count == 0) _isDrafting = false;
        UpdateAutopanHook();
        RefreshOverlay();
        UpdateDraftStatus();
    }

    private void CancelDraft()
    {
        // A call with no draft in progress does nothing, so it makes no redundant refresh.
        if (!_isDrafting && _draftPoints.Count == 0) return;
        _draftPoints.Clear();
        _isDrafting = false;
        UpdateAutopanHook();
        RefreshOverlay();
    }

    // ---------------- Finishing a draft → a committed measurement ----------------

    private void FinishDraft()
    {
        // Without a draft in progress, FinishDraft does nothing.
        if (!_isDrafting) return;

        var kind = DraftIsArea ? MeasurementKind.Area : MeasurementKind.Linear;
        // Area needs 3 points and Linear 2. Too few points leaves the draft intact, so more
        // vertices can still be added.
        int min = kind == MeasurementKind.Area ? 3 : 2;
        if (_draftPoints.Count < min)
        {
            _vm.StatusText = $"Need at least {min} points.";
            return;
        }

        // The pending preset may be pinned or ad hoc. With none, the colour comes from
        // NextColorIndex and the label from NextLabel.
        var preset = _vm.PendingPreset(kind);
        var m = new Measurement
        {
            PageIndex = ActivePage,
            Kind = kind,
            Points = new List<System.Windows.Point>(_draftPoints),
            ColorIndex = preset?.ColorIndex ?? NextColorIndex(),   // honour a pinned preset's stamp
            ColorArgb = preset?.ColorArgb,
            Fill = preset?.Fill ?? false,
            LineStyle = preset?.LineStyle ?? LineStyle.Solid,
            Label = string.IsNullOrWhiteSpace(preset?.Name) ? NextLabel(kind) : preset!.Name!
        };

        // The draft is cleared before the measurement is added, so the following refreshes no
        // longer draw a draft.
        _draftPoints.Clear();
        _isDrafting = false;
        UpdateAutopanHook();
        _vm.AddMeasurement(m);
        _vm.SelectedMeasurement = m;

        // ActiveCal! assumes the page is still calibrated, as AddDraftVertex required when the
        // vertices were added.
        m.Refresh(ActiveCal!, _vm.LinearAsFeetInches);   // scale is known now
        _vm.StatusText = $"Added {m.Label}: {m.ValueText}.";
        RefreshOverlay();
    }

    /// <summary>
    /// Colours cycle by the number of measurements on the page. For example, 7 measurements with a
    /// 6-colour palette give index 1.
    /// </summary>
    private int NextColorIndex() => MeasurementsOn(ActivePage).Count() % MeasurePalette.Count;

    private string NextLabel(MeasurementKind kind)
    {
        // The label number is the count of that kind on the page plus one. For example, two Areas
        // already on the page give "Area 3".
        int n = MeasurementsOn(ActivePage).Count(x => x.Kind == kind) + 1;
        return kind == MeasurementKind.Area ? $"Area {n}" : $"Linear {n}";
    }

    private void UpdateDraftStatus()
    {
        var c = ActiveCal;
        // Nothing is shown without a calibration or without any vertex.
        if (c == null || _draftPoints.Count == 0) return;

        if (DraftIsArea)
        {
            var poly = new List<System.Windows.Point>(_draftPoints);
            // The cursor joins the polygon only from two vertices on. With a single vertex the
            // preview has just that point.
            if (_draftPoints.Count >= 2) poly.Add(_cursorDoc);   // preview includes the cursor
            double docArea = Geo.PolygonAreaPx(poly);
            // Square document pixels times feet per pixel squared give square feet. For example,
            // 10,000 px² at 0.1 ft/px is 100 sq ft.
            double sqFt = docArea * c.FeetPerDocPixel * c.FeetPerDocPixel;
            _vm.StatusText = $"Area: {_draftPoints.Count} pts · {Units.Area(sqFt)} (Enter/double-click to close).";
        }
        else
        {
            // The cursor is always appended, so a single vertex already previews the segment to
            // the cursor.
            var pts = new List<System.Windows.Point>(_draftPoints) { _cursorDoc };
            double docLen = Geo.PolylineLengthPx(pts);
            // For example, 250 px at 0.1 ft/px is 25 ft.
            double feet = docLen * c.FeetPerDocPixel;
            _vm.StatusText = $"Linear: {_draftPoints.Count} pts · {Units.Linear(feet, _vm.LinearAsFeetInches)} (Enter/double-click to finish).";
        }
    }

    // True while an area draft would close if clicked at the cursor (near its first point).
    private bool DraftClosableNow()
    {
        // Uses the same distance test as AddDraftVertex, but against the cursor instead of a
        // click.
        if (!_isDrafting || !DraftIsArea || _draftPoints.Count < 3) return false;
        double closeDoc = CloseThresholdPx / CurrentScale;
        return (_cursorDoc - _draftPoints[0]).Length <= closeDoc;
    }
}
