using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;

namespace LanriVio.Core.ProTweaks;

/// <summary>
/// Physical cores of the CPU (processor group 0), read once with GetLogicalProcessorInformation:
/// one affinity mask per core, whose bits are the core's logical processors (two with SMT).
/// </summary>
public static class CpuTopology
{
    private const int RelationProcessorCore = 0;

    private static readonly Lazy<List<ulong>> Cores = new(ReadCores);

    public static int PhysicalCount => Cores.Value.Count;
    public static bool HasSmt => Cores.Value.Any(m => BitOperations.PopCount(m) > 1);
    public static string Describe =>
        $"{PhysicalCount} cores / {Cores.Value.Sum(m => BitOperations.PopCount(m))} threads" + (HasSmt ? " (SMT)" : "");

    /// <summary>Pins the process to the first logical processor of every core.</summary>
    public static bool ApplyPhysicalOnly(int pid)
    {
        // m & -m keeps the lowest bit of each core's mask.
        ulong mask = Cores.Value.Aggregate(0UL, (all, m) => all | (m & (~m + 1)));
        try
        {
            using var p = Process.GetProcessById(pid);
            p.ProcessorAffinity = (nint)mask;
            return true;
        }
        catch (Exception ex) { Logger.Warn($"Physical-core affinity failed for PID {pid}", ex); return false; }
    }

    private static List<ulong> ReadCores()
    {
        try
        {
            uint len = 0;
            NativeMethods.GetLogicalProcessorInformation(IntPtr.Zero, ref len);
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (NativeMethods.GetLogicalProcessorInformation(buf, ref len))
                {
                    int size = Marshal.SizeOf<NativeMethods.SYSTEM_LOGICAL_PROCESSOR_INFORMATION>();
                    var cores = new List<ulong>();
                    for (int off = 0; off + size <= len; off += size)
                    {
                        var info = Marshal.PtrToStructure<NativeMethods.SYSTEM_LOGICAL_PROCESSOR_INFORMATION>(buf + off);
                        if (info.Relationship == RelationProcessorCore) cores.Add((ulong)info.ProcessorMask);
                    }
                    if (cores.Count > 0) return cores;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex) { Logger.Warn("CPU topology unreadable", ex); }
        // Unknown topology: every logical processor counts as a core of its own, so no SMT.
        return Enumerable.Range(0, Math.Min(Environment.ProcessorCount, 64)).Select(i => 1UL << i).ToList();
    }
}
