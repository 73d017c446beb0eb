namespace ObtaRen.Model;

using System.Text.Json.Serialization;

/// <summary>One time-stamped sample of a layer's timbre, loudness, and pitch, in HSV space.</summary>
public sealed class Point
{
    /// <summary>Seconds from the start of the sound.</summary>
    public double Time { get; set; }

    /// <summary>Loudness in decibels relative to full scale (0 = full amplitude, silence is a very low value).</summary>
    public double LoudnessDb { get; set; }

    /// <summary>Pitch bend in cents relative to the sound's root pitch (0 = root, 700 ≈ a perfect fifth up).</summary>
    public double PitchCents { get; set; }

    /// <summary>Brightness on a [0,1] ring; 0.45 = plain tone (the source balance), - = dark, + = bright.</summary>
    public double Hue { get; set; }

    /// <summary>The sound's [0,1] saturation.</summary>
    public double Saturation { get; set; }

    /// <summary>Relative loudness in [0,1], within the layer (not the absolute dB level).</summary>
    public double Value { get; set; }

    /// <summary>Texture for this stretch: empty = inherit, non-empty = this preset, "custom" = <see cref="Shape"/>.</summary>
    public string Texture { get; set; } = "glassy";

    /// <summary>The automatically classified texture, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AutoTexture { get; set; }

    /// <summary>How <see cref="Hue"/> turns into the spectral outline, per band; null = no shape of its own.</summary>
    public double[]? Shape { get; set; }

    /// <summary>Per-point formant frequencies (Hz, 3 values); <i>null</i> = not a formant point.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? Formants { get; set; }

    /// <summary>The articulation at THIS point.</summary>
    public Articulation Type { get; set; }

    /// <summary>How this stretch GETS there. Rides the destination point; ignored at the first point.</summary>
    public Interp Interpolation { get; set; }

    /// <summary>The point's modulation.</summary>
    public Modulation Modulation { get; set; } = new();

    /// <summary>
    /// Identifies this point uniquely within its project's store. References like a loop marker's ID
    /// stay valid no matter where the point moves. Not serialized.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }

    /// <summary>The point's stored hue, scaled to degrees (0-240).</summary>
    public double HueDegrees => Hue * 240;

    /// <summary>A detached copy (same index).</summary>
    public Point Clone() => new()
    {
        Time = Time, LoudnessDb = LoudnessDb, PitchCents = PitchCents, Hue = Hue,
        Saturation = Saturation, Value = Value,
        Texture = Texture, AutoTexture = AutoTexture,
        Modulation = Modulation.Clone(),
        Shape = (double[]?)Shape?.Clone(), Formants = (double[]?)Formants?.Clone(),
        Type = Type, Interpolation = Interpolation, Id = Id,
    };
}
