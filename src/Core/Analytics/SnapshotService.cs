/*
 * Captures memory, process, service, startup, tweak, timer, ping, boot-time and power-plan figures
 * into one snapshot and can append it to a JSON list in the data directory. Captures run one at a
 * time, so their load, append and save of the file never interleave. Load returns an empty list
 * when the file is missing, unreadable or deserializes to null. EnsureBaselineAsync captures only
 * while that list is empty, which makes the first stored entry the baseline.
 */
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using LanriVio.Core.Gaming;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using Newtonsoft.Json;

namespace LanriVio.Core.Analytics;

/// <summary>Point-in-time performance capture used for before/after comparisons.</summary>
public static partial class SnapshotService
{
    /// <summary>
    /// One permit, so a second CaptureAsync waits; Load, Save and Reset do not take it themselves.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    private static string FilePath => Path.Combine(AppPaths.DataDir, "snapshots.json");

    public static List<PerfSnapshot> Load()
    {
        try { if (File.Exists(FilePath)) return JsonConvert.DeserializeObject<List<PerfSnapshot>>(File.ReadAllText(FilePath)) ?? []; }
        catch (Exception ex) { Logger.Warn("snapshot load", ex); }
        return [];
    }

    private static void Save(List<PerfSnapshot> items)
    {
        try
        {
            AppPaths.Ensure();
            // The baseline (the first entry) and the newest twenty-nine are written. Those between
            // are dropped on each save, so the file never holds more than thirty.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(items.Count > 30 ? items.Take(1).Concat(items.TakeLast(29)) : items, Formatting.Indented));
        }
        catch (Exception ex) { Logger.Warn("snapshot save", ex); }
    }

    /// <summary>True once a baseline exists for before/after comparisons.</summary>
    public static bool HasBaseline => Load().Count > 0;

    public static async Task<PerfSnapshot> CaptureAsync(string label, bool store = true)
    {
        await _lock.WaitAsync();
        try
        {
            var snap = new PerfSnapshot { Label = label };

            var mem = MemoryCleaner.GetInfo();
            // Bytes to MB: 8589934592 / 1048576 = 8192. A null standby figure becomes 0.
            snap.RamUsedMb = mem.Used / 1048576.0;
            snap.RamTotalMb = mem.Total / 1048576.0;
            snap.StandbyMb = (mem.Standby ?? 0) / 1048576.0;

            // The blocking enumerations run on the thread pool, each in its own try, so a failing
            // probe leaves only its field unset.
            await Task.Run(() =>
            {
                try
                {
                    var procs = System.Diagnostics.Process.GetProcesses();
                    snap.Processes = procs.Length;
                    foreach (var p in procs) p.Dispose();
                }
                catch { }
                // The finally disposes each controller even when reading Status throws; that
                // exception then reaches the outer catch.
                try { snap.ServicesRunning = ServiceController.GetServices().Count(s => { try { return s.Status == ServiceControllerStatus.Running; } finally { s.Dispose(); } }); }
                catch { }
                try { snap.StartupEnabled = StartupManager.GetAll().Count(i => i.Enabled); } catch { }
                try { snap.TweaksActive = TweakCatalog.All.Count(TweakEngine.IsApplied); } catch { }
            });

            snap.TimerMs = TimerResolutionService.Query().CurrentMs;
            snap.PingMs = await NetworkOptimizer.PingAsync(AppConstants.PingTargets[0], 5);
            snap.BootSeconds = await GetBootSecondsAsync();
            snap.PowerPlan = (await PowerPlanManager.GetActiveAsync())?.Name ?? Strings.Unknown;

            // With store false the snapshot is returned without reading or writing the file.
            if (store)
            {
                var all = Load();
                all.Add(snap);
                Save(all);
                Logger.Info(Strings.BeforeAfter + label);
            }
            return snap;
        }
        finally
        {
            _lock.Release();
        }
    }

    public static async Task EnsureBaselineAsync()
    {
        // HasBaseline reads and parses the whole file. A failed capture is logged rather than
        // thrown.
        if (HasBaseline) return;
        try { await CaptureAsync(Strings.BaselineBefore); }
        catch (Exception ex) { Logger.Warn("baseline", ex); }
    }

    public static void Reset()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    private static async Task<double?> GetBootSecondsAsync()
    {
        // Asks for only the newest event with ID 100 (/c:1 with /rd:true), as XML.
        var r = await ProcessRunner.RunAsync(ProcessRunner.System32("wevtutil.exe"),
            "qe Microsoft-Windows-Diagnostics-Performance/Operational /q:\"*[System[EventID=100]]\" /c:1 /rd:true /f:xml", 20000);
        var m = BootRegex().Match(r.Output);
        // A BootTime of 23500 ms gives 23.5 seconds; no match or unparseable digits give null.
        return m.Success && long.TryParse(m.Groups[1].Value, out var ms) ? ms / 1000.0 : null;
    }

    /// <summary>
    /// Captures the digits in the BootTime element from the wevtutil XML output. The match ignores
    /// case, so the element name may be in any case.
    /// </summary>
    [GeneratedRegex(@"Name='BootTime'>(\d+)<", RegexOptions.IgnoreCase)]
    private static partial Regex BootRegex();
}
