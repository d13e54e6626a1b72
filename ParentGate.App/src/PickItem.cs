using System.Windows.Media;

namespace ParentGate.App;

/// <summary>Something the user could ask to run: a program, with the arguments its shortcut gives it.</summary>
public sealed record PickItem
{
    public string Name { get; init; } = "";
    /// <summary>
    /// The resolved program, not the .lnk file; Args is empty when the shortcut gives none.
    /// </summary>
    public string Path { get; init; } = "";
    public string Args { get; init; } = "";
    public string Detail { get; init; } = "";
    public ImageSource? Icon { get; init; }
}
