using System.Numerics;
using Sculpt.Music;
using Sculpt.Spatial;
using Sculpt.Tutorial;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>Spatial encoding, loudness metering and the tutorial's demo player.</summary>
[Collection("Ghost hands")]
public class AudioTests
{
    const int Rate = 48000;

    static void Near(float[] expected, IEnumerable<float> actual) =>
        Assert.Equal(expected, actual.Select((v, i) => MathF.Abs(v - expected[i]) < 1e-5f ? expected[i] : v));

    [Fact]
    public void AmbisonicsEncodesADirectionIntoItsChannels()
    {
        float[] Gains(Vector3 dir) { var c = new float[Ambisonics.Channels]; Ambisonics.Encode(dir, 2, c); return c; }
        float w = 2 * Ambisonics.Norm, first = w * MathF.Sqrt(3);

        // First order, ACN 1-3: Y (left), Z (up), X (ahead); the app's axes are x right, y up, -z ahead.
        Near([w, first, 0, 0], Gains(new(-3, 0, 0))[..4]);
        Near([w, 0, first, 0], Gains(new(0, 0.5f, 0))[..4]);
        Near([w, 0, 0, first], Gains(new(0, 0, -1))[..4]);
        Near([w, 0, 0, -first], Gains(new(0, 0, 1))[..4]);
        // Orthonormal harmonics: the 2n+1 channels of order n carry (2n+1) times the W channel's power, any way it points.
        var rng = new Random(4);
        for (int k = 0; k < 5; k++)
        {
            var c = Gains(new((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f));
            for (int n = 0; n <= Ambisonics.Order; n++)
                Assert.Equal((2 * n + 1) * w * w, c[(n * n)..((n + 1) * (n + 1))].Sum(g => g * g), 4);
        }
    }

    [Fact]
    public void DistanceGainIsFlatNearThenInverseThenFadesToSilence()
    {
        Near([2, 2, 1, 0.5f, 1 / 3f, 0.26714f, 0, 0], new[] { 0.1f, 0.5f, 1, 2, 3, 3.2f, Ambisonics.SilentDistance, 10 }.Select(Ambisonics.DistanceGain));
        var sweep = Enumerable.Range(0, 400).Select(i => Ambisonics.DistanceGain(i * 0.01f)).ToArray();
        Assert.All(sweep.Zip(sweep.Skip(1)), p => Assert.InRange(p.First - p.Second, 0, 0.05));   // falls, never jumps
    }

    static float[] Sine(double hz, double dbfs, double sec)
    {
        double a = Math.Pow(10, dbfs / 20);
        return Enumerable.Range(0, (int)(sec * Rate)).Select(i => (float)(a * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();
    }

    static void Feed(LoudnessMeter m, float[][] x)
    {
        for (int at = 0; at < x[0].Length; at += 1000) m.Add(x, Math.Min(1000, x[0].Length - at), at);
    }

    [Theory]
    [InlineData(997, 0, false, -3.01)]       // BS.1770's own check: a full-scale 997 Hz sine in one channel
    [InlineData(1000, -20, false, -23.004)]  // K-weighting lifts 1 kHz by 0.698 dB, less the 0.691 dB offset
    [InlineData(1000, -20, true, -19.993)]   // both channels: 3 dB more
    public void ASteadySineReadsItsBs1770Loudness(double hz, double dbfs, bool both, double lufs)
    {
        var tone = Sine(hz, dbfs, 3);
        var meter = new LoudnessMeter(2);
        Feed(meter, [tone, both ? tone : new float[tone.Length]]);
        Assert.Equal(lufs, meter.Integrated(), 2);
    }

    [Fact]
    public void LoudnessGatesOutQuietPassagesAndNearSilence()
    {
        var meter = new LoudnessMeter(1);
        Feed(meter, [Sine(1000, -20, 2).Concat(Sine(1000, -40, 4)).ToArray()]);   // 20 LU down: under the relative gate
        // Left: the 17 loud 400 ms blocks and the 3 reaching into the quiet, at 3/4, 1/2 and 1/4 loud.
        double kept = (17 + 0.7525 + 0.505 + 0.2575) / 20;
        Assert.InRange(meter.Integrated(), -23.004 + 10 * Math.Log10(kept) - 0.01, -23.004 + 10 * Math.Log10(kept) + 0.01);

        var quiet = new LoudnessMeter(1);
        Feed(quiet, [Sine(1000, -75, 1)]);   // under the absolute gate of -70 LUFS
        Assert.Equal(double.NegativeInfinity, quiet.Integrated());
    }

    [Fact]
    public void ADemoPlaysToItsEndSpeakingFiringAndPosingTheHand()
    {
        Vec3 a = new(0, 0.1f, -0.3f), b = new(0.1f, 0.2f, -0.35f), c = new(-0.1f, 0.15f, -0.3f);
        var one = new DemoStep("timeline_01_intro", 0.5f);
        one.Right.AddRange([new(0, a, HandShape.Point), new(0.4f, b, HandShape.Pinched, Pinch: true)]);
        var two = new DemoStep("common_your_turn", 0.5f);
        two.Right.Add(new(0.5f, c, HandShape.Point));
        var fired = new List<float>();
        DemoPlayer? player = null;
        two.Events.Add((0.25f, () => fired.Add(player!.T)));
        var demo = new Demo { Steps = { one, two } };
        player = new DemoPlayer(demo);

        float Length(DemoStep s) => MathF.Max(s.Length, Narration.Seconds(s.Line!)) + Narration.Delay(s.Line!);
        float second = Length(one);
        Assert.Equal(second + Length(two), player.Total, 4);
        var frames = new List<(float T, GhostInput Hand, bool LeftTracked)>();
        for (int i = 0; i < 200 && player.Now != DemoPlayer.Phase.Done; i++)
        {
            player.Update(0.05f, true, Vec3.Zero);
            frames.Add((player.T, player.Right, player.Left.Tracked));
        }

        Assert.Equal(DemoPlayer.Phase.Done, player.Now);
        Assert.Equal(["timeline_01_intro", "common_your_turn"], player.Spoken);
        var at = Assert.Single(fired);
        Assert.InRange(at, second + 0.25f, second + 0.3f);
        Assert.False(player.Right.Tracked);
        Assert.Null(player.HandsAt());   // hidden once done
        Assert.DoesNotContain(frames, f => f.LeftTracked);   // no keys: no hand
        // Pinched from its pinching key until the step ends (its last key is held), and just pinched once.
        Assert.All(frames.SkipLast(1), f => Assert.Equal(f.T >= 0.4f && f.T < second, f.Hand.Pinched));
        Assert.Equal(0.4f, frames.Single(f => f.Hand.JustPinched).T, 0.05f);
        Assert.All(frames.Where(f => f.T >= 0.4f && f.T < second), f => Assert.True((f.Hand.PinchPt - b).Length < 1e-4f));
        Assert.All(frames.SkipLast(1).Where(f => f.T >= second + 0.5f), f => Assert.True((f.Hand.Tip - c).Length < 1e-4f));
    }
}
