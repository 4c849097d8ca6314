/*
 * Polls running processes on a thread-pool timer, tracks at most one game session at a time and
 * publishes its start and end through GameStarted and GameStopped. A process counts as a game when
 * its exe name is in the known or custom list. With library detection on, it also counts when it
 * has a visible window, is not in Never and its path contains a runner name. While a session is
 * current, each scan only checks that the same process still lives and that the feature is still
 * enabled and licensed. Path checks are cached per PID and start stamp, and entries for vanished
 * PIDs are purged after every search.
 */
using System.Diagnostics;
using System.IO;
using LanriVio.Core.Licensing;
using LanriVio.Models;
namespace LanriVio.Core.Gaming;

public sealed record GameSession(int Pid, string ExeName, string Path, DateTime Started, long StartTicks);
public static class GameDetector
{
    /// <summary>
    /// Base set for GameNames; its Det_Name028 entry is the one DetectRunning accepts only with a
    /// visible window when library detection is on.
    /// </summary>
    public static readonly string[] KnownGames = [
        Strings.Det_Game000(),
        Strings.Det_Game001(),
        Strings.Det_Game002(),
        Strings.Det_Game003(),
        Strings.Det_Game004(),
        Strings.Det_Game005(),
        Strings.Det_Game006(),
        Strings.Det_Game007(),
        Strings.Det_Game008(),
        Strings.Det_Game009(),
        Strings.Det_Game010(),
        Strings.Det_Game011(),
        Strings.Det_Game012(),
        Strings.Det_Game013(),
        Strings.Det_Game014(),
        Strings.Det_Game015(),
        Strings.Det_Game016(),
        Strings.Det_Game017(),
        Strings.Det_Game018(),
        Strings.Det_Game019(),
        Strings.Det_Game020(),
        Strings.Det_Game021(),
        Strings.Det_Game022(),
        Strings.Det_Game023(),
        Strings.Det_Name028(),
        Strings.Det_Game024(),
        Strings.Det_Game025(),
        Strings.Det_Game026(),
        Strings.Det_Game027(),
        Strings.Det_Game028(),
        Strings.Det_Game029(),
        Strings.Det_Game030(),
        Strings.Det_Game031(),
        Strings.Det_Game032(),
        Strings.Det_Game033(),
        Strings.Det_Game034(),
        Strings.Det_Game035(),
        Strings.Det_Game036(),
        Strings.Det_Game037(),
        Strings.Det_Game038(),
        Strings.Det_Game039(),
        Strings.Det_Game040(),
        Strings.Det_Game041(),
        Strings.Det_Game042(),
        Strings.Det_Game043(),
        Strings.Det_Game044(),
        Strings.Det_Game045(),
        Strings.Det_Game046(),
        Strings.Det_Game047(),
        Strings.Det_Game048(),
        Strings.Det_Game049(),
        Strings.Det_Game050(),
        Strings.Det_Game051(),
        Strings.Det_Game052(),
        Strings.Det_Game053()];
    /// <summary>
    /// Matched case-insensitively as substrings anywhere in a process path by IsLibraryPath.
    /// </summary>
    private static readonly string[] RunnerNames = [
        Strings.Det_Runner000(),
        Strings.Det_Runner001(),
        Strings.Det_Runner002(),
        Strings.Det_Runner003(),
        Strings.Det_Runner004(),
        Strings.Det_Runner005(),
        Strings.Det_Runner006(),
        Strings.Det_Runner007(),
        Strings.Det_Runner008()];
    // Processus qui n'impliquent jamais un jeu (outils, lecteurs, launchers génériques).
    private static readonly HashSet<string> Never = new(StringComparer.OrdinalIgnoreCase) {
        Strings.Det_Never000(),
        Strings.Det_Never001(),
        Strings.Det_Never002(),
        Strings.Det_Never003(),
        Strings.Det_Never004(),
        Strings.Det_Never005(),
        Strings.Det_Never006(),
        Strings.Det_Never007(),
        Strings.Det_Never008(),
        Strings.Det_Never009(),
        Strings.Det_Never010(),
        Strings.Det_Never011(),
        Strings.Det_Never012(),
        Strings.Det_Never013(),
        Strings.Det_Never014(),
        Strings.Det_Never015(),
        Strings.Det_Never016(),
        Strings.Det_Never017(),
        Strings.Det_Never018(),
        Strings.Det_Never019(),
        Strings.Det_Never020(),
        Strings.Det_Never021(),
        Strings.Det_Never022(),
        Strings.Det_Never023(),
        Strings.Det_Never024(),
        Strings.Det_Never025(),
        Strings.Det_Never026(),
        Strings.Det_Never027(),
        Strings.Det_Never028(),
        Strings.Det_Never029(),
        Strings.Det_Never030(),
        Strings.Det_Never031(),
        Strings.Det_Never032(),
        Strings.Det_Never033(),
        Strings.Det_Never034(),
        Strings.Det_Never035(),
        Strings.Det_Never036(),
        Strings.Det_Never037(),
        Strings.Det_Never038(),
        Strings.Det_Never039(),
        Strings.Det_Never040()
    };
    /// <summary>
    /// Keyed by PID. The stamp is the process start time as a UTC file time, or 0 when unreadable,
    /// and an entry is reused only while the stamp matches, so a reused PID gets a fresh path
    /// lookup. It is touched only from Scan, which _scanning serialises.
    /// </summary>
    private static readonly Dictionary<int, (long stamp, bool isLibrary, string? path)> Cache = [];

    public static event Action<GameSession>? GameStarted;
    public static event Action<GameSession>? GameStopped;
    /// <summary>
    /// Set only by Scan when a game is found and cleared by EndSession.
    /// </summary>
    public static GameSession? Current { get; private set; }

    private static System.Threading.Timer? _timer;
    /// <summary>
    /// 1 while a scan runs, 0 otherwise; swapped with Interlocked so overlapping timer callbacks
    /// skip rather than run twice.
    /// </summary>
    private static int _scanning;

    public static void Start()
    {
        // First scan after 2 seconds, then every 3; a repeated Start keeps the existing timer.
        _timer ??= new System.Threading.Timer(_ => Scan(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
        Logger.Info(Strings.Det_Started());
    }
    public static void Stop()
    {
        // Stopping the timer does not end the current session; Current stays as it was.
        _timer?.Dispose(); _timer = null;
    }
    private static void Scan()
    {
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;   // jamais deux scans concurrents
        try
        {
            AppSettings s = SettingsManager.Current;
            bool active = s.GameBoosterEnabled && LicenseService.Has(LicenseTier.Basic);

            if (Current is not null)
            {
                // After ending the session the scan returns, so a new game can be picked up at the
                // earliest on the next tick.
                if (!active || !StillRunning(Current)) EndSession();
                return;
            }
            if (!active) return;
            GameSession? found = DetectRunning(s.CustomGames, s.AutoDetectLibraryGames);
            if (found is not null)
            {
                Current = found;
                Logger.Success(Strings.Det_GameDetected() + found.ExeName + Strings.Det_On() + found.Pid + Strings.Det_Paren());
                // A throwing handler is only logged; the session stays current regardless.
                try { GameStarted?.Invoke(found); } catch (Exception e) { Logger.Error(Strings.Det_HandlerError(), e); }
            }
        }
        catch (Exception ex) { Logger.Warn(Strings.Det_ScanFailed(), ex); }
        finally { Interlocked.Exchange(ref _scanning, 0); }
    }
    public static void EndSession()
    {
        GameSession? s = Current;
        if (s is null) return;
        // Cleared before GameStopped is raised, so handlers already see no current session.
        Current = null;
        Logger.Info(Strings.Det_GameEnded() + s.ExeName + Strings.Det_Session());
        try { GameStopped?.Invoke(s); } catch (Exception e) { Logger.Error(Strings.Det_StopHandlerError(), e); }
    }

    /// <summary>
    /// GetProcessById throws when the PID no longer exists, which the outer catch turns into false.
    /// </summary>
    private static bool StillRunning(GameSession s)
    {
        try
        {
            using Process p = Process.GetProcessById(s.Pid);
            // An elevated or protected game's handle cannot be queried; the PID still exists, so
            // it counts as running.
            try { if (p.HasExited) return false; } catch { }
            // Anti-PID-reuse : si l'horodatage de démarrage a changé, ce n'est plus le même processus
            try { return s.StartTicks == 0 || p.StartTime.ToFileTimeUtc() == s.StartTicks; }
            catch { return true; }   // processus élevé : StartTime illisible → on suppose vivant
        }
        catch { return false; }
    }

    private static GameSession? DetectRunning(List<string> custom, bool library)
    {
        HashSet<string> names = GameNames(custom);

        // Window enumeration is skipped entirely when library detection is off.
        HashSet<int> withWindows = library ? PidsWithVisibleWindows() : [];

        // Énumère les processus, pas les fenêtres
        Process[] procs = Process.GetProcesses();
        HashSet<int> live = [];
        GameSession? result = null;
        foreach (Process proc in procs)
        {
            using (proc)
            {
                live.Add(proc.Id);
                // The first match in enumeration order wins, whether by name or by library path;
                // later processes are visited only to collect live PIDs for the cache purge.
                if (result is not null) continue;               // 1er jeu trouvé ; on continue de relever les PIDs vivants
                string name;
                // ProcessName throws for a process that has already exited, which is skipped; the
                // extension is appended so the name compares with exe names.
                try { name = proc.ProcessName + Strings.Det_ExeExt(); } catch { continue; }

                // 1) exe de jeu connu / personnalisé
                if (names.Contains(name))
                {
                    // Runner : exige une fenêtre visible réelle (évite la détection dès le splash/launcher)
                    if (name.Equals(Strings.Det_Name028(), StringComparison.OrdinalIgnoreCase) && !withWindows.Contains(proc.Id) && library)
                        continue;
                    result = CreateSession(proc, name, ProcessBooster.GetPath(proc.Id));
                    continue;
                }

                // 2) Détection par bibliothèque : fenêtre visible et chemin sous un dossier de jeux
                if (!library || !withWindows.Contains(proc.Id) || Never.Contains(name)) continue;

                long stamp = 0;
                // An unreadable start time stays 0, so such a process keeps matching its cached
                // entry even if its PID is reused.
                try { stamp = proc.StartTime.ToFileTimeUtc(); } catch { }
                if (Cache.TryGetValue(proc.Id, out var hit) && hit.stamp == stamp)
                {
                    if (hit.isLibrary) result = CreateSession(proc, name, hit.path);
                    continue;
                }
                string? path = ProcessBooster.GetPath(proc.Id);
                bool isLibrary = IsLibraryPath(path);
                // Negative results are cached too, so a windowed non-game process is not
                // re-queried every 3 seconds.
                Cache[proc.Id] = (stamp, isLibrary, path);
                if (isLibrary) result = CreateSession(proc, name, path);
            }
        }
        // purge les PIDs disparus
        foreach (int k in Cache.Keys.Where(k => !live.Contains(k)).ToList()) Cache.Remove(k);
        return result;
    }

    /// <summary>Exe names that count as games by name: the known ones and the custom entries.</summary>
    public static HashSet<string> GameNames(List<string> custom)
    {
        // Custom entries may be full paths: "  D:\Games\foo.exe " is trimmed and reduced to
        // "foo.exe". Matching ignores case, so duplicates collapse.
        HashSet<string> names = new(KnownGames, StringComparer.OrdinalIgnoreCase);
        foreach (string c in custom)
            if (!string.IsNullOrWhiteSpace(c)) names.Add(Path.GetFileName(c.Trim()));
        return names;
    }

    /// <summary>A windowed process at this path is a library game.</summary>
    public static bool IsLibraryPath(string? path) =>
        path is not null && RunnerNames.Any(r => path.Contains(r, StringComparison.OrdinalIgnoreCase));

    private static GameSession CreateSession(Process proc, string name, string? path)
    {
        long stamp = 0;
        // Stays 0 when the start time cannot be read, which StillRunning then treats as "existence
        // only".
        try { stamp = proc.StartTime.ToFileTimeUtc(); } catch { }
        return new GameSession(proc.Id, name, path!, System.DateTime.Now, stamp);
    }
    private static HashSet<int> PidsWithVisibleWindows()
    {
        HashSet<int> set = [];
        try
        {
            NativeMethods.EnumWindows((hWnd, _) =>
            {
                // The callback returns true to keep enumerating; a PID of 0 is skipped, and
                // several visible windows of one process add it once.
                if (NativeMethods.IsWindowVisible(hWnd)) { NativeMethods.GetWindowThreadProcessId(hWnd, out int pid); if (pid != 0) set.Add(pid); }
                return true;
            }, nint.Zero);
        }
        catch { /* liste partielle acceptable */ }
        return set;
    }
}
