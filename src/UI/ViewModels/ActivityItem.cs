using System.Windows.Media;
using LanriVio.Core;

namespace LanriVio.UI.ViewModels;

/// <summary>A row in the dashboard activity feed — a single log line with a coloured level dot.</summary>
public sealed class ActivityItem
{
    public required string Time { get; init; }
    public required string Message { get; init; }
    public LogLevel Level { get; init; }

    /// <summary>
    /// The brush is looked up on every read and throws if the resource key is missing; unknown
    /// levels fall back to the muted brush.
    /// </summary>
    public Brush Brush => (Brush)System.Windows.Application.Current.FindResource(Level switch
    {
        LogLevel.Success => "ApexSuccessBrush",
        LogLevel.Warning => "ApexWarningBrush",
        LogLevel.Error => "ApexDangerBrush",
        _ => "ApexMutedBrush",
    });
}
