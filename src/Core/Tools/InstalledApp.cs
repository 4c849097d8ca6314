/*
 * Bindable row for one installed program, adding display text for size and date and a Busy flag
 * that raises change notifications.
 */
using System.Windows.Media;
using LanriVio.Models;

namespace LanriVio.Core.Tools;

/// <summary>Programa instalado na máquina (registro Uninstall do Windows).</summary>
public sealed class InstalledApp : UI.ViewModels.ObservableObject
{
    public required string Name { get; init; }
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? InstallDate { get; init; }
    public string UninstallCommand { get; init; } = "";
    public string? IconPath { get; init; }
    public string Scope { get; init; } = "";
    public ImageSource? Icon { get; set; }

    /// <summary>
    /// Zero or negative sizes show "-" and are not formatted.
    /// </summary>
    public string SizeText => SizeBytes > 0 ? Format.Bytes(SizeBytes) : "-";
    /// <summary>
    /// A null date gives an empty string, otherwise day/month/year.
    /// </summary>
    public string DateText => InstallDate?.ToString("dd/MM/yyyy") ?? "";

    private bool _busy;

    /// <summary>
    /// Set raises the "Busy" notification that bound views react to.
    /// </summary>
    public bool Busy { get => _busy; set => Set(ref _busy, value, "Busy"); }
}
