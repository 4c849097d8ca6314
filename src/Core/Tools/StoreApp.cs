/*
 * Bindable package entry whose Installed and Busy flags raise change notifications through Set,
 * while name, title and description stay fixed after init.
 */
using LanriVio.Models;

namespace LanriVio.Core.Tools;

public sealed class StoreApp : UI.ViewModels.ObservableObject
{
    public required string PackageName { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }

    private bool _installed;

    public bool Installed { get => _installed; set => Set(ref _installed, value, "Installed"); }

    private bool _busy;

    public bool Busy { get => _busy; set => Set(ref _busy, value, "Busy"); }
}
