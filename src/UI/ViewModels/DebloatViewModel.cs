using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.Services;
using Wpf.Ui.Controls;

namespace LanriVio.UI.ViewModels;

/// <summary>
/// View-model for the <b>Privacy &amp; Debloat</b> section.
/// </summary>
public sealed class DebloatViewModel : ObservableObject, IPage
{
    private const int FilterModeAll = 0;
    private const int FilterModeSafe = 1;
    private const int FilterModeAdvanced = 2;

    /// <summary>Gets the raw, untruncated collection of all section tweaks.</summary>
    public ObservableCollection<TweakItemViewModel> Tweaks { get; }

    /// <summary>Gets the filtered view of <see cref="Tweaks"/>.</summary>
    public ICollectionView View { get; }

    /// <summary>Gets the command that applies every safe, not-yet-applied tweak in one pass.</summary>
    public AsyncRelayCommand ApplyAllSafeCommand { get; }

    /// <summary>Initialises a new instance of the <see cref="DebloatViewModel"/> class.</summary>
    public DebloatViewModel()
    {
        Tweaks = new ObservableCollection<TweakItemViewModel>(
            TweakCatalog.ByCategory(TweakCategory.Privacy, TweakCategory.Debloat).Select(static d => new TweakItemViewModel(d)));

        // Each row's IsApplied change updates the counter live. Rows are only created here, so no
        // later subscriptions are needed.
        foreach (TweakItemViewModel tweak in Tweaks)
            tweak.PropertyChanged += OnTweakChanged;

        // The default view is shared with any other binding to Tweaks, so this filter applies
        // there too.
        View = CollectionViewSource.GetDefaultView(Tweaks);
        View.Filter = Predicate;

        ApplyAllSafeCommand = new AsyncRelayCommand(ApplyAllSafeAsync);
    }

    /// <inheritdoc/>
    public async Task OnNavigatedToAsync()
    {
        // Tweaks are refreshed one after another, and the progress is computed once at the end.
        foreach (TweakItemViewModel tweak in Tweaks)
            await tweak.RefreshAsync();
        UpdateProgress();
    }

    private int filterMode;
    /// <summary>
    /// The loading text is shown until the first UpdateProgress replaces it.
    /// </summary>
    private string countText = L.Get("TwdPageLoading");
    private double progress;

    /// <summary>Gets or sets a value indicating whether the "All" filter is active.</summary>
    public bool FilterAll
    {
        get => filterMode == FilterModeAll;
        // Only a true value switches the mode. Radio-style bindings write false to the old option,
        // and that must not reset the filter.
        set { if (value) SetFilterMode(FilterModeAll); }
    }

    /// <summary>Gets or sets a value indicating whether the "Safe" filter is active.</summary>
    public bool FilterSafe
    {
        get => filterMode == FilterModeSafe;
        set { if (value) SetFilterMode(FilterModeSafe); }
    }

    /// <summary>Gets or sets a value indicating whether the "Advanced" filter is active.</summary>
    public bool FilterAdvanced
    {
        get => filterMode == FilterModeAdvanced;
        set { if (value) SetFilterMode(FilterModeAdvanced); }
    }

    private void SetFilterMode(int mode)
    {
        filterMode = mode;
        View.Refresh();
        // All three flags are raised together because setting one mode clears the other two.
        OnPropertiesChanged(nameof(FilterAll), nameof(FilterSafe), nameof(FilterAdvanced));
    }

    /// <summary>Gets the localized "x of y applied" text shown above the progress bar.</summary>
    public string CountText
    {
        get => countText;
        private set => Set(ref countText, value);
    }

    /// <summary>Gets the 0..100 percentage of <see cref="Tweaks"/> that are applied.</summary>
    public double Progress
    {
        get => progress;
        private set => Set(ref progress, value);
    }

    private void UpdateProgress()
    {
        int applied = Tweaks.Count(static t => t.IsApplied);
        CountText = $"{applied} / {Tweaks.Count} {L.Get("TwdAppliedSuffix")}";
        // An empty list would divide by zero, so it shows 0. Example: 3 of 12 applied gives 25.
        Progress = Tweaks.Count == 0 ? 0 : applied * 100.0 / Tweaks.Count;
    }

    private void OnTweakChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsApplied affects the count, so other property changes are ignored.
        if (e.PropertyName == nameof(TweakItemViewModel.IsApplied))
            UpdateProgress();
    }

    private bool Predicate(object item)
    {
        if (item is not TweakItemViewModel tweak)
            return false;

        // Any mode other than the three constants hides every row.
        return filterMode switch
        {
            FilterModeAll => true,
            FilterModeSafe => !tweak.IsAdvanced,
            FilterModeAdvanced => tweak.IsAdvanced,
            _ => false,
        };
    }

    /// <summary>
    /// Applies only non-advanced tweaks not yet applied, and only after the user confirms and the
    /// safety gate passes. Each early return leaves every tweak untouched.
    /// </summary>
    private async Task ApplyAllSafeAsync()
    {
        // The list is taken once, before the dialog, so the confirmation text names exactly the
        // tweaks that will be passed to ApplyManyAsync.
        List<TweakItemViewModel> pending = Tweaks.Where(static t => !t.IsAdvanced && !t.IsApplied).ToList();
        if (pending.Count == 0)
        {
            ToastService.Info(L.Get("TwdNothingToApplyTitle"), L.Get("TwdNothingToApplyBody"));
            return;
        }

        bool confirmed = DialogService.Confirm(
            L.Get("TwdConfirmTitle"),
            L.Get("TwdConfirmBodyPrefix") + string.Join(", ", pending.Select(static t => L.Get("TwdListBullet") + t.Title))
                + L.Get("TwdConfirmBodySuffix"),
            L.Get("CommonApply"),
            L.Get("CommonCancel"),
            false);
        if (!confirmed)
            return;

        // Declining the safety check after confirming still cancels without changes.
        if (!await SafetyGate.EnsureAsync())
            return;

        using BusyScope _ = new(L.Get("BusyApplying"), L.Get("TwdBusyNote"));
        (int succeeded, int failed, bool usedFallback) = await TweakItemViewModel.ApplyManyAsync(pending);
        // Runs once after the batch so the count reflects the final state, even when some tweaks
        // failed.
        UpdateProgress();

        if (failed == 0)
        {
            ToastService.Success(
                $"{succeeded}{L.Get("TwdApplySucceededSuffix")}",
                usedFallback ? L.Get("TwdApplySucceededFallback") : L.Get("TwdBusyNote"));
        }
        else
        {
            ToastService.Warning(
                $"{succeeded}{L.Get("TwdApplyPartialMid")}{failed}{L.Get("TwdApplyPartialSuffix")}",
                L.Get("TwdApplyPartialNote"));
        }
    }
}
