// Shared immutable/observable models used across the suite. Kept small and dependency-free so they can
// be used from any layer (services, viewmodels, pages, native).

namespace LanriVio.Core;

/// <summary>Hardware facts gathered once and passed to the recommendation builder.</summary>
public sealed record SystemProfile(
    bool Laptop,
    string Cpu,
    string Gpu,
    string GpuVendor,
    double RamGb,
    bool Ssd,
    bool Smt,
    bool Hvci,
    bool Win11)
{
    /// <summary>
    /// Derived label for display only; Laptop is the single input.
    /// </summary>
    public string Kind => Laptop ? "Laptop / mobile" : "Desktop";
}

/// <summary>Coarse grouping for the recommendation list — drives ordering and the icon shown.</summary>
public enum RecKind
{
    Network,
    Boot,
    Game,
    Maintenance,
    Telemetry,
    Power,
    Thermal,
    Storage,
    Windows,
    Security,
}

/// <summary>One advisor suggestion. Observable so toggling it repaints immediately —
/// <see cref="Selected"/> drives selection counts and button gating.</summary>
public sealed class Recommendation : UI.ViewModels.ObservableObject
{
    /// <summary>
    /// Backing fields for Done and Selected; both start false, so a new suggestion is neither done
    /// nor selected.
    /// </summary>
    private bool _done, _selected;

    public required string Title { get; init; }
    public required string Reason { get; init; }           // why, from the measured machine
    public required RecKind Kind { get; init; }
    public string? Arg { get; init; }                      // tweak id | action id | null (batch-only)
    public string Impact { get; init; } = R("97pvPQ0iKkE/XNw6TAb/jg=="); // High | Medium | Low
    /// <summary>Fluent symbol name (Display Regular, e.g. 'Rocket12') rendered as this suggestion's icon.</summary>
    public string Icon { get; init; } = R("ea1YRif1U01fbrugIv1Sng==");

    public bool Done
    {
        get => _done;
        // Raises a second change notification only when the value actually changed, so dependent
        // text such as StateText repaints in step with Done.
        set { if (Set(ref _done, value)) OnPropertyChanged(R("+pi/c1cvT5yxq9qStOAxPg==")); }
    }

    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>
    /// Empty while not done, so bindings show nothing rather than a placeholder.
    /// </summary>
    public string StateText => Done ? R("UllUlbk8giHKs4TFlflaPg==") : "";
}
