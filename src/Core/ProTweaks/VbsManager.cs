using System.Management;
using LanriVio.Core.Backup;
using LanriVio.Core.Tweaks;
using Microsoft.Win32;

namespace LanriVio.Core.ProTweaks;

/// <summary>Configured state (registry) against running state (Win32_DeviceGuard).</summary>
public sealed record VbsStatus(bool VbsConfigured, bool VbsRunning, bool HvciConfigured, bool HvciRunning,
    bool CredentialGuard, bool Locked)
{
    /// <summary>What is configured differs from what runs until the next start.</summary>
    public bool RestartPending => VbsConfigured != VbsRunning || HvciConfigured != HvciRunning;
}

/// <summary>
/// Virtualization-based security and memory integrity (HVCI). Changes go through BackupManager,
/// so Undo writes the original values back; they take effect after a restart.
/// </summary>
public static class VbsManager
{
    internal const string DeviceGuard = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    internal const string Hvci = DeviceGuard + @"\Scenarios\HypervisorEnforcedCodeIntegrity";
    private const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";

    private static int? Dword(string path, string name) =>
        RegistryHelper.Read("HKLM", path, name) is { Exists: true, Value: int v } ? v : null;

    public static VbsStatus GetStatus()
    {
        bool vbsRunning = false, hvciRunning = false, cgRunning = false;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard");
            foreach (var obj in searcher.Get())
                using (obj)
                {
                    // Status 2 = running; services 1 = Credential Guard, 2 = HVCI.
                    vbsRunning = Convert.ToUInt32(obj["VirtualizationBasedSecurityStatus"] ?? 0u) == 2;
                    var services = obj["SecurityServicesRunning"] as uint[] ?? [];
                    cgRunning = services.Contains(1u);
                    hvciRunning = services.Contains(2u);
                }
        }
        catch (Exception ex) { Logger.Warn("Device Guard state unreadable", ex); }

        bool hvciConfigured = Dword(Hvci, "Enabled") == 1;
        // Without its own value VBS is what Windows runs, or on because HVCI needs it.
        bool vbsConfigured = Dword(DeviceGuard, "EnableVirtualizationBasedSecurity") is { } v ? v == 1 : vbsRunning || hvciConfigured;
        bool credentialGuard = cgRunning || Dword(Lsa, "LsaCfgFlags") is 1 or 2;
        bool locked = Dword(DeviceGuard, "Locked") == 1 || Dword(Hvci, "Locked") == 1;
        return new VbsStatus(vbsConfigured, vbsRunning, hvciConfigured, hvciRunning, credentialGuard, locked);
    }

    public static void SetHvci(bool enable) =>
        BackupManager.SetValue("HKLM", Hvci, "Enabled", enable ? 1 : 0, RegistryValueKind.DWord);

    public static void SetVbs(bool enable)
    {
        BackupManager.SetValue("HKLM", DeviceGuard, "EnableVirtualizationBasedSecurity", enable ? 1 : 0, RegistryValueKind.DWord);
        // HVCI runs on VBS and would turn it back on.
        if (!enable) SetHvci(false);
    }
}
