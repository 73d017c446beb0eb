using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using StereoKit;

namespace Sculpt.Music;

// where visuals live. untouched ones sit in a single row directly ahead, spread
// LEFT and RIGHT around the focused track. placed visuals sit on a sphere around
// the listener.
public static class VisualPlaces
{
    static Vector3[] slots = Array.Empty<Vector3>();

    // default slots a track may sit in without counting as placed; rebuilt when the ring step changes
    static Vector3[] Slots
    {
        get
        {
            if (slotsStep != MusicSession.RingStepDeg)
            {
                slotsStep = MusicSession.RingStepDeg;
                slots = Enumerable.Range(0, 48).Select(MusicSession.BrickSlot)
                    .Concat(Enumerable.Range(0, 54).Select(k => MusicSession.OpenRingSlot(k, 20f)))
                    .Concat(Enumerable.Range(0, 54).Select(MusicSession.Slot)).ToArray();
            }
            return slots;
        }
    }
    static float slotsStep = float.NaN;    // forces first recompute

    // where a placed visual comes from
    public static Vec3 EmitterSource(Vector3 place)
    {
        float d = place.Length();
        Vector3 dir = d > 0.0001f ? place / d : new Vector3(0, 0, -1);
        float dist = PlacedRadius(d);
        return new Vec3(dir.X * dist, dir.Y * dist, dir.Z * dist);
    }

    public const float LaneStart = 1.0f;
    public const float LaneLength = 2.4f;
    public const float LaneWidth = 0.40f;
    public const float LaneGap = 0.06f;   // gap between lane bars
    public const float StandingLaneY = -0.48f;
    public const float DefaultLaneTiltDeg = 10f;
    public const float PlacedNear = 2.5f;
    public const float PlacedDrop = 0.5f;

    public static int LaneSlot(int index, int focus, int count)
    {
        // The double modulo keeps the offset non-negative when index is left of focus. Offsets
        // past half the count wrap to negative, so lanes spread both sides of the focus. With
        // count 5 and focus 0, index 3 maps to -2. With count 4, index 2 maps to +2, so the extra
        // lane of an even count goes right.
        int up = ((index - focus) % count + count) % count;
        return up <= count / 2 ? up : up - count;
    }

    public static float LaneX(Song song, int index, int focusIndex) =>
        LaneX(song.Tracks, index, focusIndex);

    // one lane for every track in the set, wrapped around the focus; a leading
    // click sits one lane left of the leftmost track
    public static float LaneX(IReadOnlyList<Track> tr, int index, int focusIndex)
    {
        int pre = tr.Count > 0 && tr[0].IsClick ? 1 : 0;
        int n = tr.Count - pre;
        float w = LaneWidth + LaneGap;
        // With no tracks, or only a click, there are no lanes, so everything sits at x 0.
        if (n <= 0) return 0;
        if (index < pre)
        {
            int c = 0;
            // Every slot is zero or less here, so c ends at the leftmost lane offset and the click
            // lands one lane width (0.46) beyond it.
            for (int i = 0; i < n; i++) c = Math.Min(c, LaneSlot(i, focusIndex - pre, n));
            return (c - 1) * w;
        }
        return LaneSlot(index - pre, focusIndex - pre, n) * w;
    }

    // all lanes tilt together by the same angle
    public static Vec3 LaneSource(float laneX, float laneY, float tiltDeg)
    {
        float a = tiltDeg * MathF.PI / 180f;
        // At 10 degrees the lane end rises about 0.57 and sits about 3.56 ahead.
        return new Vec3(laneX, laneY + MathF.Sin(a) * LaneLength + 0.15f, -1.0f - MathF.Cos(a) * LaneLength - 0.2f);
    }

    public static bool IsDefaultPlace(Track t) =>
        t.Place is not { } p || (t.IsClick
            ? Vector3.Distance(p, Track.ClickPlace) < 0.001f
            : Slots.Any(s => Vector3.Distance(p, s) < 0.001f));

    public static Vec3 PlacedSource(Vector3 place)
    {
        float d = place.Length();
        Vector3 dir = d > 0.0001f ? place / d : new Vector3(0, 0, -1);
        float dist = PlacedRadius(d);
        return new Vec3(dir.X * dist, dir.Y * dist - PlacedDrop, dir.Z * dist);
    }

    /// <summary>
    /// Placed visuals never come nearer than PlacedNear; distance 1 gives radius 3.5.
    /// </summary>
    public static float PlacedRadius(float distance) => PlacedNear + Math.Max(0, distance);

    // a track's anchor: where it's placed, else its lane around the focus
    public static Vec3 SourceOf(Song song, int index, int focusIndex, float laneY, float tiltDeg)
    {
        Track t = song.Tracks[index];
        return IsDefaultPlace(t) ? LaneSource(LaneX(song, index, focusIndex), laneY, tiltDeg) : PlacedSource(t.PlaceNow);
    }

    // A visual's facing follows its x/z direction from the listener;
    // +Y stays up.
    public static (Vec3 right, Vec3 toward) Axes(Vec3 src)
    {
        float l = MathF.Sqrt(src.x * src.x + src.z * src.z);
        // Straight above or below the listener there is no horizontal direction, so the facing
        // falls back to straight ahead.
        var toward = l > 0.001f ? new Vec3(src.x / l, 0f, src.z / l) : new Vec3(0, 0, -1);
        // For toward (0,0,-1) this gives right (1,0,0).
        return (new Vec3(-toward.z, 0f, toward.x), toward);
    }
}
