/*
 * Keeps one persisted record of original system state, covering registry values, services, the
 * power plan and power settings, DNS, deleted startup files and Defender exclusions, so that
 * changes can later be undone. All state lives in a single BackupConfig that is loaded once during
 * static initialisation and guarded by one lock. Each mutator changes that config, rewrites the
 * whole file, leaves the lock and then raises Changed. Backup methods keep only the first value
 * recorded for a key. Take and Restore methods remove an entry once it is used, and SetValue and
 * DeleteValue back up a value before changing the registry.
 */
using LanriVio.Models;
using LanriVio.Core.Tweaks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace LanriVio.Core.Backup;

public static class BackupManager
{
    /// <summary>
    /// Every read and write of _cfg takes this lock, including the plain property getters.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Runs during type initialisation, so a missing or unreadable file yields an empty config
    /// rather than an exception.
    /// </summary>
    private static BackupConfig _cfg = Load();

    // Event that fires whenever the backup count or content changes.
    public static event Action? Changed;

    public static int ChangeCount
    {
        get { lock (Lock) return _cfg.TotalCount; }
    }

    public static DateTime CreatedAt
    {
        get { lock (Lock) return _cfg.CreatedAt; }
    }

    public static DateTime UpdatedAt
    {
        get { lock (Lock) return _cfg.UpdatedAt; }
    }

    /// <summary>
    /// A file whose JSON is null also yields a fresh config. Only read or parse failures reach the
    /// catch block.
    /// </summary>
    private static BackupConfig Load()
    {
        try
        {
            if (File.Exists(AppPaths.BackupFile))
                return JsonConvert.DeserializeObject<BackupConfig>(File.ReadAllText(AppPaths.BackupFile), SettingsManager.JsonSettings) ?? new BackupConfig();
        }
        catch (Exception ex)
        {
            try
            {
                // The damaged file is copied aside under a timestamped name before an empty config
                // replaces it in memory, so its contents survive the next Save. A failure of this
                // copy is ignored, so logging still happens.
                File.Copy(AppPaths.BackupFile, AppPaths.BackupFile + ".corrupt-" + DateTime.Now.ToString(AppConstants.TimestampCompact), true);
            }
            catch { }
            Logger.Error(Strings.BackupManager_BackupCorrupted, ex);
        }
        return new BackupConfig();
    }

    /// <summary>
    /// Callers must hold Lock. UpdatedAt is stamped before serialising, so it is written to the
    /// file.
    /// </summary>
    private static void Save()
    {
        _cfg.UpdatedAt = DateTime.Now;

        AppPaths.Ensure();
        var tmp = AppPaths.BackupFile + ".tmp";
        // The config is written to a temporary file and then moved over the real one with
        // overwrite, so an interrupted write leaves the previous file intact instead of a partial
        // one.
        File.WriteAllText(tmp, JsonConvert.SerializeObject(_cfg, SettingsManager.JsonSettings));
        File.Move(tmp, AppPaths.BackupFile, true);
    }

    private static void Notify()
    {
        // Called after the lock is released, so handlers never run while it is held. Handler
        // exceptions are swallowed, so a failing subscriber cannot make a completed backup call
        // throw.
        try { Changed?.Invoke(); } catch { }
    }

    internal static BackupConfig SnapshotConfigForCapture()
    {
        lock (Lock)
        {
            // The JSON round trip gives the caller a deep copy, so later changes to the live
            // config do not show up in it.
            var json = JsonConvert.SerializeObject(_cfg, SettingsManager.JsonSettings);
            return JsonConvert.DeserializeObject<BackupConfig>(json, SettingsManager.JsonSettings)!;
        }
    }

    // Registry

    public static void BackupValue(string hive, string path, string name)
    {
        lock (Lock)
        {
            // The first backup wins. A value already recorded is kept unchanged and nothing is
            // saved or raised, so repeated SetValue calls preserve the value from before the first
            // change.
            if (_cfg.Registry.Any(e => e.Matches(hive, path, name))) return;

            var cur = RegistryHelper.Read(hive, path, name);
            // The entry is added even when the value did not exist, so a restore later deletes it.
            var e = new RegistryBackupEntry { Hive = hive, Path = path, Name = name, Existed = cur.Exists };
            if (cur.Exists && cur.Value != null)
            {
                e.Kind = cur.Kind.ToString();
                // Integers are stored as decimal text, strings as they are, multi-strings in
                // MultiData and bytes as Base64. For example, bytes 1,2,3 become "AQID".
                // ApplyRegistryEntry reverses this using Kind.
                switch (cur.Value)
                {
                    case int i: e.Data = i.ToString(); break;
                    case long l: e.Data = l.ToString(); break;
                    case string s: e.Data = s; break;
                    case string[] ss: e.MultiData = ss.ToList(); break;
                    case byte[] bs: e.Data = Convert.ToBase64String(bs); break;
                    default: e.Data = Convert.ToString(cur.Value); break;
                }
            }
            _cfg.Registry.Add(e);
            Save();
        }
        Notify();
    }

    public static void SetValue(string hive, string path, string name, object value, RegistryValueKind kind)
    {
        // The backup must come before the write, or the recorded original would be the new value.
        BackupValue(hive, path, name);
        RegistryHelper.Write(hive, path, name, value, kind);
    }

    public static void DeleteValue(string hive, string path, string name)
    {
        BackupValue(hive, path, name);
        RegistryHelper.Delete(hive, path, name);
    }

    public static bool HasRegistryBackup(string hive, string path, string name)
    {
        lock (Lock) return _cfg.Registry.Any(e => e.Matches(hive, path, name));
    }

    // Restores a registry value and removes its backup entry. Returns false if there
    // was no backup for this value.
    public static bool RestoreValue(string hive, string path, string name)
    {
        RegistryBackupEntry? entry;
        // The entry is looked up under the lock but applied outside it. It is removed only after
        // ApplyRegistryEntry returns, so if the registry write throws, the backup remains for
        // another attempt.
        lock (Lock)
            entry = _cfg.Registry.FirstOrDefault(e => e.Matches(hive, path, name));
        if (entry == null) return false;

        ApplyRegistryEntry(entry);

        lock (Lock)
        {
            // Removes by reference, which is the object found above.
            _cfg.Registry.Remove(entry);
            Save();
        }
        Notify();
        return true;
    }

    internal static void ApplyRegistryEntry(RegistryBackupEntry e)
    {
        // For registry entries, we can restore the exact original value. Thus, it shouldn't be backed up again.
        if (!e.Existed)
        {
            // The value did not exist originally, so restoring it means deleting it.
            RegistryHelper.Delete(e.Hive, e.Path, e.Name);
            return;
        }

        // An unparseable or missing Kind falls back to String. For example, Kind "DWord" with Data
        // "42" gives the int 42.
        if (!Enum.TryParse<RegistryValueKind>(e.Kind, out var kind))
            kind = RegistryValueKind.String;
        object val = kind switch
        {
            RegistryValueKind.DWord => int.Parse(e.Data ?? AppConstants.Zero),
            RegistryValueKind.QWord => long.Parse(e.Data ?? AppConstants.Zero),
            RegistryValueKind.MultiString => (e.MultiData ?? []).ToArray(),
            RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => Convert.FromBase64String(e.Data ?? AppConstants.Empty),
            _ => e.Data ?? AppConstants.Empty
        };
        // Write "None" and "Unknown" values back as Binary so the original bytes round trip.
        if (kind is RegistryValueKind.None or RegistryValueKind.Unknown)
            kind = RegistryValueKind.Binary;
        // Writes directly through RegistryHelper rather than SetValue, so no new backup entry is
        // created.
        RegistryHelper.Write(e.Hive, e.Path, e.Name, val, kind);
    }

    // Remove a registry backup entry without touching the registry.
    internal static void DropRegistryEntry(RegistryBackupEntry e)
    {
        lock (Lock)
        {
            // Removes every entry with the same key rather than the given object, so it also works
            // with entries from a config snapshot.
            _cfg.Registry.RemoveAll(x => x.Matches(e.Hive, e.Path, e.Name));
            Save();
        }
        Notify();
    }

    // Services

    public static void BackupService(string name, bool wasRunning)
    {
        lock (Lock)
        {
            // Names match case-insensitively, and the first recorded running state is kept.
            if (_cfg.Services.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            _cfg.Services.Add(new ServiceBackupEntry { Name = name, WasRunning = wasRunning });
            Save();
        }
        Notify();
    }

    // Returns and removes the service backup, or null if there is none.
    public static ServiceBackupEntry? TakeService(string name)
    {
        ServiceBackupEntry? e;
        lock (Lock)
        {
            e = _cfg.Services.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // When there is no match, the method returns without saving or raising Changed.
            if (e == null) return null;
            _cfg.Services.Remove(e);
            Save();
        }
        Notify();
        return e;
    }

    // Power plan

    public static PowerPlanBackup? PowerPlan
    {
        get { lock (Lock) return _cfg.PowerPlan; }
    }

    public static void BackupPowerPlan(string scheme, string name)
    {
        lock (Lock)
        {
            if (_cfg.PowerPlan != null) return; // only the first time
            _cfg.PowerPlan = new PowerPlanBackup { OriginalScheme = scheme, OriginalName = name };
            Save();
        }
        Notify();
    }

    public static void ClearPowerPlan()
    {
        lock (Lock)
        {
            // Saves and raises Changed even when no plan was stored.
            _cfg.PowerPlan = null;
            Save();
        }
        Notify();
    }

    // DNS

    public static void BackupDns(DnsBackupEntry entry)
    {
        lock (Lock)
        {
            // Entries are keyed by InterfaceId case-insensitively. A second backup for the same
            // interface is ignored.
            if (_cfg.Dns.Any(d => d.InterfaceId.Equals(entry.InterfaceId, StringComparison.OrdinalIgnoreCase))) return;
            _cfg.Dns.Add(entry);
            Save();
        }
        Notify();
    }

    public static DnsBackupEntry? TakeDns(string interfaceId)
    {
        DnsBackupEntry? e;
        lock (Lock)
        {
            e = _cfg.Dns.FirstOrDefault(d => d.InterfaceId.Equals(interfaceId, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            _cfg.Dns.Remove(e);
            Save();
        }
        Notify();
        return e;
    }

    // Deleted startup files

    public static void AddDeletedStartupFile(StartupFileBackupEntry entry)
    {
        lock (Lock)
        {
            // Unlike the other backups there is no duplicate check here. Entries are identified
            // later by BackupPath.
            _cfg.DeletedStartupFiles.Add(entry);
            Save();
        }
        Notify();
    }

    internal static void DropStartupEntry(StartupFileBackupEntry e)
    {
        lock (Lock)
        {
            // Removes every entry whose BackupPath matches case-insensitively.
            _cfg.DeletedStartupFiles.RemoveAll(x => x.BackupPath.Equals(e.BackupPath, StringComparison.OrdinalIgnoreCase));
            Save();
        }
        Notify();
    }

    // Power settings

    public static void BackupPowerSetting(PowerSettingBackup entry)
    {
        lock (Lock)
        {
            if (_cfg.PowerSettings.Any(p => SettingMatches(p, entry.Scheme, entry.SubGroup, entry.Setting))) return; // only the first touch is the original
            _cfg.PowerSettings.Add(entry);
            Save();
        }
        Notify();
    }

    public static PowerSettingBackup? TakePowerSetting(string scheme, string sub, string setting)
    {
        PowerSettingBackup? e;
        lock (Lock)
        {
            e = _cfg.PowerSettings.FirstOrDefault(p => SettingMatches(p, scheme, sub, setting));
            if (e == null) return null;
            _cfg.PowerSettings.Remove(e);
            Save();
        }
        Notify();
        return e;
    }

    public static bool HasPowerSetting(string scheme, string sub, string setting)
    {
        lock (Lock)
            return _cfg.PowerSettings.Any(p => SettingMatches(p, scheme, sub, setting));
    }

    /// <summary>
    /// All three keys compare case-insensitively.
    /// </summary>
    private static bool SettingMatches(PowerSettingBackup p, string scheme, string sub, string setting) =>
        p.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase)
        && p.SubGroup.Equals(sub, StringComparison.OrdinalIgnoreCase)
        && p.Setting.Equals(setting, StringComparison.OrdinalIgnoreCase);

    // Defender exclusions

    public static void AddDefenderExclusion(string path)
    {
        lock (Lock)
        {
            if (_cfg.DefenderExclusions.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            _cfg.DefenderExclusions.Add(path);
            Save();
        }
        Notify();
    }

    public static void RemoveDefenderExclusion(string path)
    {
        lock (Lock)
        {
            // When no path matched, nothing is saved or raised.
            if (_cfg.DefenderExclusions.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)) == 0) return;
            Save();
        }
        Notify();
    }

    public static bool IsAppDefenderExclusion(string path)
    {
        lock (Lock) return _cfg.DefenderExclusions.Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    // Reset

    internal static void ArchiveAndReset(BackupConfig priorConfig)
    {
        // Archives the current file to the archive folder under a timestamped name. A failed copy
        // is only logged, so the reset still proceeds. The given config then becomes the live
        // state, with CreatedAt set to now, so the caller should not keep changing that object.
        lock (Lock)
        {
            try
            {
                if (File.Exists(AppPaths.BackupFile))
                    File.Copy(AppPaths.BackupFile, Path.Combine(AppPaths.ArchiveDir, $"{AppConstants.BackupFileWideBase}.{DateTime.Now.ToString(AppConstants.TimestampCompact)}{AppConstants.BackupArchiveSuffix}"), true);
            }
            catch (Exception ex) { Logger.Warn(Strings.BackupManager_ArchiveFailed, ex); }
            _cfg = priorConfig;
            _cfg.CreatedAt = DateTime.Now;
            Save();
        }
        Notify();
    }
}
