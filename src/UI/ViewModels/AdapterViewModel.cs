namespace LanriVio.UI.ViewModels;

/// <summary>One active network adapter as the Network page lists it; all values are display text.</summary>
public sealed class AdapterViewModel
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Type { get; init; } = "";
    public string Ip { get; init; } = "";
    public string Dns { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Speed { get; init; } = "";
}
