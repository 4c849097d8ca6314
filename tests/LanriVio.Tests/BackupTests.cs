using System.Reflection;
using LanriVio.Core;
using LanriVio.Core.Backup;
using LanriVio.Core.Tweaks;
using LanriVio.Models;

namespace LanriVio.Tests;

[Collection("DataDir")]
public sealed class BackupStoreTests : IDisposable
{
    private readonly KeptFiles _kept = new(AppPaths.BackupFile);
    private readonly string[] _before = Files();

    public BackupStoreTests()
    {
        File.Delete(AppPaths.BackupFile);
        Reload();
    }

    public void Dispose()
    {
        foreach (var f in Files().Except(_before)) File.Delete(f);
        _kept.Dispose();
        Reload();
    }

    // The backup file, its side copies and the archive.
    private static string[] Files() =>
        Directory.Exists(AppPaths.DataDir)
            ? Directory.GetFiles(AppPaths.DataDir, Path.GetFileName(AppPaths.BackupFile) + "*")
                .Concat(Directory.Exists(AppPaths.ArchiveDir) ? Directory.GetFiles(AppPaths.ArchiveDir) : []).ToArray()
            : [];

    // BackupManager reads its file once per process; this reads it again, as a new start would.
    internal static BackupConfig Reload()
    {
        var cfg = (BackupConfig)typeof(BackupManager).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        typeof(BackupManager).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, cfg);
        return cfg;
    }

    [Fact]
    public void FirstOriginalIsKeptAndSurvivesAReload()
    {
        BackupManager.BackupPowerPlan("scheme-a", "Balanced");
        BackupManager.BackupPowerPlan("scheme-b", "Ultimate");
        BackupManager.BackupDns(new DnsBackupEntry { InterfaceId = "{ID}", Servers = ["192.168.1.1"] });
        BackupManager.BackupDns(new DnsBackupEntry { InterfaceId = "{id}", Servers = ["1.1.1.1"] });

        var cfg = Reload();

        Assert.Equal("scheme-a", cfg.PowerPlan!.OriginalScheme);
        Assert.Equal(["192.168.1.1"], Assert.Single(cfg.Dns).Servers);
        Assert.Equal(2, BackupManager.ChangeCount);
    }

    [Fact]
    public void DamagedFileIsKeptAsideAndAnEmptyStoreStarts()
    {
        File.WriteAllText(AppPaths.BackupFile, "{ not json");

        var cfg = Reload();

        Assert.Equal(0, cfg.TotalCount);
        var aside = Directory.GetFiles(AppPaths.DataDir, Path.GetFileName(AppPaths.BackupFile) + ".corrupt-*");
        Assert.Contains(aside, f => File.ReadAllText(f) == "{ not json");
    }

    [Fact]
    public async Task UndoCountsAnEntryItCouldNotRestoreAndGoesOn()
    {
        // Registry writes fail off Windows, so the registry entry cannot be put back; the file can.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var original = Path.Combine(dir, "Startup", "app.lnk");
        var moved = Path.Combine(dir, "app.lnk");
        File.WriteAllText(moved, "x");
        BackupManager.BackupValue("HKCU", @"Software\LanriVioTest", "Value");
        BackupManager.AddDeletedStartupFile(new StartupFileBackupEntry { FileName = "app.lnk", OriginalPath = original, BackupPath = moved });

        var report = await UndoService.UndoAllAsync();

        Assert.Equal((1, 1), (report.Restored, report.Failed));
        Assert.Single(report.Errors);
        Assert.True(File.Exists(original));
        // The entry that failed stays for another try; the restored one is gone.
        var left = Reload();
        Assert.Single(left.Registry);
        Assert.Empty(left.DeletedStartupFiles);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task DeletedStartupFileIsKeptAsideAndUndoPutsItBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "app.lnk");
        File.WriteAllText(file, "x");
        var item = new StartupItem { Name = "app", Kind = StartupSourceKind.Folder, Hive = "HKCU", KeyPath = dir,
            ApprovedHive = "HKCU", ApprovedPath = @"Software\LanriVioTest", FilePath = file };

        StartupManager.Delete(item);

        Assert.False(File.Exists(file));
        Assert.Equal(1, BackupManager.ChangeCount);
        var report = await UndoService.UndoAllAsync();
        Assert.Equal((1, 0), (report.Restored, report.Failed));
        Assert.Equal("x", File.ReadAllText(file));
        Directory.Delete(dir, true);
    }
}
