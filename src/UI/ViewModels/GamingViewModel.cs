/*
 * Backs a gaming page: editable lists of custom game and suspend executables mirrored into
 * persisted settings, plus switches for the booster, background suspend, RAM auto-clean, timer
 * resolution, CPU affinity, Defender folder exclusions and the Ultimate Performance power plan.
 * Most setters follow one pattern: check the license tier when turning something on, write to
 * SettingsManager.Current, save, then raise a change notification. On denial they only re-raise
 * the notification so the bound control snaps back to the stored value. Live data arrives two
 * ways: a 1.5 second DispatcherTimer polls memory and timer-resolution readings, and
 * GameBoostService.StateChanged is marshalled to the UI dispatcher before RefreshGameState
 * rebuilds the session text. OnNavigatedToAsync re-reads tweaks, power plan and Defender state
 * each time the page is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LanriVio.Core;
using LanriVio.Core.Gaming;
using LanriVio.Core.ProTweaks;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class GamingViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Polls RefreshRamAsync every 1.5 s from construction onward; DispatcherTimer ticks on the UI
    /// thread, so the handler sets bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _ramTimer;
    /// <summary>
    /// Working copies of S.CustomGames and S.SuspendList taken once in the constructor; after that
    /// these collections are the source, and PersistLists replaces both settings lists from them.
    /// </summary>
    private readonly ObservableCollection<string> _customGames;
    private readonly ObservableCollection<string> _suspendList;
    /// <summary>
    /// Rebuilt wholesale by RefreshGameState from GameBoostService.SnapshotActions.
    /// </summary>
    private readonly ObservableCollection<string> _activeActions = new();
    /// <summary>
    /// Five tweak rows, in the order of the id array in the constructor; each is refreshed on every
    /// navigation.
    /// </summary>
    private readonly ObservableCollection<TweakItemViewModel> _gpuInputTweaks;
    private readonly TweakItemViewModel _globalTimerTweak;

    private readonly RelayCommand _addGameCommand;
    private readonly RelayCommand _browseGameCommand;
    private readonly RelayCommand _removeGameCommand;
    private readonly RelayCommand _addSuspendCommand;
    private readonly RelayCommand _removeSuspendCommand;
    private readonly AsyncRelayCommand _purgeCommand;
    private readonly AsyncRelayCommand _togglePlanCommand;

    #region Booster — injection

    /// <summary>
    /// Evaluated at every access, so each read or write goes to whatever settings object
    /// SettingsManager.Current returns at that moment.
    /// </summary>
    private static AppSettings S => SettingsManager.Current;

    public MainViewModel Main => MainViewModel.Instance;
    public ObservableCollection<string> CustomGames => _customGames;
    public ObservableCollection<string> SuspendList => _suspendList;
    public ObservableCollection<string> ActiveActions => _activeActions;

    public ObservableCollection<TweakItemViewModel> GpuInputTweaks => _gpuInputTweaks;
    public TweakItemViewModel GlobalTimerTweak => _globalTimerTweak;

    public RelayCommand AddGameCommand => _addGameCommand;
    public RelayCommand BrowseGameCommand => _browseGameCommand;
    public RelayCommand RemoveGameCommand => _removeGameCommand;
    public RelayCommand AddSuspendCommand => _addSuspendCommand;
    public RelayCommand RemoveSuspendCommand => _removeSuspendCommand;
    public AsyncRelayCommand PurgeCommand => _purgeCommand;
    public AsyncRelayCommand TogglePlanCommand => _togglePlanCommand;

    #endregion

    #region Booster — CPU / gaming / RAM

    public GamingViewModel()
    {
        _customGames = new ObservableCollection<string>(S.CustomGames);
        _suspendList = new ObservableCollection<string>(S.SuspendList);

        // Each catalog id is resolved through TweakCatalog.Get and wrapped; the array order
        // becomes the display order.
        _gpuInputTweaks = new ObservableCollection<TweakItemViewModel>(
            new[]
            {
                TweakCatalog.MouseAcceleration, TweakCatalog.NagleAlgorithm, TweakCatalog.FullscreenOptim,
                TweakCatalog.GpuHwScheduling, TweakCatalog.VbsHvci
            }.Select(id => new TweakItemViewModel(TweakCatalog.Get(id))));
        _globalTimerTweak = new TweakItemViewModel(TweakCatalog.Get(TweakCatalog.GlobalTimerResolution));

        // The lambda reads NewGameText when the command runs, not when it is created.
        _addGameCommand = new RelayCommand(() => AddGameFromText(NewGameText));
        _browseGameCommand = new RelayCommand(BrowseGame);
        _removeGameCommand = new RelayCommand(p => RemoveGame(p as string));
        _addSuspendCommand = new RelayCommand(AddSuspend);
        _removeSuspendCommand = new RelayCommand(p => RemoveSuspend(p as string));
        _purgeCommand = new AsyncRelayCommand(PurgeAsync);
        _togglePlanCommand = new AsyncRelayCommand(TogglePlanAsync);

        // Subscribing before the first RefreshGameState means a state change cannot slip in
        // between the initial read and the subscription.
        GameBoostService.StateChanged += OnGameStateChanged;
        RefreshGameState();

        _ramTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _ramTimer.Tick += OnRamTick;
        _ramTimer.Start();
        // Fire-and-forget first read, so memory figures appear at once instead of after the first
        // tick; RefreshRamAsync catches and logs its own exceptions.
        _ = RefreshRamAsync();
    }

    /// <summary>
    /// The refreshes run one after another: each GPU/input tweak, then the timer tweak, the power
    /// plan and Defender state. An exception in any step skips the steps after it.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        foreach (var tweak in GpuInputTweaks)
            await tweak.RefreshAsync();
        await GlobalTimerTweak.RefreshAsync();
        await RefreshPlanAsync();
        await RefreshDefenderAsync();
    }

    #endregion

    #region Gaming CPU/Defender

    public string TopologyText => CpuTopology.Describe;
    public bool HasSmt => CpuTopology.HasSmt;

    /// <summary>
    /// Radio-button pair over S.GameAffinityMode. Only a true value acts, so the false that a
    /// binding sends to the button being unchecked is ignored. Mode 1 is the one whose toast
    /// reports CpuTopology.PhysicalCount.
    /// </summary>
    public bool AffinityAll
    {
        get => S.GameAffinityMode == 0;
        set { if (value) SetAffinity(0); }
    }
    public bool AffinityPhysical
    {
        get => S.GameAffinityMode == 1;
        set { if (value) SetAffinity(1); }
    }

    /// <summary>
    /// Mode 1 needs the Basic tier, and mode 0 is never gated. Both radio properties are
    /// re-notified on denial so the UI returns to the stored mode.
    /// </summary>
    private void SetAffinity(int mode)
    {
        if (mode == 1 && !LicenseGate.Require(Strings.AffinityFeatureName, Core.Licensing.LicenseTier.Basic))
        {
            OnPropertiesChanged(nameof(AffinityAll), nameof(AffinityPhysical));
            return;
        }
        S.GameAffinityMode = mode;
        SettingsManager.Save();
        OnPropertiesChanged(nameof(AffinityAll), nameof(AffinityPhysical));
        ToastService.Info(Strings.AffinityDetailTitle,
            mode == 1
                ? $"{Strings.AffinityDetailPhysicalPrefix}{CpuTopology.PhysicalCount}{Strings.AffinityDetailPhysicalSuffix}"
                : Strings.AffinityDetailAll);
    }

    private string _defenderStatus = Strings.StateDetecting;
    public string DefenderStatus { get => _defenderStatus; private set => Set(ref _defenderStatus, value); }

    private bool _defenderAvailable;
    public bool DefenderAvailable { get => _defenderAvailable; private set => Set(ref _defenderAvailable, value); }

    private bool _defenderBusy;
    public bool DefenderBusy { get => _defenderBusy; private set => Set(ref _defenderBusy, value); }

    public ObservableCollection<GameFolderItem> GameFolders { get; } = new();

    public AsyncRelayCommand RefreshDefenderCommand => _refreshDefenderCommand ??= new AsyncRelayCommand(RefreshDefenderAsync);
    public AsyncRelayCommand ExcludeSelectedCommand => _excludeSelectedCommand ??= new AsyncRelayCommand(ExcludeSelectedAsync);
    public AsyncRelayCommand UnexcludeSelectedCommand => _unexcludeSelectedCommand ??= new AsyncRelayCommand(UnexcludeSelectedAsync);
    public RelayCommand AddFolderCommand => _addFolderCommand ??= new RelayCommand(AddCustomFolder);
    public RelayCommand RemoveFolderCommand => _removeFolderCommand ??= new RelayCommand(p => RemoveCustomFolder(p));

    private async Task RefreshDefenderAsync()
    {
        DefenderBusy = true;
        try
        {
            // Folder detection runs on the thread pool; the awaits resume on the UI thread before
            // GameFolders is modified.
            var folders = await Task.Run(DefenderExclusionManager.DetectGameFolders);
            var state = await DefenderExclusionManager.GetStateAsync();
            // An error string both marks Defender unavailable and replaces the status text.
            DefenderAvailable = state.Available && state.Error is null;
            DefenderStatus = state.Error
                             ?? (state.RealTimeOn
                                 ? $"{Strings.StateRtpActivePrefix}{folders.Count}{Strings.StateRtpActiveSuffix}"
                                 : Strings.StateRtpOff);

            // The list is rebuilt from scratch, so earlier checkbox choices are lost: each folder
            // starts selected only if it is not excluded yet.
            GameFolders.Clear();
            foreach (var folder in folders)
            {
                // Exclusions are compared after trimming trailing backslashes and ignoring case,
                // e.g. an exclusion "d:\games\" matches the folder "D:\Games".
                bool excluded = state.Exclusions.Any(e => e.TrimEnd('\\')
                    .Equals(folder.Path, StringComparison.OrdinalIgnoreCase));
                GameFolders.Add(new GameFolderItem
                {
                    Path = folder.Path,
                    Source = folder.Source,
                    IsCustom = folder.Source == Strings.GameFolderSourceCustom,
                    IsExcluded = excluded,
                    IsSelected = !excluded
                });
            }
        }
        finally { DefenderBusy = false; }
    }

    private void AddCustomFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Strings.PickFolderTitle };
        if (dlg.ShowDialog() != true) return;

        // Trimming first turns "C:\" into "C:", which then equals the trimmed path root, so a
        // whole drive is rejected below.
        var path = dlg.FolderName.TrimEnd('\\');
        var root = System.IO.Path.GetPathRoot(path)?.TrimEnd('\\');
        // Rejects a drive root, the user profile folder itself, and any path starting with the
        // Windows folder; subfolders of the profile are accepted.
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
        {
            ToastService.Warning(Strings.ProtectedFolderTitle, Strings.ProtectedFolderBody);
            return;
        }
        // A duplicate, ignoring case, is dropped without a message.
        if (GameFolders.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return;

        // Saved to settings and shown at once as a selected custom row. Its excluded state is not
        // queried until the next RefreshDefenderAsync.
        S.CustomGameFolders.Add(path);
        SettingsManager.Save();
        GameFolders.Add(new GameFolderItem { Path = path, Source = Strings.GameFolderSourceCustom, IsCustom = true, IsSelected = true });
    }

    private async Task ExcludeSelectedAsync()
    {
        // Only selected rows not yet excluded are taken. The checks then run in order: empty
        // selection, Premium tier, a confirmation listing each path, SafetyGate, and only then the
        // change.
        var paths = GameFolders.Where(f => f.IsSelected && !f.IsExcluded)
                               .Select(f => f.Path).ToList();
        if (paths.Count == 0)
        {
            ToastService.Info(Strings.NothingSelectedTitle, Strings.SelectAndRetry);
            return;
        }
        if (!LicenseGate.Require(Strings.DefenderTitle, Core.Licensing.LicenseTier.Premium)) return;
        if (!DialogService.Confirm(Strings.ExcludeConfirmTitle,
                $"{Strings.ExcludeConfirmCountPrefix}{string.Join(Strings.ListBulletSeparator, paths.Select(p => Strings.ListBullet + p))}{Strings.ExcludeConfirmCountSuffix}",
                Strings.Proceed)) return;

        if (!await SafetyGate.EnsureAsync()) return;
        // The using declaration disposes the busy scope at method end, after the refresh below has
        // finished.
        using var busy = new BusyScope(Strings.BusyExcluding);
        var (ok, msg) = await DefenderExclusionManager.AddAsync(paths);
        if (ok) ToastService.Success(Strings.ExcludeDoneTitle, msg);
        else ToastService.Error(Strings.ActionFailedTitle, msg);
        // Runs on both success and failure, so the rows reflect the real exclusion list
        // afterwards.
        await RefreshDefenderAsync();
    }

    private async Task UnexcludeSelectedAsync()
    {
        // Only selected rows that are already excluded are taken. Unlike ExcludeSelectedAsync,
        // removal has no license, confirmation or SafetyGate step.
        var paths = GameFolders.Where(f => f.IsSelected && f.IsExcluded)
                                .Select(f => f.Path).ToList();
        if (paths.Count == 0)
        {
            ToastService.Info(Strings.NothingExcludedTitle, Strings.SelectExcludedAndRetry);
            return;
        }
        using var busy = new BusyScope(Strings.BusyRemoving);
        var (ok, msg) = await DefenderExclusionManager.RemoveAsync(paths);
        if (ok) ToastService.Success(Strings.ActionDoneTitle, msg);
        else ToastService.Error(Strings.ActionFailedTitle, msg);
        await RefreshDefenderAsync();
    }

    #endregion

    #region Gaming Mode booster settings

    public bool GameBoosterEnabled
    {
        get => S.GameBoosterEnabled;
        set
        {
            // Enabling requires the Basic tier and disabling always passes. Denial only
            // re-notifies, leaving the setting untouched.
            if (value && !LicenseGate.Require(Strings.TweakFeatureName, Core.Licensing.LicenseTier.Basic))
            {
                OnPropertyChanged(nameof(GameBoosterEnabled));
                return;
            }
            S.GameBoosterEnabled = value;
            SettingsManager.Save();
            OnPropertyChanged(nameof(GameBoosterEnabled));
            // Turning the booster off ends any running session before the status is recomputed by
            // RefreshGameState.
            if (!value) GameDetector.EndSession();
            Logger.Info(Strings.GamingLogPrefix + (value ? Strings.StateEnabledLower : Strings.StateDisabledLower));
            RefreshGameState();
        }
    }

    public bool AutoDetectLibraryGames
    {
        get => S.AutoDetectLibraryGames;
        set
        {
            S.AutoDetectLibraryGames = value;
            SettingsManager.Save();
            OnPropertyChanged(nameof(AutoDetectLibraryGames));
        }
    }

    public bool SuspendBackgroundEnabled
    {
        get => S.SuspendBackgroundEnabled;
        set
        {
            // Premium feature, confirmed before the first enable. Disabling
            // stays free so a user with a lapsed license can always turn it off.
            if (value && !LicenseGate.Require(Strings.ProSuspendTitle, Core.Licensing.LicenseTier.Premium))
            {
                OnPropertyChanged(nameof(SuspendBackgroundEnabled));
                return;
            }
            // The confirmation appears only on an off-to-on change; setting true while already on
            // skips it.
            if (value && !S.SuspendBackgroundEnabled)
            {
                if (!DialogService.Confirm(Strings.ProSuspendTitle,
                        Strings.SuspendConfirmBody,
                        Strings.Enable))
                {
                    OnPropertyChanged(nameof(SuspendBackgroundEnabled));
                    return;
                }
            }
            S.SuspendBackgroundEnabled = value;
            SettingsManager.Save();
            OnPropertyChanged(nameof(SuspendBackgroundEnabled));
        }
    }

    public int KnownGamesCount => GameDetector.KnownGames.Length;

    public string NewGameText { get => _newGameText; set => Set(ref _newGameText, value); }
    public string NewSuspendText { get => _newSuspendText; set => Set(ref _newSuspendText, value); }

    /// <summary>
    /// Invalid input shows a warning. A case-insensitive duplicate returns silently and keeps the
    /// typed text. A new entry clears the text box, persists both lists and shows a toast.
    /// </summary>
    private void AddGameFromText(string? raw)
    {
        var name = NormalizeExe(raw);
        if (name is null) { ToastService.Warning(Strings.InvalidTitle, Strings.InvalidExeBody); return; }
        if (_customGames.Any(g => g.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        _customGames.Add(name);
        NewGameText = string.Empty;
        PersistLists();
        ToastService.Success(Strings.AddedTitle, name + Strings.AddedBodySuffix);
    }

    private void BrowseGame()
    {
        // Only the file name of the chosen executable is passed on, so the stored entry carries no
        // directory.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Strings.ExecutableFilter,
            Title = Strings.PickExeTitle
        };
        if (dlg.ShowDialog() == true)
            AddGameFromText(System.IO.Path.GetFileName(dlg.FileName));
    }

    private void RemoveGame(string? exe)
    {
        // Removal uses the collection's default string equality with the exact string bound to the
        // row.
        if (exe is null) return;
        _customGames.Remove(exe);
        PersistLists();
    }

    /// <summary>
    /// Unlike AddGameFromText, invalid input is dropped without a warning. A duplicate still clears
    /// the text box and saves.
    /// </summary>
    private void AddSuspend()
    {
        var name = NormalizeExe(NewSuspendText);
        if (name is null) return;
        if (!_suspendList.Any(s => s.Equals(name, StringComparison.OrdinalIgnoreCase))) _suspendList.Add(name);
        NewSuspendText = string.Empty;
        PersistLists();
    }

    private void RemoveSuspend(string? exe)
    {
        if (exe is null) return;
        _suspendList.Remove(exe);
        PersistLists();
    }

    /// <summary>
    /// Trims whitespace, then surrounding quotes, and keeps only the file name. The exe suffix is
    /// appended when missing, compared without case. For example, a quoted full path "C:\Games\foo"
    /// becomes foo plus Strings.ExeSuffix.
    /// </summary>
    private static string? NormalizeExe(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var name = System.IO.Path.GetFileName(raw.Trim().Trim('"'));
        // GetFileName returns an empty string for input ending in a separator, such as
        // "C:\Games\", so that input is rejected here, as is any name with invalid file-name
        // characters.
        if (name.Length == 0 || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return null;
        if (!name.EndsWith(Strings.ExeSuffix, StringComparison.OrdinalIgnoreCase)) name += Strings.ExeSuffix;
        return name;
    }

    /// <summary>
    /// Both lists are rewritten and saved together after a change to either one, so the settings
    /// hold complete copies.
    /// </summary>
    private void PersistLists()
    {
        S.CustomGames = _customGames.ToList();
        S.SuspendList = _suspendList.ToList();
        SettingsManager.Save();
    }

    #endregion

    #region Gaming Mode state

    private bool _isGameActive;
    public bool IsGameActive { get => _isGameActive; private set => Set(ref _isGameActive, value); }

    private string _gameStatus = string.Empty;
    public string GameStatus { get => _gameStatus; private set => Set(ref _gameStatus, value); }

    private string _gameSub = string.Empty;
    public string GameSub { get => _gameSub; private set => Set(ref _gameSub, value); }

    /// <summary>
    /// Called from the constructor, from the booster setter, and through the dispatcher on
    /// StateChanged. GameBoosterEnabled is re-raised first so the toggle follows the stored
    /// setting.
    /// </summary>
    private void RefreshGameState()
    {
        OnPropertyChanged(nameof(GameBoosterEnabled));
        var session = GameDetector.Current;
        IsGameActive = session is not null;

        // The booster itself is Basic+. On the Free tier show a clear
        // locked notice instead of a misleading "Active when enabled".
        var boosterAllowed = LicenseService.Has(Core.Licensing.LicenseTier.Basic);
        // A running session shows its exe name first. Otherwise a Free-tier user sees the locked
        // notice even when the booster setting is on. Failing both, the text shows watching or
        // off.
        GameStatus = session is not null
            ? session.ExeName
            : !boosterAllowed ? Strings.StatusLockedFree
            : S.GameBoosterEnabled ? Strings.StatusWatching : Strings.StatusOff;
        // With a session, the subtitle shows the start time as HH:mm and the detected process id.
        GameSub = session is null
            ? !boosterAllowed ? Strings.StatusLockedFreeDetail
              : S.GameBoosterEnabled ? Strings.GamingWaitingLaunch : Strings.GamingToggleOffHint
            : $"{Strings.SinceToday}{session.Started:HH:mm}" +
              $"{Strings.DetectedBySuffix}{session.Pid}";

        // Replaced by a fresh snapshot on each refresh rather than updated item by item.
        ActiveActions.Clear();
        foreach (var action in GameBoostService.SnapshotActions())
            ActiveActions.Add(action);
    }

    #endregion

    #region Memory

    private string _standbyText = Strings.DashPlaceholder;
    public string StandbyText { get => _standbyText; private set => Set(ref _standbyText, value); }

    private string _freeText = Strings.DashPlaceholder;
    public string FreeText { get => _freeText; private set => Set(ref _freeText, value); }

    private string _usedText = Strings.DashPlaceholder;
    public string UsedText { get => _usedText; private set => Set(ref _usedText, value); }

    private double _usedPercent;
    public double UsedPercent { get => _usedPercent; private set => Set(ref _usedPercent, value); }

    private double _standbyPercent;
    public double StandbyPercent { get => _standbyPercent; private set => Set(ref _standbyPercent, value); }

    private string _lastPurge = string.Empty;
    public string LastPurge { get => _lastPurge; private set => Set(ref _lastPurge, value); }

    public bool AutoRamCleanEnabled
    {
        get => S.AutoRamCleanEnabled;
        set
        {
            // Enabling requires the Basic tier, and disabling is never gated.
            if (value && !LicenseGate.Require(Strings.ProAutoRamCleanTitle, Core.Licensing.LicenseTier.Basic))
            {
                OnPropertyChanged(nameof(AutoRamCleanEnabled));
                return;
            }
            S.AutoRamCleanEnabled = value;
            SettingsManager.Save();
            OnPropertyChanged(nameof(AutoRamCleanEnabled));
            Logger.Info(Strings.AutoRamLabel + (value ? Strings.StateEnabledLower : Strings.StateDisabledLower));
        }
    }

    public double AutoRamThreshold
    {
        get => S.AutoRamThreshold;
        set
        {
            // The slider value is rounded before storing, using Math.Round's round-half-to-even:
            // 72.6 becomes 73 and 72.5 becomes 72. ThresholdText is re-notified because it reads
            // the same setting.
            S.AutoRamThreshold = (int)Math.Round(value);
            SettingsManager.Save();
            OnPropertyChanged(nameof(AutoRamThreshold));
            OnPropertyChanged(nameof(ThresholdText));
        }
    }

    public string ThresholdText => $"{S.AutoRamThreshold}{Strings.PercentSuffix}";

    public bool PurgeRamOnGameStart
    {
        get => S.PurgeRamOnGameStart;
        set { S.PurgeRamOnGameStart = value; SettingsManager.Save(); OnPropertyChanged(nameof(PurgeRamOnGameStart)); }
    }

    private async Task PurgeAsync()
    {
        // The purge runs on the thread pool. On success LastPurge records the local time and freed
        // amount; on failure only an error toast appears and LastPurge keeps its previous text.
        // Memory figures are re-read either way.
        var r = await Task.Run(() => MemoryCleaner.PurgeStandby(Strings.ReasonManual));
        if (r.ok)
        {
            LastPurge = $"{Strings.LastPurgePrefix}{DateTime.Now:HH:mm}{Strings.LastPurgeFreedDash}{r.freedMb / 1024:0.00}{Strings.LastPurgeGbSuffix}";
            ToastService.Success(Strings.PurgeDoneTitle, r.message);
        }
        else ToastService.Error(Strings.PurgeFailedTitle, r.message);
        await RefreshRamAsync();
    }

    /// <summary>
    /// The body contains no await, so it runs synchronously on the caller's thread, which for the
    /// timer is the UI thread. Any exception is logged and the properties keep their previous
    /// values.
    /// </summary>
    internal async Task RefreshRamAsync()
    {
        try
        {
            var info = MemoryCleaner.GetInfo();
            StandbyText = info.Standby is { } sb ? Format.Bytes(sb) : Strings.NotAvailable;
            // Falls back to the Available figure when no Free value is reported.
            FreeText = info.Free is { } free ? Format.Bytes(free) : Format.Bytes(info.Available);
            UsedText = $"{Format.Gb(info.Used)}{Strings.MemoryInUsedSep}{Format.Gb(info.Total)}{Strings.MemoryInUsedSuffix}";
            // Guarded against a zero Total; for example, 8 GB used of 16 GB gives 50.
            UsedPercent = info.Total > 0 ? info.Used * 100d / info.Total : 0;
            // Stays 0 when the standby figure is unavailable.
            StandbyPercent = info.Total > 0 && info.Standby is { } sb2 ? sb2 * 100d / info.Total : 0;

            var (min, max, cur) = TimerResolutionService.Query();
            TimerCurrent = $"{cur:0.##}{Strings.TimerMsSuffix}";
            // The range is printed max~min. The requested-resolution suffix appears only while
            // TimerResolutionService.IsActive.
            TimerRange = $"{Strings.TimerRangePrefix}{max:0.##}~{min:0.##}{Strings.TimerMsSuffix}"
                         + (TimerResolutionService.IsActive
                             ? $"{Strings.TimerActiveSincePrefix}{TimerResolutionService.RequestedMs:0.##}{Strings.TimerMsSuffix}"
                             : string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warn(Strings.RamReadFailed, ex);
        }
    }

    #endregion

    #region Timer Resolution UI

    public string TimerCurrent { get => _timerCurrent; private set => Set(ref _timerCurrent, value); }
    public string TimerRange { get => _timerRange; private set => Set(ref _timerRange, value); }

    /// <summary>
    /// Three radio buttons over S.TimerMode values 0, 1 and 2; as with affinity, only a true value
    /// calls SetTimerMode.
    /// </summary>
    public bool TimerOff { get => S.TimerMode == 0; set { if (value) SetTimerMode(0); } }
    public bool Timer1 { get => S.TimerMode == 1; set { if (value) SetTimerMode(1); } }
    public bool Timer05 { get => S.TimerMode == 2; set { if (value) SetTimerMode(2); } }

    public bool TimerOnlyInGame
    {
        get => S.TimerOnlyInGame;
        set
        {
            // Applied immediately through ApplyTimerFromSettings, with no license check.
            S.TimerOnlyInGame = value;
            SettingsManager.Save();
            OnPropertyChanged(nameof(TimerOnlyInGame));
            GameBoostService.ApplyTimerFromSettings();
        }
    }

    private void SetTimerMode(int mode)
    {
        // An unchanged mode returns early, so re-clicking the current radio button gives no toast.
        // Modes 1 and 2 need the Basic tier, while mode 0 is never gated.
        if (S.TimerMode == mode) return;
        if (mode != 0 && !LicenseGate.Require(Strings.TimerResolutionLabel, Core.Licensing.LicenseTier.Basic))
        {
            OnPropertiesChanged(nameof(TimerOff), nameof(Timer1), nameof(Timer05));
            return;
        }
        // The mode is stored and saved before ApplyTimerFromSettings runs. The toast text then
        // depends on both the mode and TimerOnlyInGame.
        S.TimerMode = mode;
        SettingsManager.Save();
        GameBoostService.ApplyTimerFromSettings();
        OnPropertiesChanged(nameof(TimerOff), nameof(Timer1), nameof(Timer05));
        var msg = mode == 0
            ? Strings.TimerDetailOff
            : (mode == 1
                ? (S.TimerOnlyInGame ? Strings.TimerDetail1msGame : Strings.TimerDetail1ms)
                : (S.TimerOnlyInGame ? Strings.TimerDetail05msGame : Strings.TimerDetail05ms));
        ToastService.Info(Strings.TimerResolutionLabel, msg);
        // Refresh the live readout right away instead of waiting for the 1.5 s timer tick.
        _ = RefreshRamAsync();
    }

    #endregion

    #region Power — Ultimate Performance Plan (Pro-only)

    /// <summary>True once the user has the Ultimate Performance plan
    /// active.</summary>
    public bool IsUltimateActive
    {
        get => _isUltimateActive;
        // Raises the notification even when the value is unchanged. TogglePlanAsync relies on this
        // by assigning the field to itself, which makes a bound toggle snap back to the real
        // state.
        private set { _isUltimateActive = value; OnPropertyChanged(nameof(IsUltimateActive)); }
    }
    private bool _isUltimateActive;

    public string ActivePlanName { get => _activePlanName; private set => Set(ref _activePlanName, value); }
    private string _activePlanName = Strings.PowerPlanNameLoading;

    /// <summary>True when the device has a battery (a laptop/tablet).</summary>
    public bool HasBattery { get; } = PowerPlanManager.HasBattery();

    /// <summary>
    /// A null active plan leaves IsUltimateActive false and shows the unknown-plan name.
    /// </summary>
    private async Task RefreshPlanAsync()
    {
        var active = await PowerPlanManager.GetActiveAsync();
        IsUltimateActive = active?.Guid == PowerPlanManager.UltimatePerformanceGuid;
        ActivePlanName = IsUltimateActive
            ? Strings.PowerPlanNameUltimate
            : active?.Name ?? Strings.PowerPlanNameUnknown;
    }

    private async Task TogglePlanAsync()
    {
        // First press (moving to Ultimate) is the Pro gate; Revert stays
        // free so users aren't locked in.
        var enabling = !IsUltimateActive;
        if (enabling && !LicenseGate.Require(Strings.ProUltimatePlanTitle, Core.Licensing.LicenseTier.Basic))
        {
            IsUltimateActive = _isUltimateActive;
            return;
        }
        // Both enabling and reverting pass through SafetyGate; if it declines, the toggle is reset
        // to the current state.
        if (!await SafetyGate.EnsureAsync())
        {
            IsUltimateActive = _isUltimateActive;
            return;
        }
        // The direction is fixed by the state read on entry, and the plan is re-read afterwards
        // whatever the outcome.
        using var busy = new BusyScope(enabling ? Strings.PowerPlanApplying : Strings.PowerPlanReverting);
        var (ok, msg) = enabling
            ? await PowerPlanManager.EnableUltimateAsync()
            : await PowerPlanManager.RevertAsync();
        if (ok) ToastService.Success(enabling ? Strings.UltimateEnabledTitle : Strings.UltimateRevertedTitle, msg);
        else    ToastService.Error(Strings.ApplyFailedTitle, msg);
        await RefreshPlanAsync();
    }

    #endregion

    #region Nested Session events / process helpers

    private void OnGameStateChanged()
    {
        // BeginInvoke queues RefreshGameState on the application dispatcher, so property and
        // collection updates happen on the UI thread whichever thread raised the event. Nothing
        // happens when Application.Current is null.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshGameState));
    }

    /// <summary>
    /// The task is discarded; RefreshRamAsync logs its own failures.
    /// </summary>
    private void OnRamTick(object? sender, EventArgs e) => _ = RefreshRamAsync();

    /// <summary>
    /// Only custom rows can be removed, and detected folders are ignored. Every settings entry
    /// matching without case is dropped. The Defender exclusion itself is not touched here.
    /// </summary>
    private void RemoveCustomFolder(object? param)
    {
        var item = param as GameFolderItem;
        if (item is null || !item.IsCustom) return;
        S.CustomGameFolders.RemoveAll(f => f.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
        SettingsManager.Save();
        GameFolders.Remove(item);
    }

    #endregion

    #region Backing fields

    /// <summary>
    /// Created on first access by the ??= in the matching command properties.
    /// </summary>
    private AsyncRelayCommand? _refreshDefenderCommand;
    private AsyncRelayCommand? _excludeSelectedCommand;
    private AsyncRelayCommand? _unexcludeSelectedCommand;
    private RelayCommand? _addFolderCommand;
    private RelayCommand? _removeFolderCommand;

    /// <summary>
    /// Initial values shown before the first timer read or user input.
    /// </summary>
    private string _newGameText = string.Empty;
    private string _newSuspendText = string.Empty;
    private string _timerCurrent = Strings.DashPlaceholder;
    private string _timerRange = string.Empty;

    #endregion
}
