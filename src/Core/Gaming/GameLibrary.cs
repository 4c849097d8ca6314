/*
 * Builds a list of installed games from three sources and toggles three per-executable registry
 * settings for each; separately, it reads memory counters and purges the standby list. Detect
 * gathers games from SteamSource library manifests, from JSON .item manifests under
 * CommonApplicationData, and from the custom exe paths in settings. AddGame drops missing and
 * duplicate executables and calls Refresh, which reads the current registry state into the game.
 * The Set methods write through BackupManager so that switching off can restore the earlier value,
 * then call Refresh again. MemoryCleaner caches its privilege check, serializes purges with a lock
 * and limits automatic purges to one per 120 seconds.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LanriVio.Core.Backup;
using LanriVio.Core.Tweaks;
using Microsoft.Win32;

namespace LanriVio.Core.Gaming;

public static partial class GameLibrary
{
    /// <summary>
    /// Per-executable registry locations: the first two are user-hive keys whose value names are
    /// full exe paths, and the third is a machine-hive prefix that is completed with the exe file
    /// name and PerfOptionsSuffix.
    /// </summary>
    private const string GpuUserPrefsPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string DxCompatPath     = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string IfeoBase         = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string DxFlag           = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    private const string UserHive = "HKCU";
    private const string MachineHive = "HKLM";
    /// <summary>
    /// GpuPrefValue is only searched for when reading. GpuPerfWValue, with its trailing semicolon,
    /// is what gets written, so the entry stays separated from other entries kept in the same
    /// value.
    /// </summary>
    private const string GpuPrefValue = "GpuPreference=2";
    private const string GpuPerfWValue = "GpuPreference=2;";
    /// <summary>
    /// Prefix written before the space-separated compatibility flags; SetFsoOff strips it before
    /// splitting and puts it back when writing.
    /// </summary>
    private const string DxMarkerToken = "~ ";
    private const string PerfOptionsSuffix = @"\PerfOptions";
    private const string CpuPriorityValueName = "CpuPriorityClass";
    private const int IfeoHighCpuPriorityValue = 3;
    private const string SteamManifestGlob = "appmanifest_*.acf";
    internal const string SteamSource = "Steam";

    /// <summary>
    /// Captures quoted key/value pairs for the three keys, e.g. "name"   "Foo" gives group 1 name
    /// and group 2 Foo; the key match ignores case.
    /// </summary>
    [GeneratedRegex("\"(appid|name|installdir)\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex AcfRegex();

    /// <summary>Yüklü oyunları tarar; her çağrıda dosya sistemine ve kayıt defterine gider.</summary>
    public static List<DetectedGame> Detect()
    {
        List<DetectedGame> games = new();

        // 1) Steam kütüphaneleri — oyun klasörü taramasında bulunan kökler; üst klasördeki
        //    manifest dosyalarından appid, ad ve kurulum klasörü okunur.
        foreach (string dir in DefenderExclusionManager.DetectGameFolders()
                     .Where(folder => folder.Source == SteamSource)
                     .Select(folder => folder.Path))
        {
            // Manifests sit in the parent of the library folder that holds the game folders, so a
            // root with no parent, or whose parent does not exist, is skipped.
            string? manifestDir = Path.GetDirectoryName(dir);
            if (manifestDir == null || !Directory.Exists(manifestDir)) continue;
            // A failure in one library is logged and the loop moves on to the next library; games
            // already added from that library stay in the list.
            try
            {
                foreach (string file in Directory.EnumerateFiles(manifestDir, SteamManifestGlob))
                {
                    // Keys are lowercased and only the first match of each key is kept, so a later
                    // repeated "name" in the file does not replace the first one.
                    Dictionary<string, string> kv = AcfRegex().Matches(File.ReadAllText(file))
                        .GroupBy(match => match.Groups[1].Value.ToLowerInvariant())
                        .ToDictionary(grp => grp.Key, grp => grp.First().Groups[2].Value);
                    // Skipped appids and manifests lacking any of the three keys add nothing.
                    if (!kv.TryGetValue("appid", out string? appid) || _skippedAppIds.Contains(appid) ||
                        !kv.TryGetValue("name", out string? name) || !kv.TryGetValue("installdir", out string? installDir))
                        continue;
                    // The manifest's installdir is taken as relative to the library folder itself.
                    string gameDir = Path.Combine(dir, installDir);
                    if (!Directory.Exists(gameDir))
                        continue;
                    // Bilinen appid'lerde sabit exe; diğerlerinde klasördeki en büyük aday exe.
                    string? exe = _knownAppExes.TryGetValue(appid, out string? knownExe)
                        ? Path.Combine(gameDir, knownExe)
                        : FindMainCandidate(gameDir);
                    // A null from FindMainCandidate reaches AddGame, whose empty check drops it,
                    // as does a known exe that is not on disk.
                    AddGame(games, name, exe!, SteamSource);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Game Folders taraması başarısız: {manifestDir}", ex);
            }
        }

        // 2) Epic
        try
        {
            string epicManifestDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (Directory.Exists(epicManifestDir))
            {
                foreach (string file in Directory.EnumerateFiles(epicManifestDir, "*.item"))
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
                        // Both the install location and the executable are required; the display
                        // name falls back to the exe file name without extension.
                        string? loc = json["InstallLocation"]?.ToString(), exeEpic = json["LaunchExecutable"]?.ToString();
                        if (string.IsNullOrEmpty(loc) || string.IsNullOrEmpty(exeEpic))
                            continue;
                        AddGame(games, json["DisplayName"]?.ToString() ?? Path.GetFileNameWithoutExtension(exeEpic), Path.Combine(loc, exeEpic), "Epic");
                    }
                    catch
                    {
                        /* Bozuk manifest — bu oyunu atla, taramaya devam et */
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Epic taraması başarısız", ex);
        }

        // 3) Manuel eklenenler
        foreach (string exe in SettingsManager.Current.CustomGameExePaths)
            AddGame(games, Path.GetFileNameWithoutExtension(exe), exe, "Manuel", true);

        // Sources are added in a fixed order, so on a duplicate path the earlier source wins; only
        // the finished list is sorted by name, ignoring case.
        return games.OrderBy(game => game.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Var olan ve listede henüz bulunmayan exe'yi oyun olarak ekler.</summary>
    private static void AddGame(List<DetectedGame> list, string name, string exe, string source, bool isCustom = false)
    {
        // Nonexistent paths are rejected here, which also filters stale manual entries and null
        // candidates.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            return;
        // The duplicate check is linear and ignores case on the full path, so C:\Games\X.exe and
        // c:\games\x.exe count once.
        if (list.Any(g => g.ExePath.Equals(exe, StringComparison.OrdinalIgnoreCase)))
            return;
        // Launch options are matched on the file name alone, ignoring case, so the same exe name
        // in any folder gets them; the icon is taken from the exe itself.
        DetectedGame game = new()
        {
            Name = name,
            ExePath = exe,
            Source = source,
            IsCustom = isCustom,
            LaunchOptions = _launchOptionsByExe.TryGetValue(Path.GetFileName(exe), out string? launchOptions) ? launchOptions : null,
            Icon = StartupManager.GetIcon(exe)
        };
        // Refresh runs before the game is listed, so each returned game already carries its
        // current GPU, FSO and priority state.
        Refresh(game);
        list.Add(game);
    }

    /// <summary>Ana Oyunu seç: adaylar arasından en büyük dosya (asıl oyun motoru — diğerleri
    /// launcher/cleaner/overlay yardımcılarıdır). Alt sınır yok: küçük oyunlar vazgeçmez.</summary>
    /// <returns>En büyük adayın TAM YOLU veya null.</returns>
    private static string? FindMainCandidate(string root)
    {
        FileInfo? best = null;
        // Recursive local walk that updates best as it goes; depth counts levels below root.
        void walk(DirectoryInfo d, int depth)
        {
            // Root is depth 0, so root\a\b\c is still scanned while root\a\b\c\d returns at once.
            if (depth > 3)
                return;
            // An exception anywhere in this directory, including during enumeration, abandons the
            // rest of it but keeps any best found so far.
            try
            {
                // An exe whose lowercased name contains any term from _excludedExeTerms is excluded.
                // Among the rest the largest file wins, and on equal size the first one found
                // stays.
                foreach (FileInfo f in d.EnumerateFiles("*.exe"))
                {
                    // Terms are matched as substrings of the lowercased name, so they only hit
                    // when written in lowercase.
                    string n = f.Name.ToLowerInvariant();
                    if (!_excludedExeTerms.Any(n.Contains) && (best == null || f.Length > best.Length))
                        best = f;
                }
                foreach (DirectoryInfo sub in d.EnumerateDirectories())
                {
                    string ln = sub.Name.ToLowerInvariant();
                    // Folders with these exact names (compared lowercased) are never entered at
                    // any depth, even if their exe files would be the largest.
                    if (ln == "wekeyfinder" || ln == "wekeyfinderfiles" || ln == "engine" ||
                        ln == "win64" || ln == "win32" || ln == "bin")
                        continue;
                    walk(sub, depth + 1);
                }
            }
            catch
            {
                /* erişim engelli dizin: atla */
            }
        }
        walk(new DirectoryInfo(root), 0);
        return best?.FullName;
    }
    public static void Refresh(DetectedGame g)
    {
        // Each flag is a substring test on the stored value, so other entries or flags in the same
        // value do not hide it; a missing value reads as off.
        g.GpuHigh = Convert.ToString(RegistryHelper.Read(UserHive, GpuUserPrefsPath, g.ExePath).Value) is { } gv && gv.Contains(GpuPrefValue, StringComparison.OrdinalIgnoreCase);
        g.FsoOff  = Convert.ToString(RegistryHelper.Read(UserHive, DxCompatPath, g.ExePath).Value) is { } dv && dv.Contains(DxFlag, StringComparison.OrdinalIgnoreCase);
        // Priority counts as high only when the value exists as an integer equal to
        // IfeoHighCpuPriorityValue; a string or any other number reads as off.
        g.HighPriority = RegistryHelper.Read(MachineHive, $"{IfeoBase}{g.ExeName}{PerfOptionsSuffix}", CpuPriorityValueName) is { Exists: true, Value: int pv } && pv == IfeoHighCpuPriorityValue;
    }

    public static void SetGpuHigh(DetectedGame g, bool on)
    {
        // Writing through BackupManager keeps the prior value so that turning it off can restore
        // it. The value's other entries are kept: only its GpuPreference entry is replaced, or,
        // when nothing can be restored, dropped (the value is deleted once nothing else is left).
        string others = string.Concat((Convert.ToString(RegistryHelper.Read(UserHive, GpuUserPrefsPath, g.ExePath).Value) ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(e => !e.Trim().StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
            .Select(e => e + ";"));
        // For an existing value A=1;GpuPreference=0;, others becomes A=1;, so switching on writes
        // A=1;GpuPreference=2; and switching off without a backup writes A=1;.
        if (on)
            BackupManager.SetValue(UserHive, GpuUserPrefsPath, g.ExePath, others + GpuPerfWValue, RegistryValueKind.String);
        else if (!BackupManager.RestoreValue(UserHive, GpuUserPrefsPath, g.ExePath))
        {
            if (others.Length == 0) RegistryHelper.Delete(UserHive, GpuUserPrefsPath, g.ExePath);
            else RegistryHelper.Write(UserHive, GpuUserPrefsPath, g.ExePath, others, RegistryValueKind.String);
        }
        Logger.Info($"GPU High Perf {(on ? "uygulandı" : "geri alındı")}: {g.Name}");
        // Refresh rereads the registry, so the game's flags show what was actually stored rather
        // than the requested state.
        Refresh(g);
    }

    public static void SetFsoOff(DetectedGame g, bool on)
    {
        // The marker is removed before splitting so it is not taken as a flag, e.g. ~ OTHERFLAG
        // becomes the list [OTHERFLAG].
        List<string> flags = (Convert.ToString(RegistryHelper.Read(UserHive, DxCompatPath, g.ExePath).Value) ?? "")
            .Replace(DxMarkerToken, "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (on)
        {
            // Adding is skipped when the flag is already present in any case, so repeated calls do
            // not duplicate it: ~ OTHERFLAG becomes ~ OTHERFLAG DISABLEDXMAXIMIZEDWINDOWEDMODE.
            if (!flags.Contains(DxFlag, StringComparer.OrdinalIgnoreCase))
                flags.Add(DxFlag);
            BackupManager.SetValue(UserHive, DxCompatPath, g.ExePath, DxMarkerToken + string.Join(' ', flags), RegistryValueKind.String);
        }
        else if (!BackupManager.RestoreValue(UserHive, DxCompatPath, g.ExePath))
        {
            // With nothing to restore only this flag is removed, and the value is deleted once no
            // other flag is left.
            flags.RemoveAll(f => f.Equals(DxFlag, StringComparison.OrdinalIgnoreCase));
            if (flags.Count == 0) RegistryHelper.Delete(UserHive, DxCompatPath, g.ExePath);
            else RegistryHelper.Write(UserHive, DxCompatPath, g.ExePath, DxMarkerToken + string.Join(' ', flags), RegistryValueKind.String);
        }
        Logger.Info($"FSO {(on ? "KAPATILDI" : "açıldı")}: {g.Name}");
        Refresh(g);
    }

    public static void SetHighPriority(DetectedGame g, bool on)
    {
        // The key is built from the exe file name under the machine hive, so every copy of the
        // same exe name shares one setting, unlike the full-path values of the other two settings.
        string key = $"{IfeoBase}{g.ExeName}{PerfOptionsSuffix}";
        if (on)
            BackupManager.SetValue(MachineHive, key, CpuPriorityValueName, IfeoHighCpuPriorityValue, RegistryValueKind.DWord);
        else if (!BackupManager.RestoreValue(MachineHive, key, CpuPriorityValueName))
            RegistryHelper.Delete(MachineHive, key, CpuPriorityValueName);
        Logger.Info($"IFEO High CPU priority {(on ? "uygulandı" : "silindi")}: {g.Name}");
        Refresh(g);
    }

    /// <summary>
    /// Appids whose main exe is fixed. The exe path is combined with the game folder, and lookup
    /// uses the default case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, string> _knownAppExes = new()
    {
        ["<APPID_01>"] = "<GAME_EXE_01>",
        ["<APPID_02>"] = "<GAME_EXE_02>",
        ["<APPID_03>"] = "<GAME_EXE_03>",
        ["<APPID_04>"] = "<GAME_EXE_04>",
        ["<APPID_05>"] = "<GAME_EXE_05>",
        ["<APPID_06>"] = "<GAME_EXE_06>",
        ["<APPID_07>"] = "<GAME_EXE_07>",
        ["<APPID_08>"] = "<GAME_EXE_08>",
        ["<APPID_09>"] = "<GAME_EXE_09>",
        ["<APPID_10>"] = "<GAME_EXE_10>",
        ["<APPID_11>"] = "<GAME_EXE_11>",
        ["<APPID_12>"] = "<GAME_EXE_12>"
    };

    /// <summary>
    /// Launch options keyed by exe file name, compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string> _launchOptionsByExe = new(StringComparer.OrdinalIgnoreCase)
    {
        ["<LAUNCH_EXE_01>"] = "<LAUNCH_OPTIONS_01>",
        ["<LAUNCH_EXE_02>"] = "<LAUNCH_OPTIONS_02>",
        ["<GAME_EXE_03>"] = "<LAUNCH_OPTIONS_03>",
        ["<GAME_EXE_04>"] = "<LAUNCH_OPTIONS_04>",
        ["<LAUNCH_EXE_05>"] = "<LAUNCH_OPTIONS_05>",
        ["<LAUNCH_EXE_06>"] = "<LAUNCH_OPTIONS_06>"
    };

    /// <summary>
    /// Appids listed here are never added from manifests; the check is an ordinal array search.
    /// </summary>
    private static readonly string[] _skippedAppIds =
    {
        "<SKIP_APPID_01>", "<SKIP_APPID_02>", "<SKIP_APPID_03>",
        "<SKIP_APPID_04>", "<SKIP_APPID_05>", "<SKIP_APPID_06>"
    };

    /// <summary>
    /// Lowercase substrings; an exe whose lowercased name contains any of them never becomes the
    /// main candidate.
    /// </summary>
    private static readonly string[] _excludedExeTerms =
    {
        "<TERM_01>", "<TERM_02>", "wekeyfinderfiles", "<TERM_04>", "<TERM_05>",
        "<TERM_06>", "<TERM_07>", "<TERM_08>", "<TERM_09>", "win32",
        "bin", "<TERM_12>", "<TERM_13>"
    };
}
/* ===================== Bellek temizleme =====================
 * Yöntem: NtSetSystemInformation(SystemMemoryListInformation, MemoryPurgeStandbyList).
 *
 * Geri dönüşlü: yalnızca standby kuyruğunu boşaltır.
   ========================================================== */
public static class MemoryCleaner
{
    /// <summary>
    /// The privilege attempt is made once per process; later calls return the cached result, even
    /// when it was false.
    /// </summary>
    private static bool _purgeAccessChecked;
    private static bool _purgeAccessAllowed;

    /// <summary>
    /// Reading this property may enable the privileges on first use.
    /// </summary>
    public static bool CanPurge { get { return CheckPurgeAccess(); } }

    private static bool CheckPurgeAccess()
    {
        if (_purgeAccessChecked) return _purgeAccessAllowed;
        _purgeAccessChecked = true;
        // Only the first privilege's result decides access; the second is requested alongside it
        // and its result is not used.
        _purgeAccessAllowed = PrivilegeHelper.Enable("SeProfileSingleProcessPrivilege");
        PrivilegeHelper.Enable("SeIncreaseQuotaPrivilege");
        return _purgeAccessAllowed;
    }
    /// <summary>
    /// Serializes PurgeStandby so that the before and after readings of concurrent purges do not
    /// interleave.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// MinValue lets the first AutoCheck pass the 120-second wait.
    /// </summary>
    private static DateTime _lastAutoPurge = DateTime.MinValue;

    /// <summary>RAM özeti: Windows fiziksel bellek (toplam/boş) + sayaçlar —
    /// NtQuerySystemInformation(SystemMemoryListInformation=80) -> standby/free/modified</summary>
    public static LanriVio.Models.MemoryInfo GetInfo()
    {
        NativeMethods.MEMORYSTATUSEX st = new()
        {
            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        // Total, available and load always come from this call; the list counters stay null unless
        // access was granted and the query succeeded.
        NativeMethods.GlobalMemoryStatusEx(ref st);
        ulong? standby = null, free = null, modified = null;
        if (CheckPurgeAccess())
        {
            ulong[]? list = ReadDiagnosticMemoryCounters();
            if (list != null)
            {
                ulong pageSize = (ulong)Environment.SystemPageSize;
                ulong pgs = 0;
                // Counters are page counts: with a 4096-byte page, 262144 standby pages give
                // 1073741824 bytes (1 GiB).
                for (int i = 5; i < 13; i++) pgs += list[i]; // standby (öncelik başına)
                standby = pgs * pageSize;
                // Indices 0 and 1 are summed as free, and index 2 is taken as modified.
                free = (list[0] + list[1]) * pageSize;
                modified = list[2] * pageSize;
            }
        }
        return new(st.ullTotalPhys, st.ullAvailPhys, st.dwMemoryLoad, standby, free, modified);
    }

    private static ulong[]? ReadDiagnosticMemoryCounters()
    {
        // 22 pointer-sized entries make 176 bytes in a 64-bit process; the buffer is freed on
        // every path.
        int expected = 22 * IntPtr.Size;
        IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(expected);
        try
        {
            // Any nonzero status makes the counters unavailable, and GetInfo then leaves standby,
            // free and modified null.
            if (NativeMethods.NtQuerySystemInformation(80, buf, expected, out _) != 0)
                return null;
            ulong[] counts = new ulong[22];
            for (int i = 0; i < 22; i++)
                counts[i] = (ulong)System.Runtime.InteropServices.Marshal.ReadIntPtr(buf, i * IntPtr.Size).ToInt64();
            return counts;
        }
        catch
        {
            return null;
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>Standby kuyruğunu boşalt — geri dönüşlü, RAM üzerinde "gerçek boş alan" oluşturur.</summary>
    public static (bool ok, double freedMb, string message) PurgeStandby(string reason = "manual")
    {
        lock (_lock)
        {
            try
            {
                // Access is checked under the lock; without it nothing is purged and freedMb is 0.
                if (!CheckPurgeAccess()) return (false, 0, "Bellek kuyruğu bu oturumda doğrulanamadı");

                LanriVio.Models.MemoryInfo before = GetInfo();

                int cmd = 4; // MemoryPurgeStandbyList
                int rc = NativeMethods.NtSetSystemInformation(80 /* SystemMemoryListInformation */, ref cmd, 4);
                if (rc != 0)
                {
                    Logger.Error($"Standby temizlenemedi (NTSTATUS: 0x{rc:X8})");
                    return (false, 0, $"NTSTATUS 0x{rc:X8}");
                }
                LanriVio.Models.MemoryInfo after = GetInfo();
                double freed = 0;
                // Freed is only reported when both readings exist and standby shrank: 3072 MB
                // before and 1024 MB after gives 2048. Otherwise it is 0, even on success.
                if (before.Standby is ulong sb && after.Standby is ulong sa && sb > sa)
                    freed = (sb - sa) / 1048576.0;
                Logger.Success($"RAM standby temizlendi ({reason}): −{freed:F0} MB");
                return (true, freed, $"{freed:F0} MB");
            }
            catch (Exception ex)
            {
                Logger.Error("Standby temizleme hatası", ex);
                return (false, 0, ex.Message);
            }
        }
    }

    /// <summary>Otomatik denetim: tetiklendiyse freed MB döner, değilse null.</summary>
    public static double? AutoCheck(LanriVio.Models.MemoryInfo m, int thresholdPercent)
    {
        // Without a standby figure (no access or a failed query) there is no automatic purge.
        if (m.Standby is not ulong sbv) return null;
        if ((DateTime.Now - _lastAutoPurge).TotalSeconds < 120) return null; // spam koruması
        double sb = sbv / 1048576.0;
        // Free falls back to Available when the list counters are missing.
        double free = (m.Free ?? m.Available) / 1048576.0;
        // A purge needs at least 512 MB standby and either load at or above the threshold or under
        // 1024 MB free. With threshold 80, load 85 and 2048 MB standby, it purges; with load 50
        // and 2000 MB free, it does not.
        if ((m.Load < thresholdPercent && free >= 1024) || sb < 512) return null; // gerek yok
        // The timestamp is set before purging, so a failed purge also starts the 120-second wait.
        _lastAutoPurge = DateTime.Now;
        var (ok, freed, _) = PurgeStandby($"otomatik: RAM {m.Load}%");
        // A failed purge returns null, the same as a skipped one.
        return ok ? freed : null;
    }
}
