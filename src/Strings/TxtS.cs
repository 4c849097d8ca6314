namespace LanriVio.Core.Analytics;

public static class TxtS
{
    /// <summary>
    /// These are const, so their values are compiled into callers, and changing one needs those
    /// callers rebuilt.
    /// </summary>
    public const string PerfCtrlKwHighPerfChk = "High performance";
    public const string PerfDiagCatDisk = "Disk";
    public const string PerfDiagCatDriver = "Drivers";
    public const string PerfDiagCatHealth = "System health";
    public const string PerfDiagCatMem = "Memory";
    public const string PerfDiagCatPower = "Power";
    public const string PerfDiagCatThermal = "Temperature";
    public const string UtilPerfUltimateChk = "Ultimate";
    public const string UtilPerfYouTubePowerChk = nameof(UtilPerfYouTubePowerChk); // name does not say its text
}
