// Stand-in for the app's own web server (sign-in, account, checkout), which cannot be had here.
// It signs in without asking any provider, answers /api/desktop/me for the tokens it issued, and
// sells nothing. It serves no licence call: activation always goes to the app's own server.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AppServer;

public sealed class StandInServer : IDisposable
{
    public const string Name = "Stand-in user";
    public const string Email = "user@example.invalid";

    private readonly HttpListener _listener = new();
    /// <summary>Tokens issued by /api/oauth/start, with the provider they were asked for.</summary>
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public string BaseUrl { get; }

    public StandInServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>dotnet run --project stubs/AppServer [-- port]; the port defaults to 5080.</summary>
    public static void Main(string[] args)
    {
        using var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
        Console.WriteLine($"Stand-in app server on {server.BaseUrl} (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx.Request, ctx.Response); }
            catch { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        var q = req.QueryString;
        switch (req.Url!.AbsolutePath)
        {
            case "/api/oauth/start":
                // Only a loopback redirect is followed: the desktop app listens on 127.0.0.1.
                if (!Uri.TryCreate(q["redirect"], UriKind.Absolute, out var redirect) || !redirect.IsLoopback)
                {
                    Write(res, 400, "text/plain", "redirect must be a loopback address");
                    return;
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                _tokens[token] = q["provider"] ?? "";
                res.Redirect($"{redirect.AbsoluteUri}{(redirect.Query.Length > 0 ? "&" : "?")}token={token}&state={Uri.EscapeDataString(q["state"] ?? "")}");
                return;
            case "/api/desktop/me":
                var auth = req.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth[7..].Trim(), out var provider))
                {
                    res.StatusCode = 401;
                    return;
                }
                Write(res, 200, "application/json", JsonSerializer.Serialize(new { logged = true, name = Name, email = Email, provider }));
                return;
            case "/billing/checkout":
            case "/goto/license":
                Write(res, 200, "text/plain; charset=utf-8", "Stand-in for the app's server: no purchase can be made here and nothing has been paid.");
                return;
            default:
                res.StatusCode = 404;
                return;
        }
    }

    private static void Write(HttpListenerResponse res, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = status;
        res.ContentType = type;
        res.OutputStream.Write(bytes);
    }
}
