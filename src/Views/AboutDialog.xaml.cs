/*
 * Shows the About window with the running version text and closes it on OK.
 */
using System.Windows;

namespace Measura.Windows;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = UpdateService.CurrentVersionText;
    }

    private void OnOk(object sender, RoutedEventArgs e) => Close();
}
