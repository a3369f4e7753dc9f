using System.Globalization;
using System.Text;
using System.Windows;

namespace Measura.Windows;

/// The takeoff of the open document as a table (the export rows and the count totals),
/// with Copy for pasting into a spreadsheet.
public partial class WorksheetDialog : Window
{
    private ExportData.Package? _package;

    public WorksheetDialog()
    {
        InitializeComponent();
    }

    // The owner is set after construction, so the view model is read once the window shows.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var vm = ((MainWindow)Owner).ViewModel;
        if (!vm.HasDocument)
        {
            Tables.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Visible;
            CopyButton.IsEnabled = false;
            return;
        }

        _package = ExportData.Build(vm, DateTime.Now);
        TitleText.Text = _package.Project;
        RowsGrid.ItemsSource = _package.Rows;
        CountsGrid.ItemsSource = _package.Counts;
    }

    /// Tab-separated lines, so a spreadsheet pastes them as columns; numbers in the
    /// user's culture without grouping, so the spreadsheet reads them as numbers.
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_package == null) return;
        var sb = new StringBuilder();
        Line(sb, "Page", "Page name", "Kind", "Name", "Quantity", "Unit");
        foreach (var r in _package.Rows)
            Line(sb, r.Page.ToString(CultureInfo.CurrentCulture), r.PageName, r.Kind, r.Name,
                 r.Quantity?.ToString("0.00", CultureInfo.CurrentCulture) ?? "", r.Unit);
        sb.Append("\r\n");
        Line(sb, "Category", "Page", "Count");
        foreach (var c in _package.Counts)
            Line(sb, c.Category, c.Page.ToString(CultureInfo.CurrentCulture), c.Count.ToString(CultureInfo.CurrentCulture));
        Clipboard.SetText(sb.ToString());
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // A tab or line break inside a name would split the row; a space keeps it in its cell.
    private static void Line(StringBuilder sb, params string[] cells)
    {
        sb.AppendJoin('\t', cells.Select(c => c.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
        sb.Append("\r\n");
    }
}
