namespace ObtaRen.Model;

using System.Globalization;
using System.Text.Json.Serialization;
using ObtaRen.Synth;

/// <summary>
/// A synthesized sound: a centrally-owned root pitch, an independent timbre Layer per track,
/// plus optional playback-time modifiers (loop / hold / bounce).
/// </summary>


public sealed class Sound
{
    /// <summary>Generates a fresh short unique id (12 hex chars).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Short unique identifier (generated); used to link metadata like a named loop marker.</summary>
    public string? Id { get; set; }

    /// <summary>MIDI note the sound is pitched at when played with no pitch correction - one emitter
    /// for the whole sound, so every layer moves together.</summary>
    public int RootMidi { get; set; } = 60;
    /// <summary>
    /// Each layer keeps its own timbre, but all layers share RootMidi.
    /// </summary>
    public List<Layer> Layers { get; set; } = new();
    /// <summary>Discrete percussion events - the hit grid, independent of the scored layers.</summary>
    public List<HitPoint> Hits { get; set; } = new();
    public double FadeInSec { get; set; } = 0.002;
    public double FadeOutSec { get; set; } = 0.030;

    /// <summary>The project's carried character level.</summary>
    public double Character { get; set; } = 1.0;

    /// <summary>The sound's vocal amount.</summary>
    public double Vocal { get; set; }

    /// <summary>The sound's pitch-correction amount.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double AutoTune { get; set; }

    /// <summary>The sound's space setting; 1 by default.</summary>
    public double Space { get; set; } = 1.0;

    /// <summary>The source's own strongest partials by frequency (IDFT peaks) - replaces texture's own.</summary>
    public List<CapturedResonance> Resonances { get; set; } = new();
    /// <summary>Root of the source's own resonances, so they can be transposed without losing place.</summary>
    public int CaptureRootMidi { get; set; } = 60;

    // ---- derived from RootMidi, never serialized --------------------------------------------

    /// <summary>Frequency of the root pitch in Hz.</summary>
    public double RootHz => 440.0 * Math.Pow(2.0, (RootMidi - 69) / 12.0);
    /// <summary>Name of the root pitch, e.g. 69 -> "A4".</summary>
    public string RootName => NoteNames.ToName(RootMidi);

    public LoopRegion? Loop { get; set; }
    /// <summary>Playback modifier; null = off. Reshapes how long/which part is read.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HoldMode? Hold { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BounceStartSec { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BounceEndSec { get; set; }
    /// <summary>Visual style of this sound, serialized as a string.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Visual { get; set; }

    /// <summary>Start of the sound's usable slice (seconds). Null = beginning / not set.</summary>
    public double? TrimStartSec { get; set; }
    /// <summary>End of the sound's usable slice (seconds). Null = end / not set.</summary>
    public double? TrimEndSec { get; set; }
    public double DurationSec { get; set; }

    /// <summary>A detached copy of this sound.</summary>
    public Sound Clone()
    {
        // The copy is made field by field, so a property added to Sound must also be added here or
        // the clone drops it.
        return new Sound
        {
            Id = Id, RootMidi = RootMidi,
            Layers = Layers.Select(l => l.Clone()).ToList(),
            Hits = Hits.Select(h => h.Clone()).ToList(),
            Loop = Loop is null ? null : new LoopRegion { StartSec = Loop.StartSec, EndSec = Loop.EndSec },
            Hold = Hold, BounceStartSec = BounceStartSec, BounceEndSec = BounceEndSec,
            Visual = Visual, Character = Character, Vocal = Vocal, AutoTune = AutoTune, Space = Space,
            Resonances = Resonances.ToList(),
            CaptureRootMidi = CaptureRootMidi,
            TrimStartSec = TrimStartSec, TrimEndSec = TrimEndSec,
            FadeInSec = FadeInSec, FadeOutSec = FadeOutSec, DurationSec = DurationSec,
        };
    }
}
/// <summary>The customary note names, for readouts and the root-pitch entry box.</summary>
public static class NoteNames
{
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>The conventional name for a MIDI note (60 = "C4").</summary>
    public static string ToName(int midi) => Names[(midi % 12 + 12) % 12] + (midi / 12 - 1);

    /// <summary>Accepts either a frequency in Hz or a name like "A4" / "F#3" / "Bb2".</summary>
    public static int Parse(string text)
    {
        text = text.Trim();
        // Plain numbers are read as Hz and rounded to the nearest MIDI note. Example: 261.63 gives
        // 60.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz) && hz > 0)
        {
            return (int)Math.Round(69 + 12 * Math.Log2(hz / 440.0));
        }
        // Only the letter is looked up, and Names holds naturals as single letters. text[0] throws
        // on empty input.
        int semitone = Array.IndexOf(Names, char.ToUpperInvariant(text[0]).ToString());
        if (semitone < 0)
        {
            throw new FormatException($"Unrecognised note '{text}'.");
        }

        int i = 1;
        if (i < text.Length && text[i] == '#') { semitone++; i++; }
        else if (i < text.Length && (text[i] == 'b' || text[i] == 'B') && i + 1 < text.Length)
        {
            semitone--;
            i++;
        }
        // The octave follows the name: "A4" gives (4 + 1) * 12 + 9 = 69. A missing or non-numeric
        // octave throws.
        return (int.Parse(text[i..], CultureInfo.InvariantCulture) + 1) * 12 + semitone;
    }
}
