using System.Windows.Media;

namespace Measura.Windows.Model;

/// The takeoff colours: distinct on a white plan sheet and from each other.
public static class MeasurePalette
{
    private static readonly (string Name, Color Color)[] Entries =
    [
        ("Blue", Color.FromRgb(0x1E, 0x88, 0xE5)),
        ("Orange", Color.FromRgb(0xF5, 0x7C, 0x00)),
        ("Green", Color.FromRgb(0x43, 0xA0, 0x47)),
        ("Red", Color.FromRgb(0xE5, 0x39, 0x35)),
        ("Purple", Color.FromRgb(0x8E, 0x24, 0xAA)),
        ("Teal", Color.FromRgb(0x00, 0x89, 0x7B)),
        ("Magenta", Color.FromRgb(0xD8, 0x1B, 0x60)),
        ("Brown", Color.FromRgb(0x6D, 0x4C, 0x41)),
        ("Slate", Color.FromRgb(0x54, 0x6E, 0x7A)),
        ("Gold", Color.FromRgb(0xF9, 0xA8, 0x25)),
    ];

    private static readonly Brush[] Brushes = Entries.Select(e =>
    {
        var b = new SolidColorBrush(e.Color);
        b.Freeze();
        return (Brush)b;
    }).ToArray();

    public static int Count => Entries.Length;

    // Wraps both ways, so any stored or computed index names a colour.
    private static int Wrap(int i) => ((i % Count) + Count) % Count;

    public static Color ColorAt(int i) => Entries[Wrap(i)].Color;

    public static string NameAt(int i) => Entries[Wrap(i)].Name;

    public static Brush BrushAt(int i) => Brushes[Wrap(i)];

    /// The palette entry closest to c (RGB distance), the fallback index of a custom colour.
    public static int NearestIndex(Color c)
    {
        int best = 0;
        int bestDist = int.MaxValue;
        for (int i = 0; i < Count; i++)
        {
            var p = Entries[i].Color;
            int dr = p.R - c.R, dg = p.G - c.G, db = p.B - c.B;
            int d = dr * dr + dg * dg + db * db;
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// EffectiveColor of every model type: the exact colour when set, else the palette entry.
    internal static Color Effective(int index, uint? argb) => argb is { } v ? Unpack(v) : ColorAt(index);

    // A stored 0xAARRGGBB as a colour.
    internal static Color Unpack(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    // Opaque, like the colours MainWindow packs.
    internal static uint Pack(Color c) => 0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
}
