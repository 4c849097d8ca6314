namespace LanriVio.Core;

/// <summary>Status colours as hex for bindings: the app accent (#FF5A1F) and its signal colours,
/// each with a soft (translucent) tone for backgrounds.</summary>
public static class ApexTheme
{
    public const string Accent = "#FF5A1F";
    public const string Success = "#2FBF71";
    public const string Warning = "#F5A524";
    public const string Danger = "#E5484D";
    public const string AccentSoft = "#33FF5A1F";
    public const string SuccessSoft = "#332FBF71";
    public const string WarningSoft = "#33F5A524";
    public const string DangerSoft = "#33E5484D";
}
