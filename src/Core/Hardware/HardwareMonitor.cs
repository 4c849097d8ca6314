using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using LanriVio.Core.Gaming;
using LanriVio.Core.Licensing;
using LanriVio.Core.ProTweaks;
using LanriVio.Core.Tweaks;
using LanriVio.Models;
using LibreHardwareMonitor.Hardware;

namespace LanriVio.Core.Hardware;

/// <summary>
/// Gerçek CPU/GPU/RAM/VRAM izleme.
/// CPU yükü: işletim sisteminin kendi sayaçları (GetSystemTimes, P/Invoke).
/// Sıcaklık, frekans ve GPU: LibreHardwareMonitorLib. CPU sıcaklığı okunamazsa
/// WMI ACPI termal bölgeden (MSAcpi_ThermalZoneTemperature) en fazla 5 sn'de bir yoklanır.
/// Yoklama yalnızca arka plan thread'inde yapılır.
/// </summary>
public sealed class HardwareMonitor : IDisposable
{
    private const string DefaultGpuName = "Bilinmeyen GPU";

    /// <summary>
    /// The instance is created at type load but does nothing until Start.
    /// </summary>
    private static readonly HardwareMonitor Singleton = new();
    public static HardwareMonitor Instance => Singleton;

    public event Action<HardwareSnapshot>? Updated;
    /// <summary>Otomatik RAM temizliği tamamlandığında (serbest kazanç MB) — UI günlüğe geçirir.</summary>
    public event Action<double>? AutoCleaned;

    public string CpuName { get; private set; } = "Bilinmiyor";
    public string GpuName { get; private set; } = DefaultGpuName;
    /// <summary>Mantıksal işlemci (iş parçacığı) sayısı.</summary>
    public int CoreCount { get; } = Environment.ProcessorCount;
    public bool SensorsReady { get; private set; }
    public string? SensorNote { get; private set; }
    public HardwareSnapshot Last { get; private set; } = new();
    public int IntervalMs { get; set; } = 1000;
    /// <summary>CPU sıcaklığı LHM üzerinden okunamadığında nedenini anlatan not
    /// (UI Sensörler kartında). Null iken sıcaklık LHM'den okunmaktadır.</summary>
    public string? CpuSensorNote { get; private set; }
    /// <summary>Sıcaklığın fiilen okunduğu kaynağı anlatan yalın Türkçe etiket (UI Sensörler kartı).</summary>
    public string? CpuTempSource { get; private set; } = "LibreHardwareMonitor";

    // WMI termal yoklamasına bir sonraki izin verilen zaman (5 sn çapası).
    private DateTime nextTempFallbackAttempt = DateTime.MinValue;
    private double? cpuTempFallback;
    private bool cpuWmiUnavailable;
    private bool tempSourceNoteApplied;
    private Computer? computer;

    private HardwareMonitor() { }

    private Thread? worker;
    private volatile bool alive;
    private long prevIdle, prevKernel, prevUser;

    public void Start()
    {
        // Guards against a second worker; alive is never reset except in Dispose, so Start after
        // Dispose returns immediately only if alive was still true.
        if (alive) return;
        alive = true;
        CpuName = ReadCpuName();
        worker = new Thread(Loop) { IsBackground = true, Name = "ApexHw", Priority = ThreadPriority.BelowNormal };
        worker.Start();
    }

    private void Loop()
    {
        StartSensors();
        // Seeds the previous counters so the first Measure computes a delta over one interval
        // rather than against zero since boot.
        NativeMethods.GetSystemTimes(out prevIdle, out prevKernel, out prevUser);

        while (alive)
        {
            long t0 = Environment.TickCount64;
            try
            {
                var snap = Measure();
                Last = snap;
                // Subscribers are invoked on the worker thread, not the UI thread; an exception
                // from a handler skips the auto clean for this tick and is logged below.
                Updated?.Invoke(snap);

                // Otomatik RAM temizliği: UI'ı bloklamaz — tüm işlem worker'da; ölçümler
                // temizlikten ÖNCE okunmuştur.
                var s = SettingsManager.Current;
                // Cleanup runs on this worker after Updated has fired, so subscribers always see
                // memory figures from before the cleanup.
                if (s.AutoRamCleanEnabled && LicenseService.Has(LicenseTier.Basic))
                {
                    var freed = MemoryCleaner.AutoCheck(snap.Memory, s.AutoRamThreshold);
                    if (freed is { } gain) AutoCleaned?.Invoke(gain);
                }
            }
            catch (Exception ex) { Logger.Warn("Donanım yoklama hatası: ", ex); }

            long elapsed = Environment.TickCount64 - t0;
            // Subtracting the measurement time keeps the period close to IntervalMs; the 100 ms
            // floor stops a slow or failing pass from spinning the loop, e.g. 1000 ms interval
            // with 950 ms of work sleeps 100.
            Thread.Sleep((int)Math.Max(100, IntervalMs - elapsed));
        }
    }

    /// <summary>LHM'yi CPU ve GPU sensörleriyle açar; GPU adı bulunamazsa PnP'den okunur.</summary>
    private void StartSensors()
    {
        try
        {
            computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            computer.Open();

            var gpu = FindGpuHardware();
            if (gpu != null) GpuName = gpu.Name;
            SensorsReady = true;
            Logger.Info("Donanım sensörleri açıldı: " + CpuName + " · GPU: " + GpuName);
        }
        catch (Exception ex)
        {
            SensorsReady = false;
            SensorNote = "Sensörler açılamadı — CPU/GPU sıcaklığı çalışmıyor olabilir.";
            Logger.Warn("LibreHardwareMonitor açılamadı.", ex);
        }

        // GPU adı hâlâ varsayılansa PnP'den öğren.
        if (GpuName == DefaultGpuName)
            GpuName = ReadGpuFromPnP() ?? GpuName;
    }

    /// <summary>
    /// Order sets priority: NVIDIA over AMD over Intel, so a discrete card is picked ahead of Intel
    /// graphics when both are present.
    /// </summary>
    private IHardware? FindGpuHardware() =>
        computer?.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia)
        ?? computer?.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuAmd)
        ?? computer?.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);

    private HardwareSnapshot Measure()
    {
        // 1) CPU yükü — OS kesit farkı
        double cpuLoad = 0;
        if (NativeMethods.GetSystemTimes(out long idle, out long kernel, out long user))
        {
            long dIdle = idle - prevIdle;
            // GetSystemTimes counts idle time inside kernel time, so kernel plus user is the whole
            // interval and load is 1 - idle/total; e.g. idle 600, kernel 800, user 200 gives 40%.
            long dTotal = (kernel - prevKernel) + (user - prevUser); // kernel toplamı idle'ı da içerir
            if (dTotal > 0)
                cpuLoad = Math.Clamp((1.0 - (double)dIdle / dTotal) * 100.0, 0, 100);
            // The baselines advance only after a successful read, so a failed call leaves the next
            // delta spanning both intervals instead of starting from zero.
            prevIdle = idle; prevKernel = kernel; prevUser = user;
        }

        // 2) LHM sıcaklık/frekans/GPU
        double? cpuTemp = null, cpuClockMhz = null;
        double? gpuLoad = null, gpuTemp = null, vramUsed = null, vramMax = null;
        if (computer != null && SensorsReady)
        {
            try
            {
                var cpu = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
                if (cpu != null)
                {
                    cpu.Update();
                    var temps = cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value > 0).ToList();
                    // Prefers package, then Tctl/Tdie, then any CPU-named sensor; if none match,
                    // the hottest positive temperature sensor is used.
                    var pkg = temps.FirstOrDefault(s => s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                              ?? temps.FirstOrDefault(s => s.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase)
                                                        || s.Name.Contains("Tdie", StringComparison.OrdinalIgnoreCase))
                              ?? temps.FirstOrDefault(s => s.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase));
                    cpuTemp = pkg?.Value ?? (temps.Count > 0 ? temps.Max(s => s.Value!.Value) : (double?)null);

                    var core = cpu.Sensors.Where(s => s.SensorType == SensorType.Clock && s.Name.StartsWith("Core", StringComparison.OrdinalIgnoreCase) && s.Value > 0).ToList();
                    // Clock is the average of positive per-core sensors only, so parked cores
                    // reading zero do not pull it down.
                    if (core.Count > 0) cpuClockMhz = core.Average(s => s.Value!.Value);
                }

                var gpu = FindGpuHardware();
                if (gpu != null)
                {
                    gpu.Update();
                    // Some GPU sensors live on sub-hardware, which LHM refreshes only when updated
                    // directly.
                    foreach (var sub in gpu.SubHardware) sub.Update();
                    var sensors = gpu.Sensors;
                    // Exact sensor names are tried first, then looser matches, so a vendor's
                    // naming still yields a value; any may remain null.
                    gpuLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase))?.Value
                           ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))?.Value;
                    gpuTemp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase))?.Value
                           ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature)?.Value;
                    vramUsed = sensors.FirstOrDefault(s => s.SensorType == SensorType.SmallData && s.Name.Equals("GPU Memory Used", StringComparison.OrdinalIgnoreCase))?.Value
                            ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.SmallData && s.Name.Contains("D3D Dedicated Memory Used", StringComparison.OrdinalIgnoreCase))?.Value;
                    vramMax  = sensors.FirstOrDefault(s => s.SensorType == SensorType.SmallData && s.Name.Equals("GPU Memory Total", StringComparison.OrdinalIgnoreCase))?.Value
                            ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.SmallData && s.Name.Contains("Dedicated", StringComparison.OrdinalIgnoreCase) && s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase))?.Value;
                }
            }
            catch (Exception ex) { Logger.Warn("Sensör güncelleme hatası", ex); }
        }

        // 3) CPU sıcaklığı LHM'den okunamadıysa (null veya ≤ 0) OS'un ACPI termal yoluna
        // (MSAcpi_ThermalZoneTemperature) düşülür; bu sonuç yaklaşık olarak işaretlenir.
        bool approx = false;
        // A LHM reading of zero or below counts as missing, since the temperature filter above
        // drops non-positive sensors and the max can still be null.
        if (cpuTemp is null or <= 0)
        {
            cpuTemp = FallbackTempOrNull();
            approx = cpuTemp != null;
            // The note is built once per fallback spell; later fallbacks in the same spell reuse
            // the label and note set here.
            ApplyTempSourceState(approx);
        }
        else if (CpuSensorNote != null)
        {
            // Clearing the note when LHM reads again restores the label, and a later drop back
            // builds the note again.
            CpuSensorNote = null;
            CpuTempSource = "LibreHardwareMonitor";
            tempSourceNoteApplied = false;
        }

        return new HardwareSnapshot
        {
            CpuLoad = cpuLoad,
            CpuTemp = cpuTemp,
            CpuTempApprox = approx,
            CpuClockMhz = cpuClockMhz,
            GpuLoad = gpuLoad,
            GpuTemp = gpuTemp,
            VramUsedMb = vramUsed,
            VramTotalMb = vramMax,
            Memory = MemoryCleaner.GetInfo(),
        };
    }

    private double? FallbackTempOrNull()
    {
        if (cpuWmiUnavailable) return null;
        // 5 sn çapası dolmadıysa son sonuç aynen teslim edilir.
        if (DateTime.Now < nextTempFallbackAttempt) return cpuTempFallback;
        // 5 sn çapası; başarısızken de uzatılır (sürekli başarısız deneme YOK)
        nextTempFallbackAttempt = DateTime.Now.AddSeconds(5);
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            double? maxT = null;
            foreach (var obj in searcher.Get())
            {
                using (obj)
                {
                    double raw = Convert.ToDouble(obj["CurrentTemperature"] ?? 0);
                    // CurrentTemperature is in tenths of Kelvin, so 3132 becomes 313.2 K minus
                    // 273.15, about 40 °C.
                    double c = raw / 10.0 - 273.15; // tenths of Kelvin — bu ACPI yolunun birimi bu
                    // Readings outside 5–115 °C are dropped, and the hottest remaining zone wins;
                    // if none remain the WMI path is marked unavailable for good.
                    if (c > 5 && c < 115) maxT = maxT is null ? c : Math.Max(maxT.Value, c);
                }
            }
            cpuTempFallback = maxT;
            // An empty or fully filtered result disables further WMI queries for the process
            // lifetime, same as an exception below.
            if (maxT is null) cpuWmiUnavailable = true;
        }
        catch
        {
            cpuWmiUnavailable = true;
            cpuTempFallback = null;
        }
        return cpuTempFallback;
    }

    /// <summary>CPU sıcaklığı LHM'den okunamadığında kaynak etiketini ve nedenini bir kez
    /// belirler (HVCI durumu ve sensör sürücüsü kaydına göre) ve günlüğe yazar.</summary>
    private void ApplyTempSourceState(bool fallbackFound)
    {
        if (tempSourceNoteApplied) return;
        tempSourceNoteApplied = true;

        bool hvciRunning = false;
        try { hvciRunning = VbsManager.GetStatus().HvciRunning; } catch { }
        bool driverPresent = RegistryHelper.KeyExists("HKLM", @"SYSTEM\CurrentControlSet\Services\WinRing0_1_2_0");

        string reason = hvciRunning && !driverPresent
            ? "Bellek bütünlüğü (HVCI) açık ve sensör sürücüsü yüklenemedi"
            : hvciRunning
                ? "Bellek bütünlüğü (HVCI) açık; sensör sürücüsü engellenmiş olabilir"
                : !driverPresent
                    ? "Sensör sürücüsü yüklü değil"
                    : "Donanım sensörü CPU sıcaklığı bildirmedi";

        CpuTempSource = fallbackFound ? "WMI ACPI termal (5 sn)" : "Kaynak yok";
        CpuSensorNote = reason + (fallbackFound
            ? " — sıcaklık WMI ACPI termal bölgesinden yaklaşık olarak okunuyor."
            : " — CPU sıcaklığı okunamıyor.");
        Logger.Warn("CPU sıcaklığı yedek kaynağa düştü: " + CpuSensorNote, null);
    }

    private static string ReadCpuName()
    {
        var value = RegistryHelper.Read("HKLM", @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        string? name = value.Exists ? Convert.ToString(value.Value)?.Trim() : null;
        if (!string.IsNullOrWhiteSpace(name))
            return Regex.Replace(name, @"\s+", " ");
        return "Bilinmiyor";
    }

    private static string? ReadGpuFromPnP()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            string? best = null;
            foreach (var obj in searcher.Get())
            {
                using (obj)
                {
                    string? name = Convert.ToString(obj["Name"]);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Any first name is kept, but a later NVIDIA or Radeon entry overrides it.
                    if (best == null || name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
                        best = name;
                }
            }
            return best;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        alive = false;
        // Waits up to one interval plus 1.5 s for the loop to notice alive is false. The sensors
        // are closed only once it has ended, since a slow pass may still be reading them.
        bool ended = true;
        try { ended = worker?.Join(IntervalMs + 1500) ?? true; } catch { }
        if (ended) try { computer?.Close(); } catch { }
    }
}
