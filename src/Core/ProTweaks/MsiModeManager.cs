using LanriVio.Core.Backup;
using LanriVio.Core.Tweaks;
using Microsoft.Win32;

namespace LanriVio.Core.ProTweaks;

/// <summary>One PCI device with its interrupt settings, as the latency page shows it.</summary>
public sealed class PciDevice : UI.ViewModels.ObservableObject
{
    private int _msiValue, _priority;
    private bool _busy;

    public required string Name { get; init; }
    /// <summary>Instance key under HKLM\SYSTEM\CurrentControlSet\Enum\PCI.</summary>
    public required string KeyPath { get; init; }
    /// <summary>GPU, USB and audio controllers: safe to switch to MSI and high priority.</summary>
    public bool Recommended { get; init; }

    /// <summary>MSISupported: 1 MSI, 0 line-based (also when the value is missing).</summary>
    public int MsiValue
    {
        get => _msiValue;
        set { if (Set(ref _msiValue, value)) OnPropertyChanged(nameof(MsiOn)); }
    }
    public bool MsiOn => MsiValue == 1;

    /// <summary>DevicePriority: 0 undefined, 1 low, 2 normal, 3 high.</summary>
    public int Priority
    {
        get => _priority;
        set { if (Set(ref _priority, value)) OnPropertyChanged(nameof(HighPriority)); }
    }
    public bool HighPriority => Priority == 3;

    public bool Busy { get => _busy; set => Set(ref _busy, value); }
}

/// <summary>
/// MSI mode and interrupt priority of PCI devices, in their "Interrupt Management" registry keys.
/// Every write goes through BackupManager, so undo restores the drivers' own values. Windows reads
/// these keys when it starts the device, so changes take effect after a restart.
/// </summary>
public static class MsiModeManager
{
    private const string Hklm = "HKLM";
    private const string PciRoot = @"SYSTEM\CurrentControlSet\Enum\PCI";
    private const string Interrupts = @"\Device Parameters\Interrupt Management";
    private const string MsiKey = Interrupts + @"\MessageSignaledInterruptProperties";
    private const string AffinityKey = Interrupts + @"\Affinity Policy";
    private const string MsiSupported = "MSISupported";
    private const string DevicePriority = "DevicePriority";
    private static readonly string[] RecommendedClasses = ["Display", "USB", "MEDIA"];

    /// <summary>Present PCI devices whose driver has an Interrupt Management key.</summary>
    public static List<PciDevice> Scan()
    {
        var list = new List<PciDevice>();
        try
        {
            using var hive = RegistryHelper.BaseKey(Hklm);
            using var pci = hive.OpenSubKey(PciRoot);
            foreach (var dev in pci?.GetSubKeyNames() ?? [])
            {
                using var devKey = pci!.OpenSubKey(dev);
                foreach (var inst in devKey?.GetSubKeyNames() ?? [])
                {
                    string path = $@"{PciRoot}\{dev}\{inst}";
                    // Only present devices have the volatile Control key.
                    if (!RegistryHelper.KeyExists(Hklm, path + Interrupts) || !RegistryHelper.KeyExists(Hklm, path + @"\Control")) continue;
                    string cls = Convert.ToString(RegistryHelper.Read(Hklm, path, "Class").Value) ?? "";
                    list.Add(new PciDevice
                    {
                        Name = DisplayName(Convert.ToString(RegistryHelper.Read(Hklm, path, "FriendlyName").Value)
                                           ?? Convert.ToString(RegistryHelper.Read(Hklm, path, "DeviceDesc").Value) ?? dev),
                        KeyPath = path,
                        Recommended = RecommendedClasses.Contains(cls, StringComparer.OrdinalIgnoreCase),
                        MsiValue = ReadInt(path + MsiKey, MsiSupported),
                        Priority = ReadInt(path + AffinityKey, DevicePriority),
                    });
                }
            }
        }
        catch (Exception ex) { Logger.Warn("PCI device scan failed", ex); }
        return list.OrderByDescending(d => d.Recommended).ThenBy(d => d.Name).ToList();
    }

    /// <summary>Driver descriptions come as "@oem.inf,%key%;Text": the text after the last ';' is shown.</summary>
    private static string DisplayName(string desc) => desc[(desc.LastIndexOf(';') + 1)..];

    private static int ReadInt(string path, string name) =>
        RegistryHelper.Read(Hklm, path, name).Value is int v ? v : 0;

    /// <summary>
    /// On writes MSISupported 1; off restores the value from before the app changed it, or writes
    /// 0 (line-based) when the app never changed it.
    /// </summary>
    public static void SetMsi(PciDevice d, bool on)
    {
        string path = d.KeyPath + MsiKey;
        if (on) BackupManager.SetValue(Hklm, path, MsiSupported, 1, RegistryValueKind.DWord);
        else if (!BackupManager.RestoreValue(Hklm, path, MsiSupported))
            BackupManager.SetValue(Hklm, path, MsiSupported, 0, RegistryValueKind.DWord);
        Logger.Info($"MSI mode {(on ? "on" : "off")}: {d.Name}");
        d.MsiValue = ReadInt(path, MsiSupported);
    }

    /// <summary>High writes DevicePriority 3; normal restores the earlier value or removes it.</summary>
    public static void SetHighPriority(PciDevice d, bool high)
    {
        string path = d.KeyPath + AffinityKey;
        if (high) BackupManager.SetValue(Hklm, path, DevicePriority, 3, RegistryValueKind.DWord);
        else if (!BackupManager.RestoreValue(Hklm, path, DevicePriority))
            RegistryHelper.Delete(Hklm, path, DevicePriority);
        Logger.Info($"Interrupt priority {(high ? "high" : "normal")}: {d.Name}");
        d.Priority = ReadInt(path, DevicePriority);
    }
}
