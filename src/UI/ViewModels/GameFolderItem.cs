namespace LanriVio.UI.ViewModels;

/// <summary>
/// One checkbox row in the Gaming view's "Defender exclusion folder" multi-select flyout: a single candidate game
/// folder the user can toggle on or off, either a discovered top library folder (Steam libraries, dynamic Epic's
/// <c>Apps</c> folder) or a folder the user picked by hand, any other per-title base folder.
/// </summary>
public sealed class GameFolderItem : ObservableObject
{
    /// <summary>
    /// The null-forgiving defaults are safe to read because the required init properties force
    /// callers to set them.
    /// </summary>
    private readonly string path = null!;
    private readonly string source = null!;
    private readonly bool isCustom;
    private readonly bool isExcluded;
    /// <summary>
    /// This is the only mutable state and it raises change notification. The other fields are fixed
    /// once the object is initialised.
    /// </summary>
    private bool isSelected;

    /// <summary>Gets the folder path itself, already normalised by the caller (no trailing separator).</summary>
    public required string Path
    {
        get => path;
        // The path is stored exactly as given, so any normalising has to happen before
        // construction.
        init => path = value;
    }

    /// <summary>Gets a human-readable label for where this folder came from (a Steam library, an Epic library).</summary>
    public required string Source
    {
        get => source;
        init => source = value;
    }

    /// <summary>Gets a value indicating whether the user picked this folder by hand.</summary>
    public bool IsCustom
    {
        get => isCustom;
        init => isCustom = value;
    }

    /// <summary>Gets a value indicating whether this folder is already excluded.</summary>
    public bool IsExcluded
    {
        get => isExcluded;
        // This records the state when the row was built. It is separate from IsSelected, which
        // tracks the user's current choice.
        init => isExcluded = value;
    }

    /// <summary>Gets or sets a value indicating whether this folder is currently checked in the flyout.</summary>
    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value);
    }
}
