using System.Windows;

namespace Measura.Windows.Model;

/// One counted item: a point on a page, in its category.
public sealed class CountMark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CategoryId { get; set; }
    public int PageIndex { get; set; }
    public Point Point { get; set; }
}
