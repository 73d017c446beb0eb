using StereoKit;

namespace Sculpt.Music;

/// <summary>Where a hit springs from: a point with its normal and in-plane axes, and how far the face patch and the
/// volume around it reach along each.</summary>
public struct EmitterSurface
{
	public Vec3 At;
	public Vec3 N;
	public Vec3 A;
	public Vec3 B;
	public SurfaceType Type;
	public bool Beyond;
	public float Scale;
	public float Free;
	public float Clear;
	public float FloorY;
	public int PathId;
	public bool Bounded;
	/// <summary>The face patch's reach from <see cref="At"/> along +A, −A, +B and −B.</summary>
	public float PatchAP, PatchAM, PatchBP, PatchBM;
	/// <summary>The volume's reach from <see cref="At"/> along +A, −A, +B, −B, +N and −N.</summary>
	public float BoxAP, BoxAM, BoxBP, BoxBM, BoxNP, BoxNM;

	public const int CirclePoints = 32;
	public const float CircleRadius = 0.15f;
	public const float Offset = 0.03f;

	/// <param name="dir">Direction to measure along, any length</param>
	/// <param name="inset">Pull the volume's sides in by this much (all but the back along the normal).</param>
	/// <returns>How far <paramref name="dir"/> runs from <see cref="At"/> before leaving the volume.
	/// <see cref="float.MaxValue"/> when unbounded.</returns>
	public readonly float Reach(Vec3 dir, float inset = 0)
	{
		if (!Bounded)
			return float.MaxValue;
		// The volume is the slab intersection along A, B and N: each axis can only shorten the
		// running reach, starting from unbounded.
		float t = Axis(Vec3.Dot(dir, A), In(BoxAP, inset), In(BoxAM, inset), float.MaxValue);
		t = Axis(Vec3.Dot(dir, B), In(BoxBP, inset), In(BoxBM, inset), t);
		// The back along −N keeps its full extent so the inset never pulls the volume off the face
		// behind it.
		return Axis(Vec3.Dot(dir, N),  In(BoxNP, inset), BoxNM, t);
	}

	/// <summary>An extent pulled in by <paramref name="inset"/>, kept clear of zero.</summary>
	static float In(float extent, float inset) => MathF.Max(0.01f, extent - inset);

	/// <summary>How far <paramref name="dir"/>, projected flat, runs before leaving the patch.</summary>
	public readonly float PatchReach(Vec3 dir)
	{
		if (!Bounded)
			return float.MaxValue;
		float u = Vec3.Dot(dir, A), v = Vec3.Dot(dir, B);
		float flat = MathF.Sqrt((u * u) + (v * v));
		// A direction almost along the normal has no flat part and never leaves the patch
		// sideways.
		if (flat < 0.0001f)
			return float.MaxValue;
		return Axis(v / flat, PatchBP, PatchBM, Axis(u / flat, PatchAP, PatchAM, float.MaxValue));
	}

	/// <summary>
	/// The reach along one axis for a direction component c, as plus/c or minus/−c, capped at t;
	/// components within 0.0001 of zero don't limit it.
	/// </summary>
	static float Axis(float c, float plus, float minus, float t)
	{
		if (c > 0.0001f) return MathF.Min(t, plus  /  c);
		if (c < -0.0001f) return MathF.Min(t, minus / -c);
		return t;
	}

	/// <summary>The largest disc of the patch, clear of its sides and no larger than <paramref name="max"/>, and
	/// where its centre stands on the face plane.</summary>
	public readonly Vec3 PatchCircle(float max, out float radius)
	{
		if (!Bounded) { radius = max; return PlanePoint; }
		// Half the narrower span. A patch reaching 0.1 and 0.3 along A, and 0.2 each way along B,
		// gives min(0.4, 0.4)·0.5 = 0.2.
		radius = MathF.Min(max, MathF.Min(PatchAP + PatchAM, PatchBP + PatchBM) * 0.5f);
		return PlanePoint + (A * Centre(PatchAP, PatchAM, radius)) + (B * Centre(PatchBP, PatchBM, radius));
	}

	/// <summary>The offset that keeps a circle of <paramref name="half"/> clear of both sides, staying at zero where
	/// it can, and split evenly if there's not enough room for both.</summary>
	public static float Centre(float plus, float minus, float half)
	{
		// With plus 0.3, minus 0.1 and half 0.2, left is 0.1 and right is 0.1, so the centre moves
		// 0.1 toward +A.
		float left = half - minus, right = plus - half;      // room each way once the radius is cut in
		// When left exceeds right the span is narrower than the circle, so it sits midway between
		// the two sides.
		return left > right ? (plus - minus) * 0.5f : Math.Clamp(0.0f, left, right);
	}

	/// <summary>The largest circle across the volume's two in-plane axes, no larger than <paramref name="max"/>.</summary>
	public readonly Vec3 BoxCircle(float max, out float radius)
	{
		if (!Bounded) { radius = max; return At; }
		radius = MathF.Min(max, MathF.Min(BoxAP + BoxAM, BoxBP + BoxBM) * 0.5f);
		return At + (A * Centre(BoxAP, BoxAM, radius)) + (B * Centre(BoxBP, BoxBM, radius));
	}

	/// <summary>The largest ball inside the volume, every axis including the normal, no larger than
	/// <paramref name="max"/>.</summary>
	public readonly Vec3 BoxBall(float max, out float radius)
	{
		if (!Bounded) { radius = max; return At; }
		radius = MathF.Min(max, MathF.Min(MathF.Min(BoxAP + BoxAM, BoxBP + BoxBM), BoxNP + BoxNM) * 0.5f);
		return At + (A * Centre(BoxAP, BoxAM, radius)) + (B * Centre(BoxBP, BoxBM, radius)) + (N * Centre(BoxNP, BoxNM, radius));
	}

	/// <param name="pts">Filled with points evenly spaced around the circle.</param>
	public static void Circle(Vec3 centre, Vec3 a, Vec3 b, float radius, Span<Vec3> pts)
	{
		for (int i = 0; i < pts.Length; i++)
		{
			float ang = MathF.Tau * i / pts.Length;
			pts[i] = centre + ((a * MathF.Cos(ang) + b * MathF.Sin(ang)) * radius);
		}
	}

	public readonly bool OnSurface => Type != SurfaceType.Air;

	/// <summary>
	/// A copy moved to p: every reach is re-measured from the new point, with plus sides shortened
	/// and minus sides lengthened by the offset along each axis.
	/// </summary>
	public readonly EmitterSurface MovedTo(Vec3 p)
	{
		var r = this;
		r.At = p;
		// Taken from the old At, which this copy doesn't change.
		var d = p - At;
		float u = Vec3.Dot(d, A), v = Vec3.Dot(d, B), n = Vec3.Dot(d, N);
		r.PatchAP -= u;  r.PatchAM += u;
		r.PatchBP -= v;  r.PatchBM += v;
		r.BoxAP -= u;    r.BoxAM += u;
		r.BoxBP -= v;    r.BoxBM += v;
		r.BoxNP -= n;    r.BoxNM += n;
		return r;
	}

	/// <summary>The point on the face plane, just behind <see cref="At"/> along the normal.</summary>
	public readonly Vec3 PlanePoint => At - (N * 0.024f);

	/// <summary>A free-standing surface at <paramref name="at"/>, upright and facing the viewer.</summary>
	public static EmitterSurface Virtual(Vec3 at, Vec3 viewer, float floorY, float scale = 1)
	{
		// Face the viewer across the floor, ignoring height.
		var t = viewer - at;
		// Flattening keeps the normal horizontal so the surface stands upright.
		t.y = 0;
		float l = t.Length;
		// A viewer straight above or at the point gives no direction; +Z is used instead.
		var n = l > 0.0001f ? t / l : new Vec3(0, 0, 1);
		// A is n turned a quarter turn about the vertical, so it stays horizontal.
		var a = new Vec3(n.z, 0, -n.x);
		return new EmitterSurface { At = at, N = n, A = a, B = Vec3.Cross(n, a), Type = SurfaceType.Virtual, Scale = scale, Free = 1.5f, Clear = 0.6f, FloorY = floorY, PathId = -1 };
	}

	/// <summary>As <see cref="Virtual"/>, but marked as standing in the air.</summary>
	public static EmitterSurface InAir(Vec3 at, Vec3 viewer, float floorY, float scale = 1) =>
		Virtual(at, viewer, floorY, scale) with { Type = SurfaceType.Air };

	public override readonly string ToString() =>
		$"{Type}{(Beyond ? " (beyond)" : "")} ×{Scale:0.00} free {Free:0.0} m, clear {Clear:0.0} m";
}
