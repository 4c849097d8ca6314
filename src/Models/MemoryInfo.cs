namespace LanriVio.Models;

/// <summary>
/// Physical memory in bytes (MemoryCleaner.GetInfo): the totals from GlobalMemoryStatusEx and,
/// when the memory-list counters could be read, the standby, free and modified lists (else null).
/// </summary>
public sealed record MemoryInfo(ulong Total, ulong Available, uint Load, ulong? Standby, ulong? Free, ulong? Modified)
{
    public ulong Used => Total - Available;
}
