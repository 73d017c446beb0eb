/*
 * Holds one texture's synthesis settings as an immutable record and blends two of them. Lerp
 * returns an input unchanged at or beyond either end of t, or when both are the same object.
 * Otherwise it builds a new record whose four body resonators interpolate frequency geometrically
 * and Q and gain linearly.
 */
namespace ObtaRen.Synth;

// Synthesis parameters of one texture.
public sealed record TextureParams
{
	public required string Id { get; init; }
	public required string SourceType { get; init; }
	public double OddEven { get; init; }
	public double Inharmonicity { get; init; }
	public double Distortion { get; init; }
	public double UnisonCents { get; init; }
	public double BodyMix { get; init; }
	public bool BodyTracksPitch { get; init; }
	public required Resonator[] Body { get; init; }
	public double NoiseBodyMix { get; init; }
	public double NoiseComb { get; init; }
	public int NoiseHold { get; init; }
	public double Breath { get; init; }
	public double TiltOffset { get; init; }

	// Blends two textures: numbers linearly, body frequencies on a log scale,
	// names and flags switch at the midpoint.
	public static TextureParams Lerp(TextureParams a, TextureParams b, double t)
	{
		double L(double x, double y) => x + (y - x) * t;
		if (ReferenceEquals(a, b) || t <= 0) return a;
		if (t >= 1) return b;

		// Both inputs need at least four resonators with positive frequencies; only the first four
		// are blended.
		var body = new Resonator[4];
		for (int k = 0; k < 4; k++)
			body[k] = new Resonator(
				Math.Exp(L(Math.Log(a.Body[k].FreqHz), Math.Log(b.Body[k].FreqHz))),
				L(a.Body[k].Q, b.Body[k].Q),
				L(a.Body[k].Gain, b.Body[k].Gain));

		return new TextureParams {
			Id = t < 0.5 ? a.Id : b.Id,
			SourceType = t < 0.5 ? a.SourceType : b.SourceType,
			OddEven = L(a.OddEven, b.OddEven),
			Inharmonicity = L(a.Inharmonicity, b.Inharmonicity),
			Distortion = L(a.Distortion, b.Distortion),
			UnisonCents = L(a.UnisonCents, b.UnisonCents),
			BodyMix = L(a.BodyMix, b.BodyMix),
			BodyTracksPitch = t < 0.5 ? a.BodyTracksPitch : b.BodyTracksPitch,
			Body = body,
			NoiseBodyMix = L(a.NoiseBodyMix, b.NoiseBodyMix),
			NoiseComb = L(a.NoiseComb, b.NoiseComb),
			NoiseHold = (int)Math.Round(L(a.NoiseHold, b.NoiseHold)),
			Breath = L(a.Breath, b.Breath),
			TiltOffset = L(a.TiltOffset, b.TiltOffset),
		};
	}
}

public readonly record struct Resonator(double FreqHz, double Q, double Gain);
