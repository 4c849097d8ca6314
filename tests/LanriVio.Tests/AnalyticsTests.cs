using System.Globalization;
using System.Reflection;
using LanriVio.Core;
using LanriVio.Core.Analytics;
using LanriVio.Core.Gaming;
using LanriVio.UI.ViewModels;

namespace LanriVio.Tests;

/// <summary>
/// The shared collection keeps tests that write the same data files from running in parallel.
/// </summary>
[Collection("DataDir")]
public sealed class AnalyticsTests : IDisposable
{
    private static readonly string History = Path.Combine(AppPaths.DataDir, "analytics_history.csv");
    private static readonly string Sessions = Path.Combine(AppPaths.DataDir, "analytics_sessions.csv");
    private static readonly string Snapshots = Path.Combine(AppPaths.DataDir, "snapshots.json");
    private readonly KeptFiles _kept = new(History, Sessions, Snapshots);

    public AnalyticsTests() => AppPaths.Ensure();

    public void Dispose() => _kept.Dispose();

    private static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd HH:mm");

    [Fact]
    public void HistoryKeepsRecentPointsAndSessionsAndRecordsAnEndedGame()
    {
        var now = DateTime.Now;
        // The 20-day-old row must be dropped and the 3-minute-old one kept. "-" and an empty last
        // field load as null.
        File.WriteAllLines(History, [
            $"{Stamp(now.AddDays(-20))},50,40,60,70,65,old.exe",
            $"{Stamp(now.AddMinutes(-3))},12.5,30,45.5,-,61,",
        ]);
        // game.exe ran exactly 60 minutes. The 20-day-old session falls outside retention.
        File.WriteAllLines(Sessions, [
            $"{Stamp(now.AddDays(-20))},{Stamp(now.AddDays(-20).AddHours(1))},old.exe",
            $"{Stamp(now.AddHours(-2))},{Stamp(now.AddHours(-1))},game.exe",
        ]);

        // Start drops what is older than the retention and records the sessions the detector ends.
        HistoryRecorder.Start();
        typeof(GameDetector).GetProperty(nameof(GameDetector.Current))!
            .SetValue(null, new GameSession(1, "new.exe", "", now.AddMinutes(-5), 0));
        // A culture whose time separator is not a colon still writes a row that loads.
        var culture = CultureInfo.CurrentCulture;
        var dotted = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        dotted.DateTimeFormat.TimeSeparator = ".";
        // Restored in finally so later tests keep the original culture.
        CultureInfo.CurrentCulture = dotted;
        try { GameDetector.EndSession(); }
        finally { CultureInfo.CurrentCulture = culture; }

        var point = Assert.Single(HistoryRecorder.Load(DateTime.MinValue));
        Assert.Equal((12.5, 45.5, null, 61.0, null), (point.Cpu, point.Ram, point.CpuTemp, point.GpuTemp, point.Game));
        var sessions = HistoryRecorder.LoadSessions(DateTime.MinValue);
        // The session EndSession wrote still loads despite the dot time separator, and it comes
        // after game.exe.
        Assert.Equal(["game.exe", "new.exe"], sessions.Select(s => s.Exe));
        Assert.Equal(60, sessions[0].Minutes);
        // Nothing starts after one minute from now, so this cutoff excludes both sessions.
        Assert.Empty(HistoryRecorder.LoadSessions(now.AddMinutes(1)));
    }

    [Fact]
    public void StoredSnapshotsReloadAndResetClearsThem()
    {
        File.WriteAllText(Snapshots, """[{ "Label": "before", "RamUsedMb": 4096 }, { "Label": "after", "RamUsedMb": 3000 }]""");

        // HasBaseline reads the file directly, with no Load call first.
        Assert.True(SnapshotService.HasBaseline);
        Assert.Equal(["before", "after"], SnapshotService.Load().Select(s => s.Label));

        SnapshotService.Reset();
        Assert.False(SnapshotService.HasBaseline);
        Assert.Empty(SnapshotService.Load());
    }

    private static DiagnosticIssue Issue(IssueSeverity severity, int weight) =>
        new() { Title = "t", Detail = "d", Category = "c", Severity = severity, Weight = weight };

    /// <summary>
    /// Worked example: 100 - (12 + 6 + 6) = 76. Ok issues cost nothing, and 100 - 120 is clamped to
    /// 5.
    /// </summary>
    [Theory]
    [InlineData(100, IssueSeverity.Ok, 30)]        // good news costs nothing
    [InlineData(76, IssueSeverity.Critical, 12, IssueSeverity.Warning, 6, IssueSeverity.Info, 6)]
    [InlineData(5, IssueSeverity.Critical, 60, IssueSeverity.Critical, 60)]   // never below 5
    public void ScoreIsOneHundredLessTheWeightOfOpenIssues(int score, params object[] issues)
    {
        // Consecutive params form (severity, weight) pairs.
        var list = issues.Chunk(2).Select(p => Issue((IssueSeverity)p[0], (int)p[1]));
        Assert.Equal(score, DiagnosticScanner.Score(list));
    }

    [Fact]
    public async Task ResultsCompareTheNewestSnapshotWithTheBaseline()
    {
        File.WriteAllText(Snapshots, """
            [{ "Label": "a", "RamUsedMb": 8000, "Processes": 200, "ServicesRunning": 100, "TweaksActive": 3, "PingMs": 20 },
             { "Label": "b", "RamUsedMb": 9000 },
             { "Label": "c", "RamUsedMb": 7950, "Processes": 150, "ServicesRunning": 120, "TweaksActive": 5 }]
            """);
        var vm = new ResultsViewModel();
        await vm.OnNavigatedToAsync();

        // The baseline is snapshot "a" and the newest is "c", so "b" is ignored. RAM 8000 -> 7950
        // is 0.6 %, under the 1 % threshold.
        var rows = vm.Rows.ToDictionary(r => r.Metric, r => (r.Delta, r.Trend));
        Assert.Equal(("No change", 0), rows["RAM in use"]);   // within 1 % of the baseline
        // 200 -> 150 is shown with U+2212, not a hyphen. Fewer processes counts as an improvement.
        Assert.Equal(("\u221250", 1), rows["Processes"]);
        Assert.Equal(("+20", -1), rows["Services running"]);
        Assert.Equal(("+2", 1), rows["Tweaks active"]);       // the one metric where more is better
        Assert.Equal(("", 0), rows["Latency (ping)"]);        // no value after
        // Processes and tweaks improved, services got worse, and RAM is unchanged, giving 2/1.
        Assert.Equal(("2 more tweaks active", "2/1 improved/worse"), (vm.Headline, vm.Improved));
    }

    [Fact]
    public async Task SmartBoostWithoutAdminRightsChangesNothing()
    {
        // Relies on the test process running without admin rights.
        var report = await SmartBoostService.RunAsync(new Progress<string>());
        Assert.Equal((1, 0), (report.Errors, report.TweaksApplied));
        Assert.Equal([Strings.SmartBoostNeedsAdmin], report.Lines);
        Assert.Null(SettingsManager.Current.LastSmartBoost);
    }
}
