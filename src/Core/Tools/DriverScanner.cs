/*
 * Lists installed drivers through a WMI query on a thread-pool thread and keeps only devices whose
 * class is a key of Map. Each device then passes class-specific name filters before it becomes a
 * DriverInfo record. The results are deduplicated, sorted and stored in the static Cache together
 * with CacheTime, which later calls check before scanning again.
 */
using System.Management;

namespace LanriVio.Core.Tools;

/// <summary>
/// Yüklü sürücüleri WMI ile tarar, bilinen cihaz sınıflarına göre kategorilere ayırır ve sonucu beş dakika önbellekte tutar.
/// </summary>
public static class DriverScanner
{
    public static Task<List<DriverInfo>> ScanAsync(bool force = false)
        => Task.Run(() =>
        {
            // A non-forced call 3 minutes after the last scan returns the stored list itself,
            // while at 6 minutes, or with force set, it rescans; every caller shares that one list
            // instance.
            if (!force && Cache is not null && (DateTime.Now - CacheTime).TotalMinutes < 5)
            {
                return Cache;
            }

            var raw = new List<DriverInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    c.lj.fzj());
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Each WMI object is disposed once its properties have been read, including
                    // when continue skips it.
                    using (mo)
                    {
                        var devClass = Convert.ToString(mo[c.lj.fzk()]) ?? c.lj.dei();
                        // Map compares keys case-insensitively, so class names that differ only in
                        // case still match.
                        if (!Map.TryGetValue(devClass, out var entry))
                        {
                            continue;
                        }

                        var name = Convert.ToString(mo[c.lj.fzl()]) ?? c.lj.dei();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        // For this class a device is kept only when its name contains the marker
                        // text.
                        if (devClass.Equals(c.lj.eds(), StringComparison.OrdinalIgnoreCase) &&
                            !name.Contains(c.lj.fzm(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (devClass.Equals(c.lj.edg(), StringComparison.OrdinalIgnoreCase))
                        {
                            // For this class, names containing any of these four texts are
                            // skipped.
                            if (name.Contains(c.lj.fzn(), StringComparison.OrdinalIgnoreCase) ||
                                name.Contains(c.lj.fzo(), StringComparison.OrdinalIgnoreCase) ||
                                name.Contains(c.lj.fzp(), StringComparison.OrdinalIgnoreCase) ||
                                name.Contains(c.lj.fzq(), StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }

                        if (devClass.Equals(c.lj.edi(), StringComparison.OrdinalIgnoreCase) &&
                            name.Contains(c.lj.fzo(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        DateTime? date = null;
                        var dateStr = Convert.ToString(mo[c.lj.fzr()]);
                        // A missing date stays null, and a value the DMTF converter rejects is
                        // swallowed so that one bad date does not drop the driver.
                        if (!string.IsNullOrEmpty(dateStr))
                        {
                            try
                            {
                                date = ManagementDateTimeConverter.ToDateTime(dateStr);
                            }
                            catch
                            {
                            }
                        }

                        var mfrRaw = Convert.ToString(mo[c.lj.fzs()]) ?? c.lj.dei();
                        // The displayed manufacturer prefers the second property, while IsGeneric
                        // is always judged on the raw value.
                        var manufacturer = mo[c.lj.fzt()]?.ToString() ?? mfrRaw;

                        raw.Add(new DriverInfo
                        {
                            Name = name.Trim(),
                            Category = entry.Category,
                            Icon = entry.Icon,
                            Manufacturer = manufacturer,
                            Version = Convert.ToString(mo[c.lj.fzu()]) ?? c.lj.dei(),
                            Date = date,
                            IsGeneric = mfrRaw.Equals(
                                c.lj.fzv(),
                                StringComparison.OrdinalIgnoreCase) &&
                                !entry.Category.Equals(c.lj.edf())
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception ends enumeration but not the method: drivers gathered before it
                // are still sorted, cached and stamped with a fresh CacheTime.
                Logger.Warn(
                    c.lj.fzw(),
                    ex);
            }

            // Entries whose Name and Version join to the same text are merged, keeping the first.
            // The category of Map's first entry sorts ahead of all others, then Status descending,
            // then category name.
            Cache = raw.GroupBy(a => a.Name + a.Version).Select(a => a.First())
                   .OrderBy(a => a.Category == c.lj.edf() ? 0 : 1)
                   .ThenByDescending(a => a.Status)
                   .ThenBy(a => a.Category)
                   .ToList();
            CacheTime = DateTime.Now;
            return Cache;
        });

    static List<DriverInfo>? Cache;

    static DateTime CacheTime;

    /// <summary>
    /// Maps a device class to its category and icon. Two classes share one pair, and the last key
    /// also serves as its own category.
    /// </summary>
    static readonly Dictionary<string, (string Category, string Icon)> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [c.lj.ede()] = (c.lj.edf(), c.lj.dqt()),

            [c.lj.edg()] = (c.lj.edh(), c.lj.dsr()),

            [c.lj.edi()] = (c.lj.edj(), c.lj.edk()),

            [c.lj.edl()] = (c.lj.edm(), c.lj.edn()),

            [c.lj.edo()] = (c.lj.edm(), c.lj.edn()),

            [c.lj.edp()] = (c.lj.edq(), c.lj.edr()),

            [c.lj.eds()] = (
            c.lj.eds(), c.lj.drg())
        };
}
