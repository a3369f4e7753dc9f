/*
 * Shows a newer release's version and notes and offers to download it or skip it. The constructor
 * fills the headline and notes and binds the window to the settings object, so the automatic-check
 * choice edits it directly. Download hands the manifest's link to the shell, and Skip records the
 * version. Every close saves the settings, however the window is dismissed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace Measura.Windows;

/// A newer release is out: its notes, a way to get it, or to skip it.
public partial class UpdateDialog : Window
{
    private readonly UpdateManifest _manifest;
    private readonly SettingsService _settings;

    public UpdateDialog(string currentVersion, UpdateManifest manifest, SettingsService settings)
    {
        InitializeComponent();
        _manifest = manifest;
        _settings = settings;
        DataContext = settings.Settings;   // the automatic-check box edits AutoCheck

        Headline.Text = $"Measura {manifest.Version} is available (you have {currentVersion}).";
        if (string.IsNullOrWhiteSpace(manifest.Notes))
            NotesBox.Visibility = Visibility.Collapsed;
        else
            NotesBox.Text = manifest.Notes;
        // With no link the button stays disabled, so OnDownload can rely on DownloadUrl being set.
        DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(manifest.DownloadUrl);
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        try
        {
            // The shell opens the link with the system's default handler; if starting it fails,
            // the warning below appears and the dialog stays open.
            Process.Start(new ProcessStartInfo(_manifest.DownloadUrl!) { UseShellExecute = true });
            Close();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, $"Couldn't open {_manifest.DownloadUrl}:\n{ex.Message}", "Download",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        _settings.Settings.SkippedVersion = _manifest.Version;
        Close();
    }

    /// Saves the skip and the automatic-check choice, however the dialog closes.
    protected override void OnClosed(EventArgs e)
    {
        _settings.Save();
        base.OnClosed(e);
    }
}
