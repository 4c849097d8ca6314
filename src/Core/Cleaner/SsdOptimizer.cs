/*
 * Drive listing joins three sources: Storage WMI partitions map drive letters to disk numbers,
 * MSFT_Disk rows map disk numbers to media info, and DriveInfo supplies the volumes, which look up
 * both maps by letter. TRIM state is read from the output of an fsutil run, and TRIM is enabled by
 * a second fsutil run whose exit status is reported. Re-Trim runs through PowerShell only after
 * the drive passes the SSD flag and a letter pattern check. Failures are logged rather than
 * thrown, so callers get empty, false or unknown values instead of exceptions.
 */
using System.Management;
using System.Text.RegularExpressions;
using LanriVio.Models;

namespace LanriVio.Core.Cleaner;

/// <summary>
/// Detects drive media type and TRIM state, enables TRIM and runs Re-Trim
/// on SSDs. Re-Trim only runs on the SSD the user picks.
/// </summary>
public static partial class SsdOptimizer
{
    /// <summary>
    /// Captures the single digit after DisableDeleteNotify on an NTFS line, allowing any spacing
    /// around the equals sign; only the first match is read.
    /// </summary>
    [GeneratedRegex(@"NTFS\s+DisableDeleteNotify\s*=\s*(\d)", RegexOptions.IgnoreCase)]
    private static partial Regex TrimStateRegex();

    public static Task<List<DriveModel>> GetDrivesAsync() => Task.Run(() =>
    {
        // If the WMI queries throw, these maps stay empty or partly filled, and drives without an
        // entry get unknown media and IsSsd false.
        var letterToDisk = new Dictionary<char, uint>();
        var diskToInfo = new Dictionary<uint, (string MediaType, bool IsSsd, string Model)>();

        try
        {
            var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            scope.Connect();

            using (var partitions = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition WHERE DriveLetter IS NOT NULL")))
                foreach (ManagementObject p in partitions.Get())
                    using (p)
                    {
                        object? dl = p["DriveLetter"];
                        // DriveLetter can arrive as a char or as a ushort code; anything else
                        // becomes NUL, which fails the letter check and is skipped.
                        char letter = dl is char c ? c : dl is ushort u ? (char)u : '\0';
                        // The key is upper-cased so it matches the upper-cased DriveInfo letter
                        // used for the lookup below.
                        if (char.IsLetter(letter))
                            letterToDisk[char.ToUpperInvariant(letter)] = Convert.ToUInt32(p["DiskNumber"]);
                    }

            using (var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Number, FriendlyName, MediaType, BusType, PhysicalDiskType FROM MSFT_Disk")))
                foreach (ManagementObject d in disks.Get())
                    using (d)
                    {
                        // A disk whose Number doesn't parse is skipped, so its volumes fall back
                        // to unknown media.
                        if (!uint.TryParse(Convert.ToString(d["Number"]), out uint number)) continue;
                        // A null MediaType or BusType becomes 0, which ReadMedia maps to unknown
                        // and not SSD.
                        ushort mediaType = Convert.ToUInt16(d["MediaType"] ?? 0);
                        ushort busType = Convert.ToUInt16(d["BusType"] ?? 0);
                        string name = Convert.ToString(d["FriendlyName"]) ?? t.fyh.CleanActive;

                        var (media, isSsd) = ReadMedia(mediaType, busType);
                        diskToInfo[number] = (media, isSsd, name);
                    }
        }
        catch (Exception ex)
        {
            Logger.Warn(t.fyh.DriveDetectFailed, ex);
        }

        var result = new List<DriveModel>();
        foreach (var di in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed, ready volumes are listed; an exception while reading one volume
                // drops just that drive and the loop goes on.
                if (di.DriveType != DriveType.Fixed || !di.IsReady) continue;
                // The name starts with the letter, e.g. "C:\" gives 'C'.
                char letter = char.ToUpperInvariant(di.Name[0]);
                (string MediaType, bool IsSsd, string Model)? info =
                    letterToDisk.TryGetValue(letter, out uint disk) && diskToInfo.TryGetValue(disk, out var inf) ? inf : null;

                result.Add(new DriveModel
                {
                    Letter = letter.ToString(),
                    Label = di.VolumeLabel,
                    FileSystem = di.DriveFormat,
                    Total = di.TotalSize,
                    Free = di.AvailableFreeSpace,
                    MediaType = info?.MediaType ?? t.fyh.UnknownMediaType,
                    IsSsd = info?.IsSsd ?? false,
                    Model = info?.Model ?? t.fyh.CleanActive
                });
            }
            catch { }
        }
        return result;
    });

    /// <summary>Media label and SSD flag of an MSFT_Disk from its MediaType and BusType.</summary>
    public static (string Media, bool IsSsd) ReadMedia(ushort mediaType, ushort busType)
    {
        // BusType is tested first, so it overrides MediaType: (3, 17) gives an SSD, (3, 0) a
        // non-SSD, and (0, 0) unknown.
        string media;
        bool isSsd;
        // MediaType: 3=HDD, 4=SSD, 5=SCM (Storage Class Memory) ; BusType 17 = NVMe.
        if (busType == 17) { media = t.fyh.NvmeSsd; isSsd = true; }
        else if (mediaType == 4) { media = t.fyh.ConfirmNewPassword; isSsd = true; }
        else if (mediaType == 3) { media = t.fyh.Hostname; isSsd = false; }
        else if (mediaType == 5) { media = t.fyh.ScmSsd; isSsd = true; }
        else { media = t.fyh.UnknownMediaType; isSsd = false; }
        return (media, isSsd);
    }

    /// <summary>True = TRIM on, false = off, null = unknown.</summary>
    public static async Task<bool?> IsTrimEnabledAsync()
    {
        // The timeout is 15000 ms; if no line matches, whether through failure, timeout or other
        // wording, the result is null rather than false.
        var r = await ProcessRunner.RunAsync(ProcessRunner.System32("fsutil.exe"), t.fyh.QueryDisablenotify, 15000);
        var m = TrimStateRegex().Match(r.Output);
        if (!m.Success) return null;
        return m.Groups[1].Value == t.fyh.Zero; // DisableDeleteNotify = 0 => TRIM enabled
    }

    public static async Task<bool> EnableTrimAsync()
    {
        // Success is judged only by r.Ok; the TRIM state is not read again afterwards.
        var r = await ProcessRunner.RunAsync(ProcessRunner.System32("fsutil.exe"), t.fyh.SetdisablenotifyValue, 15000);
        if (r.Ok) Logger.Success(t.fyh.TrimEnabled);
        else Logger.Error(t.fyh.TrimEnableFailed + r.Combined);
        return r.Ok;
    }

    /// <summary>
    /// Runs the Windows SSD Re-Trim on one SSD volume; non-SSD drives and
    /// invalid drive letters are refused.
    /// </summary>
    public static async Task<(bool ok, string output)> ReTrimAsync(DriveModel drive)
    {
        // The SSD check runs first, so a non-SSD drive is logged as a warning, while a bad letter
        // returns without a log entry.
        if (!drive.IsSsd)
        {
            Logger.Warn(t.fyh.NotReTrimmingNonSsd(drive.Letter));
            return (false, t.fyh.SkippedNonSsd);
        }
        // The letter must match this pattern before it is placed into the PowerShell command text.
        if (!Regex.IsMatch(drive.Letter, t.fyh.OneNTfzh94be))
            return (false, t.fyh.InvalidDriveLetter);

        Logger.Info(t.fyh.SsdReTrimming(drive.Letter));
        // The timeout is 900000 ms, which is fifteen minutes.
        var r = await ProcessRunner.PowerShellAsync(t.fyh.RepairvolumeDriveletterReTrim(drive.Letter), 900000);
        // Whitespace-only output is replaced by the done message whatever r.Ok is, so a failure
        // can return that message.
        string output = string.IsNullOrWhiteSpace(r.Combined) ? t.fyh.ReTrimDone : r.Combined;
        if (r.Ok) Logger.Success(t.fyh.ReTrimFinished(drive.Letter));
        else Logger.Error(t.fyh.ReTrimFailed + drive.Letter + t.fyh.SansNewLine + output);
        return (r.Ok, output);
    }
}
