namespace LanriVio.Core
{
    /// <summary>The app's server; its address comes from the AppServerUrl setting.</summary>
    public static class ApiService
    {
        public static string BaseUrl => SettingsManager.Current.AppServerUrl.TrimEnd('/');
    }

    /// <summary>Sign-in providers the app offers (AccountService.LoginAsync).</summary>
    public static class SupabaseAuthOptions
    {
        public const string ProviderGoogle = "google";
        public const string ProviderSteam = "steam";
    }
}
