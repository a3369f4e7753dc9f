namespace Measura.Windows;

public static partial class ExportData
{
    /// The takeoff of the open document: every page with its scale, every measurement in page
    /// then list order, and each category's count on each page that has marks of it.
    public static Package Build(PlanViewModel vm, DateTime now)
    {
        string PageName(int page) => vm.PageLabel(page) ?? $"Page {page + 1}";

        var pkg = new Package { Project = vm.ProjectName, Source = vm.Document?.DisplayName ?? "", ExportedAt = now };
        for (int p = 0; p < vm.PageCount; p++)
        {
            var scale = vm.EffectiveCalibration(p);
            pkg.Pages.Add(new PageInfo { Page = p + 1, PageName = PageName(p), Scale = scale?.Describe(), Unit = scale?.Unit });
        }

        foreach (var m in vm.AllMeasurements.OrderBy(m => m.PageIndex))
        {
            var scale = vm.EffectiveCalibration(m.PageIndex);
            m.Refresh(scale, scale?.Unit == "ftin");   // the quantity of its own page's scale
            pkg.Rows.Add(new Row
            {
                Page = m.PageIndex + 1, PageName = PageName(m.PageIndex), Kind = m.Kind.ToString(), Name = m.Label,
                Quantity = m.Quantity, Unit = m.IsArea ? "sq ft" : "ft", Text = m.ValueText,
            });
        }

        foreach (var c in vm.Categories)
            foreach (var g in vm.AllMarks.Where(mk => mk.CategoryId == c.Id).GroupBy(mk => mk.PageIndex).OrderBy(g => g.Key))
                pkg.Counts.Add(new CountTotal { Category = c.Name, Page = g.Key + 1, PageName = PageName(g.Key), Count = g.Count() });

        return pkg;
    }
}
