using Microsoft.Win32;

namespace LanriVio.Models;

/// <summary>
/// A single registry write operation, with its safe default for clean revert.
/// </summary>
public sealed record RegChange(string Hive, string Path, string Name, RegistryValueKind Kind, object? Value, object? Default = null);

/// <summary>
/// A service start-type change, with the default start value for revert.
/// </summary>
public sealed record ServiceChange(string Name, int DefaultStart);

/// <summary>
/// Definition of a single optimization option.
/// </summary>
public sealed class TweakDefinition {
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public TweakCategory Category { get; init; }

    public TweakLevel Level { get; init; }

    /// <summary>
    /// True for options whose effect requires a reboot.
    /// </summary>
    public bool RequiresRestart { get; init; }

    /// <summary>
    /// True if the option is part of Smart Boost.
    /// </summary>
    public bool InSmartBoost { get; init; }

    /// <summary>
    /// Glyph name for the option's card.
    /// </summary>
    public string Icon { get; init; } = c.lj.dle();

    /// <summary>
    /// True if the option has an explicit revert.
    /// </summary>
    public bool ExplicitRevert { get; init; }

    /// <summary>
    /// Static change list.
    /// </summary>
    public List<RegChange> Registry { get; init; } = [];

    /// <summary>
    /// Dynamic ones (per-device or per-system specific values).
    /// </summary>
    public Func<IEnumerable<RegChange>>? DynamicRegistry { get; init; }

    /// <summary>
    /// Service changes (service start type in the registry).
    /// </summary>
    public List<ServiceChange> Services { get; init; } = [];

    /// <summary>
    /// Extra actions run after the registry changes.
    /// </summary>
    public Action? AfterChange { get; init; }

    /// <summary>
    /// All registry changes, static and dynamic combined.
    /// </summary>
    public IEnumerable<RegChange> AllRegistry() {
        // Static changes are yielded first, so they reach the caller even if the dynamic source
        // fails.
        foreach (var change in Registry) yield return change;
        if (DynamicRegistry == null) yield break;
        // The dynamic list is materialised inside the try because C# forbids yield return in a try
        // block that has a catch.
        List<RegChange> dynamicChanges;
        try {
            dynamicChanges = DynamicRegistry().ToList();
        } catch {
            // A throwing dynamic source silently yields nothing more rather than stopping the
            // whole enumeration.
            yield break;
        }
        // Each enumeration calls DynamicRegistry again, so values can differ between enumerations.
        foreach (var change in dynamicChanges) yield return change;
    }
}

/// <summary>
/// Aggregate outcome of applying or reverting a set of options.
/// </summary>
public sealed record TweakResult(int Ok, int Failed, string? FirstError) {
    /// <summary>
    /// Success only means nothing failed; zero applied with zero failed also counts as success.
    /// </summary>
    public bool Success => Failed == 0;
}

/// <summary>
/// Catalog grouping; Basic tweaks are free, the others need a licence (see TweakItemViewModel.MinTier).
/// </summary>
public enum TweakCategory { Basic, Gaming, Network, Privacy, Debloat }

/// <summary>
/// Safe tweaks may run in Smart Boost; Advanced ones are only applied one by one.
/// </summary>
public enum TweakLevel { Safe, Advanced }
