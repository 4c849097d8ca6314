/*
 * Holds one game entry for binding. Its identity (name, exe path, source, launch options) is fixed
 * at creation, while four boolean toggles go through the base class's Set helper, each with its
 * property name taken from Strings.
 */
using System.IO;
using System.Windows.Media;
using LanriVio.Models;
namespace LanriVio.Core.Gaming;

public sealed class DetectedGame : UI.ViewModels.ObservableObject
{
    private bool _gpuHigh;
    private bool _fsoOff;
    private bool _highPriority;
    private bool _busy;

    public required string Name { get; init; }
    public required string ExePath { get; init; }
    public required string Source { get; init; }
    public bool IsCustom { get; init; }
    public string? LaunchOptions { get; init; }
    public ImageSource? Icon { get; set; }
    /// <summary>
    /// Derived from the full path, so "D:\Games\Foo\foo.exe" gives "foo.exe".
    /// </summary>
    public string ExeName => Path.GetFileName(ExePath);
    public bool HasLaunchOptions => !string.IsNullOrEmpty(LaunchOptions);

    public bool GpuHigh
    {
        get => _gpuHigh;
        set => Set(ref _gpuHigh, value, Strings.Game_PropGpuHigh());
    }
    public bool FsoOff
    {
        get => _fsoOff;
        set => Set(ref _fsoOff, value, Strings.Game_PropFsoOff());
    }
    public bool HighPriority
    {
        get => _highPriority;
        set => Set(ref _highPriority, value, Strings.Game_PropHighPriority());
    }
    public bool Busy
    {
        get => _busy;
        set => Set(ref _busy, value, Strings.Game_PropBusy());
    }

    /// <summary>
    /// Raises change notifications for GpuHigh, FsoOff and HighPriority without touching their
    /// fields; Busy is not included.
    /// </summary>
    internal void NotifyToggles()
    {
        OnPropertyChanged(Strings.Game_PropGpuHigh());
        OnPropertyChanged(Strings.Game_PropFsoOff());
        OnPropertyChanged(Strings.Game_PropHighPriority());
    }
}
