using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace Measura.Windows;

public partial class App : Application
{
    /// Acceptance runs set HEADLESS: no prompts, no settings written, hooks driven from the arguments.
    internal static bool HeadlessMode { get; } =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HEADLESS"));

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (HeadlessMode)
        {
            // After the first layout, so Fit and the snap view know the viewport size.
            Dispatcher.BeginInvoke(() => Shutdown(RunHeadless(window, e.Args)), DispatcherPriority.ApplicationIdle);
            return;
        }
        if (e.Args.Length > 0) window.LoadPlanFromPath(e.Args[0]);
        window.StartAutoUpdateCheck();
    }

    /// Opens the file, loads and fits its page, then runs the hooks in the order given.
    /// Returns the exit code: 0, or 1 when a step failed.
    private static int RunHeadless(MainWindow window, string[] args)
    {
        try
        {
            if (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Usage: Measura <plan.pdf|plan.png|project.measura> [hooks]");
            window.LoadPlanFromPath(args[0]);
            if (!window.ViewModel.HasDocument) return 1;
            window.ForceSyncPageLoad();
            window.UpdateLayout();
            window.FitNow();

            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // The multi-page demo ends on page 2: load its picture like the start did.
                    case "--demo": window.BuildDemoState(); window.ForceSyncPageLoad(); break;
                    case "--split": window.DebugEnterSplit(int.Parse(args[++i], CultureInfo.InvariantCulture)); break;
                    case "--select-text": window.DebugSelectFirstTextNote(); break;
                    case "--doodle": window.DebugSelectHighlightDoodle(); break;
                    case "--brush": window.DebugShowBrushAt(ParsePoint(args[++i])); break;
                    case "--snap": window.RunSnapDebug(ParsePoint(args[++i])); break;
                    case "--export-test": window.RunExportTest(args[++i]); break;
                    default: throw new ArgumentException("Unknown argument: " + args[i]);
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    // "X,Y" in document pixels.
    private static Point ParsePoint(string text)
    {
        var parts = text.Split(',');
        return new Point(double.Parse(parts[0], CultureInfo.InvariantCulture),
                         double.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}
