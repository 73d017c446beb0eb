namespace ObtaRen.Synth;

using ObtaRen.Model;

/// <summary>
/// A <b>vocal tract</b>: three formant resonators in series, and the math that drives them.
/// <para>
/// Gain is <b>normalised against the neutral vowel</b> (500/1500/2500 Hz), per formant and per
/// frequency, so the tract acts as the deviation from neutral.
/// </para>
/// </summary>
public static class VocalTract
{
    /// <summary>Formant resonators in the vowel body.</summary>
    public const int Count = 3;

    /// <summary>A formant's bandwidth, growing with its frequency.</summary>
    public static double Bandwidth(double f) => 50.0 + 0.04 * f;

    /// <summary>The neutral vowel's three formants - the reference the normalisation divides by.</summary>
    public static readonly double[] Neutral = [500.0, 1500.0, 2500.0];

    /// <summary>The range each formant reaches on its axis.</summary>
    public static readonly (double Lo, double Hi)[] Range = [(150.0, 1200.0), (500.0, 3000.0), (1300.0, 4000.0)];

    /// <summary>The ceiling <see cref="Voiceness"/> scales by, clamped to [0,1].</summary>
    public static double Top = 1.0;

    /// <summary>
    /// The three formant resonators' combined gain at <paramref name="hz"/>,
    /// <b>normalised against the neutral vowel's own</b> at the same pitch - the tract as the
    /// <i>deviation</i> from neutral. Callers applying the tract as their own shape source should
    /// include <see cref="NeutralTract2"/> separately.
    /// </summary>
    public static double Gain(ReadOnlySpan<double> formants, double hz, double depth)
    {
        // The result is a product of per-formant ratios. Any formant at its neutral value
        // contributes exactly 1 at every frequency.
        double g = 1.0, h2 = hz * hz;
        for (int i = 0; i < Count; i++)
        {
            // formants must hold at least Count values, or this indexing throws.
            g *= Mag2(formants[i], h2) / Mag2(Neutral[i], h2);
        }
        // g is a squared magnitude, so depth 1 takes its square root. A smaller depth shrinks the
        // exponent toward 0, and depth 0 gives a flat 1. Example: g = 4 at depth 0.5 gives 4^0.25
        // ≈ 1.41.
        return depth >= 1.0 ? Math.Sqrt(g) : Math.Pow(g, 0.5 * depth);
    }

    /// <summary>
    /// The bandwidth widens with frequency: a 500 Hz formant gets 70 Hz.
    /// </summary>
    private static double Mag2(double f, double h2) => Mag2(f, h2, Bandwidth(f));
    /// <summary>
    /// This is the squared magnitude of a two-pole resonator with unit gain at DC. The 1e-9 keeps
    /// the denominator from reaching zero at exact resonance when b is 0.
    /// </summary>
    private static double Mag2(double f, double h2, double b) => f * f * f * f / ((f * f - h2) * (f * f - h2) + h2 * b * b + 1e-9);

    /// <summary>
    /// The weighted log-average (GEOMETRIC mean) of the points' own formants - a track's single
    /// carried vowel. Only points with formants and a saturation of at least 0.5 take part,
    /// weighted by their time span and loudness.
    /// </summary>
    public static double[]? Average(IReadOnlyList<Point> pts)
    {
        var acc = new double[Count];
        double w = 0;
        for (int k = 0; k < pts.Count; k++)
        {
            double[]? f = pts[k].Formants;
            // A point with too few formants is skipped the same way as a point with none.
            if (f is null || f.Length < Count || pts[k].Saturation < 0.5)   // the body isn't sounding here - take no part
            {
                continue;
            }
            // The time weight is half the gap to each neighbour, so end points count half a gap.
            // It has a floor of 5 ms so that tied times still count. The loudness factor maps -20
            // dB to 0.1, and anything above 0 dB is capped at 1.
            double weight = Math.Max(0.005, ((k > 0 ? pts[k].Time - pts[k - 1].Time : 0) + (k + 1 < pts.Count ? pts[k + 1].Time - pts[k].Time : 0)) / 2)
                          * Math.Pow(10, Math.Clamp(pts[k].LoudnessDb, -100, 0) / 20);
            for (int i = 0; i < Count; i++)
            {
                // Each formant is floored at 50 Hz before the log, which keeps zero or negative
                // values from sending the log to -infinity or NaN.
                acc[i] += weight * Math.Log(Math.Max(50.0, f[i]));
            }
            w += weight;
        }
        // If no point qualifies, there is no vowel to report and the result is null rather than
        // zeros.
        if (w <= 0)
        {
            return null;
        }
        var v = new double[Count];
        for (int i = 0; i < Count; i++)
        {
            v[i] = Math.Exp(acc[i] / w);
        }
        return v;
    }

    /// <summary>
    /// <b>Voiceness</b> - how much a track SOUNDS voiced. Derived, never stored: the clamped
    /// <see cref="Top"/> times <see cref="Motion"/>.
    /// </summary>
    public static double Voiceness(double vocal)
        => Math.Clamp(Top, 0.0, 1.0) * Motion(vocal);

    /// <summary>
    /// One layer's texture with its odd/even balance, inharmonicity, unison detune and tilt offset
    /// zeroed, for a voiced layer.
    /// </summary>
    public static TextureParams VoicedTexture(TextureParams t)
        => t with { OddEven = 0.0, Inharmonicity = 0.0, UnisonCents = 0.0, TiltOffset = 0.0 };

    /// <summary>A voice's tilt, signed: rests at 0 for a hue of 0.45, bright positive, dark negative.</summary>
    public static double VoiceTilt(double hue) => 0.6 * (hue - 0.45);

    /// <summary>A neutral tract's response at <paramref name="hz"/>, squared - the term
    /// <see cref="Gain"/> divides out, plus two fixed upper resonances.</summary>
    public static double NeutralTract2(double hz)
    {
        double h2 = hz * hz;
        double n2 = 1.0;
        for (int i = 0; i < Count; i++)
        {
            n2 *= Mag2(Neutral[i], h2);
        }
        // The two upper resonances at 3500 Hz and 4500 Hz are not divided out by Gain, so callers
        // always get them here.
        return n2 * Mag2(3500, h2, 200) * Mag2(4500, h2, 300);
    }

    /// <summary>How far the formants apply, 0 to 1, rising over the lower half of
    /// <paramref name="vocal"/>.</summary>
    public static double Depth(double vocal) => Math.Clamp(2 * vocal, 0.0, 1.0);

    /// <summary>The upper half of <paramref name="vocal"/>, rescaled to 0 to 1.</summary>
    public static double Motion(double vocal) => Math.Clamp(2 * vocal - 1, 0.0, 1.0);
}
