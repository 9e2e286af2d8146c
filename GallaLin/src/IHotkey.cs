namespace GallaLin;

/// <summary>
/// The global hotkey as the window sees it. Register returns false when the combination can't be
/// bound, and Combination keeps the one in force.
/// </summary>
internal interface IHotkey
{
    string? Combination { get; }
    bool Register(string combination);
}
