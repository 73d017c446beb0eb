using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Audio;
using ObtaRen.Model;
using ObtaRen.Synth;

namespace ObtaRen.Analysis;

/// <summary>
/// Re-picks each layer's texture by ear. For every homogeneous run of points,
/// the current texture and each candidate are rendered on short windows through
/// the run and measured against the original audio. A candidate replaces the
/// current pick only when it is closer by a clear margin on both the per-frame
/// and the whole-window measure. Every point of the run takes the winner, and
/// AutoTexture with it.
/// </summary>
public static class EarPick
{
    /// <summary>
    /// Each measured window is 0.15 s, which is 15 frames of 10 ms. A part up to three windows long
    /// (0.45 s) is measured as one window over its whole span.
    /// </summary>
    public const double WindowSec = 0.15;

    /// <summary>
    /// The smallest part the re-pick may leave.
    /// </summary>
    public const double MinPartSec = 0.08;

    /// <summary>
    /// How far a point's hue may drift from the running mean of its part before
    /// the part is split.
    /// </summary>
    public const double HueJump = 0.2;

    /// <summary>
    /// What a candidate must beat the current pick by, in dB, on both the frames
    /// distance and the overall distance.
    /// </summary>
    public const double KeepMarginDb = 1.0;

    /// <summary>
    /// How much is rendered before a window, so the window does not start cold.
    /// </summary>
    private const double PreRollSec = 0.15;

    /// <summary>The rate the ear listens at when the source is at least this fast.</summary>
    private const int HiRate = 32000;

    /// <summary>
    /// These weights scale the flatness gap and the level gap against the band-shape distance,
    /// which has weight 1. OverallWeight scales the whole-window spectrum distance against the
    /// per-frame score.
    /// </summary>
    private const double FlatWeight = 0.5;
    private const double LevelWeight = 0.5;
    private const double OverallWeight = 1.0;

    /// <summary>
    /// If set, this receives one line per candidate per part, giving the combined score and both of
    /// its parts.
    /// </summary>
    public static Action<string>? Log;

    static readonly string[] Tonal = ["woody", "glassy", "reedy", "airy", "synthetic", "none", "metallic"];

    /// <summary>
    /// Voice candidates: the tonal set without glassy and metallic.
    /// </summary>
    static readonly string[] TonalVoice = ["woody", "reedy", "airy", "synthetic", "none"];

    /// <summary>
    /// The candidate set when most of the run is noise.
    /// </summary>
    static readonly string[] Noisy = ["airy", "none"];

    /// <summary>
    /// Re-picks the texture of every run in every layer and reports each run's
    /// previous and chosen texture with their distances in dB.
    /// </summary>
    public static List<Part> Choose(Sound sound, FrameAnalysis analysis, bool voice = false, float[]? source = null, int sourceRate = 0)
    {
        var parts = new List<Part>();
        // With no frames, no samples or no bands there is nothing to measure against, so no part
        // is reported and no texture changes.
        if (analysis.Count == 0 || analysis.Samples.Length == 0 || analysis.BandDb.Length == 0) { return parts; }

        // The ear is built once and shared by every layer, part and candidate, so all distances
        // are measured at the same rate and bands.
        var ear = Ear.For(analysis, source, sourceRate);

        // Runs far below the loudest part of the analysis keep their verdict.
        var top = analysis.LoudnessDb.DefaultIfEmpty(-100).Max();

        for (int li = 0; li < sound.Layers.Count; li++)
        {
            var layer = sound.Layers[li];
            // Captured layers keep their texture. A layer needs at least two points because Split
            // reads the first point.
            if (layer.AutoTexture == "captured" || layer.Points.Count < 2) { continue; }
            foreach (var (i0, i1) in Split(layer.Points))
            {
                var slice = layer.Points.GetRange(i0, i1 - i0 + 1);
                var loudest = slice.MaxBy(p => p.LoudnessDb)!;
                // The loudest point must be within 40 dB of the analysis peak. The same floor (top
                // - 40) zeroes frame weights in Target.
                if (loudest.LoudnessDb < top - 40) { continue; }   // silence: the windowed verdict stands
                var was = slice[0].Texture;
                var wins = Windows(slice, loudest.Time, analysis.DurationSec);
                // Fewer than three whole frames across all windows are too few to compare, so the
                // part keeps its texture.
                if (wins.Sum(w => w.Frames) < 3) { continue; }
                var (measured, weight) = Target(analysis, ear, wins, top);
                // When more than half of the points are Noise, only airy and none are tried. An
                // even split uses the tonal set.
                var candidates = slice.Count(p => p.Type == Articulation.Noise) * 2 > slice.Count
                    ? Noisy
                    : voice ? TonalVoice : Tonal;
                var ranked = new List<(string Tex, double Target, double Overall)>();
                // The current texture is always scored, even when it is not in the candidate set.
                // This guarantees that atWas exists and the filtered set below is never empty.
                foreach (var tex in candidates.Append(was).Distinct())
                {
                    // The return value is not used. The two parts of the score are read back from
                    // the static fields that Distance sets, so each call must be read before the
                    // next one.
                    Distance(sound, ear, li, i0, i1, tex, wins, measured, weight);
                    Log?.Invoke($"  L{li} {slice[0].Time:F2} {tex,-9} {lastFrames + OverallWeight * lastOverall,5:F1}  (frames {lastFrames:F1}, overall {lastOverall:F1})");
                    ranked.Add((tex, lastFrames, lastOverall));
                }
                var atWas = ranked.First(c => c.Tex == was);
                // A candidate other than the current pick must clear the margin
                // on both distances.
                var pick = ranked.Where(c => c.Tex == was || (c.Target <= atWas.Target - KeepMarginDb && c.Overall <= atWas.Overall - KeepMarginDb))
                    .MinBy(c => c.Target + OverallWeight * c.Overall);
                var chosen = pick.Tex;
                var wasDb = atWas.Target + OverallWeight * atWas.Overall;
                var chosenDb = pick.Target + OverallWeight * pick.Overall;
                // Every point of the run takes the winner's texture.
                for (int i = i0; i <= i1; i++)
                {
                    layer.Points[i].Texture = chosen;
                    // AutoTexture is overwritten together with Texture, so the re-pick becomes the
                    // new automatic verdict.
                    layer.Points[i].AutoTexture = chosen;
                }
                parts.Add(new Part(li, slice[0].Time, slice[^1].Time, was, chosen, wasDb, chosenDb));
            }
            // The layer's verdict follows its loudest point. If that point has no AutoTexture, the
            // old verdict is kept.
            layer.AutoTexture = layer.Points.MaxBy(p => p.LoudnessDb)!.AutoTexture ?? layer.AutoTexture;
        }
        return parts;
    }

    /// <summary>
    /// The run's parts: a new part starts where the articulation type changes or
    /// the hue drifts from the part's running mean, once the part is long enough.
    /// </summary>
    public static List<(int I0, int I1)> Split(List<Point> pts)
    {
        var parts = new List<(int, int)>();
        int s = 0;
        // The hue is kept as a running sum, and hue / n is the part's mean. The sum restarts with
        // the first point of each new part.
        double hue = pts[0].Hue;
        int n = 1;
        for (int i = 1; i < pts.Count; i++)
        {
            // A change of type or hue only splits once the current part spans at least MinPartSec.
            // Before that, a point that differs is absorbed into the part and shifts its mean.
            if ((pts[i].Type != pts[i - 1].Type || Math.Abs(pts[i].Hue - hue / n) > HueJump) && pts[i].Time - pts[s].Time >= MinPartSec)
            {
                parts.Add((s, i - 1));
                s = i;
                hue = 0;
                n = 0;
            }
            hue += pts[i].Hue;
            n++;
        }
        parts.Add((s, pts.Count - 1));
        // A sliver too short to judge is not a part — merge it back.
        if (parts.Count > 1 && pts[parts[^1].Item2].Time - pts[parts[^1].Item1].Time < MinPartSec)
        {
            var last = parts[^1];
            parts.RemoveAt(parts.Count - 1);
            // The last part starts right after the previous one ends, so extending the previous
            // end keeps the ranges contiguous.
            parts[^1] = (parts[^1].Item1, last.Item2);
        }
        return parts;
    }

    /// <summary>
    /// Windows the part is measured on: a short part is one window over its
    /// whole span; a longer one gets windows around its loudest point, its
    /// middle and three quarters in, kept inside the part and apart from each other.
    /// </summary>
    static List<Win> Windows(List<Point> pts, double loudestSec, double duration)
    {
        // Points past the end of the analysis are ignored, so the windows never ask for frames the
        // analysis lacks.
        double t0 = pts[0].Time, t1 = Math.Min(pts[^1].Time, duration);
        if (t1 - t0 <= WindowSec * 3)
        {
            return [Span(t0, t1)];
        }
        var wins = new List<Win>();
        foreach (var anchor in new[] { loudestSec, t0 + 0.50 * (t1 - t0), t0 + 0.75 * (t1 - t0) })
        {
            // The window is centred on the anchor but clamped so it stays within the part. This is
            // safe because the part is longer than three windows here.
            double start = Math.Clamp(anchor - WindowSec / 2, t0, t1 - WindowSec);
            // FirstFrame / 100 is the window start in seconds, rounded up to a frame. A window
            // starting within 0.15 s of a kept one is dropped, so windows never overlap and there
            // may be fewer than three.
            if (wins.All(w => Math.Abs(w.FirstFrame / 100.0 - start) >= WindowSec))
            {
                wins.Add(Span(start, start + WindowSec));
            }
        }
        return wins;
    }

    /// <summary>The 10ms frames that lie wholly within a span of seconds.</summary>
    static Win Span(double s0, double s1)
    {
        // Example: a span from 0.153 s to 0.303 s gives frames 16 through 30, which is 15 frames.
        // A span shorter than one frame gives a count of 0, never a negative count.
        int first = (int)Math.Ceiling(s0 * 100.0);
        int last = (int)Math.Floor(s1 * 100.0);
        return new Win(first, Math.Max(0, last - first + 1));
    }

    /// <summary>
    /// Measures frames of a signal: a Hann-windowed FFT per frame, pooled into the
    /// ear's bands, giving the band shape, band power, spectral flatness and level.
    /// </summary>
    static Frames Measure(Ear ear, float[] x, int firstCentre, int count)
    {
        int rate = ear.Rate;
        int hop = ear.Hop;
        int win = ear.Win;
        double[] edges = ear.Edges;
        int nb = edges.Length - 1;
        var hann = new double[win];
        for (int k = 0; k < win; k++)
        {
            // This is the symmetric Hann window, which is zero at both ends. It is rebuilt on
            // every call; its length follows ear.Win, and Fft requires that to be a power of two.
            hann[k] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * k / (win - 1));
        }
        var re = new double[win];
        var im = new double[win];
        var frames = new Frames
        {
            Shape = new double[count][],
            Power = new double[count][],
            Flat = new double[count],
            Level = new double[count],
        };
        for (int f = 0; f < count; f++)
        {
            int centre = firstCentre + f * hop;
            for (int t = 0; t < win; t++)
            {
                // Frame f is centred on sample firstCentre + f * hop. Samples outside the signal
                // read as zero, so frames near either end are padded rather than shifted.
                int idx = centre - win / 2 + t;
                re[t] = (idx >= 0 && idx < x.Length ? x[idx] : 0.0) * hann[t];
                im[t] = 0;
            }
            Fft.Forward(re, im);
            var band = new double[nb];
            var cnt = new int[nb];
            double logSum = 0, linSum = 0, total = 0;
            int inBand = 0;
            // DC and the Nyquist bin are skipped. Total level counts every other bin, but flatness
            // and bands only count bins between the first and last band edge.
            for (int bin = 1; bin < win / 2; bin++)
            {
                double hz = (double)bin * rate / win;
                // The tiny floor keeps Math.Log and Log10 finite on exactly silent bins.
                double power = re[bin] * re[bin] + im[bin] * im[bin] + 1e-14;
                total += power;
                if (hz < edges[0] || hz >= edges[^1]) { continue; }
                int j = 0;
                while (j < nb - 1 && hz >= edges[j + 1]) { j++; }
                band[j] += power;
                cnt[j]++;
                logSum += Math.Log(power);
                linSum += power;
                inBand++;
            }
            var bandDb = new double[nb];
            for (int j = 0; j < nb; j++)
            {
                // The power is averaged per bin, so wide high bands do not outweigh narrow low
                // ones. A band with no bins divides by 1 and lands at the floor.
                bandDb[j] = 10 * Math.Log10(band[j] / Math.Max(1, cnt[j]) + 1e-14);
            }
            frames.Shape[f] = Shape(bandDb);
            frames.Power[f] = band.Select((v, j) => v / Math.Max(1, cnt[j])).ToArray();
            // Flatness is the ratio of geometric to arithmetic mean of the in-band bin powers, in
            // dB. It is always ≤ 0, and 0 means perfectly flat noise.
            frames.Flat[f] = inBand > 0 ? 10 * Math.Log10(Math.Exp(logSum / inBand) / (linSum / inBand)) : 0.0;
            frames.Level[f] = 10 * Math.Log10(total + 1e-14);
        }
        return frames;
    }

    /// <summary>
    /// The original audio measured on the windows, and each frame's weight: how
    /// far its loudness sits above the silence floor, over a 20dB ramp.
    /// </summary>
    static (Frames, double[]) Target(FrameAnalysis a, Ear ear, List<Win> ws, double top)
    {
        // Window frame k is centred on sample k * Hop of the ear signal, which matches the 10 ms
        // frame grid of the analysis.
        var measured = Join(ws.Select(w => Measure(ear, ear.Samples, w.FirstFrame * ear.Hop, w.Frames)));
        var weight = ws.SelectMany(w => Enumerable.Range(w.FirstFrame, w.Frames))
            .Select(fr => Math.Clamp((a.LoudnessDb[Math.Min(fr, a.Count - 1)] - (top - 40)) / 20, 0, 1))
            .ToArray();
        return (measured, weight);
    }

    /// <summary>Concatenates the frames of several windows.</summary>
    static Frames Join(IEnumerable<Frames> parts)
    {
        var ps = parts.ToList();
        return new Frames
        {
            Shape = ps.SelectMany(p => p.Shape).ToArray(),
            Power = ps.SelectMany(p => p.Power).ToArray(),
            Flat = ps.SelectMany(p => p.Flat).ToArray(),
            Level = ps.SelectMany(p => p.Level).ToArray(),
        };
    }

    /// <summary>One frame's band shape relative to its loudest band, floored 50dB below it.</summary>
    static double[] Shape(double[] bandDb)
    {
        double max = bandDb.Max();
        // Example: with the loudest band at -10 dB, a band at -75 becomes -50 and a band at -30
        // becomes -20. The values lie in [-50, 0].
        return bandDb.Select(v => Math.Max(v, max - 50) - max).ToArray();
    }

    /// <summary>
    /// How unlike the original the run sounds under the candidate, in dB: per
    /// weighted frame, the RMS band-shape distance, the flatness gap and the
    /// level gap with the mean level offset aligned out; plus the overall
    /// spectrum distance over all windows.
    /// </summary>
    static double Distance(Sound sound, Ear ear, int li, int i0, int i1, string tex, List<Win> ws, Frames target, double[] weight)
    {
        // Each candidate is rendered from its own clone, so the sound being re-picked is not
        // changed until a winner is chosen.
        var test = sound.Clone();
        for (int i = i0; i <= i1; i++) { test.Layers[li].Points[i].Texture = tex; }
        var heard = Join(ws.Select(w => Hear(test, ear, w)));

        int nf = target.Level.Length;
        double wSum = 0, levelOff = 0, targetLevel = 0;
        for (int f = 0; f < nf; f++)
        {
            double w = weight[f];
            wSum += w;
            levelOff += w * heard.Level[f];
            targetLevel += w * target.Level[f];
        }
        if (wSum <= 0) { return double.MaxValue; }   // no weighted window: nothing to judge
        // Weighted mean levels are subtracted from each side before comparing, so a candidate is
        // not penalised for a constant gain difference, only for how its level moves over time.
        levelOff /= wSum; targetLevel /= wSum;
        double score = 0;
        for (int f = 0; f < nf; f++)
        {
            double w = weight[f];
            if (w <= 0) { continue; }
            double shapeSq = 0;
            for (int j = 0; j < heard.Shape[f].Length; j++)
            {
                double d = heard.Shape[f][j] - target.Shape[f][j];
                shapeSq += d * d;
            }
            double shapeDb = Math.Sqrt(shapeSq / heard.Shape[f].Length);
            // Flatness below -20 dB counts as -20, so very tonal frames differ by at most that
            // floor and not by noise-level detail.
            double flatGap = Math.Abs(Math.Max(heard.Flat[f], -20) - Math.Max(target.Flat[f], -20));
            double levelDb = Math.Abs(heard.Level[f] - levelOff - (target.Level[f] - targetLevel));
            score += w * (shapeDb + FlatWeight * flatGap + LevelWeight * levelDb);
        }
        lastFrames = score / wSum;
        lastOverall = Overall(heard, target);
        return lastFrames + OverallWeight * lastOverall;
    }

    static double lastFrames, lastOverall;

    /// <summary>
    /// RMS distance between the mean band power spectra of both measurements,
    /// in dB, each relative to its loudest band and floored 60dB below it.
    /// </summary>
    static double Overall(Frames r, Frames t)
    {
        int nb = t.Power[0].Length;
        double[] Avg(Frames f)
        {
            var pool = new double[nb];
            foreach (var row in f.Power)
            {
                for (int j = 0; j < nb; j++) { pool[j] += row[j]; }
            }
            var db = pool.Select(v => 10 * Math.Log10(v + 1e-14)).ToArray();
            double max = db.Max();
            // Bands more than 60 dB below the peak are floored there, so near-empty bands do not
            // dominate the RMS.
            return db.Select(v => Math.Max(v, max - 60) - max).ToArray();
        }
        var hr = Avg(r);
        var ht = Avg(t);
        double d = 0;
        for (int j = 0; j < nb; j++) { d += (hr[j] - ht[j]) * (hr[j] - ht[j]); }
        return Math.Sqrt(d / nb);
    }

    /// <summary>
    /// What a sound sounds like on the window: rendered from shortly before it,
    /// measured where the window is.
    /// </summary>
    static Frames Hear(Sound sound, Ear ear, Win w)
    {
        int rate = ear.Rate;
        double ws = w.FirstFrame / 100.0;
        // Rendering starts up to 0.15 s early, or at 0 when the window starts sooner. Lead is the
        // number of samples rendered before the window begins.
        double preroll = Math.Max(0, ws - PreRollSec);
        int lead = (int)Math.Round((ws - preroll) * rate);
        // An extra Win samples are rendered beyond the window's frames, so every frame centre has
        // samples on both sides.
        int total = lead + w.Frames * ear.Hop + ear.Win;

        var rendered = new float[total];
        var stream = new SynthStream(rate);
        stream.SetSound(sound);
        stream.Seek(preroll);
        var buf = new double[4096];
        for (int n = 0; n < total;)
        {
            int k = Math.Min(buf.Length, total - n);
            stream.Render(buf, k);
            for (int j = 0; j < k; j++) { rendered[n + j] = (float)buf[j]; }
            // Advancing by the full buffer length only overshoots on the last chunk, and that ends
            // the loop.
            n += buf.Length;
        }
        return Measure(ear, rendered, lead, w.Frames);
    }

    public sealed record Part(int Layer, double StartSec, double EndSec, string Was, string Chosen, double WasDb, double ChosenDb);

    /// <summary>One measured window, in 10ms frames.</summary>
    readonly record struct Win(int FirstFrame, int Frames);

    sealed class Frames
    {
        public double[][] Shape = [], Power = [];
        public double[] Flat = [], Level = [];
    }

    /// <summary>
    /// The signal the candidates are compared against, with the rate, hop,
    /// FFT size and third-octave band edges it is measured at.
    /// </summary>
    sealed class Ear
    {
        /// <summary>
        /// At 16 kHz, Hop is 160 and Win is 1024. At 32 kHz, Hop is 320 and Win is 2048. Both give
        /// 10 ms frames and power-of-two FFTs.
        /// </summary>
        public int Rate, Hop, Win;
        public float[] Samples = [];
        public double[] Edges = [];

        /// <summary>
        /// The source resampled to 32kHz when it is at least that fast; otherwise
        /// the analysis's own 16kHz samples. Bands are third octaves from 50Hz up
        /// to 40% of the rate.
        /// </summary>
        public static Ear For(FrameAnalysis a, float[]? source, int sourceRate)
        {
            // Any source slower than 32 kHz falls back to the analysis samples, which the rate
            // here takes to be 16 kHz.
            bool over = source != null && source.Length > 0 && sourceRate >= HiRate;
            int rate = over ? HiRate : Analyzer.SampleRate;
            float[] s = over ? Resampler.Resample(source!, sourceRate, rate, 16) : a.Samples;
            int bands = 0;
            // Example: at 16 kHz the limit is 6401 Hz, giving 21 third-octave bands from 50 Hz to
            // 6400 Hz. At 32 kHz there are 24 bands up to 12800 Hz. The +1 keeps the exact 2^7
            // edge despite rounding.
            while (50 * Math.Pow(2, (bands + 1) / 3.0) <= 0.4 * rate + 1) { bands++; }
            return new Ear { Rate = rate, Hop = rate / 100, Win = 1024 * rate / Analyzer.SampleRate, Samples = s, Edges = Enumerable.Range(0, bands + 1).Select(k => 50 * Math.Pow(2, k / 3.0)).ToArray() };
        }
    }
}
