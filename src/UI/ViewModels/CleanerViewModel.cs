/*
 * Runs a page that scans cleanable categories, deletes the selected ones and manages SSD TRIM. On
 * the first visit the category list is built and each category's change events are hooked, so that
 * selecting or resizing any category recomputes both totals; a scan then runs. Every visit reloads
 * the drive list and TRIM state. Cleaning asks the user to confirm, runs under the shared
 * IsWorking flag, adds the freed megabytes to settings, then rescans and reloads the drives. Each
 * drive row receives ReTrimAsync as its callback.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core;
using LanriVio.Core.Cleaner;
using LanriVio.Core.Licensing;
using LanriVio.Models;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class CleanerViewModel : ObservableObject, IPage
{
    private readonly ObservableCollection<CleanCategory> _categories = new();

    private readonly ObservableCollection<DriveItemViewModel> _drives = new();
    private bool _loaded;
    private string _status = "";
    private string _totalText = "0 B";
    private string _foundText = "";
    private bool _working;
    private string _trimStatus = "…";
    private bool _trimDisabled;
    private string _trimLog = "";

    public CleanerViewModel()
    {
        ScanCommand = new AsyncRelayCommand(ScanAsync);
        // Clean can only run while nothing else is working; the IsWorking setter forces this
        // predicate to be checked again.
        CleanCommand = new AsyncRelayCommand(_ => CleanAsync(), _ => !IsWorking);
        EnableTrimCommand = new AsyncRelayCommand(EnableTrimAsync);
        SelectAllCommand = new RelayCommand(() =>
        {
            // If every non-advanced category is already selected, the loop clears them all;
            // otherwise it selects them all. Advanced categories are never changed here.
            var allChecked = Categories.Where(c => !c.IsAdvanced).All(c => c.IsSelected);
            foreach (var c in Categories.Where(c => !c.IsAdvanced))
                c.IsSelected = !allChecked;
        });
    }

    public ObservableCollection<CleanCategory> Categories => _categories;
    public ObservableCollection<DriveItemViewModel> Drives => _drives;

    public AsyncRelayCommand ScanCommand { get; }
    public AsyncRelayCommand CleanCommand { get; }
    public AsyncRelayCommand EnableTrimCommand { get; }
    public RelayCommand SelectAllCommand { get; }

    public async Task OnNavigatedToAsync()
    {
        // Categories are built and scanned only on the first visit, but drives refresh on every
        // visit.
        if (!_loaded)
        {
            _loaded = true;
            RebuildCategories();
            await ScanAsync();
        }
        await RefreshDrivesAsync();
    }

    private void RebuildCategories()
    {
        // Handlers are removed before clearing, so discarded categories stop triggering
        // recalculation and no category is subscribed twice.
        foreach (var c in _categories) c.PropertyChanged -= OnCategoryChanged;
        _categories.Clear();
        foreach (var c in DeepCleaner.BuildCategories())
        {
            c.PropertyChanged += OnCategoryChanged;
            _categories.Add(c);
        }
    }

    private void OnCategoryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CleanCategory.IsSelected) or nameof(CleanCategory.SizeBytes))
            RecalculateTotal();
    }

    // ---- state ----

    public bool IsWorking
    {
        get => _working;
        // Set returns true only when the value actually changes, and only then are the commands'
        // CanExecute states re-queried.
        private set { if (Set(ref _working, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public string TotalText { get => _totalText; private set => Set(ref _totalText, value); }
    public string FoundText { get => _foundText; private set => Set(ref _foundText, value); }

    private void RecalculateTotal()
    {
        // For example, a selected 100 MB category and an unselected 50 MB one give a TotalText of
        // 100 MB and a FoundText of 150 MB.
        var selectedBytes = _categories.Where(c => c.IsSelected).Sum(c => c.SizeBytes);
        var foundBytes = _categories.Sum(c => c.SizeBytes);
        TotalText = Format.Bytes(selectedBytes);
        FoundText = "发现 " + Format.Bytes(foundBytes) + " 可清理";
    }

    private async Task ScanAsync()
    {
        // The scan can be started before the first visit, so the categories are built here if the
        // list is still empty.
        if (_categories.Count == 0) RebuildCategories();
        IsWorking = true;
        try
        {
            // The scanner receives a copy of the list, and each progress message becomes the
            // Status.
            await DeepCleaner.ScanAsync(_categories.ToList(), new Progress<string>(s => Status = s));
            RecalculateTotal();
            Status = "扫描完成 · " + DateTime.Now.ToString("HH:mm");
        }
        finally
        {
            // The finally block clears IsWorking even if the scan throws.
            IsWorking = false;
        }
    }

    private async Task CleanAsync()
    {
        // Selected categories with zero bytes are left out, so an empty selection and an all-empty
        // selection both end at the toast.
        var targets = _categories.Where(c => c.IsSelected && c.SizeBytes > 0).ToList();
        if (targets.Count == 0)
        {
            ToastService.Info("没有可清理的内容", "可先执行一次深度扫描。");
            return;
        }
        var total = targets.Sum(t => t.SizeBytes);
        if (!DialogService.Confirm(
                "确认深度清理",
                $"将释放约 {Format.Bytes(total)}，涉及：\n" + string.Join("\n", targets.Select(t => "  · " + t.Name + "  " + t.SizeText)) + "\n\n仅删除系统与软件的临时/缓存文件。",
                "开始清理"))
            return;

        IsWorking = true;
        CleanResult res;
        try
        {
            // The busy overlay is disposed at the end of the try block, before IsWorking is
            // cleared.
            using var scope = new BusyScope("正在清理…", "");
            res = await DeepCleaner.CleanAsync(targets, new Progress<string>(scope.Update));
        }
        finally
        {
            IsWorking = false;
        }
        // This is reached only when CleanAsync returned; an exception skips the toast, the stats
        // and the rescan.
        ToastService.Success(Format.Bytes(res.FreedBytes) + " 已释放",
            $"{res.Deleted:N0} 项已删除 · {res.Skipped:N0} 项已跳过（可能被占用）");
        // record key stats
        SettingsManager.Current.TotalFreedMb += res.FreedBytes / 1024.0 / 1024;
        SettingsManager.Save();
        // The rescan makes the category sizes show what is left after cleaning.
        await ScanAsync();
        await RefreshDrivesAsync();
    }

    // ---- TRIM ----

    public string TrimStatus { get => _trimStatus; private set => Set(ref _trimStatus, value); }
    public bool TrimDisabled { get => _trimDisabled; private set => Set(ref _trimDisabled, value); }
    public string TrimLog { get => _trimLog; private set => Set(ref _trimLog, value); }

    private async Task RefreshDrivesAsync()
    {
        var list = await SsdOptimizer.GetDrivesAsync();
        Drives.Clear();
        foreach (var d in list)
            Drives.Add(new DriveItemViewModel(d, ReTrimAsync));
        var trim = await SsdOptimizer.IsTrimEnabledAsync();
        // A null state (unknown) leaves TrimDisabled false; only a definite false sets it.
        TrimDisabled = trim == false;
        TrimStatus = trim switch
        {
            true => "Windows TRIM 已启用",
            false => "Windows TRIM 未启用（可点击下方按钮开启）",
            null => "无法读取 TRIM 状态"
        };
    }

    private async Task EnableTrimAsync()
    {
        // Nothing is changed unless the safety gate passes, and the drives are refreshed whether
        // enabling succeeds or fails.
        if (!await SafetyGate.EnsureAsync()) return;
        var ok = await SsdOptimizer.EnableTrimAsync();
        if (ok) ToastService.Success("已开启 Windows TRIM");
        else ToastService.Error("开启 TRIM 失败");
        await RefreshDrivesAsync();
    }

    private async Task ReTrimAsync(DriveItemViewModel vm)
    {
        // Without the required license tier the row is left untouched.
        if (!LicenseGate.Require("SSD 手动优化", LicenseTier.Basic)) return;
        vm.Busy = true;
        vm.LastResult = "正在执行…";
        try
        {
            var (ok, detail) = await SsdOptimizer.ReTrimAsync(vm.Drive);
            vm.LastResult = ok ? $"已优化 · {DateTime.Now:HH:mm}" : "执行失败";
            TrimLog = "[" + vm.Drive.Letter + "] " + detail;
            // The failure toast shows only the first 140 characters of the detail plus an
            // ellipsis, while TrimLog keeps the full text.
            if (ok) ToastService.Success("磁盘 " + vm.Drive.Letter + " 优化已请求", "系统将在后台完成优化。");
            else ToastService.Error("磁盘 " + vm.Drive.Letter + " 优化失败", detail.Length > 140 ? detail[..140] + "…" : detail);
        }
        finally
        {
            // The finally block clears Busy even if the optimiser throws.
            vm.Busy = false;
        }
    }
}
