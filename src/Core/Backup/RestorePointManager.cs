/*
 * Manages Windows System Restore: it reports whether the feature is on from two registry values,
 * creates restore points, lists existing points newest first, and turns protection on for the
 * system drive. Creation first calls the WMI method on a worker thread and falls back to a
 * PowerShell command if WMI reports failure. For the whole attempt a registry value is set to 0,
 * and a finally block later puts back its earlier data or deletes it. CreatedThisSession and
 * LastCreated are process-wide static state, set only when a creation succeeds. Text from failed
 * commands is capped by Truncate before it reaches callers.
 */
using System.Management;
using LanriVio.Core.Tweaks;
using Microsoft.Win32;

namespace LanriVio.Core.Backup;

/// <summary>
/// Sistem Geri Yükleme noktası (Restore Point) yönetimi.
/// </summary>
public static class RestorePointManager
{
    private const string SystemRestoreKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore";

    /// <summary>Bu oturumda (uygulama çalışırken) restore noktası oluşturuldu mu?</summary>
    public static bool CreatedThisSession { get; private set; }

    /// <summary>Bu oturumda oluşturulduysa son oluşturulma zamanı.</summary>
    public static DateTime? LastCreated { get; private set; }

    /// <summary>Sistem Geri Yükleme bu bilgisayarda açık mı?</summary>
    public static bool IsEnabled()
    {
        // A first value holding the integer 1 makes the method return false whatever the second
        // value says; a first value that is missing or not an int is ignored.
        var disableValue = RegistryHelper.Read(c.lj.doc(), c.lj.ezx(), c.lj.ezy());
        if (disableValue.Exists && disableValue.Value is int disabled && disabled == 1) return false;

        // Otherwise the second value decides: an integer of 1 or more means enabled, and 0, a
        // negative number, a missing value or a non-int value all give false.
        var enableValue = RegistryHelper.Read(c.lj.doc(), c.lj.ezz(), c.lj.faa());
        if (enableValue.Exists && enableValue.Value is int enabled) return enabled >= 1;
        return false;
    }

    /// <summary>
    /// Bir restore noktası oluşturur.
    /// Geri dönüş: (başarı, mesaj).
    /// </summary>
    public static async Task<(bool Ok, string Message)> CreateAsync(string description)
    {
        // Kayıt değeri geçici olarak 0 yapılır, sonunda eski hâline getirilir.
        var previousValue = RegistryHelper.Read(c.lj.doc(), c.lj.ezz(), c.lj.gfz());
        // The outer try/finally makes sure the value captured above is put back on every return
        // path, including exceptions thrown by the WMI task or the PowerShell call.
        try
        {
            // A failure to write the temporary 0 is only logged, and creation is still attempted.
            try { RegistryHelper.Write(c.lj.doc(), c.lj.ezz(), c.lj.gfz(), 0, RegistryValueKind.DWord); }
            catch (Exception writeError) { Logger.Warn(c.lj.gga(), writeError); }

            // The blocking WMI call runs on the thread pool, so the awaiting caller's thread is
            // not held while the point is built.
            var (ok, message) = await Task.Run(() => CreateViaWmi(description));
            if (ok)
            {
                CreatedThisSession = true;
                LastCreated = DateTime.Now;
                Logger.Success(c.lj.ggb() + description);
                return (true, message);
            }

            // The WMI failure is logged only as a warning because the PowerShell route is tried
            // next.
            Logger.Warn(c.lj.ggc() + message + c.lj.ggd(), null);

            // Yedek yol: PowerShell ile restore noktası oluştur
            var safeDescription = description.Replace(c.lj.fvu(), c.lj.dei());
            // The fallback command gets up to 300000 ms, which is five minutes.
            var result = await ProcessRunner.PowerShellAsync(
                c.lj.gge() + safeDescription + c.lj.ggf(),
                timeoutMs: 300_000);
            if (result.Ok)
            {
                CreatedThisSession = true;
                LastCreated = DateTime.Now;
                Logger.Success(c.lj.ggg() + description);
                // This returns the same success text as the WMI path, and the PowerShell output is
                // discarded.
                return (true, c.lj.faj());
            }

            // IsEnabled is checked only after both routes fail, to pick the message: if the
            // feature reads as enabled, the PowerShell output is included, cut to 220 characters;
            // if not, a fixed message is returned.
            var errorMessage = IsEnabled()
                ? c.lj.ggi() + Truncate(result.Combined)
                : c.lj.ggh();
            Logger.Error(c.lj.ggj() + errorMessage, null);
            return (false, errorMessage);
        }
        finally
        {
            // Önceki kayıt değerini geri yükle
            try
            {
                // If the value existed before, it is rewritten with its original data and kind; if
                // it was absent or null, the temporary 0 is deleted. Errors here are swallowed, so
                // they cannot replace the method's result or exception.
                if (previousValue.Exists && previousValue.Value != null)
                    RegistryHelper.Write(c.lj.doc(), c.lj.ezz(), c.lj.gfz(), previousValue.Value, previousValue.Kind);
                else
                    RegistryHelper.Delete(c.lj.doc(), c.lj.ezz(), c.lj.gfz());
            }
            catch { }
        }
    }

    /// <summary>Restore noktasını WMI üzerinden oluşturur. Geri dönüş: (başarı, açıklama).</summary>
    private static (bool Ok, string Message) CreateViaWmi(string description)
    {
        try
        {
            // Connects to the WMI scope, then gets the input parameters of the class method; the
            // description, point type and event type are filled in below.
            var scope = new ManagementScope(c.lj.fab());
            scope.Connect();
            using var restoreClass = new ManagementClass(scope,
                new ManagementPath(c.lj.fac()), null);
            using var inParams = restoreClass.GetMethodParameters(c.lj.fad());
            inParams[c.lj.fae()] = description;
            inParams[c.lj.faf()] = 12;       // APPLICATION_INSTALL
            inParams[c.lj.fag()] = 100;      // BEGIN_SYSTEM_CHANGE

            using var outParams = restoreClass.InvokeMethod(c.lj.fad(), inParams, null);
            // A missing output object or missing return value counts as 1, which is failure. Only
            // 0 is success; any other code is appended to the failure text, so a return of 5 gives
            // the prefix followed by 5.
            var returnValue = Convert.ToUInt32(outParams?[c.lj.fah()] ?? 1u);
            return returnValue == 0
                ? (true, c.lj.faj())
                : (false, $"{c.lj.fai()}{returnValue}");
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result carrying its message, so CreateAsync goes on to
            // the PowerShell fallback instead of throwing.
            return (false, ex.Message);
        }
    }

    /// <summary>Sistemdeki restore noktalarını listeler (WMI).</summary>
    public static Task<List<RestorePointInfo>> ListAsync()
    {
        // The query runs on the thread pool. An exception ends the enumeration and is logged, and
        // the points collected up to then are still returned.
        return Task.Run(() =>
        {
            var points = new List<RestorePointInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    new ManagementScope(c.lj.fab()),
                    new ObjectQuery(c.lj.gfv()));
                foreach (ManagementObject item in searcher.Get())
                {
                    // Each WMI object is disposed once its three properties have been read.
                    using (item)
                    {
                        // A null sequence number becomes 0, and a null description becomes the
                        // fallback text.
                        var sequenceNumber = Convert.ToUInt32(item[c.lj.gfw()] ?? 0u);
                        var pointDescription = Convert.ToString(item[c.lj.fae()]) ?? c.lj.dei();
                        var creationTime = Convert.ToString(item[c.lj.gfx()]);
                        // An empty or missing creation time becomes DateTime.MinValue, which puts
                        // that point last after the descending sort; any other value is converted
                        // from the WMI datetime string format.
                        var created = string.IsNullOrEmpty(creationTime)
                            ? DateTime.MinValue
                            : ManagementDateTimeConverter.ToDateTime(creationTime);
                        points.Add(new RestorePointInfo(sequenceNumber, pointDescription, created));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(c.lj.gfy(), ex);
            }
            return points.OrderByDescending(point => point.Created).ToList();
        });
    }

    /// <summary>Sistem Geri Yükleme'yi açar. Geri dönüş: (başarı, mesaj).</summary>
    public static async Task<(bool Ok, string Message)> EnableAsync()
    {
        // Sistem sürücüsü kökü (örn. "C:\")
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? c.lj.ggk();
        // The drive root, or the fallback text if GetPathRoot returns null, is placed between two
        // fixed command fragments; the command gets up to 180000 ms, which is three minutes.
        var result = await ProcessRunner.PowerShellAsync(
            c.lj.ggl() + systemDrive + c.lj.fvu(),
            timeoutMs: 180_000);
        if (result.Ok)
        {
            Logger.Success(c.lj.ggm() + systemDrive);
            return (true, c.lj.ggn() + systemDrive);
        }

        // The full output goes to the log, while the caller receives it cut to 220 characters.
        Logger.Error(c.lj.ggo() + result.Combined, null);
        return (false, Truncate(result.Combined));
    }

    /// <summary>
    /// Text of 220 characters or fewer is returned unchanged; a 500-character text becomes its
    /// first 220 characters plus a fixed suffix. The text must not be null.
    /// </summary>
    private static string Truncate(string text)
    {
        if (text.Length <= 220) return text;
        return text[..220] + c.lj.dnm();
    }
}
