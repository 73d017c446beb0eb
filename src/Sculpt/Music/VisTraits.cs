using ObtaRen.Model;

namespace Sculpt.Music;

/// <summary>What the visualiser has to work with: not <i>what the sound is called</i> but how it
/// behaves — is there a signature pitch move, is it punchy or vague, does it sit in the high register,
/// is any of it noise.
/// </summary>
public readonly record struct VisTraits(
	VisFamily Family, bool Noisy,
	float Attack,                         // 0 = sustained (smooth bloom), 1 = hard impact (spark burst)
	float Sustain,                        // 0..1  sustain level
	float HoldSec, float DecaySec,        // time around/after the peak
	Contour Contour, float PitchMove,     // signature pitch move, in semitones
	float Noise,                          // 0..1  inharmonic share of the profile
	float Bright,                         // 0..1  high-partial share of the profile
	float VibratoCents,                   // per-partial cents wobble depth
	float ModHz,                          // wobble rate in Hz — the visual "waggle" frequency
	float TremoloDepth,                   // 0..1  peak amplitude wobble in dB/12
	float TimbreChange,                   // 0..1  how much the timbre changed over the hit
	bool Loops,
	float DurationSec,
	float Wet,
	// ── visual chosen separately from the sound ──
	VisEffect? Forced,                    // null = the family's default
	bool FamilyForced,                    // view asked for a family explicitly
	// The hit's peak level in dBFS; −10 dBFS is the neutral treatment.
	float PeakDb = VisTraits.ReferenceDb
)
{
	/// <summary>The reference peak level (dBFS): a hit whose profile
	/// tops out here gets a gain of exactly one.</summary>
	public const float ReferenceDb = -10f;

	/// <summary>The hit's measured peak level against <see cref="ReferenceDb"/>
	/// as a linear gain, clamped so a whisper isn't invisible and a hot hit
	/// isn't blinding.</summary>
	public float SoundGain =>
		Math.Clamp(MathF.Pow(10f, (PeakDb - ReferenceDb) / 20f), 0.2f, 1.8f);

	/// <summary>The loudest point across a sound's layers, hits and
	/// ribbons, in dB; <see cref="ReferenceDb"/> when there is none.</summary>
	public static float PeakDbOf(Sound? s)
	{
		if (s is null) return ReferenceDb;
		// Starts at −∞ so any level wins; it stays there for a sound with no points or hits.
		double max = double.NegativeInfinity;
		foreach (var layer in s.Layers)
			foreach (var p in layer.Points)
				max = Math.Max(max, p.LoudnessDb);
		foreach (var hit in s.Hits)
		{
			max = Math.Max(max, hit.LoudnessDb);
			if (hit.Ribbon is { } r)
				foreach (var p in r.Points)
					max = Math.Max(max, p.LoudnessDb);
		}
		// A silent or empty sound would yield −∞ here — fall back
		// to the reference level.
		return double.IsFinite(max) && max > -120 ? (float)max : ReferenceDb;
	}

	/// <summary>Sorts a sound's profile and envelope into a visual family and the behaviours the
	/// visuals read.</summary>
	public static VisTraits Of(Enhance.Profile p, Enhance.Env e, Sound? sound)
	{
		// A build of 0 gives 1, a build of 0.15 s or more gives 0; 0.075 s gives 0.5.
		float attack = Math.Clamp(1 - e.Build / 0.15f, 0, 1);

		// Signature move: where the pitch ends up vs where it starts (ignoring
		// the quiet ends below 15% of the peak loudness), plus the strongest
		// excursion from that line mid-hit (a bounce or swoop both start and
		// end in the right place).
		var cents = p.Cents;
		int n = cents.Length;
		float peakLoud = 0;
		foreach (float v in p.Loud) peakLoud = MathF.Max(peakLoud, v);
		int first = -1, last = -1;
		for (int i = 0; i < n; i++)
			if (p.Loud[i] > 0.15f * peakLoud) { if (first < 0) first = i; last = i; }

		float moveSemi = 0, swoopSemi = 0;
		// At least four loud samples are needed to form a head, a tail and a line between them.
		if (first >= 0 && last - first >= 3)
		{
			// Head and tail each average a quarter of the loud span, at least one sample.
			int seg = Math.Max(1, (last - first) / 4);
			float head = 0, tail = 0;
			for (int i = first; i < first + seg; i++) head += cents[i];
			for (int i = last - seg + 1; i <= last; i++) tail += cents[i];
			head /= seg; tail /= seg;
			moveSemi = (tail - head) / 100;
			for (int i = first; i <= last; i++)
			{
				// The straight run from head to tail; the largest gap from it is the swoop.
				float line = head + ((tail - head) * (i - first)) / (last - first);
				swoopSemi = MathF.Max(swoopSemi, MathF.Abs(cents[i] - line) / 100);
			}
		}

		// A swoop wins only when it is over 1.5 semitones and outweighs the net move.
		var contour = swoopSemi > 1.5f && swoopSemi > MathF.Abs(moveSemi) ? Contour.Swoop
			: moveSemi >= 1.5f ? Contour.Rising
			: moveSemi <= -1.5f ? Contour.Falling
			: Contour.Flat;

		// Timbre change: mean absolute channel deviation from the average colour, 0..1.
		float timbreChange = 0;
		var cols = p.Col;
		if (cols.Length > 1)
		{
			float mr = 0, mg = 0, mb = 0;
			foreach (var c in cols) { mr += c.r; mg += c.g; mb += c.b; }
			mr /= cols.Length; mg /= cols.Length; mb /= cols.Length;
			foreach (var c in cols)
				timbreChange += MathF.Abs(c.r - mr) + MathF.Abs(c.g - mg) + MathF.Abs(c.b - mb);
			// Three channels each up to 255 apart; the 1.5 divisor sets how much deviation reads
			// as full change.
			timbreChange = Math.Clamp(timbreChange / cols.Length / 255f / 1.5f, 0f, 1f);
		}

		// A missing Hold counts as no hold.
		bool loops = sound is not null && (sound.Loop is not null || sound.Hold.GetValueOrDefault() != HoldMode.Off);
		int root = sound?.RootMidi ?? 60;   // 60 ≈ C4; sane default with no sound

		float dur = (float)p.DurationSec;
		float tremolo = Math.Clamp(p.TremoloDb / 12f, 0f, 1f);

		// Family classification.
		VisFamily family;
		bool noisy = false;
		// Percussive and noisy is the only case flagged as noisy; the checks run in order and the
		// first match picks the family.
		if (p.Percussive && p.Noise > 0.45f) { family = VisFamily.Impact; noisy = true; }
		else if (!p.Percussive && contour == Contour.Rising && moveSemi >= 4f) family = VisFamily.Riser;
		else if (contour == Contour.Falling && moveSemi <= -4f) family = VisFamily.Fall;
		else if (!p.Percussive && p.Noise > 0.6f) family = VisFamily.Texture;
		else if (p.Percussive)
			family = root <= 45 || p.Bright < 0.25f ? VisFamily.Bass
				: attack > 0.8f && dur < 0.35f ? VisFamily.Impact : VisFamily.Pluck;
		else if (dur >= 0.9f && e.Build > 0.08f) family = VisFamily.Swell;
		else if (root <= 45) family = VisFamily.Bass;
		else family = VisFamily.Lead;

		// No forced effect, no family override.
		VisEffect? forced = null;
		bool familyForced = false;

		return new(family, noisy,
			attack, e.SustainLevel, e.Hold + e.SustainSec, e.DecaySec,
			contour, moveSemi, p.Noise, p.Bright, p.VibratoCents, p.ModRateHz,
			tremolo, timbreChange, loops, dur, p.Wet,
			forced, familyForced, PeakDbOf(sound));
	}

	/// <summary>The effects a family shows by default.</summary>
	public static ReadOnlySpan<VisEffect> Primary(VisFamily f) => f switch
	{
		VisFamily.Impact => ImpactPrimary,
		VisFamily.Bass => BassPrimary,
		VisFamily.Pluck => PluckPrimary,
		VisFamily.Swell => SwellPrimary,
		VisFamily.Lead => LeadPrimary,
		VisFamily.Riser => RiserPrimary,
		VisFamily.Fall => FallPrimary,
		_ => TexturePrimary,
	};

	/// <summary>A family's display name.</summary>
	public static string FamilyName(VisFamily f) => f switch
	{
		VisFamily.Swell => "Swell / Pad",
		VisFamily.Lead => "Lead / Voice",
		VisFamily.Fall => "Fall / Drop",
		VisFamily.Texture => "Texture / Noise",
		_ => f.ToString(),
	};

	static readonly VisEffect[] ImpactPrimary =
		{ VisEffect.Sparks, VisEffect.Crawl, VisEffect.Lightning };
	static readonly VisEffect[] BassPrimary =
	{
		VisEffect.ShockRing, VisEffect.Ripple, VisEffect.BouncingComet,
	};
	static readonly VisEffect[] PluckPrimary =
	{
		VisEffect.Polygon, VisEffect.Rose, VisEffect.SpiralArm,
	};
	static readonly VisEffect[] SwellPrimary =
		{ VisEffect.Wave, VisEffect.Lissajous, VisEffect.Tendril, VisEffect.Stain };
	static readonly VisEffect[] LeadPrimary =
	{
		VisEffect.Sunburst, VisEffect.Helix, VisEffect.PitchLaser, VisEffect.Ribbon,
	};
	static readonly VisEffect[] RiserPrimary =
		{ VisEffect.Fountain, VisEffect.PitchLaser, VisEffect.Implosion };
	static readonly VisEffect[] FallPrimary =
		{ VisEffect.Drips, VisEffect.FallingComets, VisEffect.Boomerang };
	static readonly VisEffect[] TexturePrimary =
		{ VisEffect.Lightning, VisEffect.Crawl, VisEffect.Sparks };
	public static readonly string[] Families = Enum.GetNames<VisFamily>();
	public static readonly string[] Effects = Enum.GetNames<VisEffect>();
}
