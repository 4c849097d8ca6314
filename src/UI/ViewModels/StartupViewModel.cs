/*
 * Lists startup entries and lets the user enable, disable, delete or locate them. StartupManager
 * calls run on worker threads, and Items and Summary are updated after each await on the awaiting
 * context. Every change first passes SafetyGate.EnsureAsync, and deletion also needs a
 * confirmation dialog. After a refresh, toggle or delete, UpdateSummary recounts entries. A
 * refused or failed toggle calls Resync so the item shows its stored state again.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

/// <summary>Startup program manager.</summary>
public sealed class StartupViewModel : ObservableObject, IPage
{
    public ObservableCollection<StartupItem> Items { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand OpenLocationCommand { get; }

    public Task OnNavigatedToAsync() => RefreshAsync();

    public StartupViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync());
        ToggleCommand = new AsyncRelayCommand(p => ToggleAsync(p));
        DeleteCommand = new AsyncRelayCommand(p => DeleteAsync(p));
        OpenLocationCommand = new RelayCommand(OpenLocation);
    }

    private bool _loading;
    public bool Loading { get => _loading; private set => Set(ref _loading, value); }

    private string _summary = c.lj.dei();
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>
    /// Loading is reset in finally, so a failing GetAll still clears the busy indicator, and Items
    /// is cleared only once the new list is ready.
    /// </summary>
    private async Task RefreshAsync()
    {
        Loading = true;
        try
        {
            var list = await Task.Run(() => StartupManager.GetAll());
            Items.Clear();
            foreach (var i in list) Items.Add(i);
            UpdateSummary();
        }
        finally { Loading = false; }
    }

    private void UpdateSummary()
    {
        int enabled = Items.Count(i => i.Enabled);
        // Counts are spliced between text fragments: with 5 items of which 3 are enabled, the
        // numbers 5, 3 and 2 appear in that order.
        Summary = Items.Count + c.lj.fpp() + enabled + c.lj.fpq() + (Items.Count - enabled) + c.lj.fpr();
    }

    private async Task ToggleAsync(object? p)
    {
        if (p is not StartupItem item) return;
        // The target state is captured before any await as the inverse of what the item shows now.
        bool desired = !item.Enabled;
        if (!item.CanToggle)
        {
            ToastService.Info(c.lj.gvk(), c.lj.gvl());
            // Re-sync the item with actual state so the UI returns to previous.
            Resync(item);
            return;
        }
        if (!await SafetyGate.EnsureAsync()) { Resync(item); return; }

        // Busy is cleared and the summary recounted in finally, whether SetEnabled succeeds or
        // throws.
        item.Busy = true;
        try
        {
            await Task.Run(() => StartupManager.SetEnabled(item, desired));
            ToastService.Success(desired ? c.lj.gvn() : c.lj.gvm(), item.Name);
        }
        catch (Exception ex)
        {
            Logger.Error("Не удалось переключить " + item.Name, ex);
            ToastService.Error("Автозапуск " + item.Name, ex.Message);
            Resync(item);
        }
        finally { item.Busy = false; UpdateSummary(); }
    }

    /// <summary>
    /// Sets Enabled to the opposite value and back. The value ends unchanged, but it passes through
    /// the setter twice so any bound view re-reads it.
    /// </summary>
    private static void Resync(StartupItem item)
    {
        bool current = item.Enabled;
        item.Enabled = !current;
        item.Enabled = current;
    }

    private async Task DeleteAsync(object? p)
    {
        if (p is not StartupItem item) return;
        if (!DialogService.Confirm(c.lj.gve(), c.lj.dir() + item.Name + c.lj.gvf() + item.Command, c.lj.gvg(), c.lj.fdu(), true)) return;
        if (!await SafetyGate.EnsureAsync()) return;

        try
        {
            await Task.Run(() => StartupManager.Delete(item));
            // The item leaves the list only after Delete returns without throwing; on failure it
            // stays, and the user sees only a toast.
            Items.Remove(item);
            UpdateSummary();
            ToastService.Success(c.lj.gvh(), item.Name);
        }
        catch (Exception ex)
        {
            Logger.Error("Не удалось удалить из автозагрузки " + item.Name, ex);
            ToastService.Error(c.lj.gvj(), ex.Message);
        }
    }

    private void OpenLocation(object? p)
    {
        if (p is not StartupItem item) return;
        // FilePath is preferred over ExePath, and the location opens only for a file that exists;
        // otherwise a warning toast is shown.
        var target = item.FilePath ?? item.ExePath;
        if (target != null && File.Exists(target))
            Process.Start(new ProcessStartInfo(c.lj.fps(), c.lj.fpt() + target + c.lj.fpu()) { UseShellExecute = true });
        else
            ToastService.Warning(c.lj.fpv(), c.lj.fpw());
    }
}
