namespace LanriVio.Core.Backup;

// Metadata of a restore point.
public sealed record RestorePointInfo(uint Sequence, string Description, DateTime Created);
