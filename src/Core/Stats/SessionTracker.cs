namespace LanriVio.Core.Stats;

/// <summary>Keys of the actions SessionTracker records.</summary>
public static class ActionKeys
{
    /// <summary>Background processes were paused for a game (or resumed after a crash).</summary>
    public const string Closed = "closed";
}

/// <summary>
/// Actions taken while the app runs, each with its time, so the statistics can count them for a
/// game session (from its start) or for the whole run.
/// </summary>
public static class SessionTracker
{
    private static readonly List<(DateTime Time, string Key)> Marks = [];

    public static void MarkAction(string key)
    {
        lock (Marks) Marks.Add((DateTime.Now, key));
    }

    public static int Count(string key, DateTime since)
    {
        lock (Marks) return Marks.Count(m => m.Key == key && m.Time >= since);
    }
}
