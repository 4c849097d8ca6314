namespace LanriVio.Core.Tools;

public static class I18n
{
    public const string QOS_BUILD_TARGET_ERR = "Could not load the EA server list";
    public const string QOS_GROUP_CONNECTIVITY = "EA connectivity";
    /// <summary>
    /// Ends in a space so a group number can follow directly.
    /// </summary>
    public const string QOS_GROUP_EA_CG = "EA connection group ";
    public const string QOS_GROUP_QOS = "Reference";
    public const string QOS_NAME_QOS = "Alibaba DNS";
    public const string QOS_NAME_QOS2 = "Google DNS";
    public const string QOS_NOTE_QOS = "Reference DNS";
    public const string QOS_NOTE_QOS2 = "Reference DNS (fallback)";
}
