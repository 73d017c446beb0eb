using StereoKit;

namespace Sculpt.Tutorial;

/// <summary>The posed joints of one guide hand: a frame, and four joints per finger with their radii.</summary>
public sealed class GhostRig
{
	public Vec3 Origin;
	public Vec3 Across;
	public Vec3 Up;
	public Vec3 Fwd;
	public bool Right;

	/// <summary>The index finger's tip.</summary>
	public Vec3 IndexTip => Joints[1][3];

	/// <summary>Midway between the thumb's tip and the index finger's tip.</summary>
	public Vec3 PinchPoint => (Joints[0][3] + Joints[1][3]) * 0.5f;

	/// <summary>
	/// Indexed by finger, thumb first at 0 and index at 1, then joints from base to tip at 3;
	/// IndexTip and PinchPoint rely on that order.
	/// </summary>
	public readonly Vec3[][] Joints = [new Vec3[4], new Vec3[4], new Vec3[4], new Vec3[4], new Vec3[4]];
	public readonly float[][] Radii = [new float[4], new float[4], new float[4], new float[4], new float[4]];
	/// <summary>
	/// Five points along each side of the palm edge.
	/// </summary>
	public readonly Vec3[] PalmThumbSide = new Vec3[5];
	public readonly Vec3[] PalmLittleSide = new Vec3[5];
}
