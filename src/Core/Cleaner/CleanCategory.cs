using LanriVio.Models;

namespace LanriVio.Core.Cleaner;

/// <summary>A group of temp/cache folders that the cleaner scans and empties together.</summary>
public sealed class CleanCategory : UI.ViewModels.ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Description { get; init; } = "";
    public List<string> Paths { get; init; } = [];
    /// <summary>Programs that own the folders; the scan warns while one runs.</summary>
    public string[] ProcessNames { get; init; } = [];
    /// <summary>Files written more recently than this are kept; 0 takes any age.</summary>
    public double MinAgeHours { get; init; }
    /// <summary>The Windows Update services are stopped while this category is cleaned.</summary>
    public bool StopsUpdateServices { get; init; }
    public TweakLevel Level { get; init; }
    public bool IsAdvanced => Level == TweakLevel.Advanced;

    public bool IsSelected { get => field; set => Set(ref field, value); }
    public string? Warning { get => field; set => Set(ref field, value); }

    // Written by the scan, then announced together by NotifyFiles.
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
    public bool Scanned { get; set; }
    public string SizeText => Format.Bytes(SizeBytes);

    public void NotifyFiles() => OnPropertiesChanged(nameof(SizeBytes), nameof(FileCount), nameof(Scanned), nameof(SizeText));
}
