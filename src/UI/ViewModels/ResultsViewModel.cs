/*
 * Builds the Results page's before/after comparison table from stored system snapshots. Capturing
 * and resetting both go through SnapshotService and then call Refresh. Refresh reloads every
 * snapshot, takes the first as the baseline and the last as the comparison, and rebuilds the rows
 * and summary labels. Each row comes from Add, which formats both values and derives a trend of 1
 * (better), -1 (worse) or 0. ResultRow maps that trend to chip brush resource keys.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core.Analytics;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

/// <summary>One metric's before/after/delta row in the comparison table.</summary>
public sealed record ResultRow(string Metric, string Icon, string Before, string After, string Delta, int Trend)
{
    /// <summary>Theme-aware delta chip background: green (good), red (worse), muted (neutral).</summary>
    public string ChipBg => Trend switch
    {
        1 => "ResultChipGoodBgBrush",
        -1 => "ResultChipBadBgBrush",
        _ => "ResultChipNeutralBgBrush",
    };

    /// <summary>Theme-aware delta chip foreground matching its semantic state.</summary>
    public string ChipFg => Trend switch
    {
        1 => "ResultChipGoodFgBrush",
        -1 => "ResultChipBadFgBrush",
        _ => "ResultChipNeutralFgBrush",
    };
}

/// <summary>
/// Before/after results. Captures a baseline and later comparison snapshots on demand (all persisted),
/// then renders a comparison table.
/// </summary>
public sealed class ResultsViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Rows hands out this same instance, so Refresh clears and refills it rather than assigning a
    /// new collection.
    /// </summary>
    private readonly ObservableCollection<ResultRow> _rows = [];

    private bool _hasBaseline;
    private bool _hasCompare;
    private string _beforeLabel = "";
    private string _afterLabel = "";
    private string _headline = "";
    private string _improved = "";

    public ObservableCollection<ResultRow> Rows => _rows;

    public AsyncRelayCommand CaptureCommand { get; }
    public RelayCommand ResetCommand { get; }

    public ResultsViewModel()
    {
        CaptureCommand = new AsyncRelayCommand(CaptureAsync);
        ResetCommand = new RelayCommand(Reset);
    }

    /// <summary>
    /// Rebuilds the table each time the page is shown, so it matches what SnapshotService currently
    /// holds.
    /// </summary>
    public Task OnNavigatedToAsync() { Refresh(); return Task.CompletedTask; }

    public bool HasBaseline { get => _hasBaseline; private set => Set(ref _hasBaseline, value); }
    public bool HasCompare { get => _hasCompare; private set => Set(ref _hasCompare, value); }
    public string BeforeLabel { get => _beforeLabel; private set => Set(ref _beforeLabel, value); }
    public string AfterLabel { get => _afterLabel; private set => Set(ref _afterLabel, value); }
    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string Improved { get => _improved; private set => Set(ref _improved, value); }

    private async Task CaptureAsync()
    {
        // The mode is decided before capturing. With no baseline stored, this capture becomes the
        // baseline; later captures are labelled with the hour and minute.
        var first = !SnapshotService.HasBaseline;
        // Disposed when the method exits, after the refresh and the toast.
        using var busy = new BusyScope(first ? "Capturing baseline…" : "Capturing comparison…", "Reading system state.");

        await SnapshotService.CaptureAsync(first ? "Baseline" : $"Current {DateTime.Now:HH:mm}", store: true);
        Refresh();
        ToastService.Success(first ? "Baseline captured" : "Comparison captured",
            first ? "Run this again after tweaking to see the difference in Results." : "Scroll down to see what changed.");
    }

    private void Refresh()
    {
        var snaps = SnapshotService.Load();
        HasBaseline = snaps.Count > 0;
        // A comparison needs at least two snapshots. With exactly one, both sides point at the
        // same snapshot and the After column shows dashes.
        HasCompare = snaps.Count > 1;
        _rows.Clear();
        if (!HasBaseline)
            return;

        var before = snaps[0];
        // Only the latest snapshot is compared; any snapshots between the first and last are
        // ignored.
        var after = snaps.Count > 1 ? snaps[^1] : snaps[0];

        BeforeLabel = $"{before.Label} · {before.Time:t}";
        AfterLabel = HasCompare ? $"{after.Label} · {after.Time:t}" : "Not captured yet";

        // HasCompare must already be set here, because Add reads it to decide whether to fill
        // After and Delta.
        Add("RAM in use", "Memory24", before.RamUsedMb, after.RamUsedMb, "MB", lowerIsBetter: true);
        Add("Standby cache", "HardDrive20", before.StandbyMb, after.StandbyMb, "MB", lowerIsBetter: true);
        Add("Processes", "Grid24", before.Processes, after.Processes, "", lowerIsBetter: true);
        Add("Services running", "Settings20", before.ServicesRunning, after.ServicesRunning, "", lowerIsBetter: true);
        Add("Startup items", "Rocket20", before.StartupEnabled, after.StartupEnabled, "", lowerIsBetter: true);
        Add("Tweaks active", "CheckmarkCircle20", before.TweaksActive, after.TweaksActive, "", lowerIsBetter: false);
        Add("Timer resolution", "Timer20", before.TimerMs, after.TimerMs, "ms", lowerIsBetter: true, digits: "0.00");
        Add("Latency (ping)", "Wifi120", before.PingMs, after.PingMs, "ms", lowerIsBetter: true);
        Add("Boot time", "Stopwatch20", before.BootSeconds, after.BootSeconds, "s", lowerIsBetter: true, digits: "0.0");

        // Yields text such as "3/1 improved/worse". Rows with a trend of 0 are counted on neither
        // side.
        Improved = HasCompare
            ? _rows.Count(r => r.Trend == 1) + "/" + _rows.Count(r => r.Trend == -1) + " improved/worse"
            : "";

        // Leads with RAM only if the drop exceeds 50 MB: 4200 to 4000 gives "200 MB less RAM".
        // Otherwise it reports the gain in active tweaks, clamped at 0 so a decrease shows "0
        // more".
        Headline = !HasCompare
            ? "Baseline captured"
            : before.RamUsedMb - after.RamUsedMb > 50
                ? $"{(before.RamUsedMb - after.RamUsedMb):0} MB less RAM"
                : $"{Math.Max(0, after.TweaksActive - before.TweaksActive)} more tweaks active";
    }

    private void Reset()
    {
        var ok = DialogService.Confirm("Reset results?",
            "All baselines and comparisons will be cleared and re-captured from the current system state.",
            confirmText: "Reset", cancelText: "Cancel", danger: false);

        if (!ok)
            return;

        // The table is then rebuilt from whatever Load returns after the reset.
        SnapshotService.Reset();
        Refresh();
    }

    private void Add(string metric, string icon, double? b, double? a, string suffix, bool lowerIsBetter, string digits = "0")
    {
        var before = Fmt(b, digits, suffix);
        var after = HasCompare ? Fmt(a, digits, suffix) : "—";
        var trend = 0;
        var delta = "";

        // A delta appears only when a comparison exists and both values are present; a null on
        // either side leaves trend 0 and an empty delta.
        if (HasCompare && b is { } bv && a is { } av)
        {
            var change = av - bv;
            // Changes within 1% of the baseline, plus 0.001 so a zero baseline still has some
            // slack, count as no change. From 200 to 199, the change of -1 is under 2.001 and
            // shows "No change". From 200 to 150 with lowerIsBetter, the drop gives trend 1 and
            // "−50MB".
            var tol = Math.Abs(bv) * 0.01 + 0.001;
            trend = Math.Abs(change) < tol ? 0 : ((change < 0) == lowerIsBetter ? 1 : -1);
            // Decreases use the Unicode minus sign, and the suffix is appended with no space.
            delta = Math.Abs(change) < tol ? "No change" : (change > 0 ? "+" : "−") + Math.Abs(change).ToString(digits) + suffix;
        }

        _rows.Add(new ResultRow(metric, icon, before, after, delta, trend));
    }

    /// <summary>
    /// A null value formats as an em dash, matching the placeholder for a missing comparison.
    /// </summary>
    private static string Fmt(double? v, string digits, string suffix)
        => v is { } x ? x.ToString(digits) + suffix : "—";
}
