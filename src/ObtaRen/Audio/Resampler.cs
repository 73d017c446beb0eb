/*
 * Changes a float signal's sample rate with a windowed-sinc filter. When the rates reduce to a
 * small enough ratio, a precomputed polyphase table of filter taps is used; otherwise each output
 * sample computes its taps directly. Both paths weight the same taps.
 */
namespace ObtaRen.Audio;

/// <summary>
/// Windowed-sinc resampling (Blackman window, 16 zero-crossings by default).
/// </summary>
public static class Resampler
{
	public static float[] Resample(float[] input, int inRate, int outRate, int zeroCrossings = 16)
	{
		// Equal rates still return a copy, so the caller may change the result without touching
		// the input.
		if (inRate == outRate) return (float[])input.Clone();
		double ratio = (double)outRate / inRate;
		double cutoff = Math.Min(1.0, ratio) * 0.95;
		// Each side gets enough taps to span zeroCrossings lobes of the lowered sinc: 48000 to
		// 44100 gives cutoff 0.8728 and r = ceil(18.33) = 19.
		int r = (int)Math.Ceiling(zeroCrossings / cutoff);
		int outLen = (int)Math.Floor(input.Length * ratio);
		var output = new float[outLen];
		// Downsampling lowers the cutoff to keep aliasing out. Polyphase
		// coefficient tables replace the per-sample sinc evaluation when they
		// fit the budget (l/m with g=gcd(inRate,outRate); same math out).
		int g = Gcd(inRate, outRate);
		// For 48000 to 44100, g = 300, so l = 147 phases and m = 160 input steps per l outputs.
		int l = outRate / g, m = inRate / g;
		if ((long)l * 2 * r <= 4_194_304)
		{
			var kernel = new double[l * 2 * r];
			for (int j = 0; j < l; j++)
			{
				double frac = (double)j / l;
				for (int k = 0; k < 2 * r; k++)
				{
					double d = frac - (k - r + 1);
					kernel[j * 2 * r + k] = cutoff * Sinc(cutoff * d) * Blackman(d / r);
				}
			}
			for (int i = 0; i < outLen; i++)
			{
				// Output i sits at source position i·m/l, which is input index i0 plus the
				// fraction phase/l.
				long num = (long)i * m;
				int i0 = (int)(num / l);
				int phase = (int)(num % l);
				int start = i0 - r + 1;
				int jphase = phase * 2 * r;
				// Taps that fall before the input's start or past its end are skipped, which
				// treats the signal as zero outside it.
				int k0 = Math.Max(0, -start);
				int k1 = Math.Min(2 * r, input.Length - start);
				double sum = 0;
				for (int k = k0; k < k1; k++) sum += input[start + k] * kernel[jphase + k];
				output[i] = (float)sum;
			}
			return output;
		}
		for (int i = 0; i < outLen; i++)
		{
			double srcPos = i / ratio;
			int center = (int)Math.Floor(srcPos);
			double sum = 0;
			for (int k = center - r + 1; k <= center + r; k++)
			{
				if (k < 0 || k >= input.Length) continue;
				double d = srcPos - k;
				double w = Blackman(d / r);
				sum += input[k] * cutoff * Sinc(cutoff * d) * w;
			}
			output[i] = (float)sum;
		}
		return output;
	}

	static int Gcd(int a, int b) { while (b != 0) { (a, b) = (b, a % b); } return a; }

	static double Sinc(double x) => Math.Abs(x) < 1e-12 ? 1.0 : Math.Sin(Math.PI * x) / (Math.PI * x);

	static double Blackman(double x)
	{
		if (Math.Abs(x) >= 1) return 0;
		double a = Math.PI * (x + 1);
		return 0.42 - 0.5 * Math.Cos(a) + 0.08 * Math.Cos(2 * a);
	}
}
