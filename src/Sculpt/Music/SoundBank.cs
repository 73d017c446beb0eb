using ObtaRen.Model;
using ObtaRen.Synth;

namespace Sculpt.Music;

/// <summary>
/// One track's sound, played per pitch at 48 kHz: a rendered body for each note, the bounce body
/// a held Bounce note loops on, and live streams of the same instrument for a note whose body is
/// not rendered yet.
///
/// Every position is counted in samples from the note's start (<see cref="NoteStart"/>): a body's
/// sample 0 is the onset, and a live stream stands at <see cref="StartSample"/> there. A note is
/// played by setting the sound's root to it, so every layer moves together. A body is the live
/// stream's own output, sample for sample, so a rendered note and a live one sound the same.
///
/// Threads: the audio thread reads (Pcm, Bounce, NearestPcm, TakeLive, TakeTurn, TailFade and the
/// sizes); whoever prepares the notes renders and stores them (RenderPitch and StorePcm,
/// RenderBounce and StoreBounce). A body is stored whole and never changed after.
/// </summary>
public sealed class SoundBank
{
    public const int Rate = MusicMixer.Rate;

    /// <summary>What rings on after the body, the last <see cref="TailFadeSec"/> of it faded out:
    /// the same tail the editor's player gives a pass.</summary>
    public const double TailSec = 0.5, TailFadeSec = 0.1;

    /// <summary>A bounce span shorter than this would turn around almost at once; such a sound
    /// does not bounce (the editor's player repeats it instead).</summary>
    public const double MinBounceSec = 0.05;

    private const int Notes = 128;
    private const int Block = 4096;

    private readonly Sound sound;
    /// <summary>The sound with its auto-tune applied once, so no pitch pays for it again.</summary>
    private readonly Sound voiced;
    private readonly float[]?[] pcm = new float[Notes][];
    private readonly float[]?[] bounce = new float[Notes][];
    private readonly int cycle;
    private readonly int fadeSamples;

    /// <param name="sound">The track's sound; the bank keeps its own copy.</param>
    /// <param name="stale">The bank this one replaces, kept as <see cref="Stale"/> while this one's
    /// notes are rendered; its own stale bank is let go.</param>
    public SoundBank(Sound sound, SoundBank? stale = null)
    {
        this.sound = sound.Clone();
        voiced = Pipeline.AutoTuned(this.sound);
        if (stale != null) stale.Stale = null;
        Stale = stale;

        double start = NoteStart(this.sound);
        StartSample = (long)Math.Round(start * Rate);
        BodySamples = Samples(Hold.BodySec(this.sound));
        AttackSamples = Samples(Hold.AttackSec(this.sound));
        BounceEndSamples = Samples(Hold.FadeSec(this.sound));
        CanBounce = Hold.FadeSec(this.sound) - Hold.AttackSec(this.sound) >= MinBounceSec;
        LengthSamples = BodySamples + Samples(TailSec);
        fadeSamples = Samples(TailFadeSec);
        PitchedStartSamples = Pipeline.PitchedStartSec(this.sound) is double pitched ? Samples(Math.Max(0, pitched - start)) : 0;
        // A live bounce plays back from the bounce end to the attack's end and forward again; the
        // turning samples are played once, so a round trip is two spans less one sample each.
        cycle = Math.Max(0, 2 * (BounceEndSamples - AttackSamples - 1));
        Gain = (float)(StreamPlayer.Ceiling / StreamPlayer.EstimatePeak(this.sound));
    }

    private static int Samples(double sec) => (int)Math.Round(sec * Rate);

    /// <summary>Seconds into the sound at which its note begins: the trim start when it has one,
    /// else the first point of any layer or the first hit.</summary>
    public static double NoteStart(Sound s)
    {
        if (s.TrimStartSec is double trim) return Math.Max(0, trim);
        double start = double.MaxValue;
        foreach (var l in s.Layers) if (l.Points.Count > 0) start = Math.Min(start, l.Points.Min(p => p.Time));
        foreach (var h in s.Hits) start = Math.Min(start, h.Time);
        return start == double.MaxValue ? 0 : Math.Max(0, start);
    }

    /// <summary>The rendering this bank replaces, whose bodies stand in until this one's are made.</summary>
    public SoundBank? Stale { get; private set; }

    /// <summary>The stream sample at which the note begins.</summary>
    public long StartSample { get; }

    /// <summary>The body: from the onset to the sound's last point or hit end. A held note re-fires here.</summary>
    public int BodySamples { get; }

    /// <summary>The whole note, body and tail: where a live note ends.</summary>
    public long LengthSamples { get; }

    /// <summary>The attack's end, where a bounce turns forward again.</summary>
    public int AttackSamples { get; }

    /// <summary>The fade point, where a bounce turns back.</summary>
    public int BounceEndSamples { get; }

    /// <summary>Whether the span between the attack and the fade is long enough to bounce in.</summary>
    public bool CanBounce { get; }

    /// <summary>Where the pitched part begins, or 0 when the sound has none.</summary>
    public int PitchedStartSamples { get; }

    /// <summary>The sound's level brought to just under full scale, as the editor's player does.</summary>
    public float Gain { get; }

    // ── Rendered bodies ─────────────────────────────────────────────────────────────────

    /// <summary>The note's rendered body, or null when it has none yet.</summary>
    public float[]? Pcm(int midi) => (uint)midi < Notes ? Volatile.Read(ref pcm[midi]) : null;

    public bool HasPcm(int midi) => Pcm(midi) != null;

    public void StorePcm(int midi, float[] body) => Volatile.Write(ref pcm[midi], body);

    /// <summary>The nearest note within <paramref name="maxSemitones"/> that has a body, or -1.
    /// On a tie the note above wins: read slower, it never folds partials past the top.</summary>
    public int NearestPcm(int midi, int maxSemitones)
    {
        for (int d = 0; d <= maxSemitones; d++)
        {
            if (HasPcm(midi + d)) return midi + d;
            if (d > 0 && HasPcm(midi - d)) return midi - d;
        }
        return -1;
    }

    /// <summary>Renders the note's body and tail: the live stream's output, the tail faded as
    /// <see cref="TailFade"/> fades a live note. Slow; not for the audio thread.</summary>
    public float[] RenderPitch(int midi)
    {
        var stream = StreamAt(midi, StartSample);
        var body = new float[LengthSamples];
        var buf = new double[Block];
        for (int i = 0; i < body.Length; i += Block)
        {
            int n = Math.Min(Block, body.Length - i);
            stream.Render(buf, n);
            for (int j = 0; j < n; j++) body[i + j] = (float)(buf[j] * TailFade(i + j));
        }
        return body;
    }

    // ── Bounce bodies ───────────────────────────────────────────────────────────────────

    /// <summary>The note's bounce body, or null when it has none yet.</summary>
    public float[]? Bounce(int midi) => (uint)midi < Notes ? Volatile.Read(ref bounce[midi]) : null;

    /// <summary>Samples in one round trip of the note's bounce body: the mixer wraps back by this
    /// much at the body's end. 0 when the note has no bounce body.</summary>
    public int BounceCycle(int midi) => Bounce(midi) != null ? cycle : 0;

    public bool HasBounce(int midi) => Bounce(midi) != null;

    public void StoreBounce(int midi, float[] body) => Volatile.Write(ref bounce[midi], body);

    /// <summary>
    /// Renders the note's bounce body: the note from its onset to the bounce end, then one round
    /// trip back to the attack's end and forward again, exactly as the mixer runs a live bounce.
    /// Its start is the rendered body's, so a voice can switch over in place. Slow; not for the
    /// audio thread.
    /// </summary>
    public float[] RenderBounce(int midi)
    {
        var stream = StreamAt(midi, StartSample);
        var body = new float[BounceEndSamples + cycle];
        var buf = new double[Block];
        int at = 0;
        while (at < body.Length)
        {
            long q = stream.Position - StartSample;
            long left = stream.Direction > 0 ? BounceEndSamples - q : q - AttackSamples + 1;
            // At a turning point the stream reverses and the run is measured again.
            if (left <= 0) { stream.Direction = -stream.Direction; continue; }
            int n = (int)Math.Min(Math.Min(left, Block), body.Length - at);
            stream.Render(buf, n);
            for (int j = 0; j < n; j++) body[at + j] = (float)buf[j];
            at += n;
        }
        return body;
    }

    // ── Live streams ────────────────────────────────────────────────────────────────────

    /// <summary>A stream playing the note from its onset; null for a note outside MIDI's range.</summary>
    public SynthStream? TakeLive(int midi) => (uint)midi < Notes ? StreamAt(midi, StartSample) : null;

    /// <summary>A stream standing at the note's bounce end, where the body it takes over from
    /// stood; null when the sound cannot bounce.</summary>
    public SynthStream? TakeTurn(int midi) => (uint)midi < Notes && CanBounce ? StreamAt(midi, StartSample + BounceEndSamples) : null;

    /// <summary>The gain of a live note's tail at a sample from the note's start: 1 until the last
    /// <see cref="TailFadeSec"/>, then down to 0 at <see cref="LengthSamples"/>.</summary>
    public double TailFade(long noteRelativeSample)
    {
        long left = LengthSamples - noteRelativeSample;
        return left >= fadeSamples ? 1 : left <= 0 ? 0 : left / (double)fadeSamples;
    }

    private SynthStream StreamAt(int midi, long sample)
    {
        var s = voiced.Clone();
        s.RootMidi = midi;
        var stream = new SynthStream(Rate);
        stream.SetSound(s);
        stream.Seek(sample / (double)Rate);
        return stream;
    }
}
