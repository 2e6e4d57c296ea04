using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarmeVo.Core.Ai;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;

namespace GarmeVo.App
{
    /// <summary>
    /// Telsavo WPF host. This class owns process lifecycle, the single-instance
    /// guard and last-resort error handling.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Local\ prefix scopes the guard and both events to the current logon session, so a
        /// copy running in another user session is not seen.
        /// </summary>
        public const string SingleInstanceMutexName = @"Local\GarmeVo_SingleInstance_Mutex";
        public const string BringToFrontEventName = @"Local\GarmeVo_BringToFront_Event";
        public const string GracefulShutdownEventName = @"Local\GarmeVo_GracefulShutdown_Event";

        private Mutex? _instanceMutex;
        private Mutex? _legacyMutex;
        private bool _ownsMutex;
        /// <summary>
        /// Becomes 1 once a fatal UI error has started shutdown. It is read and written only
        /// through Interlocked, so Shutdown is requested at most once.
        /// </summary>
        private int _closingAfterUiError;

        public static ActionLogService SharedLog { get; } = new(customBaseDirectory: null);

        /// <summary>
        /// Shared local crash-report service for the app currently running. The
        /// dispatcher, domain and task exception handlers create reports with it.
        /// </summary>
        public static CrashReportService CrashReports => _crashReports.Value;
        /// <summary>
        /// Lazy defers construction to first access, which normally happens inside an exception
        /// handler, so a normal startup never builds the service.
        /// </summary>
        private static readonly Lazy<CrashReportService> _crashReports = new(() => new CrashReportService(
            SharedLog.BaseDirectory,
            AppUpdaterService.GetRunningAssemblyVersion(),
            null));

        protected override void OnStartup(StartupEventArgs e)
        {
            // Single-instance guard, retried briefly while another instance releases it.
            bool created = false;
            // Up to 6 tries, 250 ms apart, which is about 1.5 s in all. This gives an instance
            // that is closing time to release the guard.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // When created comes back false this process does not own the mutex, even with
                // initiallyOwned, so each failed handle is disposed before the next try.
                _instanceMutex?.Dispose();
                _instanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out created);
                if (created)
                {
                    break;
                }
                Thread.Sleep(250);
            }

            if (!created)
            {
                // Another instance owns the guard: ask it to show itself.
                try
                {
                    using var handle = EventWaitHandle.OpenExisting(BringToFrontEventName);
                    handle.Set();
                }
                catch
                {
                    // The existing instance may not expose the event name (older
                    // builds); it is already running, which satisfies the guard.
                }
                // This copy never owned the mutex, so it only disposes it. _ownsMutex stays false
                // and OnExit will not try to release it.
                _instanceMutex?.Dispose();
                _instanceMutex = null;
                Shutdown();
                return;
            }

            // Set only after a successful acquire; OnExit releases the mutex only when this is
            // true.
            _ownsMutex = true;
            // Best-effort legacy-name guard so older copies defer too. A failure
            // here must never break startup — the primary mutex already owns the guard.
            try
            {
                // This mutex is not acquired. Holding an open handle keeps the name alive, so a
                // copy that creates the same name sees that it already exists.
                _legacyMutex = new Mutex(initiallyOwned: false, "GarmeVo_SingleInstance_Mutex");
            }
            catch
            {
                _legacyMutex = null;
            }

            // Handlers are attached only after the guard passes, so a duplicate copy that exits
            // above never writes crash reports.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            base.OnStartup(e);
            SharedLog.LogInfo("App", "Telsavo starting up.");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (_ownsMutex)
                {
                    _instanceMutex?.ReleaseMutex();
                }
            }
            catch
            {
                // Releasing a mutex the process no longer owns throws; ignore.
            }
            _instanceMutex?.Dispose();
            _instanceMutex = null;
            _legacyMutex?.Dispose();
            _legacyMutex = null;
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Never let a UI fault take the whole app down silently.
            SharedLog.LogError("UI.Unhandled", e.Exception);
            e.Handled = true;
            // CompareExchange with 0/0 is an atomic read. Once a fatal error has begun shutdown,
            // later UI errors are only logged and marked handled, with no new dialog or report.
            if (Interlocked.CompareExchange(ref _closingAfterUiError, 0, 0) == 1)
            {
                return;
            }

            bool keepAlive;
            try
            {
                // If the crash service itself throws, the app stays alive rather than closing.
                keepAlive = CrashReportService.ShouldKeepAlive(
                    e.Exception,
                    CrashReports.RegisterUiError());
            }
            catch
            {
                keepAlive = true;
            }

            try
            {
                CrashReports.RecordException(e.Exception, "ui", fatal: !keepAlive);
            }
            catch
            {
                // Crash diagnostics must never worsen the original fault.
            }

            try
            {
                System.Windows.MessageBox.Show(
                    keepAlive
                        ? "Something went wrong, but Telsavo kept running. No system files were changed.\n\nA crash report was saved on this PC only (Settings → Preferences → Crash reports). Nothing was sent."
                        : "Telsavo ran into a problem it can't safely recover from and will close now. No system files were changed.\n\nA crash report was saved on this PC only. Nothing was sent.",
                    "Telsavo",
                    MessageBoxButton.OK,
                    keepAlive ? MessageBoxImage.Warning : MessageBoxImage.Error);
            }
            catch
            {
                // Even the error dialog must never take the app down.
            }

            // Only the first fatal error to flip the flag from 0 to 1 shuts down. Environment.Exit
            // is used only if Shutdown throws.
            if (!keepAlive
                && Interlocked.Exchange(ref _closingAfterUiError, 1) == 0)
            {
                try
                {
                    Shutdown(exitCode: 1);
                }
                catch
                {
                    Environment.Exit(exitCode: 1);
                }
            }
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                SharedLog.LogError("Domain.Unhandled", ex);
                try
                {
                    // IsTerminating means the runtime ends the process after this handler returns,
                    // so the report is marked fatal in that case only.
                    CrashReports.RecordException(ex, "domain", fatal: e.IsTerminating);
                }
                catch
                {
                    // Crash diagnostics must never worsen the original fault.
                }
            }
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            SharedLog.LogError("Task.Unobserved", e.Exception);
            try
            {
                CrashReports.RecordException(e.Exception, "task", fatal: false);
            }
            catch
            {
                // Crash diagnostics must never worsen the original fault.
            }
            // Marked observed only after the error has been logged and recorded as non-fatal.
            e.SetObserved();
        }
    }
}
