/*
 * Renders a Sound offline into a mono float buffer at the requested rate. Render allocates dry and
 * reverb-send buses sized to the duration plus a 2 s tail. Each layer (RenderRibbon) and then each
 * hit (RenderHit) adds into both buses with its own seed. Render then runs the send through Reverb
 * and adds it to the dry bus, and Finish trims, fades and peak-normalises the mix. RenderRibbon
 * walks a layer in 64-sample blocks and reads interpolated control values from Evaluate at each
 * block edge; Evaluate's segment cursor must only move forward in time.
 */
using ObtaRen.Model;

namespace ObtaRen.Synth;

// Offline reference renderer. Reads the model, writes a float[].
public static class SynthReference
{
	/// <summary>
	/// Pitch, hue, filter and texture change only at block edges; loudness, saturation and value
	/// are interpolated per sample inside a block.
	/// </summary>
	private const int Block = 64;          // control-rate period. 1.3 ms.
	private const int MaxPartials = 64;
	private const double ReverbTailSec = 2.0;

	public static RenderResult Render(Sound sound, int sampleRate = 48000)
	{
		double sr = sampleRate;
		// Example: a 1.5 s sound at 48 kHz gives (1.5 + 2) × 48000 = 168000 samples, leaving room
		// for the reverb tail.
		int tot = (int)((sound.DurationSec + ReverbTailSec) * sr);
		var dry = new double[tot];
		var send = new double[tot];
		// The seed goes up once per layer and then once per hit, so a render is repeatable, but
		// adding or reordering layers changes the noise and phases of every later one.
		ulong seed = 0x5EED;

		foreach (var layer in sound.Layers)
			RenderRibbon(layer, sound.RootHz, sr, dry, send, seed++);

		// Hits render into the same bus before reverb.
		foreach (var h in sound.Hits)
			RenderHit(h, sound.RootHz, sr, dry, send, seed++);

		var rev = new Reverb(sr);
		var mix = new double[tot];
		for (int n = 0; n < tot; n++)
			mix[n] = dry[n] + rev.Process(send[n]);

		return Finish(mix, sound, sampleRate);
	}

	private static void RenderRibbon(
		Layer layer, double rootHz, double sr,
		double[] dry, double[] send, ulong seed)
	{
		// Points are sorted because Evaluate assumes ascending times; a lone point is copied 10 ms
		// later so there is always a segment to interpolate over.
		var pts = layer.Points.OrderBy(p => p.Time).ToList();
		if (pts.Count == 0) return;
		if (pts.Count == 1) pts.Add(CloneAt(pts[0], pts[0].Time + 0.010));

		int n0 = Math.Max(0, (int)(pts[0].Time * sr));
		// The ribbon runs 10 ms past its last point and is clipped to the buffer; past the last
		// point Evaluate holds the final values.
		int n1 = Math.Min(dry.Length, (int)((pts[^1].Time + 0.010) * sr));
		if (n1 <= n0) return;

		// Random start phase per voice and partial. Voice 0 = main, 1-2 = unison.
		var phase = new double[3, MaxPartials];
		// One generator per ribbon supplies both the start phases and the per-sample white noise.
		var rng = new Rng(seed * 2654435761UL + 1);
		for (int v = 0; v < 3; v++)
			for (int k = 0; k < MaxPartials; k++)
				phase[v, k] = rng.NextDouble() * Math.PI * 2;
		var drift = new double[3, MaxPartials];   // per-sample phase increment, fixed per block

		var spectra = new double[MaxPartials];
		var body = new Body();
		var noiseBody = new Body();
		var comb = new Comb();
		// Last sample-and-hold noise value, kept across blocks.
		double hold = 0;
		bool isNoise = layer.Type == Articulation.Noise;
		var lp = new Biquad();
		// Output level follower: 30 ms one-pole on signal power.
		double agcPow = 0.25;
		// At 48 kHz, 0.030 × sr is 1440 samples, so the coefficient is about 1/1440 per sample.
		double agcCoef = 1 - Math.Exp(-1 / (0.030 * sr));
		double modPhase = 0;
		int rampSamp = (int)(0.005 * sr);   // 5 ms edge ramps
		int seg = 0;

		for (int n = n0; n < n1; n += Block)
		{
			int n2 = Math.Min(n + Block, n1);
			// Both block ends are evaluated in increasing time, as the forward-only seg cursor
			// needs; a fixes the block's parameters and b gives the end values for the per-sample
			// ramps.
			var a = Evaluate(pts, n / sr, ref seg);
			var b = Evaluate(pts, n2 / sr, ref seg);
			var tx = a.Tex;

			// Modulation lands on Pitch or Loudness depending on its target.
			double vibr = a.ModTarget == ModTarget.Pitch
				? a.ModDepth * Math.Sin(modPhase) : 0;
			// Vibrato reads modPhase as it stands at the block start, so pitch modulation moves in
			// 64-sample steps; Cents of 1200 doubles rootHz.
			double hz = rootHz * Math.Pow(2, (a.Cents + vibr) / 1200);
			body.Configure(tx, rootHz, sr);
			noiseBody.Configure(tx, rootHz, sr);

			// Hue sweeps the lowpass from 300 Hz to 16 kHz; pitched layers keep
			// it at least four times the fundamental.
			double cutoff = Math.Min(300 * Math.Pow(16000.0 / 300, a.Hue), sr * 0.45);
			if (!isNoise)
				cutoff = Math.Min(Math.Max(cutoff, 4 * hz), sr * 0.45);
			lp.SetLowpass(cutoff, 0.707, sr);

			// Two extra voices detuned by ±UnisonCents are added only above 0.01 cents; uni[0]
			// keeps the main voice at pitch.
			int voices = tx.UnisonCents > 0.01 ? 3 : 1;
			var uni = new[] { 0.0, -tx.UnisonCents, tx.UnisonCents };
			// Spectral tilt per partial, computed once per block.
			double centre = -1 + 1.5 * a.Hue + tx.TiltOffset;
			double unisonPow = Math.Pow(2, Math.Abs(tx.UnisonCents) / 1200);
			double vSum = 0;
			int vC = 0;
			for (int kk = 1; kk <= MaxPartials; kk++) {
				double f = kk * hz * Math.Sqrt(1 + tx.Inharmonicity * kk * kk);
				// The stiffness stretch and the upward unison detune are both counted, so no
				// voice's partial reaches 0.45 × sr; a 1000 Hz harmonic tone at 48 kHz stops after
				// partial 21. vC records how many partials are live; entries past it are left from
				// earlier blocks and ignored.
				if (f * unisonPow >= sr * 0.45) break;
				// Even partials are scaled by 1 + OddEven clamped to [0, 2]: −1 removes them, +1
				// doubles them.
				double e = kk % 2 == 0 ? Math.Clamp(1 + tx.OddEven, 0, 2) : 1;
				spectra[kk - 1] = e * Math.Pow(kk, centre - 1);
				vSum += spectra[kk - 1] * spectra[kk - 1];
				for (int v = 0; v < voices; v++)
					drift[v, kk - 1] = 2 * Math.PI * f
						* Math.Pow(2, uni[v] / 1200) / sr;
				vC = kk;
			}
			// A sine of amplitude a has power a²/2, so this sets the summed RMS to 0.5 when
			// partials add incoherently; one partial and one voice gives norm ≈ 0.707.
			double norm = vSum > 0 ? 0.5 / Math.Sqrt(voices * vSum / 2) : 0;
			// Drive runs from 1 to 11 as Distortion goes from 0 to 1; dividing by tanh(gk) maps ±1
			// back to ±1.
			double gk = 1 + 10 * tx.Distortion;
			double tanhGk = Math.Tanh(gk);
			double tuneStep = 2 * Math.PI * a.ModRate / sr;

			for (int i = n; i < n2; i++) {
				// Fraction through the block, 0 at n and just under 1 at the last sample, used for
				// the ramps from a to b.
				double f = (double)(i - n) / (n2 - n);
				double sat = Math.Clamp(a.Sat + (b.Sat - a.Sat) * f, 0, 1);
				double db = a.Db + (b.Db - a.Db) * f;
				double val = a.Value + (b.Value - a.Value) * f;

				double harm = 0;
				// A single 2π subtraction keeps phases wrapped, since each drift stays below 0.45
				// × 2π per sample.
				for (int v = 0; v < voices; v++)
					for (int k = 0; k < vC; k++) {
						harm += spectra[k] * Math.Sin(phase[v, k]);
						double nv = phase[v, k] + drift[v, k];
						phase[v, k] = nv >= 2 * Math.PI ? nv - 2 * Math.PI : nv;
					}
				harm *= norm;

				double white = rng.NextBipolar() * Math.Sqrt(3) * 0.5;
				// Noise share is full at Sat 0 and equals Breath at Sat 1; square-root weights
				// make powers follow sat and nn, so Sat 1 with Breath 0.35 gives noise at about
				// 0.59.
				double nn = 1 - sat + tx.Breath * sat;
				double harmOut = sat > 0 ? body.Process(harm) * Math.Sqrt(sat) : 0;
				if (nn > 0) {
					// The hold is keyed to the absolute sample index: a new noise value every
					// NoiseHold samples, repeated in between.
					if (tx.NoiseHold > 1) {
						if (i % tx.NoiseHold == 0) hold = white;
						white = hold;
					}
					if (tx.NoiseComb > 0)
						white = comb.Process(white, sr / Math.Max(20, hz), tx.NoiseComb);
					harmOut += noiseBody.Process(white, tx.NoiseBodyMix) * Math.Sqrt(nn);
				}
				if (tx.Distortion > 0)
					harmOut = Math.Tanh(gk * harmOut) / tanhGk;
				harmOut = lp.Process(harmOut);
				// Gain drives output RMS toward 0.5 but is capped at 16× (+24 dB) so near-silence
				// is not boosted without bound; 1e-12 keeps the square root finite.
				agcPow += agcCoef * (harmOut * harmOut - agcPow);
				harmOut *= Math.Min(16, 0.5 / Math.Sqrt(agcPow + 1e-12));

				// Loudness modulation reads modPhase per sample and is smooth, unlike the
				// per-block pitch modulation.
				double tune = Math.Sin(modPhase);
				modPhase += tuneStep;
				if (modPhase > 2 * Math.PI) modPhase -= 2 * Math.PI;

				// ModDepth is in dB for loudness and in cents for pitch; depth 3 swings gain by ±3
				// dB.
				double dbNow = db + (a.ModTarget == ModTarget.Loudness ? a.ModDepth * tune : 0);
				double g = Math.Pow(10, dbNow / 20);

				// Hann ramps at both ends of the ribbon.
				double ramp = 1;
				// At 48 kHz each ramp is 240 samples; a ribbon shorter than two ramps gets both
				// multiplied together.
				if (i - n0 < rampSamp)
					ramp = 0.5 - 0.5 * Math.Cos(Math.PI * (i - n0) / rampSamp);
				if (n1 - i < rampSamp)
					ramp *= 0.5 - 0.5 * Math.Cos(Math.PI * (n1 - i) / rampSamp);

				double o = harmOut * g * ramp;
				dry[i] += o;
				// Value 1 sends nothing to the reverb; Value 0 sends 80% of the dry signal.
				send[i] += o * (1 - val) * 0.8;
			}
		}
	}

	/// <summary>
	/// Control values at one instant, interpolated between two neighbouring points.
	/// </summary>
	private struct State
	{
		public double Db, Cents, Hue, Sat, Value;
		// Blended by TextureParams.Lerp when the two points' textures differ.
		public TextureParams Tex;
		public ModTarget ModTarget;
		public double ModRate, ModDepth;
	}

	/// <summary>
	/// seg only moves forward and stops at Count − 2, so B always exists; calls must come in
	/// non-decreasing t. Before A, u is 0; past the last point it is 1, holding the last values.
	/// </summary>
	private static State Evaluate(List<Point> p, double t, ref int seg)
	{
		while (seg < p.Count - 2 && t >= p[seg + 1].Time) seg++;
		var A = p[seg];
		var B = p[seg + 1];
		double u = t <= A.Time ? 0 : t >= B.Time ? 1 : (t - A.Time) / (B.Time - A.Time);
		double L(double a, double b) => a + (b - a) * u;
		// L captures u, so easing u here makes every later L use the eased value; Step gives 0,
		// holding A's values until the next point.
		u = Ease(A.Interpolation, u);
		var s = new State {
			Db = L(A.LoudnessDb, B.LoudnessDb),
			Cents = L(A.PitchCents, B.PitchCents),
			Hue = Math.Clamp(L(A.Hue, B.Hue), 0, 1),
			Sat = L(A.Saturation, B.Saturation),
			Value = Math.Clamp(L(A.Value, B.Value), 0, 1),
			Tex = A.Texture == B.Texture
				? Textures.Get(A.Texture)
				: TextureParams.Lerp(Textures.Get(A.Texture), Textures.Get(B.Texture), u),
		};
		var mA = A.Modulation;
		var mB = B.Modulation;
		if (mA.Target == mB.Target) {
			// Same target: lerp rate and depth.
			s.ModTarget = mA.Target;
			s.ModRate = L(mA.RateHz, mB.RateHz);
			s.ModDepth = L(mA.Depth, mB.Depth);
		} else if (mA.Target == ModTarget.None) {
			// Fading in: B's target and rate, depth rising from zero.
			s.ModTarget = mB.Target;
			s.ModRate = mB.RateHz;
			s.ModDepth = mB.Depth * u;
		} else if (mB.Target == ModTarget.None) {
			// Fading out: A's target and rate, depth falling to zero.
			s.ModTarget = mA.Target;
			s.ModRate = mA.RateHz;
			s.ModDepth = mA.Depth * (1 - u);
		} else {
			// Target switch: A fades out over the first half, B fades in over the second.
			if (u < 0.5) {
				s.ModTarget = mA.Target;
				s.ModRate = mA.RateHz;
				s.ModDepth = mA.Depth * (1 - 2 * u);
			} else {
				s.ModTarget = mB.Target;
				s.ModRate = mB.RateHz;
				s.ModDepth = mB.Depth * (2 * u - 1);
			}
		}
		return s;
	}

	// Easing uses the earlier point's mode. Step holds that point until the next.
	private static double Ease(Interp mode, double u) => mode switch {
		Interp.EaseIn => u * u,
		Interp.EaseOut => 1 - (1 - u) * (1 - u),
		Interp.EaseInOut => u * u * (3 - 2 * u),
		Interp.Step => 0,
		_ => u,
	};

	/// <summary>
	/// Used to pad a one-point layer; the modulation is cloned rather than shared.
	/// </summary>
	private static Point CloneAt(Point p, double t) => new() {
		Time = t, LoudnessDb = p.LoudnessDb, PitchCents = p.PitchCents,
		Hue = p.Hue, Saturation = p.Saturation, Value = p.Value,
		Texture = p.Texture, Modulation = p.Modulation.Clone(),
		Type = p.Type, Interpolation = p.Interpolation,
	};

	// ── Hit ────────────────────────────────────────────────────────────────
	// Noise burst with a short attack and exponential decay, shaped by a
	// bandpass and the texture's body, normalised on its loudest 5 ms window.
	private static void RenderHit(HitPoint h, double rootHz, double sr,
		double[] dry, double[] send, ulong seed)
	{
		// n1 is a length counted from n0, not an absolute index, and is clipped so the hit never
		// writes past the buffer.
		int n0 = (int)(h.Time * sr);
		// 60 ms past the decay lets the filters ring out.
		int n1 = (int)((h.DurationSec + 0.060) * sr);
		if (n0 >= dry.Length) return;
		n1 = Math.Min(n1, dry.Length - n0);

		var rng = new Rng(seed * 0x9E3779B97F4A7C15UL + 7);
		var bp = new Biquad();
		bp.SetBandpass(SynthStream.SnapBandHz(h.Brightness), 1.2, sr);
		var tex = Textures.Get(h.Texture);
		var body = new Body();
		body.Configure(tex, rootHz, sr, tex.BodyTracksPitch ? 1.0 : null);
		double noiseBodyMix = tex.NoiseBodyMix * SynthStream.HitBodyMix;
		var noiseComb = tex.NoiseComb > 0 ? new Comb() : null;
		double nHold = 0;

		// Decay constant is a fifth of the duration, so at DurationSec the envelope is e^−5 ≈ 0.7%
		// (about −43 dB); durations under 5 ms count as 5 ms.
		double tau = Math.Max(h.DurationSec, 0.005) / 5;
		// Linear 0.5 ms attack, 24 samples at 48 kHz.
		double rampN = 0.0005 * sr;
		var env = new double[n1];
		for (int n = 0; n < n1; n++)
		{
			double staged = (n < rampN ? n / rampN : 1)
				* Math.Exp(-(n / sr) / tau);
			double u = rng.NextBipolar() * staged;
			if (tex.NoiseHold > 1) { if (n % tex.NoiseHold == 0) nHold = u; u = nHold; }
			if (noiseComb != null) u = noiseComb.Process(u, sr / Math.Max(20, rootHz), tex.NoiseComb);
			env[n] = (1 - noiseBodyMix) * bp.Process(u) + noiseBodyMix * body.Process(u);
		}

		// Running sum of squares over 5 ms; early windows still divide by the full width, and the
		// 1e-9 floor avoids dividing by zero for a silent hit.
		int win = (int)(0.005 * sr);
		double peakRms = 1e-9;
		double acc = 0;
		for (int n = 0; n < n1; n++)
		{
			acc += env[n] * env[n];
			if (n >= win) acc -= env[n - win] * env[n - win];
			peakRms = Math.Max(peakRms, Math.Sqrt(Math.Max(acc, 0) / win));
		}

		// The loudest 5 ms window is set to RMS 0.5 × the hit loudness: LoudnessDb −6 gives about
		// 0.25.
		double gain = 0.5 / peakRms * Math.Pow(10, h.LoudnessDb / 20);
		for (int n = 0; n < n1; n++)
		{
			double o = env[n] * gain;
			dry[n0 + n] += o;
			send[n0 + n] += o * (1 - h.Value) * 0.8;
		}
	}

	// Trims silence (or the sound's explicit trim points), applies the fades,
	// normalises the peak to -1 dBFS and maps the loop region into samples.
	private static RenderResult Finish(double[] x, Sound s, int sampleRate)
	{
		double sr = sampleRate;
		// A buffer with no sample above 1e-12 returns a single zero sample rather than an empty
		// one.
		double peak = x.Max(v => Math.Abs(v));
		if (peak < 1e-12)
			return new RenderResult { Samples = new float[1], SampleRate = sampleRate };

		int start, end;
		if (s.TrimStartSec is double trimStart)
			start = Math.Clamp((int)(trimStart * sr), 0, x.Length - 1);
		else {
			// Without explicit trims, start is 1 ms before the first sample above −60 dB of peak;
			// such a sample exists because the peak exceeds the threshold.
			double thr = peak * Math.Pow(10, -3.0);   // -60 dB
			start = Array.FindIndex(x, v => Math.Abs(v) > thr);
			start = Math.Max(0, start - (int)(0.001 * sr));
		}
		if (s.TrimEndSec is double trimEnd)
			end = Math.Clamp((int)(trimEnd * sr), start + 1, x.Length);
		else {
			double thr = peak * Math.Pow(10, -3.0);   // -60 dB
			end = Array.FindLastIndex(x, v => Math.Abs(v) > thr) + 1;
		}

		var samples = new float[end - start];
		int fadeIn = (int)(s.FadeInSec * sr);
		int fadeOut = (int)(s.FadeOutSec * sr);
		// 10^−0.05 ≈ 0.891 is −1 dBFS; the peak is taken before trimming, so an explicit trim can
		// leave a lower maximum.
		double scale = Math.Pow(10, -0.05) / peak;
		for (int i = 0; i < samples.Length; i++) {
			double g = scale;
			// Raised-cosine fades; a zero-length fade skips its branch, and with a fade-out the
			// last sample gets gain 0.
			if (i < fadeIn)
				g *= 0.5 - 0.5 * Math.Cos(Math.PI * i / fadeIn);
			int fromEnd = samples.Length - 1 - i;
			if (fromEnd < fadeOut)
				g *= 0.5 - 0.5 * Math.Cos(Math.PI * fromEnd / fadeOut);
			samples[i] = (float)(x[start + i] * g);
		}

		(int, int)? loop = null;
		var region = s.Loop;
		if (region != null) {
			// Loop points are shifted by the trimmed start and clamped inside the samples, with
			// the end at least one past the start.
			int loopStart = Math.Clamp((int)(region.StartSec * sr) - start, 0, samples.Length - 2);
			int loopEnd = Math.Clamp((int)(region.EndSec * sr) - start, loopStart + 1, samples.Length - 1);
			loop = (loopStart, loopEnd);
		}

		// TrimStartSec lets callers map output positions back to model time.
		return new RenderResult {
			Samples = samples, SampleRate = sampleRate,
			TrimStartSec = start / sr, LoopSamples = loop,
		};
	}
}
