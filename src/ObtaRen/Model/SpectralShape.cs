namespace ObtaRen.Model;

using ObtaRen.Synth;

/// <summary>The hue ring's shape: a per-band spectral value over fixed band centres.</summary>
public static class SpectralShape
{
    /// <summary>Band centres in Hz.</summary>
    public static readonly double[] Centres = [125, 250, 500, 1000, 2000, 4000, 6730];

    /// <summary>Band count, derived from <see cref="Centres"/> - one place to change.</summary>
    public static int Bands => Centres.Length;

    /// <summary>Shape value at an arbitrary frequency, log2-linearly interpolated between band centres.</summary>
    public static double At(double[] shape, double hz)
    {
        // Outside the band range the edge band's value is held rather than extrapolated.
        if (hz <= Centres[0])
        {
            return shape[0];
        }
        if (hz >= Centres[^1])
        {
            return shape[^1];
        }
        double logHz = Math.Log2(hz);
        for (int i = 1; i < Centres.Length; i++)
        {
            if (hz <= Centres[i])
            {
                // Interpolating in log2 places 707 Hz halfway between the 500 Hz and 1000 Hz
                // bands.
                double lo = Math.Log2(Centres[i - 1]), hi = Math.Log2(Centres[i]);
                double t = (logHz - lo) / (hi - lo);
                return shape[i - 1] + (shape[i] - shape[i - 1]) * t;
            }
        }
        return shape[^1];
    }
}
