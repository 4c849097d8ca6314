using System.Management;

namespace LanriVio.Core;

/// <summary>
/// Outcome of the last WMI probe, kept for the self-check log: Ok when a WMI query answered,
/// Result the answer or the error.
/// </summary>
public static class WmiCache
{
    public static bool Ok { get; private set; }
    public static string Result { get; private set; } = "";

    public static void Probe()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            Result = searcher.Get().Cast<ManagementObject>().Select(o => o["Caption"]?.ToString()).FirstOrDefault() ?? "";
            Ok = true;
        }
        catch (Exception ex)
        {
            Result = ex.Message;
            Ok = false;
        }
    }
}
