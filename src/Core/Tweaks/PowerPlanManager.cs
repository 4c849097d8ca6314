using System.Text.RegularExpressions;
using LanriVio.Core.Backup;

namespace LanriVio.Core.Tweaks;

public sealed record PowerPlanInfo(string Guid, string Name);

/// <summary>
/// The Ultimate Performance power plan through powercfg. The plan active before the first switch is
/// kept by BackupManager, and RevertAsync makes it active again.
/// </summary>
public static partial class PowerPlanManager
{
    /// <summary>Windows' Ultimate Performance scheme; our copy of it keeps the same GUID.</summary>
    public const string UltimatePerformanceGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    private const string BalancedGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";

    // The name follows the GUID in parentheses; the words around it depend on the Windows language.
    [GeneratedRegex(@"([0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12})\s*(?:\((.*)\))?", RegexOptions.IgnoreCase)]
    private static partial Regex SchemeRegex();

    /// <summary>The first scheme named in powercfg output, or null when there is none.</summary>
    public static PowerPlanInfo? ParseScheme(string output)
    {
        var m = SchemeRegex().Match(output);
        return m.Success ? new PowerPlanInfo(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value.Trim()) : null;
    }

    internal static Task<RunResult> Powercfg(string args) =>
        ProcessRunner.RunAsync(ProcessRunner.System32("powercfg.exe"), args, 30_000);

    public static async Task<PowerPlanInfo?> GetActiveAsync()
    {
        var r = await Powercfg("/getactivescheme");
        return r.Ok ? ParseScheme(r.Output) : null;
    }

    public static async Task<bool> IsOursActiveAsync() =>
        (await GetActiveAsync())?.Guid == UltimatePerformanceGuid;

    public static bool HasBattery() =>
        !System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus
            .HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery);

    public static async Task<(bool ok, string detail)> EnableUltimateAsync()
    {
        var active = await GetActiveAsync();
        if (active?.Guid == UltimatePerformanceGuid) return (true, Strings.PowerPlanNameUltimate);
        if (active != null) BackupManager.BackupPowerPlan(active.Guid, active.Name);

        var r = await Powercfg("/setactive " + UltimatePerformanceGuid);
        if (!r.Ok)
        {
            // Hidden on most editions: a copy under the same GUID makes it selectable.
            var dup = await Powercfg($"/duplicatescheme {UltimatePerformanceGuid} {UltimatePerformanceGuid}");
            r = dup.Ok ? await Powercfg("/setactive " + UltimatePerformanceGuid) : dup;
        }
        if (!r.Ok)
        {
            Logger.Error("Ultimate Performance plan failed: " + r.Combined, null);
            return (false, r.Combined);
        }
        Logger.Success("Ultimate Performance plan active");
        return (true, Strings.PowerPlanNameUltimate);
    }

    /// <summary>Activates the plan from the backup (Balanced when none was kept) and drops the backup.</summary>
    public static async Task<(bool ok, string detail)> RevertAsync()
    {
        var saved = BackupManager.PowerPlan;
        var r = await Powercfg("/setactive " + (saved?.OriginalScheme ?? BalancedGuid));
        if (!r.Ok)
        {
            Logger.Error("Power plan revert failed: " + r.Combined, null);
            return (false, r.Combined);
        }
        BackupManager.ClearPowerPlan();
        var name = string.IsNullOrEmpty(saved?.OriginalName) ? Strings.PowerPlanNameBalanced : saved.OriginalName;
        Logger.Success("Power plan restored: " + name);
        return (true, name);
    }
}
