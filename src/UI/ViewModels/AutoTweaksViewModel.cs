/*
 * Profiles the machine, lists tweak recommendations, and applies the ones the user selects.
 * Analysis runs automatically on the first navigation to the page, and again on demand through
 * AnalyzeCommand. Each run fills the hardware text properties and replaces the contents of Items.
 * Applying takes the selected items that are not done and passes them through licence,
 * confirmation and safety gates before calling the engine. It then refreshes the summary and the
 * other loaded pages.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using LanriVio.Core;
using LanriVio.Core.Licensing;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class AutoTweaksViewModel : ObservableObject, IPage
{
    private readonly ObservableCollection<Recommendation> _items = new();
    private bool _analyzing;
    /// <summary>
    /// Becomes true only after the engine's analysis returns, so if analysis throws, the next
    /// navigation tries again.
    /// </summary>
    private bool _didAnalyze;

    public ObservableCollection<Recommendation> Items => _items;
    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public MainViewModel Main => MainViewModel.Instance;

    public AutoTweaksViewModel()
    {
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync);
        ApplyCommand = new AsyncRelayCommand(ApplyAsync);
    }

    public async Task OnNavigatedToAsync()
    {
        // Later navigations keep the existing list instead of analysing again.
        if (!_didAnalyze) await AnalyzeAsync();
    }

    public bool Analyzing { get => _analyzing; private set => Set(ref _analyzing, value, S.F62D); }

    private string _pcKind = S.F62B;
    private string _cpuText = S.F62E;
    private string _gpuText = S.F62E;
    private string _ramText = S.F62E;
    private string _storageText = S.F62E;
    private string _securityText = S.F62E;
    private string _summary = S.F62E;

    public string PcKind { get => _pcKind; private set => Set(ref _pcKind, value, S.F630); }
    public string CpuText { get => _cpuText; private set => Set(ref _cpuText, value, S.F631); }
    public string GpuText { get => _gpuText; private set => Set(ref _gpuText, value, S.F632); }
    public string RamText { get => _ramText; private set => Set(ref _ramText, value, S.F625); }
    public string StorageText { get => _storageText; private set => Set(ref _storageText, value, S.F633); }
    public string SecurityText { get => _securityText; private set => Set(ref _securityText, value, S.F634); }
    public string Summary { get => _summary; private set => Set(ref _summary, value, S.F58A); }

    private async Task AnalyzeAsync()
    {
        Analyzing = true;
        try
        {
            var (profile, found) = await AutoTweaksEngine.AnalyzeAsync();
            _didAnalyze = true;
            PcKind = profile.Kind;
            // The SMT suffix is appended only when the profile reports SMT; otherwise the same
            // text the fields start with is appended.
            CpuText = profile.Cpu + (profile.Smt ? S.F635 : S.F62E);
            GpuText = profile.Gpu;
            RamText = $"{profile.RamGb:F0}{S.F636}";
            StorageText = profile.Ssd ? S.F637 : S.F638;
            SecurityText = profile.Hvci ? S.F639 : S.F63A;

            // Clearing and refilling keeps the same collection instance that Items exposes, so
            // views bound to it stay attached.
            _items.Clear();
            foreach (var r in found) _items.Add(r);
            // The summary is rebuilt here because the list has just been replaced.
            RefreshSummary();
        }
        finally { Analyzing = false; }
    }

    private void RefreshSummary()
    {
        // For example, 5 items with 2 done gives 3 pending, and 2 as the second number in the
        // summary.
        int pending = _items.Count(r => !r.Done);
        Summary = pending == 0 ? S.F63F : $"{pending}{S.F64A}{_items.Count - pending}{S.F64B}";
    }

    private async Task ApplyAsync()
    {
        // Items already done are skipped even if they are still selected.
        var chosen = _items.Where(r => r.Selected && !r.Done).ToList();
        if (chosen.Count == 0)
        {
            ToastService.Info(S.F63B, S.F63C);
            return;
        }
        if (!LicenseGate.Require(S.F633B, LicenseTier.Premium)) return;   // tweaking is a Premium feature
        if (!DialogService.Confirm(
                S.F63D,
                S.F63E + string.Join(S.F64C, chosen.Select(r => S.F640 + r.Title)) + S.F641,
                S.F642, S.F643)) return;    // confirm before affecting the system
        if (!await SafetyGate.EnsureAsync()) return;   // safety checks before potentially impacting the OS

        // Disposal at the end of the method closes the busy indicator on every exit path,
        // including exceptions. Progress strings from the engine update it while it is open.
        using var busy = new BusyScope(S.F644);
        // Zero failed means every chosen tweak applied, otherwise ok and failed are shown together
        // in a warning.
        var (ok, failed, reboot) = await AutoTweaksEngine.ApplyAsync(chosen, new Progress<string>(busy.Update));
        // The summary is recounted from each item's Done flag after the engine returns.
        RefreshSummary();
        MainViewModel.Instance.RefreshLoadedPages();
        // The reboot flag is used only when nothing failed; the warning ignores it.
        if (failed == 0) ToastService.Success($"{ok}{S.F645}", reboot ? S.F646 : S.F62E);
        else ToastService.Warning($"{ok}{S.F647}{failed}{S.F648}", S.F649);
    }
}
