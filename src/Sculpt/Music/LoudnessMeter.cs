/*
 * Measures integrated loudness of multichannel 48 kHz audio. Add filters each channel through two
 * cascaded biquads, sums the squared outputs across channels and stores one mean-square value per
 * 100 ms sub-block. Integrated then averages overlapping 400 ms blocks, applies the absolute and
 * relative gates and returns LUFS. Filter and sub-block state persist between Add calls.
 */
namespace Sculpt.Music;
using System.Linq;
using Math = System.Math;

/// <summary>K-weighted loudness (LUFS). Einspielen (-14 LUFS). ITU-R BS.1770-4.</summary>
public sealed class LoudnessMeter
{
    public const double TargetLufs = -14.0;

    private const int Rate = 48000;
    /// <summary>
    /// 100 * 48000 / 1000 = 4800 frames; input is assumed to be at 48 kHz.
    /// </summary>
    private const int Sub = 100 * Rate / 1000; // 100 ms sub-blocks
    private readonly int channels;
    private readonly double[] z1, z2, w1, w2;
    private double subSum;
    /// <summary>
    /// A partly filled sub-block carries over to the next Add call, so chunk lengths need not
    /// divide 4800.
    /// </summary>
    private int subCount;
    private readonly System.Collections.Generic.List<double> subs = new();

    public LoudnessMeter(int channels)
    {
        this.channels = channels;
        z1 = new double[channels]; z2 = new double[channels];
        w1 = new double[channels]; w2 = new double[channels];
    }

    const double B0 = 1.53512485958697, B1 = -2.69169618940638, B2 = 1.19839281085285,
        A1 = -1.69065929318241, A2 = 0.73248077421585;
    const double C0 = 1.0, C1 = -2.0, C2 = 1.0, D1 = -1.99004745483398, D2 = 0.99007225036621;

    public void Add(float[][] x, int n, int from = 0)
    {
        for (int t = from; t < from + n; t++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                double v = x[c][t];
                // Transposed direct form II: z1/z2 hold the first stage's state, and w1/w2 hold
                // the second's, which filters that output y.
                double y = B0 * v + z1[c];
                z1[c] = B1 * v - A1 * y + z2[c];
                z2[c] = B2 * v - A2 * y;
                double z = C0 * y + w1[c];
                w1[c] = C1 * y - D1 * z + w2[c];
                w2[c] = C2 * y - D2 * z;
                sum += z * z;
            }
            subSum += sum;
            if (++subCount == Sub)
            {
                // Mean square per frame over the sub-block, with channels summed unweighted.
                subs.Add(subSum / Sub);
                subSum = 0; subCount = 0;
            }
        }
    }

    // BS.1770 gating blocks are 400 ms long with a 100 ms hop: each block is the average of four
    // consecutive 100 ms sub-blocks.
    public double Integrated()
    {
        var avg = new System.Collections.Generic.List<double>();
        // With fewer than four sub-blocks (under 400 ms), avg is empty and the result is negative
        // infinity.
        for (int i = 3; i < subs.Count; i++) avg.Add((subs[i] + subs[i - 1] + subs[i - 2] + subs[i - 3]) / 4);
        // Requiring b > 0 keeps Log10 finite.
        var abs = avg.Where(b => b > 0 && Lk(b) > -70).ToList(); // -70 LUFS absolute gate
        if (abs.Count == 0) return double.NegativeInfinity;
        double gate = Lk(abs.Average()) - 10;                    // -10 LU relative gate
        var g = abs.Where(b => Lk(b) > gate).ToList();
        return g.Count > 0 ? Lk(g.Average()) : double.NegativeInfinity;
    }

    /// <summary>
    /// A mean square of 1.0 gives -0.691 LUFS.
    /// </summary>
    internal static double Lk(double ms) => -0.691 + 10 * Math.Log10(ms);
}
