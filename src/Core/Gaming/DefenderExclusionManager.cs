using System.Text.RegularExpressions;
using LanriVio.Core.Backup;
using LanriVio.Core.Tweaks;

namespace LanriVio.Core.Gaming;

/// <summary>
/// Source names the launcher or setting that found the folder. DetectGameFolders keeps one entry
/// per path, compared without case, and the first source found wins.
/// </summary>
public sealed record GameFolder(string Path, string Source);

/// <summary>Defender availability, real-time protection and the excluded paths.</summary>
public sealed record DefenderState(bool Available, bool RealTimeOn, List<string> Exclusions, string? Error);

/// <summary>
/// Microsoft Defender folder exclusions for game folders, through PowerShell. Each folder this app
/// adds is recorded by BackupManager first, so undo removes exactly those.
/// </summary>
public static partial class DefenderExclusionManager
{
    /// <summary>
    /// Matches a "path" key of any case, then whitespace, then a quoted value. Group 1 is the
    /// value, which cannot contain a double quote.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex VdfPathRegex();

    /// <summary>Library folders named in Steam's libraryfolders.vdf (backslashes come escaped).</summary>
    public static List<string> ParseSteamLibraries(string vdf) =>
        VdfPathRegex().Matches(vdf).Select(m => m.Groups[1].Value.Replace(@"\\", @"\")).ToList();

    /// <summary>
    /// Reads the lines the state script prints: "RTP=True|False", then "EX=path" per exclusion.
    /// Without elevation Defender answers an exclusion with "N/A: …", which is not a path.
    /// </summary>
    public static DefenderState ParseState(string output)
    {
        bool rtp = false;
        var exclusions = new List<string>();
        foreach (var line in output.Split('\n', StringSplitOptions.TrimEntries))
        {
            // Only "True", in any case, turns this on. Any other value, or no RTP line at all,
            // leaves it off.
            if (line.StartsWith("RTP=", StringComparison.Ordinal)) rtp = line[4..].Equals("True", StringComparison.OrdinalIgnoreCase);
            else if (line.StartsWith("EX=", StringComparison.Ordinal) && line.Length > 3 && !line[3..].StartsWith("N/A", StringComparison.Ordinal)) exclusions.Add(line[3..]);
        }
        // Only reached after a successful script run, so Defender counts as available even when no
        // exclusion is listed.
        return new DefenderState(true, rtp, exclusions, null);
    }

    public static async Task<DefenderState> GetStateAsync()
    {
        // With -ErrorAction Stop, a failing cmdlet ends the script instead of printing partial RTP
        // or EX lines. The timeout is 60 s.
        var r = await ProcessRunner.PowerShellAsync(
            "$p = Get-MpPreference -ErrorAction Stop; $s = Get-MpComputerStatus -ErrorAction Stop\n" +
            "'RTP=' + $s.RealTimeProtectionEnabled\n" +
            "$p.ExclusionPath | ForEach-Object { 'EX=' + $_ }", 60_000);
        if (r.Ok) return ParseState(r.Output);
        Logger.Warn("Defender state unreadable: " + r.Combined);
        return new DefenderState(false, false, new(), Strings.DefenderUnavailable);
    }

    /// <summary>
    /// Each path becomes one single-quoted PowerShell literal with inner quotes doubled, e.g.
    /// C:\It's -&gt; 'C:\It''s'. The comma join makes one array argument.
    /// </summary>
    private static string Quoted(IEnumerable<string> paths) => string.Join(",", paths.Select(p => "'" + p.Replace("'", "''") + "'"));

    public static async Task<(bool, string)> AddAsync(IReadOnlyCollection<string> paths)
    {
        // Only paths not yet recorded are recorded here, and only those are rolled back on
        // failure, so earlier records survive a failed add.
        var added = paths.Where(p => !BackupManager.IsAppDefenderExclusion(p)).ToList();
        // Recorded before Defender is changed, so an exclusion never exists without its undo
        // entry.
        foreach (var p in added) BackupManager.AddDefenderExclusion(p);
        var r = await ProcessRunner.PowerShellAsync($"Add-MpPreference -ExclusionPath {Quoted(paths)} -ErrorAction Stop", 60_000);
        if (!r.Ok)
        {
            foreach (var p in added) BackupManager.RemoveDefenderExclusion(p);
            Logger.Error("Defender exclusion failed: " + r.Combined, null);
            return (false, r.Combined);
        }
        Logger.Success("Defender exclusions added: " + string.Join(", ", paths));
        // The count covers every path passed, including ones that were already recorded.
        return (true, paths.Count + Strings.DefenderAddedSuffix);
    }

    public static async Task<(bool, string)> RemoveAsync(IReadOnlyCollection<string> paths)
    {
        // Records are dropped only after Defender confirms the removal. On failure they stay, so
        // undo can still reach those paths.
        var r = await ProcessRunner.PowerShellAsync($"Remove-MpPreference -ExclusionPath {Quoted(paths)} -ErrorAction Stop", 60_000);
        if (!r.Ok)
        {
            Logger.Error("Defender exclusion removal failed: " + r.Combined, null);
            return (false, r.Combined);
        }
        foreach (var p in paths) BackupManager.RemoveDefenderExclusion(p);
        Logger.Success("Defender exclusions removed: " + string.Join(", ", paths));
        return (true, paths.Count + Strings.DefenderRemovedSuffix);
    }

    // Launcher install folders, relative to a drive root.
    private static readonly (string Rel, string Source)[] KnownFolders =
    {
        (@"Program Files\Epic Games", "Epic"),
        (@"Program Files\EA Games", "EA"),
        (@"Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games", "Ubisoft"),
        (@"Program Files (x86)\GOG Galaxy\Games", "GOG"),
        (@"GOG Games", "GOG"),
        (@"XboxGames", "Xbox"),
        (@"Riot Games", "Riot"),
    };

    /// <summary>Existing game folders: Steam libraries (their steamapps\common), launcher folders, custom ones.</summary>
    public static List<GameFolder> DetectGameFolders()
    {
        var list = new List<GameFolder>();
        void Add(string path, string source)
        {
            // Trailing backslashes are trimmed so "D:\Games\" and "D:\Games" dedupe to one entry.
            // Folders that do not exist are never listed.
            path = path.TrimEnd('\\');
            if (Directory.Exists(path) && !list.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                list.Add(new GameFolder(path, source));
        }

        // Any failure here ends the Steam and launcher scan but keeps what was already found, and
        // custom folders are still added.
        try
        {
            // The stored path may use forward slashes. It is switched to backslashes so the
            // case-insensitive dedupe compare matches.
            var steam = Convert.ToString(RegistryHelper.Read("HKCU", @"Software\Valve\Steam", "SteamPath").Value)?.Replace('/', '\\');
            if (!string.IsNullOrEmpty(steam))
            {
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                var libraries = File.Exists(vdf) ? ParseSteamLibraries(File.ReadAllText(vdf)) : new List<string>();
                // The Steam install folder comes first, so its own library is listed once even
                // when libraryfolders.vdf names it again.
                foreach (var lib in libraries.Prepend(steam))
                    Add(Path.Combine(lib, "steamapps", "common"), GameLibrary.SteamSource);
            }
            // Only fixed drives that are ready are probed. Removable and network drives are
            // skipped.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                foreach (var (rel, source) in KnownFolders)
                    Add(Path.Combine(drive.RootDirectory.FullName, rel), source);
        }
        catch (Exception ex) { Logger.Warn("Game folder scan failed", ex); }

        // Custom folders come last, so a folder a launcher already claimed keeps that launcher as
        // its source.
        foreach (var custom in SettingsManager.Current.CustomGameFolders)
            Add(custom, Strings.GameFolderSourceCustom);
        return list;
    }
}
