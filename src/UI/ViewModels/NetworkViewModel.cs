/*
 * Backs a network page: it exposes two catalog tweaks, a list of active adapters, and commands to
 * set DNS, flush the DNS cache, reset the network stack and ping. On navigation it refreshes each
 * tweak, then reloads the adapters, and the first adapter's DNS description becomes Provider,
 * which drives three bool flags. SetDnsAsync and ResetStackAsync pass license and safety gates
 * before calling NetworkOptimizer inside a BusyScope. They report the outcome by toast or dialog.
 * Pings run at the same time and fill three display strings.
 */
using System.Collections.ObjectModel;
using LanriVio.Core.Tweaks;
using LanriVio.UI.Services;
using Wpf.Ui.Controls;

namespace LanriVio.UI.ViewModels;

public sealed class NetworkViewModel : ObservableObject, IPage
{
    public ObservableCollection<TweakItemViewModel> Tweaks { get; } =
        new(new[] { "Net.Dns", "Net.Auto" }.Select(id => new TweakItemViewModel(TweakCatalog.Get(id))));

    public ObservableCollection<AdapterViewModel> Adapters { get; } = new();

    public AsyncRelayCommand SetDnsCommand { get; }
    public RelayCommand FlushDnsCommand { get; }
    public AsyncRelayCommand ResetStackCommand { get; }
    public AsyncRelayCommand PingCommand { get; }

    public NetworkViewModel()
    {
        // The command parameter is the label text that SetDnsAsync compares against the Trusted1
        // and Trusted2 strings to pick a provider.
        SetDnsCommand = new AsyncRelayCommand(SetDnsAsync, null);
        FlushDnsCommand = new RelayCommand(() =>
        {
            if (NetworkOptimizer.FlushDns()) ToastService.Success(L.Strings.Network.FlushedDnsCache, L.Strings.Network.FlushedDnsCacheBody);
            else ToastService.Error(L.Strings.Network.FlushFailed, L.Strings.Common.Fail);
        });
        ResetStackCommand = new AsyncRelayCommand(ResetStackAsync);
        PingCommand = new AsyncRelayCommand(PingAsync);
    }

    public async Task OnNavigatedToAsync()
    {
        // Re-evaluate each tweak so the panel pills + switch state are current.
        foreach (var t in Tweaks) await t.RefreshAsync();
        await LoadAdaptersAsync();
    }

    private string _provider = L.Strings.Common.Fail;
    public string Provider
    {
        get => _provider;
        // The setter raises notifications for the three derived flags as well, because they are
        // computed from Provider. It also raises them when the value is unchanged, which
        // SetDnsAsync relies on when it writes Provider = Provider.
        private set { _provider = value; OnPropertiesChanged(nameof(Provider), nameof(IsCloudflare), nameof(IsGoogle), nameof(IsDefault)); }
    }
    public bool IsCloudflare => Provider == L.Strings.Hero.Trusted1;
    public bool IsGoogle => Provider == L.Strings.Hero.Trusted2;
    public bool IsDefault => Provider == L.Strings.Status.DefaultDhcp || Provider == L.Strings.Status.Unknown;

    private bool _noAdapter;
    public bool NoAdapter { get => _noAdapter; private set => Set(ref _noAdapter, value, nameof(NoAdapter)); }

    private async Task LoadAdaptersAsync()
    {
        // The adapter query runs on the thread pool. The collection updates after the await run on
        // the caller's context, and Clear stops repeat navigations from adding duplicate rows.
        var adapters = await Task.Run(NetworkOptimizer.GetActiveAdapters);
        Adapters.Clear();
        foreach (var a in adapters)
        {
            // Dns shows at most three servers. Speed switches to Gbps from 1000 up, so 100 gives
            // "100 Mbps", 1000 gives "1 Gbps" and 2500 gives "2.5 Gbps".
            Adapters.Add(new AdapterViewModel
            {
                Name = a.Name,
                Description = a.Description,
                Type = a.Type,
                Ip = a.Ipv4,
                Dns = a.DnsServers.Count > 0 ? string.Join(", ", a.DnsServers.Take(3)) : L.Strings.Common.DashBar,
                Provider = NetworkOptimizer.DescribeDns(a.DnsServers, a.StaticDns),
                Speed = a.SpeedMbps < 1000 ? $"{a.SpeedMbps} Mbps" : $"{a.SpeedMbps / 1000.0:0.#} Gbps",
            });
        }
        NoAdapter = Adapters.Count == 0;
        // Only the first adapter decides the page-level provider. An empty list falls back to the
        // Fail label.
        Provider = Adapters.FirstOrDefault()?.Provider ?? L.Strings.Common.Fail;
    }

    private async Task SetDnsAsync(object? p)
    {
        var choice = p as string;
        // Any other parameter, including null or a non-string, maps to Default.
        var provider = choice == L.Strings.Hero.Trusted1 ? DnsProvider.Cloudflare
            : choice == L.Strings.Hero.Trusted2 ? DnsProvider.Google
            : DnsProvider.Default;
        // Returning to the default provider needs no Premium license, but Cloudflare or Google
        // does.
        if (provider != DnsProvider.Default && !LicenseGate.Require(L.Strings.Network.DnsProvider, Core.Licensing.LicenseTier.Premium))
        { Provider = Provider; return; }
        if (!await SafetyGate.EnsureAsync()) { Provider = Provider; return; }

        (bool Ok, string Detail) result;
        // The scope is disposed only after the awaited call completes, so the busy state covers
        // the whole operation.
        using (new BusyScope(L.Strings.Safety.Apply, L.Strings.Common.Fail))
            result = await NetworkOptimizer.SetDnsAsync(provider);
        if (result.Ok) ToastService.Success(L.Strings.Network.DnsAppliedBody, result.Detail);
        else ToastService.Error(L.Strings.Network.DnsFailed, result.Detail);
        // The adapters are reloaded after success and after failure, so the shown DNS and Provider
        // match what the system now reports.
        await LoadAdaptersAsync();
    }

    private async Task ResetStackAsync()
    {
        // The order runs license, then user confirmation, then safety gate. Nothing is changed
        // until all three pass.
        if (!LicenseGate.Require(L.Strings.Network.ResetStackConfirmTitle, Core.Licensing.LicenseTier.Premium))
            return;
        if (!DialogService.Confirm(L.Strings.Network.ResetStackConfirmTitle,
                L.Strings.Network.ResetStackConfirmBody, L.Strings.Common.Restart, L.Strings.Common.Cancel, true)) return;
        if (!await SafetyGate.EnsureAsync()) return;

        (bool ok, string detail) result;
        using (new BusyScope(L.Strings.Common.Working, L.Strings.Common.Fail))
            result = await NetworkOptimizer.ResetNetworkStackAsync();
        if (result.ok) DialogService.Info(L.Strings.Network.ResetStackDoneTitle, result.detail);
        else ToastService.Error(L.Strings.Network.ResetStackFailed, result.detail);
    }

    public string PingCloudflare { get => _pc; private set => Set(ref _pc, value, nameof(PingCloudflare)); }
    public string PingGoogle { get => _pg; private set => Set(ref _pg, value, nameof(PingGoogle)); }
    public string PingGateway { get => _pgw; private set => Set(ref _pgw, value, nameof(PingGateway)); }
    private string _pc = L.Strings.Common.DashBar, _pg = L.Strings.Common.DashBar, _pgw = L.Strings.Common.DashBar;

    private async Task PingAsync()
    {
        // All three labels show the probing text before any ping starts.
        PingCloudflare = PingGoogle = PingGateway = L.Strings.Common.Probing;
        var gateway = GatewayIp();
        var tCf = NetworkOptimizer.PingAsync("1.1.1.1", 4);
        var tGg = NetworkOptimizer.PingAsync(Core.AppConstants.HostGoogleDns, 4);
        // With no gateway, a completed null task stands in, so WhenAll can await all three
        // uniformly.
        var tGw = gateway is null ? Task.FromResult<long?>(null) : NetworkOptimizer.PingAsync(gateway, 4);
        await Task.WhenAll(tCf, tGg, tGw);
        // The tasks have already finished after WhenAll, so reading Result here does not block.
        PingCloudflare = Format(tCf.Result);
        PingGoogle = Format(tGg.Result);
        // A missing gateway shows the not-available text rather than a timeout.
        PingGateway = gateway is null ? L.Strings.Common.NotAvailable : Format(tGw.Result);
    }

    // Real pings are labelled ms; a failed ping carries no "ms" since there is no time to report.
    private static string Format(long? ms) => ms is null ? L.Strings.Common.Timeout : $"{ms} ms";

    // The first usable IPv4 default-route next hop, or null on a disconnected machine.
    private static string? GatewayIp()
    {
        // Any exception while enumerating interfaces yields null, which the ping row shows as not
        // available.
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any))
                ?.ToString();
        }
        catch { return null; }
    }
}
