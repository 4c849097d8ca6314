/*
 * Runs a fixed sequence of optimization steps and gathers their outcome into one SmartBoostReport.
 * The steps are safe tweaks, the power plan, a standby memory purge, a temp cleanup and a DNS
 * flush. Before each step it sends a status string through the caller's IProgress. Without admin
 * rights it returns at once with a single error and runs no step. After the last step it stamps
 * the run time and adds the freed amounts to the persisted settings.
 */
using LanriVio.Core.Cleaner;
using LanriVio.Core.Gaming;
using LanriVio.Core.Tweaks;
using LanriVio.Models;

namespace LanriVio.Core;

/// <summary>
/// "Smart Boost": one click to clean up and optimize.
/// It runs safe tweaks, a memory purge, the Ultimate power plan, a temp cleanup and a DNS flush.
///
/// Profile: Safe level tweaks (InSmartBoost). Aggressive tweaks
/// are not run automatically.
/// </summary>
public static class SmartBoostService
{
    /// <summary>
    /// Re-evaluated on every access, keeping only catalog entries that are marked for Smart Boost
    /// and at Safe level.
    /// </summary>
    public static IEnumerable<TweakDefinition> SafeProfile =>
        TweakCatalog.All.Where(a => a.InSmartBoost && a.Level == TweakLevel.Safe);

    public static async Task<SmartBoostReport> RunAsync(IProgress<string> progress)
    {
        var report = new SmartBoostReport();

        if (!AppPaths.IsAdmin)
        {
            report.Errors++;
            report.Lines.Add(Strings.SmartBoostNeedsAdmin);
            return report;
        }

        Logger.Info(Strings.SmartBoostStarted);

        // 1) Safe tweaks.
        foreach (var tweak in SafeProfile)
        {
            progress.Report(Strings.ProgTweakPrefix + tweak.Title + Strings.ProgTweakSuffix);
            // Tweaks already in place are counted separately and skipped, so a repeat run neither
            // reapplies them nor adds report lines for them.
            bool already = await Task.Run(() => TweakEngine.IsApplied(tweak));
            if (already)
            {
                report.TweaksAlready++;
                continue;
            }
            TweakResult r = await Task.Run(() => TweakEngine.Apply(tweak));
            if (r.Success)
            {
                report.TweaksApplied++;
                report.Lines.Add(Strings.SmartBoostLineApplied + tweak.Title);
                // One applied tweak needing a restart is enough to set the flag, and nothing in
                // the run clears it again.
                if (tweak.RequiresRestart) report.NeedsRestart = true;
            }
            else
            {
                report.Errors++;
                report.Lines.Add(Strings.SmartBoostLineTweakErr + tweak.Title + Strings.SmartBoostLineDash + r.FirstError);
            }
        }

        // 2) Ultimate Performance power plan.
        progress.Report(Strings.ProgPowerPlan);
        // On battery machines the plan is left unchanged and counted neither as set nor as an
        // error.
        if (PowerPlanManager.HasBattery())
        {
            report.PowerPlanSkippedBattery = true;
            report.Lines.Add(Strings.SmartBoostLineSkipBattery);
        }
        else if (await PowerPlanManager.IsOursActiveAsync())
        {
            report.PowerPlanSet = true;
        }
        else
        {
            var u = await PowerPlanManager.EnableUltimateAsync();
            report.PowerPlanSet = u.ok;
            report.Lines.Add(u.ok ? Strings.SmartBoostLinePowerOk : Strings.SmartBoostLinePowerErr + u.detail);
            if (!u.ok) report.Errors++;
        }

        // 3) Standby list purge.
        progress.Report(Strings.ProgPurgeMemory);
        var purge = await Task.Run(() => MemoryCleaner.PurgeStandby(Strings.SmartBoostPurgeCaller));
        // A failed purge adds no line and no error, and RamFreedMb keeps its default.
        if (purge.ok)
        {
            report.RamFreedMb = purge.freedMb;
            report.Lines.Add(Strings.SmartBoostLinePurge + purge.freedMb.ToString("F0") + Strings.SmartBoostMbTelemetry);
        }

        // 4) Quick temp cleanup.
        progress.Report(Strings.ProgCleanTemp);
        var clean = await DeepCleaner.QuickCleanTempAsync();
        report.DiskFreedBytes = clean.FreedBytes;
        report.Lines.Add(Strings.SmartBoostLineTemp + Format.Bytes(clean.FreedBytes) + Strings.SmartBoostLineTempClosingParen);

        // 5) DNS flush.
        progress.Report(Strings.ProgDnsFlush);
        NetworkOptimizer.FlushDns();
        report.Lines.Add(Strings.SmartBoostLineDnsFlush);

        var s = SettingsManager.Current;
        s.LastSmartBoost = DateTime.Now;
        // Bytes are turned into megabytes so both amounts add into one total, for example
        // 524288000 / 1024 / 1024 = 500 MB.
        s.TotalFreedMb += report.RamFreedMb + report.DiskFreedBytes / 1024.0 / 1024.0;
        SettingsManager.Save();

        Logger.Success($"{Strings.SmartBoostDonePrefix}{report.TweaksApplied}{Strings.SmartBoostDoneAlready}{report.TweaksAlready}{Strings.SmartBoostDoneErrors}{report.Errors}{Strings.SmartBoostDoneSuffix}");
        return report;
    }
}
