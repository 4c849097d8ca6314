// Hidden string table: the text of these members is not decoded here; each returns its own name.
namespace t;

/// <summary>
/// Every member, including the methods, returns its own member name through nameof, so renaming a
/// member changes the text it yields.
/// </summary>
public static class fyh
{
    public static string CleanActive => nameof(CleanActive);
    public static string ConfirmNewPassword => nameof(ConfirmNewPassword);
    public static string DriveDetectFailed => nameof(DriveDetectFailed);
    public static string Hostname => nameof(Hostname);
    public static string InvalidDriveLetter => nameof(InvalidDriveLetter);
    public static string NvmeSsd => nameof(NvmeSsd);
    public static string OneNTfzh94be => nameof(OneNTfzh94be);
    public static string QueryDisablenotify => nameof(QueryDisablenotify);
    public static string ReTrimDone => nameof(ReTrimDone);
    public static string ReTrimFailed => nameof(ReTrimFailed);
    public static string SansNewLine => nameof(SansNewLine);
    public static string ScmSsd => nameof(ScmSsd);
    public static string SetdisablenotifyValue => nameof(SetdisablenotifyValue);
    public static string SkippedNonSsd => nameof(SkippedNonSsd);
    public static string TrimEnableFailed => nameof(TrimEnableFailed);
    public static string TrimEnabled => nameof(TrimEnabled);
    public static string UnknownMediaType => nameof(UnknownMediaType);
    public static string Zero => nameof(Zero);
    public static string NotReTrimmingNonSsd(string drive) => nameof(NotReTrimmingNonSsd);
    public static string ReTrimFinished(string drive) => nameof(ReTrimFinished);
    public static string RepairvolumeDriveletterReTrim(string drive) => nameof(RepairvolumeDriveletterReTrim);
    public static string SsdReTrimming(string drive) => nameof(SsdReTrimming);
}
