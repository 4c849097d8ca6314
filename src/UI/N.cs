namespace LanriVio;

/// <summary>Page keys of the main navigation (MainViewModel registers one page per key).</summary>
public static class N
{
    /// <summary>
    /// Each value equals its member name. Pages are registered by these exact strings, so changing
    /// a value means changing the matching registration too.
    /// </summary>
    public const string Dashboard = "Dashboard";
    public const string Statistics = "Statistics";
    public const string Diagnostic = "Diagnostic";
    public const string Results = "Results";
    public const string Gaming = "Gaming";
    public const string AutoTweaks = "AutoTweaks";
    public const string GameSettings = "GameSettings";
    public const string ProLatency = "ProLatency";
    public const string Network = "Network";
    public const string Debloat = "Debloat";
    public const string Drivers = "Drivers";
    public const string AppInstaller = "AppInstaller";
    public const string ServerReady = "ServerReady";
    public const string Uninstaller = "Uninstaller";
    public const string Startup = "Startup";
    public const string Cleaner = "Cleaner";
    public const string Backup = "Backup";
    public const string Settings = "Settings";
    public const string License = "License";
}
