using System.Collections.Generic;

namespace LanriVio.UI;

/// <summary>The app's one key-to-text lookup (English). A key it does not hold comes back as is.</summary>
public static class L
{
    /// <summary>
    /// Lookups are ordinal and case-sensitive, so a key must match exactly. Several values are
    /// fragments with leading or trailing spaces that are joined with other text. Trimming them
    /// would run words together.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        ["Common.ProgramsSummary"] = "{0} programs · {1}",
        ["Common.PublisherConfirm"] = "Publisher: {0}. Its own uninstaller will open.",
        ["Dialog.RemoveApp"] = "Remove {0}?",
        ["Dialog.UninstallApp"] = "Uninstall {0}?",
        ["Toast.RemoveFailed"] = "Could not remove {0}",
        ["accountMenu.service.google"] = "Google",
        ["accountMenu.service.steam"] = "Steam",
        ["api.goafter.openFail"] = "Could not open the page",
        ["common.empty"] = "",
        ["common.error"] = "Error",
        ["doctor.applyingPlan"] = "Applying power plan…",
        ["doctor.enablingRestore"] = "Turning on System Restore…",
        ["doctor.fixFailed"] = "Fix failed",
        ["doctor.fixed"] = "Fixed",
        ["doctor.gradeExcellent"] = "Excellent",
        ["doctor.gradeFair"] = "Fair",
        ["doctor.gradeGood"] = "Good",
        ["doctor.gradePoor"] = "Poor",
        ["doctor.healthNotChecked"] = "Not checked yet. Run a scan.",
        ["doctor.healthy"] = "No issues found",
        ["doctor.issuesFound"] = "{0} issues found · {1} OK",
        ["doctor.lastScan"] = "Last scan: {0}",
        ["doctor.planFailed"] = "Power plan failed",
        ["doctor.purgeFail"] = "RAM purge failed",
        ["doctor.restoreFail"] = "Could not turn on System Restore",
        ["doctor.restoreOn"] = "System Restore is on",
        ["doctor.standbyCleared"] = "Standby RAM cleared",
        ["doctor.standbyPages"] = "standby pages",
        ["doctor.trimFail"] = "Could not turn on TRIM",
        ["doctor.trimOn"] = "TRIM is on",
        ["doctor.ultimateOn"] = "Ultimate Performance is on",
        ["doctor.unlockPlan"] = "Ultimate Performance plan",
        ["gaming.activeDetail"] = "Game boost active",
        ["gaming.status.off"] = "Off",
        ["gaming.status.on"] = "On",
        ["lic.aboutToDeact"] = "Deactivate this license?",
        ["lic.activated"] = "Activated: ",
        ["lic.activatedD"] = " plan",
        ["lic.activatedSteamD"] = "Bought on Steam? Sign in with Steam to link it.",
        ["lic.cancel"] = "Cancel",
        ["lic.copied"] = "Copied",
        ["lic.copiedD"] = " is on the clipboard.",
        ["lic.copyFail"] = "Copy failed",
        ["lic.deactivate"] = "Deactivate",
        ["lic.enterKey"] = "Enter a key",
        ["lic.enterKeyD"] = "Paste your license key first.",
        ["lic.google"] = "Google",
        ["lic.invalid"] = "Invalid key",
        ["lic.noLicense"] = "No license",
        ["lic.none"] = "None",
        ["lic.offlineNote"] = "Works offline: the key is removed from this PC and can be activated again later.",
        ["lic.remaining"] = "{0} d {1} h {2} min left",
        ["lic.serverUnreachable"] = "The license server could not be reached.",
        ["lic.state.active"] = "License active.",
        ["lic.state.expired"] = "License expired.",
        ["lic.state.none"] = "No license.",
        ["lic.state.unconfirmed"] = "Stored license not confirmed by the server.",
        ["lic.steam"] = "Steam",
        ["license.enterKey"] = "Enter a key",
        ["license.expiresSoon"] = "Expiring soon: key ",
        ["license.expiresSoonPrefix"] = " has less than 24 hours left.",
        ["license.plan.pro"] = "Pro",
        ["license.proLost"] = "Pro ended",
        ["license.proRevoked"] = " Pro features are locked again.",
        ["license.proThanks"] = "Thank you! Key ",
        ["main.activationFailed"] = "Activation failed",
        ["main.categories.massTools"] = "Mass tools",
        ["main.categories.optimization"] = "Optimization",
        ["main.categories.overview"] = "Overview",
        ["main.categories.tools"] = "Tools",
        ["main.commandFailed"] = "Command failed",
        ["main.enterKeyLong"] = "Enter your license key to unlock the app.",
        ["main.license.short"] = "Key ",
        ["main.pageLoadFailed"] = "Page failed to load",
        ["main.proWall"] = "Upgrade to unlock",
        ["main.protect.title"] = "Game protection",
        ["main.unlocked"] = "Unlocked",
        ["main.versionPrefix"] = "v",
        ["main.versionUnknown"] = "unknown",
        ["pages.autoTweaks.title"] = "Auto Tweaks",
        ["pages.backup.title"] = "Backup",
        ["pages.cleaner.title"] = "Cleaner",
        ["pages.dashboard.title"] = "Dashboard",
        ["pages.debloat.title"] = "Debloat",
        ["pages.diagnostic.title"] = "Diagnostics",
        ["pages.drivers.title"] = "Drivers",
        ["pages.gameSettings.title"] = "Game Settings",
        ["pages.gaming.title"] = "Gaming",
        ["pages.installer.title"] = "App Installer",
        ["pages.license.title"] = "License",
        ["pages.network.title"] = "Network",
        ["pages.proLatency.title"] = "Pro Latency",
        ["pages.results.title"] = "Results",
        ["pages.serverReady.title"] = "Server Ready",
        ["pages.settings.title"] = "Settings",
        ["pages.startup.title"] = "Startup",
        ["pages.statistics.title"] = "Statistics",
        ["pages.uninstaller.title"] = "Uninstaller",
        ["BusyApplying"] = "Applying…",
        ["CommonApply"] = "Apply",
        ["CommonCancel"] = "Cancel",
        ["TwdAppliedSuffix"] = "applied",
        ["TwdApplyPartialMid"] = " applied, ",
        ["TwdApplyPartialNote"] = "Some tweaks could not be applied. See the log.",
        ["TwdApplyPartialSuffix"] = " failed",
        ["TwdApplySucceededFallback"] = "Restart your PC to finish.",
        ["TwdApplySucceededSuffix"] = " tweaks applied",
        ["TwdBusyNote"] = "Safe tweaks only; each one can be undone.",
        ["TwdConfirmBodyPrefix"] = "These safe tweaks will be applied: ",
        ["TwdConfirmBodySuffix"] = "\n\nYou can undo each one later.",
        ["TwdConfirmTitle"] = "Apply safe tweaks?",
        ["TwdListBullet"] = "• ",
        ["TwdNothingToApplyBody"] = "All safe tweaks are already applied.",
        ["TwdNothingToApplyTitle"] = "Nothing to apply",
        ["TwdPageLoading"] = "Loading…",
    };

    /// <summary>
    /// A missing key returns the key itself, so a typo shows on screen instead of throwing. A null
    /// key throws from the dictionary.
    /// </summary>
    public static string Get(string key) => Table.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Uses the current culture. Format("doctor.issuesFound", 3, 12) gives "3 issues found · 12
    /// OK", but passing only 3 throws FormatException because {1} has no argument. A missing key is
    /// parsed as the format string.
    /// </summary>
    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);

    /// <summary>
    /// These texts are fixed and never go through Get or the table.
    /// </summary>
    public static class Strings
    {
        public static class Common
        {
            public static string Cancel => "Cancel";
            public static string DashBar => "—";
            public static string Fail => "Fail";
            public static string NotAvailable => "N/A";
            public static string Probing => "Measuring…";
            public static string Restart => "Restart";
            public static string Timeout => "Timeout";
            public static string Working => "Working…";
        }
        public static class Hero
        {
            /// <summary>
            /// Both return their own member names as text.
            /// </summary>
            public static string Trusted1 => nameof(Trusted1);
            public static string Trusted2 => nameof(Trusted2);
        }
        public static class Network
        {
            public static string DnsAppliedBody => "DNS changed";
            public static string DnsFailed => "DNS change failed";
            public static string DnsProvider => "Custom DNS provider";
            public static string FlushFailed => "DNS flush failed";
            public static string FlushedDnsCache => "DNS cache flushed";
            public static string FlushedDnsCacheBody => "Cached lookups were cleared.";
            public static string ResetStackConfirmBody => "Resets Winsock and TCP/IP to defaults. Restart the PC afterwards.";
            public static string ResetStackConfirmTitle => "Reset network stack";
            public static string ResetStackDoneTitle => "Network stack reset";
            public static string ResetStackFailed => "Network reset failed";
        }
        public static class Safety
        {
            public static string Apply => "Apply";
        }
        public static class Status
        {
            public static string DefaultDhcp => "Automatic (DHCP)";
            public static string Unknown => "Unknown";
        }
    }
}
