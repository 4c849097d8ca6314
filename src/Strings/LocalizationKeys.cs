namespace LanriVio.UI;

/// <summary>Keys of the L table.</summary>
public static class LocalizationKeys
{
    /// <summary>
    /// Each value must match a key in L's table exactly, case included. Otherwise L.Get shows the
    /// raw key instead of the English text.
    /// </summary>
    public const string CommonEmpty = "common.empty";
    public const string DoctorApplyingPlan = "doctor.applyingPlan";
    public const string DoctorEnablingRestore = "doctor.enablingRestore";
    public const string DoctorFixFailed = "doctor.fixFailed";
    public const string DoctorFixed = "doctor.fixed";
    public const string DoctorGradeExcellent = "doctor.gradeExcellent";
    public const string DoctorGradeFair = "doctor.gradeFair";
    public const string DoctorGradeGood = "doctor.gradeGood";
    public const string DoctorGradePoor = "doctor.gradePoor";
    public const string DoctorHealthNotChecked = "doctor.healthNotChecked";
    public const string DoctorHealthy = "doctor.healthy";
    public const string DoctorIssuesFound = "doctor.issuesFound";
    public const string DoctorLastScan = "doctor.lastScan";
    public const string DoctorPlanFailed = "doctor.planFailed";
    public const string DoctorPurgeFail = "doctor.purgeFail";
    public const string DoctorRestoreFail = "doctor.restoreFail";
    public const string DoctorRestoreOn = "doctor.restoreOn";
    public const string DoctorStandbyCleared = "doctor.standbyCleared";
    public const string DoctorStandbyPages = "doctor.standbyPages";
    public const string DoctorTrimFail = "doctor.trimFail";
    public const string DoctorTrimOn = "doctor.trimOn";
    public const string DoctorUltimateOn = "doctor.ultimateOn";
    public const string DoctorUnlockPlan = "doctor.unlockPlan";
}
