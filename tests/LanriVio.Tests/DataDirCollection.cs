namespace LanriVio.Tests;

/// <summary>Tests that read or write files in AppPaths.DataDir run one at a time.</summary>
[CollectionDefinition("DataDir", DisableParallelization = true)]
public sealed class DataDirCollection;

/// <summary>Keeps the text of data files and puts it back on Dispose; a file that was not there is deleted.</summary>
public sealed class KeptFiles(params string[] paths) : IDisposable
{
    private readonly Dictionary<string, string?> _saved =
        paths.ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllText(f) : null);

    public void Dispose()
    {
        foreach (var (f, text) in _saved)
            if (text != null) File.WriteAllText(f, text); else File.Delete(f);
    }
}
