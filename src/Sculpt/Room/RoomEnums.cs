namespace Sculpt.Room;

/// <summary>What a room plane is, from its semantic label.</summary>
public enum PlaneKind
{
    Floor,
    Ceiling,
    Wall,
    Table,
    Other,
}

/// <summary>Where the room service is in getting the room.</summary>
public enum SceneState
{
    /// <summary>The platform has no room data.</summary>
    Unsupported,
    /// <summary>Permission asked for, or the room being read.</summary>
    Requesting,
    /// <summary>Permission refused, or the request cancelled.</summary>
    Denied,
    /// <summary>The room has been read.</summary>
    Ready,
}

/// <summary>How far a spatial anchor lookup has got.</summary>
public enum AnchorState
{
    NotFound,
    /// <summary>Asked for, not yet found.</summary>
    Loading,
    /// <summary>Found and tracked: its pose can be used.</summary>
    Located,
}
