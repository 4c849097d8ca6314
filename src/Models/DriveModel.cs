namespace LanriVio.Models;

/// <summary>A fixed, ready volume as SsdOptimizer lists it; sizes in bytes.</summary>
public sealed class DriveModel
{
    public string Letter { get; init; } = "";
    public string Label { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public long Total { get; init; }
    public long Free { get; init; }
    public string MediaType { get; init; } = "";
    public bool IsSsd { get; init; }
    public string Model { get; init; } = "";
}
