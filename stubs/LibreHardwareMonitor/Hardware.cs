// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), a device library that is not
// served here: only the members HardwareMonitor calls. It reads no device, so Computer.Hardware is
// empty and HardwareMonitor falls back as it does when no sensor answers (CPU temperature from WMI
// ACPI, GPU name from PnP).
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature, Clock, Load, SmallData }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = [];

    public void Open() { }
    public void Close() { }
}
