using ObtaRen.Analysis;

namespace ObtaRen.Audio;

/// <summary>
/// Trims what the mic heard around the speech: a high-pass takes off the
/// handling thump and rumble, the quietest stretch of the take speaks for
/// the room, and the span around the voice survives.
/// </summary>
public static class PhoneCleanup
{
	public const double HighPassHz = 70;   // below a voice; above most handling thumps
	public const double OverRoom = 4;
	public const double UnderPeakDb = 36;

    /// <summary>How far under the loudest block the quietest stretch must be to count as the room.</summary>
	public const double RoomUnderPeakDb = 18;

    public const double PadBeforeSec = 0.03;
	public const double PadAfterSec = 0.15;				// releases roll off
    public const double JoinGapSec = 0.25;

    /// <summary>A short region this early at the front is the countdown's tap, not speech.</summary>
    public const double TapMaxSec = 0.35;
	public const double TapWithinSec = 0.6;

    /// <summary>
    /// High-pass, the room's own noise reduction when the take holds a quiet enough
    /// stretch, then a trim to the span around the voice. Takes shorter than a tenth
    /// of a second come back as they are.
    /// </summary>
	public static float[] Clean(float[] x, int rate)
	{
		// Below a tenth of a second, 4800 samples at 48 kHz, there is too little to measure.
		if (x.Length < rate / 10) return x;
        x = HighPass(x, rate);
		// Blocks last 10 ms.
		int block = Math.Max(1, rate / 100);
		var level = BlockRms(x, block);
        // The quietest 0.3 s stretch of the take is taken as the room.
        int quietN = Math.Max(1, (int)(0.3 * rate / block));
		// The take must be longer than twice the quiet window for its quietest stretch to be told
		// apart from the voice.
		if (level.Length > quietN * 2)
		{
			double least = double.MaxValue;
			int at = 0;
			double sum = 0;
			for (int i = 0; i < level.Length; i++)
			{
				sum += level[i] * level[i];
				if (i >= quietN) sum -= level[i - quietN] * level[i - quietN];
				// A sliding sum of squared block levels; at records where the quietest 0.3 s
				// window begins.
				if (i >= quietN - 1 && sum < least) { least = sum; at = i - quietN + 1; }
			}
			int tailFrom = at * block;
			int tailTo = Math.Min(x.Length, (at + quietN) * block);
			// The stretch counts as room only when it is at least 18 dB under the loudest block.
			if (Math.Sqrt(least / quietN) < level.Max() * Math.Pow(10, -RoomUnderPeakDb / 20))
			{
				var profile = NoiseReducer.Profile(x.AsSpan(tailFrom, tailTo - tailFrom));
				// The levels are measured again on the cleaned take.
				if (profile is not null)
				{
					x = NoiseReducer.Clean(x, profile);
					level = BlockRms(x, block);
				}
			}
		}
		double peakRms = level.Max();
		if (peakRms <= 0) return x;

		var quiet = level.ToArray();
		Array.Sort(quiet);
		// The floor sits well above the quieter blocks and the peak's lower
		// reaches, but never above the room limit under the peak.
		double floor = Math.Min(
			Math.Max(quiet[quiet.Length / 10] * OverRoom, peakRms * Math.Pow(10, -UnderPeakDb / 20)),
			peakRms * Math.Pow(10, -RoomUnderPeakDb / 20));
		var regions = new List<(int a, int b)>();
		        int joinGap = (int)(JoinGapSec * rate / block);
        for (int k = 0; k < level.Length; k++)
		{
			if (level[k] < floor) continue;
			// Blocks within 0.25 s of the last region merge into it, so short pauses between words
			// do not split the speech.
			if (regions.Count > 0 && k - regions[^1].b <= joinGap)
				regions[^1] = (regions[^1].a, k + 1);
			else regions.Add((k, k + 1));
		}
		if (regions.Count == 0) return x;

		// The countdown's tap reads as speech to this floor and arrives just
		// ahead of the voice: a single short region near the front, with more
		// to follow, is that tap and is dropped.
		if (regions.Count > 1
			&& regions[0].a * block < TapWithinSec * rate
			&& (regions[0].b - regions[0].a) * block < TapMaxSec * rate)
			regions.RemoveAt(0);

		int from = Math.Max(0, regions[0].a * block - (int)(PadBeforeSec * rate));
		int to = Math.Min(x.Length, regions[^1].b * block + (int)(PadAfterSec * rate));
		// A span under 50 ms is treated as noise, and the whole take is kept.
		if (to - from < rate / 20) return x;   // nothing real survived

		// Short linear fades at both ends keep the cut from clicking.
		var o = x[from..to];
		// Fades last 5 ms, 240 samples at 48 kHz, but never more than a quarter of the clip.
		int fadeN = Math.Min(o.Length / 4, rate / 200);
		for (int i = 0; i < fadeN; i++)
		{
			float w = (float)i / fadeN;
			o[i] *= w;
			o[^(i + 1)] *= w;
		}
		return o;
	}

	static double[] BlockRms(float[] x, int block)
	{
		// Trailing samples that fill less than a whole block are left unmeasured.
		var o = new double[x.Length / block];
		for (int i = 0; i < o.Length; i++)
		{
			double s = 0;
			for (int j = 0; j < block; j++)
			{
				double v = x[i * block + j];
				s += v * v;
			}
			o[i] = Math.Sqrt(s / block);
		}
		return o;
	}

	/// <summary>Fourth-order Butterworth high-pass as two cascaded biquads (-24 dB per octave below the corner).</summary>
	static float[] HighPass(float[] x, int rate)
	{
		var o = (float[])x.Clone();
		double w0 = 2 * Math.PI * HighPassHz / rate;
		double cos = Math.Cos(w0), sin = Math.Sin(w0);
		// Butterworth pair: Qs at 1/(2·cos(π(2k+1)/8)).
		foreach (double q in new double[] { 0.5411961, 1.306563 })
		{
			double alpha = sin / (2 * q);
			double a0 = 1 + alpha;
			double b0 = (1 + cos) / 2 / a0, b1 = -(1 + cos) / a0, b2 = b0;
			double a1 = -2 * cos / a0, a2 = (1 - alpha) / a0;
			// Past inputs start at the first sample so a DC offset does not begin with a step,
			// though the outputs start at zero.
			double x1 = o[0], x2 = o[0], y1 = 0, y2 = 0;
			for (int i = 0; i < o.Length; i++)
			{
				double h = o[i];
				double y = b0 * h + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
				x2 = x1; x1 = h; y2 = y1; y1 = y;
				o[i] = (float)y;
			}
		}
		return o;
	}
}
