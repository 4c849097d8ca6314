/*
 * View model for a game-tweaks page. It detects installed games on a worker thread and fills an
 * observable list. It lets the user add or remove custom executables, which are kept in saved
 * settings, and copy a game's launch options. It also flips three per-game tweaks: GPU preference,
 * fullscreen optimizations and priority. Each toggle passes a license gate when switching on and
 * then a safety gate, and applies the change off the UI thread. In every path where a game was
 * given, it re-notifies that game's toggle state so bound switches match the real state.
 */
using System.Collections.ObjectModel;
using LanriVio.Core;
using LanriVio.Core.Gaming;
using LanriVio.Core.Licensing;
using LanriVio.Core.Tweaks;
using LanriVio.UI.Services;
using Microsoft.Win32;

namespace LanriVio.UI.ViewModels;

public sealed class GameSettingsViewModel : ObservableObject, IPage
{
    private readonly ObservableCollection<DetectedGame> games = new();
    private bool loading;
    private string summary = Strings.GameSettings_Summary_Detecting;

    public bool IsLaptop { get; } = PowerPlanManager.HasBattery();

    public System.Collections.ObjectModel.ObservableCollection<LanriVio.Core.Gaming.DetectedGame> Games => games;
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand AddGameCommand { get; }
    public RelayCommand RemoveGameCommand { get; }
    public RelayCommand CopyLaunchCommand { get; }
    public AsyncRelayCommand ToggleGpuCommand { get; }
    public AsyncRelayCommand ToggleFsoCommand { get; }
    public AsyncRelayCommand TogglePriorityCommand { get; }
    public MainViewModel Main => MainViewModel.Instance;
    public bool Loading { get => loading; private set => Set(ref loading, value); }
    public string Summary { get => summary; private set => Set(ref summary, value); }

    public GameSettingsViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        AddGameCommand = new RelayCommand(AddGame);
        RemoveGameCommand = new RelayCommand(RemoveGame);
        CopyLaunchCommand = new RelayCommand(g =>
        {
            // Acts only when the argument is a game with non-null launch options; a clipboard
            // failure becomes an error toast instead of an exception.
            if (g is LanriVio.Core.Gaming.DetectedGame { LaunchOptions: { } opt })
                try
                {
                    System.Windows.Clipboard.SetText(opt);
                    ToastService.Success(Strings.GameSettings_Toast_LaunchCopied, Strings.GameSettings_Toast_LaunchCopiedDetail);
                }
                catch (System.Exception ex) { ToastService.Error(Strings.GameSettings_Toast_ClipboardFailed, ex.Message); }
        });
        // wasOff is true when the flag is not already set, so the value passed to apply is the
        // inverse of the current state: GpuHigh false gives on = true, which calls SetGpuHigh(g,
        // true).
        ToggleGpuCommand = new AsyncRelayCommand(p => ToggleAsync(p as DetectedGame, Strings.GameSettings_Toggle_Gpu, g => g is not { GpuHigh: true }, (g, v) => GameLibrary.SetGpuHigh(g, v)));
        ToggleFsoCommand = new AsyncRelayCommand(p => ToggleAsync(p as DetectedGame, Strings.GameSettings_Toggle_Fso, g => g is not { FsoOff: true }, (g, v) => GameLibrary.SetFsoOff(g, v)));
        TogglePriorityCommand = new AsyncRelayCommand(p => ToggleAsync(p as DetectedGame, Strings.GameSettings_Toggle_Priority, g => g is not { HighPriority: true }, (g, v) => GameLibrary.SetHighPriority(g, v)));
    }

    /// <summary>
    /// Detection runs only on the first visit; later navigations keep the existing list until
    /// Refresh runs.
    /// </summary>
    public Task OnNavigatedToAsync() => games.Count == 0 ? RefreshAsync() : Task.CompletedTask;

    private async Task RefreshAsync()
    {
        Loading = true;
        try
        {
            // Detection runs on the thread pool, and the collection is replaced after the await,
            // so the list holds the old entries until detection finishes.
            var found = await Task.Run(GameLibrary.Detect);
            games.Clear();
            foreach (var g in found) games.Add(g);
            // With 3 games found, the summary is "3" followed by the suffix string.
            Summary = found.Count == 0 ? Strings.GameSettings_Summary_NoneFound : $"{found.Count}{Strings.GameSettings_Summary_TotalSuffix}";
        }
        finally { Loading = false; }
    }

    private async Task ToggleAsync(DetectedGame? g, string label, System.Func<DetectedGame?, bool> wasOff, System.Action<DetectedGame, bool> apply)
    {
        if (g is null) return;
        var on = wasOff(g);
        // The license is checked only when switching on, so any tier may switch a tweak off. On
        // refusal, NotifyToggles pushes the unchanged state back so a flipped switch snaps back.
        if (on && !LicenseGate.Require($"{Strings.GameSettings_Gate_FeaturePrefix}{label}", LicenseTier.Premium)) { g.NotifyToggles(); return; }
        if (await SafetyGate.EnsureAsync())
        {
            g.Busy = true;
            try
            {
                await Task.Run(() => apply(g, on));
                ToastService.Success(g.Name, label + (on ? Strings.GameSettings_Toggle_OnSuffix : Strings.GameSettings_Toggle_OffSuffix));
            }
            catch (System.Exception ex)
            {
                Logger.Error(Strings.GameSettings_Toggle_ErrorLogPrefix + label, ex);
                ToastService.Error(Strings.GameSettings_Toggle_ItemFailedPrefix + g.Name, ex.Message);
                // After a failed apply, the game is refreshed before the finally block notifies,
                // so the switches reflect the state as re-read rather than the attempted one.
                GameLibrary.Refresh(g);
            }
            finally { g.Busy = false; g.NotifyToggles(); }
        }
        else g.NotifyToggles();
    }

    private void AddGame()
    {
        var dlg = new OpenFileDialog { Filter = Strings.GameSettings_Dialog_ExeFilter, Title = Strings.GameSettings_Dialog_Title };
        if (dlg.ShowDialog() != true) return;
        // Paths are compared case-insensitively against the current list, and a duplicate is
        // ignored without any message.
        if (games.Any(g => g.ExePath.Equals(dlg.FileName, System.StringComparison.OrdinalIgnoreCase))) return;
        SettingsManager.Current.CustomGameExePaths.Add(dlg.FileName);
        SettingsManager.Save();
        _ = RefreshAsync();
    }

    private void RemoveGame(object? p)
    {
        // Only custom entries can be removed. Every case-variant copy of the path is dropped from
        // settings, and the item is removed from the list directly without running detection
        // again.
        if (p is not DetectedGame g || !g.IsCustom) return;
        SettingsManager.Current.CustomGameExePaths
            .RemoveAll(s => s.Equals(g.ExePath, System.StringComparison.OrdinalIgnoreCase));
        SettingsManager.Save();
        games.Remove(g);
    }
}
