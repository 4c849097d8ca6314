/*
 * Backs a page that lists catalog apps grouped by category and installs chosen ones through
 * winget. Navigating to the page runs a refresh until one completes, and both refresh and install
 * stop early with a message when no winget path was found. The "install selected" and "install
 * one" commands both feed InstallAsync, which asks for confirmation, installs targets one at a
 * time and updates each app's Status, Selected and Installed flags before recomputing the page
 * status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using LanriVio.Core.Tools;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

public sealed class AppInstallerViewModel : ObservableObject, IPage
{
    public ObservableCollection<CatalogApp> Apps { get; } =
        new(AppInstaller.Catalog());

    public ICollectionView View { get; }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand InstallSelectedCommand { get; }
    public AsyncRelayCommand InstallOneCommand { get; }

    /// <summary>
    /// Evaluated once when the object is built, so winget installed later goes unnoticed by this
    /// instance.
    /// </summary>
    public bool WingetAvailable { get; } = AppInstaller.WingetPath != null;

    /// <summary>
    /// Set only after a refresh finishes without throwing, so a failed refresh is retried on the
    /// next navigation.
    /// </summary>
    private bool loaded;
    private bool loading;
    private string status = "Loading catalog…";

    public AppInstallerViewModel()
    {
        View = CollectionViewSource.GetDefaultView(Apps);
        // The default view is shared by every binding to Apps that uses it, so they all see this
        // grouping.
        View.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CatalogApp.Category)));
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        InstallSelectedCommand = new AsyncRelayCommand(InstallSelectedAsync);
        InstallOneCommand = new AsyncRelayCommand(p => InstallOneAsync(p));
    }

    public async Task OnNavigatedToAsync()
    {
        if (!loaded) await RefreshAsync();
    }

    public bool Loading
    {
        get => loading;
        private set => Set(ref loading, value);
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    private async Task RefreshAsync()
    {
        if (!WingetAvailable) { Status = "winget unavailable"; return; }
        Loading = true;
        Status = "Checking what's installed…";
        try
        {
            await AppInstaller.RefreshInstalledAsync(Apps);
            loaded = true;
            // Example: 3 apps flagged Installed out of 12 gives "3 of 12 installed".
            Status = $"{Apps.Count(a => a.Installed)} of {Apps.Count} installed";
        }
        finally { Loading = false; }
    }

    /// <summary>
    /// ToList snapshots the targets, so clearing Selected during the loop does not change what is
    /// installed.
    /// </summary>
    private async Task InstallSelectedAsync()
        => await InstallAsync(Apps.Where(a => a.Selected && !a.Installed).ToList());

    /// <summary>
    /// A parameter that is not a CatalogApp does nothing and shows no message.
    /// </summary>
    private Task InstallOneAsync(object? p)
        => p is CatalogApp app ? InstallAsync(new List<CatalogApp> { app }) : Task.CompletedTask;

    private async Task InstallAsync(List<CatalogApp> targets)
    {
        if (targets.Count == 0) { ToastService.Info("Nothing to install", "Select at least one app."); return; }
        if (!WingetAvailable) { ToastService.Error("winget unavailable", "Install App Installer from the Microsoft Store."); return; }
        if (!DialogService.Confirm("Install apps",
                "Install these apps (this may take a while and auto-accepts the source agreements):\n\n" +
                string.Join(Environment.NewLine, targets.Select(t => "• " + t.Name)),
                "Install", "Cancel"))
            return;

        int ok = 0;
        foreach (var app in targets)
        {
            // Installs run sequentially, each awaited before the next starts.
            app.Status = "Installing…";
            var (success, msg) = await AppInstaller.InstallAsync(app);
            app.Status = null;
            // Selection is cleared whether the install succeeded or failed.
            app.Selected = false;

            if (success)
            {
                app.Installed = true;
                ok++;
            }
            else
            {
                app.Status = "Failed";
                ToastService.Error(app.Name, msg);
            }
        }

        Status = $"{Apps.Count(a => a.Installed)} of {Apps.Count} installed";
        // The success toast names only targets whose Installed flag is now set.
        if (ok > 0)
            ToastService.Success($"{ok} app(s) installed",
                string.Join(", ", targets.Where(t => t.Installed).Select(t => t.Name)));
    }
}
