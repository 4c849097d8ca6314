/*
 * Holds one set of system metrics as plain settable properties; Time defaults to the creation
 * moment and the text fields default to "-".
 */
namespace LanriVio.Core.Analytics;

/// <summary>
/// System-Kennzahlen eines Analytics-Snapshots.
/// </summary>
public sealed class PerfSnapshot
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string Label { get; set; } = "-";
    public double RamUsedMb { get; set; }
    public double RamTotalMb { get; set; }
    public double StandbyMb { get; set; }
    public int Processes { get; set; }
    public int ServicesRunning { get; set; }
    public int StartupEnabled { get; set; }
    public int TweaksActive { get; set; }
    public double TimerMs { get; set; }
    /// <summary>
    /// Ping and boot time are nullable, so a snapshot can leave them unset instead of zero.
    /// </summary>
    public double? PingMs { get; set; }
    public double? BootSeconds { get; set; }
    public string PowerPlan { get; set; } = "-";
}
