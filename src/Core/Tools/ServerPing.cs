/*
 * Measures network latency to a list of targets. BuildTargetsAsync gathers them: two fixed DNS
 * hosts, endpoints read from a JSON document fetched over HTTP, and fixed proxy hosts that carry
 * TCP port 443. TestAsync then samples one target repeatedly, timing a TCP connect when TcpPort is
 * positive and an ICMP echo otherwise. It writes the average round-trip time, the jitter and the
 * loss percentage back onto that target. Testing is set on entry and cleared in a finally block.
 * Failures in the fetch or in a single sample are caught rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LanriVio.Core.Tools;

/// <summary>
/// 服务器延时测试。
///
///   · 采样参数:间隔 120ms、ICMP 超时 1500ms、每个目标默认 8 次
///   · 指标汇总:平均 RTT、RTT 波动(相邻差值均值)、丢包率%
///   · 带 TcpPort 的目标测 TCP 连接延时:TcpClient.ConnectAsync + 2000ms 超时,其余走 ICMP
/// </summary>
public static class ServerPing
{
    private const int ServerPingIntervalMs = 120;
    private const int PingTimeoutMs = 1500;
    private const int TcpTimeoutMs = 2000;

    // EA 连接组区域
    private static readonly string[] EaZoneNames = { "cn-east-4", "cn-south-3", "cn-southwest-4", "cn-north-4", "cn-north-10", "cn-north-9", "cn-north-11", "cn-south-2", "cn-southwest-2", "cn-east-3", "cn-north-1" };
    // EA 加速代理节点
    private static readonly (string Region, string Host)[] EaAccelZones =
    {
        ("EU 伦敦", "ec2.euw1.eaaccel.qq.com"),
        ("EU 日内瓦", "ec2.euw2.eaaccel.qq.com"),
        ("NA 弗吉尼亚", "ec2.use1.eaaccel.qq.com"),
        ("NA 俄勒冈", "ec2.usw2.eaaccel.qq.com"),
        ("AP 孟买", "ec2.aps3.eaaccel.qq.com"),
        ("AP 大阪", "ec2.apn3.eaaccel.qq.com"),
        ("AP 新加坡", "ec2.apse1.eaaccel.qq.com"),
        ("SA 圣保罗", "ec2.sae1.eaaccel.qq.com"),
    };

    /// <summary>
    ///     构建目标列表:两个基准 DNS、EA 连接组端点、EA 加速代理节点
    /// </summary>
    public static async Task<List<ServerTarget>> BuildTargetsAsync()
    {
        var primaryTarget = new ServerTarget { Group = I18n.QOS_GROUP_QOS, Name = I18n.QOS_NAME_QOS, Host = AppConstants.HostAliDns, Note = I18n.QOS_NOTE_QOS}; // 阿里DNS
        var fallbackTarget = new ServerTarget { Group = I18n.QOS_GROUP_QOS, Name = I18n.QOS_NAME_QOS2, Host = AppConstants.HostGoogleDns, Note = I18n.QOS_NOTE_QOS2}; // Google DNS

        var list = new List<ServerTarget> { primaryTarget, fallbackTarget };

        // 境外游戏平台(EA) CONNECTIVITY
        try
        {
            // The 8-second timeout bounds the fetch. A timeout or parse error goes to the catch,
            // which leaves only the DNS hosts and the proxy nodes in the list.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            string? json = await http.GetStringAsync(AppConstants.EaPingJsonUrl);
            var o = Newtonsoft.Json.Linq.JObject.Parse(json)[AppConstants.KeyConnectionGroup] as Newtonsoft.Json.Linq.JObject;
            if (o != null)
            {
                // Walking the fixed name array, not the JSON, fixes the order of the added
                // targets. Zones not in the array are ignored, and listed zones missing from the
                // JSON are skipped.
                foreach (string name in EaZoneNames)
                {
                    var z = o[name] as Newtonsoft.Json.Linq.JObject;
                    if (z == null) continue;

                    var arr = z[AppConstants.KeyEndpoints] as Newtonsoft.Json.Linq.JArray;
                    // Only the first endpoint of each zone is used. An empty array or a missing
                    // address gives null, and the zone is skipped.
                    string? host = arr?.FirstOrDefault()?[AppConstants.KeyConnectionAddress]?.ToString();
                    if (string.IsNullOrEmpty(host)) continue;

                    // When the JSON has no display name, the upper-cased zone key is used instead.
                    list.Add(new ServerTarget { Group = I18n.QOS_GROUP_CONNECTIVITY, Name = z[AppConstants.KeyNiceName]?.ToString() ?? name.ToUpperInvariant(), Host = host, Note = I18n.QOS_GROUP_EA_CG + name.ToUpperInvariant() });
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(I18n.QOS_BUILD_TARGET_ERR, ex);
        }

        // EA 加速代理节点(TCP 443)
        foreach ((string name, string host) in EaAccelZones)
        {
            list.Add(new ServerTarget { Group = I18n.QOS_GROUP_CONNECTIVITY, Name = name, Host = host, TcpPort = 443, Note = host});
        }
        
        return list;
    }

    /// <summary>对一个目标采样,填充 Ms / Jitter / Loss。TCP 目标走 TCP 连接,其余走 ICMP。</summary>
    public static async Task TestAsync(ServerTarget t, int samples = 8)
    {
        t.Testing = true;
        var rtts = new List<double>();
        int lost = 0;
        string? ip = null;
        try
        {
            // Only ICMP targets are resolved here. TCP targets pass the host name straight to
            // ConnectAsync.
            if (t.TcpPort <= 0)
            {
                try
                {
                    IPAddress[] addrs = await Dns.GetHostAddressesAsync(t.Host);
                    // First throws when no IPv4 address exists, and the catch treats that like a
                    // failed lookup. Every sample counts as lost, so 8 of 8 gives 100% loss, and
                    // the finally block still runs on return.
                    ip = addrs.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                }
                catch
                {
                    lost = samples;
                    return;
                }
            }

            // For TCP targets ip stays null, so the host name is used.
            string target = ip ?? t.Host;
            for (int i = 0; i < samples; i++)
            {
                double? rtt = t.TcpPort > 0 ? await TcpMsAsync(target, t.TcpPort) : await IcmpMsAsync(target);
                if (rtt != null) rtts.Add(rtt.Value); else lost++;
                // The delay follows every sample, including the last one.
                await Task.Delay(ServerPingIntervalMs);
            }
        }
        finally
        {
            // Loss is a share of the requested samples: 3 lost of 8 gives 37.5.
            t.Loss = lost * 100.0 / samples;
            if (rtts.Count > 0)
            {
                t.Ms = rtts.Average();
                // Jitter is the mean absolute difference between consecutive samples. RTTs of 20,
                // 30 and 25 give differences of 10 and 5, so jitter is 7.5. A single sample gives
                // 0.
                t.Jitter = rtts.Count > 1 ? rtts.Zip(rtts.Skip(1), (a, b) => Math.Abs(a - b)).Average() : 0;
            }
            else
                t.Ms = null;
            t.Testing = false;
        }
    }

    private static async Task<double?> IcmpMsAsync(string host)
    {
        try
        {
            using var p = new Ping();
            PingReply r = await p.SendPingAsync(host, PingTimeoutMs);
            // Any status other than Success, such as a timeout after 1500 ms, counts as a lost
            // sample, as does any exception.
            return r.Status == IPStatus.Success ? r.RoundtripTime : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<double?> TcpMsAsync(string host, int port)
    {
        try
        {
            using var c = new TcpClient();
            // Timing starts before the connect, so the measured time includes resolving the host
            // name as well as the handshake.
            var sw = Stopwatch.StartNew();
            // After 2000 ms the cancellation makes ConnectAsync throw, and the catch turns that
            // into a lost sample.
            using var cts = new System.Threading.CancellationTokenSource(TcpTimeoutMs);
            await c.ConnectAsync(host, port, cts.Token);
            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            return null;
        }
    }
}
