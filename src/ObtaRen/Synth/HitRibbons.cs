/*
 * Turns one hit into an editable point layer that reproduces how that hit sounds when rendered.
 * Build renders the hit alone through Solo and Raw, measures a 1 ms loudness envelope with Level,
 * reduces it to a few knots with Simplify, and sets each knot's hue, saturation, pitch and
 * loudness from a snap/thump decay model. Calibrate then re-renders with the layer as the hit's
 * ribbon, bisects a hue shift against Centre's spectral centre and nudges loudness toward the
 * measured envelope. Level's 480-sample origin assumes Solo's 10 ms hit start at Raw's 48 kHz.
 */
using System.Numerics;
using ObtaRen.Analysis;
using ObtaRen.Model;

namespace ObtaRen.Synth;

/// <summary>Builds a hit's point layer from its rendered loudness envelope, then fits hue and loudness to the render.</summary>
public static class HitRibbons
{
    /// <summary>
    /// Depth below the envelope peak treated as silence: the tail is cut there, and Simplify and
    /// Calibrate ignore differences below it.
    /// </summary>
    public const double TailDb = 50;
    public const double ThumpMin = 0.2;
    public const int MaxPoints = 8;
    /// <summary>
    /// Envelope frames per second; Level's 48-sample hop at 48 kHz makes one frame per millisecond,
    /// so time t maps to frame round(t * 1000).
    /// </summary>
    private const double EnvRate = 1000;

    public static Layer Build(HitPoint hit, Sound sound)
    {
        // MIDI note to Hz with note 69 at 440 Hz, e.g. note 60 gives about 261.6 Hz; point pitches
        // are cents relative to this.
        double baseHz = 440 * Math.Pow(2, (sound.CaptureRootMidi - 69) / 12.0);
        double thump = hit.Thump > ThumpMin ? Math.Clamp(hit.Thump, 0, 1) : 0;
        double tauSnap = Math.Max(hit.DurationSec, 0.005) / 5;
        double tauThump = Math.Clamp(hit.ThumpDecaySec, 0.01, 1);
        // Snap and Tone split unit amplitude between a fast click and a slower thump; their ratio
        // at each knot sets saturation.
        double Snap(double t) => (1 - thump) * Math.Exp(-t / tauSnap);
        double Tone(double t) => thump * Math.Exp(-t / tauThump);
        // Pitch-glide time constant: half the thump decay, never below 8 ms.
        double glide = Math.Max(0.008, tauThump * 0.5);

        double[] env = Envelope(hit, sound, out double peakDb, out var burst);
        // Walks back to the last frame within TailDb of the peak, stopping at index 2, then keeps
        // one frame past it.
        int end = env.Length - 1;
        while (end > 2 && env[end] < peakDb - TailDb) end--;
        end = Math.Min(env.Length - 1, end + 1);
        List<int> knots = Simplify(env, end, peakDb, 1.5, MaxPoints);
        if (thump > 0)
        {
            // Adds knots at 0.5 and 1.5 glide constants so the pitch sweep is sampled, e.g. glide
            // 0.02 s gives frames 10 and 30; each is skipped outside (0, end), within 2 frames of
            // a knot, or once 10 knots exist, so MaxPoints can be exceeded.
            foreach (double s in new[] { 0.5 * glide, 1.5 * glide })
            {
                int i = (int)Math.Round(s * EnvRate);
                if (i > 0 && i < end && knots.Count < 10 && !knots.Any(k => Math.Abs(k - i) < 3))
                    knots.Add(i);
            }
        }
        knots.Sort();
        List<double> times = knots.Select(i => i / EnvRate).ToList();

        // Captured textures get no tilt.
        double tilt = hit.Texture == "captured" ? 0 : Textures.Get(hit.Texture).TiltOffset;
        // Buzz raises and tilt lowers the thump hue, e.g. buzz 0.5 with tilt 0 gives (1.5 - 1) /
        // 1.5 ≈ 0.333.
        double thumpHue = Math.Clamp((3 * hit.ThumpBuzz - 1 - tilt) / 1.5, 0, 1);
        // Also capped on a log scale by the higher glide frequency: 500 Hz gives 1, 300 Hz about
        // 0.87.
        thumpHue = Math.Min(thumpHue,
            Math.Clamp(Math.Log(32 * Math.Max(hit.ThumpStartHz, hit.ThumpEndHz) / 300) / Math.Log(160.0 / 3), 0, 1));
        double startHz = hit.ThumpStartHz;
        double endHz = hit.ThumpEndHz;

        var layer = new Layer
        {
            Name = "hit",
            Type = thump > 0 ? Articulation.Thump : Articulation.Snap,
            AutoTexture = hit.AutoTexture
        };
        foreach (double t in times)
        {
            double snap = Snap(t);
            double tone = Tone(t);
            // Saturation is the thump's share of squared amplitude, 0 for pure snap and near 1
            // once the snap has died; 1e-12 prevents division by zero.
            double sat = thump > 0 ? tone * tone / (snap * snap + tone * tone + 1e-12) : 0;
            // Frequency glides exponentially from ThumpStartHz toward ThumpEndHz; start and end
            // both at baseHz give 0 cents.
            double cents = thump > 0 ? 1200 * Math.Log2((endHz + (startHz - endHz) * Math.Exp(-t / glide)) / baseHz) : 0;
            // Loudness is the hit's level plus the envelope's drop from peak at that millisecond;
            // hue blends brightness toward thumpHue by saturation, and the shape shrinks by the
            // same share.
            layer.Points.Add(new Point
            {
                Time = Math.Round(t, 4),
                LoudnessDb = Math.Round(hit.LoudnessDb + (t == 0 ? 0 : env[(int)Math.Round(t * EnvRate)] - peakDb), 1),
                PitchCents = Math.Round(cents),
                Hue = Math.Round(Math.Clamp((1 - sat) * hit.Brightness + sat * thumpHue, 0, 1), 3),
                Saturation = Math.Round(sat, 3),
                Value = hit.Value,
                Texture = hit.Texture,
                Shape = hit.Shape?.Select(v => Math.Round(v * (1 - sat), 1)).ToArray(),
                Type = layer.Type,
            });
        }
        Calibrate(layer, hit, sound, env, peakDb, burst);
        return layer;
    }

    /// <summary>The hit's loudness per millisecond, held at its peak up to the peak.</summary>
    private static double[] Envelope(HitPoint hit, Sound sound, out double peakDb, out (float[] Samples, double Offset) burst)
    {
        burst = Solo(hit, sound, null);
        double[] env = Level(burst, Window(hit), out peakDb);
        // IndexOf matches exactly because peakDb is one of env's values; earlier frames are raised
        // to the peak so the attack reads as a hold.
        int peakAt = Array.IndexOf(env, peakDb);
        for (int i = 0; i < peakAt; i++) env[i] = peakDb;
        return env;
    }

    /// <summary>Renders the hit alone, 10 ms into an otherwise silent sound, optionally with a ribbon at full value.</summary>
    private static (float[] Samples, double Offset) Solo(HitPoint hit, Sound sound, Layer ribbon, double? seconds = null)
    {
        // Keeps only the capture root, character and resonances, with no fades, so the burst is
        // the hit alone.
        var solo = new Sound
        {
            RootMidi = sound.CaptureRootMidi,
            CaptureRootMidi = sound.CaptureRootMidi,
            Character = sound.Character,
            Resonances = sound.Resonances,
            DurationSec = 0.01,
            FadeInSec = 0,
            FadeOutSec = 0
        };
        var h = hit.Clone();
        h.Ribbon = ribbon?.Clone();
        if (h.Ribbon != null)
            foreach (var p in h.Ribbon.Points) p.Value = 1;
        // Hit and ribbon run at full value so measurements don't depend on the hit's own value.
        h.Time = 0.01;
        h.Value = 1;
        solo.Hits.Add(h);

        // Ribbon's last point plus 50 ms; else 1.6 s for captured; else the longer of duration
        // plus 0.2 s and seven thump decays, plus 50 ms, capped at 1.6 s. Duration 0.1 s and decay
        // 0.05 s give max(0.3, 0.35) + 0.05 = 0.4 s.
        double length = h.Ribbon?.Points is { Count: > 0 } points
            ? points[^1].Time + 0.05
            : hit.Texture == "captured"
                ? 1.6
                : Math.Min(1.6, Math.Max(hit.DurationSec + ThumpMin, 7 * hit.ThumpDecaySec) + 0.05);
        // Adds the 10 ms lead-in; an explicit length overrides the computed one.
        return (Raw(solo, 0.01 + (seconds ?? length)), 0);
    }

    /// <summary>
    /// Renders at 48 kHz in 4096-sample blocks, shortening the last block to fit.
    /// </summary>
    public static float[] Raw(Sound sound, double seconds)
    {
        var stream = new SynthStream(48000);
        stream.SetSound(sound);
        var output = new float[(int)(seconds * 48000)];
        var block = new double[4096];
        for (int done = 0; done < output.Length; done += block.Length)
        {
            int n = Math.Min(block.Length, output.Length - done);
            stream.Render(block, n);
            for (int i = 0; i < n; i++) output[done + i] = (float)block[i];
        }
        return output;
    }

    /// <summary>Level window in samples: long enough to span at least one period of the thump's lowest pitch.</summary>
    private static int Window(HitPoint hit) =>
        hit.Thump > ThumpMin
            ? Math.Max(240, (int)(144000.0 / Math.Max(30, Math.Min(hit.ThumpStartHz, hit.ThumpEndHz))))
            : 240;

    /// <summary>
    /// RMS dB of windows centred every 48 samples from the hit's onset; windows past either end
    /// average only samples present, and silence floors at -140 dB.
    /// </summary>
    private static double[] Level((float[] Samples, double Offset) burst, int win, out double peakDb)
    {
        float[] x = burst.Samples;
        int origin = 480 - (int)Math.Round(burst.Offset * 48000);
        const int hop = 48;
        int frames = Math.Max(1, (x.Length - origin) / hop);
        var env = new double[frames];
        peakDb = -200;
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            int count = 0;
            for (int i = origin + f * hop - win / 2; i < origin + f * hop + win / 2; i++)
            {
                if (i >= 0 && i < x.Length)
                {
                    sum += x[i] * x[i];
                    count++;
                }
            }
            env[f] = 10 * Math.Log10(sum / Math.Max(1, count) + 1e-14);
            peakDb = Math.Max(peakDb, env[f]);
        }
        return env;
    }

    /// <summary>Shifts the hues until the ribbon's spectral centre matches the burst's, then nudges loudness toward the
    /// target envelope.</summary>
    private static void Calibrate(Layer layer, HitPoint hit, Sound sound, double[] target, double targetPeak,
        (float[] Samples, double Offset) burst)
    {
        // Centre 0 means no power in band, which skips hue fitting.
        double centre = Centre(burst, 0, 0.05);
        // Shifts apply to these original hues, so bisection steps replace rather than accumulate.
        double[] hues = layer.Points.Select(p => p.Hue).ToArray();
        void Offset(double shift)
        {
            for (int i = 0; i < hues.Length; i++)
                layer.Points[i].Hue = Math.Round(Math.Clamp(hues[i] + shift, 0, 1), 3);
        }

        if (centre > 0)
        {
            // Bisects a shift in [-1, 1], assuming more shift raises the centre; seven 60 ms
            // renders narrow it to 2/128 ≈ 0.016 and the midpoint is kept.
            double lo = -1, hi = 1;
            for (int step = 0; step < 7; step++)
            {
                double mid = (lo + hi) / 2;
                Offset(mid);
                if (Centre(Solo(hit, sound, layer, 0.06), 0, 0.05) < centre) lo = mid;
                else hi = mid;
            }
            Offset((lo + hi) / 2);
        }

        int win = Window(hit);
        // Two passes, each re-rendering and moving points 80% toward the target level, at most 6
        // dB, only where the target is above the tail floor.
        for (int pass = 0; pass < 2; pass++)
        {
            double[] level = Level(Solo(hit, sound, layer), win, out _);
            foreach (var p in layer.Points)
            {
                int i = Math.Clamp((int)Math.Round(p.Time * EnvRate), 0, Math.Min(level.Length, target.Length) - 1);
                double diff = Math.Clamp(target[i] - level[i], -6, 6);
                if (target[i] > targetPeak - TailDb)
                    p.LoudnessDb = Math.Round(p.LoudnessDb + 0.8 * diff, 1);
            }
        }
    }

    /// <summary>Power-weighted geometric mean frequency (60 Hz to 12 kHz) of a Hann-windowed stretch of the render.</summary>
    public static double Centre((float[] Samples, double Offset) burst, double t, double len)
    {
        const int size = 4096;
        int origin = (int)((0.01 + t - burst.Offset) * 48000);
        var re = new double[size];
        var im = new double[size];
        // A 50 ms stretch is 2400 samples, Hann-windowed then zero-padded to 4096.
        int n = Math.Min((int)(len * 48000), size);
        for (int i = 0; i < n; i++)
        {
            int s = origin + i;
            re[i] = s >= 0 && s < burst.Samples.Length
                ? burst.Samples[s] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n))
                : 0;
        }
        Fft.Forward(re, im);
        double weighted = 0, total = 0;
        // Bins are 48000/4096 ≈ 11.7 Hz apart; averaging log2 frequency by power and converting
        // back gives about 1 kHz for a lone 1 kHz tone.
        for (int k = 1; k < size / 2; k++)
        {
            double hz = k * 48000.0 / size;
            if (hz < 60 || hz > 12000) continue;
            double power = re[k] * re[k] + im[k] * im[k];
            weighted += power * Math.Log2(hz);
            total += power;
        }
        return total > 0 ? Math.Pow(2, weighted / total) : 0;
    }

    /// <summary>Picks envelope indices by repeatedly adding the point that deviates most from the straight-line fit.</summary>
    private static List<int> Simplify(double[] env, int end, double peakDb, double tolDb, int max)
    {
        var knots = new List<int> { 0, end };
        // Plateau is the last frame within 0.5 dB of peak; Envelope's hold lets the walk pass the
        // attack, and it becomes a knot beyond frame 1.
        int plateau = 0;
        while (plateau + 1 < end && env[plateau + 1] > peakDb - 0.5) plateau++;
        if (plateau > 1) knots.Add(plateau);
        // Each round adds the frame farthest from the line between its neighbouring knots,
        // stopping at max knots or when no error exceeds tolDb.
        while (knots.Count < max)
        {
            knots.Sort();
            double worst = tolDb;
            int at = -1;
            for (int k = 0; k + 1 < knots.Count; k++)
            {
                int a = knots[k];
                int b = knots[k + 1];
                for (int i = a + 1; i < b; i++)
                {
                    double line = env[a] + (env[b] - env[a]) * (i - a) / (b - a);
                    // Flooring both at the tail level makes differences below peak - TailDb count
                    // as zero.
                    double err = Math.Abs(Math.Max(env[i], peakDb - TailDb) - Math.Max(line, peakDb - TailDb));
                    if (err > worst)
                    {
                        worst = err;
                        at = i;
                    }
                }
            }
            if (at < 0) break;
            knots.Add(at);
        }
        knots.Sort();
        return knots;
    }
}
