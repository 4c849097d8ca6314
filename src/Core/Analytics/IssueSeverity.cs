namespace LanriVio.Core.Analytics;

/// <summary>Ascending weight: the scanner lists issues from Critical down.</summary>
public enum IssueSeverity { Ok, Pass, Info, Recommended, Warning, Critical }

/// <summary>The one-click action a DiagnosticIssue offers (DiagnosticViewModel.FixAsync runs it).</summary>
public enum FixKind { None, Tweak, EnableRestore, EnableTrim, UltimatePlan, PurgeRam, Navigate }
