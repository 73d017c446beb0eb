using ObtaRen.Analysis;

namespace ObtaRen.Audio;

/// <summary>
/// Spectral noise reduction against a profile of the room's own noise: every
/// frequency bin is turned down toward that profile. A per-bin gate rather
/// than spectral subtraction, with 20 dB of reduction at most.
/// </summary>
public static class NoiseReducer
{
	public const int FftSize = 1024;                // ~21 ms at 48 kHz
	public const int Hop = FftSize / 4;             // 75% overlap
	public const double MaxReductionDb = 20;
	public const double OverSubtract = 2;           // how far above the room a bin may rest

	/// <summary>
	/// The room itself, as the mean power per bin of the quieter half of its
	/// frames. Null when the span holds fewer than four frames.
	/// </summary>
	public static double[]? Profile(ReadOnlySpan<float> noise)
	{
		// The count of whole frames at the hop: 48000 samples give (48000-1024)/256+1 = 184
		// frames.
		int frames = (noise.Length - FftSize) / Hop + 1;
		if (frames < 4) return null;
		var win = Hann(FftSize);
		var re = new double[FftSize];
		var im = new double[FftSize];
		var spec = new double[frames][];
		var energy = new double[frames];
		for (int f = 0; f < frames; f++)
		{
			for (int i = 0; i < FftSize; i++) { re[i] = noise[f * Hop + i] * win[i]; im[i] = 0; }
			Fft.Forward(re, im);
			// 513 bins cover DC up to Nyquist of a 1024-point transform; the mirrored half carries
			// no new information.
			var row = new double[513];
			for (int k = 0; k <= 512; k++)
			{
				row[k] = re[k] * re[k] + im[k] * im[k];
				energy[f] += row[k];
			}
			spec[f] = row;
		}
		// The quieter half of the frames is the room.
		double halfValue = energy.OrderBy(e => e).ElementAt(frames / 2);
		var profile = new double[513];
		int used = 0;
		for (int f = 0; f < frames; f++)
		{
			if (energy[f] > halfValue) continue;
			for (int k = 0; k < profile.Length; k++) profile[k] += spec[f][k];
			used++;
		}
		// Max guards against division by zero, though at least one frame is always at or below the
		// median.
		for (int k = 0; k < profile.Length; k++) profile[k] /= Math.Max(1, used);
		return profile;
	}

	/// <summary>The profile's total level in dB, for the chat's readout.</summary>
	public static double LevelDb(double[] profile)
	{
		double sum = profile[0] + profile[^1];   // one-sided: the inner bins count twice
		for (int k = 1; k < profile.Length - 1; k++) sum += 2 * profile[k];
		double rms = sum / (FftSize * FftSize * 0.375);   // the Hann window's mean square is 3/8
		return 10 * Math.Log10(rms + 1e-20);
	}

	/// <summary>weight = max(floor, sqrt(1 - OverSubtract·noise/power)), power smoothed across frames.</summary>
	public static float[] Clean(ReadOnlySpan<float> x, double[] profile)
	{
		int n = x.Length;
		var y = new double[n + FftSize];
		// The count covers the padded length, so the last frame still reaches the end of the
		// input.
		int frames = (n + FftSize) / Hop;
		var win = Hann(FftSize);
		var re = new double[FftSize];
		var im = new double[FftSize];
		const int Bins = 513;                    // one-sided
		var gates = new double[Bins];
		var smooth = new double[Bins];
		Array.Fill(smooth, 1.0);
		var power = new double[Bins];
		// A 20 dB cap gives a floor of 0.1 on amplitude.
		double floor = Math.Pow(10, -(MaxReductionDb / 20));
		const int Pad = FftSize / 2;             // frames centred on each hop
		for (int f = 0; f < frames; f++)
		{
			int c0 = f * Hop - Pad;
			for (int i = 0; i < FftSize; i++)
			{
				int at = c0 + i;
				// Frames that reach past either end see zeros there.
				re[i] = at >= 0 && at < n ? x[at] * win[i] : 0;
				im[i] = 0;
			}
			Fft.Forward(re, im);
			// Each bin's power, smoothed across frames from the first one on,
			// is gated against the room's profile.
			for (int k = 0; k < Bins; k++)
			{
				double now = re[k] * re[k] + im[k] * im[k];
				// Smoothing weights the current frame 0.4 and the past 0.6, which damps flicker in
				// the gate.
				power[k] = f == 0 ? now : 0.6 * power[k] + 0.4 * now;
				// With OverSubtract 2, a bin is cut all the way to the floor once its power is at
				// most twice the room's.
				double w = power[k] > 0 ? Math.Sqrt(Math.Max(0, 1 - OverSubtract * profile[k] / power[k])) : 0;
				gates[k] = Math.Max(floor, w);
			}
			// Smooth the gate across neighbouring bins and let it fall only
			// slowly from one frame to the next.
			for (int k = 0; k < Bins; k++)
			{
				double g = (gates[Math.Max(0, k - 1)] + 2 * gates[k] + gates[Math.Min(Bins - 1, k + 1)]) / 4;
				// Gate drops are slowed: a falling gate keeps 65% of its last value each frame,
				// while rises take effect at once.
				g = Math.Max(g, 0.65 * smooth[k] + 0.35 * g);
				smooth[k] = g;
			}
			for (int k = 0; k < Bins; k++)
			{
				re[k] *= smooth[k]; im[k] *= smooth[k];
				// DC and Nyquist have no mirror; the other bins are mirrored conjugate so the
				// inverse comes out real.
				if (k > 0 && k < 512)
				{
					re[FftSize - k] = re[k];
					im[FftSize - k] = -im[k];
				}
			}
			for (int i = 0; i < FftSize; i++) im[i] = -im[i];
			// Inverse via the same forward transform: conj(FFT(conj(X))) = IFFT(X).
			Fft.Forward(re, im);
			for (int i = 0; i < FftSize; i++)
			{
				int at = c0 + i + Pad;
				// Synthesis applies the window again, which is why the overlap sum is normalised
				// by 1.5.
				if (at >= 0 && at < y.Length) y[at] += re[i] / FftSize * win[i];
			}
		}
		var o = new float[n];  // /1.5: the squared Hann windows at 75% overlap sum to 1.5
		// The output is read from Pad on, undoing the half-frame shift of the centred frames.
		for (int i = 0; i < n; i++) o[i] = (float)(y[i + Pad] / 1.5);
		return o;
	}

	static double[] Hann(int n)
	{
		var w = new double[n];
		for (int i = 0; i < n; i++)
			w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
		return w;
	}
}
