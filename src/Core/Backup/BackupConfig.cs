using Newtonsoft.Json;

namespace LanriVio.Core.Backup;

/// <summary>Everything BackupManager keeps on disk: the first-seen original of each changed setting.</summary>
public sealed class BackupConfig
{
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<RegistryBackupEntry> Registry { get; set; } = new();
    public List<ServiceBackupEntry> Services { get; set; } = new();
    public PowerPlanBackup? PowerPlan { get; set; }
    public List<PowerSettingBackup> PowerSettings { get; set; } = new();
    public List<DnsBackupEntry> Dns { get; set; } = new();
    public List<StartupFileBackupEntry> DeletedStartupFiles { get; set; } = new();
    /// <summary>Folders this app added to the Defender exclusions.</summary>
    public List<string> DefenderExclusions { get; set; } = new();

    [JsonIgnore]
    public int TotalCount => Registry.Count + Services.Count + (PowerPlan != null ? 1 : 0) + PowerSettings.Count
                             + Dns.Count + DeletedStartupFiles.Count + DefenderExclusions.Count;
}

/// <summary>A registry value as it was; Existed false means restoring deletes it.</summary>
public sealed class RegistryBackupEntry
{
    public string Hive { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Existed { get; set; }
    /// <summary>RegistryValueKind name.</summary>
    public string? Kind { get; set; }
    /// <summary>Numbers as text, binary as Base64.</summary>
    public string? Data { get; set; }
    public List<string>? MultiData { get; set; }

    public bool Matches(string hive, string path, string name) =>
        Hive.Equals(hive, StringComparison.OrdinalIgnoreCase)
        && Path.Equals(path, StringComparison.OrdinalIgnoreCase)
        && Name.Equals(name, StringComparison.OrdinalIgnoreCase);
}

public sealed class ServiceBackupEntry
{
    public string Name { get; set; } = "";
    public bool WasRunning { get; set; }
}

/// <summary>The power scheme that was active before ours.</summary>
public sealed class PowerPlanBackup
{
    public string OriginalScheme { get; set; } = "";
    public string OriginalName { get; set; } = "";
}

/// <summary>One powercfg setting of one scheme, with its AC and DC indexes.</summary>
public sealed class PowerSettingBackup
{
    public string Scheme { get; set; } = "";
    public string SubGroup { get; set; } = "";
    public string Setting { get; set; } = "";
    public uint Ac { get; set; }
    public uint Dc { get; set; }
}

/// <summary>DNS servers of one interface; an empty list means they came from DHCP.</summary>
public sealed class DnsBackupEntry
{
    public string InterfaceId { get; set; } = "";
    public string InterfaceName { get; set; } = "";
    public List<string> Servers { get; set; } = new();
}

/// <summary>A startup-folder file moved aside before it was deleted.</summary>
public sealed class StartupFileBackupEntry
{
    public string FileName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
}

public sealed class UndoReport
{
    public int Restored { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; } = new();
}
