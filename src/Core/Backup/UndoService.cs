/*
 * Reverses recorded optimizations in a fixed order: DNS, power plan, individual power settings,
 * Defender exclusions, registry values, service start types and running state, mouse settings, and
 * then deleted startup files. Each success adds to the report's Restored count; each failure
 * increments Failed and usually adds an error line, so one failure does not stop later stages.
 * Restored registry entries and startup files are dropped from BackupManager one at a time. At the
 * end, whatever backup remains is archived and reset, and the report is returned. Progress text
 * goes to the optional IProgress before each stage.
 */
using System.Text.RegularExpressions;
using LanriVio.Models;
using Newtonsoft.Json;
using LanriVio.Core.ProTweaks;
using LanriVio.Core.Tweaks;
using LanriVio.Core.Gaming;

namespace LanriVio.Core.Backup;

/// <summary>
/// Alınmış orijinal değerlere göre TÜM optimizasyonları geri alır.
/// </summary>
public static partial class UndoService
{
    /// <summary>
    /// Matches only a key directly under SYSTEM\CurrentControlSet\Services, ignoring case, and
    /// captures the service name. For example, SYSTEM\CurrentControlSet\Services\Spooler captures
    /// Spooler, but a subkey such as ...\Spooler\Parameters fails because of the end anchor and
    /// because the group excludes backslashes.
    /// </summary>
    [GeneratedRegex(@"^SYSTEM\\CurrentControlSet\\Services\\([^\\]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ServiceKeyRegex();

    /// <summary>Kaydedilmiş tüm değerleri geri yükler.</summary>
    public static async Task<UndoReport> UndoAllAsync(IProgress<string>? progress = null)
    {
        // Every stage below iterates this one backup object, which is obtained once at the start.
        var backup = BackupManager.SnapshotConfigForCapture();
        var report = new UndoReport();

        Logger.Info(c.lj.ggq() + backup.TotalCount + c.lj.ggr());

        if (backup.Dns.Count > 0)
        {
            progress?.Report(c.lj.ggs());
            // DNS is reset to the default provider rather than to saved addresses. On success
            // every recorded DNS entry counts as restored; on failure only one failure is counted.
            var (dnsOk, dnsMessage) = await NetworkOptimizer.SetDnsAsync(DnsProvider.Default);
            if (dnsOk) report.Restored += backup.Dns.Count;
            else { report.Failed++; report.Errors.Add(c.lj.ggt() + dnsMessage); }
        }

        if (backup.PowerPlan != null)
        {
            progress?.Report(c.lj.ggu());
            // The plan is reverted without passing the backed-up value, and it counts as a single
            // item.
            var (planOk, planMessage) = await PowerPlanManager.RevertAsync();
            if (planOk) report.Restored++;
            else { report.Failed++; report.Errors.Add(c.lj.ggv() + planMessage); }
        }

        foreach (var powerSetting in backup.PowerSettings)
        {
            progress?.Report(c.lj.ggw());
            // Each power setting is restored and counted on its own, so one bad entry does not
            // block the others.
            if (await CoreParkingManager.RestoreEntryAsync(powerSetting)) report.Restored++;
            else
            {
                report.Failed++;
                report.Errors.Add(c.lj.ggx() + powerSetting.Setting + c.lj.ggy());
            }
        }

        if (backup.DefenderExclusions.Count > 0)
        {
            progress?.Report(c.lj.ggz());
            // All exclusions are removed in one call and counted together, the same way as DNS.
            var (defenderOk, defenderMessage) = await DefenderExclusionManager.RemoveAsync(backup.DefenderExclusions);
            if (defenderOk) report.Restored += backup.DefenderExclusions.Count;
            else { report.Failed++; report.Errors.Add(c.lj.gha() + defenderMessage); }
        }

        progress?.Report(c.lj.ghb());
        var touchedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The registry, service and mouse work runs as one thread-pool task; report and
        // touchedServices are written only inside it until it is awaited.
        await Task.Run(() =>
        {
            // Sondan başa (zincirlenmiş değişiklikler için doğru sıra)
            foreach (var entry in backup.Registry.AsEnumerable().Reverse())
            {
                // Entries are applied from last to first, so the earliest original wins. For
                // example, if a value went 1→2 (saved original 1) and then 2→3 (saved original 2),
                // it is written to 2 and then to 1.
                try
                {
                    // The value is written back, then its entry dropped; a throw from either leaves
                    // it counted as failed and the loop moves on.
                    BackupManager.ApplyRegistryEntry(entry);
                    BackupManager.DropRegistryEntry(entry);
                    report.Restored++;

                    // When a value with the compared name is restored directly under a service
                    // key, that service's name is collected for the start-type step.
                    var match = ServiceKeyRegex().Match(entry.Path);
                    if (match.Success && entry.Name.Equals(c.lj.dpf(),
                            StringComparison.OrdinalIgnoreCase))
                        touchedServices.Add(match.Groups[1].Value);
                }
                catch (Exception ex)
                {
                    report.Failed++;
                    report.Errors.Add($"{entry.Hive}{c.lj.dpc()}{entry.Path}{c.lj.dpc()}{entry.Name}{c.lj.dmz()}{ex.Message}");
                    Logger.Error($"{c.lj.ggp()}{entry.Hive}{c.lj.dpc()}{entry.Path}{c.lj.dpc()}{entry.Name}", ex);
                }
            }

            // Servis başlangıç tipleri (servis yazmaları REG üzerinden de geri alındı)
            foreach (var serviceName in touchedServices)
            {
                // The start type now in the registry is read back and applied through the service
                // API; a null read skips that service.
                var startType = ServiceHelper.GetStart(serviceName);
                if (startType != null) ServiceHelper.ChangeStartType(serviceName, startType.Value);
            }

            // TakeService is called for every backed-up service, and only those recorded as
            // running are started, with 15 passed as the wait argument.
            foreach (var service in backup.Services)
                if (BackupManager.TakeService(service.Name)?.WasRunning == true)
                    ServiceHelper.Start(service.Name, 15);

            // Fare hassasiyeti
            InputHelper.ApplyMouseFromRegistry();
        });

        // Dosyalar
        foreach (var startupFile in backup.DeletedStartupFiles)
        {
            try
            {
                // If the backup copy is gone, nothing is moved, but the entry is still dropped and
                // counted as restored.
                if (System.IO.File.Exists(startupFile.BackupPath))
                {
                    // Dizin yoksa oluştur
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(startupFile.OriginalPath)!);
                    // An existing file at the original path is never overwritten; the backup copy
                    // then stays where it is, yet the entry is still dropped.
                    if (!System.IO.File.Exists(startupFile.OriginalPath))
                        System.IO.File.Move(startupFile.BackupPath, startupFile.OriginalPath);
                }
                BackupManager.DropStartupEntry(startupFile);
                report.Restored++;
            }
            catch (Exception ex)
            {
                report.Failed++;
                report.Errors.Add(c.lj.dpw() + startupFile.FileName + c.lj.dmz() + ex.Message);
                Logger.Error(c.lj.ghc() + startupFile.FileName, ex);
            }
        }

        // The remaining backup is round-tripped through JSON and passed to ArchiveAndReset, giving
        // it a detached copy rather than the live object.
        var backupJson = JsonConvert.SerializeObject(BackupManager.SnapshotConfigForCapture(), SettingsManager.JsonSettings);
        BackupManager.ArchiveAndReset(
            JsonConvert.DeserializeObject<BackupConfig>(backupJson, SettingsManager.JsonSettings)!);

        // Success is logged only when nothing failed; otherwise a warning records both counts. The
        // report is returned in either case.
        if (report.Failed == 0)
            Logger.Success(c.lj.ghd() + report.Restored + c.lj.ghe());
        else
            Logger.Warn(c.lj.ghf() + report.Failed + c.lj.ghg() + report.Restored + c.lj.ghh(), null);

        return report;
    }
}
