/*
 * Runs the client's startup and shutdown. It allows one instance, logs unhandled exceptions,
 * starts background services, then shows a login dialog; a successful login creates a
 * MultiMonitorCoordinator that supplies the main window. Exit happens only through explicit
 * Shutdown calls, and ReturnToLogin disposes the current coordinator and reopens login. The
 * _intentionalShutdown flag decides whether OnExit stops the watchdog and forces process exit,
 * while _returningToLogin drops repeated return requests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.Services;

namespace SelraRo.Client;

public partial class App : Application
{
    private bool _returningToLogin;
    private bool _intentionalShutdown;
    private MultiMonitorCoordinator? _monitorCoordinator;
    private ClientSingleInstance? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A null result means another instance already holds it, so this process exits, marked as
        // intentional.
        _singleInstance = ClientSingleInstance.AcquireOrActivate();
        if (_singleInstance == null)
        {
            _intentionalShutdown = true;
            Shutdown();
            return;
        }
        DispatcherUnhandledException += static (_, args) =>
            ClientDiagnostics.Write("dispatcher-unhandled", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            ClientDiagnostics.Write(
                "appdomain-unhandled",
                args.ExceptionObject as Exception ??
                    new Exception(args.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += static (_, args) =>
            ClientDiagnostics.Write("task-unobserved", args.Exception);
        ClientInstallationRegistration.SynchronizeDisplayVersion();
        ClientUpdateService.ScheduleUpdateServiceMigration();
        ClientUpdateCleanupService.Schedule();
        ClientWatchdogService.Start();
        SessionEnding += (_, _) =>
        {
            _intentionalShutdown = true;
            ClientWatchdogService.MarkIntentionalExit("windows-session-ending");
        };
        // Set before the login dialog opens, so closing that only window does not end the
        // application on its own.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ShowLogin(loginResume: ClientUpdateService.TryConsumeLoginResume());
    }

    private void ShowLogin(bool suppressAutoLogin = false, ClientLoginResume? loginResume = null, string loginError = "")
    {
        var login = new LoginWindow(suppressAutoLogin, loginResume, loginError);
        var loginResult = login.ShowDialog();
        // A cancelled dialog or a missing connection ends the application instead of opening the
        // monitor windows.
        if (loginResult != true || login.Connection == null)
        {
            RequestIntentionalShutdown("login-closed");
            return;
        }

        _monitorCoordinator = new MultiMonitorCoordinator(
            this,
            login.Settings,
            login.Connection,
            login.Endpoint,
            login.Username,
            login.Password);
        var window = _monitorCoordinator.Start(login.TargetWorkArea);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    internal void RequestIntentionalShutdown(string reason)
    {
        // Once the flag is set, here or by SessionEnding, later calls neither mark the watchdog
        // nor call Shutdown again.
        if (_intentionalShutdown)
        {
            return;
        }
        _intentionalShutdown = true;
        ClientWatchdogService.MarkIntentionalExit(reason);
        Shutdown();
    }

    internal void ReturnToLogin(MultiMonitorCoordinator coordinator, string loginError = "")
    {
        if (_returningToLogin)
        {
            return;
        }
        _returningToLogin = true;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The work is queued on the dispatcher rather than run inside the caller. The async
        // delegate's Task is neither awaited nor observed, so its errors go to the unobserved-task
        // handler.
        _ = Dispatcher.BeginInvoke(new System.Func<Task>(async () =>
        {
            await coordinator.DisposeAsync();
            // The field is cleared only if it still refers to this coordinator, so a newer
            // coordinator is not dropped.
            if (ReferenceEquals(_monitorCoordinator, coordinator))
            {
                _monitorCoordinator = null;
            }
            // Reset before ShowLogin, which blocks in ShowDialog, so the next session can return
            // to login again.
            _returningToLogin = false;
            ShowLogin(suppressAutoLogin: true, loginError: loginError);
        }));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_monitorCoordinator != null)
        {
            try
            {
                // Blocks the exiting thread for up to four seconds; on timeout the failure is
                // logged and exit continues.
                if (!_monitorCoordinator.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(4)))
                {
                    ClientDiagnostics.Write(
                        "shutdown-cleanup-timeout",
                        new TimeoutException(
                            "Client cleanup exceeded four seconds; forcing process exit."));
                }
            }
            catch (System.Exception exception)
            {
                ClientDiagnostics.Write("shutdown-cleanup-failed", exception);
            }
        }
        if (_intentionalShutdown)
        {
            // Failures are swallowed so the exit cannot be blocked by the watchdog.
            try { ClientWatchdogService.StopIntentional("application-exit", TimeSpan.FromSeconds(2)); }
            catch { }
        }
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
        // The forced exit happens only for intentional shutdowns; other exits end normally.
        if (_intentionalShutdown)
        {
            Environment.Exit(e.ApplicationExitCode);
        }
    }
}

/// <summary>
/// Returns Visible when values[0] is a DateTime, or a CalendarDayButton whose DataContext is one,
/// and values[1] is a CameraCellViewModel whose ArchiveRecordedDays contains that date; otherwise
/// Collapsed. For example, a button for 2024-03-05 10:00 is checked as DateOnly 2024-03-05.
/// </summary>
public sealed class ArchiveDayRecordedConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var value = values.FirstOrDefault();
        var displayedDay = value is System.DateTime day
            ? day
            : value is System.Windows.Controls.Primitives.CalendarDayButton { DataContext: System.DateTime buttonDay }
                ? (System.DateTime?)buttonDay
                : null;
        return values.Length >= 2
               && displayedDay.HasValue
               && values[1] is CameraCellViewModel camera
               && camera.ArchiveRecordedDays.Contains(System.DateOnly.FromDateTime(displayedDay.Value))
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Conversion works one way only; binding back always throws.
    /// </summary>
    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
