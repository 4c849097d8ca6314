/*
 * Keeps the dashboard page's bindable state current from three sources. Hardware snapshots raised
 * by HardwareMonitor are queued onto the application dispatcher and copied into load, temperature,
 * memory and VRAM properties, while rolling 60-sample CPU and GPU load series feed the charts.
 * Power plan, drive list and last Smart Boost time are reloaded by RefreshSystemAsync every 20
 * seconds and whenever the page is navigated to. Commands run system actions; Smart Boost and the
 * Ultimate plan first pass a license check and SafetyGate, and three of the commands end by
 * calling RefreshSystemAsync so the status reflects the change.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using LanriVio.Core;
using LanriVio.Core.Analytics;
using LanriVio.Core.Cleaner;
using LanriVio.Core.Gaming;
using LanriVio.Core.Hardware;
using LanriVio.Core.Licensing;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.Localization;
using LanriVio.UI.Services;
using System.Windows;
using System.Windows.Threading;


namespace LanriVio.UI.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IPage
{
    public MainViewModel Main => MainViewModel.Instance;

    private const int HistorySize = 60;
    /// <summary>
    /// Both queues start holding 60 zeros, so the charts get a full-length series before any
    /// samples arrive, and Push keeps them at that length.
    /// </summary>
    private readonly Queue<double> _cpuHistory = new(Enumerable.Repeat(0d, HistorySize));
    private readonly Queue<double> _gpuHistory = new(Enumerable.Repeat(0d, HistorySize));
    /// <summary>
    /// Held for the page's lifetime; its async Tick handler relies on RefreshSystemAsync catching
    /// its own errors.
    /// </summary>
    private readonly DispatcherTimer _systemRefreshTimer;

    public ObservableCollection<DriveModel> Drives { get; } = [];

    public AsyncRelayCommand SmartBoostCommand { get; }
    public AsyncRelayCommand PurgeRamCommand { get; }
    public RelayCommand FlushDnsCommand { get; }
    public AsyncRelayCommand UltimatePlanCommand { get; }
    public AsyncRelayCommand QuickCleanCommand { get; }
    public RelayCommand GoToCommand { get; }

    public DashboardViewModel()
    {
        var hw = HardwareMonitor.Instance;
        CpuName = hw.CpuName;
        GpuName = hw.GpuName;
        // Hours 0–4 and 18–23 get the evening greeting, 5–11 morning, 12–17 afternoon; at 03:00
        // the first test already picks evening.
        var hour = DateTime.Now.Hour;
        Greeting = hour < 5 ? GameStrings.GreetEvening
            : hour < 12 ? GameStrings.GreetMorning
            : hour < 18 ? GameStrings.GreetAfternoon : GameStrings.GreetEvening;
        OsText = ReadOsText();

        SmartBoostCommand = new AsyncRelayCommand(SmartBoostAsync);
        PurgeRamCommand = new AsyncRelayCommand(PurgeRamAsync);
        FlushDnsCommand = new RelayCommand(() =>
        {
            if (NetworkOptimizer.FlushDns())
                ToastService.Success(GameStrings.DoneTitle, GameStrings.DnsFlushed);
            else ToastService.Error(GameStrings.ErrorTitle, GameStrings.ActionFailed);
        });
        UltimatePlanCommand = new AsyncRelayCommand(EnableUltimateAsync);
        QuickCleanCommand = new AsyncRelayCommand(QuickCleanAsync);
        // Parameters that are not strings are ignored.
        GoToCommand = new RelayCommand(p => { if (p is string key) MainViewModel.Instance.Navigate(key); });

        hw.Updated += OnHardware;
        hw.AutoCleaned += freed => ToastService.Info(GameStrings.AutoCleanToastTitle,
            string.Format(GameStrings.AutoCleanedBack, freed));
        // Applies the monitor's most recent snapshot at once, so the page shows values before the
        // next Updated event.
        if (hw.Last is { } first) ApplySnapshot(first);

        _systemRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _systemRefreshTimer.Tick += async (_, _) => await RefreshSystemAsync();
        _systemRefreshTimer.Start();
    }

    /// <summary>
    /// Runs in addition to the 20-second timer, so status is fresh each time the page is shown.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        await RefreshSystemAsync();
    }

    public string Greeting { get; }
    public string OsText { get; }

    public string CpuName { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string GpuName { get => field; private set => Set(ref field, value); } = GameStrings.Dash;

    public double CpuLoad { get => field; private set => Set(ref field, value); }
    public string CpuSub { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string CpuTemp { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string CpuSensorNote { get => field; private set => Set(ref field, value); }
    public string CpuClock { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public double GpuLoad { get => field; private set => Set(ref field, value); }
    public bool HasGpu { get => field; private set => Set(ref field, value); }
    public string GpuTemp { get => field; private set => Set(ref field, value); } = GameStrings.Dash;

    public double RamPercent { get => field; private set => Set(ref field, value); }
    public string RamText { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string RamStandby { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string RamFree { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public double VramPercent { get => field; private set => Set(ref field, value); }
    public bool HasVram { get => field; private set => Set(ref field, value); }
    public string VramText { get => field; private set => Set(ref field, value); } = GameStrings.Dash;

    /// <summary>
    /// A new array is assigned on every snapshot instead of changing this one in place, so bindings
    /// receive a new instance.
    /// </summary>
    public double[] CpuHistory { get => field; private set => Set(ref field, value); } = new double[HistorySize];
    public double[] GpuHistory { get => field; private set => Set(ref field, value); } = new double[HistorySize];

    public string TimerText { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public string UptimeText { get => field; private set => Set(ref field, value); } = GameStrings.Dash;

    private void OnHardware(HardwareSnapshot s)
    {
        // Snapshots are applied through BeginInvoke on the application dispatcher; when
        // Application.Current is null the snapshot is dropped.
        if (Application.Current?.Dispatcher is { } d)
            d.BeginInvoke(new Action(() => ApplySnapshot(s)));
    }

    private void ApplySnapshot(HardwareSnapshot s)
    {
        var hw = HardwareMonitor.Instance;
        // The GPU name is re-read from the monitor on each snapshot and replaced only when it
        // differs from the one shown.
        if (GpuName != hw.GpuName) GpuName = hw.GpuName;
        CpuLoad = s.CpuLoad;
        // A reading of 64.6 shows as "65" plus the degree suffix, or "≈65" when flagged
        // approximate; a missing reading shows the measured-by placeholder.
        CpuTemp = s.CpuTemp is { } ct
            ? (s.CpuTempApprox ? $"≈{ct:0}{GameStrings.DegC}" : $"{ct:0}{GameStrings.DegC}")
            : GameStrings.DashMeasuredBy;
        CpuSensorNote = hw.CpuSensorNote;
        // Falls back to the core count when the snapshot has no clock value.
        CpuClock = s.CpuClockMhz is { } clk ? $"{clk / 1000:F2} GHz" : $"{hw.CoreCount} cores";
        // The subtitle uses the plain temperature without the approximation mark and a bare dash
        // when none is known.
        CpuSub = s.CpuTemp is { } ct2 ? $"{ct2:0}{GameStrings.DegC}" : GameStrings.Dash;
        // A null GPU load marks the GPU as absent; the load then reads 0.
        HasGpu = s.GpuLoad is not null;
        GpuLoad = s.GpuLoad ?? 0;
        GpuTemp = s.GpuTemp is { } gt ? $"{gt:0}{GameStrings.DegC}" : GameStrings.DashMeasuredBy;

        var m = s.Memory;
        // Guards against a zero total; 8 GB used of 16 GB gives 50.
        RamPercent = m.Total > 0 ? m.Used * 100d / m.Total : 0;
        RamText = $"{Format.Gb(m.Used)}/{Format.Gb(m.Total)} GB";
        RamStandby = m.Standby is { } sb ? Format.Bytes(sb) : GameStrings.DashMeasuredBy;
        // Uses available memory when no free figure is reported.
        RamFree = m.Free is { } f ? Format.Bytes(f) : Format.Bytes(m.Available);

        // Requires a used value and a positive total, which keeps the division below from dividing
        // by zero.
        HasVram = s.VramUsedMb is not null && s.VramTotalMb is > 0;
        if (HasVram)
        {
            VramPercent = s.VramUsedMb!.Value * 100 / s.VramTotalMb!.Value;
            // Megabytes are divided by 1024 for display, so 3072 of 8192 MB reads "3.0/8.0 GB".
            VramText = $"{s.VramUsedMb!.Value / 1024:F1}/{s.VramTotalMb!.Value / 1024:F1} GB";
        }
        else VramText = GameStrings.DashMeasuredBy;

        // Lịch sử biểu đồ
        Push(_cpuHistory, s.CpuLoad);
        // A missing GPU load is pushed as 0 so both series advance together.
        Push(_gpuHistory, s.GpuLoad ?? 0);
        CpuHistory = [.. _cpuHistory];
        GpuHistory = [.. _gpuHistory];

        TimerText = $"{TimerResolutionService.Query().CurrentMs:0.00}ms";
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // 90,000,000 ms of uptime is 25 hours and shows "1d 1h 0m"; under a day only hours and
        // minutes appear.
        UptimeText = up.TotalDays >= 1
            ? $"{(int)up.TotalDays}d {up.Hours}h {up.Minutes}m"
            : $"{up.Hours}h {up.Minutes}m";
    }

    private static void Push(Queue<double> q, double v)
    {
        // Because the queues start full, each push drops exactly one oldest sample.
        q.Enqueue(v);
        while (q.Count > HistorySize) q.Dequeue();
    }

    // ---------- Trạng thái ----------
    public string PowerPlan { get => field; private set => Set(ref field, value); } = GameStrings.Dash;
    public bool UltimateActive { get => field; private set => Set(ref field, value); }
    public string LastBoostText { get => field; private set => Set(ref field, value); } = GameStrings.Never;

    /// <summary>
    /// Any failure is logged as a warning; properties already set before the failure keep their new
    /// values.
    /// </summary>
    private async Task RefreshSystemAsync()
    {
        try
        {
            var plan = await PowerPlanManager.GetActiveAsync();
            // Matches the active plan's GUID; a null plan counts as not Ultimate.
            UltimateActive = plan?.Guid == PowerPlanManager.UltimatePerformanceGuid;
            PowerPlan = UltimateActive ? GameStrings.Ultimate : plan?.Name ?? GameStrings.DashMeasuredBy;
            var drives = await SsdOptimizer.GetDrivesAsync();
            // Clears and refills the same collection instance rather than replacing it.
            Drives.Clear();
            foreach (var d in drives) Drives.Add(d);

            var last = SettingsManager.Current.LastSmartBoost;
            // Shown as day/month and 24-hour time, for example "05/03 14:20" after the suffix.
            LastBoostText = last is null ? GameStrings.Never : GameStrings.LastSuffix + last.Value.ToString("dd/MM HH:mm");
        }
        catch (Exception ex) { Logger.Warn(GameStrings.WarnSystemInfo, ex); }
    }

    private async Task SmartBoostAsync()
    {
        // The sequence is license check, confirmation listing the safe-profile tweaks and steps,
        // SafetyGate, the boost itself, a baseline snapshot, then a page refresh and a summary
        // dialog; declining any gate exits without changes.
        if (!LicenseGate.Require(GameStrings.SmartBoost, LicenseTier.Basic)) return;
        var sb = new System.Text.StringBuilder($"{GameStrings.SafeModeIncluded}\n");
        foreach (var t in SmartBoostService.SafeProfile) sb.Append(GameStrings.BulletPrefix).AppendLine(t.Title);
        sb.AppendLine(GameStrings.SmartBoostWillDo);
        sb.AppendLine(GameStrings.SbStepRp); sb.AppendLine(GameStrings.SbStepCpu);
        sb.AppendLine(GameStrings.SbStepGpu); sb.Append(GameStrings.SbStepDisk);
        if (!DialogService.Confirm(GameStrings.SmartBoost, sb.ToString(), GameStrings.Optimize, GameStrings.Cancel)) return;

        if (!await SafetyGate.EnsureAsync()) return;

        SmartBoostReport? report;
        using (var scope = new BusyScope(GameStrings.SmartBoostRunning, GameStrings.DontCloseApp))
        {
            // Progress messages from the boost are shown through the busy scope's Update.
            report = await SmartBoostService.RunAsync(new Progress<string>(scope.Update));
        }
        // The baseline snapshot is captured after the boost has finished.
        using (var scope = new BusyScope(GameStrings.BaselineScope, GameStrings.DontCloseApp))
            await SnapshotService.CaptureAsync(GameStrings.BaselineLabel);
        MainViewModel.Instance.RefreshLoadedPages();
        await RefreshSystemAsync();
        var log = new System.Text.StringBuilder();
        log.AppendLine($"{GameStrings.TweaksApplied(report.TweaksApplied, report.TweaksAlready)}");
        log.AppendLine($"{GameStrings.RamFreed(report.RamFreedMb)} · {Format.Bytes(report.DiskFreedBytes)}");
        log.AppendLine();
        foreach (var l in report.Lines) log.AppendLine(l);
        if (report.NeedsRestart) log.Append(GameStrings.RestartForBest);
        // The dialog title depends only on whether the report counted any errors.
        DialogService.Info(report.Errors == 0 ? GameStrings.SmartBoostDone : GameStrings.SmartBoostIssues, log.ToString());
    }

    private static string ReadOsText()
    {
        try
        {
            var product = Convert.ToString(RegistryHelper.Read("HKLM", NetworkOptimizer.CurrentVersionRoot, "ProductName").Value) ?? GameStrings.WindowsFallback;
            var disp = Convert.ToString(RegistryHelper.Read("HKLM", NetworkOptimizer.CurrentVersionRoot, "DisplayVersion").Value) ?? "";
            var build = Convert.ToString(RegistryHelper.Read("HKLM", NetworkOptimizer.CurrentVersionRoot, "CurrentBuild").Value) ?? "";
            // Windows 11 builds start at 22000 but still report "Windows 10" in ProductName, so
            // the name is corrected; "Windows 10 Pro", "23H2" and "22631" become "Windows 11 Pro
            // 23H2 · build 22631".
            if (int.TryParse(build, out var b) && b >= 22000)
                product = product.Replace("Windows 10", "Windows 11");
            return $"{product} {disp} · build {build}".Trim();
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    private async Task PurgeRamAsync()
    {
        // The purge runs on a thread-pool thread and returns an ok flag with a message shown in
        // the toast.
        var r = await Task.Run(() => MemoryCleaner.PurgeStandby(GameStrings.RamPurged));
        if (r.ok) ToastService.Success(GameStrings.FreedRamTitle, r.message);
        else ToastService.Error(GameStrings.PurgeErrorTitle, r.message);
    }

    private async Task EnableUltimateAsync()
    {
        // Returns before the license and safety checks when the plan is already active.
        if (UltimateActive) { ToastService.Info(GameStrings.PromptAlreadyUltimate, GameStrings.PromptAlreadyApplied); return; }
        if (!LicenseGate.Require(GameStrings.UltimatePerformance, LicenseTier.Basic)) return;
        if (!await SafetyGate.EnsureAsync()) return;
        bool ok; string msg;
        using (var scope = new BusyScope(GameStrings.PowerApplying, ""))
            (ok, msg) = await PowerPlanManager.EnableUltimateAsync();
        if (ok) ToastService.Success(GameStrings.PromptUltimateEnabled, GameStrings.PowerUltimateTranslated);
        else ToastService.Error(GameStrings.PromptUltimateTitle, msg);
        // Refreshes even after a failure so the displayed plan matches the system.
        await RefreshSystemAsync();
    }

    private async Task QuickCleanAsync()
    {
        CleanResult r;
        using (var scope = new BusyScope(GameStrings.CleaningScope, GameStrings.DontCloseApp))
            r = await DeepCleaner.QuickCleanTempAsync();
        // Reports freed bytes together with deleted and skipped counts, then refreshes drive and
        // status info.
        ToastService.Success(GameStrings.CleanedTitle,
            GameStrings.QuickCleanResult(Format.Bytes(r.FreedBytes), r.Deleted, r.Skipped));
        await RefreshSystemAsync();
    }
}
