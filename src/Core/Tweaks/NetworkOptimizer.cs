using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanriVio.Core.Backup;
using LanriVio.UI;

namespace LanriVio.Core.Tweaks;

public enum DnsProvider { Default, Cloudflare, Google }

/// <summary>
/// DNS per active adapter, DNS cache, ping and the network stack reset. The DNS servers an
/// adapter had are kept by BackupManager before the first change, and Default puts them back.
/// </summary>
public static class NetworkOptimizer
{
    public const string CurrentVersionRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

    /// <summary>IPv4 servers of a provider; none for Default (DHCP).</summary>
    public static string[] Servers(DnsProvider provider) => provider switch
    {
        DnsProvider.Cloudflare => ["1.1.1.1", "1.0.0.1"],
        DnsProvider.Google => ["8.8.8.8", "8.8.4.4"],
        _ => [],
    };

    /// <summary>The label the network page shows for an adapter's DNS.</summary>
    public static string DescribeDns(IReadOnlyList<string> servers, bool staticDns)
    {
        if (!staticDns || servers.Count == 0) return L.Strings.Status.DefaultDhcp;
        if (Servers(DnsProvider.Cloudflare).Contains(servers[0])) return L.Strings.Hero.Trusted1;
        if (Servers(DnsProvider.Google).Contains(servers[0])) return L.Strings.Hero.Trusted2;
        return L.Strings.Status.Unknown;
    }

    /// <summary>Adapters that are up, excluding loopback and tunnels.</summary>
    public static List<NetAdapterInfo> GetActiveAdapters()
    {
        var list = new List<NetAdapterInfo>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up
                    || n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var ip = n.GetIPProperties();
                var v4 = ip.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (v4 == null) continue;
                var dns = ip.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
                // Servers typed in by hand are in NameServer; DHCP-given ones are not.
                var staticDns = !string.IsNullOrWhiteSpace(Convert.ToString(RegistryHelper.Read("HKLM", InterfacesKey + n.Id, "NameServer").Value));
                int index = 0;
                try { index = ip.GetIPv4Properties().Index; } catch { }
                list.Add(new NetAdapterInfo(n.Id, n.Name, n.Description, index, n.NetworkInterfaceType.ToString(),
                    v4.Address.ToString(), dns, staticDns, n.Speed / 1_000_000));
            }
        }
        catch (Exception ex) { Logger.Warn("Network adapters could not be listed", ex); }
        return list;
    }

    public static IEnumerable<string> ActiveInterfaceIds() => GetActiveAdapters().Select(a => a.Id);

    /// <summary>
    /// Sets the provider's servers on every active adapter. Default restores what the backup holds
    /// for an adapter, or DHCP when there is none.
    /// </summary>
    public static async Task<(bool Ok, string Detail)> SetDnsAsync(DnsProvider provider)
    {
        var adapters = GetActiveAdapters();
        if (adapters.Count == 0) return (false, Strings.NoActiveAdapter);

        var saved = BackupManager.SnapshotConfigForCapture().Dns;
        var script = new System.Text.StringBuilder();
        foreach (var a in adapters)
        {
            string[] servers;
            if (provider == DnsProvider.Default)
                servers = saved.FirstOrDefault(d => d.InterfaceId.Equals(a.Id, StringComparison.OrdinalIgnoreCase))?.Servers.ToArray() ?? [];
            else
            {
                BackupManager.BackupDns(new DnsBackupEntry { InterfaceId = a.Id, InterfaceName = a.Name, Servers = a.StaticDns ? a.DnsServers : new() });
                servers = Servers(provider);
            }
            script.AppendLine(servers.Length == 0
                ? $"Set-DnsClientServerAddress -InterfaceIndex {a.Index} -ResetServerAddresses -ErrorAction Stop"
                : $"Set-DnsClientServerAddress -InterfaceIndex {a.Index} -ServerAddresses {string.Join(",", servers.Select(s => "'" + s + "'"))} -ErrorAction Stop");
        }

        var r = await ProcessRunner.PowerShellAsync(script.ToString(), 60_000);
        if (!r.Ok)
        {
            Logger.Error("DNS change failed: " + r.Combined, null);
            return (false, r.Combined);
        }
        if (provider == DnsProvider.Default)
            foreach (var a in adapters) BackupManager.TakeDns(a.Id);
        await FlushDnsAsync();
        Logger.Success("DNS set: " + provider);
        return (true, provider == DnsProvider.Default ? L.Strings.Status.DefaultDhcp : string.Join(", ", Servers(provider)));
    }

    // Run on the pool so a caller on the UI thread does not wait on its own context.
    public static bool FlushDns() => Task.Run(FlushDnsAsync).GetAwaiter().GetResult();

    private static async Task<bool> FlushDnsAsync()
    {
        var r = await ProcessRunner.RunAsync(ProcessRunner.System32("ipconfig.exe"), "/flushdns", 15_000);
        if (!r.Ok) Logger.Warn("DNS flush failed: " + r.Combined);
        return r.Ok;
    }

    /// <summary>Average round trip in ms of the replies, or null when none came back.</summary>
    public static async Task<long?> PingAsync(string host, int count)
    {
        var times = new List<long>();
        using var ping = new Ping();
        for (int i = 0; i < count; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(host, 2000);
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
            }
            catch { }
        }
        return times.Count == 0 ? null : (long)Math.Round(times.Average());
    }

    /// <summary>Resets Winsock and TCP/IP; takes effect after a restart.</summary>
    public static async Task<(bool ok, string detail)> ResetNetworkStackAsync()
    {
        var netsh = ProcessRunner.System32("netsh.exe");
        var winsock = await ProcessRunner.RunAsync(netsh, "winsock reset", 60_000);
        var ip = await ProcessRunner.RunAsync(netsh, "int ip reset", 60_000);
        await FlushDnsAsync();
        if (!winsock.Ok || !ip.Ok)
        {
            var err = (winsock.Ok ? ip : winsock).Combined;
            Logger.Error("Network stack reset failed: " + err, null);
            return (false, err);
        }
        Logger.Success("Network stack reset");
        return (true, Strings.RestartToFinish);
    }
}
