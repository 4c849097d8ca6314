using LanriVio.Core.Cleaner;
using LanriVio.Core.Gaming;
using LanriVio.Core.Hardware;
using LanriVio.Core.ProTweaks;
using LanriVio.Core.Tweaks;
using LanriVio.Models;

namespace LanriVio.Core;

/// <summary>
/// Auto-tweaks: measures the machine once (SystemProfile), recommends the catalog tweaks that suit
/// it and are not applied yet, and applies the ones the user keeps selected.
/// </summary>
public static class AutoTweaksEngine
{
    public static Task<(SystemProfile Profile, List<Recommendation> Found)> AnalyzeAsync() => Task.Run(async () =>
    {
        SystemProfile p = await ReadProfileAsync();
        return (p, Recommend(p, TweakEngine.IsApplied));
    });

    /// <summary>
    /// Every Safe Smart Boost tweak, the input and network tweaks, and those the hardware calls
    /// for: GPU scheduling on NVIDIA/AMD, the global timer on Windows 11, VBS/HVCI off where memory
    /// integrity is on (not preselected: it lowers protection). Applied ones are left out.
    /// </summary>
    public static List<Recommendation> Recommend(SystemProfile p, Func<TweakDefinition, bool> isApplied)
    {
        var picks = SmartBoostService.SafeProfile
            .Select(t => (t.Id, Kind: KindOf(t.Category), Reason: "Safe on every PC", Impact: "Low")).ToList();
        picks.Add((TweakCatalog.MouseAcceleration, RecKind.Game, "Raw mouse movement for aiming", "Medium"));
        picks.Add((TweakCatalog.NagleAlgorithm, RecKind.Network, "Smaller delay for game packets", "Medium"));
        picks.Add((TweakCatalog.FullscreenOptim, RecKind.Game, "Fullscreen games skip the compositor", "Medium"));
        if (p.GpuVendor is "NVIDIA" or "AMD")
            picks.Add((TweakCatalog.GpuHwScheduling, RecKind.Game, p.Gpu + " supports hardware scheduling", "Medium"));
        if (p.Win11)
            picks.Add((TweakCatalog.GlobalTimerResolution, RecKind.Windows, "Windows 11 keeps timer requests per program", "Medium"));
        if (p.Hvci)
            picks.Add((TweakCatalog.VbsHvci, RecKind.Security, "Memory integrity is on and costs frame time", "High"));

        return picks.Select(x => (x, Def: TweakCatalog.Get(x.Id))).Where(d => !isApplied(d.Def))
            .Select(d => new Recommendation
            {
                Title = d.Def.Title, Reason = d.x.Reason, Kind = d.x.Kind, Arg = d.x.Id, Impact = d.x.Impact,
                Selected = d.x.Kind != RecKind.Security,
            }).ToList();
    }

    private static RecKind KindOf(TweakCategory c) => c switch
    {
        TweakCategory.Gaming => RecKind.Game,
        TweakCategory.Network => RecKind.Network,
        TweakCategory.Privacy => RecKind.Telemetry,
        _ => RecKind.Windows,
    };

    /// <summary>
    /// Applies the chosen tweaks one by one and marks each applied one Done. Returns how many
    /// applied, how many failed, and whether an applied one needs a restart.
    /// </summary>
    public static async Task<(int ok, int failed, bool reboot)> ApplyAsync(IEnumerable<Recommendation> chosen, IProgress<string> progress)
    {
        int ok = 0, failed = 0;
        bool reboot = false;
        foreach (Recommendation r in chosen)
        {
            if (r.Arg is null) continue;
            TweakDefinition t = TweakCatalog.Get(r.Arg);
            progress.Report(t.Title);
            TweakResult res = await Task.Run(() => TweakEngine.Apply(t));
            if (res.Success) { ok++; reboot |= t.RequiresRestart; r.Done = true; }
            else failed++;
        }
        return (ok, failed, reboot);
    }

    /// <summary>CPU and GPU names come from the hardware monitor (started with the app), SSDs from the drive list.</summary>
    private static async Task<SystemProfile> ReadProfileAsync()
    {
        var hw = HardwareMonitor.Instance;
        string gpu = hw.GpuName;
        string vendor = gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA"
            : gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "AMD"
            : gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : "";
        bool laptop = false;
        try { laptop = PowerPlanManager.HasBattery(); } catch { }
        return new SystemProfile(
            laptop, hw.CpuName, gpu, vendor,
            MemoryCleaner.GetInfo().Total / 1073741824.0,
            (await SsdOptimizer.GetDrivesAsync()).Any(d => d.IsSsd),
            CpuTopology.HasSmt,
            VbsManager.GetStatus().HvciConfigured,
            Environment.OSVersion.Version.Build >= 22000);
    }
}
