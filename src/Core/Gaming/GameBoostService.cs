/*
 * Applies boosts when GameDetector reports a game start and undoes them when it reports the end.
 * Initialize subscribes to both events before starting the detector, so the first detected session
 * is already handled. OnStart runs settings-gated steps (process boost, physical-core affinity,
 * timer resolution, standby purge, background suspension) and records a text label per outcome in
 * a list guarded by _lock. OnStop resumes suspended processes, reapplies the timer for the
 * not-in-game state and clears that list. Each of these changes ends by raising StateChanged.
 */
using LanriVio.Core.Licensing;
using LanriVio.Core.ProTweaks;
using LanriVio.Models;
namespace LanriVio.Core.Gaming;
public static class GameBoostService
{
    public static event Action? StateChanged;
    private static readonly List<string> _active = [];
    private static readonly object _lock = new();
    /// <summary>
    /// Returns the live list without taking _lock; callers on other threads should use
    /// SnapshotActions for a consistent copy.
    /// </summary>
    public static List<string> ActiveActions { get => _active; }
    public static void Initialize()
    {
        GameDetector.GameStarted += OnStart;
        GameDetector.GameStopped += OnStop;
        ApplyTimerFromSettings();
        GameDetector.Start();
    }
    public static void ApplyTimerFromSettings()
    {
        AppSettings s = SettingsManager.Current;
        // Without Basic the timer mode is forced to 0, whatever the settings hold.
        TimerResolutionService.ApplyMode(LicenseService.Has(LicenseTier.Basic) ? s.TimerMode : 0,
            s.TimerOnlyInGame, GameDetector.Current is not null);
        RaiseChanged();
    }
    public static void OnLicenseChanged()
    {
        // Ending the session raises GameStopped, so OnStop undoes the boosts before the timer is
        // reapplied for the new licence state.
        if (!LicenseService.IsActive) GameDetector.EndSession();
        ApplyTimerFromSettings();
    }
    private static void OnStart(GameSession session)
    {
        AppSettings s = SettingsManager.Current;
        List<string> actions = [];
        // Without an active licence the new session is ended at once, which runs OnStop through
        // GameStopped, so no boost is applied and the list is cleared.
        if (!LicenseService.IsActive) { GameDetector.EndSession(); return; }

        (bool high, bool ioHigh) = ProcessBooster.BoostProcess(session.Pid);
        if (high) actions.Add(Strings.Game_BoostHigh());
        if (ioHigh) actions.Add(Strings.Game_BoostFso());
        // Each part of the boost that succeeded adds its own label; the failure label appears only
        // when both parts failed.
        if (!high && !ioHigh) actions.Add(Strings.Game_BoostFailed());

        // Affinity is changed only in mode 1 and only on a CPU with SMT; the label reports how
        // many physical cores the game was limited to.
        if (s.GameAffinityMode == 1 && CpuTopology.HasSmt)
        {
            if (CpuTopology.ApplyPhysicalOnly(session.Pid)) actions.Add($"{Strings.Game_PhysAffinityPrefix()}{CpuTopology.PhysicalCount}{Strings.Game_PhysAffinitySuffix()}");
            else actions.Add(Strings.Game_PhysAffinityFailed());
        }

        if (s.TimerMode != 0)
        {
            // Passing inGame true lets a games-only timer mode take effect now; a label is added
            // only if the service then reports itself active.
            TimerResolutionService.ApplyMode(s.TimerMode, s.TimerOnlyInGame, true);
            if (TimerResolutionService.IsActive) actions.Add($"{Strings.Game_TimerPrefix()}{TimerResolutionService.RequestedMs.ToString(Strings.Format_Number1())}{Strings.Game_TimerSuffix()}");
        }

        if (s.PurgeRamOnGameStart)
        {
            (bool purged, double mb, _) = MemoryCleaner.PurgeStandby(Strings.Game_PurgeStandby());
            if (purged) actions.Add($"{Strings.Game_PurgePrefix()}{mb.ToString(Strings.Format_Number0())}{Strings.Game_PurgeSuffix()}");
        }

        if (s.SuspendBackgroundEnabled && s.SuspendList.Count > 0)
        {
            // The game's own PID is passed so it is never suspended; n is the number of processes
            // suspended.
            int n = ProcessSuspender.SuspendByNames(s.SuspendList, session.Pid);
            if (n > 0) actions.Add($"{n}{Strings.Game_SuspendedSuffix()}");
        }

        // The list is replaced in one locked step so SnapshotActions never sees a half-filled
        // list.
        lock (_lock) { _active.Clear(); _active.AddRange(actions); }
        Logger.Success(Strings.Game_StartLog() + session.ExeName + Strings.Game_DetectedSep() + string.Join(Strings.Game_BoostJoin(), actions));
        RaiseChanged();
    }

    private static void OnStop(GameSession session)
    {
        ProcessSuspender.ResumeAll();
        AppSettings s = SettingsManager.Current;
        // inGame false switches off a mode limited to games while keeping an always-on mode.
        TimerResolutionService.ApplyMode(s.TimerMode, s.TimerOnlyInGame, false);
        lock (_lock) { _active.Clear(); }
        RaiseChanged();
    }

    public static List<string> SnapshotActions() { lock (_lock) return [.. _active]; }

    /// <summary>Arrêt propre : aucun processus laissé suspendu, périodes restaurées.</summary>
    public static void Shutdown()
    {
        // Each step has its own try so one failure does not skip the rest; the detector is stopped
        // first so no new session starts while processes are resumed and the timer released.
        try { GameDetector.Stop(); } catch { }
        try { ProcessSuspender.ResumeAll(); } catch { }
        try { TimerResolutionService.Release(); } catch { }
    }
    public static void NotifyStateChanged() => RaiseChanged();

    /// <summary>
    /// Subscriber exceptions are swallowed so a failing handler cannot break detection or boost
    /// code.
    /// </summary>
    private static void RaiseChanged()
    { try { StateChanged?.Invoke(); } catch { } }
}
