/*
 * Backs the license and account page by exposing read-through views of the static LicenseService
 * and AccountService state, along with commands to copy the machine id, paste and activate a key,
 * deactivate, sign in or out, and open a checkout page in the browser. Apart from the typed key,
 * nothing is cached here, and every displayed property reads the services afresh. Refresh and
 * RefreshAccount only raise change notifications so that bindings re-read those values. They run
 * on the services' Changed events, on a 30-second timer, after activation or deactivation, and on
 * navigation to the page.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using LanriVio.Core;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

/// <summary>One row of the plan-comparison table.</summary>
public sealed record FeatureRow(string Name, bool Standard, bool Basic);

/// <summary>License/trial page view-model — the shared engine behind it lives in LanriVio.Core.LicenseService.</summary>
public sealed class LicenseViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Calls LicenseService.MachineId() on every read rather than storing the value.
    /// </summary>
    public string MachineId => LicenseService.MachineId();

    /// <summary>
    /// L.the runs once per instance, so the feature names follow the language active when this
    /// view-model was built.
    /// </summary>
    public IReadOnlyList<FeatureRow> Features { get; } =
    [
        new(L.Get("lic.feat.1"), Standard: true, Basic: true),
        new(L.Get("lic.feat.2"), Standard: true, Basic: true),
        new(L.Get("lic.feat.3"), Standard: true, Basic: true),
        new(L.Get("lic.feat.4"), Standard: true, Basic: true),
        new(L.Get("lic.feat.5"), Standard: true, Basic: true),
        new(L.Get("lic.feat.6"), Standard: true, Basic: true),
        new(L.Get("lic.feat.7"), Standard: true, Basic: true),
        new(L.Get("lic.feat.8"), Standard: false, Basic: true),
        new(L.Get("lic.feat.9"), Standard: false, Basic: true),
        new(L.Get("lic.feat.10"), Standard: false, Basic: true),
        new(L.Get("lic.feat.11"), Standard: false, Basic: true),
        new(L.Get("lic.feat.12"), Standard: false, Basic: true),
        new(L.Get("lic.feat.13"), Standard: false, Basic: false),
        new(L.Get("lic.feat.14"), Standard: false, Basic: false),
        new(L.Get("lic.feat.15"), Standard: false, Basic: false),
        new(L.Get("lic.feat.16"), Standard: false, Basic: false),
        new(L.Get("lic.feat.17"), Standard: false, Basic: false),
    ];

    public RelayCommand CopyIdCommand { get; }
    public RelayCommand ActivateCommand { get; }
    public RelayCommand DeactivateCommand { get; }
    public RelayCommand PasteCommand { get; }
    public RelayCommand BuyBasicCommand { get; }
    public RelayCommand BuyPremiumCommand { get; }
    public RelayCommand LoginGoogleCommand { get; }
    public RelayCommand LoginSteamCommand { get; }
    public RelayCommand LogoutCommand { get; }

    public bool IsLoggedIn => AccountService.IsLoggedIn;
    public bool NotLoggedIn => !AccountService.IsLoggedIn;
    /// <summary>
    /// With no display name, any provider other than "steam" falls back to the Google label.
    /// </summary>
    public string AccountName => AccountService.DisplayName
        ?? (AccountService.Provider == "steam" ? L.Get("lic.steam") : L.Get("lic.google"));
    /// <summary>Sign-in service plus email on its own line — a long address would truncate in the heading.</summary>
    public string AccountDetail
    {
        get
        {
            // An unrecognised or missing provider leaves the service part empty, so an email alone
            // is shown after a leading separator.
            var service = AccountService.Provider == "steam" ? L.Get("accountMenu.service.steam")
                : AccountService.Provider == "google" ? L.Get("accountMenu.service.google")
                : "";
            var email = AccountService.Email;
            return string.IsNullOrWhiteSpace(email) ? service : $"{service} · {email}";
        }
    }
    public string PriceBasic => L.Get("lic.priceBasic");
    public string PricePremium => L.Get("lic.pricePremium");

    public LicenseViewModel()
    {
        CopyIdCommand = new RelayCommand(() =>
        {
            // Clipboard access can throw, so a failure is reported as a toast instead of escaping
            // the command.
            try { System.Windows.Clipboard.SetText(MachineId); ToastService.Success(L.Get("lic.copied"), MachineId + L.Get("lic.copiedD")); }
            catch (System.Exception ex) { ToastService.Error(L.Get("lic.copyFail"), ex.Message); }
        });

        PasteCommand = new RelayCommand(() =>
        {
            // Trimming strips whitespace and line breaks picked up when copying; clipboard errors
            // are ignored and the key is left unchanged.
            try { if (System.Windows.Clipboard.ContainsText()) KeyText = System.Windows.Clipboard.GetText().Trim(); }
            catch { }
        });

        ActivateCommand = new RelayCommand(() =>
        {
            // An empty or whitespace key is rejected here without calling LicenseService.Activate.
            if (string.IsNullOrWhiteSpace(KeyText)) { ToastService.Warning(L.Get("lic.enterKey"), L.Get("lic.enterKeyD")); return; }
            var (ok, msg) = LicenseService.Activate(KeyText);
            // TierText is read after Activate returns, so the dialog names the newly effective
            // tier; on failure the typed key stays for correction.
            if (ok) { KeyText = ""; DialogService.Info(L.Get("lic.activated") + TierText + L.Get("lic.activatedD"), msg + "\n\n" + L.Get("lic.activatedSteamD")); }
            else ToastService.Error(L.Get("lic.invalid"), msg);
            Refresh();
        });

        BuyBasicCommand = new RelayCommand(() => OpenCheckout("basic"));
        BuyPremiumCommand = new RelayCommand(() => OpenCheckout("full"));
        // Sign-in completes asynchronously, and the page picks up the result only through
        // AccountService.Changed, which triggers RefreshAccount.
        LoginGoogleCommand = new RelayCommand(() => AccountService.LoginAsync("google"));
        LoginSteamCommand = new RelayCommand(() => AccountService.LoginAsync("steam"));
        LogoutCommand = new RelayCommand(() => AccountService.Logout());

        DeactivateCommand = new RelayCommand(() =>
        {
            // Nothing changes unless the user confirms the danger-styled dialog.
            if (!DialogService.Confirm(L.Get("lic.aboutToDeact"), L.Get("lic.offlineNote"), L.Get("lic.deactivate"), L.Get("lic.cancel"), danger: true)) return;
            LicenseService.Deactivate();
            Refresh();
        });

        // Refreshes are queued on the application dispatcher so that notifications are raised on
        // the UI thread whatever thread raised the event; with no current Application the call is
        // skipped.
        LicenseService.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke((System.Action)Refresh);
        AccountService.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke((System.Action)RefreshAccount);
        // No event marks time passing, so this tick keeps RemainingText and RemainingPercent
        // advancing while the page is open.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Refresh();
    }

    public System.Threading.Tasks.Task OnNavigatedToAsync() { Refresh(); return System.Threading.Tasks.Task.CompletedTask; }

    private string _key = "";
    public string KeyText { get => _key; set => Set(ref _key, value, nameof(KeyText)); }

    public bool IsFull => LicenseService.IsActive;
    public string TierText => LicenseService.TierText(LicenseService.EffectiveTier);
    public string StateText => LicenseService.StatusDetail();
    public string Customer => LicenseService.CurrentLicense?.Customer ?? L.Get("lic.none");
    /// <summary>
    /// Times are shown in local time to the minute, and both fall back to the localized "none" text
    /// without a license.
    /// </summary>
    public string ExpiresText => LicenseService.CurrentLicense is { } c ? c.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : L.Get("lic.none");
    public string IssuedText => LicenseService.CurrentLicense is { } c ? c.IssuedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : L.Get("lic.none");
    public string RemainingText => IsFull ? LicenseService.RemainingText : L.Get("lic.noLicense");
    public bool HasKey => LicenseService.CurrentLicense != null;

    public double RemainingPercent
    {
        get
        {
            var c = LicenseService.CurrentLicense;
            // A stored license that is not active shows an empty bar.
            if (c == null || !IsFull) return 0;
            var total = (c.ExpiresAt - c.IssuedAt).TotalSeconds;
            // Time left is taken as a share of the issued-to-expiry span: 518,400 s left of
            // 2,592,000 s gives 20. A non-positive span returns 0 instead of dividing, and the
            // clamp keeps out-of-range results within 0–100.
            return total <= 0 ? 0 : System.Math.Clamp(LicenseService.TimeLeft().TotalSeconds / total * 100, 0, 100);
        }
    }

    /// <summary>
    /// Lists each license-derived property, so a newly bound one must be added here or it will not
    /// update.
    /// </summary>
    private void Refresh() => OnPropertiesChanged(nameof(IsFull), nameof(TierText), nameof(StateText),
        nameof(Customer), nameof(ExpiresText), nameof(IssuedText), nameof(RemainingText), nameof(RemainingPercent), nameof(HasKey));
    private void RefreshAccount() => OnPropertiesChanged(nameof(IsLoggedIn), nameof(NotLoggedIn), nameof(AccountName), nameof(AccountDetail));

    /// <summary>Opens the checkout page in the default browser.</summary>
    private void OpenCheckout(string plan)
    {
        string url;
        if (!AccountService.IsLoggedIn)
        {
            // Before sign-in, checkout goes through a server redirect carrying the plan ("basic"
            // or "full") and the URL-escaped machine id.
            url = $"{ApiService.BaseUrl}/goto/license?plan={plan}&machine={System.Uri.EscapeDataString(MachineId)}";
        }
        else
        {
            url = AccountService.CheckoutUrl(plan, MachineId);
        }
        // UseShellExecute makes the shell open the URL in the default browser rather than treating
        // it as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception ex) { ToastService.Error(L.Get("api.goafter.openFail"), ex.Message); }
    }
}
