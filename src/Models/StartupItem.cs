/*
 * Holds one startup entry's fixed details plus two observable flags, Enabled and Busy, which raise
 * change notifications through the base class's Set and OnPropertyChanged.
 */
using System.Windows.Media;

namespace LanriVio.Models;

/// <summary>
/// One Windows startup entry.
/// </summary>
public sealed class StartupItem : UI.ViewModels.ObservableObject {
    public string Name { get; init; } = c.lj.dei();

    /// <summary>
    /// Command line executed at startup.
    /// </summary>
    public string Command { get; init; } = c.lj.dei();

    public string SourceLabel { get; init; } = c.lj.dei();

    public StartupSourceKind Kind { get; init; }

    public string Hive { get; init; } = c.lj.dei();

    public string KeyPath { get; init; } = c.lj.dei();

    public string? ApprovedHive { get; init; }

    public string? ApprovedPath { get; init; }

    public string? FilePath { get; init; }

    public string? ExePath { get; init; }

    public bool FileMissing { get; init; }

    public ImageSource? Icon { get; init; }

    /// <summary>
    /// Only entries that carry an ApprovedPath report as toggleable.
    /// </summary>
    public bool CanToggle => ApprovedPath != null;

    private bool enabled;
    private bool busy;

    /// <summary>
    /// An entry counts as system-wide when its hive matches one fixed name or its source label
    /// contains a given text, ignoring case.
    /// </summary>
    public bool IsSystemWide => Hive == c.lj.doc() ||
                                 SourceLabel.Contains(c.lj.frq(), System.StringComparison.OrdinalIgnoreCase);

    public bool Enabled {
        get => enabled;
        set {
            // StatusText is derived from Enabled, so it is announced only when Set returns true.
            if (Set(ref enabled, value, c.lj.dtm())) OnPropertyChanged(c.lj.frr());
        }
    }

    public bool Busy {
        get => busy;
        set => Set(ref busy, value, c.lj.feq());
    }

    public string StatusText => Enabled ? c.lj.frt() : c.lj.frs();
}
