/*
 * Immutable result of a cleaning run: bytes freed, items deleted and skipped.
 */
namespace LanriVio.Core.Cleaner;

public sealed record CleanResult(long FreedBytes, int Deleted, int Skipped);
