using System.Windows;

namespace Measura.Windows.Model;

/// Decides whether a saved window rect can be restored (monitors change between runs).
public static class WindowPlacement
{
    private const double MinWidth = 320, MinHeight = 240;      // smaller is a broken save, not a choice
    private const double MinVisibleWidth = 100, MinVisibleHeight = 50;   // enough to grab the title bar

    public static bool IsUsable(double left, double top, double width, double height)
    {
        // NaN fails every comparison, so a corrupt value is unusable too.
        if (!(width >= MinWidth && height >= MinHeight)) return false;
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var visible = Rect.Intersect(screen, new Rect(left, top, width, height));
        return !visible.IsEmpty && visible.Width >= MinVisibleWidth && visible.Height >= MinVisibleHeight;
    }

    /// 80% of the primary work area, centred in it.
    public static Rect DefaultCentered()
    {
        var area = SystemParameters.WorkArea;
        double w = area.Width * 0.8, h = area.Height * 0.8;
        return new Rect(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
    }
}
