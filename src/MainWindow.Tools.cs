using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Measura.Core;

namespace Measura.Windows;

public partial class MainWindow
{
    // ---- Page navigation ----
    private void OnPrevPage(object sender, RoutedEventArgs e) => _vm.PrevPage();
    private void OnNextPage(object sender, RoutedEventArgs e) => _vm.NextPage();

    /// <summary>Commit the page number box when Enter is pressed.</summary>
    private void OnPageBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is TextBox tb)
        {
            // TextBox.Text pushes to its source on lost focus by default, so Enter updates it
            // explicitly. Focus then moves to the canvas so keyboard input reaches it.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Keyboard.ClearFocus();
            Viewport.Focus();
        }
    }

    // ---- Zoom / fit ----
    private void OnFit(object sender, RoutedEventArgs e) => FitToWindow();

    internal void FitNow() => FitToWindow();

    private void OnHundred(object sender, RoutedEventArgs e)
    {
        var size = ActiveDocSize;          // per-pane, so Fit inside either pane matches
        double w = size.Width, h = size.Height;
        if (w <= 0 || h <= 0) return;
        double vw = Viewport.ActualWidth, vh = Viewport.ActualHeight;
        // Scale 1 centred in the viewport. The offsets go negative when the document is larger
        // than the viewport, which places the document's middle at the view's middle.
        SetMatrix(new Matrix(1, 0, 0, 1, (vw - w) / 2, (vh - h) / 2));
    }

    private void FitToWindow()
    {
        var size = ActiveDocSize;          // per-pane, so Fit inside either pane matches
        double dw = size.Width, dh = size.Height;
        if (dw <= 0 || dh <= 0) return;
        double vw = Viewport.ActualWidth, vh = Viewport.ActualHeight;
        if (vw <= 0 || vh <= 0) return;

        // Fit scale is the smaller of the two ratios, shrunk by 3% to leave a small margin. For
        // example, a 1000×800 viewport and a 2000×1000 document give min(0.5, 0.8) × 0.97 = 0.485,
        // then x = (1000 − 970) / 2 = 15 and y = (800 − 485) / 2 = 157.5.
        double s = Math.Min(vw / dw, vh / dh) * 0.97;
        double x = (vw - dw * s) / 2;
        double y = (vh - dh * s) / 2;
        SetMatrix(new Matrix(s, 0, 0, s, x, y));
    }

    // ---- Canvas input ----
    private void OnViewportMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_vm.HasDocument) return;
        if (_splitOn) SetActivePaneFromSender(sender);   // zoom the pane under the cursor
        var screen = e.GetPosition(Viewport);
        // Only the sign of Delta matters. Using 1.15 and its reciprocal means one notch in
        // followed by one notch out returns to the same scale.
        double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;

        var m = ViewTransform.Matrix;
        // Scaling about the cursor keeps the document point under the pointer fixed on screen.
        m.ScaleAt(factor, factor, screen.X, screen.Y);
        SetMatrix(m);
        e.Handled = true;
    }

    private void OnViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_vm.HasDocument) return;
        if (_splitOn) SetActivePaneFromSender(sender);   // act on the pane that was clicked
        Viewport.Focus();
        var screen = e.GetPosition(Viewport);
        var doc = ScreenToDocument(screen);
        _mouseDownScreen = screen;
        _draggedSinceDown = false;

        // Middle-drag always pans.
        if (e.ChangedButton == MouseButton.Middle)
        {
            StartPan(screen);
            return;
        }

        // Right-click with the Pan tool → point context menu.
        if (e.ChangedButton == MouseButton.Right && _vm.CurrentTool == Tool.Pan && !_isPanning)
        {
            ShowPointContextMenu(doc, screen);
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        // Spacebar inside a drawing tool = temporary grab (pan) — Bluebeam-style.
        if (_spaceDown)
        {
            _spacePanning = true;
            StartPan(screen);
            return;
        }

        switch (_vm.CurrentTool)
        {
            case Tool.Pan:
                // Double-click selects the text note (if any) and opens its editor.
                if (e.ClickCount == 2)
                {
                    var dblNote = TextNoteAt(doc);
                    if (dblNote != null)
                    {
                        _vm.SelectedTextNote = dblNote;
                        BeginTextEdit(dblNote, isNew: false);
                        break;
                    }
                }
                // Double-click on an edge inserts a new vertex at that point.
                if (e.ClickCount == 2 && TryInsertVertexAtEdge(doc)) break;
                // Priority: text note handles > measurement vertex (drag to move)
                //         > text note body (drag to move) > pan.
                if (!TryBeginTextRotate(doc) &&
                    !TryBeginTextResize(doc) &&
                    !TryBeginTextDrag(doc) &&
                    !TryBeginVertexDrag(doc) &&
                    !TryBeginGhostDrag(doc))
                    StartPan(screen);
                break;
            case Tool.Text:
                StartTextPlacement(screen, doc);
                break;
            case Tool.Calibrate:
                HandleCalibrateClick(doc);
                break;
            case Tool.Area:
            case Tool.Linear:
                // The first click of a double-click arrives with ClickCount 1 and adds a vertex,
                // so the draft finishes after that vertex.
                if (e.ClickCount == 2) FinishDraft();
                else AddDraftVertex(doc);
                break;
            case Tool.Count:
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                    RemoveNearestMark(doc);
                else
                    AddCountAt(doc);
                break;
            case Tool.Highlight:
                StartPaint(screen, doc);
                break;
        }
    }

    private void OnViewportMouseMove(object sender, MouseEventArgs e)
    {
        if (!_vm.HasDocument) return;
        var screen = e.GetPosition(Viewport);
        var doc = ScreenToDocument(screen);
        _cursorDoc = doc;
        CursorReadout.Text = $"doc: {doc.X:0.0}, {doc.Y:0.0} px";
        if (_vm.CurrentTool == Tool.Highlight) _brushPreviewDoc = doc;

        // Text note rotate: drag moves the cursor orbit around the note's anchor.
        if (_textRotateNote != null) { UpdateTextRotate(doc); return; }
        if (_textResizeNote != null) { UpdateTextResize(doc); return; }
        if (_textDragNote != null) { UpdateTextDrag(doc); return; }
        if (_placingText) { UpdateTextPlacement(screen); return; }
        if (_dragMeas != null) { DragVertexTo(doc); return; }

        // Freehand paint: add points as the mouse moves far enough.
        if (_painting)
        {
            // Movement beyond HighlightClickPx from the press marks the stroke as a drag rather
            // than a click.
            if ((screen - _mouseDownScreen).Length > HighlightClickPx) _paintDragged = true;
            // Points are sampled only after more than 2 screen pixels of travel, to keep strokes
            // from filling with near-duplicates.
            if ((screen - _lastPaintScreen).Length > 2)
            {
                _highlightPoints.Add(doc);
                _lastPaintScreen = screen;
                RefreshOverlay();
            }
            return;
        }

        if (_isPanning)
        {
            // More than 3 pixels of travel turns the press into a drag, which suppresses
            // click-selection on release.
            if ((screen - _mouseDownScreen).Length > 3) _draggedSinceDown = true;
            var delta = screen - _lastPanScreen;
            _lastPanScreen = screen;
            var m = ViewTransform.Matrix;
            m.Translate(delta.X, delta.Y);
            SetMatrix(m);
            return;
        }

        // Calibration rubber band — snapped relative to the first click.
        if (_calState == CalibrationState.AwaitingSecond && _rubberLine != null)
        {
            var snapped = ApplySnap(doc, _calFirstDoc);
            _rubberLine.X2 = snapped.X;
            _rubberLine.Y2 = snapped.Y;
            double docDist = (snapped - _calFirstDoc).Length;
            _vm.StatusText = $"Calibrate: {docDist:0.#} doc px — click the second point.";
            RefreshOverlay();
            return;
        }

        if (_isDrafting)
        {
            // Snap is relative to the last placed point, or unanchored before the first one.
            _drawCursor = ApplySnap(doc, _draftPoints.Count > 0 ? _draftPoints[^1] : null);
            RefreshOverlay();
            UpdateDraftStatus();
            return;
        }

        // Hover-only tools still need a refresh so their snap, brush
        // preview, etc. track the pointer.
        if (_vm.CurrentTool is Tool.Count or Tool.Area or Tool.Linear)
        {
            ApplySnap(doc);
            RefreshOverlay();
        }
        else if (_vm.CurrentTool == Tool.Highlight)
        {
            RefreshOverlay();
        }
    }

    private void OnViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releases end operations in the same priority order the press started them.
        if (e.ChangedButton == MouseButton.Left && _textRotateNote != null)
        { EndTextRotate(); return; }
        if (e.ChangedButton == MouseButton.Left && _textResizeNote != null)
        { EndTextResize(); return; }
        if (e.ChangedButton == MouseButton.Left && _textDragNote != null)
        { EndTextDrag(); return; }
        if (e.ChangedButton == MouseButton.Left && _placingText)
        { EndTextPlacement(e.GetPosition(Viewport)); return; }
        if (_dragMeas != null && e.ChangedButton == MouseButton.Left) { EndVertexDrag(); return; }
        if (_painting && e.ChangedButton == MouseButton.Left) { EndPaint(); return; }

        if (_isPanning && (e.ChangedButton == MouseButton.Middle ||
                           e.ChangedButton == MouseButton.Left))
        {
            _isPanning = false;
            Viewport.ReleaseMouseCapture();
            bool wasGrab = _spacePanning;
            _spacePanning = false;
            // If space is still held, the grab cursor stays for the next drag.
            Viewport.Cursor = _spaceDown ? Cursors.SizeAll : ToolCursor();

            // Click-selection happens only for a plain left click in Pan that neither moved nor
            // came from a spacebar grab.
            if (!wasGrab && e.ChangedButton == MouseButton.Left && !_draggedSinceDown &&
                _vm.CurrentTool == Tool.Pan)
            {
                SelectAt(_mouseDownScreen);
            }
        }
    }

    private void OnViewportMouseLeave(object sender, MouseEventArgs e)
    {
        // While panning, the mouse is captured and moves still update the readout, so it is not
        // blanked.
        if (!_isPanning) CursorReadout.Text = "doc: —";
        if (_brushPreviewDoc != null) { _brushPreviewDoc = null; RefreshOverlay(); }
    }

    private void StartPan(Point screen)
    {
        _isPanning = true;
        _lastPanScreen = screen;
        // Capture keeps move and up events arriving while the pointer is outside the viewport.
        Viewport.CaptureMouse();
        Viewport.Cursor = Cursors.SizeAll;
    }

    // ---- Edge auto-pan while drafting ----
    // Scrolls the view when the cursor hovers near a viewport edge while
    // drafting or painting.
    private void UpdateAutopanHook()
    {
        // The _autopanHooked flag keeps the frame handler subscribed at most once, and removes it
        // as soon as neither drafting nor painting is active.
        bool want = _isDrafting || _painting;
        if (want && !_autopanHooked)
        {
            CompositionTarget.Rendering += OnAutopanTick;
            _autopanHooked = true;
        }
        else if (!want && _autopanHooked)
        {
            CompositionTarget.Rendering -= OnAutopanTick;
            _autopanHooked = false;
        }
    }

    private void OnAutopanTick(object? sender, EventArgs e)
    {
        // This runs on every rendered frame while hooked, so it bails out before doing any work.
        // It also yields to any active pan so the two translations do not fight.
        if ((!_isDrafting && !_painting) || _spacePanning || _isPanning) return;   // guard — cheap when idle
        var screen = Mouse.GetPosition(Viewport);
        var delta = EdgeScrollVector(screen);
        if (delta.LengthSquared < 1e-6) return;

        var m = ViewTransform.Matrix;
        m.Translate(delta.X, delta.Y);
        // The matrix is set directly rather than through SetMatrix, so only the zoom readout is
        // refreshed here.
        ViewTransform.Matrix = m;                 // transform-only: readouts stay
        ZoomReadout.Text = $"zoom: {CurrentScale * 100:0}%";

        _cursorDoc = ScreenToDocument(screen);
        if (_painting)
        {
            // Anchor extends seamlessly: lastPaintScreen tracks the new view.
            _highlightPoints.Add(_cursorDoc);
            _lastPaintScreen = screen;
        }
        else
        {
            _drawCursor = ApplySnap(_cursorDoc, _draftPoints.Count > 0 ? _draftPoints[^1] : null);
            UpdateDraftStatus();
        }
        RefreshOverlay();
    }

    /// <summary>Pan vector for how deep the cursor sits inside a viewport edge zone.</summary>
    private Vector EdgeScrollVector(Point p)
    {
        double vw = Viewport.ActualWidth, vh = Viewport.ActualHeight;
        if (vw <= 0 || vh <= 0) return default;
        // The +1 keeps rounding from scrolling a document that already fits on that axis.
        bool hAllowed = _vm.DocumentWidth * CurrentScale > vw + 1;   // only scroll what's actually clipped
        bool vAllowed = _vm.DocumentHeight * CurrentScale > vh + 1;
        double dx = 0, dy = 0;
        if (hAllowed)
        {
            // Near the left or top edge the content moves right or down, revealing what lies
            // beyond that edge; near the far edges the sign flips.
            if (p.X < AutopanMarginPx) dx = EdgeSpeed(AutopanMarginPx - p.X);
            else if (p.X > vw - AutopanMarginPx) dx = -EdgeSpeed(p.X - (vw - AutopanMarginPx));
        }
        if (vAllowed)
        {
            if (p.Y < AutopanMarginPx) dy = EdgeSpeed(AutopanMarginPx - p.Y);
            else if (p.Y > vh - AutopanMarginPx) dy = -EdgeSpeed(p.Y - (vh - AutopanMarginPx));
        }
        return new Vector(dx, dy);
    }

    /// <summary>
    /// Penetration is measured in margins, clamped to 0–2.5, then mapped linearly onto
    /// 0–AutopanMaxPx per frame. A cursor exactly at the viewport edge (one margin deep) gets 40%
    /// of the maximum; full speed needs the pointer 1.5 margins outside the viewport.
    /// </summary>
    private static double EdgeSpeed(double penetration) =>
        Math.Clamp(penetration / AutopanMarginPx, 0, 2.5) / 2.5 * AutopanMaxPx;

    // ---- Vertex drag (reshape) ----

    /// <summary>A vertex is grabbable only when its measurement is already selected.</summary>
    private bool TryBeginVertexDrag(Point doc)
    {
        var m = _vm.SelectedMeasurement;
        if (m == null) return false;
        // Grab radius is fixed in screen pixels and converted to document units. At 200% zoom it
        // covers half as many document pixels.
        double tol = VertexGrabPx / CurrentScale;                      // a few screen px

        for (int i = 0; i < m.Points.Count; i++)
        {
            if ((m.Points[i] - doc).Length <= tol)
            {
                _dragMeas = m;
                _dragVertexIndex = i;
                // Snapshot before any movement, so the undo step can restore the original shape.
                _dragOldPoints = new List<Point>(m.Points);
                Viewport.CaptureMouse();
                return true;
            }
        }
        return false;
    }

    private void DragVertexTo(Point doc)
    {
        if (_dragMeas == null) return;
        // Snap the vertex relative to its neighbour (the last polygon corner wraps).
        var snapped = ApplySnap(doc, DragNeighbor(), _dragMeas);
        _dragMeas.Points[_dragVertexIndex] = snapped;
        _dragMeas.Refresh(_vm.CurrentEffectiveCalibration, _vm.LinearAsFeetInches);
        RefreshOverlay();
    }

    /// <summary>The reference vertex while dragging — the
    /// adjacent corner, wrapping on polygons.</summary>
    private Point? DragNeighbor()
    {
        if (_dragMeas == null) return null;
        var pts = _dragMeas.Points;
        int n = pts.Count;
        if (n < 2) return null;
        // Area vertices wrap, so vertex 0's neighbour is n − 1 (e.g. n = 4 gives 3). On a line,
        // vertex 0 uses vertex 1 and every other vertex uses its predecessor.
        int nb = _dragMeas.Kind == MeasurementKind.Area
            ? (_dragVertexIndex - 1 + n) % n
            : (_dragVertexIndex > 0 ? _dragVertexIndex - 1 : Math.Min(1, n - 1));
        return nb != _dragVertexIndex ? pts[nb] : null;
    }

    private void EndVertexDrag()
    {
        Viewport.ReleaseMouseCapture();
        var m = _dragMeas!;
        var oldPts = _dragOldPoints!;
        var newPts = new List<Point>(m.Points);
        // Drag state is cleared before the undo step is recorded, so mouse moves stop reshaping.
        _dragMeas = null;
        _dragVertexIndex = -1;
        _dragOldPoints = null;
        // An undo step is recorded only if something changed. A click on a vertex without movement
        // adds nothing, while a ghost drag always records because the point count grew.
        if (oldPts.Count != newPts.Count || oldPts.Where((p, i) => (p - newPts[i]).Length > 1e-6).Any())
            _vm.RecordReshape(m, oldPts, newPts);
    }

    /// <summary>Start dragging an edge's "add vertex" ghost: inserts a midpoint
    /// vertex and hands the drag to the vertex machinery. The ghosts only show
    /// for the already-selected measurement, so no extra guard.</summary>
    private bool TryBeginGhostDrag(Point doc)
    {
        var m = _vm.SelectedMeasurement;
        if (m == null) return false;
        double tol = GhostGrabPx / CurrentScale;
        int n = m.Points.Count;
        // A closed polygon (area with at least 3 points) includes the closing edge from the last
        // point back to the first; anything else has n − 1 edges. With no points the loop does not
        // run.
        int edgeCount = m.Kind == MeasurementKind.Area && n >= 3 ? n : n - 1;
        for (int e = 0; e < edgeCount; e++)
        {
            var a = m.Points[e];
            var b = m.Points[(e + 1) % n];
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            if ((mid - doc).Length > tol) continue;

            // The snapshot is taken before insertion, so undoing the drag also removes the
            // inserted vertex.
            _dragOldPoints = new List<Point>(m.Points);   // pre-insert snapshot; undo step records after the drag
            m.Points.Insert(e + 1, mid);
            _dragMeas = m;
            _dragVertexIndex = e + 1;
            m.Refresh(_vm.EffectiveCalibration(m.PageIndex), _vm.LinearAsFeetInches);
            RefreshOverlay();
            Viewport.CaptureMouse();
            return true;
        }
        return false;
    }

    // ---- Edge vertex insertion (double-click) ----

    /// <summary>Double-clicking the Pan tool on an edge of the selected measurement
    /// inserts a new vertex there (its own undo step).</summary>
    private bool TryInsertVertexAtEdge(Point doc)
    {
        var m = _vm.SelectedMeasurement;
        if (m == null) return false;
        // Returning false lets the double-click fall through to the remaining Pan handlers.
        if (VertexIndexAt(m, doc) >= 0) return false;     // double-click on a vertex does nothing
        if (!TryHitEdge(m, doc, out int at, out var pos)) return false;
        InsertVertex(m, at, pos);
        return true;
    }

    /// <summary>Index of the measurement vertex under a doc point, or -1.</summary>
    private int VertexIndexAt(Measurement m, Point doc)
    {
        double tol = VertexGrabPx / CurrentScale;
        for (int i = 0; i < m.Points.Count; i++)
            if ((m.Points[i] - doc).Length <= tol) return i;
        return -1;
    }

    /// <summary>Closest edge of a measurement to a doc point within pick tolerance
    /// — the insertion index (after vertex i) and the closest position on it.</summary>
    private bool TryHitEdge(Measurement m, Point doc, out int insertAt, out Point pos)
    {
        double tol = EdgeHitPx / CurrentScale;                  // a few screen px
        insertAt = -1;
        pos = default;
        double best = double.MaxValue;

        int n = m.Points.Count;
        int edgeCount = m.Kind == MeasurementKind.Area && n >= 3 ? n : n - 1;
        for (int e = 0; e < edgeCount; e++)
        {
            var a = m.Points[e];
            var b = m.Points[(e + 1) % n];
            var ab = b - a;
            double lenSq = ab.LengthSquared;
            // Projection of doc onto the segment, clamped to its ends; a zero-length edge uses its
            // start point. For example, a = (0,0), b = (10,0) and doc = (4,3) give t = 0.4, p =
            // (4,0) and d = 3.
            double t = lenSq < 1e-9 ? 0 : Math.Clamp((doc - a) * ab / lenSq, 0, 1);
            var p = a + t * ab;
            double d = (p - doc).Length;
            // The nearest qualifying edge wins. Inserting at e + 1 places the vertex between a and
            // b; for the closing edge this is index n, appended after the last point.
            if (d <= tol && d < best) { best = d; insertAt = e + 1; pos = p; }
        }
        return insertAt >= 0;
    }

    private void InsertVertex(Measurement m, int index, Point pos)
    {
        var oldPts = new List<Point>(m.Points);
        m.Points.Insert(index, pos);
        _vm.RecordReshape(m, oldPts, new List<Point>(m.Points));
        RefreshOverlay();
    }

    private void DeleteVertexAt(Measurement m, int index)
    {
        // Areas keep at least 3 points and lines at least 2; deletion at or below that count is
        // ignored.
        int min = m.Kind == MeasurementKind.Area ? 3 : 2;
        if (m.Points.Count <= min || index < 0 || index >= m.Points.Count) return;
        var oldPts = new List<Point>(m.Points);
        m.Points.RemoveAt(index);
        _vm.RecordReshape(m, oldPts, new List<Point>(m.Points));
        RefreshOverlay();
    }

    // ---- Right-click context menu (Pan tool) ----

    private void ShowPointContextMenu(Point doc, Point screen)
    {
        // Hit-test using the already-selected measurement first (vertex/edge targets take
        // priority over a plain click selection). Fall back to screen-based selection
        // when nothing nearby is already selected.
        var m = _vm.SelectedMeasurement;
        // If the press is not on a vertex or edge of the current selection, reselect under the
        // cursor first.
        if (m == null ||
            (VertexIndexAt(m, doc) < 0 && !TryHitEdge(m, doc, out _, out _)))
        {
            SelectAt(screen);
            m = _vm.SelectedMeasurement;
        }
        if (m == null) return;

        var menu = new ContextMenu();

        int vi = VertexIndexAt(m, doc);
        if (vi >= 0)
        {
            // Disabled rather than hidden at the minimum count; DeleteVertexAt checks again.
            int min = m.Kind == MeasurementKind.Area ? 3 : 2;
            var deleteItem = new MenuItem
            {
                Header = "Delete point",
                IsEnabled = m.Points.Count > min
            };
            // The handler captures m and vi as they were when the menu opened.
            deleteItem.Click += (_, _) => DeleteVertexAt(m, vi);
            menu.Items.Add(deleteItem);
        }
        else if (TryHitEdge(m, doc, out var insertAt, out var pos))
        {
            var addItem = new MenuItem { Header = "Add point here" };
            addItem.Click += (_, _) => InsertVertex(m, insertAt, pos);
            menu.Items.Add(addItem);
        }
        else return;                           // nothing actionable — no menu

        menu.PlacementTarget = Viewport;
        menu.IsOpen = true;
    }

    private void SelectAt(Point screen)
    {
        var doc = ScreenToDocument(screen);

        // Text notes take priority — they're usually small and on top of measurements.
        var textHit = TextNoteAt(doc);
        if (textHit != null) { _vm.SelectedTextNote = textHit; return; }

        // ● count markers take priority — they're small and often sit on top of
        // measured geometry.
        var markHit = _vm.NearestMark(doc, MarkHitRadiusPx / CurrentScale, onlyIfNear: true);
        if (markHit != null)
        {
            _vm.SelectedMeasurement = null;
            _vm.SelectedMark = markHit;
            return;
        }

        double tol = EdgeHitPx / CurrentScale;
        Measurement? hit = null;
        // Scanning from the end gives the most recently added measurement priority when shapes
        // overlap.
        for (int i = _vm.CurrentPageMeasurements.Count - 1; i >= 0; i--)
        {
            var m = _vm.CurrentPageMeasurements[i];
            double d = m.Kind switch
            {
                MeasurementKind.Area => Geo.PointInPolygon(doc, m.Points)
                    ? 0
                    : Geo.DistanceToPolyline(doc, AsClosedLoop(m.Points)),
                _ => Geo.DistanceToPolyline(doc, m.Points)
            };
            if (d <= tol) { hit = m; break; }
        }

        if (hit != null)
        {
            _vm.SelectedMeasurement = hit;     // setter clears the highlight selection
            return;
        }

        // Fall back to highlight strokes — ribbons are generous hit targets (the stroke
        // line plus half the brush width plus a few screen px of slop).
        for (int i = _vm.CurrentPageHighlights.Count - 1; i >= 0; i--)
        {
            var h = _vm.CurrentPageHighlights[i];
            // Tolerance is half the brush width in document units plus 5 screen pixels converted
            // to document units.
            double tolWidth = h.Width / 2.0 + 5.0 / CurrentScale;
            if (h.Points.Count >= 2 && Geo.DistanceToPolyline(doc, h.Points) <= tolWidth)
            {
                _vm.SelectedHighlight = h;
                return;
            }
        }

        // A click on empty canvas clears every kind of selection.
        _vm.SelectedMeasurement = null;
        _vm.SelectedMark = null;
        _vm.SelectedHighlight = null;
        _vm.SelectedTextNote = null;
    }

    private static List<Point> AsClosedLoop(List<Point> pts)
    {
        // Lists under two points come back as the same instance; otherwise a copy is returned, so
        // the measurement's own list is never extended.
        if (pts.Count < 2) return pts;
        return new List<Point>(pts) { pts[0] };
    }

    private void OnToolChanged(Tool tool)
    {
        if (tool != Tool.Calibrate) { ClearCalibrationVisuals(); _calState = CalibrationState.Off; }
        if (tool != Tool.Area && tool != Tool.Linear) CancelDraft();
        else if (_isDrafting) CancelDraft();   // switching between area/linear restarts the draft
        if (tool != Tool.Highlight) { CancelPaint(); _brushPreviewDoc = null; }
        if (tool != Tool.Text)
        {
            // Switching away commits whatever the user typed and tears down any
            // in-progress placement drag.
            if (_editingNote != null) CommitTextEdit();
            if (_placingText)
            {
                _placingText = false;
                if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();
            }
        }

        UpdateCursorForTool();
        _vm.StatusText = tool switch
        {
            Tool.Pan => "Pan: drag to move · click a measurement or highlight to select.",
            Tool.Calibrate => "Calibrate: click two points across a known dimension.",
            Tool.Area => "Area: click polygon corners · double-click or Enter to close.",
            Tool.Linear => "Linear: click points · double-click or Enter to finish.",
            Tool.Count => $"Count: click to drop “{_vm.ActiveCategoryName}” marks · Alt-click to remove.",
            Tool.Highlight => "Highlighter: drag to paint · use Color ▾ to change color/width.",
            Tool.Text => "Text: click for a label · drag for a wrapping box · type, then Enter.",
            _ => _vm.StatusText
        };
        RefreshOverlay();
    }

    private void UpdateCursorForTool()
    {
        if (_spaceDown)
        {
            Viewport.Cursor = Cursors.SizeAll;
            return;
        }
        Viewport.Cursor = ToolCursor();
    }

    /// <summary>The idle cursor for the active tool (used when not panning).</summary>
    private Cursor ToolCursor() => _vm.CurrentTool switch
    {
        Tool.Highlight => Cursors.None,    // the brush ring is the cursor
        Tool.Text => Cursors.IBeam,
        Tool.Calibrate or Tool.Area or Tool.Linear or Tool.Count => Cursors.Cross,
        _ => Cursors.Arrow,
    };

    // ---- Active Tool status strip ───────────────────────────────────────────────
    private static string ToolStatusName(Tool t) => t switch
    {
        Tool.Pan => "Pan",
        Tool.Calibrate => "Calibrate",
        Tool.Area => "Area",
        Tool.Linear => "Linear",
        Tool.Count => "Count",
        Tool.Highlight => "Highlighter",
        Tool.Text => "Text",
        _ => t.ToString()
    };

    /// <summary>Refresh the docked Active Tool strip: the tool name plus that
    /// tool's current style swatch(es), which jump to the selection's own
    /// color/settings when one is selected.</summary>
    private void UpdateToolStatus()
    {
        // Returns quietly if the strip's elements are not created yet.
        if (ToolStatusLabel == null) return;
        var tool = _vm.CurrentTool;
        ToolStatusLabel.Text = "Active Tool — " + ToolStatusName(tool);

        // Hide every optional control, then reveal only what this tool uses.
        ToolStatusSwatchBtn.Visibility = Visibility.Collapsed;
        ToolStatusSymbolBtn.Visibility = Visibility.Collapsed;
        ToolStatusSizeBtn.Visibility = Visibility.Collapsed;
        ToolStatusNameBtn.Visibility = Visibility.Collapsed;
        ToolStatusNameBox.Visibility = Visibility.Collapsed;
        ToolStatusFillCheck.Visibility = Visibility.Collapsed;
        ToolStatusDetail.Text = "";

        switch (tool)
        {
            case Tool.Area:
            case Tool.Linear:
            {
                var kind = tool == Tool.Area ? MeasurementKind.Area : MeasurementKind.Linear;
                var sel = SelectedOfKind(kind);
                var preset = _vm.PendingPreset(kind);
                // Colour falls back from the selection, to the pending preset, to the next palette
                // colour.
                ShowStatusSwatch(sel?.EffectiveColor ?? preset?.EffectiveColor ?? MeasurePalette.ColorAt(NextColorIndex()));
                ShowStatusName(sel != null ? sel.Label : preset?.Name ?? "");
                if (tool == Tool.Linear)
                    ShowStatusSize((sel?.LineStyle ?? preset?.LineStyle ?? LineStyle.Solid) == LineStyle.Dashed ? "Dashed" : "Solid");
                else
                {
                    // The box reads "no fill", so a preset's Fill flag is inverted; with no
                    // selection and no preset it starts checked.
                    ToolStatusFillCheck.IsChecked = sel?.NoFill ?? !(preset?.Fill ?? false);
                    ToolStatusFillCheck.Visibility = Visibility.Visible;
                }
                break;
            }
            case Tool.Count:
            {
                var cat = _vm.ActiveCategory;
                if (cat != null)
                {
                    ShowStatusSwatch(cat.EffectiveColor);
                    ToolStatusSymbol.Text = cat.SymbolGlyph;
                    ToolStatusSymbol.Foreground = new SolidColorBrush(cat.EffectiveColor);
                    ToolStatusSymbolBtn.Visibility = Visibility.Visible;
                    ShowStatusName(cat.Name);
                }
                break;
            }
            case Tool.Highlight:
            {
                ShowStatusSwatch(_vm.SelectedHighlight?.Color ?? DefaultHighlightColor);
                ShowStatusSize(HighlightWidths.NameFor(_vm.SelectedHighlight?.Width ?? _settings.Settings.HighlightWidth));
                if (!string.IsNullOrEmpty(_lastHighlightPresetName)) ShowStatusName(_lastHighlightPresetName);
                break;
            }
            case Tool.Text:
            {
                var sel = _vm.SelectedTextNote;
                ShowStatusSwatch(sel?.EffectiveColor ?? DefaultTextColor);
                string size = TextSizes.NameFor(sel?.FontSize ?? DefaultTextSize);
                ShowStatusSize((sel?.Bold ?? DefaultTextBold) ? size + ", Bold" : size);
                break;
            }
        }
    }

    private void ShowStatusSwatch(System.Windows.Media.Color c)
    {
        ToolStatusSwatch.Fill = new SolidColorBrush(c);
        ToolStatusSwatchBtn.Visibility = Visibility.Visible;
    }
}
