/*
 * Turns a fixed set of Windows temp and cache folders, plus cache folders found in browser
 * profiles and Unreal Engine installs, into CleanCategory objects, then measures and empties them.
 * BuildCategories produces the list. ScanAsync fills in each category's size, file count and a
 * running-process warning through the WPF dispatcher. CleanAsync deletes files category by
 * category, stopping two services around categories that ask for it. Both the scan and the delete
 * pass go through IsSafePath, skip reparse points and honour MinAgeHours, and folders themselves
 * are kept while only their contents go.
 */
using System.Diagnostics;
using System.IO;
using LanriVio.Core.Tweaks;
using LanriVio.Models;

namespace LanriVio.Core.Cleaner;

/// <summary>
/// The only state is two static readonly name tables, ElectronCacheDirs and ProtectedFolders, which
/// are filled once when the class is first used.
/// </summary>
public static class DeepCleaner
{
    private static string LocalApp() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string CommonApp() => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string Windows() => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// LocalLow is taken as a sibling of the local application data folder, e.g.
    /// C:\Users\x\AppData\Local gives C:\Users\x\AppData\LocalLow; if there is no parent, the local
    /// folder itself is used as the base.
    /// </summary>
    private static string LocalLow() => Path.Combine(Path.GetDirectoryName(LocalApp()) ?? LocalApp(), "LocalLow");

    /// <summary>
    /// Builds a new list on every call: the eight fixed categories come first, then one category
    /// per browser or engine whose cache folders exist, so the result depends on what is on disk at
    /// call time.
    /// </summary>
    public static List<CleanCategory> BuildCategories()
    {
        // Each nested Paths = { ... } initializer calls Add on the collection CleanCategory
        // already holds. Properties not set here, such as IsSelected or MinAgeHours on most
        // entries, keep CleanCategory's own defaults.
        var list = new List<CleanCategory>
        {
            new()
            {
                // Both temp categories set MinAgeHours to 2, so a file last written less than two
                // hours before the scan or clean is left in place.
                Id = "tempsys", Name = "Dossier Temp Windows", Icon = "\uE74C",
                Description = "Fichiers temporaires de Windows et des applications (%WINDIR%\\Temp)",
                Paths = { Path.Combine(Windows(), "Temp") }, MinAgeHours = 2, IsSelected = true
            },
            new()
            {
                Id = "tempuser", Name = "Dossier Temp utilisateur", Icon = "\uE74C",
                Description = "Fichiers temporaires de votre session",
                Paths = { Path.GetTempPath() }, MinAgeHours = 2, IsSelected = true
            },
            new()
            {
                Id = "wupdate", Name = "Windows Update (téléchargements)", Icon = "\uE895",
                Description = "Mises à jour déjà installées téléchargées localement",
                Paths = { Path.Combine(Windows(), "SoftwareDistribution", "Download") },
                StopsUpdateServices = true, IsSelected = true
            },
            new()
            {
                Id = "syscaches", Name = "Caches partagés des logiciels", Icon = "\uE8B7",
                Description = "Caches D3D, graphiques et vidéo partagés entre plusieurs logiciels",
                Paths =
                {
                    Path.Combine(LocalApp(), "D3DSCache"),
                    Path.Combine(LocalApp(), "IntelGraphicsProfiles"),
                    Path.Combine(LocalApp(), "MEIPreload"),
                    Path.Combine(CommonApp(), "MEIPreload"),
                    Path.Combine(LocalLow(), "Epic"),
                    Path.Combine(LocalLow(), "DefaultCompany")
                }
            },
            new()
            {
                Id = "browsers", Name = "Caches des navigateurs (Chrome, Edge, Firefox)", Icon = "\uE8B7",
                Description = "Caches de pages et d'images des navigateurs « classiques »",
                Paths =
                {
                    Path.Combine(LocalApp(), "Google", "Chrome", "User Data", "Default", "Cache"),
                    Path.Combine(LocalApp(), "Google", "Chrome", "User Data", "Default", "Code Cache"),
                    Path.Combine(LocalApp(), "Microsoft", "Edge", "User Data", "Default", "Cache"),
                    Path.Combine(LocalApp(), "Mozilla", "Firefox", "Profiles")
                }
            },
            new()
            {
                Id = "wincaches", Name = "Miniatures et aperçus Windows", Icon = "\uE8B7",
                Description = "Caches de miniatures de l'Explorateur",
                Paths =
                {
                    Path.Combine(LocalApp(), "Microsoft", "Windows", "Explorer")
                }
            },
            new()
            {
                Id = "wer", Name = "Rapports d'erreurs Windows", Icon = "\uE7BA",
                Description = "Rapports de plantage et fichiers de diagnostic",
                Paths =
                {
                    Path.Combine(CommonApp(), "Microsoft", "Windows", "WER", "ReportArchive"),
                    Path.Combine(CommonApp(), "Microsoft", "Windows", "WER", "ReportQueue"),
                    Path.Combine(CommonApp(), "Microsoft", "Windows", "WER", "Temp")
                },
                IsSelected = true
            },
            new()
            {
                Id = "prefetch", Name = "Prefetch", Icon = "\uE7EF", Level = TweakLevel.Advanced,
                Description = "Fichiers de préchargement de Windows, recréés au fil de l'utilisation",
                Paths = { Path.Combine(Windows(), "Prefetch") }
            }
        };

        // Each call below adds a category only if at least one known cache subfolder exists under
        // its roots. The string array gives the process names the scan checks before warning that
        // the program is open.
        AddDynamicFolders(list, "chrome", "Google Chrome",
            new[] { "chrome" },
            Path.Combine(LocalApp(), "Google", "Chrome", "User Data"));

        AddDynamicFolders(list, "edge", "Microsoft Edge",
            new[] { "msedge" },
            Path.Combine(LocalApp(), "Microsoft", "Edge", "User Data"));

        AddDynamicFolders(list, "brave", "Brave",
            new[] { "brave" },
            Path.Combine(LocalApp(), "BraveSoftware", "Brave-Browser", "User Data"));

        // Opera and Opera GX each pass a local and a roaming root and share the process name
        // opera, so either one running raises the warning on both categories.
        AddDynamicFolders(list, "opera", "Opera",
            new[] { "opera" },
            Path.Combine(LocalApp(), "Opera Software", "Opera Stable"),
            Path.Combine(Roaming(), "Opera Software", "Opera Stable"));

        AddDynamicFolders(list, "operagx", "Opera GX",
            new[] { "opera" },
            Path.Combine(LocalApp(), "Opera Software", "Opera GX Stable"),
            Path.Combine(Roaming(), "Opera Software", "Opera GX Stable"));

        // When it exists, the Unreal category is the last one appended.
        AddUnrealEngine(list);

        return list;
    }

    /// <summary>
    /// Recherche, dans chaque racine existante et ses profils, les sous-dossiers
    /// de cache connus et les regroupe dans une catégorie unique.
    /// </summary>
    private static void AddDynamicFolders(List<CleanCategory> list, string id, string name, string[] processNames, params string[] roots)
    {
        var paths = new List<string>();

        // Roots that do not exist are dropped before any enumeration.
        foreach (var root in roots.Where(Directory.Exists))
        {
            // The root itself is always a candidate, so a layout without profile folders is still
            // searched directly.
            var candidates = new List<string> { root };
            // An enumeration failure silently stops the search for more profiles in this root and
            // keeps the candidates gathered so far.
            try
            {
                candidates.AddRange(Directory.EnumerateDirectories(root).Where(IsProfileFolder));
                // Subfolders of _side_profiles are taken as profiles without the IsProfileFolder
                // test.
                var sideProfiles = Path.Combine(root, "_side_profiles");
                if (Directory.Exists(sideProfiles))
                    candidates.AddRange(Directory.EnumerateDirectories(sideProfiles));
            }
            catch
            {
            }

            foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Every candidate is tested against every name in ElectronCacheDirs, e.g.
                // Default\Cache and Default\GPUCache become two separate paths.
                foreach (var cacheName in ElectronCacheDirs)
                {
                    var candidate = Path.Combine(dir, cacheName);
                    if (Directory.Exists(candidate))
                        paths.Add(candidate);
                }
            }
        }

        // When no cache folder is found, no category is added, so an absent browser shows nothing.
        if (paths.Count == 0) return;

        // The id becomes e.g. "cache-chrome" and the name "Google Chrome (cache)", and these
        // categories start selected.
        list.Add(new CleanCategory
        {
            Id = "cache-" + id,
            Name = name + " (cache)",
            Icon = "\uE7F8",
            ProcessNames = processNames,
            Description = "Caches internes de l'application (reconstruits automatiquement)",
            Paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            IsSelected = true
        });
    }

    /// <summary>
    /// A folder counts as a profile by its name (Default, Guest Profile, or anything starting with
    /// "Profile ", e.g. "Profile 3"), or, whatever its name, when it directly holds a file called
    /// Preferences.
    /// </summary>
    private static bool IsProfileFolder(string dir)
    {
        var name = Path.GetFileName(dir);
        return name.Equals("Default", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase)
               || File.Exists(Path.Combine(dir, "Preferences"));
    }

    /// <summary>
    /// Looks one level below the local UnrealEngine folder and keeps each subfolder's
    /// DerivedDataCache that exists.
    /// </summary>
    private static void AddUnrealEngine(List<CleanCategory> list)
    {
        var first = Path.Combine(LocalApp(), "UnrealEngine");
        if (!Directory.Exists(first)) return;

        var PathsUnreal = new List<string>();
        // An enumeration error stops the search but keeps the folders found so far; when there are
        // none, no category is added.
        try
        {
            foreach (var version in Directory.EnumerateDirectories(first))
            {
                var cache = Path.Combine(version, "DerivedDataCache");
                if (Directory.Exists(cache))
                    PathsUnreal.Add(cache);
            }
        }
        catch
        {
        }

        if (PathsUnreal.Count == 0) return;

        list.Add(new CleanCategory
        {
            Id = "unreal",
            Name = "Unreal Engine (DerivedDataCache)",
            Icon = "\uE7F8",
            ProcessNames = new[] { "UnrealEditor" },
            Description = "Caches de rendu Unreal. Ils se régénèrent tout seuls au prochain lancement",
            Paths = PathsUnreal,
            IsSelected = true
        });
    }

    /// <summary>
    /// GetSize and DeleteContentsIn both call this guard before touching a path. It rejects blank
    /// input, very short paths, drive roots, the exact folders in ProtectedFolders, and anything
    /// containing \System32.
    /// </summary>
    private static bool IsSafePath(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;

        // GetFullPath resolves relative segments first, and trimming trailing backslashes makes
        // "C:\Temp\" and "C:\Temp" compare equal.
        var full = Path.GetFullPath(target).TrimEnd('\\');
        // "C:\Temp" is 7 characters and fails here, while "C:\Windows\Temp" passes.
        if (full.Length < 8)
            return false;
        // A path equal to its own trimmed root is refused, which also covers roots longer than
        // seven characters.
        if (Path.GetPathRoot(full)?.TrimEnd('\\').Equals(full, StringComparison.OrdinalIgnoreCase) ?? false)
            return false;

        // Jamais un dossier système ou de profil lui-même, seulement leurs sous-dossiers.
        if (ProtectedFolders.Any(protege => !string.IsNullOrEmpty(protege) && protege.TrimEnd('\\').Equals(full, StringComparison.OrdinalIgnoreCase)))
            return false;

        // This is a substring test, so every folder below System32 is refused as well, not just
        // System32 itself.
        if (full.Contains("\\System32", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Only the attribute flag is checked, so junctions and symbolic links both count, and neither
    /// walker follows them.
    /// </summary>
    private static bool IsReparsePoint(FileSystemInfo dossier) =>
        (dossier.Attributes & System.IO.FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Runs on a thread-pool task and handles categories one after another. Cancellation is checked
    /// before each category and in every directory visited, and it surfaces as an
    /// OperationCanceledException.
    /// </summary>
    public static Task ScanAsync(IEnumerable<CleanCategory> categories, IProgress<string>? progress = null, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            foreach (var cat in categories)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report("Analyse : " + cat.Name + "...");

                long total = 0;
                int count = 0;
                foreach (var root in cat.Paths)
                {
                    // Results from all of a category's paths are summed; a path that fails
                    // IsSafePath or does not exist adds zero.
                    var (size, n) = GetSize(root, cat.MinAgeHours, ct);
                    total += size;
                    count += n;
                }

                // An empty ProcessNames never produces a warning; otherwise any one running
                // instance is enough.
                var running = cat.ProcessNames.Any(IsProcessRunning);

                // Dispatcher.Invoke blocks the scan until each update is applied. When there is no
                // current Application, the category keeps its previous values.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    cat.SizeBytes = total;
                    cat.FileCount = count;
                    cat.Scanned = true;
                    cat.NotifyFiles();
                    cat.Warning = running ? "Fermez l'application concernée avant de nettoyer." : null;
                });
            }
        }, ct);

    /// <summary>
    /// Every returned Process is disposed before answering, and any exception from the lookup reads
    /// as not running.
    /// </summary>
    private static bool IsProcessRunning(string name)
    {
        try
        {
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes)
                process.Dispose();
            return processes.Length != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion. It totals bytes and file count
    /// under the same age rule DeleteContentsIn uses.
    /// </summary>
    private static (long Size, int Count) GetSize(string target, double minAgeHours, CancellationToken ct)
    {
        long size = 0;
        int count = 0;
        if (!IsSafePath(target))
            return (0, 0);

        DirectoryInfo root;
        try
        {
            root = new DirectoryInfo(target);
            if (!root.Exists || IsReparsePoint(root))
                return (0, 0);
        }
        catch
        {
            return (0, 0);
        }

        // With minAgeHours 2 at 14:00 UTC, the cutoff is 12:00 and only files last written before
        // 12:00 count; zero or a negative value counts every file.
        var cutoff = System.DateTime.UtcNow.AddHours(-minAgeHours);
        var dossiers = new Stack<DirectoryInfo>();
        dossiers.Push(root);

        while (dossiers.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var actual = dossiers.Pop();
            // A directory that cannot be read is dropped as a whole, and the totals from other
            // directories are kept.
            try
            {
                foreach (var info in actual.EnumerateFileSystemInfos())
                {
                    // Reparse points are neither counted nor descended into, matching the delete
                    // pass.
                    if (IsReparsePoint(info))
                        continue;

                    if (info is System.IO.DirectoryInfo sub)
                        dossiers.Push(sub);
                    else if (info is System.IO.FileInfo file && (minAgeHours <= 0 || file.LastWriteTimeUtc < cutoff))
                    {
                        size += file.Length;
                        count++;
                    }
                }
            }
            catch
            {
            }
        }
        return (size, count);
    }

    /// <summary>
    /// Categories are cleaned in the given order. A failure in one is logged and the loop moves on,
    /// so the totals sum only what succeeded.
    /// </summary>
    public static async Task<CleanResult> CleanAsync(IEnumerable<CleanCategory> categories, IProgress<string>? progress = null)
    {
        long freed = 0;
        int deleted = 0, skipped = 0;

        foreach (var cat in categories)
        {
            progress?.Report("Nettoyage : " + cat.Name + "...");
            var stopped = new List<string>();

            try
            {
                try
                {
                    // Each listed service is stopped only if it is running, then recorded so the
                    // finally block restarts exactly those, even when cleaning throws.
                    if (cat.StopsUpdateServices)
                    {
                        foreach (var svc in new[] { "svc-ia2", "svc-ia3" })
                        {
                            if (ServiceHelper.IsRunning(svc))
                            {
                                await Task.Run(() => ServiceHelper.Stop(svc, 30));
                                stopped.Add(svc);
                            }
                        }
                    }

                    // File deletion runs off the calling thread, like the service calls.
                    var result = await Task.Run(() => CleanCategoryPaths(cat));

                    freed += result.FreedBytes;
                    deleted += result.Deleted;
                    skipped += result.Skipped;
                    Logger.Success($"« {cat.Name} » : {Format.Bytes(result.FreedBytes)} libérés, {result.Deleted} supprimé(s), {result.Skipped} ignoré(s).");
                }
                catch (Exception ex)
                {
                    Logger.Error("Échec du nettoyage de " + cat.Name, ex);
                }
            }
            finally
            {
                // A service whose stop threw was never added to stopped, so it is not started
                // again here.
                foreach (var svc in stopped)
                {
                    await Task.Run(() => ServiceHelper.Start(svc, 15));
                }
            }
        }

        return new CleanResult(freed, deleted, skipped);
    }

    /// <summary>
    /// Sums the per-path results of DeleteContentsIn in list order.
    /// </summary>
    private static CleanResult CleanCategoryPaths(CleanCategory cat)
    {
        long freed = 0;
        int deleted = 0, skipped = 0;
        foreach (var path in cat.Paths)
        {
            var result = DeleteContentsIn(path, cat.MinAgeHours);
            freed += result.FreedBytes;
            deleted += result.Deleted;
            skipped += result.Skipped;
        }
        return new CleanResult(freed, deleted, skipped);
    }

    /// <summary>
    /// Vide le contenu d'un dossier (le dossier lui-même est conservé) sans échouer
    /// si un élément est verrouillé ou inaccessible.
    /// </summary>
    private static CleanResult DeleteContentsIn(string target, double minAgeHours)
    {
        long freed = 0;
        int deleted = 0, skipped = 0;

        // An unsafe path is logged and contributes nothing, not even a skipped count.
        if (!IsSafePath(target))
        {
            Logger.Warn("Chemin non sûr ignoré : " + target, null);
            return new CleanResult(0, 0, 0);
        }

        DirectoryInfo root;
        try
        {
            root = new DirectoryInfo(target);
            // A missing folder, or a root that is itself a reparse point, gives an empty result.
            if (!root.Exists || IsReparsePoint(root))
                return new CleanResult(0, 0, 0);
        }
        catch
        {
            return new CleanResult(0, 0, 0);
        }

        // The trailing separator stops a sibling such as "Temp2" from matching a root named
        // "Temp". Any entry whose full path falls outside this prefix is counted as skipped and
        // never deleted.
        var prefix = root.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // With minAgeHours 2, a file written one hour ago counts as skipped rather than deleted.
        var cutoff = System.DateTime.UtcNow.AddHours(-minAgeHours);

        // Descente : on ne supprime pas les dossiers pendant le parcours.
        var dirs = new List<System.IO.DirectoryInfo>();
        // The root never enters dirs, so it survives the second pass.
        var stack = new Stack<System.IO.DirectoryInfo>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                // Copying the listing into a list keeps all enumeration I/O inside this try. An
                // unreadable folder costs one skipped and its contents are not visited.
                entries = current.EnumerateFileSystemInfos().ToList();
            }
            catch
            {
                skipped++;
                continue;
            }

            foreach (var info in entries)
            {
                if (IsReparsePoint(info))
                {
                    skipped++;
                }
                else if (!info.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                }
                else if (info is System.IO.DirectoryInfo sub)
                {
                    dirs.Add(sub);
                    stack.Push(sub);
                }
                else if (info is System.IO.FileInfo file)
                {
                    if (minAgeHours > 0 && file.LastWriteTimeUtc >= cutoff)
                    {
                        skipped++;
                        continue;
                    }
                    try
                    {
                        // Length is read before Delete because the file is gone afterwards, and
                        // the read-only flag is cleared because FileInfo.Delete refuses read-only
                        // files.
                        var length = file.Length;
                        if (file.IsReadOnly)
                            file.IsReadOnly = false;
                        file.Delete();
                        freed += length;
                        deleted++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }
            }
        }

        // Remontée : les dossiers les plus profonds d'abord.
        foreach (var sub in dirs.OrderByDescending(d => d.FullName.Length))
        {
            try
            {
                // Delete(false) removes only empty folders. Sorting by path length puts Temp\a\b
                // before Temp\a, so a parent emptied by its children can go too.
                sub.Delete(false);
            }
            catch
            {
                // Dossier non vide : des fichiers récents ou verrouillés y restent.
            }
        }
        // Folder removals are not counted; freed and deleted cover files only.
        return new CleanResult(freed, deleted, skipped);
    }

    /// <summary>
    /// Builds the full list, including the disk probing for browser and Unreal caches, then keeps
    /// only the two temp categories and cleans them without progress reporting or service stops.
    /// </summary>
    public static Task<CleanResult> QuickCleanTempAsync() =>
        CleanAsync(DeepCleaner.BuildCategories().Where(cat =>
            cat.Id is "tempsys" or "tempuser"
        ).ToList(), null);

    /// <summary>Noms de dossiers considérés comme du cache dans une app Chromium/Electron.</summary>
    private static readonly string[] ElectronCacheDirs =
        { "Cache", "Code Cache", "GPUCache", "Service Worker", "DawnCache", "GrShaderCache", "ShaderCache", "logs", "CachedData" };

    /// <summary>Dossiers système et de profil qui ne doivent jamais être vidés eux-mêmes.</summary>
    private static readonly string[] ProtectedFolders =
    {
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
        System.Environment.SystemDirectory
    };
}
