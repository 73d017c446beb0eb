namespace ObtaRen.Model;

using System.Text.Json.Serialization;
using ObtaRen.Synth;

/// <summary>One timbre trajectory/layer.</summary>
public sealed class Layer
{
    /// <summary>Freeform label (e.g. the MIDI instrument it was imported from).</summary>
    public string Name { get; set; } = "";
    public Articulation Type { get; set; }

    /// <summary>Ordered by <see cref="Point.Time"/>, non-decreasing (ties allowed for instant jump edges).</summary>
    public List<Point> Points { get; set; } = new();

    /// <summary>Which preset (or "custom") this layer's texture was chosen FROM.</summary>
    public string AutoTexture { get; set; } = "glassy";

    /// <summary>The source's own resonances (captured layers) - the body drawn over every note, replaces the texture's own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CapturedResonance>? Resonances { get; set; }

    /// <summary>Whether this track is a hit track. Not serialized.</summary>
    [JsonIgnore]
    public bool IsHit { get; set; }

    /// <summary>A detached copy.</summary>
    public Layer Clone()
    {
        // Resonances is a new list, but CapturedResonance is an immutable record, so sharing its
        // items is harmless.
        var c = new Layer { Name = Name, Type = Type, AutoTexture = AutoTexture, Points = Points.Select(p => p.Clone()).ToList(), Resonances = Resonances?.ToList() };
        // IsHit is not serialized, so it is copied by hand to carry the flag.
        c.IsHit = IsHit;
        return c;
    }
}
