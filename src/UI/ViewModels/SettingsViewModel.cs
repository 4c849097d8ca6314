/*
 * Backs the settings and information page. The minimize-to-tray option writes straight through to
 * SettingsManager.Current and saves on every change, while the autostart flag is held locally and
 * re-read from AutoStartManager. Each time the page appears, OnNavigatedToAsync reloads hardware,
 * driver-key and VBS status, then raises their change notifications in one batch because those
 * setters notify nothing themselves. Commands launch shell targets through Launch, and the
 * autostart toggle passes license and administrator checks before it enables or disables.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using LanriVio.Core;
using LanriVio.Core.Hardware;
using LanriVio.Core.ProTweaks;
using LanriVio.Core.Tweaks;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels;

/// <summary>Settings + information page: app options, hardware sensors, driver and VBS status.</summary>
public sealed class SettingsViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Cached autostart state; unlike the status properties below, its property setter raises a
    /// notification.
    /// </summary>
    private bool _autoStart;
    public AsyncRelayCommand ToggleAutoStartCommand { get; }
    public bool MinimizeToTray
    {
        get => SettingsManager.Current.MinimizeToTray;
        set
        {
            SettingsManager.Current.MinimizeToTray = value;
            SettingsManager.Save();
            OnPropertyChanged();
            Logger.Info("Выбрано действие при закрытии: " + (value ? "свернуть в трей" : "закрыть программу"));
        }
    }
    public bool AutoStart { get => _autoStart; private set { _autoStart = value; OnPropertyChanged(); } }

    public SettingsViewModel()
    {
        ToggleAutoStartCommand = new AsyncRelayCommand(ToggleAutoStartAsync);
        OpenDataCommand = new RelayCommand(() =>
            Launch(c.lj.fps(), c.lj.fpu() + AppPaths.DataDir + c.lj.fpu()));
        OpenPawnIoCommand = new RelayCommand(() => Launch("https://pawnio.eu/", c.lj.dei()));
    }

    /// <summary>Страница стала видимой — обновляем все данные.</summary>
    public async Task OnNavigatedToAsync()
    {
        AutoStart = await AutoStartManager.IsEnabledAsync();
        var hw = HardwareMonitor.Instance;
        CpuTempSource = hw.CpuTempSource;
        SensorNote = hw.CpuSensorNote ?? "";
        PawnIoInstalled = RegistryHelper.KeyExists(c.lj.doc(), c.lj.ejh());
        // VbsManager.GetStatus runs on a worker thread, and only HvciRunning is kept from its
        // result.
        VbsStatus vbs = await Task.Run(() => VbsManager.GetStatus());
        HvciRunning = vbs.HvciRunning;
        OnPropertiesChanged(nameof(SensorNote), nameof(CpuName), nameof(GpuName),
            nameof(CpuTempSource), nameof(PawnIoInstalled), nameof(HvciRunning));
    }
    public string CpuName => HardwareMonitor.Instance.CpuName;
    public string GpuName => HardwareMonitor.Instance.GpuName;
    private string _cpuTempSource = c.lj.dnm();
    public string CpuTempSource { get => _cpuTempSource; private set => _cpuTempSource = value; }
    private string _sensorNote = c.lj.dnm();
    /// <summary>Пояснение в UI, если датчик температуры CPU недоступен.</summary>
    public string SensorNote { get => _sensorNote; private set => _sensorNote = value; }
    private bool _pawnIoInstalled;
    public bool PawnIoInstalled { get => _pawnIoInstalled; private set => _pawnIoInstalled = value; }
    private bool _hvciRunning;
    public bool HvciRunning { get => _hvciRunning; private set => _hvciRunning = value; }
    public string Version => MainViewModel.Instance.Version;
    public string DataDir => AppPaths.DataDir;
    public string ExePath => Environment.ProcessPath ?? c.lj.dei();

    public RelayCommand OpenDataCommand { get; }
    public RelayCommand OpenPawnIoCommand { get; }

    private static void Launch(string file, string args)
    {
        // Launch failures become an error toast instead of escaping the command.
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true }); }
        catch (Exception ex) { ToastService.Error(c.lj.fep(), ex.Message); }
    }

    private async Task ToggleAutoStartAsync()
    {
        // Only turning autostart on needs the license check. Assigning AutoStart to itself raises
        // PropertyChanged, so a bound toggle snaps back to the unchanged state.
        if (!AutoStart && !LicenseGate.Require(c.lj.guz(), Core.Licensing.LicenseTier.Basic)) { AutoStart = AutoStart; return; }
        if (!AppPaths.IsAdmin) { ToastService.Error(c.lj.fqp(), c.lj.gva()); AutoStart = AutoStart; return; }
        // The current state picks the action: when on it disables, when off it enables, passing
        // null to EnableAsync.
        var (ok, msg) = AutoStart ? await AutoStartManager.DisableAsync() : await AutoStartManager.EnableAsync(null);
        if (ok) ToastService.Success(AutoStart ? c.lj.gvc() : c.lj.gvb(), msg);
        else ToastService.Error(c.lj.gvd(), msg);
        // Re-reads the real state instead of flipping the flag, so the UI matches the system after
        // both success and failure.
        AutoStart = await AutoStartManager.IsEnabledAsync();
    }
}
