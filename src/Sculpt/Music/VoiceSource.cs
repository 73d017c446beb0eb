namespace Sculpt.Music;

/// <summary>
/// What sounds a note, in the mixer's order of preference. The values run 0..n-1 without gaps,
/// since they index <see cref="MusicMixer.SourceCounts"/>.
/// </summary>
public enum VoiceSource
{
    /// <summary>The note's own rendered body.</summary>
    Pcm,
    /// <summary>The track's instrument, synthesised as the note plays.</summary>
    Live,
    /// <summary>The note's body from the previous rendering of the sound.</summary>
    StalePcm,
    /// <summary>A nearby note's body, read faster or slower.</summary>
    Resampled,
    /// <summary>Nothing could sound it.</summary>
    Skipped,
}
