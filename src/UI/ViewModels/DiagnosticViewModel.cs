/*
 * Runs a system health scan, exposes its score, grade, counts and issue list as bindable
 * properties, and applies a fix for a single issue. ScanAsync awaits DiagnosticScanner, copies the
 * report's issues into Issues, and then derives the counts, grade and summary. OnNavigatedToAsync
 * triggers a scan only until one scan has returned a report. FixAsync switches on the issue's
 * FixKind, checks the license and safety gates that each case requires, and shows a toast with the
 * outcome. When a case breaks instead of returning, FixAsync then rescans.
 */
using System.Collections.ObjectModel;
using Wpf.Ui.Controls;
using LanriVio.Core.Analytics;
using LanriVio.Core.Backup;
using LanriVio.Core.Cleaner;
using LanriVio.Core.Gaming;
using LanriVio.Core.Licensing;
using LanriVio.Core.Tweaks;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

/// <summary>
/// System doctor — scans the system, scores its health, and offers a
/// one-click fix for detected issues.
/// </summary>
public sealed class DiagnosticViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The collection is cleared and refilled on each scan rather than replaced, so bindings to
    /// this one instance stay valid.
    /// </summary>
    public ObservableCollection<DiagnosticIssue> Issues { get; } = new();

    private double _score;
    private string _grade = L.Get(LocalizationKeys.CommonEmpty);
    private string _summary = L.Get(LocalizationKeys.DoctorHealthNotChecked);
    private string _progress = L.Get(LocalizationKeys.CommonEmpty);
    private string _lastScan = L.Get(LocalizationKeys.CommonEmpty);
    private bool _scanning;
    private int _critical, _warnings, _okCount;
    /// <summary>
    /// Set only after the scanner returns a report, so a scan that throws leaves it false and the
    /// next navigation tries again.
    /// </summary>
    private bool _scanned;

    public AsyncRelayCommand ScanCommand { get; }
    public AsyncRelayCommand FixCommand { get; }

    public DiagnosticViewModel()
    {
        ScanCommand = new AsyncRelayCommand(ScanAsync);
        FixCommand = new AsyncRelayCommand(FixAsync);
    }

    public async Task OnNavigatedToAsync()
    {
        if (!_scanned) await ScanAsync();
    }

    public double Score { get => _score; private set => Set(ref _score, value); }
    public string Grade { get => _grade; private set => Set(ref _grade, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string Progress { get => _progress; private set => Set(ref _progress, value); }
    public string LastScan { get => _lastScan; private set => Set(ref _lastScan, value); }
    public bool Scanning { get => _scanning; private set => Set(ref _scanning, value); }
    public int Critical { get => _critical; private set => Set(ref _critical, value); }
    public int Warnings { get => _warnings; private set => Set(ref _warnings, value); }
    public int OkCount { get => _okCount; private set => Set(ref _okCount, value); }

    private async Task ScanAsync()
    {
        Scanning = true;
        try
        {
            // Progress<T> posts to the context it was created on, so status text from the scanner
            // reaches the Progress property through that context.
            var progress = new Progress<string>(s => Progress = s);
            var report = await DiagnosticScanner.ScanAsync(progress);
            _scanned = true;

            // Clearing comes after the await, so the old list stays visible while the scan runs.
            Issues.Clear();
            foreach (var i in report.Issues) Issues.Add(i);

            Score = report.Score;
            Critical = report.Issues.Count(i => i.Severity == IssueSeverity.Critical);
            // Recommended issues are folded into Warnings, so they also make the summary report
            // problems instead of the healthy message.
            Warnings = report.Issues.Count(i => i.Severity == IssueSeverity.Warning || i.Severity == IssueSeverity.Recommended);
            OkCount = report.Issues.Count(i => i.Severity == IssueSeverity.Ok);

            // Thresholds are checked from the top down, so a score of 80 gives Good, 55 gives
            // Fair, and 54.9 gives Poor.
            Grade = Score >= 90 ? L.Get(LocalizationKeys.DoctorGradeExcellent)
                  : Score >= 75 ? L.Get(LocalizationKeys.DoctorGradeGood)
                  : Score >= 55 ? L.Get(LocalizationKeys.DoctorGradeFair)
                  : L.Get(LocalizationKeys.DoctorGradePoor);

            // The summary is healthy only when both counts are zero. For example, 2 critical
            // issues and 3 warnings format as 5 issues, alongside OkCount.
            Summary = Critical + Warnings == 0
                ? L.Get(LocalizationKeys.DoctorHealthy)
                : L.Format(LocalizationKeys.DoctorIssuesFound, Critical + Warnings, OkCount);

            LastScan = L.Format(LocalizationKeys.DoctorLastScan, report.Time.ToString(Loc.Culture));
        }
        finally { Scanning = false; Progress = L.Get(LocalizationKeys.CommonEmpty); }
    }

    /// <summary>
    /// This is the command entry point. A parameter that is not a DiagnosticIssue becomes null and
    /// is ignored.
    /// </summary>
    private Task FixAsync(object? p) => FixAsync(p as DiagnosticIssue);

    private async Task FixAsync(DiagnosticIssue? i)
    {
        if (i is null) return;

        switch (i.Fix)
        {
            case FixKind.Tweak:
                {
                    var def = TweakCatalog.Get(i.FixArg);
                    var vm = new TweakItemViewModel(def);
                    // The license check applies only to tweaks flagged as needing a full license.
                    // A refusal at either gate returns before anything is applied, which also
                    // skips the rescan.
                    if (vm.RequiresFull && !LicenseGate.Require(vm.Title, vm.MinTier)) return;
                    if (!await SafetyGate.EnsureAsync()) return;
                    // The tweak is applied on the thread pool, and its result is awaited before
                    // the toast is chosen.
                    var res = await Task.Run(() => TweakEngine.Apply(vm.Def));
                    if (res.Success) ToastService.Success(L.Get(LocalizationKeys.DoctorFixed), vm.Title);
                    else ToastService.Warning(L.Get(LocalizationKeys.DoctorFixFailed), res.FirstError ?? L.Get(LocalizationKeys.CommonEmpty));
                    break;
                }

            case FixKind.EnableRestore:
                // The using block disposes the busy scope whether the enable call finishes or
                // throws.
                using (new BusyScope(L.Get(LocalizationKeys.DoctorEnablingRestore), L.Get(LocalizationKeys.CommonEmpty)))
                {
                    var (ok, msg) = await RestorePointManager.EnableAsync();
                    if (ok) ToastService.Success(L.Get(LocalizationKeys.DoctorRestoreOn), L.Get(LocalizationKeys.CommonEmpty));
                    else ToastService.Error(L.Get(LocalizationKeys.DoctorRestoreFail), msg);
                }
                break;

            case FixKind.EnableTrim:
                if (!await SafetyGate.EnsureAsync()) return;
                if (await SsdOptimizer.EnableTrimAsync()) ToastService.Success(L.Get(LocalizationKeys.DoctorTrimOn), L.Get(LocalizationKeys.CommonEmpty));
                else ToastService.Error(L.Get(LocalizationKeys.DoctorTrimFail), L.Get(LocalizationKeys.CommonEmpty));
                break;

            case FixKind.UltimatePlan:
                // Because of the short-circuit, the safety gate is consulted only after the
                // license gate passes.
                if (!LicenseGate.Require(L.Get(LocalizationKeys.DoctorUnlockPlan), LicenseTier.Basic) || !await SafetyGate.EnsureAsync()) return;
                using (new BusyScope(L.Get(LocalizationKeys.DoctorApplyingPlan), L.Get(LocalizationKeys.CommonEmpty)))
                {
                    var (ok, msg) = await PowerPlanManager.EnableUltimateAsync();
                    if (ok) ToastService.Success(L.Get(LocalizationKeys.DoctorUltimateOn), L.Get(LocalizationKeys.CommonEmpty));
                    else ToastService.Error(L.Get(LocalizationKeys.DoctorPlanFailed), msg);
                }
                break;

            case FixKind.PurgeRam:
                // The purge runs on the thread pool, and its message is shown in both the success
                // and the failure toast.
                var purged = await Task.Run(() => MemoryCleaner.PurgeStandby(L.Get(LocalizationKeys.DoctorStandbyPages)));
                if (purged.ok) ToastService.Success(L.Get(LocalizationKeys.DoctorStandbyCleared), purged.message);
                else ToastService.Error(L.Get(LocalizationKeys.DoctorPurgeFail), purged.message);
                break;

            case FixKind.Navigate:
                // This case returns rather than breaking, so navigating away does not trigger a
                // rescan.
                MainViewModel.Instance.Navigate(i.FixArg);
                return;
        }

        // Reached only by cases that break. Every fix that was attempted rescans here, including
        // ones that failed.
        await ScanAsync();   // re-scan so the score reflects the fix
    }
}
