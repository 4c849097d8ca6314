/*
 * Loads recorded resource history and game sessions for the last 24 hours or 7 days and turns them
 * into chart series, summary strings and a ranked game list for binding. LoadAsync runs on
 * navigation, from RefreshCommand, and whenever either range property is set to true. Both range
 * properties read one flag, so exactly one of them is true at any time. The history and session
 * reads run on the thread pool, and the properties are assigned after each await. Long series are
 * averaged down to 96 points by Bucket.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core.Analytics;

namespace LanriVio.UI.ViewModels;

/// <summary>Статистика ресурсов за выбранный период.</summary>
public sealed class StatisticsViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Holds at most six entries, rebuilt by each load and ordered by total minutes, largest first.
    /// </summary>
    public ObservableCollection<TopGame> TopGames { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public StatisticsViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    /// <summary>
    /// Each visit to the page reloads the data for the current range.
    /// </summary>
    public Task OnNavigatedToAsync() => LoadAsync();

    private bool _week;
    public bool RangeDay
    {
        get => !_week;
        // A false value is ignored, so unchecking the other option in a paired toggle does not
        // start a second load. A true value starts an unawaited load and then raises change
        // notifications for both range properties.
        set { if (value) { _week = false; _ = LoadAsync(); OnPropertiesChanged(nameof(RangeDay), nameof(RangeWeek)); } }
    }
    public bool RangeWeek
    {
        get => _week;
        set { if (value) { _week = true; _ = LoadAsync(); OnPropertiesChanged(nameof(RangeDay), nameof(RangeWeek)); } }
    }

    /// <summary>
    /// Empty arrays give bindings a non-null value before the first load finishes.
    /// </summary>
    private double[] _cpu = Array.Empty<double>(), _gpu = Array.Empty<double>(), _ram = Array.Empty<double>();
    private double[] _cpuTemp = Array.Empty<double>(), _gpuTemp = Array.Empty<double>();

    public double[] CpuSeries { get => _cpu; private set => Set(ref _cpu, value); }
    public double[] GpuSeries { get => _gpu; private set => Set(ref _gpu, value); }
    public double[] RamSeries { get => _ram; private set => Set(ref _ram, value); }
    public double[] CpuTempSeries { get => _cpuTemp; private set => Set(ref _cpuTemp, value); }
    public double[] GpuTempSeries { get => _gpuTemp; private set => Set(ref _gpuTemp, value); }

    private bool _hasData;
    public bool HasData { get => _hasData; private set => Set(ref _hasData, value); }

    private string _avgCpu = c.lj.D();
    public string AvgCpu { get => _avgCpu; private set => Set(ref _avgCpu, value); }
    private string _peakCpu = c.lj.D();
    public string PeakCpu { get => _peakCpu; private set => Set(ref _peakCpu, value); }
    private string _avgGpu = c.lj.D();
    public string AvgGpu { get => _avgGpu; private set => Set(ref _avgGpu, value); }
    private string _avgRam = c.lj.D();
    public string AvgRam { get => _avgRam; private set => Set(ref _avgRam, value); }
    private string _maxCpuTemp = c.lj.D();
    public string MaxCpuTemp { get => _maxCpuTemp; private set => Set(ref _maxCpuTemp, value); }
    private string _maxGpuTemp = c.lj.D();
    public string MaxGpuTemp { get => _maxGpuTemp; private set => Set(ref _maxGpuTemp, value); }
    private string _gameTime = c.lj.fbu();
    public string GameTime { get => _gameTime; private set => Set(ref _gameTime, value); }
    private string _sessions = c.lj.dkt();
    public string Sessions { get => _sessions; private set => Set(ref _sessions, value); }
    private string _rangeText = c.lj.dei();
    public string RangeText { get => _rangeText; private set => Set(ref _rangeText, value); }
    private string _startLabel = c.lj.dei();
    public string StartLabel { get => _startLabel; private set => Set(ref _startLabel, value); }
    private string _endLabel = c.lj.dei();
    public string EndLabel { get => _endLabel; private set => Set(ref _endLabel, value); }

    private async Task LoadAsync()
    {
        // 168 hours is seven days.
        var since = DateTime.Now.AddHours(_week ? -168 : -24);
        var pts = await Task.Run(() => HistoryRecorder.Load(since));
        var sessions = await Task.Run(() => HistoryRecorder.LoadSessions(since));

        // A series needs at least two points. With fewer, only RangeText is reset here, and the
        // series and summary values from the previous load stay in place.
        HasData = pts.Count >= 2;
        RangeText = HasData
            ? pts.Count.ToString(c.lj.frm()) + c.lj.glo()
            : c.lj.dei();

        if (HasData)
        {
            CpuSeries = Bucket(pts, p => p.Cpu);
            GpuSeries = Bucket(pts, p => p.Gpu);
            RamSeries = Bucket(pts, p => p.Ram);
            // Missing temperatures are charted as 0, while the maxima below skip them.
            CpuTempSeries = Bucket(pts, p => p.CpuTemp ?? 0);
            GpuTempSeries = Bucket(pts, p => p.GpuTemp ?? 0);
            AvgCpu = pts.Average(p => p.Cpu).ToString(c.lj.dkt()) + c.lj.dje();
            PeakCpu = pts.Max(p => p.Cpu).ToString(c.lj.dkt()) + c.lj.dje();
            AvgGpu = pts.Average(p => p.Gpu).ToString(c.lj.dkt()) + c.lj.dje();
            AvgRam = pts.Average(p => p.Ram).ToString(c.lj.dkt()) + c.lj.dje();
            var cpuT = pts.Where(p => p.CpuTemp != null).Select(p => p.CpuTemp!.Value).ToList();
            var gpuT = pts.Where(p => p.GpuTemp != null).Select(p => p.GpuTemp!.Value).ToList();
            // With no temperature readings at all, the maximum shows a fixed text instead of a
            // number.
            MaxCpuTemp = cpuT.Count > 0 ? cpuT.Max().ToString(c.lj.dkt()) + c.lj.fgi() : c.lj.fgh();
            MaxGpuTemp = gpuT.Count > 0 ? gpuT.Max().ToString(c.lj.dkt()) + c.lj.fgi() : c.lj.fgh();
            StartLabel = pts[0].Time.ToString(_week ? c.lj.glq() : c.lj.glp());
            EndLabel = pts[^1].Time.ToString(_week ? c.lj.glq() : c.lj.glp());
        }

        // Session totals and the game list are computed even when there is too little history for
        // charts.
        var totalMin = sessions.Sum(s => s.Minutes);
        // For example, 90 minutes passes the 60-minute check and is shown as 1.5 in hours.
        GameTime = totalMin >= 60 ? (totalMin / 60.0).ToString(c.lj.fbk()) + c.lj.gls()
                                  : totalMin.ToString(c.lj.dkt()) + c.lj.glr();
        Sessions = sessions.Count.ToString();
        TopGames.Clear();
        // Grouping uses the file name without extension, ignoring case, so Game.exe and GAME.EXE
        // in different folders count as one game.
        var top = sessions.GroupBy(s => Path.GetFileNameWithoutExtension(s.Exe), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, Min: g.Sum(s => s.Minutes)))
            .OrderByDescending(g => g.Min).Take(6).ToList();
        // The first entry has the most minutes, so it gets a bar of 100 and the others are scaled
        // against it.
        var maxMin = top.Count > 0 ? top[0].Min : 1;
        foreach (var g in top)
        {
            var t = g.Min >= 60 ? (g.Min / 60.0).ToString(c.lj.fbk()) + c.lj.gls() : g.Min.ToString(c.lj.dkt()) + c.lj.glr();
            TopGames.Add(new TopGame(g.Name, t, g.Min / maxMin * 100));
        }
    }

    /// <summary>Сжимает ряд до N точек усреднением по равным корзинам.</summary>
    private static double[] Bucket(List<HistoryPoint> pts, Func<HistoryPoint, double> sel, int target = 96)
    {
        // With 96 or fewer points, the selected values are returned as they are.
        if (pts.Count <= target) return pts.Select(sel).ToArray();
        var res = new double[target];
        for (int b = 0; b < target; b++)
        {
            // For example, with 200 points, bucket 0 covers points 0 to 1, bucket 1 covers points
            // 2 to 3, and bucket 95 covers points 197 to 199.
            int from = b * pts.Count / target;
            // Math.Max keeps each bucket to at least one point, so Average never runs on an empty
            // sequence.
            int to = Math.Max(from + 1, (b + 1) * pts.Count / target);
            res[b] = pts.Skip(from).Take(to - from).Average(sel);
        }
        return res;
    }
}
