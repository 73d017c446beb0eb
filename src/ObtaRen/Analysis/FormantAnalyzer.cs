using System.Numerics;

namespace ObtaRen.Analysis;

/// <summary>
/// Speech formant (F1–F4) centre-and-bandwidth track, by LPC autocorrelation and root finding. Four formants in
/// columns 0–7 (centre, bandwidth).
/// </summary>
public static class FormantAnalyzer
{
    public const int Order = 16, Window = 512, Hop = 160, Count = 4;

    /// <summary>
    /// Each formant is found only inside its own frequency range: LPC pole-splitting merges close formants (F1/F2
    /// in neutral vowels are a single double-peak in a 16-pole fit), so a global root list would swap a merged
    /// formant and jump by two ranges' worth. The ranges also bound F2/F3 swaps.
    /// </summary>
    public static readonly (double Lo, double Hi)[] Ranges = { (150, 1200), (500, 3000), (1300, 4000), (2400, 5000) };
    public static readonly double[] Neutral = { 500, 1500, 2500, 3500 };
    public static readonly double[] NeutralBw = { 80, 100, 140, 200 };

    /// <summary>
    /// Output is one row per frame of 2*Count values. Frames with too little energy or a failed fit
    /// are NaN until Fill, so every row ends up defined.
    /// </summary>
    public static double[][] Analyze(float[] x, int frames)
    {
        // The hop, window and the pole-to-frequency maths all assume the input is already at this
        // rate.
        int sr = Analyzer.SampleRate;
        var window = new double[Window];
        // Hann window, computed once and reused for every frame.
        for (int i = 0; i < Window; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Window - 1));

        var f = new double[Count][]; var b = new double[Count][];
        for (int k = 0; k < Count; k++) { f[k] = new double[frames]; b[k] = new double[frames]; Array.Fill(f[k], double.NaN); }

        var frame = new double[Window];
        var r = new double[Order + 1]; var a = new double[Order + 1]; var tmp = new double[Order + 1];
        var roots = new Complex[Order];
        var candidates = new List<(double F, double B)>();
        for (int t = 0; t < frames; t++)
        {
            // Frames are centred on t*Hop, so the first frame reads half a window of zeros before
            // the signal starts.
            int start = t * Hop - Window / 2;
            double energy = 0;
            for (int i = 0; i < Window; i++)
            {
                int s = start + i;
                // s >= 1 is required so that x[s - 1] exists. Sample 0 and out-of-range samples
                // count as silence.
                double pre = s >= 1 && s < x.Length ? x[s] - 0.97 * x[s - 1] : 0;     // pre-emphasis
                frame[i] = pre * window[i];
                energy += frame[i] * frame[i];
            }
            // Near-silent frames are skipped. The autocorrelation would be almost all zero and the
            // recursion would go singular.
            if (energy < 1e-10) continue;

            for (int lag = 0; lag <= Order; lag++)
            {
                double sum = 0;
                for (int i = 0; i + lag < Window; i++) sum += frame[i] * frame[i + lag];
                // Gaussian lag window. It widens every pole by about 50 Hz, so sharp harmonics are
                // not mistaken for formants.
                r[lag] = sum * Math.Exp(-0.5 * Math.Pow(2 * Math.PI * 50 * lag / sr, 2));  // 50 Hz bandwidth expansion
            }
            // Raising r[0] slightly keeps the autocorrelation matrix positive definite, so err
            // stays above zero.
            r[0] *= 1.0001;                                                              // light noise floor
            if (!Levinson(r, a, tmp) || !Roots(a, roots)) continue;

            candidates.Clear();
            foreach (var z in roots)
            {
                if (z.Imaginary <= 0) continue;                                         // take one of each conjugate pair
                double freq = Math.Atan2(z.Imaginary, z.Real) * sr / (2 * Math.PI);
                // A pole of radius |z| has a bandwidth of -ln|z|·sr/π. For example, |z| = 0.98
                // gives about 103 Hz.
                double bw = -Math.Log(Math.Max(z.Magnitude, 1e-6)) * sr / Math.PI;
                if (freq < 120 || freq > 5200 || bw > 700) continue;                     // discard out-of-band and broad poles
                candidates.Add((freq, bw));
            }
            candidates.Sort((p, q) => p.F.CompareTo(q.F));

            int n = 0; double prev = 0;
            for (int k = 0; k < Count; k++)
            {
                while (n < candidates.Count && (candidates[n].F < Ranges[k].Lo || candidates[n].F <= prev + 150)) n++;
                // The cursor n is not reset here, so a formant whose range is empty in this frame
                // leaves later formants free to use higher candidates.
                if (n >= candidates.Count || candidates[n].F > Ranges[k].Hi) continue;   // not in this formant's range
                f[k][t] = candidates[n].F;
                b[k][t] = Math.Max(30, candidates[n].B);
                prev = candidates[n].F; n++;
            }
        }

        var columns = new double[frames][];
        for (int t = 0; t < frames; t++) columns[t] = new double[2 * Count];
        for (int k = 0; k < Count; k++)
        {
            // Gaps are filled before filtering, so the median never sees NaN. A NaN would break
            // the sort order.
            Fill(f[k], b[k], Neutral[k], NeutralBw[k]);
            var mf = Median5(f[k]); var mb = Median5(b[k]);
            for (int t = 0; t < frames; t++) { columns[t][2 * k] = mf[t]; columns[t][2 * k + 1] = mb[t]; }
        }
        for (int t = 0; t < frames; t++)     // filtered medians can cross; each formant stays above the one below
            for (int k = 1; k < Count; k++) columns[t][2 * k] = Math.Max(columns[t][2 * k], columns[t][2 * k - 2] + 150);
        return columns;
    }

    /// <summary>Levinson–Durbin recursion over the autocorrelation <i>r</i>; <i>a</i>[0] is 1. False if the frame is singular.</summary>
    private static bool Levinson(double[] r, double[] a, double[] tmp)
    {
        // p is taken from r, so r, a and tmp must all have the same length, Order + 1.
        int p = r.Length - 1;
        Array.Clear(a);
        a[0] = 1;
        double err = r[0];
        if (err <= 0) return false;
        for (int i = 1; i <= p; i++)
        {
            double acc = r[i];
            for (int j = 1; j < i; j++) acc += a[j] * r[i - j];
            double k = -acc / err;
            // The update reads the old coefficients, so a copy is needed. Updating in place would
            // mix new and old values.
            Array.Copy(a, tmp, p + 1);
            for (int j = 1; j < i; j++) a[j] = tmp[j] + k * tmp[i - j];
            a[i] = k;
            err *= (1 - k * k);
            // A reflection coefficient with |k| >= 1 would give an unstable filter, so the frame
            // is rejected.
            if (err <= 0) return false;
        }
        return true;
    }

    /// <summary>Durand–Kerner iteration for the polynomial's complex roots.</summary>
    private static bool Roots(double[] a, Complex[] z)
    {
        int p = z.Length;
        var seed = new Complex(0.4, 0.9);                                            // standard non-symmetric seed
        // Powers of a complex non-real seed give distinct starting points. Symmetric starts could
        // stall Durand–Kerner.
        for (int i = 0; i < p; i++) z[i] = Complex.Pow(seed, i);
        for (int iter = 0; iter < 300; iter++)
        {
            double maxStep = 0;
            for (int i = 0; i < p; i++)
            {
                Complex v = 1;
                // a[0] is 1, so this evaluates z^p + a1·z^(p-1) + … + ap.
                for (int j = 1; j <= p; j++) v = v * z[i] + a[j];                   // Horner on the monic polynomial
                Complex denom = 1;
                for (int j = 0; j < p; j++) if (j != i) denom *= (z[i] - z[j]);
                if (denom == Complex.Zero) denom = new Complex(1e-12, 0);
                var step = v / denom;
                z[i] -= step;
                maxStep = Math.Max(maxStep, step.Magnitude);
            }
            if (maxStep < 1e-10) return true;
        }
        // When the iteration does not converge, the last estimates are still used as the roots.
        return true;
    }

    /// <summary>Interpolates the frames a candidate was missing, and holds the neutral through any unvoiced stretch at either end.</summary>
    private static void Fill(double[] f, double[] b, double neutral, double neutralBw)
    {
        int n = f.Length, found = -1;
        // i runs one past the end as a sentinel, so the trailing gap after the last detection is
        // filled as well.
        for (int i = 0; i <= n; i++)
        {
            if (i < n && double.IsNaN(f[i])) continue;
            for (int j = found + 1; j < i; j++)
            {
                if (found < 0 && i >= n) { f[j] = neutral; b[j] = neutralBw; }                          // nothing detected: neutral
                else if (found < 0) { f[j] = f[i]; b[j] = b[i]; }                                        // lead-in held
                else if (i >= n) { f[j] = f[found]; b[j] = b[found]; }                                   // carried out
                else
                {
                    // Geometric interpolation. Halfway between 500 and 2000 Hz gives 1000 Hz, not
                    // 1250.
                    double s = (double)(j - found) / (i - found);                                       // glide in log frequency
                    f[j] = f[found] * Math.Pow(f[i] / f[found], s);
                    b[j] = b[found] + (b[i] - b[found]) * s;
                }
            }
            found = i;
        }
    }

    private static double[] Median5(double[] v)
    {
        var o = new double[v.Length];
        var w = new double[5];
        for (int i = 0; i < v.Length; i++)
        {
            int n = 0;
            // Near the ends the window shrinks to 3 or 4 values, and w[n/2] takes the upper middle
            // value.
            for (int j = Math.Max(0, i - 2); j <= Math.Min(v.Length - 1, i + 2); j++) w[n++] = v[j];
            Array.Sort(w, 0, n);
            o[i] = w[n / 2];
        }
        return o;
    }
}
