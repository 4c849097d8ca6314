/*
 * Describes one sidebar entry whose descriptive properties are fixed at creation, while ShowLock
 * and IsSelected raise change notifications. Setting IsSelected to true navigates to Key through
 * MainViewModel.Instance, but SilentSelect updates the selection mark and notifies without
 * navigating.
 */
using LanriVio.Core;
using LanriVio.Core.Licensing;
using LanriVio.UI.Services;
using Wpf.Ui.Controls;

namespace LanriVio.UI.ViewModels;

/// <summary>A sidebar entry in the main navigation menu.</summary>
public sealed class NavItem : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public SymbolRegular Icon { get; init; }
    public LicenseTier MinTier { get; init; }
    /// <summary>
    /// Any tier other than None marks the entry as needing a license.
    /// </summary>
    public bool RequiresFull => MinTier != LicenseTier.None;
    public string? Header { get; init; }
    public bool HasHeader => Header != null;
    public string? Badge { get; init; }
    public bool HasBadge => Badge != null;
    private bool _showLock;
    public bool ShowLock { get => _showLock; set => Set(ref _showLock, value, nameof(ShowLock)); }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set { if (Set(ref _isSelected, value, nameof(IsSelected)) && value) MainViewModel.Instance.Navigate(Key); } }

    internal void SilentSelect(bool value) { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
}
