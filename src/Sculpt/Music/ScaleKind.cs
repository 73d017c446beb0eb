namespace Sculpt.Music;

/// <summary>
/// The scale a song's piano roll runs on (see <see cref="Scales.Steps(ScaleKind, bool)"/>). Song
/// files keep it by name, so a member is never renamed. The first is what a new song starts on.
/// </summary>
public enum ScaleKind
{
    /// <summary>Five notes that cannot clash: the forgiving grid a new song starts on.</summary>
    MajorPentatonic,
    Major,
    /// <summary>Every note.</summary>
    Chromatic,
}
