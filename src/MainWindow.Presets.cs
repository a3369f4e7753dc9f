using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Measura.Pdf;

namespace Measura.Windows;

// Preset menus, plus the snap-debug and demo hooks
public partial class MainWindow : Window
{
    // ---------- Preset menus ----------

    /// <summary>Builds a preset picker menu for one preset type: current presets
    /// (click to use), saving the active one, and manage. Count menus only
    /// surface count presets, measurement menus only their own kind.</summary>
    private ContextMenu BuildPresetMenu(PresetKind kind)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = $"{kind} presets", IsEnabled = false });

        // With no presets of this kind, a disabled "(none yet)" row shows, but saving and Manage
        // stay available.
        var presets = _vm.Presets.OfKind(kind).ToList();
        if (presets.Count == 0)
            menu.Items.Add(new MenuItem { Header = "(none yet)", IsEnabled = false });
        foreach (var preset in presets)
        {
            var item = PresetMenuItem(preset);
            // Each foreach iteration has its own preset variable, so each item applies its own
            // preset rather than the last one.
            item.Click += (_, _) => ApplyPreset(preset);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        // The enabled state is fixed when the menu is built. SaveCurrentAsPreset checks again and
        // returns silently if nothing is active or selected by then.
        var save = new MenuItem { Header = "Save current as preset", IsEnabled = CanSavePreset(kind) };
        save.Click += (_, _) => SaveCurrentAsPreset(kind);
        menu.Items.Add(save);
        menu.Items.Add(new Separator());
        var manage = new MenuItem { Header = "Manage…" };
        manage.Click += (_, _) => OpenPresetsManager(kind);
        menu.Items.Add(manage);
        return menu;
    }

    private static MenuItem PresetMenuItem(Preset p)
    {
        return new MenuItem
        {
            Header = p,
            HeaderTemplate = (DataTemplate)Application.Current.FindResource("PresetMenuRow"),
        };
    }

    /// <summary>
    /// Count presets need an active category. Area and linear presets need a selected measurement
    /// of the matching kind. Any other kind cannot be saved from this menu.
    /// </summary>
    private bool CanSavePreset(PresetKind kind) => kind switch
    {
        PresetKind.Count => _vm.ActiveCategory != null,
        PresetKind.Area => _vm.SelectedMeasurement is { Kind: MeasurementKind.Area },
        PresetKind.Linear => _vm.SelectedMeasurement is { Kind: MeasurementKind.Linear },
        _ => false,
    };

    /// <summary>Snapshots the active category (count) or the selected measurement's
    /// style (area / linear) into a named preset.</summary>
    private void SaveCurrentAsPreset(PresetKind kind)
    {
        if (kind == PresetKind.Count)
        {
            if (_vm.ActiveCategory is not { } c) return;
            var preset = new Preset
            {
                Kind = PresetKind.Count, Name = c.Name, ColorIndex = c.ColorIndex, ColorArgb = c.ColorArgb, Symbol = c.Symbol,
            };
            _vm.Presets.Add(preset);
            _vm.StatusText = "Saved count preset “" + preset.Name + "”.";
        }
        else
        {
            if (_vm.SelectedMeasurement is not { } m) return;
            // The preset's kind comes from the selected measurement, not from the requested kind.
            // CanSavePreset keeps the two matched when this is reached from the menu.
            var preset = new Preset
            {
                Kind = m.Kind == MeasurementKind.Area ? PresetKind.Area : PresetKind.Linear,
                Name = string.IsNullOrWhiteSpace(m.Label) ? m.Kind.ToString() : m.Label,
                ColorIndex = m.ColorIndex, ColorArgb = m.ColorArgb, Fill = m.Fill, LineStyle = m.LineStyle,
            };
            _vm.Presets.Add(preset);
            _vm.StatusText = $"Saved {preset.Kind} preset “{preset.Name}”.";
        }
    }

    /// <summary>Applies a preset: count presets become the active counting
    /// category (tool → Count); measurement presets become the next-measurement
    /// style and arm their tool, so the next shape drawn carries it.</summary>
    private void ApplyPreset(Preset p)
    {
        if (p.Kind == PresetKind.Count)
        {
            _vm.ApplyCountPreset(p);
            _vm.CurrentTool = Tool.Count;
            _vm.StatusText = "Counting into “" + p.Name + "”.";
        }
        else
        {
            // The style is held until the next shape is drawn, and the matching tool is armed so
            // that shape picks it up.
            _vm.SetPendingPreset(p);
            _vm.CurrentTool = p.Kind == PresetKind.Area ? Tool.Area : Tool.Linear;
            _vm.StatusText = $"Next {p.Kind} will use preset “{p.Name}”.";
        }
        // Runs after the tool switch so the status reflects the new tool.
        UpdateToolStatus();
    }

    /// <summary>Opens the preset manager window on the
    /// tab for <paramref name="initialTab"/> when given.</summary>
    private void OpenPresetsManager(PresetKind? initialTab = null)
    {
        var dialog = new PresetsDialog(_vm.Presets, _settings, initialTab) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>Dev hook: runs the snap engine at a document point even with the
    /// mouse elsewhere, so the full chain — edge map, snapping — can be
    /// inspected. Also enables snap debug mode.</summary>
    internal void RunSnapDebug(System.Windows.Point doc)
    {
        // The edge map is rebuilt on every call. With no plan image, the snap engine is left with
        // no edge map.
        _snapEngine.EdgeMap = _vm.PlanImage is {} img ? EdgeMap.Build(img, 1500) : null;
        _debugSnap = true;
        SnapDebugMenuItem.IsChecked = true;
        _vm.CurrentTool = Tool.Area;
        _cursorDoc = doc;
        // _cursorDoc is set first so the snap and overlay see the probed point as the cursor.
        ApplySnap(doc);
        // center the snapped point in view so window screenshots show the area
        double vpw = Viewport.ActualWidth, vph = Viewport.ActualHeight;
        // Skipped before layout, when the viewport still has zero size.
        if (vpw > 0 && vph > 0)
        {
            // At zoom 6 the offset puts doc at the viewport centre. For a 1200×800 viewport and
            // doc (500, 300), the offset is (600−3000, 400−1800) = (−2400, −1400), and 500·6−2400
            // = 600.
            const double z = 6;
            SetMatrix(new Matrix(z, 0, 0, z, vpw / 2 - doc.X * z, vph / 2 - doc.Y * z));
        }
        RefreshOverlay();
    }

    /// <summary>Dev demo: builds a sample plan state — a tinted highlight, area and
    /// linear measurements, count categories with marks and a selected mark, and
    /// text notes — to exercise rendering and export. Documents with more than one
    /// page get the multi-page demo instead.</summary>
    internal void BuildDemoState()
    {
        if (_vm.PageCount > 1) { BuildMultiPageDemo(); return; }

        // At 20 pt/ft the 700×450 "Building" rectangle below measures 35 ft × 22.5 ft.
        _vm.ApplyCalibration(30, "ft", 600, CalibrationScope.DocumentDefault);   // 20 pt/ft
        _vm.AddHighlight(new Highlight
        {
            PageIndex = 0, Color = Color.FromRgb(0xFF, 0xEB, 0x3B), Width = 34, Opacity = 0.35,
            Points = new List<System.Windows.Point> { new(190, 470), new(420, 470), new(650, 520), new(840, 470) },
        });
        _vm.AddMeasurement(new Measurement
        {
            PageIndex = 0, Kind = MeasurementKind.Area, Label = "Building", ColorIndex = 0, Fill = true,
            Points = new List<System.Windows.Point> { new(150, 150), new(850, 150), new(850, 600), new(150, 600) },
        });
        _vm.AddMeasurement(new Measurement
        {
            PageIndex = 0, Kind = MeasurementKind.Area, Label = "Porch (no fill)", ColorIndex = 6,
            Points = new List<System.Windows.Point> { new(880, 420), new(1080, 420), new(1080, 600), new(880, 600) },
        });
        _vm.AddMeasurement(new Measurement
        {
            PageIndex = 0, Kind = MeasurementKind.Linear, Label = "Interior wall", ColorIndex = 5,
            LineStyle = LineStyle.Dashed, Points = new List<System.Windows.Point> { new(150, 380), new(850, 380) },
        });
        _vm.AddMeasurement(new Measurement
        {
            PageIndex = 0, Kind = MeasurementKind.Linear, Label = "Gable wall", ColorIndex = 7,
            LineStyle = LineStyle.Dashed, Points = new List<System.Windows.Point> { new(1120, 600), new(1120, 150) },
        });
        var cat = _vm.AddCategory("#5 Dowels");
        cat.ColorIndex = 0;
        cat.Symbol = CountSymbol.Cross;
        CountMark? sel = null;
        // The first four marks sit exactly on the Building rectangle's corners, and the fifth on
        // its top edge.
        foreach (var pt in new[] { new System.Windows.Point(150, 150), new(850, 150), new(850, 600), new(150, 600), new(500, 150) })
        {
            var m = new CountMark { CategoryId = cat.Id, PageIndex = 0, Point = pt };
            // Only the first mark created becomes the selected mark.
            if (sel == null) sel = m;
            _vm.AddMark(m);
        }
        var cat2 = _vm.AddCategory("Outlets");
        cat2.ColorIndex = 5;
        cat2.Symbol = CountSymbol.Square;
        foreach (var pt in new[] { new System.Windows.Point(320, 500), new(680, 500), new(500, 470) })
            _vm.AddMark(new CountMark { CategoryId = cat2.Id, PageIndex = 0, Point = pt });
        // This category gets no marks, so an empty category appears in the demo.
        var cat3 = _vm.AddCategory("Hose bibs");
        cat3.Symbol = CountSymbol.Triangle;
        // Text notes: a rotated one with a custom color and a bold wrapping box.
        _vm.AddTextNote(new TextNote { PageIndex = 0, Anchor = new System.Windows.Point(470, 120), Text = "Check this dimension", FontSize = 34,
            ColorArgb = 0xFFD81B60, Rotation = 18 });
        _vm.AddTextNote(new TextNote { PageIndex = 0, Anchor = new System.Windows.Point(180, 250),
            Text = "Wrapping comment box placed on the plan sheet.", FontSize = 26, BoxWidth = 230,
            Bold = true, ColorIndex = 5 });
        // Leaves the Count tool on the first category, with its first mark selected and no
        // measurement selected.
        _vm.SetActiveCategory(cat);
        _vm.CurrentTool = Tool.Count;
        _vm.SelectedMeasurement = null;
        _vm.SelectedMark = sel;
        RefreshOverlay();
    }

    /// <summary>Multi-page demo: page 0 uses the document default calibration; page 1 gets
    /// a different per-page override that does NOT touch page 0. Exercises per-page scale
    /// and custom colors.</summary>
    private void BuildMultiPageDemo()
    {
        // Each call returns a fresh list, so the two rooms never share one point list.
        static List<System.Windows.Point> Square() =>
            new() { new(400, 300), new(800, 300), new(800, 600), new(400, 600) };

        // ApplyCalibration takes no page index. The GoToPage before each call decides which page
        // the ThisPageOnly scope lands on.
        _vm.GoToPage(0);
        _vm.ApplyCalibration(10, "ft", 200, CalibrationScope.DocumentDefault);   // page 0: 20 pt/ft
        _vm.AddMeasurement(new Measurement { PageIndex = 0, Kind = MeasurementKind.Area,
            Label = "Room (default scale)", ColorIndex = 0, Fill = true, Points = Square() });
        _vm.AddHighlight(new Highlight { PageIndex = 0, Color = Color.FromRgb(0xFF, 0xEB, 0x3B), Width = 34, Opacity = 0.35,
            Points = new List<System.Windows.Point> { new(420, 660), new(620, 660), new(800, 700) } });
        _vm.AddHighlight(new Highlight { PageIndex = 0, Color = Color.FromRgb(0x21, 0x96, 0xF3), Width = 40, Opacity = 0.35,
            Points = new List<System.Windows.Point> { new(300, 700) } });              // single-point highlight

        _vm.GoToPage(1);
        // The same 400×300 square reads 20 ft × 15 ft (300 sq ft) on page 0 but 40 ft × 30 ft
        // (1200 sq ft) here.
        _vm.ApplyCalibration(20, "ft", 200, CalibrationScope.ThisPageOnly);      // page 1: override → 10 pt/ft
        _vm.AddMeasurement(new Measurement { PageIndex = 1, Kind = MeasurementKind.Area,
            Label = "Room (page override)", ColorIndex = 5, Fill = true, Points = Square() });
        _vm.AddMeasurement(new Measurement { PageIndex = 1, Kind = MeasurementKind.Linear,
            Label = "Wall", ColorIndex = 3, LineStyle = LineStyle.Dashed,
            Points = new List<System.Windows.Point> { new(400, 450), new(800, 450) } });
        // This is added while page 1 is showing, but it belongs to page 0.
        _vm.AddMeasurement(new Measurement { PageIndex = 0, Kind = MeasurementKind.Area,
            Label = "Custom-colored area", ColorArgb = 0xFF123456u,          // per-item custom fill color
            Points = new List<System.Windows.Point> { new(200, 150), new(360, 150), new(360, 260), new(200, 260) } });
        var cat = _vm.AddCategory("Custom cat");
        cat.ColorArgb = 0xFF8A2BE2u;                                          // per-category custom color
        _vm.AddMark(new CountMark { CategoryId = cat.Id, PageIndex = 0, Point = new System.Windows.Point(250, 200) });
        // Text notes (fonts, rotation) for the export/render checks.
        _vm.AddTextNote(new TextNote { PageIndex = 0, Anchor = new System.Windows.Point(430, 230), Text = "Note: verify slab edge", FontSize = 36,
            ColorArgb = 0xFFD81B60, Rotation = 18 });
        _vm.AddTextNote(new TextNote { PageIndex = 0, Anchor = new System.Windows.Point(430, 300),
            Text = "Wrapping comment box on the plan sheet.", FontSize = 28, BoxWidth = 260, Bold = true, ColorIndex = 5 });

        // The current page is still 1 here, so the selection comes from page 1's measurements.
        _vm.SelectedMeasurement = _vm.CurrentPageMeasurements.FirstOrDefault();
        RefreshOverlay();
    }
}
