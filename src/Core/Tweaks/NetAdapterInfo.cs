/*
 * Network adapter details with addressing, DNS servers and link speed.
 */
namespace LanriVio.Core.Tweaks;

public sealed record NetAdapterInfo(string Id, string Name, string Description, int Index, string Type,
    string Ipv4, List<string> DnsServers, bool StaticDns, long SpeedMbps);
