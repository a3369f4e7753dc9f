/*
 * Start screen that turns clicks into ImportRequested and OpenProjectRequested events and leaves
 * the work to the subscriber.
 */
using System.Windows;
using System.Windows.Controls;

namespace Measura.Windows;

/// The start screen shown while no plan is open.
public partial class Welcome : UserControl
{
    public event EventHandler? ImportRequested;
    public event EventHandler? OpenProjectRequested;

    public Welcome()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The null-conditional call means a click with no subscriber does nothing.
    /// </summary>
    private void OnImport(object sender, RoutedEventArgs e) => ImportRequested?.Invoke(this, EventArgs.Empty);

    private void OnOpenProject(object sender, RoutedEventArgs e) => OpenProjectRequested?.Invoke(this, EventArgs.Empty);
}
