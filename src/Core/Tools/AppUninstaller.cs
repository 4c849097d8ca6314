/*
 * Collects installed desktop programs from three registry uninstall locations, runs a chosen
 * program's uninstall command, and reports on and removes a fixed list of Store packages through
 * PowerShell. GetPrograms builds InstalledApp records, and UninstallAsync later splits the
 * UninstallCommand of one of them into an executable and arguments and launches it. The Bloat
 * table feeds GetStoreBloatAsync, which marks each entry installed or not from a PowerShell query.
 * RemoveStoreAppAsync takes one of those StoreApp records and splices its package name into a
 * removal script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using LanriVio.Core.Tweaks;

namespace LanriVio.Core.Tools;

/// <summary>Uninstaller for Win32 programs from the Uninstall registry keys and for preinstalled Store apps.</summary>
public static class AppUninstaller
{
    public static List<InstalledApp> GetPrograms()
    {
        List<InstalledApp> list = new List<InstalledApp>();
        (string hive, string path, string scope)[] roots = new (string, string, string)[]
        {
            (c.lj.doc(), c.lj.dzo(), c.lj.dzp()),
            (c.lj.doc(), c.lj.dzq(), c.lj.dzr()),
            (c.lj.dox(), c.lj.dzs(), c.lj.dzt())
        };
        // Each root supplies a hive name, a subkey path and a scope label that is copied onto
        // every app found under it. The order of the roots also decides which duplicate survives
        // the grouping at the end.
        for (int i = 0; i < roots.Length; i++)
        {
            (string hive, string path, string scope) = roots[i];
            // A failure on one root is logged and the loop moves on to the next root, so programs
            // already collected from earlier roots are kept.
            try
            {
                Microsoft.Win32.RegistryKey hiveKey = RegistryHelper.BaseKey(hive);
                try
                {
                    Microsoft.Win32.RegistryKey uninstallKey = hiveKey.OpenSubKey(path);
                    try
                    {
                        // This continue still runs both finally blocks, so the hive key is
                        // disposed even when the uninstall path is missing.
                        if (uninstallKey == null)
                        {
                            continue;
                        }
                        string[] subKeyNames = uninstallKey.GetSubKeyNames();
                        foreach (string name in subKeyNames)
                        {
                            using Microsoft.Win32.RegistryKey appKey = uninstallKey.OpenSubKey(name);
                            if (appKey == null)
                            {
                                continue;
                            }
                            string displayName = appKey.GetValue(c.lj.dzd()) as string;
                            // An entry is kept only if it has a non-blank display name, a named
                            // int value that is not 1, a second named value that is absent, and a
                            // third named value that is absent or not a string.
                            if (!string.IsNullOrWhiteSpace(displayName) && (!(appKey.GetValue(c.lj.dze()) is int value) || value != 1) && appKey.GetValue(c.lj.dzf()) == null && appKey.GetValue(c.lj.dzg()) is not string)
                            {
                                // A missing uninstall command falls back to a fixed text, and the
                                // entry is still dropped if the resulting command is blank.
                                string uninstallCommand = appKey.GetValue(c.lj.dzh()) as string ?? c.lj.dei();
                                if (!string.IsNullOrWhiteSpace(uninstallCommand))
                                {
                                    // The registry value is read as a count of kilobytes. The
                                    // 1024L literal makes the multiplication long, so a value of
                                    // 2048 gives 2,097,152 bytes without int overflow. A missing
                                    // or non-int value gives 0.
                                    long sizeBytes = ((!(appKey.GetValue(c.lj.dzi()) is int sizeKb)) ? 0 : (sizeKb * 1024L));
                                    DateTime? installDate = null;
                                    string installDateText = appKey.GetValue(c.lj.dzj()) as string;
                                    // The date must match the format exactly under the invariant
                                    // culture. Any other text leaves InstallDate null rather than
                                    // throwing.
                                    if (installDateText != null && DateTime.TryParseExact(installDateText, c.lj.dzk(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                                    {
                                        installDate = parsed;
                                    }
                                    // Keeps only the text before the first comma and strips
                                    // surrounding quotes, so "C:\app.exe",0 becomes C:\app.exe.
                                    string iconPath = (appKey.GetValue(c.lj.dzl()) as string)?.Split(',')[0].Trim('"');
                                    list.Add(new InstalledApp
                                    {
                                        Name = displayName.Trim(),
                                        Publisher = ((appKey.GetValue(c.lj.dzm()) as string) ?? c.lj.dei()).Trim(),
                                        Version = ((appKey.GetValue(c.lj.dzn()) as string) ?? c.lj.dei()).Trim(),
                                        SizeBytes = sizeBytes,
                                        InstallDate = installDate,
                                        UninstallCommand = uninstallCommand.Trim(),
                                        IconPath = iconPath,
                                        Scope = scope
                                    });
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (uninstallKey != null)
                        {
                            uninstallKey.Dispose();
                        }
                    }
                }
                finally
                {
                    if (hiveKey != null)
                    {
                        hiveKey.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(c.lj.dpp() + hive + c.lj.dpc() + path, ex);
            }
        }
        // Entries are grouped by name and version, ignoring case, and the first of each group is
        // kept, which is the one from the earliest root. The result is then sorted by name.
        return list
            .GroupBy(a => a.Name + c.lj.eir() + a.Version, StringComparer.OrdinalIgnoreCase)
            .Select(a => a.First())
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns false without launching anything when the command cannot be split. It returns true
    /// once the launched process exits, whatever its exit code.
    /// </summary>
    public static async Task<bool> UninstallAsync(InstalledApp app)
    {
        string command = Environment.ExpandEnvironmentVariables(app.UninstallCommand);
        (string Exe, string Args) uninstallParts;
        // Commands with this prefix are not run directly. The braced identifier, braces included,
        // is passed to a System32 tool after a fixed argument prefix.
        if (command.StartsWith(c.lj.fze(), StringComparison.OrdinalIgnoreCase))
        {
            int openBrace = command.IndexOf('{');
            int closeBrace = command.IndexOf('}');
            // A missing '{', or a '}' found only before the first '{', means there is no
            // identifier to pass on.
            if (openBrace < 0 || closeBrace < openBrace)
            {
                return false;
            }
            string exe = ProcessRunner.System32(c.lj.fzf());
            string args = c.lj.fzg() + command.Substring(openBrace, closeBrace + 1 - openBrace);
            uninstallParts = (Exe: exe, Args: args);
        }
        else if (!command.StartsWith('"'))
        {
            // An unquoted command is split at the first case-insensitive match of a marker text.
            // The executable runs through four characters from the match start, so a match at
            // index 10 makes characters 0–13 the executable and the trimmed rest the arguments.
            int exeEnd = command.IndexOf(c.lj.dqf(), StringComparison.OrdinalIgnoreCase);
            if (exeEnd < 0)
            {
                return false;
            }
            string exe = command.Substring(0, exeEnd + 4);
            string args = command.Substring(exeEnd + 4).Trim();
            uninstallParts = (Exe: exe, Args: args);
        }
        else
        {
            // For a quoted path the executable is the text between the first pair of quotes; a
            // missing closing quote gives false, as an unparsable command does above.
            int closingQuote = command.IndexOf('"', 1);
            if (closingQuote < 0)
            {
                return false;
            }
            string exe = command.Substring(1, closingQuote - 1);
            string args = command.Substring(closingQuote + 1).Trim();
            uninstallParts = (Exe: exe, Args: args);
        }
        Logger.Info(c.lj.fzh() + app.Name);
        try
        {
            using Process proc = Process.Start(new ProcessStartInfo(uninstallParts.Exe, uninstallParts.Args)
            {
                UseShellExecute = true
            });
            // Process.Start can return null with shell execution; that is reported as failure
            // rather than success.
            if (proc == null)
            {
                return false;
            }
            await proc.WaitForExitAsync();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(c.lj.fzi() + app.Name, ex);
            return false;
        }
    }

    /// <summary>
    /// Each entry is a package name, a display title and a description. GetStoreBloatAsync keeps
    /// this order among apps with the same installed state.
    /// </summary>
    public static readonly (string Pkg, string Title, string Desc)[] Bloat = new (string, string, string)[]
    {
        (c.lj.dzu(), c.lj.dzv(), c.lj.dzw()),
        (c.lj.dzx(), c.lj.dzy(), c.lj.dzz()),
        (c.lj.eaa(), c.lj.eab(), c.lj.eac()),
        (c.lj.ead(), c.lj.eae(), c.lj.eaf()),
        (c.lj.eag(), c.lj.eah(), c.lj.eai()),
        (c.lj.eaj(), c.lj.eak(), c.lj.eal()),
        (c.lj.eam(), c.lj.ean(), c.lj.eao()),
        (c.lj.eap(), c.lj.eaq(), c.lj.ear()),
        (c.lj.eas(), c.lj.eat(), c.lj.eau()),
        (c.lj.eav(), c.lj.eaw(), c.lj.eax()),
        (c.lj.eay(), c.lj.eaz(), c.lj.eba()),
        (c.lj.ebb(), c.lj.ebc(), c.lj.ebd()),
        (c.lj.ebe(), c.lj.ebf(), c.lj.ebg()),
        (c.lj.ebh(), c.lj.ebi(), c.lj.ebj()),
        (c.lj.ebk(), c.lj.ebl(), c.lj.ebm()),
        (c.lj.ebn(), c.lj.ebo(), c.lj.ebp()),
        (c.lj.ebq(), c.lj.ebr(), c.lj.ebs()),
        (c.lj.ebt(), c.lj.ebu(), c.lj.ebv()),
        (c.lj.ebw(), c.lj.ebx(), c.lj.eby()),
        (c.lj.ebz(), c.lj.eca(), c.lj.ecb()),
        (c.lj.ecc(), c.lj.ecd(), c.lj.ece()),
        (c.lj.ecf(), c.lj.ecg(), c.lj.ech())
    };

    public static async Task<List<StoreApp>> GetStoreBloatAsync()
    {
        HashSet<string> installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The PowerShell query is given 60000 ms. If it does not succeed, the set stays empty and
        // every entry is reported as not installed.
        RunResult result = await ProcessRunner.PowerShellAsync(c.lj.fyx(), 60000);
        if (result.Ok)
        {
            // The output may be a JSON array of names or a single value, which is added as one
            // name. Parse errors are swallowed and leave the set as filled so far.
            try
            {
                JToken jToken = JToken.Parse(result.Output.Trim());
                foreach (string item in (jToken as JArray)?.Select((JToken x) => x.ToString()) ?? new string[1] { jToken.ToString() })
                {
                    installed.Add(item);
                }
            }
            catch
            {
            }
        }
        // OrderByDescending is a stable sort, so installed apps come first and both groups keep
        // their order from the Bloat table.
        return Bloat.Select(((string Pkg, string Title, string Desc) b) => new StoreApp
        {
            PackageName = b.Pkg,
            Title = b.Title,
            Description = b.Desc,
            Installed = installed.Contains(b.Pkg)
        }).OrderByDescending((StoreApp a) => a.Installed).ToList();
    }

    public static async Task<(bool Success, string Message)> RemoveStoreAppAsync(StoreApp app)
    {
        // Removes every occurrence of a fixed text from the package name before it is spliced
        // between two script fragments.
        string safe = app.PackageName.Replace(c.lj.fvu(), c.lj.dei());
        // Removal is given 180000 ms, three times the query timeout.
        RunResult result = await ProcessRunner.PowerShellAsync(c.lj.fyy() + safe + c.lj.fyz(), 180000);
        if (result.Ok)
        {
            Logger.Success(c.lj.fza() + app.Title);
        }
        else
        {
            Logger.Error(c.lj.fzb() + app.Title + c.lj.fzc() + result.Combined);
        }
        // On failure the message is the combined output, cut to its first 200 characters.
        return result.Ok ? (true, app.Title + c.lj.fzd()) : (false, (result.Combined.Length > 200) ? result.Combined.Substring(0, 200) : result.Combined);
    }
}
