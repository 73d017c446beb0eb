/*
 * Computes a forward DFT in place, unscaled, with an iterative radix-2 scheme: both arrays are
 * reordered by bit-reversed index, then butterflies of doubling length combine them; im is indexed
 * by re's length.
 */
using System;

namespace ObtaRen.Analysis;

/// <summary>In-place radix-2 FFT. Length must be a power of two.</summary>
public static class Fft
{
    public static void Forward(double[] re, double[] im)
    {
        int n = re.Length;
        // Clearing the lowest set bit leaves zero only for powers of two, so 12 & 11 = 8 throws;
        // length zero passes and does nothing.
        if ((n & (n - 1)) != 0) { throw new ArgumentException("FFT length must be a power of two."); }

        // Bit-reversal permutation.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Counts j in reversed bit order; for n = 8, j = 4 (100) becomes 2 (010).
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            // Swapping only when i < j exchanges each pair once.
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Butterflies.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wlenRe = Math.Cos(ang), wlenIm = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wRe = 1, wIm = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int u = i + k, v = i + k + len / 2;
                    double vRe = re[v] * wRe - im[v] * wIm;
                    double vIm = re[v] * wIm + im[v] * wRe;
                    re[v] = re[u] - vRe;
                    im[v] = im[u] - vIm;
                    re[u] += vRe;
                    im[u] += vIm;
                    // The old wRe is kept until wIm has been updated from it.
                    double nwRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nwRe;
                }
            }
        }
    }
}
