namespace LanriVio.Core.Cleaner;

/// <summary>Category keys the diagnostic scan picks out: cleaner category ids and DriverScanner's
/// graphics category.</summary>
public static class CleanCategories
{
    public const string WindowsTemp = "tempsys";
    public const string ProgramTemp = "tempuser";
    /// <summary>No cleaner category carries it: the spool folder lies under System32, which the
    /// cleaner never touches.</summary>
    public const string PrintSpooler = "spooler";
    /// <summary>DriverScanner's category for graphics drivers: the one it lists first.</summary>
    public static string UtilGraphics => c.lj.edf();
}
