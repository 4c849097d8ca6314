/*
 * Averages live hardware readings into one CSV row per minute and appends finished game sessions
 * to a second CSV, both in the app data directory. Start prunes both files, then subscribes to
 * hardware updates and game stops. OnHardware builds running sums in shared static fields and
 * calls Flush once the minute changes. Load and LoadSessions read the files back, filtered by
 * time. Every file access takes the same lock except the pruning in Start.
 */
using LanriVio.Core.Gaming;
using LanriVio.Core.Hardware;
using LanriVio.Models;
using System.Globalization;

namespace LanriVio.Core.Analytics;

/// <summary>
/// One averaged minute: Ram is a percentage of total memory, and each temperature is the minute's
/// maximum, or null if no sample reported one.
/// </summary>
public sealed record HistoryPoint(DateTime Time, double Cpu, double Gpu, double Ram,
    double? CpuTemp, double? GpuTemp, string? Game);

public sealed record GameSessionRecord(DateTime Start, DateTime End, string Exe)
{
    /// <summary>
    /// Clamped to zero, so an End before Start never gives a negative length.
    /// </summary>
    public double Minutes => Math.Max(0, (End - Start).TotalMinutes);
}

/// <summary>
/// Nimmt einmal pro Minute einen Leistungs-Datenpunkt (CPU/GPU/RAM + Temperaturen)
/// auf – basierend auf den Live-Sensordaten – und zeichnet die vom GameDetector
/// gemeldeten Spielsitzungen auf. Alles wird schlank als CSV geschrieben.
/// </summary>
public static class HistoryRecorder
{
    /// <summary>
    /// Prune drops rows older than this many days, and Prune runs only from Start.
    /// </summary>
    private const int RetentionDays = 14;

    /// <summary>
    /// Running sums for the current minute; they are guarded by Lock and reset after every flush.
    /// </summary>
    private static int _count;
    private static double _sumCpu, _sumGpu, _sumRam;
    private static double? _maxCpuTemp, _maxGpuTemp;
    private static bool _running;
    private static readonly object Lock = new();
    /// <summary>
    /// The minute the sums belong to; MinValue means no sample has arrived yet, so the first sample
    /// never triggers a flush.
    /// </summary>
    private static DateTime _bucket = DateTime.MinValue;

    private static string LogPath => Path.Combine(AppPaths.DataDir, @"analytics_history.csv");
    private static string SessionPath => Path.Combine(AppPaths.DataDir, @"analytics_sessions.csv");

    public static void Start()
    {
        // Prevents a second subscription, which would count every sample twice.
        if (_running) return;
        _running = true;
        Prune();
        HardwareMonitor.Instance.Updated += OnHardware;
        // The session end is the moment the stop event fires, not a time taken from the detector.
        GameDetector.GameStopped += s => Append(new GameSessionRecord(
            s.Started, DateTime.Now, s.ExeName));
    }

    /// <summary>Mittelwert pro Minute → Zeilen-Punkt wird geschrieben, wenn die Minute wechselt.</summary>
    private static void OnHardware(HardwareSnapshot s)
    {
        try
        {
            var now = DateTime.Now;
            // Truncates to the minute, so samples at 10:00:12 and 10:00:40 share the bucket 10:00.
            var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            lock (Lock)
            {
                // A bucket is written only when a sample from a different minute arrives, so the
                // last partial minute stays in memory until then. Example: CPU 20 and 40 during
                // 10:00, then a sample at 10:01:05 writes a 10:00 row with CPU 30.
                if (_bucket != DateTime.MinValue && minute != _bucket && _count > 0)
                {
                    // The game column holds whatever game is current at flush time, not a game
                    // tracked during the minute.
                    Flush(new HistoryPoint(_bucket, _sumCpu / _count, _sumGpu / _count,
                        _sumRam / _count, _maxCpuTemp, _maxGpuTemp,
                        GameDetector.Current?.ExeName));
                    _count = 0;
                    _sumCpu = _sumGpu = _sumRam = 0;
                    _maxCpuTemp = _maxGpuTemp = null;
                }
                _bucket = minute;
                _count++;
                _sumCpu += s.CpuLoad;
                // A missing GPU load counts as 0 in the average.
                _sumGpu += s.GpuLoad ?? 0;
                // Each sample's RAM becomes a percentage, so 8 GB used of 16 GB adds 50; a zero
                // total adds 0.
                _sumRam += s.Memory.Total > 0 ? s.Memory.Used * 100.0 / s.Memory.Total : 0;
                if (s.CpuTemp is not null)
                    _maxCpuTemp = Math.Max(_maxCpuTemp ?? 0, s.CpuTemp.Value);
                if (s.GpuTemp is not null)
                    _maxGpuTemp = Math.Max(_maxGpuTemp ?? 0, s.GpuTemp.Value);
            }
        }
        catch (Exception ex) { Logger.Warn("HistoryRecorder", ex); }
    }

    /// <summary>
    /// Null becomes "-"; other values keep at most one decimal with a dot, so 37.26 becomes "37.3".
    /// </summary>
    private static string F(double? v) => v is null ? "-" : v.Value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Called only from OnHardware while Lock is held; write errors are swallowed and the point is
    /// lost.
    /// </summary>
    private static void Flush(HistoryPoint p)
    {
        try
        {
            AppPaths.Ensure();
            // Commas in the game name become spaces, so Load's split still yields seven fields.
            File.AppendAllText(LogPath,
                p.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "," + F(p.Cpu) + "," + F(p.Gpu) + "," + F(p.Ram)
                + "," + F(p.CpuTemp) + "," + F(p.GpuTemp) + "," + p.Game?.Replace(',', ' ')
                + Environment.NewLine);
        }
        catch { }
    }

    private static void Append(GameSessionRecord s)
    {
        if (s.Minutes < 1) return;        // Mini-Sessions ignorieren
        try
        {
            lock (Lock)
                File.AppendAllText(SessionPath,
                    s.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "," + s.End.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + "," + s.Exe.Replace(',', ' ') + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for "-" or any unparsable field; Load turns null loads into 0 but keeps null
    /// temperatures.
    /// </summary>
    private static double? Num(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Returns rows at or after from in file order; on a read error, the rows gathered so far are
    /// returned.
    /// </summary>
    public static List<HistoryPoint> Load(DateTime from)
    {
        var list = new List<HistoryPoint>();
        try
        {
            lock (Lock)
            {
                if (!File.Exists(LogPath)) return list;
                foreach (var line in File.ReadLines(LogPath))
                {
                    var p = line.Split(',');
                    // Lines with fewer than seven fields are skipped.
                    if (p.Length < 7) continue;
                    if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var t)) continue;
                    if (t < from) continue;
                    list.Add(new HistoryPoint(t, Num(p[1]) ?? 0, Num(p[2]) ?? 0, Num(p[3]) ?? 0,
                        Num(p[4]), Num(p[5]), string.IsNullOrWhiteSpace(p[6]) ? null : p[6]));
                }
            }
        }
        catch (Exception ex) { Logger.Warn("LoadHistory", ex); }
        return list;
    }

    public static List<GameSessionRecord> LoadSessions(DateTime from)
    {
        var list = new List<GameSessionRecord>();
        try
        {
            lock (Lock)
            {
                if (!File.Exists(SessionPath)) return list;
                foreach (var line in File.ReadLines(SessionPath))
                {
                    var p = line.Split(',');
                    if (p.Length < 3) continue;
                    // Unlike Load, the dates are parsed with TryParse rather than an exact format.
                    if (!DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var a))
                        continue;
                    if (!DateTime.TryParse(p[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var b))
                        continue;
                    // Filters on the end time, so a session that started before from but ended
                    // after it is kept.
                    if (b < from) continue;
                    list.Add(new GameSessionRecord(a, b, p[2]));
                }
            }
        }
        catch (Exception ex) { Logger.Warn("LoadSessions", ex); }
        return list;
    }

    /// <summary>
    /// Rewrites each file with only the lines whose first field parses as a date inside the
    /// retention window; lines that fail to parse are dropped as well.
    /// </summary>
    private static void Prune()
    {
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in new[] { LogPath, SessionPath })
        {
            try
            {
                if (!File.Exists(file)) continue;
                var keep = File.ReadAllLines(file)
                    .Where(l => DateTime.TryParse(l.Split(',')[0], CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d) && d >= cutoff)
                    .ToList();
                // Runs outside Lock, before Start subscribes to any event.
                File.WriteAllLines(file, keep);
            }
            catch { }
        }
    }
}
