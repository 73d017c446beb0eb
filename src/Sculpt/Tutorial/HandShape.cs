namespace Sculpt.Tutorial;

/// <summary>
/// How a guide hand is posed: how far each finger curls, with how far it pinches and spreads.
/// </summary>
public readonly record struct HandShape(
	float Index, float Middle, float Ring, float Little, float Thumb,
	float Pinch, float Spread
)
{
	/// <summary>
	/// Each field runs 0 to 1; higher curls the finger further, and Pinch 1 means fully pinched.
	/// </summary>
	public static readonly HandShape Flat = new(0.02f, 0.02f, 0.02f, 0.03f, 0.05f, 0, 0.35f);
	public static readonly HandShape Relaxed = new(0.18f, 0.24f, 0.3f, 0.34f, 0.25f, 0, 0.15f);
	public static readonly HandShape Point = new(0.02f, 0.72f, 0.8f, 0.84f, 0.45f, 0, 0.05f);
	public static readonly HandShape Ready = new(0.4f, 0.58f, 0.66f, 0.7f, 0.05f, 0.15f, 0.1f);
	public static readonly HandShape Pinched = new(0.58f, 0.62f, 0.7f, 0.74f, 0.25f, 1, 0.1f);

	/// <summary>
	/// Blends two shapes field by field.
	/// </summary>
	public static HandShape Lerp(HandShape a, HandShape b, float t)
	{
		// t is not clamped, so values outside 0-1 extrapolate past either shape.
		float L(float x, float y) => x + (y - x) * t;
		return new(L(a.Index, b.Index), L(a.Middle, b.Middle), L(a.Ring, b.Ring), L(a.Little, b.Little),
			L(a.Thumb, b.Thumb), L(a.Pinch, b.Pinch), L(a.Spread, b.Spread));
	}
}
