/*
 * Backs the backup and undo page. It shows how many changes are recorded, the tail of the log,
 * whether System Restore is on and up to twelve restore points, and it runs undo-all, restore
 * point creation and enabling System Restore. Each long action runs inside a BusyScope and then
 * reloads the page state through OnNavigatedToAsync or RefreshSummary. The summary also refreshes
 * whenever BackupManager raises Changed. DriveItemViewModel wraps one drive with a trim command
 * that delegates to a callback supplied by its owner.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using LanriVio.Core;
using LanriVio.Core.Backup;
using LanriVio.Models;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class BackupViewModel : ObservableObject, IPage
{
    public ObservableCollection<RestorePointInfo> RestorePoints { get; } = [];

    public AsyncRelayCommand UndoAllCommand { get; }
    public AsyncRelayCommand CreatePointCommand { get; }
    public AsyncRelayCommand EnableRestoreCommand { get; }
    public RelayCommand OpenRstruiCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand RefreshLogCommand { get; }

    public string DataFolder => AppPaths.DataDir;

    public BackupViewModel()
    {
        UndoAllCommand = new AsyncRelayCommand(UndoAllAsync);
        CreatePointCommand = new AsyncRelayCommand(CreatePointAsync);
        EnableRestoreCommand = new AsyncRelayCommand(EnableRestoreAsync);
        OpenRstruiCommand = new RelayCommand(() => Launch(ProcessRunner.System32("rstrui.exe")));
        // The folder path is wrapped in quotes so that a path containing spaces reaches
        // explorer.exe as a single argument.
        OpenFolderCommand = new RelayCommand(() => Launch("explorer.exe", "\"" + AppPaths.DataDir + "\""));
        RefreshLogCommand = new RelayCommand(RefreshLog);

        // The summary stays current when the change ledger changes while the page is open, not
        // only when the user navigates to it.
        BackupManager.Changed += OnChangelogChanged;
        RefreshSummary();
    }

    /// <summary>
    /// RestorePoints is cleared and then refilled with at most the first 12 entries in ListAsync
    /// order. NoRestorePoints is computed afterwards, so an empty result sets it to true.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        RefreshSummary();
        LogText = Logger.ReadTail(400);
        SystemRestoreEnabled = RestorePointManager.IsEnabled();
        var points = await RestorePointManager.ListAsync();
        RestorePoints.Clear();
        foreach (var point in points.Take(12)) RestorePoints.Add(point);
        NoRestorePoints = RestorePoints.Count == 0;
    }

    private int _changeCount;
    public int ChangeCount { get => _changeCount; private set => Set(ref _changeCount, value); }

    private string _backupInfo = "";
    public string BackupInfo { get => _backupInfo; private set => Set(ref _backupInfo, value); }

    /// <summary>
    /// Starts as true until OnNavigatedToAsync replaces it with the value from
    /// RestorePointManager.IsEnabled.
    /// </summary>
    private bool _systemRestoreEnabled = true;
    public bool SystemRestoreEnabled { get => _systemRestoreEnabled; private set => Set(ref _systemRestoreEnabled, value); }

    private bool _noRestorePoints;
    public bool NoRestorePoints { get => _noRestorePoints; private set => Set(ref _noRestorePoints, value); }

    private string _logText = "";
    public string LogText { get => _logText; private set => Set(ref _logText, value); }

    private void RefreshSummary()
    {
        ChangeCount = BackupManager.ChangeCount;
        // With a count of 3 this reads "3 changes are recorded and can be undone." followed by
        // UpdatedAt formatted as yyyy.MM.dd HH:mm.
        BackupInfo = ChangeCount == 0 ? "No changes have been made yet." : $"{ChangeCount} changes are recorded and can be undone. {BackupManager.UpdatedAt:yyyy.MM.dd HH:mm}";
    }

    private async Task UndoAllAsync()
    {
        // This guard uses the count cached by the last RefreshSummary, not a fresh read from
        // BackupManager.
        if (ChangeCount == 0)
        {
            ToastService.Info("Nothing to Undo", "No changes have been recorded yet.");
            return;
        }
        if (!DialogService.Confirm("Undo All Optimizations", $"LanriVio will automatically undo {ChangeCount} changes recorded in its change ledger.\nValues created by LanriVio are deleted, and changed values are restored to their original values.\nIf the PC was restarted after optimization, some changes may not be undoable automatically.", "Undo All") ) return;
        using var busy = new BusyScope("Undoing...");
        // Progress<T> captures the current synchronization context, so busy.Update receives each
        // message on the thread that created it.
        var progress = new Progress<string>(busy.Update);
        var report = await UndoService.UndoAllAsync(progress);
        // Other loaded pages are refreshed because the undo changes values they display.
        MainViewModel.Instance.RefreshLoadedPages();
        RefreshSummary();
        LogText = Logger.ReadTail(400);
        if (report.Failed == 0)
            DialogService.Info("Undo Complete", $"{report.Restored} items have been restored to their original state.");
        else
        {
            // For example, 5 restored and 2 failed gives "5 items restored, 2 failed to restore."
            // Only the first six errors are listed.
            var sb = new StringBuilder($"{report.Restored} items restored, {report.Failed} failed to restore.\n");
            foreach (var e in report.Errors.Take(6)) sb.AppendLine($"  · {e}");
            sb.Append("Check the log for details.");
            DialogService.Info("Some Failed", sb.ToString());
        }
    }

    private async Task CreatePointAsync()
    {
        using var busy = new BusyScope("Creating a restore point...", "This may take a minute.");
        // The name contains only the date, so several points created on the same day share the
        // same name.
        var name = $"LanriVio - {DateTime.Now:yyyy-MM-dd}";
        var (ok, message) = await RestorePointManager.CreateAsync(name);
        if (ok) ToastService.Success("System Restore Point", "A new restore point has been created.");
        else ToastService.Error("Failed to Create a Restore Point", message);
        // Reloading the page makes a new point appear in RestorePoints, whether creation succeeded
        // or not.
        await OnNavigatedToAsync();
    }

    private async Task EnableRestoreAsync()
    {
        using var busy = new BusyScope("Turning on System Restore for C:...");
        var (ok, message) = await RestorePointManager.EnableAsync();
        if (ok) ToastService.Success("System Restore", message);
        else ToastService.Error("System Restore Failed", message);
        // Reloading the page updates SystemRestoreEnabled from a fresh query.
        await OnNavigatedToAsync();
    }

    private static void Launch(string file, string? args = null)
    {
        // With UseShellExecute the shell resolves the file. A failure to start it is shown as an
        // error toast instead of being thrown.
        try { Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = true }); }
        catch (Exception ex) { ToastService.Error("Error", ex.Message); }
    }

    private void RefreshLog() => LogText = Logger.ReadTail(400);

    /// <summary>
    /// BeginInvoke queues RefreshSummary on the UI dispatcher without waiting for it. When
    /// Application.Current is null, nothing is refreshed.
    /// </summary>
    private void OnChangelogChanged() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshSummary);
}

public sealed class DriveItemViewModel : ObservableObject
{
    public DriveModel Drive { get; }
    public AsyncRelayCommand TrimCommand { get; }

    private bool _busy;
    private string _lastResult = "";

    public DriveItemViewModel(DriveModel d, Func<DriveItemViewModel, Task> trim)
    {
        Drive = d;
        // The command passes this item to the owner's callback, so the owner can set Busy and
        // LastResult on it.
        TrimCommand = new AsyncRelayCommand(() => trim(this));
    }
    public bool Busy { get => _busy; set => Set(ref _busy, value); }
    public string LastResult { get => _lastResult; set => Set(ref _lastResult, value); }
    public bool CanTrim => Drive.IsSsd;
    /// <summary>
    /// IsSsd is checked first. A MediaType of "SCM" is only consulted when IsSsd is false, and any
    /// other value falls through to the HDD note.
    /// </summary>
    public string TypeNote => Drive.IsSsd ? "SSD — TRIM available" : Drive.MediaType == "SCM" ? "SCM — TRIM available" : "HDD — TRIM not applicable";
}
