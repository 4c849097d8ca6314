using LanriVio.Models;

namespace LanriVio.Core.Hardware;

/// <summary>One reading of the monitor: CPU load in percent, temperatures in °C, clock in MHz,
/// VRAM in MB; null where no sensor answered.</summary>
public sealed class HardwareSnapshot
{
    public double CpuLoad { get; init; }
    public double? CpuTemp { get; init; }
    /// <summary>True when CpuTemp comes from the WMI ACPI thermal zone rather than a CPU sensor.</summary>
    public bool CpuTempApprox { get; init; }
    public double? CpuClockMhz { get; init; }
    public double? GpuLoad { get; init; }
    public double? GpuTemp { get; init; }
    public double? VramUsedMb { get; init; }
    public double? VramTotalMb { get; init; }
    public MemoryInfo Memory { get; init; } = new(0, 0, 0, null, null, null);
}
