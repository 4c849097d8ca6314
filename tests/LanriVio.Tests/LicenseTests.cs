using System.Net;
using System.Net.Sockets;
using System.Web;
using AppServer;
using LanriVio.Core;
using LanriVio.Core.Licensing;
using LanriVio.UI;

namespace LanriVio.Tests;

/// <summary>The stand-in app server on a free loopback port, with the setting pointed at it.</summary>
public sealed class StandIn : IDisposable
{
    public StandInServer Server { get; } = new(FreePort());

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>A loopback server that grants every licence call a Pro licence.</summary>
public sealed class YesServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; } = $"http://127.0.0.1:{StandIn.FreePort()}";

    public YesServer()
    {
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = """{"ok":true,"license":{"Plan":"Pro","ExpiresAt":"2099-01-01T00:00:00Z"}}"""u8.ToArray();
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

/// <summary>With AppServerUrl pointed at a server that says yes, no licence is granted.</summary>
[Collection("DataDir")]
public sealed class LicenseTests : IClassFixture<YesServer>, IDisposable
{
    private const string StoredPro = """{"Key":"LNV-7K2Q-9F4M-X3PA","Plan":"Pro","ExpiresAt":"2099-01-01T00:00:00Z"}""";

    public LicenseTests(YesServer yes) => SettingsManager.Current.AppServerUrl = yes.BaseUrl;

    public void Dispose()
    {
        LicenseService.Deactivate();
        SettingsManager.Load();
    }

    [Fact]
    public void BlankKeyIsRefusedWithoutAServerCall()
    {
        var (ok, message) = LicenseService.Activate("   ");

        Assert.False(ok);
        Assert.Equal(L.Get("lic.enterKeyD"), message);
    }

    [Fact]
    public void WellFormedKeyIsRefusedAndGrantsNoTier()
    {
        var (ok, _) = LicenseService.Activate("LNV-7K2Q-9F4M-X3PA");

        Assert.False(ok);
        Assert.Null(LicenseService.CurrentLicense);
        Assert.Equal(LicenseTier.None, LicenseService.EffectiveTier);
        Assert.False(LicenseService.Has(LicenseTier.Basic));
        Assert.False(File.Exists(LicenseService.LicenseFile));
    }

    [Fact]
    public async Task StoredLicenceTheServerCannotConfirmGivesNoTier()
    {
        AppPaths.Ensure();
        File.WriteAllText(LicenseService.LicenseFile, StoredPro);
        // Ends on the log of the unreached server, or on Changed if a licence were granted.
        var asked = new TaskCompletionSource();
        Action<LogEntry> onEntry = e => { if (e.Message.StartsWith("[License]")) asked.TrySetResult(); };
        Action onChanged = () => asked.TrySetResult();
        Logger.EntryAdded += onEntry;
        LicenseService.Changed += onChanged;

        LicenseService.Initialize();
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Logger.EntryAdded -= onEntry;
        LicenseService.Changed -= onChanged;

        Assert.Null(LicenseService.CurrentLicense);
        Assert.False(LicenseService.Has(LicenseTier.Basic));
        Assert.True(File.Exists(LicenseService.LicenseFile));
    }

    [Fact]
    public void DeactivateDeletesTheStoredLicence()
    {
        AppPaths.Ensure();
        File.WriteAllText(LicenseService.LicenseFile, StoredPro);

        LicenseService.Deactivate();

        Assert.False(File.Exists(LicenseService.LicenseFile));
    }
}

[Collection("DataDir")]
public sealed class AccountTests : IClassFixture<StandIn>, IDisposable
{
    private static string TokenFile => Path.Combine(AppPaths.DataDir, "pro_token.txt");
    private readonly string _base;

    public AccountTests(StandIn standIn) => SettingsManager.Current.AppServerUrl = _base = standIn.Server.BaseUrl;

    public void Dispose()
    {
        AccountService.Logout();
        SettingsManager.Load();
    }

    /// <summary>Stores the token and lets Initialize run its refresh (two Changed: load, refresh).</summary>
    private static async Task InitializeWithStoredToken(string token)
    {
        AppPaths.Ensure();
        File.WriteAllText(TokenFile, token);
        int raised = 0;
        var refreshed = new TaskCompletionSource();
        Action onChanged = () => { if (Interlocked.Increment(ref raised) == 2) refreshed.TrySetResult(); };
        AccountService.Changed += onChanged;
        try
        {
            AccountService.Initialize();
            await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally { AccountService.Changed -= onChanged; }
    }

    [Fact]
    public async Task RefreshWithAnIssuedTokenSignsIn()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = Uri.EscapeDataString("http://127.0.0.1:9/cb");
        using var start = await http.GetAsync($"{_base}/api/oauth/start?provider=google&desktop=1&redirect={redirect}&state=s1");
        var query = HttpUtility.ParseQueryString(start.Headers.Location!.Query);
        Assert.Equal("s1", query["state"]);

        await InitializeWithStoredToken(query["token"]!);

        Assert.True(AccountService.IsLoggedIn);
        Assert.Equal(StandInServer.Name, AccountService.DisplayName);
        Assert.Equal(StandInServer.Email, AccountService.Email);
        Assert.Equal("google", AccountService.Provider);
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task LoginFailsWhenTheCallbackStateDiffers()
    {
        // The test's browser: an xdg-open first on PATH that hands the sign-in URL to the test.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var urlFile = Path.Combine(dir, "url");
        var opener = Path.Combine(dir, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > '{urlFile}.tmp' && mv '{urlFile}.tmp' '{urlFile}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            var login = AccountService.LoginAsync("google");
            for (int i = 0; i < 200 && !File.Exists(urlFile); i++) await Task.Delay(50);

            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var start = await http.GetAsync(File.ReadAllText(urlFile));
            var callback = start.Headers.Location!.AbsoluteUri;
            var state = HttpUtility.ParseQueryString(start.Headers.Location.Query)["state"]!;
            using var answer = await http.GetAsync(callback.Replace("state=" + state, "state=changed"));

            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.False(await login.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.False(AccountService.IsLoggedIn);
            Assert.False(File.Exists(TokenFile));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task RefreshWithAnUnknownTokenSignsOutAndDeletesIt()
    {
        await InitializeWithStoredToken("not-issued-here");

        Assert.False(AccountService.IsLoggedIn);
        Assert.Null(AccountService.Token);
        Assert.False(File.Exists(TokenFile));
    }
}
