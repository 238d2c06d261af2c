/*
 * Runs the application's lifetime. Startup first hooks error handlers and logging, then loads
 * settings, theme and key bindings. It then passes a licence gate, which may show the licence
 * window or quit before the PDF engine, view model and main window are built. Once the window
 * shows, the update service and a licence watcher start; while the licence is locked the watcher
 * polls on a dispatcher timer, saves a recovery copy and closes the main window. On exit the view
 * model is disposed, a staged update is applied or deferred, and licensing is disposed. Unhandled
 * errors are logged, trigger an emergency autosave and show a rate-limited dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Persistence;
using SelsaRel.App.ViewModels;
using System.Runtime.InteropServices;

namespace SelsaRel.App
{
    public partial class App : System.Windows.Application
    {
        private LicensingService? _licensing;
        /// <summary>
        /// Created by WatchLicence and stopped on every path that no longer needs polling;
        /// StatusChanged restarts it when a new lock is reported.
        /// </summary>
        private DispatcherTimer? _lockTimer;
        /// <summary>
        /// Set by the main window's Closed handler, so the lock check can tell a refused Close
        /// apart from a successful one.
        /// </summary>
        private bool _mainWindowClosed;
        /// <summary>
        /// At most this many error dialogs show within ErrorDialogWindow; further errors only raise
        /// a status warning.
        /// </summary>
        private const int MaxErrorDialogs = 3;
        private const bool IsDebugBuild = false;
        private MainViewModel? _viewModel;
        private Updates.IUpdateService? _updates;
        /// <summary>
        /// Guards against a second error dialog while one is open, since a message box keeps
        /// dispatching messages and a new UI exception can arrive meanwhile.
        /// </summary>
        private bool _showingError;
        /// <summary>
        /// Set only when the session end was accepted, so FinishUpdates does not apply a staged
        /// update while Windows is shutting down.
        /// </summary>
        private bool _sessionEnding;
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        /// <summary>
        /// GetSystemMetrics returns nonzero for this index while the Windows session is shutting
        /// down.
        /// </summary>
        private const int SM_SHUTTINGDOWN = 0x2000;

        /// <summary>
        /// Returns true when the app may continue; on every false path Shutdown has already been
        /// called, so OnStartup must simply return.
        /// </summary>
        private bool PassStartupLicenceGate()
        {
            try { _licensing = LicensingService.Create(Dispatcher); }
            catch (Exception ex)
            {
                AppLog.Error("Licensing could not start", ex);
                System.Windows.MessageBox.Show("SelsaRel could not read its licence.\n\n" + ex.Message
                    + "\n\nDetails were written to " + AppLog.LogFolder + ". If this keeps happening, contact support at " + SupportLinks.Support.Host + ".",
                    "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1); return false;
            }
            var status = _licensing.Status;
            // A locked cached status is evaluated again before the gate acts on it.
            if (status.IsLocked) status = _licensing.Evaluate();
            AppLog.Info("Licence: " + status.State + " (" + _licensing.EditionSummary + ")");
            var eulaDue = IsEulaDue(_licensing);
            if (eulaDue) AppLog.Info("The licence agreement " + Licensing.EulaTerms.CurrentVersion + " isn't accepted on this computer yet");
            if (!status.IsLocked && !eulaDue) return true;
            // No main window exists yet, so under the default shutdown mode closing the licence
            // window would end the application; explicit shutdown keeps control here.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { new DialogService().ShowLicence(null, _licensing, status.IsLocked); }
            catch (Exception ex)
            {
                AppLog.Error("The licence window failed at startup", ex);
                System.Windows.MessageBox.Show("SelsaRel could not show its licence window.\n\n" + ex.Message + "\n\nDetails were written to " + AppLog.LogFolder + ".",
                    "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1); return false;
            }
            // The agreement is checked before the lock, so an unaccepted agreement quits even when
            // the licence itself became valid in the window.
            if (IsEulaDue(_licensing))
            {
                AppLog.Info("Closed the licence agreement without accepting it; quitting");
                Shutdown(0); return false;
            }
            if (!_licensing.Evaluate().IsLocked) return true;
            AppLog.Info("Closed the licence window while locked; quitting");
            Shutdown(0); return false;
        }

        private static bool IsEulaDue(LicensingService licensing) =>
            Licensing.EulaTerms.IsAcceptanceNeeded(licensing.Manager.EulaAcceptance);

        /// <summary>
        /// Decides whether the release notes should open on this launch. Without a saved "last seen version"
        /// marker they open only when a settings file already existed (so not on a first launch). When they are
        /// not due, the marker is set to the installed version.
        /// </summary>
        private static bool TakeReleaseNotesDue(AppSettings settings, bool hadSettings, string version)
        {
            var lastSeen = settings.LastSeenVersion;
            var due = lastSeen == null ? hadSettings : !string.Equals(lastSeen, version, StringComparison.Ordinal);
            if (!due) settings.LastSeenVersion = version;
            return due;
        }

        private static bool SettingsFileExists()
        {
            // An unreadable path counts as no settings file, which makes the release notes treat
            // the launch as a first launch.
            try { return File.Exists(AppSettingsStore.SettingsPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>Polls the status on the dispatcher while locked and kicks the viewer/session teardown.</summary>
        private void WatchLicence(MainWindow window)
        {
            var licensing = _licensing;
            if (licensing == null) return;
            // Background priority lets the ticks run after input and rendering work; each tick
            // retries until the conditions in EnforceLockWhenPossible allow teardown.
            _lockTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = LockPollInterval };
            var timer = _lockTimer;
            timer.Tick += (_, _) => EnforceLockWhenPossible(window);
            licensing.StatusChanged += OnLicenceStatusChanged;
            window.Closed += (_, _) => { _mainWindowClosed = true; timer.Stop(); };
            licensing.StartBackgroundChecks();
            // Also starts the timer when the licence is already locked at this point, since no
            // StatusChanged event may follow for that state.
            if (licensing.IsLocked) timer.Start();
        }

        private void OnLicenceStatusChanged(object? sender, Licensing.LicenceStatus status)
        {
            AppLog.Info("Licence status: " + status.State + (status.IsLocked ? " (locked)" : ""));
            if (status.IsLocked) _lockTimer?.Start();
        }

        private void EnforceLockWhenPossible(MainWindow window)
        {
            if (_licensing is not { } licensing || _lockTimer is not { } timer) return;
            if (!licensing.IsLocked) { timer.Stop(); return; }
            if (_mainWindowClosed) { timer.Stop(); return; }
            // Nothing gets torn down while a modal window is open (an Ask/Settings dialog, the licence window).
            var modal = System.Windows.Interop.ComponentDispatcher.IsThreadModal;
            // These early returns leave the timer running, so teardown is retried on the next tick
            // once the window is loaded, no modal is open and the view model is idle.
            if (!window.IsLoaded || modal || _viewModel is not { } viewModel || viewModel.IsBusy) return;
            timer.Stop();                                                   // evaluate once per observed transition
            // A fresh evaluation can find the lock lifted, for example after a background check;
            // the timer then stays stopped until StatusChanged reports another lock.
            if (!licensing.Evaluate().IsLocked) return;
            // The autosave runs before the licence window, so its message can say whether a
            // recovery copy exists.
            var recovered = viewModel.TryEmergencyAutosave(force: true);
            if (!licensing.LockAcknowledged)
            {
                AppLog.Info("Locked while running: showing the licence window");
                try { viewModel.Dialogs.ShowLicence(window, licensing, openedLocked: true,
                                           notice: recovered ? "Your unsaved work was kept in a recovery copy." : null); }
                catch (Exception ex) { AppLog.Error("The licence window failed while locked", ex); }
                if (!licensing.Evaluate().IsLocked)
                {
                    viewModel.ShowStatus("Licence active: " + licensing.EditionSummary + ".");
                    return;                                                 // evaluate again on the next lock
                }
            }
            // Either the user closed the licence window locked without acknowledging, or they acknowledged: close the main window.
            licensing.LockAcknowledged = false;
            AppLog.Info("Still locked after the licence window; closing the main window");
            window.Close();
            // Closing can be refused, for example by the view model asking about unsaved work;
            // then the Closed handler did not run and polling resumes.
            if (!_mainWindowClosed) timer.Start();                          // the close was refused; keep checking
        }

        private void DisposeLicensing()
        {
            _lockTimer?.Stop();
            if (_licensing is { } licensing)
            {
                // Unsubscribing before disposing keeps a late status change from restarting a
                // timer that belongs to an exiting app.
                licensing.StatusChanged -= OnLicenceStatusChanged;
                licensing.Dispose();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The error handlers are attached first, so failures during the rest of startup are
            // logged and shown.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            AppLog.PruneOldLogs(14);
            AppLog.Info($"SelsaRel {Core.AppVersionInfo.FromAssembly(typeof(App).Assembly).Display} starting");
            AppLogTraceListener.Install();

            // Checked before LoadSettings, whose defaults on failure would otherwise hide whether
            // a settings file existed.
            var settingsExistedAtStart = SettingsFileExists();
            var settings = LoadSettings();
            ThemeService.Initialize(this, settings.Theme);
            var conflicts = new System.Collections.Generic.List<string>();
            // Binding conflicts are collected here and passed on to the view model's Start
            // together with the chords the window cannot reach.
            var keyMap = KeyMapLoader.Load(conflicts);

            // Licence/trial gate: either an allowed state, or the licence window handles it (sign in / redeem), or quit.
            if (!PassStartupLicenceGate()) return;
            var licensing = _licensing!;           // assigned by PassStartupLicenceGate at this point

            // The release notes open once per installed version, after the licence gate and before MainWindow.
            var showReleaseNotes = TakeReleaseNotesDue(settings, settingsExistedAtStart, licensing.Version.Version);

            PdfService pdf;
            try { pdf = new PdfService(); }
            catch (Exception ex)
            {
                AppLog.Error("The PDF engine failed to start", ex);
                System.Windows.MessageBox.Show("SelsaRel could not start its PDF engine (PDFium).\n\n" + ex.Message + "\n\nDetails were written to " + AppLog.LogFolder,
                    "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1); return;
            }

            try
            {
                // Everything from here to WatchLicence shares one catch, so any failure while
                // building the view model or window ends with exit code 1.
                var workerPool = new WorkerPoolService(settings, licensing.IsMultiSessionHost);
                var dialogs = new DialogService(workerPool);
                _viewModel = new MainViewModel(settings, keyMap, dialogs, pdf, workerPool, licensing);
                // These callbacks are assigned after construction because the view model itself
                // needs the dialog service.
                dialogs.GoToPage = _viewModel.NavigateTo;
                dialogs.SaveSettings = _viewModel.SaveSettings;

                var win = new MainWindow(_viewModel);
                MainWindow = win;
                win.Show();
                // Switched only after Show, so from here on closing the main window ends the app
                // even if dialogs remain open.
                ShutdownMode = ShutdownMode.OnMainWindowClose;

                conflicts.AddRange(win.UnreachableChords);
                // Updates start before the view model's Start, so the service is attached before
                // files from the command line are opened.
                StartUpdates(settings, licensing, _viewModel);
                _viewModel.Start(e.Args, conflicts, showReleaseNotes);
                WatchLicence(win);
            }
            catch (Exception ex)
            {
                AppLog.Error("Startup failed", ex);
                System.Windows.MessageBox.Show("SelsaRel could not start.\n\n" + ex.Message + "\n\nDetails were written to " + AppLog.LogFolder, "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);
            // Another handler may already have cancelled the session end; then nothing here runs.
            if (e.Cancel) return;
            AppLog.Info($"Windows session ending ({e.ReasonSessionEnding})");
            // With unsaved work the end of the session is cancelled and the app asks on its own (the session hold).
            var viewModel = _viewModel;
            if (viewModel == null) return;
            // With unsaved work the session end is cancelled and SessionEndHold keeps the session
            // waiting while the app asks the user; the hold is released once the view model is
            // ready.
            if (viewModel.PrepareForSessionEnd())
            {
                SessionEndHold.Release();
                _sessionEnding = true;
            }
            else
            {
                e.Cancel = true;
                if (MainWindow is { } window) SessionEndHold.Hold(window, viewModel);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Released first so a pending session hold does not outlive the app. The view model is
            // then disposed before the updates are finished and licensing is disposed.
            SessionEndHold.Release();
            _viewModel?.Dispose();
            FinishUpdates();
            DisposeLicensing();
            AppLog.Info("SelsaRel exited");
            base.OnExit(e);
        }

        /// <summary>
        /// Wires the App-Updates service: diagnostics log adapter, UI-thread sync context, the app settings, and
        /// the context callback (not locked, no export running). A failure here must never stop the app from starting.
        /// </summary>
        private void StartUpdates(SelsaRel.Core.Persistence.AppSettings settings, Services.LicensingService licensing, MainViewModel viewModel)
        {
            try
            {
                Updates.UpdateLog.Sink = (level, message, exception) =>
                {
                    if (level == Updates.UpdateLogLevel.Warning) AppLog.Warn(message, exception);
                    else if (level == Updates.UpdateLogLevel.Error) AppLog.Error(message, exception);
                    else AppLog.Info(message);
                };
                var version = licensing.Version;
                var appSettings = new AppSettingsUpdateSettings(settings, viewModel.SaveSettings);
                // Falls back to a dispatcher context when startup runs without a current
                // synchronization context, so update callbacks still reach the UI thread.
                var context = SynchronizationContext.Current ?? new DispatcherSynchronizationContext(Dispatcher);
                var service = _updates = Updates.UpdateServiceFactory.Create(
                    appSettings, context, version.Version, version.Major, UpdateRuntimeIdentifier, IsDebugBuild);
                DiagnosticsCollector.AttachUpdates(service, appSettings);
                viewModel.AttachUpdates(service);
                // Automatic checks are skipped while the licence is locked or an export is
                // running; the callback is evaluated by the service each time it would check.
                service.StartAutomaticChecks(() => !licensing.IsLocked && !viewModel.IsExportRunning);
                AppLog.Info("Updates: " + DiagnosticsCollector.UpdatesSummary());
            }
            catch (Exception ex)
            {
                AppLog.Error("The update service couldn't start; updates are off for this session", ex);
            }
        }

        /// <summary>
        /// Closes the update service on the way out. A staged update is applied here only when Windows isn't
        /// ending the session. Every step is guarded: exit must never fail because a temp folder was busy.
        /// </summary>
        private void FinishUpdates()
        {
            var updates = _updates;
            if (updates == null) return;
            DiagnosticsCollector.DetachUpdates();
            try
            {
                // A staged update is applied only when the session end was not accepted here and
                // Windows itself reports no shutdown; otherwise it stays staged and is only
                // logged.
                if (!_sessionEnding && GetSystemMetrics(SM_SHUTTINGDOWN) == 0) updates.ApplyOnExitIfReady();
                else if (updates.State == Updates.UpdateState.Ready)
                    AppLog.Info("Windows is ending the session: the staged update waits for the next quit (no restart)");
            }
            catch (Exception ex) { AppLog.Error("Applying the staged update at exit failed", ex); }
            // Disposing runs in its own guard, so a failed apply still disposes the service.
            try { updates.Dispose(); }
            catch (Exception ex) { AppLog.Warn("Disposing the update service failed", ex); }
        }

        /// <summary>The release asset's OS/architecture family.</summary>
        private static string UpdateRuntimeIdentifier => RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "win-x86",
            Architecture.Arm64 => "win-arm64",
            _ => "win-x64"
        };

        private static AppSettings LoadSettings()
        {
            try
            {
                return AppSettingsStore.Load();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Settings could not be loaded; using defaults", ex);
                // A load failure falls back to default settings instead of stopping startup.
                return new AppSettings();
            }
        }

        /// <summary>Keeps the app alive after an unexpected exception on the UI thread; the error is logged.</summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLog.Error("Unhandled exception on the UI thread", e.Exception);
            // Marking the exception handled keeps the dispatcher and the app running.
            e.Handled = true;
            // The autosave runs even when the dialog is suppressed, so unsaved work is kept in
            // every case.
            var recovered = _viewModel?.TryEmergencyAutosave() ?? false;
            if (_showingError || !MayShowErrorDialog())
            {
                _viewModel?.ShowStatusWarning("An error occurred and was logged.", "Error logged");
                return;
            }
            _showingError = true;
            try
            {
                var message = "Something went wrong, but SelsaRel is still running.\n\n" + e.Exception.Message +
                    (recovered ? "\n\nYour unsaved work was kept in a recovery copy." : "") +
                    "\n\nDetails were written to " + AppLog.LogFolder;
                // The dialog is owned by the main window only once that window is loaded; before
                // that it shows without an owner.
                if (MainWindow is { IsLoaded: true } mainWindow)
                    System.Windows.MessageBox.Show(mainWindow, message, "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    System.Windows.MessageBox.Show(message, "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _showingError = false; }
        }

        /// <summary>Background task exceptions: log them instead of tearing the app down at finalization.</summary>
        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            AppLog.Error("Unobserved background task exception", e.Exception);
            e.SetObserved();
            // This handler may run off the UI thread, so the status warning is posted to the
            // dispatcher.
            Dispatcher.InvokeAsync(() => _viewModel?.ShowStatusWarning("A background error occurred and was logged.", "Error logged"));
        }

        /// <summary>Last-chance handler for fatal exceptions (worker threads, finalizers); the process cannot be saved here.</summary>
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AppLog.Error("Fatal unhandled exception", e.ExceptionObject as Exception);
            // Non-terminating reports are only logged; the autosave and dialog are reserved for a
            // process that is about to end.
            if (!e.IsTerminating) return;
            var recovered = _viewModel?.TryEmergencyAutosave() ?? false;
            System.Windows.MessageBox.Show("SelsaRel has to close because of an unexpected error." +
                (recovered ? "\n\nYour unsaved work was kept in a recovery copy (offered when you open the project again)." : "") +
                "\n\nDetails were written to " + AppLog.LogFolder,
                "SelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Keeps a sliding window of dialog times. Example: after dialogs at 0 s, 5 s and 10 s, an
        /// error at 15 s is refused. At 21 s the 0 s entry is older than 20 s and is dropped, so
        /// with two entries left the dialog is allowed.
        /// </summary>
        private bool MayShowErrorDialog()
        {
            var now = DateTime.UtcNow;
            while (_recentErrorDialogs.Count > 0 && now - _recentErrorDialogs.Peek() > ErrorDialogWindow)
                _recentErrorDialogs.Dequeue();
            if (_recentErrorDialogs.Count >= MaxErrorDialogs) return false;
            _recentErrorDialogs.Enqueue(now);
            return true;
        }

        private readonly Queue<DateTime> _recentErrorDialogs = new();
        private static readonly TimeSpan LockPollInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan ErrorDialogWindow = TimeSpan.FromSeconds(20);
    }
}
