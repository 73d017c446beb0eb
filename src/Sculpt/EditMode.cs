namespace Sculpt;

/// <summary>
/// What the ball does to the sound. The names are shown to the user as they are (Sculptor.Label).
/// </summary>
public enum EditMode
{
    Timeline,
    Time,
    Volume,
    Pitch,
    Loudness_wobble,
    Pitch_wobble,
    Rate,
    Brightness,
    Noise,
    Space,
    Drop,
    Decay,
    Thump,
}
