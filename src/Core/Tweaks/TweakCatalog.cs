using LanriVio.Core.Tools;
using LanriVio.Models;
using Microsoft.Win32;

namespace LanriVio.Core.Tweaks;

/// <summary>
/// Static table of every tweak, built once when the type is first used and shared by all callers.
/// </summary>
public static class TweakCatalog
{
    private const RegistryValueKind Dw = RegistryValueKind.DWord;
    private const RegistryValueKind Sz = RegistryValueKind.String;

    private const string PrioPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string ContentMgr = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>
    /// Filled once by Build; All and the lookups below hand out this same list, so entries must not
    /// be changed at runtime.
    /// </summary>
    private static readonly IReadOnlyList<TweakDefinition> _all = Build();

    public static IReadOnlyList<TweakDefinition> All => _all;

    // Ids of the tweaks the Gaming page shows by name. The first three are catalog entries whose
    // changes say what they are (the mouse values InputHelper applies; Nagle, set per network
    // interface; HwSchMode-style 2 on / 1 off); the catalog had no entry for the others.
    public static string MouseAcceleration => c.lj.drf();
    public static string NagleAlgorithm => c.lj.dsq();
    public static string GpuHwScheduling => c.lj.dqs();
    public const string FullscreenOptim = "fullscreen_optim";
    public const string GlobalTimerResolution = "global_timer_resolution";
    public const string VbsHvci = "vbs_hvci";

    /// <summary>
    /// Throws InvalidOperationException when no tweak has this id; if ids repeat, the first entry
    /// in Build order wins.
    /// </summary>
    public static TweakDefinition Get(string id) => _all.First(t => t.Id == id);

    /// <summary>
    /// Keeps catalog order; passing no categories returns an empty sequence.
    /// </summary>
    public static IEnumerable<TweakDefinition> ByCategory(params TweakCategory[] cats)
        => _all.Where(t => cats.Contains(t.Category));

    /// <summary>
    /// RegChange arguments are hive, key path, value name, kind, applied value and default value.
    /// TweakEngine writes the applied value, and on revert writes the default or deletes the value
    /// when the default is null. IsApplied compares against the applied value, so an entry whose
    /// applied and default values are equal always reads as applied after a revert. DynamicRegistry
    /// entries are produced per active network interface by appending each interface id to the key
    /// path, so their count depends on the machine. Service entries are disabled on apply and set
    /// back to the start value given here on revert.
    /// </summary>
    private static List<TweakDefinition> Build() =>
    [
        new()
        {
            // ExplicitRevert makes revert write the default from this table after backing up the
            // current value, instead of restoring the backed-up value.
            Id = c.lj.dqs(), Category = TweakCategory.Gaming, Level = TweakLevel.Advanced,
            RequiresRestart = true, ExplicitRevert = true,
            Icon = c.lj.dqt(), Title = c.lj.dqu(), Description = c.lj.dqv(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dqw(), c.lj.dqx(), Dw, 2, 1),
            },
        },
        new()
        {
            Id = c.lj.dqy(), Category = TweakCategory.Gaming,
            Level = TweakLevel.Safe, InSmartBoost = true, ExplicitRevert = true, Icon = c.lj.dqz(),
            Title = c.lj.dra(), Description = c.lj.drb(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.drc(), c.lj.drd(), Dw, 1, 0),
                new RegChange(c.lj.dox(), c.lj.drc(), c.lj.dre(), Dw, 1, 0),
            },
        },
        new()
        {
            Id = c.lj.drf(), Category = TweakCategory.Gaming, Level = TweakLevel.Safe,
            Icon = c.lj.drg(), Title = c.lj.drh(), Description = c.lj.dri(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.drj(), c.lj.drk(), Sz, c.lj.dkt(), c.lj.drl()),
                new RegChange(c.lj.dox(), c.lj.drj(), c.lj.drm(), Sz, c.lj.dkt(), c.lj.drn()),
                new RegChange(c.lj.dox(), c.lj.drj(), c.lj.dro(), Sz, c.lj.dkt(), c.lj.drp()),
            },
            AfterChange = InputHelper.ApplyMouseFromRegistry,
        },
        new()
        {
            Id = c.lj.drq(), Category = TweakCategory.Gaming, Level = TweakLevel.Safe,
            InSmartBoost = true, Icon = c.lj.drr(), Title = c.lj.drs(),
            Description = c.lj.drt(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dru(), c.lj.drv(), Dw, 8, 8),
                new RegChange(c.lj.doc(), c.lj.dru(), c.lj.drw(), Dw, 6, 2),
                new RegChange(c.lj.doc(), c.lj.dru(), c.lj.drx(), Sz, c.lj.dry(), c.lj.drz()),
                new RegChange(c.lj.doc(), c.lj.dru(), c.lj.dsa(), Sz, c.lj.dry(), c.lj.dsb()),
                new RegChange(c.lj.doc(), c.lj.dsc(), c.lj.dsd(), Dw, 10, 20),
            },
        },
        new()
        {
            Id = c.lj.dse(), Category = TweakCategory.Gaming, Level = TweakLevel.Advanced,
            RequiresRestart = true, Icon = c.lj.dsf(),
            Title = c.lj.dsg(), Description = c.lj.dsh(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dsi(), c.lj.dsj(), Dw, 1, null),
            },
        },
        new()
        {
            Id = c.lj.dsk(), Category = TweakCategory.Gaming, Level = TweakLevel.Advanced,
            RequiresRestart = true, Icon = c.lj.dsl(),
            Title = c.lj.dsm(), Description = c.lj.dsn(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dso(), c.lj.dsp(), Dw, 1, null),
            },
        },

        new()
        {
            Id = FullscreenOptim, Category = TweakCategory.Gaming, Level = TweakLevel.Safe,
            Icon = "FullScreenMaximize24", Title = "Disable fullscreen optimizations",
            Description = "Games in exclusive fullscreen skip the desktop compositor.",
            Registry =
            {
                new RegChange("HKCU", @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", Dw, 2, null),
                new RegChange("HKCU", @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", Dw, 1, null),
                new RegChange("HKCU", @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", Dw, 1, null),
            },
        },
        new()
        {
            Id = GlobalTimerResolution, Category = TweakCategory.Gaming, Level = TweakLevel.Advanced,
            RequiresRestart = true, Icon = "Timer24", Title = "Global timer resolution",
            Description = "A timer resolution requested by one program applies to the whole system again (Windows 11).",
            Registry =
            {
                new RegChange("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", Dw, 1, null),
            },
        },
        new()
        {
            Id = VbsHvci, Category = TweakCategory.Gaming, Level = TweakLevel.Advanced,
            RequiresRestart = true, Icon = "ShieldDismiss24", Title = "Turn off VBS and memory integrity",
            Description = "Less kernel overhead in games, less protection; some anti-cheats require them.",
            Registry =
            {
                new RegChange("HKLM", ProTweaks.VbsManager.DeviceGuard, "EnableVirtualizationBasedSecurity", Dw, 0, null),
                new RegChange("HKLM", ProTweaks.VbsManager.Hvci, "Enabled", Dw, 0, 1),
            },
        },

        // —— شبکه ——
        new()
        {
            Id = c.lj.dsq(), Category = TweakCategory.Network, Level = TweakLevel.Safe,
            Icon = c.lj.dsr(), Title = c.lj.dss(), Description = c.lj.dst(),
            DynamicRegistry = () => NetworkOptimizer.ActiveInterfaceIds()
                .SelectMany(a => new[]
                {
                    new RegChange(c.lj.doc(), c.lj.doa() + a, c.lj.fyd(), Dw, 1, null),
                    new RegChange(c.lj.doc(), c.lj.doa() + a, c.lj.fye(), Dw, 1, null),
                }),
        },
        new()
        {
            Id = c.lj.dsu(), Category = TweakCategory.Network, Level = TweakLevel.Safe,
            InSmartBoost = true, RequiresRestart = true, Icon = c.lj.dsv(),
            Title = c.lj.dsw(), Description = c.lj.dsx(),
            Registry = { new RegChange(c.lj.doc(), c.lj.dsc(), c.lj.dsy(), Dw, -1, 10) },
        },

        // —— حریم خصوصی ——
        new()
        {
            Id = c.lj.dsz(), Category = TweakCategory.Privacy, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.dta(), Title = c.lj.dtb(), Description = c.lj.dtc(),
            Registry = { new RegChange(c.lj.doc(), c.lj.dtd(), c.lj.dte(), Dw, 0, null) },
            Services =
            {
                new ServiceChange(c.lj.dtf(), 2),
                new ServiceChange(c.lj.dtg(), 3),
            },
        },
        new()
        {
            Id = c.lj.dth(), Category = TweakCategory.Privacy, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.dti(), Title = c.lj.dtj(), Description = c.lj.dtk(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.dtl(), c.lj.dtm(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dtn(), c.lj.dto(), Dw, 0, 1),
            },
        },
        new()
        {
            Id = c.lj.dtp(), Category = TweakCategory.Privacy, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.dtq(), Title = c.lj.dtr(), Description = c.lj.dts(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dtt(), c.lj.dtu(), Dw, 0, null),
                new RegChange(c.lj.doc(), c.lj.dtt(), c.lj.dtv(), Dw, 0, null),
            },
        },

        new()
        {
            Id = c.lj.dtw(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.dtx(), Title = c.lj.dty(), Description = c.lj.dtz(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.dua(), c.lj.dub(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.duc(), c.lj.dud(), Dw, 0, null),
                new RegChange(c.lj.doc(), c.lj.due(), c.lj.duf(), Dw, 0, null),
            },
        },
        new()
        {
            Id = c.lj.dug(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe,
            Icon = c.lj.dqz(), Title = c.lj.duh(), Description = c.lj.dui(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.drc(), c.lj.duj(), Dw, 0, null),
                new RegChange(c.lj.dox(), c.lj.drc(), c.lj.duk(), Dw, 0, null),
            },
        },
        new()
        {
            Id = c.lj.dul(), Category = TweakCategory.Debloat, Level = TweakLevel.Advanced,
            Icon = c.lj.dum(), Title = c.lj.dun(), Description = c.lj.duo(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.dup(), c.lj.duq(), Dw, 1, 0),
                new RegChange(c.lj.dox(), c.lj.dur(), c.lj.dus(), Dw, 0, 1),
            },
        },
        new()
        {
            Id = c.lj.dut(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.duu(), Title = c.lj.duv(), Description = c.lj.duw(),
            Registry = { new RegChange(c.lj.doc(), c.lj.dux(), c.lj.duy(), Dw, 0, null) },
        },
        new()
        {
            Id = c.lj.duz(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe, RequiresRestart = true,
            Icon = c.lj.dva(), Title = c.lj.dvb(), Description = c.lj.dvc(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.dvd(), c.lj.dve(), Dw, 1, null),
                new RegChange(c.lj.dox(), c.lj.dur(), c.lj.dvf(), Dw, 0, null),
            },
        },
        new()
        {
            Id = c.lj.dvg(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe, RequiresRestart = true,
            Icon = c.lj.dvh(), Title = c.lj.dvi(), Description = c.lj.dvj(),
            Registry =
            {
                new RegChange(c.lj.doc(), c.lj.dvk(), c.lj.dvl(), Dw, 0, null),
                new RegChange(c.lj.doc(), c.lj.dvm(), c.lj.dvn(), Dw, 0, null),
            },
        },
        new()
        {
            Id = c.lj.dvo(), Category = TweakCategory.Debloat, Level = TweakLevel.Safe, InSmartBoost = true,
            Icon = c.lj.dvp(), Title = c.lj.dvq(), Description = c.lj.dvr(),
            Registry =
            {
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvt(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvu(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvv(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvw(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvx(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvy(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dvz(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dvs(), c.lj.dwa(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dwb(), c.lj.dwc(), Dw, 0, 1),
                new RegChange(c.lj.dox(), c.lj.dwb(), c.lj.dwd(), Dw, 0, 1),
                new RegChange(c.lj.doc(), c.lj.dwe(), c.lj.dwf(), Dw, 1, null),
            },
        },
    ];
}
