/*
 * Provides the synth's per-sample building blocks: a seeded noise source, a two-pole filter, and
 * banks, combs and a reverb built on filters and delays. Biquad does the filtering inside Body and
 * ShapeBank, which each sum several bandpasses run in parallel, while the pitch Comb and Reverb
 * keep their own circular delay buffers. Each processor keeps state from one call to the next, so
 * every voice needs its own instances, fed one sample at a time. Filter coefficients come from the
 * Set and Configure methods, and Reset, where present, clears history but keeps coefficients.
 */
namespace ObtaRen.Synth;

/// <summary>Deterministic xorshift generator: the same seed gives the same sequence.</summary>
public sealed class Rng
{
    private ulong _s;
    /// <summary>
    /// A zero state would stay zero forever under the shifts and XORs, so seed 0 is replaced by a
    /// fixed nonzero value.
    /// </summary>
    public Rng(ulong seed) { _s = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }
    public double NextDouble()
    {
        _s ^= _s << 13; _s ^= _s >> 7; _s ^= _s << 17;
        // The top 53 bits scaled by 2^-53 give a double in [0, 1): zero can occur, one cannot.
        return (_s >> 11) * (1.0 / (1UL << 53));
    }
    public double NextBipolar() => NextDouble() * 2.0 - 1.0;
}

public sealed class Biquad
{
    private double _b0, _b1, _b2, _a1, _a2, _z1, _z2;

    public void SetLowpass(double fc, double q, double sr)
    {
        // Keeps the cutoff between 10 Hz and 45% of the sample rate, below Nyquist; at 48 kHz the
        // cap is 21.6 kHz. Math.Clamp throws if sr * 0.45 is under 10.
        fc = Math.Clamp(fc, 10, sr * 0.45);
        double w = 2 * Math.PI * fc / sr, cw = Math.Cos(w), al = Math.Sin(w) / (2 * q);
        double a0 = 1 + al;
        // Every coefficient is divided by a0, so Process can treat the leading feedback
        // coefficient as 1.
        _b0 = (1 - cw) / 2 / a0; _b1 = (1 - cw) / a0; _b2 = _b0;
        _a1 = -2 * cw / a0; _a2 = (1 - al) / a0;
    }

    /// <summary>Constant 0 dB peak gain, so centre frequencies can be swept freely.</summary>
    public void SetBandpass(double fc, double q, double sr)
    {
        fc = Math.Clamp(fc, 10, sr * 0.45);
        double w = 2 * Math.PI * fc / sr, cw = Math.Cos(w), al = Math.Sin(w) / (2 * q);
        double a0 = 1 + al;
        // b1 is zero and b2 is minus b0, so this filter passes nothing at DC or at Nyquist.
        _b0 = al / a0; _b1 = 0; _b2 = -al / a0;
        _a1 = -2 * cw / a0; _a2 = (1 - al) / a0;
    }

    public void Reset() { _z1 = 0; _z2 = 0; }

    public double Process(double x)
    {
        // Transposed direct form II: _z1 and _z2 carry the two-sample history, and each call must
        // update them in this order.
        double y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }
}

/// <summary>A resonant body of four parallel bands. Each band's gain is scaled by
/// sqrt(Q), so narrow bands keep their weight.</summary>
public sealed class Body
{
    private readonly Biquad[] _f = { new(), new(), new(), new() };
    private readonly double[] _g = new double[4];
    private double _mix;

    /// <summary>scaleOverride, when given, replaces the pitch-tracking scale of the bands.</summary>
    public void Configure(TextureParams t, double rootHz, double sr, double? scaleOverride = null)
    {
        // With no override and pitch tracking on, band centres scale by rootHz/261.63, so a root
        // of 523.26 Hz doubles every centre.
        double scale = scaleOverride ?? (t.BodyTracksPitch ? rootHz / 261.63 : 1.0);
        for (int i = 0; i < 4; i++)
        {
            var r = t.Body[i];
            _f[i].SetBandpass(r.FreqHz * scale, r.Q, sr);
            // For example, Q 4 doubles the band's gain.
            _g[i] = r.Gain * Math.Sqrt(r.Q);
        }
        _mix = t.BodyMix;
    }

    public void Reset() { foreach (var f in _f) f.Reset(); }

    public double Process(double x) => Process(x, _mix);

    /// <summary>Mix taken per sample, for bodies that grow as the voice goes on.</summary>
    public double Process(double x, double mix)
    {
        double sum = 0;
        for (int i = 0; i < 4; i++) sum += _g[i] * _f[i].Process(x);
        // Mix 0 returns the input unchanged; mix 1 returns half the weighted band sum with no dry
        // signal.
        return (1 - mix) * x + mix * sum * 0.5;
    }
}

/// <summary>A delay of one pitch period with feedback, read with linear interpolation.</summary>
public sealed class Comb
{
    private readonly double[] _buf = new double[4096];
    private int _w;

    public void Reset() { Array.Clear(_buf); _w = 0; }

    public double Process(double x, double periodSamples, double feedback)
    {
        // A period of at least 2 keeps both interpolation taps behind the write slot, and at most
        // length minus 2 keeps them from wrapping onto it.
        double n = Math.Clamp(periodSamples, 2, _buf.Length - 2);
        // Example: _w 1 and a period of 2.5 give r = 4094.5, so taps 4094 and 4095 are blended
        // half and half.
        double r = _w - n; if (r < 0) r += _buf.Length;
        int i = (int)r, j = (i + 1) % _buf.Length;
        double d = r - i;
        double delayed = _buf[i] + (_buf[j] - _buf[i]) * d;
        // The buffer stores y unscaled; only the returned value is doubled.
        double y = x * (1 - feedback) + feedback * delayed;
        _buf[_w] = y;
        _w = (_w + 1) % _buf.Length;
        return y * 2;
    }
}

/// <summary>Bandpass filters at the spectral shape's band centres, each weighted
/// by the shape's level in dB.</summary>
public sealed class ShapeBank
{
    private readonly Biquad[] _bp;
    private readonly double[] _g;

    public ShapeBank(double sr)
    {
        int n = Model.SpectralShape.Bands;
        _bp = new Biquad[n]; _g = new double[n];
        for (int i = 0; i < n; i++)
        {
            _bp[i] = new Biquad();
            // Centres are capped at 40% of the sample rate and every band uses Q 1.41; gains start
            // at 1, so the bank is flat until SetShape.
            _bp[i].SetBandpass(Math.Min(Model.SpectralShape.Centres[i], sr * 0.4), 1.41, sr);
            _g[i] = 1;
        }
    }

    public void SetShape(double[] shapeDb, double amount, double shift = 1.0)
    {
        for (int i = 0; i < _g.Length; i++)
        {
            // With shift 1 each band reads its own entry, so shapeDb needs at least Bands entries;
            // otherwise SpectralShape.At is asked for the level at the centre divided by shift.
            double db = shift == 1.0 ? shapeDb[i] : Model.SpectralShape.At(shapeDb, Model.SpectralShape.Centres[i] / shift);
            // amount scales the dB before conversion: amount 0.5 at -12 dB gives 10^-0.3, about
            // 0.50, and amount 0 leaves every gain at 1.
            _g[i] = Math.Pow(10.0, amount * db / 20.0);
        }
    }

    public void Reset() { foreach (var f in _bp) f.Reset(); }

    public double Process(double x)
    {
        double s = 0;
        for (int i = 0; i < _bp.Length; i++) s += _g[i] * _bp[i].Process(x);
        return s;
    }
}

/// <summary>Small Schroeder reverb.</summary>
public sealed class Reverb
{
    private readonly Comb[] _combs;
    private readonly Allpass[] _aps;

    public Reverb(double sr)
    {
        // Delay lengths are given for 44.1 kHz and scaled by the rate; at 48 kHz the 1116-sample
        // comb becomes 1214.
        double s = sr / 44100.0;
        // Inside Reverb, Comb resolves to the nested class below, not the top-level pitch comb.
        _combs = new[] { 1116, 1188, 1277, 1356 }
            .Select(l => new Comb((int)(l * s), 0.84, 0.25)).ToArray();
        _aps = new[] { 556, 441 }.Select(l => new Allpass((int)(l * s), 0.5)).ToArray();
    }

    public double Process(double x)
    {
        double sum = 0;
        // Four combs run in parallel on a quarter of the input each, and their sum then passes
        // through the two allpasses in series.
        foreach (var c in _combs) sum += c.Process(x * 0.25);
        foreach (var a in _aps) sum = a.Process(sum);
        return sum;
    }

    private sealed class Comb
    {
        private readonly double[] _buf;
        private int _i;
        private readonly double _fb, _damp;
        private double _lp;
        public Comb(int len, double fb, double damp) { _buf = new double[len]; _fb = fb; _damp = damp; }
        public double Process(double x)
        {
            double y = _buf[_i];
            // A one-pole lowpass in the feedback path: with damp 0.25 each pass keeps 75% of the
            // new value, so highs decay faster than lows.
            _lp = y * (1 - _damp) + _lp * _damp;
            _buf[_i] = x + _lp * _fb;
            _i = (_i + 1) % _buf.Length;
            return y;
        }
    }

    private sealed class Allpass
    {
        private readonly double[] _buf;
        private int _i;
        private readonly double _g;
        public Allpass(int len, double g) { _buf = new double[len]; _g = g; }
        public double Process(double x)
        {
            double b = _buf[_i];
            double y = -x + b;
            // The buffer stores the input plus the delayed value times _g, while the output is the
            // delayed value minus the input.
            _buf[_i] = x + b * _g;
            _i = (_i + 1) % _buf.Length;
            return y;
        }
    }
}
