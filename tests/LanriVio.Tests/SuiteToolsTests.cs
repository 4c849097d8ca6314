using System.Net;
using System.Net.Sockets;
using LanriVio.Core.Tools;

namespace LanriVio.Tests;

public sealed class SuiteToolsTests
{
    [Theory]
    [InlineData(null, false, 0)]
    [InlineData(100, false, 0)]
    [InlineData(200, false, 1)]
    [InlineData(800, false, 2)]
    [InlineData(800, true, 0)]
    public void DriverStatusFollowsAgeUnlessGeneric(int? daysOld, bool generic, int status)
    {
        var d = new DriverInfo
        {
            Name = "n", Category = "c", Icon = "i", IsGeneric = generic,
            Date = daysOld is int n ? DateTime.Now.AddDays(-n) : null
        };
        Assert.Equal(status, d.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ServerTestMeasuresTcpConnectsAndCountsLosses(bool listening)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (!listening) listener.Stop();
        try
        {
            var t = new ServerTarget { Group = "g", Name = "n", Host = "127.0.0.1", TcpPort = port };
            await ServerPing.TestAsync(t, 3);
            Assert.False(t.Testing);
            Assert.Equal(listening ? 0 : 100, t.Loss);
            Assert.Equal(listening, t.Ms.HasValue);
            Assert.Equal(listening, t.Quality > 0);
        }
        finally { listener.Stop(); }
    }
}
