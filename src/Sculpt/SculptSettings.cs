namespace Sculpt;

using ObtaRen.Analysis;
using ObtaRen.Model;

/// <summary>The sculpting settings, with Clone and CopyFrom.</summary>
public sealed class SculptSettings
{
    public float Resolution = 30f;
    public bool AutoResolution = true;
    public string Texture = "auto";
    public float Character = 1f, Vocal = 0f, AutoTune = 0f, Space = 1f;
    public int? RootMidi;
    public bool Loop;
    public float LoopStart;
    public float LoopEnd;
    public bool Voice;

    /// <summary>
    /// A shallow copy is enough since every field is a value or an immutable string.
    /// </summary>
    public SculptSettings Clone() => (SculptSettings)MemberwiseClone();
    /// <summary>
    /// Must list every field; one missed here is silently left unchanged.
    /// </summary>
    public void CopyFrom(SculptSettings o)
    {
        Resolution = o.Resolution;
        AutoResolution = o.AutoResolution;
        Texture = o.Texture;
        Character = o.Character;
        Vocal = o.Vocal;
        AutoTune = o.AutoTune;
        Space = o.Space;
        RootMidi = o.RootMidi;
        Loop = o.Loop; LoopStart = o.LoopStart; LoopEnd = o.LoopEnd;
        Voice = o.Voice;
    }
}

/// <summary>A sound sculpted from its analysis, what re-sculpting at a new setting works from.</summary>
public sealed record Sculpted(FrameAnalysis Analysis, Sound Sound, int DetectedRootMidi);
