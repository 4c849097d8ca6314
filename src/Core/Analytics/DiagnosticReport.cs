/*
 * Describes one diagnostic finding with its severity, weight and optional fix action, and derives
 * its icon and theme colours from the severity; a report bundles a score, the list of findings and
 * a timestamp.
 */
using System;
using System.Collections.Generic;
using LanriVio.Core.Backup;

namespace LanriVio.Core.Analytics;

public sealed class DiagnosticIssue
{
    public required string Title { get; init; }
    public required string Detail { get; init; }
    public required string Category { get; init; }
    public IssueSeverity Severity { get; init; }
    public int Weight { get; init; }
    public FixKind Fix { get; init; }
    public string? FixArg { get; init; }
    public string? FixLabel { get; init; } = "Fix";

    /// <summary>
    /// A fix is offered only when a fix kind is set and the issue is not a passing check, so a
    /// passed item never shows a fix even if Fix is set.
    /// </summary>
    public bool HasFix => Fix != FixKind.None && Severity != IssueSeverity.Pass;

    /// <summary>
    /// Critical, Warning and Info each get their own icon; Pass and any other severity fall back to
    /// the checkmark.
    /// </summary>
    public string IconName => Severity switch
    {
        IssueSeverity.Critical => "Fluent.ErrorCircle24",
        IssueSeverity.Warning  => "Fluent.Warning24",
        IssueSeverity.Info     => "Fluent.Info24",
        _                      => "Fluent.Checkmark24",
    };

    /// <summary>
    /// Uses the same severity mapping as the icon to choose a theme accent colour; SoftHex below
    /// mirrors it with the soft variants.
    /// </summary>
    public string AccentHex => Severity switch
    {
        IssueSeverity.Critical => ApexTheme.Danger,
        IssueSeverity.Warning  => ApexTheme.Warning,
        IssueSeverity.Info     => ApexTheme.Accent,
        _                      => ApexTheme.Success,
    };

    public string SoftHex => Severity switch
    {
        IssueSeverity.Critical => ApexTheme.DangerSoft,
        IssueSeverity.Warning  => ApexTheme.WarningSoft,
        IssueSeverity.Info     => ApexTheme.AccentSoft,
        _                      => ApexTheme.SuccessSoft,
    };
}

public sealed record DiagnosticReport(
    int Score,
    List<DiagnosticIssue> Issues,
    DateTime Time);
