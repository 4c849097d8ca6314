using LanriVio.Models;

namespace LanriVio.Core.Tools;

public sealed class CatalogApp: UI.ViewModels.ObservableObject
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }

    private bool  _installed;
    /// <summary>
    /// A real change to Installed also raises a notification for the derived display text.
    /// </summary>
    public bool Installed { get => _installed; set { if (Set(ref _installed, value, c.lj.fyf())) OnPropertyChanged(c.lj.fkz()); } }

    private bool  _selected;
    public bool Selected  { get => _selected;  set => Set(ref _selected, value, c.lj.ftn()); }

    private string? _status;
    /// <summary>
    /// A status change likewise refreshes the derived display text.
    /// </summary>
    public string? Status    { get => _status;    set { if (Set(ref _status, value, c.lj.ffa())) OnPropertyChanged(c.lj.fkz()); } }

    /// <summary>
    /// A non-null Status takes priority over the installed or not-installed text.
    /// </summary>
    public string StateText => Status ?? (Installed == false ? c.lj.dei() : c.lj.fyg());
}
