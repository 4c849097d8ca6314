using LanriVio.Core;
using LanriVio.Core.Gaming;
using LanriVio.Core.Stats;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.ViewModels;
using Microsoft.Win32;

namespace LanriVio.Tests;

public sealed class GameDetectorTests
{
    [Theory]
    [InlineData("/games/Shooter/Shooter.exe", "shooter.exe", true)]   // a custom path counts by its file name
    [InlineData("  arena.EXE ", "Arena.exe", true)]
    [InlineData("arena.exe", "arena2.exe", false)]
    public void CustomEntriesCountByFileName(string custom, string running, bool game) =>
        Assert.Equal(game, GameDetector.GameNames([custom, " "]).Contains(running));

    [Fact]
    public void KnownGamesCountAndLibraryPathsNeedARunnerFolder()
    {
        Assert.Contains(GameDetector.KnownGames[0], GameDetector.GameNames([]));
        // The runner fragments are hidden strings: they stand as their placeholders here.
        Assert.True(GameDetector.IsLibraryPath("/lib/" + Strings.Det_Runner003().ToUpperInvariant() + "/game/x.exe"));
        Assert.False(GameDetector.IsLibraryPath("/usr/bin/tool.exe"));
        Assert.False(GameDetector.IsLibraryPath(null));
    }
}

public sealed class GameLibraryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private void Exe(string rel, int size)
    {
        string p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[size]);
    }

    // Detect itself needs WPF (each game gets its icon), so the folder rule is called directly.
    private string? MainExe() => (string?)typeof(GameLibrary)
        .GetMethod("FindMainCandidate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
        .Invoke(null, [_dir]);

    [Fact]
    public void TheLargestExeOutsideToolFoldersIsTheGame()
    {
        Exe("Game.exe", 100);
        Exe(@"a/b/c/Lvl3.exe", 400);
        Exe(@"a/b/c/d/TooDeep.exe", 2000);
        Exe(@"Bin/Huge.exe", 1000);
        Exe(@"engine/Huge.exe", 1000);
        Exe("setup_win32.exe", 3000);

        Assert.Equal(Path.Combine(_dir, "a", "b", "c", "Lvl3.exe"), MainExe());
    }
}

[Collection("DataDir")]
public sealed class ProcessSuspenderTests : IDisposable
{
    public void Dispose() => File.Delete(AppPaths.SuspendedFile);

    [Fact]
    public void OrphansFromALastRunAreReadBackAndTheFileCleared()
    {
        DateTime since = DateTime.Now;
        // One PID that no longer runs, one reused by another process (this one, started later).
        File.WriteAllText(AppPaths.SuspendedFile, $$"""[{"Pid":{{int.MaxValue}},"Name":"gone","StartFt":1},{"Pid":{{Environment.ProcessId}},"Name":"reused","StartFt":1}]""");

        ProcessSuspender.ResumeOrphansFromFile();

        Assert.False(File.Exists(AppPaths.SuspendedFile));
        Assert.Equal(1, SessionTracker.Count(ActionKeys.Closed, since));
        Assert.Contains(Logger.Recent, e => e.Message.Contains("Recuperados 2 procesos") && e.Message.Contains("(0 reanudados)"));
    }

    [Fact]
    public void DamagedFileIsLeftAndNothingIsResumed()
    {
        File.WriteAllText(AppPaths.SuspendedFile, "[{ broken");
        ProcessSuspender.ResumeOrphansFromFile();
        Assert.True(File.Exists(AppPaths.SuspendedFile));
        Assert.Equal(0, ProcessSuspender.SuspendByNames(["lanrivio-no-such-process"], 0));
        // With nothing held, the batch rewrites the record: an empty list removes the file.
        Assert.False(File.Exists(AppPaths.SuspendedFile));
    }
}

[Collection("DataDir")]
public sealed class TweakEngineTests : IDisposable
{
    private readonly KeptFiles _kept = new(AppPaths.BackupFile);

    public void Dispose()
    {
        _kept.Dispose();
        BackupStoreTests.Reload();
    }

    [Fact]
    public void EveryChangeIsTriedAndCountedAndTheFirstErrorKept()
    {
        int after = 0;
        var t = new TweakDefinition
        {
            Id = "test", Title = "Test", Description = "",
            Registry =
            {
                new RegChange("HKLM", @"SOFTWARE\LanriVioTest", "A", RegistryValueKind.DWord, 1),
                new RegChange("HKLM", @"SOFTWARE\LanriVioTest", "B", RegistryValueKind.DWord, 1),
            },
            DynamicRegistry = () => throw new InvalidOperationException(),
            Services = { new ServiceChange("lanrivio-no-such-service", 3) },
            AfterChange = () => { after++; throw new InvalidOperationException(); },
        };

        // No registry here: both writes fail, one by one; a service that is not installed is skipped as done.
        TweakResult r = TweakEngine.Apply(t);

        Assert.Equal((1, 2, false), (r.Ok, r.Failed, r.Success));
        Assert.StartsWith("A" + c.lj.dmz(), r.FirstError);
        Assert.Equal(1, after);
        Assert.False(TweakEngine.IsApplied(t));
    }

    [Fact]
    public async Task ApplyManySkipsLockedTweaksAndCountsFailures()
    {
        TweakItemViewModel Row(TweakCategory cat) => new(new TweakDefinition
        {
            Id = "test", Title = "Test", Description = "", Category = cat, RequiresRestart = true,
            Registry = { new RegChange("HKCU", @"Software\LanriVioTest", "A", RegistryValueKind.DWord, 1) },
        });
        TweakItemViewModel locked = Row(TweakCategory.Privacy), free = Row(TweakCategory.Basic);

        // No licence: the Privacy row is skipped; the free one is tried and fails without a registry.
        var result = await TweakItemViewModel.ApplyManyAsync([locked, free]);

        Assert.Equal((0, 1, false), result);
        Assert.False(free.IsBusy);
    }
}

public sealed class AutoTweaksTests
{
    [Theory]
    [InlineData(true, "NVIDIA", true, 3)]
    [InlineData(false, "Intel", false, 0)]
    public void HardwareDecidesTheExtraRecommendations(bool hvci, string vendor, bool win11, int extra)
    {
        var p = new SystemProfile(false, "CPU", vendor + " GPU", vendor, 16, true, true, hvci, win11);
        string[] hw = [TweakCatalog.VbsHvci, TweakCatalog.GpuHwScheduling, TweakCatalog.GlobalTimerResolution];

        var found = AutoTweaksEngine.Recommend(p, _ => false);
        var skipMouse = AutoTweaksEngine.Recommend(p, d => d.Id == TweakCatalog.MouseAcceleration);

        Assert.Equal(extra, found.Count(r => hw.Contains(r.Arg)));
        Assert.Equal(found.Count - 1, skipMouse.Count);
        Assert.DoesNotContain(skipMouse, r => r.Arg == TweakCatalog.MouseAcceleration);
        // Turning off memory integrity is offered but not preselected.
        Assert.All(found, r => Assert.Equal(r.Arg != TweakCatalog.VbsHvci, r.Selected));
    }
}

public sealed class GamingPageTests
{
    // The Gaming page's view model needs WPF to be built; its name rule is static and called directly.
    private static string? NormalizeExe(string? raw) => (string?)typeof(LanriVio.UI.ViewModels.GamingViewModel)
        .GetMethod("NormalizeExe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
        .Invoke(null, [raw]);

    [Theory]
    [InlineData("  \"C:/Games/Shooter\"  ", "Shooter.exe")]
    [InlineData("arena.EXE", "arena.EXE")]
    [InlineData("   ", null)]
    [InlineData("C:/Games/", null)]
    [InlineData("bad\0name", null)]
    public void AddedNamesBecomeBareExeNames(string raw, string? name) => Assert.Equal(name, NormalizeExe(raw));

    private static readonly System.Reflection.FieldInfo LastAutoPurge =
        typeof(MemoryCleaner).GetField("_lastAutoPurge", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    // A purge is tried (and its time kept) when standby holds 512 MB or more and the load reaches the
    // threshold or less than 1024 MB is free; here the purge itself fails, as it needs Windows.
    [Theory]
    [InlineData(60u, 800, 2048, true)]
    [InlineData(90u, 2048, 1024, true)]
    [InlineData(60u, 2048, 2048, false)]
    [InlineData(90u, 800, 256, false)]
    [InlineData(90u, 800, null, false)]
    public void AutoCleanRunsOnlyUnderMemoryPressure(uint load, int freeMb, int? standbyMb, bool tried)
    {
        const ulong Mb = 1048576;
        LastAutoPurge.SetValue(null, DateTime.MinValue);
        var m = new MemoryInfo(16384 * Mb, (ulong)freeMb * Mb, load, (ulong?)standbyMb * Mb, (ulong)freeMb * Mb, null);

        MemoryCleaner.AutoCheck(m, 80);
        Assert.Equal(tried, (DateTime)LastAutoPurge.GetValue(null)! != DateTime.MinValue);
    }
}
