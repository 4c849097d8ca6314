using System.Globalization;

namespace LanriVio.UI;

public static class Loc
{
    /// <summary>
    /// Read on every access, never cached, so a culture change applies at once.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.CurrentCulture;
    public static string Level_Advanced => "Advanced";
    public static string Level_Standard => "Standard";
    /// <summary>
    /// Both suffixes start with a space so they can follow other text directly.
    /// </summary>
    public static string Suffix_Applied => " applied.";
    public static string Suffix_RestartHint => " applied. Restart to finish.";
    public static string Tier_Basic => "Basic";
    public static string Tier_Free => "Free";
    public static string Tier_Premium => "Premium";
    public static string Tier_Standard => "Standard";
    public static string TweakApplied => "Tweak applied";
    public static string TweakFailed => "Tweak failed";
    public static string TweakRevertFailed => "Revert failed";
    public static string TweakReverted => "Tweak reverted";
}
