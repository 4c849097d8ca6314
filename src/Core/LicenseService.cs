using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LanriVio.Core.Licensing;
using LanriVio.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanriVio.Core
{
    /// <summary>
    /// The licence on this machine. Only the app's server grants one: Activate sends it the key and
    /// the machine id, and a stored licence is confirmed with it again at Initialize.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>The app's own server; fixed, so no setting can point activation elsewhere.</summary>
        private const string ServerUrl = "https://account-service.example";
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly Lazy<string> _machineId = new(ComputeMachineId);

        public static string LicenseFile => Path.Combine(AppPaths.DataDir, "license.json");

        /// <summary>The licence the server confirmed during this run; null until it says yes.</summary>
        public static LicenseClaims? CurrentLicense { get; private set; }

        /// <summary>Raised (on any thread) when the licence is granted, confirmed, refused or removed.</summary>
        public static event Action? Changed;
        public static void Subscribe(Action handler) => Changed += handler;

        public static bool IsActive => CurrentLicense is { } c && c.ExpiresAt > DateTime.UtcNow;
        public static LicensePlan CurrentTier => IsActive ? CurrentLicense!.Plan : LicensePlan.None;
        public static LicenseTier EffectiveTier => CurrentTier switch
        {
            LicensePlan.Pro => LicenseTier.Premium,
            LicensePlan.Basic => LicenseTier.Basic,
            _ => LicenseTier.None,
        };
        public static bool Has(LicenseTier needed) => EffectiveTier >= needed;
        public static TimeSpan TimeLeft() => IsActive ? CurrentLicense!.ExpiresAt - DateTime.UtcNow : TimeSpan.Zero;
        public static string PurchaseUrl => ApiService.BaseUrl + "/goto/license";

        public static string TierText(LicenseTier tier) => tier switch
        {
            LicenseTier.Premium => Loc.Tier_Premium,
            LicenseTier.Basic => Loc.Tier_Basic,
            LicenseTier.Standard => Loc.Tier_Standard,
            _ => Loc.Tier_Free,
        };

        public static string StatusDetail() =>
            IsActive ? L.Get("lic.state.active")
            : CurrentLicense != null ? L.Get("lic.state.expired")
            : File.Exists(LicenseFile) ? L.Get("lic.state.unconfirmed")
            : L.Get("lic.state.none");

        public static string RemainingText
        {
            get { var t = TimeLeft(); return L.Format("lic.remaining", t.Days, t.Hours, t.Minutes); }
        }

        /// <summary>The key with all but its first and last four characters hidden.</summary>
        public static string MaskedKey()
        {
            var k = CurrentLicense?.Key ?? "";
            return k.Length <= 8 ? new string('*', k.Length) : k[..4] + new string('*', k.Length - 8) + k[^4..];
        }

        public static string MachineId() => _machineId.Value;

        /// <summary>Sixteen hex digits from the machine name and Windows' machine GUID.</summary>
        private static string ComputeMachineId()
        {
            var guid = Tweaks.RegistryHelper.Read("HKLM", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid").Value as string ?? "";
            var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + guid)));
            return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
        }

        /// <summary>
        /// Reads the stored licence and has the server confirm it in the background: a yes makes it
        /// current, a refusal deletes it, an unreachable server leaves it stored but not granted.
        /// </summary>
        public static void Initialize()
        {
            _ = Task.Run(() =>
            {
                LicenseClaims? stored = null;
                try
                {
                    if (File.Exists(LicenseFile))
                        stored = JsonConvert.DeserializeObject<LicenseClaims>(File.ReadAllText(LicenseFile), SettingsManager.JsonSettings);
                }
                catch (Exception ex) { Logger.Warn("[License] stored licence unreadable", ex); }
                if (string.IsNullOrWhiteSpace(stored?.Key)) return;

                var (claims, message, answered) = AskServer(stored.Key);
                if (claims != null) { Store(claims); RaiseChanged(); }
                else if (answered) { Logger.Warn("[License] stored licence refused: " + message); Deactivate(); }
            });
        }

        /// <summary>A blank key is refused here and never sent; any other key only on the server's yes.</summary>
        public static (bool ok, string message) Activate(string key)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return (false, L.Get("lic.enterKeyD"));
            var (claims, message, _) = AskServer(key);
            if (claims == null) return (false, message);
            Store(claims);
            RaiseChanged();
            return (true, message);
        }

        /// <summary>Removes the licence from this PC (current and stored).</summary>
        public static void Deactivate()
        {
            CurrentLicense = null;
            try { File.Delete(LicenseFile); }
            catch (Exception ex) { Logger.Warn("[License] stored licence not deleted", ex); }
            RaiseChanged();
        }

        /// <summary>
        /// Posts key and machine id to the server. Claims come back only with its yes; answered is
        /// false when the server could not be reached.
        /// </summary>
        private static (LicenseClaims? claims, string message, bool answered) AskServer(string key)
        {
            HttpResponseMessage resp;
            try
            {
                var body = JsonConvert.SerializeObject(new { key, machine_id = MachineId() });
                resp = _http.Send(new HttpRequestMessage(HttpMethod.Post, ServerUrl + "/api/license/activate")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("[License] server not reached", ex);
                return (null, L.Get("lic.serverUnreachable"), false);
            }
            using (resp)
            {
                JObject? j = null;
                try { j = JObject.Parse(new StreamReader(resp.Content.ReadAsStream()).ReadToEnd()); }
                catch (Exception ex) { Logger.Warn("[License] server answer unreadable", ex); }
                var message = j?.Value<string>("message") ?? $"HTTP {(int)resp.StatusCode}";
                if (!resp.IsSuccessStatusCode || j?.Value<bool?>("ok") != true || j["license"] is not JObject lic)
                    return (null, message, true);
                var claims = lic.ToObject<LicenseClaims>()!;
                claims.Key = key;
                return (claims, message, true);
            }
        }

        private static void Store(LicenseClaims claims)
        {
            CurrentLicense = claims;
            try
            {
                AppPaths.Ensure();
                File.WriteAllText(LicenseFile, JsonConvert.SerializeObject(claims, SettingsManager.JsonSettings));
            }
            catch (Exception ex) { Logger.Warn("[License] licence not stored", ex); }
        }

        private static void RaiseChanged()
        {
            // A failing subscriber must not break activation or startup.
            try { Changed?.Invoke(); } catch (Exception ex) { Logger.Warn("[License] Changed handler failed", ex); }
        }
    }
}
