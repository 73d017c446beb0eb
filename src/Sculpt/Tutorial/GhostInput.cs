using StereoKit;

namespace Sculpt.Tutorial;

/// <summary>
/// A tutorial hand that stands in for a real one, with positions in the sculpture's local space.
/// </summary>
public struct GhostInput
{
    public bool Tracked;
    /// <summary>The index fingertip.</summary>
    public Vec3 Tip;
    public Vec3 PinchPt;
    public bool Pinched;
    /// <summary>True only on the frame the pinch starts.</summary>
    public bool JustPinched;
}
