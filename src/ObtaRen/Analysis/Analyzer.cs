/*
 * Turns a 16 kHz recording into per-frame features and fits parameters for a few sound models.
 * Analyze walks frames 10 ms apart and takes level, centroid and seven band levels from one
 * windowed FFT per frame. It also gathers YIN pitch candidates from two signal paths, merges and
 * re-costs them, and hands them to TrackPitch, whose pitch and periodicity then feed
 * FindResonances. MeasureThump and StretchResonances are separate entry points, each working on
 * its own slice of samples. The scratch buffers in Analyze are shared by every frame, so frames
 * are processed strictly one after another.
 */
using ObtaRen.Model;
using ObtaRen.Synth;

namespace ObtaRen.Analysis;

/// <summary>
/// Per-frame acoustic analysis of a 16 kHz recording. One frame every 10 ms
/// (hop 160), each frame's analysis window centred on the frame.
///
/// Pitch detection runs on an ENVELOPE-FLATTENED copy of the signal (divide by a
/// 10 ms RMS envelope, with a floor) and on a low-passed copy of it, so the YIN
/// minima do not depend on the level. Loudness, band levels, centroid and
/// resonances are measured on the RAW signal.
/// </summary>
public static class Analyzer {
    // ---------------------------------------------------------------------
    // Constants
    // ---------------------------------------------------------------------

    public const int SampleRate = 16000;
    /// <summary>
    /// Frame spacing in samples: 160 at 16 kHz is 10 ms.
    /// </summary>
    private const int Hop = 160;
    /// <summary>
    /// 512 samples give a 31.25 Hz FFT bin spacing, used by the loudness, centroid and band
    /// measurements.
    /// </summary>
    private const int RmsWin = 512;      // hann analysis window
    /// <summary>
    /// Also the largest YIN lag, so the lowest pitch YIN can report is 16000 / 400 = 40 Hz,
    /// matching MinF0.
    /// </summary>
    private const int YinWin = 400;      // 25 ms at 16 kHz
    public const double MinF0 = 40.0, MaxF0 = 3000.0;
    private const double LowPassHz = 1200.0, LowPassMaxF0 = 500.0;
    /// <summary>
    /// Public copy of the private hop, for callers that map frame indices to time.
    /// </summary>
    public const int FrameHop = 160;
    /// <summary>
    /// Seven bands, one fewer than the edge list.
    /// </summary>
    public static int Bands => BandEdges.Length - 1;

    /// <summary>Scale applied to the fitted thump harmonic weight.</summary>
    public const double ThumpBuzzScale = 0.85;
    /// <summary>
    /// The low-band share maps to a 0..1 buzz factor from 0.2 up to 0.2 + 0.5 = 0.7.
    /// </summary>
    public const double ThumpLowShareFrom = 0.2, ThumpLowShareSpan = 0.5;
    /// <summary>
    /// BandOf only compares against the inner edges, so the first and last values never change
    /// which band a bin falls in.
    /// </summary>
    public static readonly double[] BandEdges = { 0, 177, 354, 707, 1414, 2828, 5657, 8000 }; // log2-centred
    public static readonly double[] BandCentres = { 125, 250, 500, 1000, 2000, 4000, 6730 };

    // Pitch candidate heuristics: penalty for subharmonics of a comparably good candidate.
    public static double SubharmonicCost = 0.25, SubharmonicMargin = 0.06;

    public const string Version = "2026-10-15";

    // =====================================================================
    // Analyze
    // =====================================================================

    public static FrameAnalysis Analyze(float[] x) {
        // Reads outside the signal return zero, so frames near either end are zero-padded rather
        // than clipped.
        int n = x.Length;
        float S(int i) => i < 0 || i >= n ? 0f : x[i];

        // One frame per hop plus one: 16000 samples give 101 frames, the last centred on sample
        // 16000, past the end.
        int count = n / Hop + 1;
        // A lag of 5 allows up to 3200 Hz, just above MaxF0.
        int pitchMin = 5, pitchMax = YinWin; // YIN lag range on the flattened path
        double[] win = new double[RmsWin];
        for (int i = 0; i < RmsWin; i++) win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (RmsWin - 1));
        // Dividing by the window sum turns the windowed energy into a mean square that does not
        // depend on the window length.
        double winSum = win.Sum();
        double[] flat = Flatten(x), filt = LowPass(flat, LowPassHz);
        // 16000 / 32 = 500 Hz, so the low-passed path never proposes a pitch above the low-pass
        // region.
        const int filtTauMin = 32; // 500 Hz ceiling on the low-passed path

        var loudness = new double[count];
        double[] centroid = new double[count], pitch = new double[count], period = new double[count];
        var bands = new double[count][];
        double[] bandPower = new double[Bands];
        int[] binsPerBand = new int[Bands];
        // Counts FFT bins per band so band power can be averaged per bin. Bin 1 at 31.25 Hz falls
        // in band 0, and bin 255 at 7968.75 Hz is past every inner edge and lands in band 6. The
        // DC bin is left out here and in the loop below.
        for (int b = 1; b < RmsWin / 2; b++) binsPerBand[BandOf(b * (double)SampleRate / RmsWin)]++;
        double[] re = new double[RmsWin], im = new double[RmsWin];
        double[] diff = new double[pitchMax + 2], cmnd = new double[pitchMax + 2];
        var candidates = new List<(double Hz, double Cost)>[count];

        for (int f = 0; f < count; f++) {
            int centre = f * Hop;
            double energy = 0;
            for (int i = 0; i < RmsWin; i++) {
                double v = S(centre - RmsWin / 2 + i);
                energy += win[i] * v * v;
                re[i] = v * win[i];
                im[i] = 0;
            }
            // Floored at -100 dB so silent frames do not produce minus infinity.
            loudness[f] = Math.Max(-100, 10 * Math.Log10(energy / winSum + 1e-12));

            Fft.Forward(re, im);
            double weighted = 0, total = 0;
            Array.Clear(bandPower);
            for (int b = 1; b < RmsWin / 2; b++) {
                double power = re[b] * re[b] + im[b] * im[b];
                double mag = Math.Sqrt(power);
                weighted += b * mag;
                total += mag;
                bandPower[BandOf(b * (double)SampleRate / RmsWin)] += power;
            }
            // Magnitude-weighted mean bin index converted to Hz. A mean index of 32 gives 32 ×
            // 31.25 = 1000 Hz, and a silent frame reports 0.
            centroid[f] = total > 1e-9 ? weighted / total * SampleRate / RmsWin : 0;
            bands[f] = new double[Bands];
            for (int b = 0; b < Bands; b++)
                bands[f][b] = Math.Max(-120, 10 * Math.Log10(bandPower[b] / Math.Max(1, binsPerBand[b]) / winSum + 1e-14));

            // Candidates from the flattened path come first. Both calls reuse the same diff and
            // cmnd buffers, so the first list is complete before the second call overwrites them.
            var cands = Yin(flat, centre, pitchMin, pitchMax, diff, cmnd);
            foreach (var c in Yin(filt, centre, filtTauMin, pitchMax, diff, cmnd)) {
                // Candidates within 0.04 octave, about 2.8 %, count as the same pitch, and the
                // cheaper of the two is kept.
                int k = cands.FindIndex(o => Math.Abs(Math.Log2(o.Hz / c.Hz)) < 0.04);
                if (k < 0) cands.Add(c);
                else if (c.Cost < cands[k].Cost) cands[k] = c;
            }
            // The merged list is re-costed here, after the per-path pass inside Yin, because
            // adding the second path can change which candidate is cheapest.
            PreferShortestPeriod(cands);
            PenaliseSubharmonics(cands);
            // Only the six cheapest candidates go to the tracker, which keeps its work per frame
            // pair at most 6 × 6 transitions.
            candidates[f] = cands.OrderBy(o => o.Cost).Take(6).ToList();
        }

        // Fills pitch and period in place, one value per frame.
        TrackPitch(candidates, loudness, pitch, period);

        // Envelopes use a 16-sample (1 ms) step. The fast one uses a 48-sample window and the slow
        // one a 160-sample window, the slow one converted to dB with a -100 floor.
        const int envStep = 16;
        int envCount = n / envStep + 1;
        double[] envFast = Rms(x, envCount, envStep, 48);
        double[] envSlowDb = Rms(x, envCount, envStep, 160).Select(v => Math.Max(-100, 20 * Math.Log10(v + 1e-9))).ToArray();

        return new FrameAnalysis {
            Count = count,
            DurationSec = n / (double)SampleRate,
            LoudnessDb = loudness,
            PitchHz = pitch,
            Periodicity = period,
            CentroidHz = centroid,
            BandDb = bands,
            Resonances = FindResonances(x, pitch, period, loudness),
            EnvFast = envFast,
            EnvSlowDb = envSlowDb,
            Samples = x,
            FormantFrames = FormantAnalyzer.Analyze(x, count)
        };
    }

    // =====================================================================
    // Thump measurement
    // =====================================================================

    public static (double, double, double, double, double) MeasureThump(float[] x, int start) {
        // At most 3200 samples (200 ms) from start are analysed. Anything under 320 samples (20
        // ms) returns fixed defaults: no buzz, 120 Hz falling to 60 Hz, 0.1 s decay and weight
        // 0.5.
        int len = Math.Min(x.Length - start, 3200);
        if (len < 320) return (0, 120, 60, 0.1, 0.5);

        double[] raw = new double[len];
        for (int i = 0; i < len; i++) raw[i] = x[start + i];
        double[] low = LowPass(raw, LowPassMaxF0);
        double[] mid = LowPass(raw, 2000);

        // Energy shares use the first 1920 samples (120 ms) at most.
        int head = Math.Min(len, 1920);
        double rawEnergy = 0, midEnergy = 0;
        for (int i = 0; i < head; i++) {
            rawEnergy += raw[i] * raw[i];
            midEnergy += mid[i] * mid[i];
        }
        double midShare = rawEnergy > 0 ? midEnergy / rawEnergy : 0;
        // Buzz rises with the share of energy below 2 kHz: a share of 0.3 or less gives 0, 0.6
        // gives 0.5, and 0.9 or more gives 1.
        double buzz = Math.Clamp((midShare - 0.3) / 0.6, 0, 1);

        // Normalised autocorrelation pitch track on the low-passed signal.
        const int frame = 640, step = 80;
        // Lags 40..400 cover 400 Hz down to 40 Hz. A frame is kept only if it fits, together with
        // the largest lag, inside the slice.
        int tauMin = 40, tauMax = YinWin;
        var track = new List<double>();
        // Frames are 640 samples (40 ms) taken every 80 samples (5 ms). Near-silent frames are
        // skipped, and only peaks with a normalised correlation above 0.6 enter the track.
        for (int s = 0; s + frame + tauMax < len; s += step) {
            double e0 = 0;
            for (int i = 0; i < frame; i++) e0 += low[s + i] * low[s + i];
            if (e0 < 1e-9) continue;
            double best = 0;
            int bestTau = 0;
            for (int tau = tauMin; tau <= tauMax; tau++) {
                double cross = 0, e1 = 0;
                for (int i = 0; i < frame; i++) {
                    cross += low[s + i] * low[s + i + tau];
                    e1 += low[s + i + tau] * low[s + i + tau];
                }
                double r = cross / Math.Sqrt(e0 * e1 + 1e-12);
                if (r > best) {
                    best = r;
                    bestTau = tau;
                }
            }
            if (best > 0.6) track.Add(SampleRate / (double)bestTau);
        }

        double lowEnergy = 0;
        for (int i = 0; i < head; i++) lowEnergy += low[i] * low[i];
        // Dividing by midShare makes this lowEnergy / midEnergy, the share of sub-2 kHz energy
        // that also sits below 500 Hz.
        double lowShare = rawEnergy > 0 && midShare > 0 ? lowEnergy / rawEnergy / midShare : 0;
        // Buzz is scaled down when little energy is below 500 Hz: a share of 0.45 halves it, and
        // 0.2 or less removes it.
        buzz *= Math.Clamp((lowShare - ThumpLowShareFrom) / ThumpLowShareSpan, 0, 1);

        double startHz, endHz;
        // With at least five pitch frames the track is trusted. With fewer, a spectral estimate is
        // used instead.
        if (track.Count >= 5) {
            double median = track.OrderBy(v => v).ElementAt(track.Count / 2);
            for (int i = 0; i < track.Count; i++) {
                while (track[i] > median * Math.Sqrt(2)) track[i] /= 2;
                while (track[i] < median / Math.Sqrt(2)) track[i] *= 2;
            }
            // Start is the median of the first three values. End is the median of the last three,
            // capped at the start so the sweep never rises.
            startHz = track.Take(3).OrderBy(v => v).ElementAt(1);
            endHz = track.Skip(Math.Max(0, track.Count - 3)).OrderBy(v => v).ElementAt(Math.Min(1, track.Count - 1));
            endHz = Math.Min(endHz, startHz);
        } else {
            // Fallback: the power-weighted mean frequency of the windowed first 1024 low-passed
            // samples. Bins are 15.625 Hz, so bins 2..31 span about 31 to 484 Hz. The result is
            // clamped to 40..400 Hz, and 80 Hz is used when there is no power.
            double[] re = new double[1024], im = new double[1024];
            for (int i = 0; i < Math.Min(1024, len); i++)
                re[i] = low[i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / 1023));
            Fft.Forward(re, im);
            double moment = 0, sum = 0;
            for (int b = 2; b < 32; b++) {
                double p = re[b] * re[b] + im[b] * im[b];
                moment += p * b;
                sum += p;
            }
            startHz = endHz = sum > 0 ? Math.Clamp(moment / sum * SampleRate / 1024, MinF0, 400) : 80;
        }

        // Drop to a subharmonic that carries enough power of its own.
        int span = Math.Min(len, 1600);
        // Power at one frequency, from a single DFT term over the Hann-windowed first 1600
        // low-passed samples at most.
        double Power(double hz) {
            double w = 2 * Math.PI * hz / SampleRate;
            double sumRe = 0, sumIm = 0;
            for (int k = 0; k < span; k++) {
                double v = low[k] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * k / span));
                sumRe += v * Math.Cos(w * k);
                sumIm -= v * Math.Sin(w * k);
            }
            return sumRe * sumRe + sumIm * sumIm;
        }
        double fundamentalPower = Power(startHz);
        // Divisors are tried from 5 down, so the largest one that works wins. A divisor is taken
        // only if the subharmonic stays at or above 30 Hz and has more than a quarter of the start
        // frequency's power. From 120 Hz, divisor 5 gives 24 Hz and is skipped, while divisor 4
        // gives 30 Hz and may pass.
        for (int div = 5; div >= 2; div--) {
            if (startHz / div >= 30 && Power(startHz / div) > fundamentalPower * 0.25) {
                startHz /= div;
                endHz /= div;
                break;
            }
        }

        // Decay: time from the loudest frame until 20 dB down.
        var levels = new List<double>();
        // Levels in dB for 160-sample windows every 80 samples (5 ms).
        for (int s = 0; s + 160 <= len; s += 80) {
            double e = 0;
            for (int i = 0; i < 160; i++) e += low[s + i] * low[s + i];
            levels.Add(10 * Math.Log10(e / 160 + 1e-14));
        }
        double decaySec = 0.1;
        if (levels.Count > 2) {
            int peak = levels.IndexOf(levels.Max());
            int end = peak;
            while (end < levels.Count - 1 && levels[end] > levels[peak] - 20) end++;
            // Steps are 5 ms apart, and the count is divided by 2.3: 40 steps give 0.2 / 2.3 ≈
            // 0.087 s. The result is clamped to 0.02..1 s.
            decaySec = Math.Clamp((end - peak) * 0.005 / 2.3, 0.02, 1);
        }

        // Harmonic weight: match the upper-harmonic to fundamental energy ratio.
        double meanHz = Math.Max(30, (startHz + endHz) / 2);
        // This low-pass keeps roughly the fundamental alone, with the cutoff at 1.5 × the mean
        // pitch and at most 1900 Hz, so it stays below the 2 kHz mid band.
        double[] fund = LowPass(raw, Math.Min(1.5 * meanHz, 1900));
        double fundEnergy = 0;
        for (int i = 0; i < head; i++) fundEnergy += fund[i] * fund[i];
        // Energy between the fundamental cutoff and 2 kHz relative to the fundamental, floored at
        // 0.001 so the log below stays finite.
        double upperRatio = Math.Max(0.001, (midEnergy - fundEnergy) / Math.Max(fundEnergy, 1e-12));
        double weight = 0.5, bestErr = double.MaxValue;
        // Grid of 21 weights from 0 to 1 in steps of 0.05. The 1.0001 bound lets the last step
        // through despite floating-point drift.
        for (double wt = 0; wt <= 1.0001; wt += 0.05) {
            double first = 0, upper = 0;
            // Only harmonics below 2 kHz are summed, matching the band in which the measured ratio
            // was taken.
            for (int k = 1; k * meanHz < 2000; k++) {
                double a = HitPoint.ThumpHarmonic(k, wt);
                if (k == 1) first += a * a;
                else upper += a * a;
            }
            // The error is the distance between model and measured ratios on a log scale, so being
            // twice too high costs the same as being half too low.
            double err = Math.Abs(Math.Log(Math.Max(upper, 1e-9) / Math.Max(first, 1e-9) / upperRatio));
            if (err < bestErr) {
                bestErr = err;
                weight = wt;
            }
        }
        weight *= ThumpBuzzScale;

        return (buzz, Math.Round(startHz, 1), Math.Round(endHz, 1), Math.Round(decaySec, 3), Math.Round(weight, 2));
    }

    // =====================================================================
    // Pitch candidates
    // =====================================================================

    private static List<(double Hz, double Cost)> Yin(double[] sig, int centre, int tauMin, int tauMax, double[] diff, double[] cmnd) {
        int n = sig.Length;
        double At(int i) => i < 0 || i >= n ? 0 : sig[i];

        // Places the analysis window plus the largest lag symmetrically around the frame centre.
        // Samples outside the signal read as zero.
        int origin = centre - (YinWin + tauMax) / 2;
        for (int tau = 1; tau <= tauMax; tau++) {
            double sum = 0;
            for (int i = 0; i < YinWin; i++) {
                double d = At(origin + i) - At(origin + i + tau);
                sum += d * d;
            }
            diff[tau] = sum;
        }

        cmnd[0] = 1;
        double running = 0;
        for (int tau = 1; tau <= tauMax; tau++) {
            running += diff[tau];
            // Cumulative-mean-normalised difference: each lag's difference is divided by the mean
            // difference up to that lag. A fully silent prefix gives 1, meaning no periodicity.
            cmnd[tau] = running > 1e-12 ? diff[tau] * tau / running : 1;
        }

        var found = new List<(double Hz, double Cost)>();
        for (int tau = tauMin + 1; tau < tauMax; tau++) {
            // Local minima under 0.6 become candidates. The cost is the cmnd value, lower meaning
            // more periodic.
            if (cmnd[tau] < 0.6 && cmnd[tau] <= cmnd[tau - 1] && cmnd[tau] < cmnd[tau + 1]) {
                double a = cmnd[tau - 1], b = cmnd[tau], c = cmnd[tau + 1];
                double curve = a - 2 * b + c;
                // Parabolic refinement of the lag. With neighbours 0.3, 0.1 and 0.2 the curve is
                // 0.3, and the lag moves by 0.5 × 0.1 / 0.3 ≈ +0.17 samples.
                double refined = Math.Abs(curve) > 1e-12 ? tau + 0.5 * (a - c) / curve : tau;
                found.Add((SampleRate / refined, b));
            }
        }
        // With no dip under the threshold, the global minimum from tauMin up is used, so the list
        // is never empty. PreferShortestPeriod and TrackPitch depend on that.
        if (found.Count == 0) {
            int best = tauMin;
            for (int tau = tauMin; tau <= tauMax; tau++)
                if (cmnd[tau] < cmnd[best]) best = tau;
            found.Add((SampleRate / (double)best, cmnd[best]));
        }

        // Also offer the second and third harmonics of every candidate.
        foreach (var cand in found.ToList()) {
            for (int mult = 2; mult <= 3; mult++) {
                int tau = (int)Math.Round(SampleRate / (cand.Hz * mult));
                if (tau - 2 < tauMin) break;
                int best = tau;
                for (int t = tau - 2; t <= tau + 2; t++)
                    if (cmnd[t] < cmnd[best]) best = t;
                if (!found.Any(o => Math.Abs(Math.Log2(o.Hz * best / (double)SampleRate)) < 0.04))
                    found.Add((SampleRate / (double)best, cmnd[best]));
            }
        }

        PreferShortestPeriod(found);
        return found;
    }

    /// <summary>
    /// Guards against octave-low picks. Among candidates more than 1.4 times the cheapest pitch and
    /// cheaper than max(0.15, best cost + 0.15), the highest one at a near-integer ratio (within
    /// 0.08) gets a cost just under the best, and the method returns. For example, 100 Hz at 0.10
    /// with 200 Hz at 0.20 gives 200 Hz a cost of 0.08. The changed entry moves to the end of the
    /// list.
    /// </summary>
    private static void PreferShortestPeriod(List<(double Hz, double Cost)> list) {
        double bestCost = list.Min(o => o.Cost);
        var best = list.First(o => o.Cost == bestCost);
        var higher = list.Where(o => o.Cost < Math.Max(0.15, bestCost + 0.15) && o.Hz > best.Hz * 1.4).ToList();
        foreach (var c in higher.OrderByDescending(o => o.Hz)) {
            double ratio = c.Hz / best.Hz;
            if (Math.Abs(ratio - Math.Round(ratio)) <= 0.08) {
                list.Remove(c);
                list.Add((c.Hz, Math.Max(0, bestCost - 0.02)));
                return;
            }
        }
    }

    private static void PenaliseSubharmonics(List<(double Hz, double Cost)> list) {
        // Tests run against a snapshot, so a penalty given to one candidate cannot change how
        // others are judged. Indices line up because the list is only replaced entry by entry.
        var snapshot = list.ToArray();
        for (int i = 0; i < list.Count; i++) {
            var c = snapshot[i];
            foreach (var h in snapshot) {
                double ratio = h.Hz / c.Hz;
                // A candidate is penalised once if some other candidate at a near-integer multiple
                // of 2 or more (within 0.03 octave) costs no more than its own cost + 0.06. 100 Hz
                // at 0.10 beside 200 Hz at 0.14 becomes 0.35.
                if (ratio >= 1.9 && Math.Abs(Math.Log2(ratio / Math.Round(ratio))) <= 0.03 && h.Cost <= c.Cost + SubharmonicMargin) {
                    list[i] = (c.Hz, c.Cost + SubharmonicCost);
                    break;
                }
            }
        }
    }

    // =====================================================================
    // Resonances over a time span
    // =====================================================================

    public static List<(double, double, double)> StretchResonances(float[] x, double fromSec, double toSec, int max = 4,
        double minProminenceDb = 6d, double loHz = 100d, double hiHz = 7000d) {
        var picked = new List<(double, double, double)>();
        int from = Math.Max(0, (int)(fromSec * SampleRate));
        int to = Math.Min(x.Length, (int)(toSec * SampleRate));
        // Spans under 1024 samples (64 ms) give an empty list.
        if (to - from < 1024) return picked;

        const int size = 2048, half = size / 2;
        double[] win = new double[size];
        for (int i = 0; i < size; i++) win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (size - 1));
        double[] re = new double[size], im = new double[size], power = new double[half];
        int frames = 0;
        // 2048-sample frames every 512 samples. The first frame is always taken, zero-filled past
        // the span end, and the loop ends after the first frame that reaches past the end.
        for (int s = from; s == from || s + size <= to; s += 512) {
            for (int i = 0; i < size; i++) {
                int k = s + i;
                re[i] = k < to ? x[k] * win[i] : 0;
                im[i] = 0;
            }
            Fft.Forward(re, im);
            for (int b = 0; b < half; b++) power[b] += re[b] * re[b] + im[b] * im[b];
            frames++;
            if (s + size > to) break;
        }

        double[] smooth = new double[half];
        // Seven-bin moving average of the power, using fewer bins at the edges. Frames are
        // averaged when converting to dB.
        for (int b = 0; b < half; b++) {
            double sum = 0;
            int cnt = 0;
            for (int k = Math.Max(0, b - 3); k <= Math.Min(half - 1, b + 3); k++) {
                sum += power[k];
                cnt++;
            }
            smooth[b] = sum / cnt;
        }
        double[] db = smooth.Select(p => 10 * Math.Log10(p / frames + 1e-14)).ToArray();

        // Local floor: median level from half to double the bin frequency.
        const double binHz = (double)SampleRate / size;
        double[] floor = new double[db.Length];
        var neighbourhood = new List<double>();
        for (int b = 1; b < db.Length; b++) {
            double hz = b * binHz;
            int lo = Math.Max(1, (int)(hz / 2 / binHz));
            int hi = Math.Min(db.Length - 1, (int)Math.Ceiling(hz * 2 / binHz));
            // The neighbourhood always reaches at least 3 bins each side. At 1000 Hz (bin 128) it
            // spans bins 64..256.
            lo = Math.Min(lo, b - 3);
            hi = Math.Max(hi, b + 3);
            neighbourhood.Clear();
            for (int k = Math.Max(1, lo); k <= Math.Min(db.Length - 1, hi); k++) neighbourhood.Add(db[k]);
            neighbourhood.Sort();
            floor[b] = neighbourhood[neighbourhood.Count / 2];
        }

        var peaks = new List<(double Hz, double Prominence, double Q)>();
        for (int b = 2; b < db.Length - 2; b++) {
            double hz = b * binHz;
            // A peak must be a local maximum inside loHz..hiHz and stand at least minProminenceDb
            // above its local floor.
            if (hz < loHz || hz > hiHz || db[b] < db[b - 1] || db[b] < db[b + 1]) continue;
            double prominence = db[b] - floor[b];
            if (prominence < minProminenceDb) continue;

            double edge = db[b] - 3;
            int lo = b, hi = b;
            while (lo > 1 && db[lo] > edge) lo--;
            while (hi < db.Length - 1 && db[hi] > edge) hi++;
            // The -3 dB edges are interpolated linearly between the bins either side of the
            // crossing. The width is at least one bin, which keeps Q finite.
            double loEdgeHz = (lo + (edge - db[lo]) / Math.Max(1e-9, db[lo + 1] - db[lo])) * binHz;
            double hiEdgeHz = (hi - (edge - db[hi]) / Math.Max(1e-9, db[hi - 1] - db[hi])) * binHz;
            double width = Math.Max(binHz, hiEdgeHz - loEdgeHz);

            double a = db[b - 1], m = db[b], c = db[b + 1];
            double curve = a - 2 * m + c;
            double peakHz = (b + (Math.Abs(curve) > 1e-9 ? 0.5 * (a - c) / curve : 0)) * binHz;
            // Q is centre frequency over -3 dB width, clamped to 2..30.
            peaks.Add((peakHz, prominence, Math.Clamp(peakHz / width, 2, 30)));
        }

        // The most prominent peaks are picked first, and any peak within half an octave of one
        // already picked is dropped.
        foreach (var p in peaks.OrderByDescending(o => o.Prominence)) {
            if (picked.Count >= max) break;
            if (!picked.Any(r => Math.Abs(Math.Log2(r.Item1 / p.Hz)) < 0.5))
                picked.Add((p.Hz, p.Q, p.Prominence));
        }

        // Prominence is returned as 1 - 10^(-dB/20): 6 dB gives about 0.499 and 20 dB gives 0.9.
        return picked.Select(r => (Math.Round(r.Item1, 1), Math.Round(r.Item2, 1), Math.Round(1 - Math.Pow(10, -r.Item3 / 20), 3))).ToList();
    }

    // =====================================================================
    // Helpers
    // =====================================================================

    /// <summary>4th-order Butterworth low-pass as two cascaded biquads.</summary>
    public static double[] LowPass(double[] x, double hz) {
        var first = new Biquad();
        // The two sections use the two Q values of the cascade, and each sample passes through the
        // first section and then the second.
        first.SetLowpass(hz, 0.5412, SampleRate);
        var second = new Biquad();
        second.SetLowpass(hz, 1.3066, SampleRate);
        double[] y = new double[x.Length];
        for (int i = 0; i < x.Length; i++) y[i] = second.Process(first.Process(x[i]));
        return y;
    }

    /// <summary>
    /// Bands are half-open, [edge, next edge). Anything at or above the last inner edge goes to the
    /// top band.
    /// </summary>
    private static int BandOf(double hz) {
        for (int b = 1; b < BandEdges.Length - 1; b++)
            if (hz < BandEdges[b]) return b - 1;
        return BandEdges.Length - 2;
    }

    /// <summary>
    /// Decaying, non-harmonic spectral peaks that persist over at least five frames.
    /// Empty for mostly periodic recordings.
    /// </summary>
    private static List<(double, double, double)> FindResonances(float[] x, double[] pitch, double[] period, double[] loud) {
        const int size = 2048, half = size / 2, step = 320;
        // 2048-sample frames every 320 samples (20 ms). Five frames need at least 3328 samples,
        // and shorter input returns empty.
        int frames = Math.Max(0, (x.Length - size) / step + 1);
        var found = new List<(double, double, double)>();
        if (frames < 5) return found;

        double loudest = loud.Max();
        int active = 0, periodic = 0;
        for (int f = 0; f < loud.Length; f++) {
            if (loud[f] < loudest - 40) continue;
            active++;
            if (period[f] > 0.7) periodic++;
        }
        // Only frames within 40 dB of the loudest count as active. If more than 60 % of them are
        // strongly periodic (above 0.7), the search is skipped.
        if (active > 0 && periodic > 0.6 * active) return found;

        double[] win = new double[size];
        for (int i = 0; i < size; i++) win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (size - 1));
        double[] re = new double[size], im = new double[size];
        var spec = new double[frames][];
        double peakDb = -200;
        for (int f = 0; f < frames; f++) {
            for (int i = 0; i < size; i++) {
                re[i] = x[f * step + i] * win[i];
                im[i] = 0;
            }
            Fft.Forward(re, im);
            spec[f] = new double[half];
            for (int b = 0; b < half; b++) {
                spec[f][b] = 10 * Math.Log10(re[b] * re[b] + im[b] * im[b] + 1e-14);
                peakDb = Math.Max(peakDb, spec[f][b]);
            }
        }

        var isPeak = new bool[frames][];
        double[] around = new double[61];
        for (int f = 0; f < frames; f++) {
            isPeak[f] = new bool[half];
            for (int b = 30; b < half - 30; b++) {
                double v = spec[f][b];
                // A bin is a peak if it is a local maximum, within 20 dB of the loudest bin of any
                // frame, at least 15 dB above the median of the 61 bins centred on it, and at 120
                // Hz or higher. Bins closer than 30 to either edge are never tested.
                if (v < spec[f][b - 1] || v < spec[f][b + 1] || v < peakDb - 20) continue;
                for (int k = -30; k <= 30; k++) around[k + 30] = spec[f][b + k];
                Array.Sort(around);
                if (v - around[30] < 15 || b * (double)SampleRate / size < 120) continue;
                isPeak[f][b] = true;
            }
        }

        var used = new bool[half];
        var tracks = new List<(double Hz, double Q, double Level)>();
        for (int b = 30; b < half - 30; b++) {
            if (used[b]) continue;
            int longest = 0, first = 0, run = 0;
            for (int f = 0; f < frames; f++) {
                // Longest run of consecutive frames with a peak at this bin or one of its
                // neighbours. At least five frames (100 ms) are needed.
                run = isPeak[f][b] || isPeak[f][b - 1] || isPeak[f][b + 1] ? run + 1 : 0;
                if (run > longest) {
                    longest = run;
                    first = f - run + 1;
                }
            }
            if (longest < 5) continue;
            // Bins within ±2 of an accepted track are not started again.
            for (int k = b - 2; k <= b + 2; k++) used[k] = true;

            double[] levels = new double[longest];
            int bin = b;
            for (int f = 0; f < longest; f++) {
                double[] row = spec[first + f];
                // Per-frame level is the loudest of the three bins.
                levels[f] = Math.Max(row[b], Math.Max(row[b - 1], row[b + 1]));
                if (row[b - 1] > row[bin]) bin = b - 1;
                else if (row[b + 1] > row[bin]) bin = b + 1;
            }
            int loudestFrame = Array.IndexOf(levels, levels.Max());
            double[] top = spec[first + loudestFrame];
            double a = top[bin - 1], m = top[bin], c = top[bin + 1];
            double curve = a - 2 * m + c;
            double hz = (bin + (Math.Abs(curve) > 1e-9 ? 0.5 * (a - c) / curve : 0)) * SampleRate / size;

            // The slope is fitted from the loudest frame onward, per 20 ms frame, and converted to
            // dB per second. Anything decaying slower than 40 dB/s is dropped.
            double slope = FitSlope(levels, loudestFrame) / 0.02; // dB per second
            if (slope > -40) continue;

            int harmonic = 0;
            for (int f = 0; f < longest; f++) {
                // Maps the FFT frame centre (start + 1024) to the nearest 10 ms analysis frame.
                int at = Math.Clamp((int)Math.Round(((first + f) * step + half) / (double)Hop), 0, pitch.Length - 1);
                if (period[at] <= 0.7 || pitch[at] < MinF0 || pitch[at] >= 1000) continue;
                double binFreq = b * (double)SampleRate / size;
                double ratio = binFreq / pitch[at];
                // Counts frames where the bin sits within max(15 Hz, 3 %) of a harmonic of a
                // periodic pitch between 40 and 1000 Hz. Tracks that are harmonic in more than
                // half their frames are dropped.
                if (Math.Abs(ratio - Math.Round(ratio)) * pitch[at] < Math.Max(15, 0.03 * binFreq)) harmonic++;
            }
            if (harmonic * 2 > longest) continue;

            double t60 = slope < -1 ? 60 / -slope : 2;
            // At -120 dB/s, t60 is 0.5 s, and at 1000 Hz that gives Q = π × 1000 × 0.5 / 6.9 ≈
            // 228, inside the 15..400 clamp.
            double q = Math.Clamp(Math.PI * hz * t60 / 6.9, 15, 400);
            tracks.Add((hz, q, levels.Max()));
        }

        // At most four tracks are kept, loudest first, and any within 3 % of one already kept is
        // skipped.
        foreach (var r in tracks.OrderByDescending(o => o.Level)) {
            if (found.Any(o => Math.Abs(o.Item1 - r.Hz) < 0.03 * r.Hz)) continue;
            found.Add((r.Hz, r.Q, r.Level));
            if (found.Count == 4) break;
        }
        return found;
    }

    /// <summary>Least-squares slope of y over indices from..end.</summary>
    private static double FitSlope(double[] y, int from) {
        int n = y.Length - from;
        // Fewer than two points give a slope of 0.
        if (n < 2) return 0;
        double meanX = 0, meanY = 0;
        for (int i = from; i < y.Length; i++) {
            meanX += i;
            meanY += y[i];
        }
        meanX /= n;
        meanY /= n;
        double cov = 0, varX = 0;
        for (int i = from; i < y.Length; i++) {
            cov += (i - meanX) * (y[i] - meanY);
            varX += (i - meanX) * (i - meanX);
        }
        return varX > 0 ? cov / varX : 0;
    }

    /// <summary>
    /// Viterbi pitch track over runs of frames within 50 dB of the loudest frame;
    /// frames outside a run take their cheapest candidate.
    /// </summary>
    private static void TrackPitch(List<(double Hz, double Cost)>[] cand, double[] loud, double[] pitch, double[] period) {
        // Frames more than 50 dB under the loudest are outside every run. Candidate lists come
        // sorted by cost, so index 0 is the cheapest.
        double floor = loud.Max() - 50;
        bool InRun(int frame) => loud[frame] > floor;

        int count = cand.Length;
        int f = 0;
        while (f < count) {
            if (!InRun(f)) {
                pitch[f] = cand[f][0].Hz;
                // Periodicity is one minus the YIN cost, clamped to 0..1.
                period[f] = Math.Clamp(1 - cand[f][0].Cost, 0, 1);
                f++;
                continue;
            }

            int first = f;
            while (f < count && InRun(f)) f++;
            int last = f - 1, len = last - first + 1;

            var cost = new double[len][];
            var back = new int[len][];
            cost[0] = cand[first].Select(o => o.Cost).ToArray();
            back[0] = new int[cand[first].Count];
            for (int j = 1; j < len; j++) {
                var cur = cand[first + j];
                var prev = cand[first + j - 1];
                cost[j] = new double[cur.Count];
                back[j] = new int[cur.Count];
                for (int m = 0; m < cur.Count; m++) {
                    double best = double.MaxValue;
                    int arg = 0;
                    for (int p = 0; p < prev.Count; p++) {
                        // Each semitone of change between frames costs 0.05, so an octave jump (12
                        // semitones) costs 0.6 on top of the candidate costs.
                        double total = cost[j - 1][p] + 0.05 * Math.Abs(12 * Math.Log2(cur[m].Hz / prev[p].Hz));
                        if (total < best) {
                            best = total;
                            arg = p;
                        }
                    }
                    cost[j][m] = best + cur[m].Cost;
                    back[j][m] = arg;
                }
            }

            // Backtracks from the cheapest final state, writing each frame's chosen candidate.
            int state = Array.IndexOf(cost[len - 1], cost[len - 1].Min());
            for (int j = len - 1; j >= 0; j--) {
                var chosen = cand[first + j][state];
                pitch[first + j] = chosen.Hz;
                period[first + j] = Math.Clamp(1 - chosen.Cost, 0, 1);
                state = back[j][state];
            }
        }
    }

    /// <summary>Divides the signal by its interpolated 10 ms RMS envelope, floored at -60 dB of the peak.</summary>
    private static double[] Flatten(float[] x) {
        const int step = 16;
        // RMS over 160-sample (10 ms) windows every 16 samples. The two extra points let the
        // interpolation read k + 1 at the end.
        double[] env = Rms(x, x.Length / step + 2, step, 160);
        // The floor is 0.001 of the envelope peak, which is -60 dB, but never below 1e-6. This
        // keeps near-silence from being amplified without limit.
        double floor = Math.Max(env.Max() * 0.001, 1e-6);
        double[] y = new double[x.Length];
        for (int i = 0; i < x.Length; i++) {
            int k = i / step;
            double frac = (i - k * step) / (double)step;
            double level = env[k] + (env[Math.Min(k + 1, env.Length - 1)] - env[k]) * frac;
            y[i] = x[i] / Math.Max(level, floor);
        }
        return y;
    }

    private static double[] Rms(float[] x, int count, int step, int window) {
        double[] prefix = new double[x.Length + 1];
        // Prefix sums of squares give each window's energy as a single subtraction.
        for (int i = 0; i < x.Length; i++) prefix[i + 1] = prefix[i] + (double)x[i] * x[i];
        double[] r = new double[count];
        for (int k = 0; k < count; k++) {
            int lo = Math.Clamp(k * step - window / 2, 0, x.Length);
            int hi = Math.Clamp(k * step + window / 2, 0, x.Length);
            // Windows are clipped at the signal ends but still divided by the full window length,
            // so values near the edges read low. At k = 0 with a 160 window, only 80 samples are
            // summed.
            r[k] = hi > lo ? Math.Sqrt(Math.Max(0, prefix[hi] - prefix[lo]) / window) : 0;
        }
        return r;
    }
}
