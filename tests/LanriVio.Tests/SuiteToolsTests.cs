using System.Net;
using System.Net.Sockets;
using LanriVio.Core.Tools;

namespace LanriVio.Tests;

[Collection("DataDir")]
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

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task InstalledAppsAreMarkedFromTheWingetExport()
    {
        // winget here is a script in the app-data alias folder that exports one package; the temp
        // folder's name holds a space, as a user name can.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var winget = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "app data", "Microsoft", "WindowsApps")).FullName, "winget.exe");
        File.WriteAllText(winget, "#!/bin/sh\nwhile [ $# -gt 0 ] && [ \"$1\" != -o ]; do shift; done\n"
            + "echo '{\"Sources\":[{\"Packages\":[{\"PackageIdentifier\":\"7zip.7zip\"}]}]}' > \"$2\"\n");
        File.SetUnixFileMode(winget, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var temp = Directory.CreateDirectory(Path.Combine(dir, "temp dir")).FullName;
        var (data, tmp) = (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("TMPDIR"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "app data"));
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        var apps = AppInstaller.Catalog();
        try { Assert.True(await AppInstaller.RefreshInstalledAsync(apps)); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
        }
        Assert.Equal(["7zip.7zip"], apps.Where(a => a.Installed).Select(a => a.Id));
        Directory.Delete(dir, true);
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
