namespace Sculpt.Tools;

/// <summary>
/// Where a tutorial step's tip window goes; Same leaves it where it is.
/// </summary>
public enum TipPlace
{
    Same,
    Centre,
    Top,
    Bottom,
    Right,
    Below,
    Tracks,
}
