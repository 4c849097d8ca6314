/*
 * Signs a desktop user in through a browser-based OAuth round trip and keeps the resulting session
 * in static state. LoginAsync opens a one-shot HTTP listener on a loopback port and launches the
 * browser at the server's start URL. It then waits up to three minutes for the callback, which
 * must carry a token and the echoed state value. On a match the token is written to a file under
 * the data directory, and RefreshAsync asks the server for the profile with a Bearer header.
 * Initialize reloads a saved token at startup, Logout or a 401 clears both file and memory, and
 * each state change fires Changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanriVio.Core
{
    /// <summary>
    /// Autentificare prin Google / Steam (doar LIVE) pe serverul aplicatiei.
    /// Fara email/parola — identitatea e furnizata de Google/Steam.
    ///
    /// Flux (loopback OAuth):
    ///   1) aplicatia porneste un listener HTTP pe http://127.0.0.1:&lt;port&gt;/cb
    ///   2) deschide browserul la:
    ///        &lt;server&gt;/api/oauth/start?provider=google|steam
    ///              &desktop=1&redirect=http://127.0.0.1:&lt;port&gt;/cb&state=&lt;csrf&gt;
    ///   3) utilizatorul isi alege contul la Google/Steam; serverul redirectioneaza
    ///      la localhost cu  ?token=…&state=…
    ///   4) aplicatia decodeaza tokenul, verifica state-ul si retine sesiunea.
    /// Tokenul e apoi trimis ca  Authorization: Bearer  la /api/desktop/me.
    /// </summary>
    public static class AccountService
    {
        private static string Base => ApiService.BaseUrl;

        // ---- stadiu pentru UI (read-only din exterior) ------------------------
        public static bool IsLoggedIn { get; private set; }
        public static string? DisplayName { get; private set; }
        public static string? Email       { get; private set; }
        public static string? Provider    { get; private set; }   // "google" | "steam"
        /// <summary>
        /// Set from the saved file or the login callback. RefreshAsync reads it for the Bearer
        /// header and CheckoutUrl reads it for its link, and it becomes null after ClearLocal.
        /// </summary>
        public static string? Token       { get; private set; }

        /// <summary>Notificat cand integral se schimba starea login/logout.</summary>
        public static event Action? Changed;

        /// <summary>
        /// Shared by every RefreshAsync call. The 15-second timeout turns a hung server into an
        /// exception that RefreshAsync logs, leaving the session unchanged.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Guards the session properties so LoginAsync, RefreshAsync and ClearLocal update them as
        /// a group. Changed is always raised after the lock is released.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Holds only the raw token text. Its presence at startup is what Initialize treats as a
        /// prior login.
        /// </summary>
        private static string TokenFile => Path.Combine(AppPaths.DataDir, "pro_token.txt");

        // Pagini standalone afișate în browser după login (fundal închis, curate).
        private const string HtmlOkStandalone =
            "<!DOCTYPE html><html lang=\"ro\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>LanriVio – Conectat</title></head>" +
            "<body style=\"margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#0f1115;color:#e8eaed;font-family:Segoe UI,Arial,sans-serif\">" +
            "<div style=\"text-align:center;max-width:420px;padding:40px 32px;background:#171a21;border:1px solid #2a2f3a;border-radius:16px;box-shadow:0 10px 40px rgba(0,0,0,.4)\">" +
            "<div style=\"font-size:46px;margin-bottom:10px\">&#9989;</div>" +
            "<h1 style=\"font-size:22px;margin:0 0 10px\">Te-ai conectat</h1>" +
            "<p style=\"margin:0;color:#a9b0bd;line-height:1.5\">Poți închide această filă și să revii în aplicația <b style=\"color:#4ea1ff\">LanriVio</b>.</p>" +
            "</div></body></html>";

        /// <summary>
        /// Served with status 400 when the callback lacks a token or its state differs from the one
        /// sent.
        /// </summary>
        private const string HtmlErrStandalone =
            "<!DOCTYPE html><html lang=\"ro\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>LanriVio – Eroare</title></head>" +
            "<body style=\"margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#0f1115;color:#e8eaed;font-family:Segoe UI,Arial,sans-serif\">" +
            "<div style=\"text-align:center;max-width:420px;padding:40px 32px;background:#171a21;border:1px solid #3a2a2a;border-radius:16px;box-shadow:0 10px 40px rgba(0,0,0,.4)\">" +
            "<div style=\"font-size:46px;margin-bottom:10px\">&#9888;&#65039;</div>" +
            "<h1 style=\"font-size:22px;margin:0 0 10px\">Autentificare eșuată</h1>" +
            "<p style=\"margin:0;color:#a9b0bd;line-height:1.5\">Ceva nu a funcționat (sesiune invalidă). Închide această filă și încearcă din nou din aplicația <b style=\"color:#4ea1ff\">LanriVio</b>.</p>" +
            "</div></body></html>";

        /// <summary>
        /// Restores the saved token before any server check, so IsLoggedIn is true immediately even
        /// if the server later rejects the token. File errors are only logged.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (File.Exists(TokenFile))
                {
                    string t = File.ReadAllText(TokenFile).Trim();
                    if (!string.IsNullOrWhiteSpace(t))
                    {
                        lock (_lock) { Token = t; IsLoggedIn = true; }
                        RaiseChanged();
                    }
                }
            }
            catch (Exception ex) { Log("Initialize", ex); }

            // Fire-and-forget, so Initialize returns without waiting. A 401 or a logged=false
            // reply later clears the restored session, and with no token the refresh clears state
            // and raises Changed.
            _ = Task.Run(RefreshAsync);
        }

        /// <summary>
        /// Deschide loginul pentru Google sau Steam și așteaptă returnarea pe localhost.
        /// </summary>
        public static async Task<bool> LoginAsync(string provider, CancellationToken ct = default)
        {
            // Trimmed and lowercased before comparing with the provider constants. A null provider
            // becomes empty and is rejected.
            string p = (provider ?? "").Trim().ToLowerInvariant();
            if (p != SupabaseAuthOptions.ProviderGoogle && p != SupabaseAuthOptions.ProviderSteam)
            {
                Log("Login: provider invalid: " + p, null);
                return false;
            }

            HttpListener? listener = null;
            try
            {
                // The port is chosen first and bound by HttpListener afterwards. The /cb callback
                // path falls under the root prefix registered here.
                int port = AllocPort();
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();

                // The random state goes to the server and must come back unchanged on the
                // callback, which ties the callback to this login attempt.
                string state = RandomState();
                // The redirect URL and the state are escaped so their colons, slashes and question
                // marks stay inside single query values.
                string startUrl =
                    $"{Base}/api/oauth/start?provider={p}&desktop=1&embed=1&redirect={Uri.EscapeDataString($"http://127.0.0.1:{port}/cb")}&state={Uri.EscapeDataString(state)}";

                // UseShellExecute hands the URL to the default browser. If that fails, the finally
                // block still closes the listener.
                try { Process.Start(new ProcessStartInfo(startUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Log("Login: nu pot deschide browserul", ex); return false; }

                // The login gives up after three minutes or when the caller cancels, whichever
                // comes first.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);

                // GetContextAsync takes no cancellation token, so it is raced against an infinite
                // delay bound to the linked token. Cancellation completes the delay and ends the
                // wait without throwing. Only the first request to reach the listener is examined,
                // whatever its path.
                Task<HttpListenerContext> ctxTask = listener.GetContextAsync();
                Task completed = await Task.WhenAny(ctxTask, Task.Delay(Timeout.Infinite, linked.Token))
                                         .ConfigureAwait(false);
                if (completed != ctxTask) { Log("Login: timeout / anulat", null); return false; }

                HttpListenerContext ctx = await ctxTask.ConfigureAwait(false);
                var q = ctx.Request.QueryString;
                string tokenParam = q["token"];
                string stateParam = q["state"];

                // The callback is accepted only with a non-blank token and a state that matches
                // exactly under ordinal comparison. The browser gets the matching page before the
                // result is acted on.
                bool stateOk = !string.IsNullOrWhiteSpace(tokenParam)
                    && string.Equals(stateParam, state, StringComparison.Ordinal);
                RespondPage(ctx, success: stateOk);

                if (!stateOk) { Log("Login: state sau token invalid", null); return false; }

                try
                {
                    AppPaths.Ensure();
                    // The token is saved before in-memory state changes, so a failed write leaves
                    // the user logged out. UTF8Encoding(false) writes no BOM, and Initialize trims
                    // the text again on read.
                    File.WriteAllText(TokenFile, tokenParam.Trim(), new UTF8Encoding(false));
                }
                catch (Exception ex) { Log("Login: nu am putut salva token", ex); return false; }

                // Provider is set from the requested value here, and RefreshAsync then replaces it
                // with whatever the server reports.
                lock (_lock) { Token = tokenParam.Trim(); IsLoggedIn = true; Provider = p; }
                // Awaited so that name and email are loaded before LoginAsync returns.
                await RefreshAsync().ConfigureAwait(false);   // încarcă nume/email
                RaiseChanged();
                Log($"Login OK ({p})", null);
                return true;
            }
            catch (OperationCanceledException) { Log("Login: anulat de utilizator", null); return false; }
            catch (Exception ex)
            {
                Log("Login exception", ex);
                return false;
            }
            finally
            {
                // Stop and Close each swallow their own errors, so the listener is released on
                // every exit path, including timeout and cancellation.
                try { listener?.Stop(); } catch { }
                try { listener?.Close(); } catch { }
            }
        }

        /// <summary>Actualizează cont (Bearer) de pe server.</summary>
        public static async Task RefreshAsync()
        {
            string? tok;
            // The token is copied once under the lock, so the request uses one consistent value
            // even if login or logout runs meanwhile.
            lock (_lock) tok = Token;
            // With no token there is nothing to verify. Local state is cleared, which also raises
            // Changed.
            if (string.IsNullOrWhiteSpace(tok)) { ClearLocal(); return; }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{Base}/api/desktop/me");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);

                using HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
                // Only a 401 or a reply without logged=true ends the session. Other HTTP errors,
                // network failures, timeouts and unparseable bodies are logged and keep the
                // current state.
                if (resp.StatusCode == HttpStatusCode.Unauthorized) { Logout(); return; }
                if (!resp.IsSuccessStatusCode) { Log($"RefreshAsync: HTTP {(int)resp.StatusCode}", null); return; }

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var j = JObject.Parse(body);
                // A missing or null logged field counts the same as false.
                if (j.Value<bool?>("logged") != true) { Logout(); return; }

                // Profile fields are replaced together, and a field absent from the reply becomes
                // null.
                lock (_lock)
                {
                    IsLoggedIn  = true;
                    Provider    = j.Value<string>("provider");
                    DisplayName = j.Value<string>("name");
                    Email       = j.Value<string>("email");
                }
                RaiseChanged();
            }
            catch (Exception ex) { Log("RefreshAsync", ex); }
        }

        public static void Logout()
        {
            // The file is deleted first, and the in-memory session is cleared even if the delete
            // throws.
            try { if (File.Exists(TokenFile)) File.Delete(TokenFile); }
            catch (Exception ex) { Log("Logout: delete", ex); }
            ClearLocal();
        }

        private static void ClearLocal()
        {
            lock (_lock)
            {
                Token = null; IsLoggedIn = false;
                DisplayName = null; Email = null; Provider = null;
            }
            RaiseChanged();
        }

        /// <summary>
        /// Every query value is URL-escaped, and null inputs become empty strings.
        /// </summary>
        public static string? CheckoutUrl(string plan, string pcId)
            => $"{Base}/billing/checkout?plan={Uri.EscapeDataString(plan ?? "")}&pc_id={Uri.EscapeDataString(pcId ?? "")}&desktop_token={Uri.EscapeDataString(Token ?? "")}";

        private static void RaiseChanged()
        {
            // Subscriber exceptions are swallowed so a failing handler cannot abort login, refresh
            // or logout.
            try { Changed?.Invoke(); } catch { }
        }

        /// <summary>
        /// 32 bytes from the cryptographic generator become a 64-character lowercase hex string.
        /// </summary>
        private static string RandomState()
        {
            var bytes = new byte[32];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        /// for HttpListener to take. If that throws, ports 49200 to 49300 are probed in order, and
        /// 49250 is returned when none can be bound.
        /// </summary>
        private static int AllocPort()
        {
            try
            {
                var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int p = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                return p;
            }
            catch
            {
                for (int p = 49200; p <= 49300; p++)
                {
                    try
                    {
                        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, p);
                        l.Start(); l.Stop();
                        return p;
                    }
                    catch { }
                }
                return 49250;
            }
        }

        private static void RespondPage(HttpListenerContext ctx, bool success)
        {
            try
            {
                string html = success ? HtmlOkStandalone : HtmlErrStandalone;
                // ContentLength64 uses the encoded byte count rather than the string length,
                // because the pages contain non-ASCII characters. Closing the output stream sends
                // the response.
                byte[] bytes = Encoding.UTF8.GetBytes(html);
                ctx.Response.StatusCode = success ? 200 : 400;
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentEncoding = Encoding.UTF8;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex) { Log("RespondPage", ex); }
        }

        private static void Log(string msg, Exception? ex)
        {
            try
            {
                // Messages get an [Account] prefix, and the outer catch keeps a logging failure
                // from escaping into the auth flow.
                if (ex != null) Logger.Warn("[Account] " + msg, ex);
                else Logger.Info("[Account] " + msg);
            }
            catch { }
        }
    }
}
