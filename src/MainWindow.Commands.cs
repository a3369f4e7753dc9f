using Measura.Extraction;
using Measura.Windows.ViewModels;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using Measura.Windows.Model;
using Measura.Windows.Services;

namespace Measura.Windows
{
    // Keyboard shortcuts, measurement and category row commands, the highlighter and tool dropdowns
    public partial class MainWindow : Window
    {
        #region Keyboard

        /// <summary>Handles every key press anywhere in the window: file, undo/redo and sidebar shortcuts, tool keys, page keys, and deleting the selection.</summary>
        /// <param name="sender">The window itself.</param>
        /// <param name="e">Which key was pressed, plus whether Ctrl/Shift/Alt were held.</param>
        private void OnWindowKeyDown(object sender,KeyEventArgs e)
        {
            if(e.Key == Key.Space)
            {
                // Don't hijack space while typing a name or search/pan query.
                if(Keyboard.FocusedElement is TextBox)
                    return;

                if (!_spaceDown)
                {
                    _spaceDown = true;
                    if (!_isPanning)
                        Viewport.Cursor = Cursors.SizeAll;
                }

                e.Handled = true;
                return;
            }

            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (ctrl)
            {
                bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                if (e.Key == Key.S) { if (shift) DoSaveAs(); else DoSave(); e.Handled = true; return; }
                if (e.Key == Key.O) { OpenOrImportDialog(); e.Handled = true; return; }
                if (e.Key == Key.B) { ToggleSidebar(); e.Handled = true; return; }
                if (e.Key == Key.Z && !shift){ if (_isDrafting) RemoveLastVertex(); else _vm.Undo(); e.Handled = true; return; }
                if ((e.Key == Key.Z && shift) || e.Key == Key.Y) { if (!_isDrafting) _vm.Redo(); e.Handled = true; return; }
            }

            // Refresh the draft preview when Shift goes down.
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                if (_isDrafting)
                    RefreshOverlay();

            if (e.Key == Key.F8) { ToggleSnapDebug(); e.Handled = true; return; }

            // Don't hijack letters/enter/delete while a text box has focus.
            if(Keyboard.FocusedElement is TextBox)
                return;

            switch(e.Key)
            {
                case Key.Enter: if (_isDrafting) { FinishDraft(); e.Handled = true; } return;
                case Key.Back: if (_isDrafting) { RemoveLastVertex(); e.Handled = true; } return;
                case Key.Left: if (Keyboard.Modifiers == ModifierKeys.None && _vm.MultiPage) { if (_splitOn && ActivePane == RightPane) GoRightToPage(RightPane.PageIndex - 1); else _vm.PrevPage(); e.Handled = true; } return;
                case Key.Right: if (Keyboard.Modifiers == ModifierKeys.None && _vm.MultiPage) { if (_splitOn && ActivePane == RightPane) GoRightToPage(RightPane.PageIndex + 1); else _vm.NextPage(); e.Handled = true; } return;
                case Key.H: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting) { _vm.CurrentTool = Tool.Pan; e.Handled = true; }return;
                case Key.C: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.HasDocument) { _vm.CurrentTool = Tool.Calibrate; e.Handled = true; }return;
                case Key.A: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.IsCurrentPageCalibrated) { _vm.CurrentTool = Tool.Area; e.Handled = true; }return;
                case Key.L: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.IsCurrentPageCalibrated) { _vm.CurrentTool = Tool.Linear; e.Handled = true; }return;
                case Key.N: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.HasDocument) { _vm.CurrentTool = Tool.Count; e.Handled = true; }return;
                case Key.B: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.HasDocument) { _vm.CurrentTool = Tool.Highlight; e.Handled = true; }return;
                case Key.T: if (Keyboard.Modifiers == ModifierKeys.None && !_isDrafting && !_painting && _vm.HasDocument) { _vm.CurrentTool = Tool.Text; e.Handled = true; }return;
                case Key.Escape: if (_isDrafting) { CancelDraft(); _vm.StatusText = "Cancelled."; } else if (_painting) { CancelPaint(); _vm.StatusText = "Cancelled."; } else if (_calState != CalibrationState.Off) { ClearCalibrationVisuals(); _calState = CalibrationState.Off; } else { _vm.SelectedMeasurement = null; _vm.SelectedMark = null; _vm.SelectedHighlight = null; _vm.SelectedTextNote = null; }e.Handled = true;return;
                case Key.Delete: break; // falls through to the delete handling below
                default: return;
            }

            // Delete removes whatever is selected: a text note, a highlight, a count mark, or a measurement.
            if (_vm.SelectedTextNote != null) { _vm.RemoveTextNote(_vm.SelectedTextNote); _vm.StatusText = "Deleted text."; e.Handled = true; return; }
            if (_vm.SelectedHighlight != null) { _vm.RemoveHighlight(_vm.SelectedHighlight); _vm.StatusText = "Deleted highlight."; e.Handled = true; return; }
            if (_vm.SelectedMark != null) { var m = _vm.SelectedMark; var cat = _vm.GetCategory(m.CategoryId); _vm.RemoveMark(m); _vm.StatusText = cat == null ? "Removed a mark." : $"Removed a “{cat.Name}” mark: {cat.CountText}."; e.Handled = true; return; }
            if (_vm.SelectedMeasurement != null) { var m = _vm.SelectedMeasurement; _vm.RemoveMeasurement(m); _vm.StatusText = "Deleted " + m.Label + "."; e.Handled = true; }
        }

        /// <summary>Handles a key being let go: refreshes the draft preview when Shift comes off, and ends space-panning.</summary>
        /// <param name="sender">The window itself.</param>
        /// <param name="e">Which key was let go.</param>
        private void OnWindowKeyUp(object sender,KeyEventArgs e)
        {// space released
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                if (_isDrafting)
                    RefreshOverlay();

            if(e.Key == Key.Space && _spaceDown)
            {
                _spaceDown=false;

                if(!_isPanning)
                    UpdateCursorForTool();

                e.Handled = true;
            }
        }

        #endregion

        #region Click

        /// <summary>Starts renaming a measurement when its name's text box gains focus, remembering the original text so undo can put it back.</summary>
        /// <param name="sender">The name text box in the measurement row.</param>
        /// <param name="e">Standard focus event data (unused here).</param>
        private void OnRenameFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb) 
                _renameOld = tb.Text;
        }

        /// <summary>Records the rename of a measurement or category in undo history when its name box loses focus.</summary>
        /// <param name="sender">The name text box in the row.</param>
        /// <param name="e">Standard focus event data (unused here).</param>
        private void OnRenameCommit(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Tab away, click away, or hit Enter → LostFocus, and UpdateSourceTrigger=LostFocus has pushed the final text,
            // so the cell is already committed and the Model is fine to grab right here.
            if (sender is not TextBox tb || _renameOld == null) 
                return;

            if (tb.DataContext is Measurement m) _vm.RecordMeasurementRename(m, _renameOld);
            else if (tb.DataContext is CountCategory c) _vm.RecordCategoryRename(c, _renameOld);
            _renameOld = null;
        }

        /// <summary>Opens the ⋮ menu button's context menu next to the row that owns it, showing Recolor/Delete for that row.</summary>
        /// <param name="sender">The ⋮ button in a measurement row.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnRowMenuButton(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.ContextMenu is ContextMenu menu)
            {
                menu.DataContext = b.DataContext;
                menu.PlacementTarget = b;
                menu.IsOpen = true;
            }
        }

        /// <summary>Applies a palette color to a measurement, from the row's Recolor submenu item.</summary>
        /// <param name="sender">The palette color's submenu item (its palette index is stored in Tag).</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnSetColor(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is Measurement m && int.TryParse(mi.Tag?.ToString(), out int paletteIndex))
                _vm.RecolorMeasurement(m, paletteIndex);
        }

        /// <summary>Opens the color wheel to recolor a measurement with any color, not just the palette colors.</summary>
        /// <param name="sender">The "Custom color…" submenu item.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnSetCustomColor(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is Measurement m)
                if (PickCustomColor(m.EffectiveColor) is Color picked) _vm.RecolorMeasurementCustom(m, picked);
        }

        /// <summary>Switches a measurement's stroke between solid and dashed (linear measurements only).</summary>
        /// <param name="sender">The "Dashed line" submenu item.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnToggleDashed(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is Measurement m && !m.IsArea)
            {
                var newStyle = m.LineStyle == LineStyle.Dashed ? LineStyle.Solid : LineStyle.Dashed;
                _vm.SetMeasurementLineStyle(m, newStyle);
                _vm.StatusText = m.Label + ": " + newStyle.ToString().ToLowerInvariant() + " line.";
            }
        }

        /// <summary>Toggles whether an area's fill shows (off leaves only its border and label, letting the plan show through the middle).</summary>
        /// <param name="sender">The "Solid fill" submenu item.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnToggleFill(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is Measurement m && m.IsArea)
            {
                _vm.SetMeasurementFill(m, !m.Fill);
                _vm.StatusText = m.Fill ? m.Label + ": fill on." : m.Label + ": no fill (border + label).";
            }
        }

        /// <summary>Opens the color wheel dialog and returns the color to use, or null if you cancel.</summary>
        /// <param name="current">The color the dialog should start on (usually the thing's current color).</param>
        /// <returns>The color you chose, or null if you closed the dialog without choosing.</returns>
        private Color? PickCustomColor(Color current)
        {
            var dlg = new ColorPickerDialog(current) { Owner = this };
            return dlg.ShowDialog() == true ? dlg.SelectedColor : null;
        }

        /// <summary>Deletes the measurement whose ⋮ menu item was clicked.</summary>
        /// <param name="sender">The menu's Delete item (its data context is the measurement).</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnDeleteRow(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is Measurement m)
            {
                _vm.RemoveMeasurement(m);
                _vm.StatusText = "Deleted " + m.Label + ".";
            }

        }

        #endregion

        #region Counters

        /// <summary>Drops a count mark of the active category at that place on the active page and reports the new tally.</summary>
        /// <param name="doc">Where on the plan you clicked, in actual points from the page's own corner.</param>
        private void AddCountAt(Point doc)
        {
            var cat = _vm.EnsureActiveCategory();
            _vm.AddMark(new CountMark { CategoryId = cat.Id, PageIndex = ActivePage, Point = doc });
            _vm.StatusText = $"Counted “{cat.Name}”: {cat.CountText} (page / total).";
        }

        /// <summary>Removes the nearest count mark to that place on the active page, if there is one within reach.</summary>
        /// <param name="doc">Where on the plan you clicked, in actual points from the page's own corner.</param>
        private void RemoveNearestMark(Point doc)
        {
            var m = _vm.NearestMark(doc, MarkHitRadiusPx / CurrentScale, true);
            if (m == null) { _vm.StatusText = "No mark here to remove."; return; }
            var cat = _vm.GetCategory(m.CategoryId);
            _vm.RemoveMark(m);
            _vm.StatusText = cat == null ? "Removed a mark." : $"Removed a “{cat.Name}” mark: {cat.CountText}.";
        }

        /// <summary>Creates a new count category and switches to the count tool, so the very next click counts something.</summary>
        /// <param name="sender">The sidebar's Add category button.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnAddCategory(object sender, RoutedEventArgs e)
        {
            var cat = _vm.AddCategory();
            _vm.CurrentTool = Tool.Count;
            _vm.StatusText = "Added category “" + cat.Name + "”. Click on the plan to count.";
        }

        /// <summary>Makes the clicked category the active one, from anywhere in its row outside the name box, color swatch, or buttons (which keep their own click action).</summary>
        /// <param name="sender">The clicked category row (its data context is the category).</param>
        /// <param name="e">Standard mouse event data.</param>
        private void OnCategoryRowClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject d && IsWithinInteractiveControl(d))
                return;

            if (sender is not FrameworkElement fe || fe.DataContext is not CountCategory c)
                return;

            _vm.SetActiveCategory(c);
            _vm.CurrentTool = Tool.Count;
            _vm.StatusText = "“" + c.Name + "” is active. Click on the plan to count.";
        }

        /// <summary>True when the element you hit is, or is inside, a button or text box (those keep their own click behaviour, so the row shouldn't also react).</summary>
        /// <param name="start">The element you clicked on, from the event data.</param>
        /// <returns>True if that element or one of its parents is a button or a text box; false if you hit a plain part of the row.</returns>
        private static bool IsWithinInteractiveControl(DependencyObject start)
        {
            for (var d = start; d is not null; d = VisualTreeHelper.GetParent(d))
                if (d is ButtonBase || d is TextBox) 
                    return true;
            return false;
        }

        /// <summary>Toggles a whole category's marks showing on the plan (undoable).</summary>
        /// <param name="sender">The category row's visibility checkbox.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnToggleCategoryVisibility(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is CountCategory c)
                _vm.RecordCategoryVisibility(c);
            _vm.RaiseVisualChanged();
        }

        /// <summary>Opens the category row's ⋮ menu button's context menu.</summary>
        /// <param name="sender">The ⋮ button in a category row.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnCategoryMenuButton(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.ContextMenu is ContextMenu menu)
            {
                menu.DataContext = b.DataContext;
                menu.PlacementTarget = b;
                menu.IsOpen = true;
            }
        }

        /// <summary>Applies a palette color to a category, from its Recolor submenu item.</summary>
        /// <param name="sender">The palette color's submenu item (its palette index is stored in Tag).</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnSetCategoryColor(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is CountCategory c && int.TryParse(mi.Tag?.ToString(), out int paletteIndex))
                _vm.RecolorCategory(c, paletteIndex);
        }

        /// <summary>Opens the color wheel to recolor a category with any color, not just the palette colors.</summary>
        /// <param name="sender">The "Custom color…" submenu item.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnSetCategoryCustomColor(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is CountCategory c && PickCustomColor(c.EffectiveColor) is Color picked)
                _vm.RecolorCategoryCustom(c, picked);
        }

        /// <summary>Changes a category's marks to a new symbol, from the radio-checked item in its Symbol submenu.</summary>
        /// <param name="sender">The chosen symbol's submenu item (the symbol is stored in Tag).</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnSetCategorySymbol(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is CountCategory c && Enum.TryParse<CountSymbol>(mi.Tag?.ToString(), out var symbol))
                _vm.RestyleCategory(c, symbol);
        }

        /// <summary>Deletes a category and removes its marks (asking first if it has any).</summary>
        /// <param name="sender">The menu's Delete item (its data context is the category).</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnDeleteCategory(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.DataContext is not CountCategory cat)
                return;

            if (_vm.CategoryHasMarks(cat) && MessageBox.Show(this, $"Delete “{cat.Name}” and its {cat.CountText.Split('/').Last().Trim()} mark(s)?", "Delete category",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) 
                return;

            _vm.RemoveCategory(cat);
            _vm.StatusText = "Deleted category “" + cat.Name + "”.";
        }

        #endregion

        #region Highlighter

        /// The colour new highlight strokes get, from the saved setting (its alpha byte is ignored).
        private Color DefaultHighlightColor
        {
            get
            {
                uint argb = _settings.Settings.HighlightColorArgb;
                return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
        }

        /// Start painting a stroke here (mouse-down over the plan with the highlighter).
        private void StartPaint(Point screen, Point doc)
        {
            _painting = true;
            _paintDragged = false;
            _highlightPoints.Clear();
            _highlightPoints.Add(doc);
            _lastPaintScreen = screen;
            Viewport.CaptureMouse();
            UpdateAutopanHook();
            RefreshOverlay();
            _vm.StatusText = "Highlighter: click for a dot · drag to paint a stroke.";
        }

        /// Finish painting (mouse-up): add the stroke (or a dot, for a click), select it, and back to idle.
        private void EndPaint()
        {
            _painting = false;
            UpdateAutopanHook();
            Viewport.ReleaseMouseCapture();
            double width = _settings.Settings.HighlightWidth;
            if (!_paintDragged)
            {
                // A plain click: drop a dot at the clicked spot.
                var dot = new Highlight
                {
                    PageIndex = ActivePage,
                    Points = new List<Point> { _highlightPoints.Count > 0 ? _highlightPoints[0] : _cursorDoc },
                    Color = DefaultHighlightColor,
                    Width = width,
                    Opacity = 0.35
                };
                _vm.AddHighlight(dot);
                _vm.SelectedHighlight = dot;
                _vm.StatusText = "Highlight dot added.";
            }
            else if (_highlightPoints.Count >= 2)
            {
                var pts = Geo.Simplify(_highlightPoints, Math.Max(1.0, width * 0.15));
                var h = new Highlight
                {
                    PageIndex = ActivePage,
                    Points = pts,
                    Color = DefaultHighlightColor,
                    Width = width,
                    Opacity = 0.35
                };
                _vm.AddHighlight(h);
                _vm.SelectedHighlight = h;
                _vm.StatusText = "Highlight added.";
            }
            _highlightPoints.Clear();
            _paintDragged = false;
            RefreshOverlay();
        }

        /// Cancel a paint in progress: drop the points, release the mouse, back to idle.
        private void CancelPaint()
        {
            if (!_painting && _highlightPoints.Count == 0)
                return;
            _painting = false;
            _highlightPoints.Clear();
            UpdateAutopanHook();
            if (Viewport.IsMouseCaptured)
                Viewport.ReleaseMouseCapture();
            RefreshOverlay();
        }

        /// <summary>The highlighter tool's preset menu: pick a colour swatch (recolors the selected highlight if any, else sets the default for new ones),
        /// "Custom color…" for the full wheel, a width submenu, and "Manage…". Built fresh each time (cheap; keeps the checkmarks current).</summary>
        private ContextMenu BuildHighlightMenu()
        {
            var menu = new ContextMenu();
            bool haveSelection = _vm.SelectedHighlight != null;

            menu.Items.Add(new MenuItem { Header = haveSelection ? "Recolor selected highlight" : "Highlighter color", IsEnabled = false });
            var presets = _vm.Presets.OfKind(PresetKind.Highlight).ToList();
            if (presets.Count == 0)
                menu.Items.Add(new MenuItem { Header = "(no color presets — add via Manage…)", IsEnabled = false });
            foreach (var p in presets)
            {
                var mi = PresetMenuItem(p);
                mi.Click += (_, _) => ApplyHighlightPreset(p);
                menu.Items.Add(mi);
            }
            var custom = new MenuItem { Header = "Custom color…" };
            custom.Click += (_, _) => PickCustomHighlightColor();
            menu.Items.Add(custom);

            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Width", IsEnabled = false });
            string activeWidthName = HighlightWidths.NameFor(_vm.SelectedHighlight?.Width ?? _settings.Settings.HighlightWidth);
            foreach (var (label, width) in HighlightWidths.Sizes)
            {
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = label == activeWidthName };
                item.Click += (_, _) => ApplyHighlightWidth(width);
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            var manage = new MenuItem { Header = "Manage…" };
            manage.Click += (_, _) => OpenPresetsManager(PresetKind.Highlight);
            menu.Items.Add(manage);
            return menu;
        }

        /// Recolor the selected highlight, or save the colour as the default for new marker strokes. Called by the colour
        /// picker and the highlighter preset menu.
        private void ApplyHighlightColor(Color c)
        {
            _lastHighlightPresetName = null;
            var sel = _vm.SelectedHighlight;
            if (sel != null) _vm.RecolorHighlight(sel, c);
            else
            {
                _settings.Settings.HighlightColorArgb = Pack(c);
                _settings.Save();
                _vm.StatusText = "Highlighter color set.";
            }
            UpdateToolStatus();
        }

        /// Apply a whole highlighter preset at once: its colour and its width (to the selected highlight, else as the defaults).
        /// Also arms the highlighter tool so it's immediately active, and remembers the preset's name for the status line.
        private void ApplyHighlightPreset(Preset p)
        {
            ApplyHighlightColor(p.EffectiveColor);
            ApplyHighlightWidth(p.Width > 0 ? p.Width : 24.0);
            _vm.CurrentTool = Tool.Highlight;
            _lastHighlightPresetName = p.Name;
            _vm.StatusText = "Highlighter preset “" + p.Name + "” applied.";
            UpdateToolStatus();
        }

        /// Resize the selected highlight, or save the width as the default for new marker strokes.
        private void ApplyHighlightWidth(double width)
        {
            _lastHighlightPresetName = null;
            var sel = _vm.SelectedHighlight;
            if (sel != null) _vm.ResizeHighlight(sel, width);
            else
            {
                _settings.Settings.HighlightWidth = width;
                _settings.Save();
                _vm.StatusText = $"Highlighter width set to {width:0}.";
            }
            UpdateToolStatus();
        }

        private void PickCustomHighlightColor()
        {
            var current = _vm.SelectedHighlight?.Color ?? System.Windows.Media.Color.FromRgb(
                (byte)(_settings.Settings.LastCustomColorArgb >> 16), (byte)(_settings.Settings.LastCustomColorArgb >> 8), (byte)_settings.Settings.LastCustomColorArgb);
            var dlg = new ColorPickerDialog(current) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var picked = dlg.SelectedColor;
                _settings.Settings.LastCustomColorArgb = Pack(picked);
                _settings.Save();
                ApplyHighlightColor(picked);
            }
        }

        #endregion

        #region Tools

        /// <summary>Opens a tool button's preset menu (for the tools that have one) and toggles the button back off when the menu closes.</summary>
        /// <param name="sender">The tool button with a dropdown.</param>
        /// <param name="e">Standard routed event data.</param>
        private void OnToolDropdown(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton tb)
                return;

            var toolMenu = (tb.CommandParameter as string) switch
            {
                "Area" => BuildPresetMenu(PresetKind.Area),
                "Linear" => BuildPresetMenu(PresetKind.Linear),
                "Count" => BuildPresetMenu(PresetKind.Count),
                "Highlight" => BuildHighlightMenu(),
                "Text" => BuildTextMenu(),
                _ => new ContextMenu()
            };

            toolMenu.PlacementTarget = tb;
            toolMenu.Placement = PlacementMode.Bottom;
            toolMenu.Closed += (_, _) => tb.IsChecked = false;
            toolMenu.IsOpen = true;
        }

        #endregion
    }
}
