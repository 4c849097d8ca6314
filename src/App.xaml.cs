/*
 * Starts and stops the application process. OnStartup first handles the command-line modes that
 * register or remove the scheduled task or run a self-check, each of which exits with a code.
 * Otherwise it claims a session-wide named mutex; a later copy instead signals the named show
 * event and quits. The copy that owns the mutex starts a thread that turns each signal into a
 * ShowMainWindow call on the dispatcher, hooks exception logging, starts the services in order and
 * opens the window either visible or in the tray. OnExit tears the services down only in that
 * owning copy.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LanriVio.Core;
using LanriVio.Core.Analytics;
using LanriVio.Core.Gaming;
using LanriVio.Core.Hardware;
using LanriVio.Core.Licensing;
using LanriVio.UI.Services;
using Wpf.Ui.Appearance;

namespace LanriVio
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes both kernel objects to the current logon session, so each user
        /// session can run its own instance.
        /// </summary>
        private const string MutexName = "Local\\LanriVioPro_SingleInstance";
        private const string ShowEventName = "Local\\LanriVioPro_Show";

        /// <summary>
        /// Set only in the copy that created the mutex; OnExit treats a non-null value as proof
        /// that it is the primary instance and must clean up.
        /// </summary>
        private static Mutex? _mutex;
        private static EventWaitHandle? _showEvent;

        /// <summary>
        /// MainWindow.OnClosing reads this to choose between hiding to the tray and really closing.
        /// </summary>
        public static bool IsExiting { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            AppPaths.Ensure();

            // Lowercasing makes the flags case-insensitive, and the set ignores repeated flags.
            var args = e.Args.Select(a => a.ToLowerInvariant()).ToHashSet();

            // These modes run before the single-instance check, so they work even while another
            // copy is open. Task.Run keeps the async calls off the blocked UI thread's
            // synchronization context.
            if (args.Contains("--register-task") || args.Contains("--unregister-task"))
            {
                // attività pianificata da riga di comando
                var ok = Task.Run(() => args.Contains("--register-task")
                    ? AutoStartManager.EnableAsync()
                    : AutoStartManager.DisableAsync()).GetAwaiter().GetResult().ok;
                // Exit code 0 on success and 1 on failure. Shutdown does not end OnStartup, so the
                // return is needed to skip the rest of startup.
                Shutdown(ok ? 0 : 1);
                return;
            }

            if (args.Contains("--selfcheck"))
            {
                // autoverifica, poi esce col codice del risultato
                Shutdown(UI.Services.SelfCheck.Run());
                return;
            }

            // singola istanza
            // An elevated copy's mutex (the logon task runs with the highest rights) refuses a
            // normal copy, which then counts as a later instance.
            Mutex? mutex = null;
            bool createdNew = false;
            // If the mutex cannot be opened, createdNew stays false and this copy takes the
            // already-running path. initiallyOwned true gives the UI thread ownership, which the
            // ReleaseMutex call in OnExit depends on.
            try { mutex = new Mutex(true, MutexName, out createdNew); } catch (UnauthorizedAccessException) { }
            if (!createdNew)
            {
                // istanza già in esecuzione: riporta in primo piano e chiudi
                try
                {
                    // OpenExisting throws if the first copy has not created the event yet or
                    // access is refused; the catch then shows a message instead.
                    using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                    // The event is auto-reset, so each Set wakes the primary's listener exactly
                    // once.
                    ev.Set();
                }
                catch
                {
                    MessageBox.Show("LanriVio Pro è già in esecuzione. Cercane l'icona nella barra di sistema.",
                        "LanriVio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown();
                return;
            }
            // Kept in a static field so the mutex stays alive and owned for the whole process
            // lifetime.
            _mutex = mutex;

            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // A background thread does not keep the process alive, so the endless wait loop needs
            // no stop signal.
            var showThread = new Thread(ShowListenerLoop) { IsBackground = true, Name = "ShowEventListener" };
            showThread.Start();

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // ExceptionObject may not be an Exception, in which case null is logged.
            // GameBoostService.Shutdown is also called here because OnExit will not run when the
            // process dies this way.
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            {
                Logger.Error("UnhandledException", ex.ExceptionObject as Exception);
                GameBoostService.Shutdown();
            };
            TaskScheduler.UnobservedTaskException += (_, ex) =>
            {
                Logger.Error("UnobservedTask", ex.Exception);
                // Marking the exception observed after logging stops it from being raised again.
                ex.SetObserved();
            };

            base.OnStartup(e);

            ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(0xFF, 0x5A, 0x1F),
                Wpf.Ui.Appearance.ApplicationTheme.Dark);

            bool startInTray = args.Contains("--tray");
            Logger.Info($"LanriVio Pro avviato — {(startInTray ? "tray" : "GUI")} — admin: {(AppPaths.IsAdmin ? "sì" : "no")} — Windows {Environment.OSVersion.VersionString}");

            // Settings are loaded before the window is created, because OnClosing and
            // EnterTrayMode read SettingsManager.Current.
            SettingsManager.Load();

            // servizi
            LicenseService.Initialize();
            // The subscription is made before GameBoostService.Initialize.
            LicenseService.Subscribe(GameBoostService.OnLicenseChanged);
            AccountService.Initialize();
            ProcessSuspender.ResumeOrphansFromFile();               // riprendi svegli gli eventuali processi ibernati lasciati da un arresto improvviso
            HardwareMonitor.Instance.Start();
            HistoryRecorder.Start();
            GameBoostService.Initialize();
            TrayService.Initialize();

            var w = new MainWindow();
            // Assigned explicitly so ShowMainWindow can find the window through
            // Current.MainWindow.
            MainWindow = w;

            if (startInTray)
            {
                // The window is hidden without the tray balloon, and hardware polling is slowed to
                // 2500 ms from the start.
                w.EnterTrayMode(showHint: false);
            }
            else
            {
                w.Show();
            }
        }

        /// <summary>
        /// Must run on the UI thread; the listener thread reaches it through
        /// Dispatcher.BeginInvoke. It does nothing while no MainWindow is assigned.
        /// </summary>
        public static void ShowMainWindow()
        {
            if (Current?.MainWindow is MainWindow mw)
            {
                mw.ShowFromTray();
            }
        }

        /// <summary>
        /// Safe to call more than once. IsExiting is set before Shutdown runs, so the OnClosing
        /// triggered by shutdown closes the window instead of hiding it. BeginInvoke lets the
        /// caller finish first.
        /// </summary>
        public static void ExitApp()
        {
            if (IsExiting) return;
            IsExiting = true;
            Current?.Dispatcher.BeginInvoke(() => Current.Shutdown());
        }

        private void ShowListenerLoop()
        {
            var ev = _showEvent!;
            // WaitOne has no timeout and returns true on each signal, so the loop lasts until the
            // process ends.
            while (ev.WaitOne())
            {
                Dispatcher.BeginInvoke(ShowMainWindow);
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("Eccezione UI non gestita", e.Exception);
            ToastService.Error("Si è verificato un errore", e.Exception.Message);
            // Marking the exception handled keeps the app running after a UI-thread error; the
            // user sees only the toast.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Command-line modes and duplicate copies leave _mutex null, so they exit without
            // touching services or saving settings.
            if (_mutex != null)
            {
                Logger.Info("LanriVio Pro chiuso");
                // A game still running is ended first, so its session reaches the statistics.
                GameDetector.EndSession();
                GameBoostService.Shutdown();
                HardwareMonitor.Instance.Dispose();
                TrayService.Dispose();
                SettingsManager.Save();
                // Any release error is ignored so that base.OnExit still runs.
                try { _mutex.ReleaseMutex(); } catch { }
            }
            base.OnExit(e);
        }
    }
}
