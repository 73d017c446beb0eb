namespace Sculpt.Music;
using Vec = System.Numerics.Vector3;
using System.Numerics;
using System.Linq;
using ObtaRen.Model;
using Math = System.Math;

/// <summary>How a sound behaves held down. Off: one-shot. Repeat: retriggers (rate) until a second
/// touch. Bounce: the edited curve's attack and fade read back at the point's loudness.</summary>
public static class Hold
{
    // Half a step (6 dB, ~±15°): after a rebound the hand must turn this far forward before the
    // loudness moves again — a rattle no longer drags it back.
    public const double TurnForwardDb = 6;
    public const double TurnBackDb = 6;

    public static HoldMode Of(Sound s) => s?.Hold ?? default;

    /// <summary>Seconds from the onset to the end of the body.</summary>
    public static double BodySec(Sound s)
    {
        double end = System.Linq.Enumerable.DefaultIfEmpty(
            s.Layers.Where(l => l.Points.Count > 0).Select(l => l.Points[^1].Time)
                    .Concat(s.Hits.Select(h => h.EndSec)), 0).Max();
        // A trim can only shorten the body, never extend it.
        if (s.TrimEndSec is System.Double e) end = Math.Min(end, e);
        // Negative spans, such as a trim before the note start, clamp to zero.
        return Math.Max(0, end - SoundBank.NoteStart(s));
    }

    /// <summary>Seconds from the onset to the loudest point (the attack of a hit or a curve).</summary>
    public static double AttackSec(Sound s)
    {
        // An explicit bounce start overrides the measured attack, clamped to 0..BodySec.
        if (s.BounceStartSec is System.Double b) return Math.Clamp(b - SoundBank.NoteStart(s), 0, BodySec(s));
        var pts = Ribbons(s);
        if (pts.Count == 0) return 0;
        double peak = pts.Max(p => p.LoudnessDb);
        // Earliest point within 6 dB of the peak, so a plateau counts from its start; e.g. peak -3
        // dB accepts points at -9 dB or louder.
        return Math.Max(0, pts.Where(p => p.LoudnessDb >= peak - 6).Min(p => p.Time) - SoundBank.NoteStart(s));
    }

    /// <summary>Seconds from the onset until the sound is last within 6 dB of its own peak — the body
    /// ends there. Measured on the second half only, so an early mid-note swell isn't the fade.</summary>
    public static double FadeSec(Sound s)
    {
        // An explicit bounce end overrides the measured fade, clamped like the attack.
        if (s.BounceEndSec is System.Double e) return Math.Clamp(e - SoundBank.NoteStart(s), 0, BodySec(s));
        var pts = Ribbons(s);
        if (pts.Count == 0) return BodySec(s);
        double noteStart = SoundBank.NoteStart(s);
        double half = noteStart + BodySec(s) / 2;
        var late = pts.Where(p => p.Time >= half).ToList();
        // Falls back to every point when none lie in the second half.
        double peak = (late.Count > 0 ? late : pts).Max(p => p.LoudnessDb);
        // Searches all points, not only the late ones, for the last time near that peak.
        double last = pts.Where(p => p.LoudnessDb >= peak - 6).Max(p => p.Time);
        return Math.Clamp(last - noteStart, 0, BodySec(s));
    }

    /// <summary>
    /// Hit layers are left out, so only continuous curves decide attack and fade.
    /// </summary>
    static System.Collections.Generic.List<Point> Ribbons(Sound s) => s.Layers
        .Where(l => !l.IsHit && l.Type != Articulation.Hit)
        .SelectMany(l => l.Points).ToList();

    /// <summary>Span of time in which the height sweeps the sound's own range (attack..fade).</summary>
    public static (double from, double to) BounceRange(Sound s)
    {
        double o = SoundBank.NoteStart(s);
        return (o + AttackSec(s), o + FadeSec(s));
    }

    public static string Name(HoldMode m) => m switch
    {
        HoldMode.Repeat => "Repeat",
        HoldMode.Bounce => "Bounce",
        _ => "Off",
    };
}
