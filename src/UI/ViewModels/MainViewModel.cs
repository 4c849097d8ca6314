/*
 * Drives the main window: it builds the navigation list and a table of page factories, swaps the
 * current page on navigation, and exposes the busy overlay, the game banner, the license and lock
 * state, and a rolling activity feed. The constructor wires handlers to logger, license, account,
 * game-boost and backup events, and each handler queues its work on the WPF dispatcher before
 * touching bound properties. Pages are created lazily by key and cached in _pages, so each page
 * object is kept and reloaded through IPage on later visits. License events flow through
 * OnLicenseEvent, which refreshes lock icons, open pages and the gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using LanriVio.Core;
using LanriVio.Core.Backup;
using LanriVio.Core.Gaming;
using LanriVio.Core.Licensing;
using LanriVio.UI.Services;
using Wpf.Ui.Controls;

namespace LanriVio.UI.ViewModels
{
    /// <summary>
    /// Publishes itself via the static Instance in its constructor, so the most recently
    /// constructed instance is the one other code reaches.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        public static MainViewModel Instance { get; private set; } = null!;

        /// <summary>
        /// Maps each navigation key to a constructor for its page view model; Navigate calls a
        /// factory only the first time its key is visited.
        /// </summary>
        private readonly Dictionary<string, Func<object>> _pageFactories;
        private readonly Dictionary<string, object> _pages = new();
        private readonly ObservableCollection<ActivityItem> _activity = new();
        private readonly string _version = L.Get("main.versionPrefix") + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? L.Get("main.versionUnknown"));
        /// <summary>
        /// Key of the page now shown; null until the first Navigate, so the first call with any key
        /// is never skipped.
        /// </summary>
        private string? _currentKey;
        private object? _current;
        private bool _isBusy;
        private string _busyTitle = "";
        private string _busyDetail = "";
        private bool _gameActive;
        private string _gameTitle = L.Get("main.protect.title");
        private string _gameDetail = L.Get("main.protect.title");
        private LicensePlan _licTier;
        /// <summary>
        /// Keeps the under-24-hours renewal toast to a single showing per tier; it is reset
        /// whenever the tier changes.
        /// </summary>
        private bool _expiringToastShown;
        private bool _appLocked;
        private string _gateKey = "";

        public ObservableCollection<NavItem> NavItems { get; }
        public ObservableCollection<ToastItem> Toasts => ToastService.Items;
        public ObservableCollection<ActivityItem> Activity => _activity;
        public bool IsAdmin => AppPaths.IsAdmin;
        public string Version => _version;

        public MainViewModel()
        {
            Instance = this;
            _pageFactories = new Dictionary<string, Func<object>>
            {
                [N.Dashboard] = () => new DashboardViewModel(),
                [N.Gaming] = () => new GamingViewModel(),
                [N.ProLatency] = () => new ProLatencyViewModel(),
                [N.Settings] = () => new SettingsViewModel(),
                [N.License] = () => new LicenseViewModel(),
                [N.Statistics] = () => new StatisticsViewModel(),
                [N.Diagnostic] = () => new DiagnosticViewModel(),
                [N.Results] = () => new ResultsViewModel(),
                [N.AutoTweaks] = () => new AutoTweaksViewModel(),
                [N.GameSettings] = () => new GameSettingsViewModel(),
                [N.Drivers] = () => new DriversViewModel(),
                [N.AppInstaller] = () => new AppInstallerViewModel(),
                [N.ServerReady] = () => new ServerReadyViewModel(),
                [N.Uninstaller] = () => new UninstallerViewModel(),
                [N.Network] = () => new NetworkViewModel(),
                [N.Debloat] = () => new DebloatViewModel(),
                [N.Startup] = () => new StartupViewModel(),
                [N.Cleaner] = () => new CleanerViewModel(),
                [N.Backup] = () => new BackupViewModel(),
            };

            // Items with a Header carry a category title. MinTier is compared against the license
            // in ApplyLicenseState to decide ShowLock.
            NavItems = new ObservableCollection<NavItem>
            {
                new() { Key = N.Dashboard, Title = L.Get("pages.dashboard.title"), Icon = SymbolRegular.Home24, Header = L.Get("main.categories.overview") },
                new() { Key = N.Statistics, Title = L.Get("pages.statistics.title"), Icon = SymbolRegular.ChartMultiple24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.Diagnostic, Title = L.Get("pages.diagnostic.title"), Icon = SymbolRegular.HeartPulse24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.Results, Title = L.Get("pages.results.title"), Icon = SymbolRegular.DocumentTableSearch24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.Gaming, Title = L.Get("pages.gaming.title"), Icon = SymbolRegular.Games24, MinTier = LicenseTier.Basic, Header = L.Get("main.categories.optimization") },
                new() { Key = N.AutoTweaks, Title = L.Get("pages.autoTweaks.title"), Icon = SymbolRegular.Wand24, MinTier = LicenseTier.Premium, Badge = L.Get("main.greenBadge") },
                new() { Key = N.GameSettings, Title = L.Get("pages.gameSettings.title"), Icon = SymbolRegular.DesktopPulse24, MinTier = LicenseTier.Premium, Badge = L.Get("main.greenBadge") },
                new() { Key = N.ProLatency, Title = L.Get("pages.proLatency.title"), Icon = SymbolRegular.Network24, MinTier = LicenseTier.Premium },
                new() { Key = N.Network, Title = L.Get("pages.network.title"), Icon = SymbolRegular.Wifi124 },
                new() { Key = N.Debloat, Title = L.Get("pages.debloat.title"), Icon = SymbolRegular.WeatherMoon24 },
                new() { Key = N.Drivers, Title = L.Get("pages.drivers.title"), Icon = SymbolRegular.HardDrive24, Header = L.Get("main.categories.massTools"), Badge = L.Get("main.greenBadge") },
                new() { Key = N.AppInstaller, Title = L.Get("pages.installer.title"), Icon = SymbolRegular.PhoneLaptop24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.ServerReady, Title = L.Get("pages.serverReady.title"), Icon = SymbolRegular.Checkmark24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.Uninstaller, Title = L.Get("pages.uninstaller.title"), Icon = SymbolRegular.BoxDismiss24, Badge = L.Get("main.greenBadge") },
                new() { Key = N.Startup, Title = L.Get("pages.startup.title"), Icon = SymbolRegular.PlayCircle24 },
                new() { Key = N.Cleaner, Title = L.Get("pages.cleaner.title"), Icon = SymbolRegular.Delete24 },
                new() { Key = N.Backup, Title = L.Get("pages.backup.title"), Icon = SymbolRegular.HistoryDismiss24, Header = L.Get("main.categories.tools") },
                new() { Key = N.Settings, Title = L.Get("pages.settings.title"), Icon = SymbolRegular.Settings24 },
                new() { Key = N.License, Title = L.Get("pages.license.title"), Icon = SymbolRegular.Person24 },
            };

            GoLicenseCommand = new RelayCommand(_ => Navigate(N.License));
            GateLoginSteamCommand = new RelayCommand(_ => AccountService.LoginAsync(SupabaseAuthOptions.ProviderSteam));
            GateLoginGoogleCommand = new RelayCommand(_ => AccountService.LoginAsync(SupabaseAuthOptions.ProviderGoogle));
            GateActivateCommand = new RelayCommand(_ => ActivateGate());
            GateExitCommand = new RelayCommand(_ => App.ExitApp());

            // Seeded before subscribing, so the first license event compares against the startup
            // tier and does not announce an unchanged plan.
            _licTier = LicenseService.CurrentTier;
            // Must run after NavItems exists, because it sets ShowLock on every item; the gate is
            // applied once here and again on each license or account event.
            ApplyLicenseState();
            LicenseService.Subscribe(OnLicenseStateChanged);
            AccountService.Changed += OnAccountChanged;
            ApplyGateState();
            // Reversed so the last entry in Logger.Recent ends up on top, matching OnLogAdded,
            // which inserts at index 0; this initial load is not trimmed to 40.
            foreach (var entry in Logger.Recent.AsEnumerable().Reverse())
                Activity.Add(new ActivityItem { Time = entry.Time.ToString("HH:mm"), Message = entry.Message, Level = entry.Level });
            Logger.EntryAdded += OnLogAdded;
            GameBoostService.StateChanged += OnGameStateChanged;
            BackupManager.Changed += OnBackupsChanged;
            // Called directly rather than through the dispatcher, so the banner is filled before
            // any game event arrives.
            UpdateGameBanner();
        }

        // --- navigation ---
        public object? CurrentPage { get => _current; private set => Set(ref _current, value); }

        /// <summary>
        /// Shows the page for key, creating it on the first visit and reusing the cached instance
        /// after that. The key must be one of the factory keys, or the dictionary lookup throws.
        /// Navigating to the key already shown does nothing, so a repeated click does not rerun the
        /// page load.
        /// </summary>
        public void Navigate(string key)
        {
            if (key == _currentKey) return;
            _currentKey = key;
            // Marks only the item whose key matches as selected.
            foreach (var item in NavItems) item.SilentSelect(item.Key == key);

            if (!_pages.TryGetValue(key, out var page))
            {
                page = _pageFactories[key]();
                _pages[key] = page;
            }
            CurrentPage = page;
            // The load is fire-and-forget, so navigation returns at once; each visit except a
            // repeat of the current key reruns OnNavigatedToAsync.
            if (page is IPage loaded) _ = RunPageLoadAsync(loaded);
        }

        /// <summary>
        /// Wraps a page load so any exception is logged as a warning instead of being left
        /// unobserved on the discarded task.
        /// </summary>
        private static async System.Threading.Tasks.Task RunPageLoadAsync(IPage page)
        {
            try { await page.OnNavigatedToAsync(); }
            catch (Exception ex) { Logger.Warn(L.Get("main.pageLoadFailed"), ex); }
        }

        /// <summary>Re-initialises pages that are already open.</summary>
        public void RefreshLoadedPages()
        {
            // Reloads every cached page, not just the current one; OnLicenseEvent calls it after a
            // tier change so open pages are reinitialised under the new tier.
            foreach (var page in _pages.Values.OfType<IPage>())
                _ = RunPageLoadAsync(page);
        }

        // --- busy overlay ---
        public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
        public string BusyTitle { get => _busyTitle; private set => Set(ref _busyTitle, value); }
        public string BusyDetail { get => _busyDetail; private set => Set(ref _busyDetail, value); }

        /// <summary>
        /// A null title or detail leaves the previous text in place, while busy=false always clears
        /// both. Example: SetBusy(true, "Scanning") followed by SetBusy(true, null, "3 of 10")
        /// shows both texts, and SetBusy(false) empties them.
        /// </summary>
        public void SetBusy(bool busy, string? title = null, string? detail = null)
        {
            void Apply()
            {
                IsBusy = busy;
                if (title != null) BusyTitle = title;
                if (detail != null) BusyDetail = detail;
                if (!busy)
                {
                    BusyTitle = "";
                    BusyDetail = "";
                }
            }
            // With no application dispatcher, Apply runs inline. From another thread it is queued
            // without waiting, so the change may land after SetBusy returns.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) Apply();
            else dispatcher.BeginInvoke(Apply);
        }

        // --- gaming banner ---
        public bool GameActive { get => _gameActive; private set => Set(ref _gameActive, value); }
        public string GameTitle { get => _gameTitle; private set => Set(ref _gameTitle, value); }
        public string GameDetail { get => _gameDetail; private set => Set(ref _gameDetail, value); }

        /// <summary>
        /// Queued to the UI thread; when Application.Current is null the update is skipped.
        /// </summary>
        private void OnGameStateChanged()
        {
            Application.Current?.Dispatcher.BeginInvoke(UpdateGameBanner);
        }

        /// <summary>
        /// Example: a session whose ExeName is "game.exe" shows the title "game". With no session,
        /// the detail shows the upgrade prompt when the Basic tier is missing, and otherwise the
        /// booster's on or off status from settings.
        /// </summary>
        private void UpdateGameBanner()
        {
            var session = GameDetector.Current;
            GameActive = session != null;
            if (session != null)
            {
                GameTitle = System.IO.Path.GetFileNameWithoutExtension(session.ExeName);
                GameDetail = L.Get("gaming.activeDetail");
            }
            else
            {
                GameTitle = L.Get("main.protect.title");
                GameDetail = !LicenseService.Has(LicenseTier.Basic) ? L.Get("main.proWall")
                           : SettingsManager.Current.GameBoosterEnabled ? L.Get("gaming.status.on")
                           : L.Get("gaming.status.off");
            }
        }

        // --- stats bar ---
        public int BackupCount => BackupManager.ChangeCount;

        // --- license / PRO ---
        public RelayCommand GoLicenseCommand { get; }
        public bool IsFull => LicenseService.IsActive;
        public string LicenseTierText => LicenseService.TierText(LicenseService.EffectiveTier);
        public bool HasBasic => LicenseService.Has(LicenseTier.Basic);
        public bool HasPremium => LicenseService.Has(LicenseTier.Premium);
        public string LicenseShort => IsFull ? L.Get("main.license.short") + LicenseService.MaskedKey() : L.Get("main.proWall");

        /// <summary>
        /// An item shows a lock when it requires a full license and LicenseService.Has is false for
        /// its MinTier. The license properties are re-raised because they are computed from
        /// LicenseService rather than stored in fields.
        /// </summary>
        private void ApplyLicenseState()
        {
            foreach (var item in NavItems) item.ShowLock = item.RequiresFull && !LicenseService.Has(item.MinTier);
            OnPropertiesChanged(nameof(IsFull), nameof(LicenseTierText), nameof(LicenseShort), nameof(HasBasic), nameof(HasPremium));
        }

        /// <summary>
        /// Runs on the UI thread via OnLicenseStateChanged. A tier change toasts only when moving
        /// to or from Pro, then resets the expiry flag and reloads open pages. With the tier
        /// unchanged, an active license with under 24 hours left warns once: a TimeLeft of 23.5
        /// hours toasts, and later events stay silent until the tier changes again.
        /// </summary>
        private void OnLicenseEvent()
        {
            var tier = LicenseService.CurrentTier;
            if (tier != _licTier)
            {
                if (tier == LicensePlan.Pro) ToastService.Success(L.Get("license.plan.pro"), L.Get("license.proThanks") + LicenseService.MaskedKey() + " is now active.");
                else if (_licTier == LicensePlan.Pro) ToastService.Warning(L.Get("license.proLost"), LicenseService.StatusDetail() + L.Get("license.proRevoked"));
                _licTier = tier;
                _expiringToastShown = false;
                RefreshLoadedPages();
            }
            // One-time renewal heads-up (< 24h).
            else if (IsFull && !_expiringToastShown)
            {
                if (LicenseService.TimeLeft().TotalHours < 24)
                {
                    _expiringToastShown = true;
                    ToastService.Warning(L.Get("license.plan.pro"), L.Get("license.expiresSoon") + LicenseService.MaskedKey() + L.Get("license.expiresSoonPrefix"));
                }
            }
            // Both run on every license event, whether or not the tier changed, so lock icons and
            // the gate follow any license update.
            ApplyLicenseState();
            ApplyGateState();
        }

        // --- app gate / lock ---
        public RelayCommand GateLoginSteamCommand { get; }
        public RelayCommand GateLoginGoogleCommand { get; }
        public RelayCommand GateActivateCommand { get; }
        public RelayCommand GateExitCommand { get; }

        public bool AppLocked { get => _appLocked; private set => Set(ref _appLocked, value); }

        public string GateKey { get => _gateKey; set => Set(ref _gateKey, value); }

        /// <summary>
        /// Unlocks when an account is signed in or any license record exists, whatever its tier.
        /// </summary>
        private void ApplyGateState()
        {
            var unlocked = AccountService.IsLoggedIn || LicenseService.CurrentLicense != null;
            AppLocked = !unlocked;
        }

        /// <summary>
        /// Trims the typed key and rejects blank input with a warning before calling
        /// LicenseService.Activate. On success the field is cleared and the gate is rechecked at
        /// once, without waiting for the license event. On failure the service's message is shown
        /// and the key stays for editing.
        /// </summary>
        private void ActivateGate()
        {
            var key = (GateKey ?? L.Get("common.empty")).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ToastService.Warning(L.Get("license.enterKey"), L.Get("main.enterKeyLong"));
                return;
            }
            var (success, message) = LicenseService.Activate(key);
            if (success)
            {
                GateKey = L.Get("common.empty");
                ToastService.Success(L.Get("main.unlocked"), message);
                ApplyGateState();
            }
            else
            {
                ToastService.Error(L.Get("main.activationFailed"), message);
            }
        }

        /// <summary>
        /// Adds the entry at the top on the UI thread and trims from the end, so the feed holds at
        /// most 40 items after any new entry. Example: at 40 items, one insert makes 41 and the
        /// oldest is removed.
        /// </summary>
        private void OnLogAdded(LogEntry entry)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _activity.Insert(0, new ActivityItem { Time = entry.Time.ToString("HH:mm"), Message = entry.Message, Level = entry.Level });
                while (_activity.Count > 40) _activity.RemoveAt(_activity.Count - 1);
            });
        }

        /// <summary>
        /// The work runs in OnLicenseEvent on the UI thread, because it raises bound property
        /// changes and shows toasts.
        /// </summary>
        private void OnLicenseStateChanged()
        {
            Application.Current?.Dispatcher.BeginInvoke(OnLicenseEvent);
        }

        private void OnAccountChanged()
        {
            Application.Current?.Dispatcher.BeginInvoke(ApplyGateState);
        }

        /// <summary>
        /// BackupCount reads BackupManager on every get, so only a change notification is needed.
        /// </summary>
        private void OnBackupsChanged()
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(BackupCount));
            });
        }
    }
}
