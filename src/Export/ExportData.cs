using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Measura.Windows;

/// The takeoff as data: what the CSV, JSON and worksheet exports write.
/// This half is WPF-free; Build (ExportData.Build.cs) fills a package from the view model.
public static partial class ExportData
{
    public sealed class Package
    {
        public string Project { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime ExportedAt { get; set; }
        public List<PageInfo> Pages { get; set; } = new();
        public List<Row> Rows { get; set; } = new();
        public List<CountTotal> Counts { get; set; } = new();
    }

    public sealed class PageInfo
    {
        public int Page { get; set; }              // 1-based
        public string PageName { get; set; } = "";
        public string? Scale { get; set; }         // CalibrationScale.Describe(); null = not calibrated
        public string? Unit { get; set; }
    }

    public sealed class Row
    {
        public int Page { get; set; }              // 1-based
        public string PageName { get; set; } = "";
        public string Kind { get; set; } = "";     // "Area" | "Linear"
        public string Name { get; set; } = "";
        public double? Quantity { get; set; }      // sq ft or ft; null = page not calibrated
        public string Unit { get; set; } = "";     // "sq ft" | "ft"
        public string Text { get; set; } = "";     // the value as the sidebar shows it
    }

    public sealed class CountTotal
    {
        public string Category { get; set; } = "";
        public int Page { get; set; }              // 1-based
        public string PageName { get; set; } = "";
        public int Count { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string ToJson(Package package) => JsonSerializer.Serialize(package, JsonOptions);

    /// One line per measurement, then one per category and page; CRLF lines as spreadsheets expect.
    public static string ToCsv(Package package)
    {
        var sb = new StringBuilder();
        Line(sb, "Page", "Page name", "Kind", "Name", "Quantity", "Unit", "Text");
        foreach (var r in package.Rows)
            Line(sb, Num(r.Page), r.PageName, r.Kind, r.Name,
                 r.Quantity is { } q ? q.ToString("0.##", CultureInfo.InvariantCulture) : "", r.Unit, r.Text);
        foreach (var c in package.Counts)
            Line(sb, Num(c.Page), c.PageName, "Count", c.Category, Num(c.Count), "ea", "");
        return sb.ToString();
    }

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static void Line(StringBuilder sb, params string[] fields)
    {
        sb.AppendJoin(',', fields.Select(Field));
        sb.Append("\r\n");
    }

    private static string Field(string s) =>
        s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
