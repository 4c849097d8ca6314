namespace LanriVio.Core;

/// <summary>What one Smart Boost run did, for the summary dialog.</summary>
public sealed class SmartBoostReport
{
    public int TweaksApplied { get; set; }
    public int TweaksAlready { get; set; }
    public int Errors { get; set; }
    public bool NeedsRestart { get; set; }
    public bool PowerPlanSet { get; set; }
    public bool PowerPlanSkippedBattery { get; set; }
    public double RamFreedMb { get; set; }
    public long DiskFreedBytes { get; set; }
    public List<string> Lines { get; } = new();
}
