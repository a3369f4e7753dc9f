using System.Windows;

namespace Measura.Windows.ViewModels;

// Undo/redo: each edit is a labelled pair of actions. Record… calls log a change the caller
// has already made; the others make the change here.
public sealed partial class PlanViewModel
{
    private sealed record Step(string Label, Action Undo, Action Redo);

    private readonly Stack<Step> _undo = new();
    private readonly Stack<Step> _redo = new();

    public void Undo()
    {
        if (!_undo.TryPop(out var step)) { StatusText = "Nothing to undo."; return; }
        step.Undo();
        _redo.Push(step);
        StatusText = $"Undid {Lower(step.Label)}.";
        Changed();
    }

    public void Redo()
    {
        if (!_redo.TryPop(out var step)) { StatusText = "Nothing to redo."; return; }
        step.Redo();
        _undo.Push(step);
        StatusText = $"Redid {Lower(step.Label)}.";
        Changed();
    }

    public void RecordMeasurementRename(Measurement m, string oldLabel)
    {
        string now = m.Label;
        if (now == oldLabel) return;
        Push($"rename “{oldLabel}”", () => m.Label = oldLabel, () => m.Label = now);
    }

    public void RecordCategoryRename(CountCategory c, string oldName)
    {
        string now = c.Name;
        if (now == oldName) return;
        Push($"rename “{oldName}”", () => RenameCategory(c, oldName), () => RenameCategory(c, now));
        Raise(nameof(ActiveCategoryName));
    }

    private void RenameCategory(CountCategory c, string name)
    {
        c.Name = name;
        Raise(nameof(ActiveCategoryName));
    }

    /// Logs the visibility check box's flip, which has already happened.
    public void RecordCategoryVisibility(CountCategory c)
    {
        bool now = c.IsVisible;
        Push($"{(now ? "show" : "hide")} “{c.Name}”", () => c.IsVisible = !now, () => c.IsVisible = now);
    }

    public void RecordReshape(Measurement m, List<Point> oldPts, List<Point> newPts)
    {
        RefreshValue(m);   // an inserted or deleted vertex hasn't been re-measured yet
        Push($"reshape “{m.Label}”", () => SetPoints(m, oldPts), () => SetPoints(m, newPts));
    }

    private void SetPoints(Measurement m, List<Point> pts)
    {
        m.Points.Clear();
        m.Points.AddRange(pts);
        RefreshValue(m);
    }

    public void RecordTextEdit(TextNote note, string label, Action redo, Action undo) => Push(label, undo, redo);

    /// Logs a text drag; a click that didn't move it is no step.
    public void MoveTextNote(TextNote note, Point oldAnchor, Point newAnchor)
    {
        note.Anchor = newAnchor;
        if (oldAnchor == newAnchor) return;
        Push("move text", () => note.Anchor = oldAnchor, () => note.Anchor = newAnchor);
    }

    // Makes the change, then logs it.
    private void Do(string label, Action redo, Action undo)
    {
        redo();
        Push(label, undo, redo);
    }

    // Logs a change already made.
    private void Push(string label, Action undo, Action redo)
    {
        _undo.Push(new Step(label, undo, redo));
        _redo.Clear();
        Changed();
    }

    private void Change<T>(string label, T before, T after, Action<T> set)
    {
        if (EqualityComparer<T>.Default.Equals(before, after)) return;
        Do(label, () => set(after), () => set(before));
    }

    private void Changed()
    {
        RefreshCounts();
        IsDirty = true;
        RaiseVisualChanged();
    }

    private static string Lower(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];
}
