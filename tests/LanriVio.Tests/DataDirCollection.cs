namespace LanriVio.Tests;

/// <summary>Tests that read or write files in AppPaths.DataDir run one at a time.</summary>
[CollectionDefinition("DataDir", DisableParallelization = true)]
public sealed class DataDirCollection;
