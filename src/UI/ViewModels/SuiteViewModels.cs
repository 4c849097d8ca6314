/*
 * Two page view models, one listing scanned drivers and one listing installed programs and store
 * apps for removal. Each loads on first navigation while its list is empty and refills its
 * observable collections only after the awaited work returns, setting Loading around the work and
 * clearing it in a finally so a failure still clears it. The driver page tallies results by status
 * code. The uninstaller filters and sorts programs through a collection view and reloads the whole
 * list after each uninstall.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LanriVio.Core.Tools;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class DriversViewModel : ObservableObject, IPage
{
    public ObservableCollection<DriverInfo> Drivers { get; } = new();
    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand OpenUrlCommand { get; }
    public RelayCommand WindowsUpdateCommand { get; }

    public DriversViewModel()
    {
        ScanCommand = new AsyncRelayCommand(() => Load());
        // Parameters that are not a DriverInfo, or that have no UpdateUrl, do nothing.
        OpenUrlCommand = new RelayCommand(p => { if (p is DriverInfo d && d.UpdateUrl != null) ShellOpener.Open(d.UpdateUrl); });
        WindowsUpdateCommand = new RelayCommand(() => ShellOpener.Open("ms-settings:windowsupdate"));
    }

    /// <summary>
    /// Scans only on first visit while the list is empty; passes false so this automatic scan may
    /// reuse the scanner's cached list.
    /// </summary>
    public Task OnNavigatedToAsync() => Drivers.Count == 0 ? Load(false) : Task.CompletedTask;

    private bool _loading;
    public bool Loading { get => _loading; private set => Set(ref _loading, value); }

    private int _oldCount;
    public int OldCount { get => _oldCount; private set => Set(ref _oldCount, value); }
    private int _checkCount;
    public int CheckCount { get => _checkCount; private set => Set(ref _checkCount, value); }
    private int _okCount;
    public int OkCount { get => _okCount; private set => Set(ref _okCount, value); }

    /// <summary>
    /// force is forwarded to the scanner and bypasses its cache. The list is replaced only
    /// after the scan returns, so a failed scan keeps the previous results and still clears
    /// Loading.
    /// </summary>
    private async Task Load(bool force = true)
    {
        Loading = true;
        try
        {
            var list = await DriverScanner.ScanAsync(force);
            Drivers.Clear();
            foreach (var d in list) Drivers.Add(d);
            // Each tally counts one status code, so codes other than 0, 1 and 2 are counted in
            // none. For example, statuses [0,2,2,5] give OldCount 2, CheckCount 0 and OkCount 1.
            OldCount = list.Count(d => d.Status == 2);
            CheckCount = list.Count(d => d.Status == 1);
            OkCount = list.Count(d => d.Status == 0);
        }
        finally { Loading = false; }
    }
}

public sealed class UninstallerViewModel : ObservableObject, IPage
{
    public ObservableCollection<InstalledApp> Programs { get; } = new();
    public ObservableCollection<StoreApp> StoreApps { get; } = new();
    public ICollectionView View { get; }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public AsyncRelayCommand RemoveStoreCommand { get; }

    public UninstallerViewModel()
    {
        // Filtering and sorting act on this view, so Programs itself keeps the order in which the
        // loader added the items.
        View = System.Windows.Data.CollectionViewSource.GetDefaultView(Programs);
        // A blank Search shows every program. Otherwise an item passes on a case-insensitive
        // substring match in Name or Publisher, so "edit" matches "Text Editor".
        View.Filter = o =>
        {
            if (o is not InstalledApp a) return false;
            return string.IsNullOrWhiteSpace(Search)
                || a.Name.Contains(Search, StringComparison.OrdinalIgnoreCase)
                || a.Publisher.Contains(Search, StringComparison.OrdinalIgnoreCase);
        };
        RefreshCommand = new AsyncRelayCommand(Load);
        UninstallCommand = new AsyncRelayCommand(o => UninstallProgram(o as InstalledApp));
        RemoveStoreCommand = new AsyncRelayCommand(o => RemoveStore(o as StoreApp));
    }

    public Task OnNavigatedToAsync() => Programs.Count == 0 ? Load() : Task.CompletedTask;

    private string _search = string.Empty;
    public string Search
    {
        get => _search;
        // The view is refreshed only when Set reports a change, so assigning the same text does
        // not refilter.
        set { if (Set(ref _search, value)) View.Refresh(); }
    }

    /// <summary>
    /// One flag backs both radio-style properties. Assigning false to either is ignored, so the
    /// mode only changes when the other property is set to true.
    /// </summary>
    private bool _bySize;
    public bool SortByName
    {
        get => !_bySize;
        set { if (value) { _bySize = false; ApplySort(); } }
    }
    public bool SortBySize
    {
        get => _bySize;
        set { if (value) { _bySize = true; ApplySort(); } }
    }

    private void ApplySort()
    {
        View.SortDescriptions.Clear();
        View.SortDescriptions.Add(_bySize
            ? new SortDescription("SizeBytes", ListSortDirection.Descending)
            : new SortDescription("Name", ListSortDirection.Ascending));
        // Both names are raised because changing the single flag flips both getters.
        OnPropertiesChanged(nameof(SortByName), nameof(SortBySize));
    }

    private bool _loading;
    public bool Loading { get => _loading; private set => Set(ref _loading, value); }

    private string _summary = string.Empty;
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private async Task Load()
    {
        Loading = true;
        try
        {
            // Reading programs and extracting icons run off the calling thread. Programs is
            // changed only after the await, back on the caller's context.
            var list = await Task.Run(() =>
            {
                var r = AppUninstaller.GetPrograms();
                foreach (var a in r)
                    if (a.IconPath != null && System.IO.File.Exists(a.IconPath))
                        a.Icon = StartupManager.GetIcon(a.IconPath);
                return r;
            });
            Programs.Clear();
            foreach (var a in list) Programs.Add(a);
            // The current sort is re-applied after the refill.
            ApplySort();
            Summary = L.Format("Common.ProgramsSummary", list.Count, Format.Bytes(list.Sum(p => p.SizeBytes)));

            // The store list is fetched after Programs is already refilled. If this call throws,
            // the new program list stays and only the store list is left unchanged.
            var bloat = await AppUninstaller.GetStoreBloatAsync();
            StoreApps.Clear();
            foreach (var s in bloat.Where(p => p.Installed)) StoreApps.Add(s);
            // NoBloat is computed from StoreApps, so its change must be raised by hand whenever
            // that collection changes.
            OnPropertyChanged(nameof(NoBloat));
        }
        finally { Loading = false; }
    }

    public bool NoBloat => StoreApps.Count == 0;

    private async Task UninstallProgram(InstalledApp? app)
    {
        if (app == null) return;
        if (!DialogService.Confirm(L.Format("Dialog.UninstallApp", app.Name),
            string.IsNullOrEmpty(app.Publisher)
                ? Strings.ConfirmUninstall
                : L.Format("Common.PublisherConfirm", app.Publisher),
            Strings.Silent)) return;
        app.Busy = true;
        try
        {
            // Busy is cleared in the finally before the reload, even if UninstallAsync throws.
            if (!await AppUninstaller.UninstallAsync(app)) ToastService.Error(Strings.UninstallFailed, app.Name);
        }
        finally { app.Busy = false; }
        await Load();
        // Success is judged by the name no longer appearing after the full reload, independent of
        // UninstallAsync's result. So a failure toast and a success toast can both appear.
        if (!Programs.Any(p => p.Name == app.Name)) ToastService.Success(Strings.PromptClosed, app.Name);
    }

    private async Task RemoveStore(StoreApp? s)
    {
        if (s == null) return;
        // The privacy text is appended directly after the app's description.
        if (!DialogService.Confirm(L.Format("Dialog.RemoveApp", s.Title), s.Description + Strings.PrivacyImpact, Strings.Continue)) return;
        s.Busy = true;
        bool ok;
        string msg;
        try
        {
            (ok, msg) = await AppUninstaller.RemoveStoreAppAsync(s);
        }
        finally { s.Busy = false; }
        // On success the app is only removed from the local collection, with no reload.
        if (ok) { StoreApps.Remove(s); OnPropertyChanged(nameof(NoBloat)); ToastService.Success(Strings.ToastRemoved, msg); }
        else ToastService.Error(L.Format("Toast.RemoveFailed", s.Title), msg);
    }
}
