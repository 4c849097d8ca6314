/*
 * Looks up a process's executable path by PID and raises a running process's CPU priority class
 * and I/O priority. Each method opens a process handle with only the access it needs and closes it
 * in finally. BoostProcess reports the CPU and I/O results separately, so one can succeed while
 * the other fails.
 */
using System.Text;

namespace LanriVio.Core.Gaming;

/// <summary>Çalışan oyun süreçlerine yüksek CPU ve I/O önceliği veren modül.</summary>
public static class ProcessBooster
{
    /// <summary>PID'nin exe yolu (QueryFullProcessImageName)</summary>
    public static string? GetPath(int pid)
    {
        const uint ProcessQueryLimitedInformation = 0x1000;
        IntPtr h = NativeMethods.OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // Size goes in as the buffer capacity of 1024 characters and comes back as the path
            // length, which bounds ToString; a failed query returns null.
            var sb = new System.Text.StringBuilder(1024); int size = sb.Capacity;
            return NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { NativeMethods.CloseHandle(h); }
    }
    /// <summary>PID'nin süreç önceliğini High, I/O önceliğini High yapar.</summary>
    public static (bool cpuHigh, bool ioHigh) BoostProcess(int pid)
    {
        // The privilege is requested on every call and its result is not checked; any effect shows
        // only in the results below.
        PrivilegeHelper.Enable("SeIncreaseBasePriorityPrivilege");
        bool cpuHigh = false, ioHigh = false;
        const uint ProcessSetInformation = 0x200;
        const uint ProcessQueryLimitedInformation = 0x1000;
        
        IntPtr hProcess = NativeMethods.OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, pid);
        // A failed open returns (false, false) before any change is attempted.
        if (hProcess == IntPtr.Zero) 
        {
            Logger.Warn($"Process optimization failed: PID {pid} not found or access denied.");
            return (false, false);
        }

        try
        {
            // 0x80 is HIGH_PRIORITY_CLASS.
            cpuHigh = NativeMethods.SetPriorityClass(hProcess, 0x00000080);
            const int ProcessIoPriority = 33;
            int io = 3; // High I/O önceliği
            int ioRc = NativeMethods.NtSetInformationProcess(hProcess, ProcessIoPriority, ref io, sizeof(int));
            // A nonzero NTSTATUS means failure. The CPU result in cpuHigh is kept independently.
            ioHigh = ioRc == 0;
            if (!ioHigh) Logger.Warn($"Process I/O priority could not be set (NTSTATUS: 0x{ioRc:X8})");
        }
        catch (Exception ex)
        {
            Logger.Warn("Process optimization failed", ex);
        }
        finally
        {
            NativeMethods.CloseHandle(hProcess);
        }

        return (cpuHigh, ioHigh);
    }
}
