namespace Tests;

/// <summary>Test signals made in code.</summary>
public static class Tones
{
    /// <summary>A sung-like tone: a few harmonics with a soft attack and release.</summary>
    public static float[] Sung(double hz, double sec, int rate = 48000, double amp = 0.5)
    {
        int n = (int)(sec * rate);
        var x = new float[n];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)rate, env = Math.Min(1, Math.Min(t / 0.05, (sec - t) / 0.05));
            double v = 0;
            for (int k = 1; k <= 5; k++) v += Math.Sin(2 * Math.PI * hz * k * t) / k;
            x[i] = (float)(amp * env * v / 2);
        }
        return x;
    }

    /// <summary>The strongest frequency of a signal, found by autocorrelation between lo and hi Hz.</summary>
    public static double PitchOf(float[] x, int rate, double lo = 60, double hi = 1500)
    {
        int from = x.Length / 4, len = Math.Min(x.Length / 2, rate / 5);
        int min = (int)(rate / hi), max = (int)(rate / lo);
        var r = new double[max + 2];
        for (int lag = min; lag <= max + 1; lag++)
            for (int i = from; i < from + len; i++) r[lag] += x[i] * x[i + lag];
        double top = r.Max();
        // The first peak near the top is the period; later ones are its multiples.
        int best = Enumerable.Range(min + 1, max - min).First(l => r[l] >= 0.9 * top && r[l] >= r[l - 1] && r[l] >= r[l + 1]);
        return rate / (double)best;
    }
}
