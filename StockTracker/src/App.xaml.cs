/*
 * Starts and stops the WPF application. OnStartup refuses to run a second instance and initializes
 * logging before base startup. Application_Startup reads the release environment from the
 * arguments, installs the crash handlers, records launch metrics, and builds the model, view model
 * and main window. OnExit stops and disposes the model, removes the handlers and shuts logging
 * down last, so shutdown can still be logged.
 */
using System.Windows;
using Microsoft.Extensions.Logging;

namespace StockTracker;

public partial class App : Application {
    public static Shared.StockTrackerReleaseEnvironment ReleaseEnvironment { get; private set; } = Shared.StockTrackerReleaseEnvironment.Production;
    /// <summary>
    /// This is held in a static field so the mutex stays referenced while the app runs.
    /// </summary>
    private static Mutex? _singleInstanceMutex = null;
    private DataModel _dataModel = null!;
    private MainWindowViewModel? _mainWindowViewModel;

    protected override void OnStartup(StartupEventArgs startupEventArgs) {
        // When another instance exists, this returns before base.OnStartup, so the Startup event
        // is never raised here.
        if (!EnforceSingleInstance()) {
            return;
        }
        StockTracker.Logging.AppLog.Initialize();
        StockTracker.Logging.AppLog.CreateLogger<App>().LogInformation("StockTracker started.");
        base.OnStartup(startupEventArgs);
    }

    private void Application_Startup(object sender, StartupEventArgs startupEventArgs) {
        AppDomain.CurrentDomain.UnhandledException += DomainExceptionHandler;
        DispatcherUnhandledException += DispatcherExceptionHandler;
        TaskScheduler.UnobservedTaskException += UnobservedTaskExceptionHandler;
        ProcessArgs(startupEventArgs.Args);
        // An error dialog shown while the model starts must not end the app when it closes.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _dataModel = new DataModel();
        // FirstLaunch is posted only on the very first run, ahead of the Launch metric, which is
        // posted on every start.
        if (FirstRunManager.IsVeryFirstRun()) {
            FirstRunManager.SetVeryFirstRunHasOccurred();
            _dataModel.PostEventMetric("FirstLaunch");
        }

        _dataModel.PostEventMetric("Launch");
        _mainWindowViewModel = new MainWindowViewModel(_dataModel);
        _dataModel.TimerEnabled = true;
        var mainWindow = new MainWindow(_mainWindowViewModel);
        MainWindow = mainWindow;
        mainWindow.Show();
        // This is restored only once the main window is shown, so closing that window ends the
        // app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        _dataModel.ShowStartupFreeModeLimitDialogIfNeeded();
    }

    private bool EnforceSingleInstance() {
        // instance_created is false when the named mutex already exists. In that case the running
        // instance is asked to activate and this one shuts down.
        _singleInstanceMutex = new Mutex(true, "StockTrackerSingleInstanceMutex_D199414D-8B4C-41D2-8353-28B6BF2894F4", out bool instance_created);
        if (!instance_created) {
            System.Diagnostics.Trace.WriteLine("OnStartup() - another instance is already running - requesting activation and shutting down...");
            SingleInstanceActivation.RequestExistingInstanceActivation();
            this.Shutdown();
        }
        return instance_created;
    }

    protected override void OnExit(ExitEventArgs e) {
        // These calls are null-conditional because _dataModel is never assigned when startup ended
        // early on the single-instance check.
        _dataModel?.Stop();
        _dataModel?.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= DomainExceptionHandler;
        DispatcherUnhandledException -= DispatcherExceptionHandler;
        TaskScheduler.UnobservedTaskException -= UnobservedTaskExceptionHandler;
        StockTracker.Logging.AppLog.CreateLogger<App>().LogInformation("StockTracker stopped.");
        StockTracker.Logging.AppLog.Shutdown();
        base.OnExit(e);
    }

    private static void ProcessArgs(string[] args) {
        try {
            // On failure, ReleaseEnvironment keeps its Production default and the error is only
            // traced.
            ReleaseEnvironment = Shared.StockTrackerReleaseEnvironment.Select(args, message => System.Diagnostics.Trace.WriteLine(message), null);
            System.Diagnostics.Trace.WriteLine("StockTracker release environment: " + ReleaseEnvironment.DisplayName);
        } catch (Exception x) {
            System.Diagnostics.Trace.WriteLine("Invalid parameter");
            System.Diagnostics.Trace.WriteLine($"{x}");
        }
    }

    private static void DomainExceptionHandler(object sender, UnhandledExceptionEventArgs args) {
        var exception = (Exception)args.ExceptionObject;
        StockTracker.Logging.AppLog.CreateLogger<App>().LogCritical(exception, "Unhandled application-domain exception. IsTerminating: {IsTerminating}", args.IsTerminating);
        System.Diagnostics.Trace.WriteLine("DomainExceptionHandler caught : " + exception.Message);
        AppMessageWindow.ShowError("StockTracker", "StockTracker encountered an error.", CreateFatalErrorDialogMessage(exception));
    }

    private void DispatcherExceptionHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        StockTracker.Logging.AppLog.CreateLogger<App>().LogCritical(e.Exception, "Unhandled WPF dispatcher exception.");
        AppMessageWindow.ShowError("StockTracker", "StockTracker encountered an error.", CreateFatalErrorDialogMessage(e.Exception));
        // Marking the exception handled stops WPF's default crash. Shutdown then ends the app in
        // an orderly way through OnExit.
        e.Handled = true;
        Shutdown();
    }

    private static void UnobservedTaskExceptionHandler(object? sender, UnobservedTaskExceptionEventArgs e) {
        StockTracker.Logging.AppLog.CreateLogger<App>().LogCritical(e.Exception, "Unobserved background task exception.");
        // The exception is marked observed after logging, so it is not raised again by the task
        // scheduler.
        e.SetObserved();
    }

    private static string CreateFatalErrorDialogMessage(Exception exception) {
        // A blank message is replaced with generic text. The logs folder path is appended so the
        // user can find the full diagnostics.
        var normalizedMessage = string.IsNullOrWhiteSpace(exception.Message) ? "An unexpected error occurred." : exception.Message;
        return normalizedMessage + "\n\nDetailed diagnostics were saved to:\n" + StockTracker.Logging.AppLog.LogsFolder;
    }
}
