using ObtaRen.Model;
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>The song mixer driven offline, as the song export drives it: sample positions, pitches, hold modes, caps.</summary>
public class AudioMixerTests
{
    const int Chunk = MusicMixer.Latency;

    static Point Voiced(double time, double db) =>
        new() { Time = time, LoudnessDb = db, Saturation = 1, Hue = 0.4, Value = 1, Texture = "none" };

    /// <summary>A3 from 0.05 s into the sound (the note's start), swelling to a plateau from 0.1 s to 0.4 s after it (the attack and the fade), gone at 0.6 s.</summary>
    static Sound Swell(HoldMode hold = HoldMode.Off) => new()
    {
        RootMidi = 57, DurationSec = 0.65, Hold = hold,
        Layers = [new Layer { Points = [Voiced(0.05, -40), Voiced(0.15, -6), Voiced(0.45, -6), Voiced(0.65, -40)] }],
    };

    static TrackState Track(SoundBank bank, HoldMode hold, params NoteState[] notes) =>
        new(1, false, 1, 16, bank, notes, false, Hold: hold);

    /// <summary>The left channel of a stereo render from beat 0, its first chunk (the limiter's lookahead) dropped as the export drops it.</summary>
    static float[] Mix(MusicMixer m, SongState song, double sec)
    {
        m.Output = MusicMixer.MixOutput.Stereo;
        m.Publish(song);
        m.Play();
        var (l, r) = (new float[Chunk], new float[Chunk]);
        m.Render(l, r, Chunk);
        var y = new float[(int)(sec * MusicMixer.Rate) / Chunk * Chunk];
        for (int at = 0; at < y.Length; at += Chunk)
        {
            m.Render(l, r, Chunk);
            Array.Copy(l, 0, y, at, Chunk);
        }
        return y;
    }

    static void AddAt(float[] to, float[] body, int at, double gain, int count = int.MaxValue)
    {
        for (int i = 0; i < Math.Min(count, body.Length) && at + i < to.Length; i++) to[at + i] += (float)(body[i] * gain);
    }

    /// <summary>The mix equals the expected one over [from, to), to float rounding.</summary>
    static void Same(float[] expected, float[] y, int from, int to)
    {
        int bad = Enumerable.Range(from, to - from).FirstOrDefault(i => Math.Abs(expected[i] - y[i]) > 1e-5, -1);
        Assert.True(bad < 0, $"sample {bad}: {y[Math.Max(bad, 0)]}, expected {expected[Math.Max(bad, 0)]}");
    }

    static double LevelDb(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (float v in x) sum += v * v;
        return 10 * Math.Log10(sum / x.Length + 1e-20);
    }

    static double Sec(double s) => s * MusicMixer.Rate;

    [Theory]
    [InlineData(VoiceSource.Pcm)]
    [InlineData(VoiceSource.Live)]
    public void ASongsNotesSoundAtTheirSamplesAndPitches(VoiceSource path)
    {
        var bank = new SoundBank(Swell());
        if (path == VoiceSource.Pcm) foreach (int midi in new[] { 57, 64 }) bank.StorePcm(midi, bank.RenderPitch(midi));
        // 120 bpm: beat 0.5 is 0.25 s, beat 1.5 is 0.75 s.
        var song = new SongState(120, [Track(bank, HoldMode.Off, new(0.5, 57, 0.5f, 0), new(1.5, 64, 0.5f, 0))]);
        var m = new MusicMixer();

        var y = Mix(m, song, 2);

        Assert.Equal(2, m.SourceCounts[(int)path]);
        var expected = new float[y.Length];
        double g = 0.5 * bank.Gain * MusicMixer.MasterGain;
        AddAt(expected, bank.RenderPitch(57), 12000, g);
        AddAt(expected, bank.RenderPitch(64), 36000, g);
        Same(expected, y, 0, y.Length);
        Assert.InRange(Tones.PitchOf(y[12000..(12000 + 19200)], MusicMixer.Rate), 218, 222);
        Assert.InRange(Tones.PitchOf(y[40800..55200], MusicMixer.Rate), 328, 332);   // E4 once A3 has faded
    }

    /// <summary>A bounce held from 0 s to 1.5 s stays between the attack and the fade, at the plateau's level, then is released.</summary>
    static void BouncesOnThePlateau(float[] y)
    {
        double Level(double from) => LevelDb(y.AsSpan((int)Sec(from), (int)Sec(0.05))) - LevelDb(y.AsSpan((int)Sec(0.15), (int)Sec(0.2)));
        for (double t = 0.1; t < 1.45; t += 0.05) Assert.InRange(Level(t), -3, 3);
        Assert.True(Level(1.6) < -100, "silent after the release");
    }

    [Fact]
    public void AHeldBounceNotePlaysItsBounceBody()
    {
        var bank = new SoundBank(Swell(HoldMode.Bounce));
        bank.StorePcm(57, bank.RenderPitch(57));
        var bounce = bank.RenderBounce(57);
        bank.StoreBounce(57, bounce);
        // From 0 s, held 3 beats: 1.5 s, two and a half bodies.
        var song = new SongState(120, [Track(bank, HoldMode.Bounce, new NoteState(0, 57, 0.5f, 0, 3))]);
        var m = new MusicMixer { LiveLimit = 0 };
        m.Reset();   // takes the live cap down to the limit: only the bounce body can hold the note

        var y = Mix(m, song, 2.5);

        var expected = new float[y.Length];
        int seam = bounce.Length - 1 - 960;   // where the body's end crossfades one cycle back
        AddAt(expected, bounce, 0, 0.5 * bank.Gain * MusicMixer.MasterGain, seam);
        Same(expected, y, 0, seam);
        BouncesOnThePlateau(y);
    }

    [Theory]
    [InlineData(HoldMode.Repeat)]
    [InlineData(HoldMode.Bounce)]
    [InlineData(HoldMode.Body)]
    public void AHeldNoteIsShapedByItsHoldMode(HoldMode mode)
    {
        var bank = new SoundBank(Swell(mode));
        bank.StorePcm(57, bank.RenderPitch(57));
        var song = new SongState(120, [Track(bank, mode, new NoteState(0, 57, 0.5f, 0, 3))]);

        var y = Mix(new MusicMixer(), song, 2.5);

        if (mode == HoldMode.Bounce) { BouncesOnThePlateau(y); return; }   // no bounce body: the note turns live
        // Repeat fires the note again at each body's end, over the last one's tail; Body plays it once.
        int[] onsets = mode == HoldMode.Repeat ? [0, bank.BodySamples, 2 * bank.BodySamples] : [0];
        var expected = new float[y.Length];
        foreach (int at in onsets) AddAt(expected, bank.Pcm(57)!, at, 0.5 * bank.Gain * MusicMixer.MasterGain);
        Same(expected, y, 0, onsets[^1] + 4800);
        if (mode == HoldMode.Body) Assert.True(LevelDb(y.AsSpan((int)Sec(1.1))) < -100, "no second firing");
    }

    [Fact]
    public void ANotePastTheVoiceLimitStealsTheOldestVoice()
    {
        var bank = new SoundBank(Swell());
        var body = bank.RenderPitch(57);
        bank.StorePcm(57, body);
        var song = new SongState(120, [Track(bank, HoldMode.Off, new(0, 57, 0.5f, 0), new(0.2, 57, 0.5f, 0), new(0.4, 57, 0.5f, 0))]);
        var m = new MusicMixer { VoiceLimit = 2 };

        var y = Mix(m, song, 1.5);

        Assert.Equal(3, m.SourceCounts[(int)VoiceSource.Pcm]);
        Assert.Equal(0, m.SourceCounts[(int)VoiceSource.Skipped]);
        var expected = new float[y.Length];
        double g = 0.5 * bank.Gain * MusicMixer.MasterGain;
        AddAt(expected, body, 4800, g);
        AddAt(expected, body, 9600, g);
        // The first voice is gone 10 ms after the third starts; the other two play on.
        Same(expected, y, 9600 + 480, y.Length);
    }

    [Fact]
    public void PastTheLiveLimitANoteIsResampledFromANeighbourOrSkipped()
    {
        var bank = new SoundBank(Swell());
        bank.StorePcm(62, bank.RenderPitch(62));
        var song = new SongState(120, [Track(bank, HoldMode.Off, new(0, 60, 0.5f, 0), new(0, 90, 0.5f, 0))]);
        var m = new MusicMixer { LiveLimit = 0 };
        m.Reset();

        var y = Mix(m, song, 0.6);

        Assert.Equal([0, 0, 0, 1, 1], m.SourceCounts);
        Assert.InRange(Tones.PitchOf(y[..(int)Sec(0.5)], MusicMixer.Rate), 259, 264);   // C4, read slower from D4
    }
}
