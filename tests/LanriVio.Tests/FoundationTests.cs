using LanriVio.Core;
using LanriVio.UI;

namespace LanriVio.Tests;

[Collection("DataDir")]
public sealed class SettingsTests : IDisposable
{
    private readonly KeptFiles _kept = new(AppPaths.SettingsFile);

    public void Dispose()
    {
        _kept.Dispose();
        SettingsManager.Load();
    }

    [Fact]
    public void SavedSettingsComeBackOnLoad()
    {
        SettingsManager.Load();
        SettingsManager.Current.TimerMode = 2;
        SettingsManager.Current.SuspendList = ["discord.exe"];
        SettingsManager.Current.MinimizeToTray = false;
        SettingsManager.Save();

        SettingsManager.Load();

        Assert.Equal(2, SettingsManager.Current.TimerMode);
        Assert.Equal(["discord.exe"], SettingsManager.Current.SuspendList);
        Assert.False(SettingsManager.Current.MinimizeToTray);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrDamagedFileGivesDefaults(string? content)
    {
        AppPaths.Ensure();
        if (content == null) File.Delete(AppPaths.SettingsFile);
        else File.WriteAllText(AppPaths.SettingsFile, content);

        SettingsManager.Load();

        Assert.True(SettingsManager.Current.MinimizeToTray);
        Assert.Equal(85, SettingsManager.Current.AutoRamThreshold);
        Assert.Empty(SettingsManager.Current.SuspendList);
    }
}

[Collection("DataDir")]
public sealed class LoggerTests
{
    [Fact]
    public void EntryReachesRecentEventAndLogFile()
    {
        var text = "test entry " + Guid.NewGuid();
        LogEntry? raised = null;
        void OnAdded(LogEntry e) { if (e.Message.StartsWith(text)) raised = e; }
        Logger.EntryAdded += OnAdded;
        try { Logger.Warn(text, new InvalidOperationException("boom")); }
        finally { Logger.EntryAdded -= OnAdded; }

        Assert.NotNull(raised);
        Assert.Equal(LogLevel.Warning, raised!.Level);
        Assert.Contains("boom", raised.Message);
        Assert.Same(raised, Logger.Recent[^1]);
        Assert.Contains(text, Logger.ReadTail(20));
    }

    [Fact]
    public void RecentKeepsOnlyTheLatestEntries()
    {
        for (int i = 0; i < 60; i++) Logger.Info("fill " + i);
        Assert.Equal(40, Logger.Recent.Count);
        Assert.Equal("fill 59", Logger.Recent[^1].Message);
    }
}

public sealed class ProcessRunnerTests
{
    [Fact]
    public async Task ReportsExitCodeAndOutput()
    {
        var r = await ProcessRunner.RunAsync("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", 10000);

        Assert.Equal(3, r.ExitCode);
        Assert.False(r.Ok);
        Assert.Equal("out", r.Output.Trim());
        Assert.Contains("err", r.Combined);
    }

    [Fact]
    public async Task StopsTheProcessAtItsTimeout()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var r = await ProcessRunner.RunAsync("/bin/sh", "-c \"sleep 30\"", 500);

        Assert.True(r.TimedOut);
        Assert.False(r.Ok);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task MissingProgramIsAFailureNotAnException()
    {
        var r = await ProcessRunner.RunAsync("/no/such/program", "", 1000);
        Assert.Equal(-1, r.ExitCode);
    }
}

public sealed class LookupTests
{
    [Fact]
    public void KnownKeyGivesTextAndUnknownKeyComesBack()
    {
        Assert.NotEqual("common.error", L.Get("common.error"));
        Assert.Equal("lic.feat.7", L.Get("lic.feat.7"));
    }

    [Fact]
    public void FigureFormattedThroughAHiddenFormatShowsItsNumber() =>
        Assert.StartsWith("512", LanriVio.Models.Format.Bytes(512));
}
