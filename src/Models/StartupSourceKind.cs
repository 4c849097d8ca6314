namespace LanriVio.Models;

/// <summary>Where a startup entry lives: a Run value in the registry or a file in a Startup folder.</summary>
public enum StartupSourceKind
{
    Registry,
    Folder,
}
