namespace Sculpt.Music;

/// <summary>
/// What an emitter stands on. Air is first, so an <see cref="EmitterSurface"/> never set reads as
/// standing on nothing.
/// </summary>
public enum SurfaceType
{
    /// <summary>Free-standing in the room, or no room label matched.</summary>
    Air,
    /// <summary>No room known: an upright stand-in facing the listener.</summary>
    Virtual,
    Wall, Floor, Table, Ceiling, Window, Screen, WallArt, Couch,
}
