using System.Windows;
using System.Windows.Media;

namespace Measura.Windows.Model;

/// A translucent highlighter stroke (or a single-point dot) in document pixels.
public sealed class Highlight
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int PageIndex { get; set; }
    public Color Color { get; set; }
    public double Width { get; set; }
    public double Opacity { get; set; } = 0.35;
    public List<Point> Points { get; set; } = new();
    public bool IsSelected { get; set; }
}
