using System.Windows.Media;
using LanriVio.Core.Backup;
using LanriVio.Models;
using Microsoft.Win32;

namespace LanriVio.Core.Tweaks;

/// <summary>
/// Startup entries from the Run keys and the Startup folders. Enabling and disabling writes the
/// Explorer "StartupApproved" value, as Task Manager does; every write goes through BackupManager,
/// and a deleted file is moved to AppPaths.StartupBackupDir first.
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private static readonly (string Hive, string Path, string ApprovedSub, string Label)[] RunSources =
    {
        ("HKCU", RunKey, "Run", "Registry (current user)"),
        ("HKLM", RunKey, "Run", "Registry (all users)"),
        ("HKLM", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Registry 32-bit (all users)"),
    };

    /// <summary>
    /// StartupApproved data: an odd first byte means disabled; a missing value means enabled.
    /// </summary>
    public static bool IsApprovedEnabled(byte[]? data) => data is not { Length: > 0 } || (data[0] & 1) == 0;

    /// <summary>The program a command line starts: the quoted part, or the text up to ".exe"; else null.</summary>
    public static string? ExeFromCommand(string command)
    {
        var cmd = Environment.ExpandEnvironmentVariables(command.Trim());
        if (cmd.StartsWith('"'))
        {
            int end = cmd.IndexOf('"', 1);
            return end > 1 ? cmd[1..end] : null;
        }
        int exeIndex = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex > 0 ? cmd[..(exeIndex + 4)] : null;
    }

    public static List<StartupItem> GetAll()
    {
        var list = new List<StartupItem>();
        foreach (var (hive, path, sub, label) in RunSources)
            foreach (var name in RegistryHelper.ValueNames(hive, path))
            {
                var command = Convert.ToString(RegistryHelper.Read(hive, path, name).Value) ?? "";
                var exe = ExeFromCommand(command);
                list.Add(new StartupItem
                {
                    Name = name, Command = command, SourceLabel = label, Kind = StartupSourceKind.Registry,
                    Hive = hive, KeyPath = path, ApprovedHive = hive, ApprovedPath = Approved + sub,
                    ExePath = exe, FileMissing = exe != null && !File.Exists(exe),
                    Icon = exe != null ? GetIcon(exe) : null,
                    Enabled = IsApprovedEnabled(RegistryHelper.Read(hive, Approved + sub, name).Value as byte[]),
                });
            }

        foreach (var (hive, folder, label) in new[]
                 {
                     ("HKCU", Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder (current user)"),
                     ("HKLM", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Startup folder (all users)"),
                 })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            foreach (var file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new StartupItem
                {
                    Name = Path.GetFileNameWithoutExtension(file), Command = file, SourceLabel = label,
                    Kind = StartupSourceKind.Folder, Hive = hive, KeyPath = folder,
                    ApprovedHive = hive, ApprovedPath = Approved + "StartupFolder", FilePath = file,
                    Icon = GetIcon(file),
                    Enabled = IsApprovedEnabled(RegistryHelper.Read(hive, Approved + "StartupFolder", Path.GetFileName(file)).Value as byte[]),
                });
            }
        }
        return list;
    }

    // Folder entries are approved under their file name, Run entries under their value name.
    private static string ApprovedName(StartupItem item) =>
        item.Kind == StartupSourceKind.Folder ? Path.GetFileName(item.FilePath!) : item.Name;

    public static void SetEnabled(StartupItem item, bool enabled)
    {
        if (!item.CanToggle) throw new InvalidOperationException(Strings.StartupNotToggleable);
        // 12 bytes: the state, three spare bytes, then the FILETIME of disabling.
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(data, 4);
        BackupManager.SetValue(item.ApprovedHive!, item.ApprovedPath!, ApprovedName(item), data, RegistryValueKind.Binary);
        item.Enabled = enabled;
        Logger.Info((enabled ? "Startup entry enabled: " : "Startup entry disabled: ") + item.Name);
    }

    public static void Delete(StartupItem item)
    {
        if (item.Kind == StartupSourceKind.Folder && item.FilePath != null)
        {
            // The copy and its record come first; only then is the original removed.
            AppPaths.Ensure();
            var fileName = Path.GetFileName(item.FilePath);
            var backup = Path.Combine(AppPaths.StartupBackupDir, DateTime.Now.ToString(AppConstants.TimestampCompact) + "_" + fileName);
            File.Copy(item.FilePath, backup, true);
            BackupManager.AddDeletedStartupFile(new StartupFileBackupEntry { FileName = fileName, OriginalPath = item.FilePath, BackupPath = backup });
            File.Delete(item.FilePath);
        }
        else
            BackupManager.DeleteValue(item.Hive, item.KeyPath, item.Name);
        if (item.ApprovedPath != null && RegistryHelper.Read(item.ApprovedHive!, item.ApprovedPath, ApprovedName(item)).Exists)
            BackupManager.DeleteValue(item.ApprovedHive!, item.ApprovedPath, ApprovedName(item));
        Logger.Info("Startup entry deleted: " + item.Name);
    }

    /// <summary>The file's shell icon, frozen so any thread may use it; null when it has none.</summary>
    public static ImageSource? GetIcon(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null) return null;
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
}
