/*
 * Exercises the engine's public analysis, tracing, tuning, synthesis and FFT calls on synthetic
 * signals, checking pitch, level, timing and point values. Tones supplies the sung test signals
 * and the pitch estimate that most checks rely on. Render pulls a block of samples from a
 * SynthStream and advances its Position, so later calls on the same stream carry on from where the
 * last one stopped unless Seek or Direction changes it. LevelDb compares spans by mean square
 * power in dB.
 */
using ObtaRen.Analysis;
using ObtaRen.Audio;
using ObtaRen.Model;
using ObtaRen.Synth;
using Xunit;

namespace Tests;

/// <summary>The engine's analysis, tracing, tuning and synthesis, through its public calls.</summary>
public class EngineSoundTests
{
    const int Rate = 48000;

    static Point Voiced(double time, double cents, double db) =>
        new() { Time = time, PitchCents = cents, LoudnessDb = db, Saturation = 1, Hue = 0.4, Value = 1, Texture = "none" };

    static float[] Render(SynthStream stream, double sec)
    {
        // The block's length comes from the stream's own rate, so sec is converted at whatever
        // rate the stream was built with.
        var block = new double[(int)(sec * stream.SampleRate)];
        stream.Render(block, block.Length);
        return Array.ConvertAll(block, v => (float)v);
    }

    static double LevelDb(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (float v in x) sum += v * v;
        return 10 * Math.Log10(sum / x.Length + 1e-20);
    }

    [Fact]
    public void ASungToneTracesToASoundOfItsLengthAndPitchThatRendersAtThatPitch()
    {
        // 220 × 2^(0.3/12) is about 223.85 Hz. The tone is made at 48 kHz and resampled to the
        // analyzer's rate.
        double hz = 220 * Math.Pow(2, 0.3 / 12);   // A3, 30 cents sharp
        var analysis = Analyzer.Analyze(Resampler.Resample(Tones.Sung(hz, 1.0), Rate, Analyzer.SampleRate));
        var sound = Tracer.Trace(analysis, new TraceOptions { Resolution = 30 });

        Assert.Equal(57, sound.RootMidi);
        Assert.Equal(1.0, sound.DurationSec, 3);
        var ribbon = Assert.Single(sound.Layers);
        Assert.InRange(ribbon.Points[^1].Time, 0.95, 1.0);
        // The root stays A3, MIDI 57, and the 30 cents go into PitchCents on the steady middle
        // points.
        Assert.All(ribbon.Points.Where(p => p.Time is > 0.2 and < 0.8), p => Assert.InRange(p.PitchCents, 20, 40));

        var rendered = SynthEngine.Render(sound);
        Assert.InRange(rendered.DurationSec, 0.95, 1.1);
        // ±0.5% of 223.85 Hz allows about 222.7 to 225.0 Hz.
        Assert.InRange(Tones.PitchOf(rendered.Samples, rendered.SampleRate), hz * 0.995, hz * 1.005);
    }

    [Fact]
    public void SynthStreamPlaysForwardsFromASeekAndBackwards()
    {
        // A3 getting louder, then E4 from 0.5 s.
        var layer = new Layer { Points = [Voiced(0, 0, -40), Voiced(0.5, 0, -16), Voiced(0.52, 700, -16), Voiced(1, 700, -16)] };
        var stream = new SynthStream(Rate);
        stream.SetSound(new Sound { RootMidi = 57, DurationSec = 1, Layers = [layer] });

        Assert.InRange(Tones.PitchOf(Render(stream, 0.4), Rate), 218, 222);
        // 0.4 s at 48 kHz is 19200 samples.
        Assert.Equal(19200, stream.Position);

        stream.Seek(0.6);
        Assert.InRange(Tones.PitchOf(Render(stream, 0.3), Rate), 327, 333);

        stream.Seek(0.45);
        stream.Direction = -1;
        var back = Render(stream, 0.4);   // from 0.45 s down to 0.05 s
        Assert.InRange(Tones.PitchOf(back, Rate), 218, 222);
        Assert.True(LevelDb(back.AsSpan(0, 4800)) > LevelDb(back.AsSpan(back.Length - 4800)) + 6, "backwards, the crescendo fades");
        // Seeking to 0.45 s puts the stream at sample 21600. Playing 19200 samples backwards, plus
        // the two-sample step at the turn, leaves it at 2398.
        Assert.Equal(21600 - 2 - 19200, stream.Position);   // turning back steps over the sample just played
    }

    [Fact]
    public void AHitCrossedBackwardsPlaysForwardsFromItsOnset()
    {
        var stream = new SynthStream(Rate);
        stream.SetSound(new Sound { DurationSec = 0.5, Hits = [new HitPoint { Time = 0.3, LoudnessDb = -6, DurationSec = 0.1 }] });
        stream.Seek(0.5);
        stream.Direction = -1;
        var back = Render(stream, 0.4);

        // From 0.5 s back to the hit at 0.3 s is 9600 samples, less the same two-sample step seen
        // at the turn above.
        int onset = (int)(0.2 * Rate) - 2;
        Assert.True(LevelDb(back.AsSpan(0, onset - 10)) < -100, "silent before the onset is reached");
        // The first 20 ms after the onset must be at least 10 dB louder than the 20 ms that start
        // 60 ms later.
        Assert.True(LevelDb(back.AsSpan(onset, 960)) > LevelDb(back.AsSpan(onset + 2880, 960)) + 10, "the hit decays as it plays");
    }

    static Sound Detuned(double autoTune)
    {
        // 0.6 s on A3, then a shorter note 130 cents above it.
        var layer = new Layer { Points = [Voiced(0, 0, -10), Voiced(0.3, 0, -10), Voiced(0.6, 0, -10), Voiced(0.62, 130, -10), Voiced(0.9, 130, -10)] };
        return new Sound { RootMidi = 57, DurationSec = 0.9, AutoTune = autoTune, Layers = [layer] };
    }

    [Fact]
    public void AutoTunePullsADetunedNoteOntoItsSemitone()
    {
        var sound = Detuned(0.5);
        var tuned = PitchTuning.AutoTuned(sound);

        // The result is a new sound: the input keeps its 130 cents, and the copy's AutoTune is set
        // to 0.
        Assert.Equal([0, 0, 0, 100, 100], tuned.Layers[0].Points.Select(p => Math.Round(p.PitchCents)));
        Assert.Equal(130, sound.Layers[0].Points[^1].PitchCents);
        Assert.Equal(0, tuned.AutoTune);
    }

    [Fact]
    public void FullAutoTuneStepsHardFromSemitoneToSemitone()
    {
        var points = PitchTuning.AutoTuned(Detuned(1)).Layers[0].Points;

        Assert.All(points, p => Assert.Equal(0, Math.Round(p.PitchCents) % 100));
        // Single requires exactly one pair of neighbouring points to change semitone, and that
        // change must span no more than RoboticStepSec.
        var step = points.Zip(points.Skip(1)).Single(q => Math.Round(q.First.PitchCents) != Math.Round(q.Second.PitchCents));
        Assert.InRange(step.Second.Time - step.First.Time, 0, PitchTuning.RoboticStepSec);
    }

    [Fact]
    public void EarPickChoosesTheTextureASoundWasMadeWith()
    {
        // Traced as airy and rendered, then analysed and traced again as woody, so the pick has to
        // recover airy from the sound alone.
        var made = Tracer.Trace(Analyzer.Analyze(Tones.Sung(220, 0.6, Analyzer.SampleRate)), new TraceOptions { Texture = "airy" });
        var heard = Analyzer.Analyze(SynthEngine.Render(made, Analyzer.SampleRate).Samples);
        var sound = Tracer.Trace(heard, new TraceOptions { Texture = "woody" });

        var part = Assert.Single(EarPick.Choose(sound, heard));
        Assert.Equal(("woody", "airy"), (part.Was, part.Chosen));
        // The chosen texture's dB figure must be lower than the one it replaced.
        Assert.True(part.ChosenDb < part.WasDb);
        Assert.All(sound.Layers[0].Points, p => Assert.Equal(("airy", "airy"), (p.Texture, p.AutoTexture)));
        Assert.Equal("airy", sound.Layers[0].AutoTexture);
    }

    [Theory]
    [InlineData(0.0, Articulation.Snap)]
    [InlineData(0.7, Articulation.Thump)]
    public void AHitsRibbonPlaysLikeTheHit(double thump, Articulation type)
    {
        var hit = new HitPoint { Time = 0.1, LoudnessDb = -6, DurationSec = 0.08, Brightness = 0.5, Thump = thump, Texture = "woody" };
        var ribbon = HitRibbons.Build(hit, new Sound());   // capture root C4

        Assert.Equal(type, ribbon.Type);
        // End pitches are measured from C4 at 261.63 Hz. A snap with no thump ends near 0 cents.
        double endCents = thump > 0 ? 1200 * Math.Log2(hit.ThumpEndHz / 261.63) : 0;
        Assert.InRange(ribbon.Points[^1].PitchCents, endCents - 20, endCents + 20);

        var bare = HitRibbons.Raw(new Sound { DurationSec = 0.5, Hits = [hit] }, 0.3);
        var withRibbon = hit.Clone();
        withRibbon.Ribbon = ribbon;
        var ribboned = HitRibbons.Raw(new Sound { DurationSec = 0.5, Hits = [withRibbon] }, 0.3);
        // Each 960-sample window from sample 4800 to 9600 must stay within 4 dB of the same window
        // without the ribbon.
        for (int at = 4800; at < 9600; at += 960)
            Assert.InRange(LevelDb(ribboned.AsSpan(at, 960)) - LevelDb(bare.AsSpan(at, 960)), -4, 4);
    }

    [Fact]
    public void FftPutsASineInItsBin()
    {
        // Five whole cycles over 64 samples.
        var re = Enumerable.Range(0, 64).Select(i => Math.Sin(2 * Math.PI * 5 * i / 64)).ToArray();
        var im = new double[64];
        Fft.Forward(re, im);

        for (int k = 0; k < 64; k++)
        {
            Assert.Equal(0, re[k], 9);
            // With no scaling, a sine of N = 64 points gives -N/2 in the imaginary part at bin 5
            // and +N/2 at its mirror, bin 64 − 5 = 59, and zero everywhere else.
            Assert.Equal(k == 5 ? -32 : k == 59 ? 32 : 0, im[k], 9);
        }
    }

    [Fact]
    public void FftRefusesALengthThatIsNotAPowerOfTwo() =>
        Assert.Throws<ArgumentException>(() => Fft.Forward(new double[48], new double[48]));
}
