using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Measura.Windows;

/// One page view: the plan image and its overlays under a pan/zoom transform.
/// MainWindow drives the parts by name; the split view has two of these.
public partial class CanvasPane : UserControl
{
    public static readonly DependencyProperty PageImageProperty = DependencyProperty.Register(
        nameof(PageImage), typeof(BitmapSource), typeof(CanvasPane));

    public CanvasPane()
    {
        InitializeComponent();
    }

    /// The page shown here (0-based).
    public int PageIndex { get; set; }

    /// Bumped per page request, so a render that finishes after the pane moved on is dropped.
    public int DisplayToken { get; set; }

    /// True once the full render has replaced the thumbnail stand-in.
    public bool FullPageReady { get; set; }

    /// The bitmap PlanImage shows.
    public BitmapSource? PageImage
    {
        get => (BitmapSource?)GetValue(PageImageProperty);
        set => SetValue(PageImageProperty, value);
    }

    /// Screen pixels per document pixel.
    public double Scale => ViewTransform.Matrix.M11;
}
