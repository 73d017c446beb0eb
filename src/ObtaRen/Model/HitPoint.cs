namespace ObtaRen.Model;

using System.Text.Json.Serialization;

/// <summary>One complete instance of an instrument event (a drum hit, a strike, a pluck).</summary>
public sealed class HitPoint
{
    /// <summary>Seconds from the start of the sound.</summary>
    public double Time { get; set; }

    /// <summary>Loudness in decibels relative to full scale.</summary>
    public double LoudnessDb { get; set; }

    /// <summary>Relative loudness in [0,1], within the hit (not the absolute dB level).</summary>
    public double Value { get; set; } = 0.85;

    /// <summary>Dominant spectrum: how brittle/resonant vs round/full the strike is, in [0,1].</summary>
    public double Brightness { get; set; }

    /// <summary>Body of the strike per band; null = none of its own.</summary>
    public double[]? Shape { get; set; }

    /// <summary>Seconds the strike lasts.</summary>
    public double DurationSec { get; set; }

    /// <summary>Texture applied to this strike (empty = inherit the parent layer's texture).</summary>
    public string Texture { get; set; } = "glassy";

    /// <summary>Which preset (or "custom") the shape was chosen FROM, before any point editing.</summary>
    public string AutoTexture { get; set; } = "glassy";

    /// <summary>The thump's starting pitch in Hz.</summary>
    public double ThumpStartHz { get; set; } = 120;

    /// <summary>The thump's ending pitch in Hz.</summary>
    public double ThumpEndHz { get; set; } = 60;

    /// <summary>Seconds the thump takes to arrive.</summary>
    public double ThumpDecaySec { get; set; } = 0.12;

    /// <summary>How buzzy its beginning is.</summary>
    public double ThumpBuzz { get; set; } = 0.5;

    /// <summary>Whether the hit was placed automatically.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Auto { get; set; }

    /// <summary>How the hit opens.</summary>
    public double Thump { get; set; }

    /// <summary>At most one per hit: a <b>bow continuum</b> that rides on as the hit's own
    /// continuation. Owns its points and texture; null = bare ping.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Layer? Ribbon { get; set; }

    /// <summary>Seconds from the start to the hit's end: the ribbon's last point when it owns the tail,
    /// else the drum alone.</summary>
    [JsonIgnore]
    public double EndSec => Ribbon is { Points.Count: > 0 } r
        ? Time + r.Points[^1].Time
        : Time + DurationSec;

    /// <summary>The reference ring's relative level at harmonic <paramref name="k"/>: 1 at the
    /// fundamental, falling by k^-3 at buzz 0, flat at 1.</summary>
    public static double ThumpHarmonic(int k, double buzz) => Math.Pow(k, -3.0 * (1 - Math.Clamp(buzz, 0.0, 1.0)));

    /// <summary>
    /// Identifies this hit uniquely within its project's store. Not serialized.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }

    /// <summary>A detached copy.</summary>
    public HitPoint Clone()
    {
        // MemberwiseClone copies every scalar, including Id. The shape and ribbon are copied below
        // so the clone shares no mutable state.
        var c = (HitPoint)MemberwiseClone();
        c.Shape = (double[]?)Shape?.Clone();
        c.Ribbon = Ribbon?.Clone();
        return c;
    }
}
