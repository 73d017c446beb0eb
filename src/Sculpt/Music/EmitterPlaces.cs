using System;
using System.Collections.Generic;
using System.Diagnostics;
using StereoKit;
using Sculpt.Room;

namespace Sculpt.Music;

/// <summary>
/// Finds a spot in the room for each sound (<see cref="EmitterSurface"/>).
///
/// Per sound: a cone of up to 13 rays about the true direction from the head
/// (centre, inner ring, outer ring). The hit whose distance best matches the
/// sound's distance wins, with a penalty for rays far off the true direction.
/// The spot sits 2 cm short of that hit. If the centre ray stops well short
/// of the sound, the spot is marked as beyond the surface.
///
/// With no usable hit the sound stays in the air: snapped to a mapped space
/// centre within a metre, and held between 0.4 m above the floor and 0.2 m
/// below the top of the room.
///
/// Each placement records the outline, the ring, how free the space around
/// it is and a bounding box, for lines and debug drawing.
/// </summary>
public sealed class EmitterPlaces
{
    /// <summary>Seconds to fade between placements; also the nearest distance at which a sound is put on a surface.</summary>
    public const float CrossFade = 0.3f;

    /// <summary>Re-pick when the head has moved this far horizontally.</summary>
    public const float PlayerMove = 0.5f;

    /// <summary>Re-pick when a sound has moved this far.</summary>
    public const float SoundMove = 0.1f;

    /// <summary>Marching step size.</summary>
    public const float Step = 0.1f;

    /// <summary>How many already placed sounds may be recomputed each frame.</summary>
    public const int PerFrame = 2;

    /// <summary>Max music voices placed.</summary>
    public const int MaxTracks = 32;

    public const float MinHitM = 0.8f;

    /// <summary>How long a changed trust verdict must hold before it is taken.</summary>
    public const double TrustSettleSec = 0.5;

    /// <summary>Number of rays: 1 centre, 7 with the inner ring, 13 with the outer ring.</summary>
    public static int Rays { get => Tuning.Emitters.Rays; set => Tuning.Emitters.Rays = value; }

    /// <summary>Full angle of the ray cone.</summary>
    public static float ConeDeg { get => Tuning.Emitters.ConeDeg; set => Tuning.Emitters.ConeDeg = value; }

    /// <summary>Show where each sound goes.</summary>
    public static bool ShowDebug { get => Tuning.Emitters.ShowDebug; set => Tuning.Emitters.ShowDebug = value; }

    /// <summary>The room is known, but the head is not trusted to be inside it.</summary>
    public bool RoomDisagrees { get; private set; }
    public long Recomputed { get; private set; }
    public double LastMs { get; private set; }

    double trustFlipSince = double.NaN;
    bool trusted, trustKnown;

    readonly Slot[] slots = new Slot[MaxTracks];
    IReadOnlyList<RoomPlane> planes = Array.Empty<RoomPlane>();
    IReadOnlyList<RoomVolume> volumes = Array.Empty<RoomVolume>();
    Matrix toWorld = Matrix.Identity, toRig = Matrix.Identity;
    readonly Stopwatch clock = new();

    public EmitterPlaces()
    {
        for (int i = 0; i < MaxTracks; i++) slots[i] = new Slot();
    }

    /// <summary>Forget all placements.</summary>
    public void Clear()
    {
        foreach (var s in slots) { s.Have = false; s.SwitchAt = double.NegativeInfinity; }
    }

    int count, cursor;
    RoomStages stages;
    Vec3 headRig, headW;
    bool mist, knows;
    float floorRig;

    /// <summary>
    /// Per frame: take this frame's room and head, settle whether the room
    /// can be trusted, then recompute each sound whose source, the head, the
    /// rig or the room has changed. Sounds not yet placed are always done;
    /// at most <see cref="PerFrame"/> already placed ones are, starting where
    /// the last frame stopped.
    /// </summary>
    public void Update(RoomStages st, IReadOnlyList<RoomPlane> roomPlanes,
        IReadOnlyList<RoomVolume> roomVolumes, Vec3 headWorld, bool inMist,
        float virtualFloor, int tracks, Func<int, Vec3> sourceOf, double now, GpuLines gpu)
    {
        clock.Restart();
        stages = st; planes = roomPlanes; volumes = roomVolumes; lines = gpu;
        toWorld = st.RigToWorld; toRig = st.WorldToRig; headW = headWorld;
        headRig = toRig.Transform(headWorld); mist = inMist;
        bool believable = st.KnowsRoom && !inMist;
        bool trust = believable && (!Tuning.Emitters.TrustRoomCheck || st.HeadInside(headWorld));
        // Until a trust verdict exists, or whenever the room is not believable, the new verdict is
        // taken at once. After that, a flip must hold for TrustSettleSec (0.5 s) of frames before
        // it counts, so brief head-inside flicker does not re-place every sound.
        if (!trustKnown || !believable) { trusted = trust; trustKnown = believable; trustFlipSince = double.NaN; }
        else if (trust != trusted)
        {
            // The first frame that disagrees starts the timer. Any frame that agrees again resets
            // it to NaN.
            if (double.IsNaN(trustFlipSince)) trustFlipSince = now;
            else if (now - trustFlipSince >= TrustSettleSec) { trusted = trust; trustFlipSince = double.NaN; }
        }
        else trustFlipSince = double.NaN;
        bool usable = believable && trusted;
        knows = usable;
        RoomDisagrees = believable && !trusted;
        floorRig = knows
            ? toRig.Transform(new Vec3(headW.x, st.FloorWorldY, headW.z)).y
            : virtualFloor;
        // The voices that can sound right now; `sourceOf(t)` gives track t's source in rig space.
        count = Math.Min(tracks, MaxTracks);
        Vec3 rigA = toWorld.Transform(Vec3.Zero);
        Vec3 rigX = toWorld.TransformNormal(new Vec3(1, 0, 0));   // rig →world columns
        object key = knows ? st.RoomKey : null;
        int budget = PerFrame;
        int start = cursor, cur = cursor;                   // first track to check / where the cursor left off
        for (int k = 0; k < count; k++)
        {
            // The scan starts at the cursor and wraps, so the PerFrame budget rotates fairly. With
            // count 5 and cursor 3, the order is 3, 4, 0, 1, 2.
            int i = (start + k) % count;
            var r = slots[i];
            var src = sourceOf(i);
            bool dirty = !r.Have || r.Mist != mist || r.Room != key
                || (src - r.Src).Length > SoundMove || HDist(headW, r.HeadW) > PlayerMove
                || (rigA - r.RigO).Length > 0.05f || (rigX - r.RigX).Length > 0.02f;
            if (!dirty) continue;
            // Unplaced sounds never use budget; only re-placements of sounds already placed are
            // capped. The post-decrement lets exactly PerFrame through.
            if (r.Have && budget-- <= 0) continue;  // spent the frame; carry the rest over
            // The inputs are stored before Place runs, so a sound skipped for budget stays dirty
            // and is retried next frame.
            r.Src = src; r.HeadW = headW; r.RigO = rigA; r.RigX = rigX;
            r.Room = key; r.Mist = mist;
            var placed = Place(i, src, r);
            // A first placement snaps; a change fades from where it is drawn now.
            r.Prev = r.Have ? Get(i, now) : placed;
            r.Cur = placed;
            r.SwitchAt = r.Have ? now : double.NegativeInfinity;
            r.Have = true;
            Recomputed++;
            // The Math.Max guards the modulo against count being zero, although the loop body does
            // not run then.
            cur = (i + 1) % Math.Max(count, 1);
        }
        // The next frame starts after the last sound recomputed.
        cursor = cur;
        LastMs = clock.Elapsed.TotalMilliseconds;
    }

    /// <summary>Track i's current state, fading in over CrossFade.</summary>
    public bool TryGet(int i, double now, out EmitterSurface s)
    {
        if ((uint)i >= MaxTracks || !slots[i].Have) { s = default; return false; }
        s = Get(i, now);
        return true;
    }

    EmitterSurface Get(int i, double now)
    {
        var r = slots[i];
        var n = r.Cur;
        // A SwitchAt of negative infinity makes f clamp to 1, so the first placement is never
        // faded.
        float f = (float)Math.Clamp((now - r.SwitchAt) / CrossFade, 0, 1);
        if (f >= 1f) return n;
        // Smoothstep easing, 3f² − 2f³. At f = 0.5 the blend is also 0.5, and at f = 0.25 it is
        // about 0.156. Only At and Scale are blended; every other field is taken from the new
        // placement.
        f = f * f * (3f - 2f * f);
        n.At = r.Prev.At + (n.At - r.Prev.At) * f;
        n.Scale = r.Prev.Scale + (n.Scale - r.Prev.Scale) * f;
        return n;
    }

    /// <summary>
    /// How far a ray cast out along a direction (rig space) travels inside
    /// the room without coming near the head, up to <paramref name="max"/>.
    /// </summary>
    public float ClearAlong(Vec3 from, Vec3 dir, float max)
    {
        if (!knows || stages == null) return max;
        Vec3 o = toWorld.Transform(from);
        Vec3 d = Norm(toWorld.TransformNormal(dir));
        float t = 0.1f;
        for (; t <= max; t += 0.1f)
        {
            if (!stages.InsideWorld(o + d * t, -0.05f)) break;
            if ((o + d * t - headW).Length < 0.45f) break;   // don't reach the head
        }
        // t has stepped past the last good sample, so the value is backed off by one step and kept
        // at least 0.1. If the march ran to max without stopping, the result is max.
        return Math.Min(max, Math.Max(0.1f, t - 0.1f));
    }

    /// <summary>Line sink for this frame's rings. Null when there is none.</summary>
    GpuLines lines;

    /// <summary>
    /// Place the sound: cast the ray cone about its true direction, pick the
    /// best hit, and build the patch, outline, ring and box around it. Falls
    /// back to a virtual placement without a trusted room, and to the air
    /// without a usable hit. `slot` keeps distances, outline and ring.
    /// </summary>
    EmitterSurface Place(int i, Vec3 src, Slot slot)
    {
        if (!knows || stages == null) return Virtual(i, src, slot);
        var st = stages;
        Vec3 sw = toWorld.Transform(src);
        Vec3 tv = sw - headW;
        float realD = tv.Length;
        slot.RealD = realD;
        // A source nearer than CrossFade (0.3 m) to the head is put in the air with scale 1, and
        // no rays are cast.
        if (realD < CrossFade)
            return EmitterSurface.InAir(src, headRig, floorRig, 1);

        Vec3 ray = tv / realD;
        // The reference axis changes when the ray is near vertical, so the cross product does not
        // collapse to zero.
        Vec3 side = Norm(Vec3.Cross(ray, Math.Abs(ray.y) < 0.95f ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)));
        Vec3 up = Vec3.Cross(ray, side);
        // The ray length is 2·realD + 1, held to between 2 m and 9 m. A sound 1 m away casts rays
        // to 3 m; one at 5 m is capped at 9 m.
        float maxD = Math.Clamp(realD * 2 + 1, 2, 9);
        // Ray 0 is the true direction, rays 1–6 the inner ring at half the
        // cone, rays 7–12 the outer ring, turned half a step.
        int rays = Math.Clamp(Rays, 1, 13);
        float cone = ConeDeg * 0.5f * MathF.PI / 180f;
        float bestSc = float.MaxValue, bestHd = 0, minHd = float.MaxValue, winHd = -1;
        Vec3 bestP = default, bestR = ray;
        Vec3 winP = default;
        for (int r = 0; r < rays; r++)
        {
            float tilt = r == 0 ? 0 : (r <= 6 ? cone * 0.5f : cone);
            // Outer-ring rays are turned by π/6, half of the 60° step, so they fall between the
            // inner-ring rays.
            float turn = r == 0 ? 0 : (r <= 6 ? (r - 1) * MathF.PI / 3f : (r - 7) * MathF.PI / 3f + MathF.PI / 6f);
            Vec3 d = Norm(ray * MathF.Cos(tilt) + (side * MathF.Cos(turn) + up * MathF.Sin(turn)) * MathF.Sin(tilt));
            if (!FirstHit(st, d, maxD, out float hd)) continue;
            minHd = Math.Min(minHd, hd);   // the NEAREST glance, any direction
            if (r == 0) { winHd = hd; winP = headW + d * (hd - .02f); }
            // Example: with realD 2 m, an outer ray tilted 0.2 rad pays 0.35·2·0.2 = 0.14 on top
            // of its distance error.
            float sc = MathF.Abs(hd - realD) + 0.35f * realD * tilt;   // distance error plus a penalty for leaving the true direction
            if (sc < bestSc)
            {
                bestSc = sc; bestHd = hd;
                bestP = headW + d * (hd - .02f);
                bestR = d;
            }
        }
        if (bestSc == float.MaxValue) return Air(sw, realD, slot);
        bool beyond = false;
        // The sound is well past the centre hit, for example realD 5 m against a centre hit at 2
        // m, since 5 > 2·1.6 + 1 = 4.2. The surface is then taken along the true direction and
        // marked Beyond.
        if (winHd > 0 && realD > winHd * 1.6f + 1)
        {
            beyond = true;
            bestHd = winHd; bestP = winP; bestR = ray;
        }
        else if (realD < minHd - CrossFade
                 && MathF.Abs(bestHd - realD) > MathF.Max(0.5f, CrossFade * realD))
            return Air(sw, realD, slot);

        slot.HitD = bestHd;
        var n = NormalAt(st, bestP, bestR);
        var type = Classify(st, bestP, n);
        // Tangents: on floor or ceiling A faces across the direction to the head,
        // on walls A is horizontal; B = n × A.
        Vec3 a, b;
        // For a floor or ceiling normal, A is perpendicular to the horizontal direction to the
        // head. When the head is straight above or below, +Z stands in.
        if (MathF.Abs(n.y) > .7f)
        {
            Vec3 toHead = headW - bestP; toHead.y = 0;
            Vec3 flatToHead = toHead.Length > 1e-3f ? Norm(toHead) : new Vec3(0, 0, 1);
            a = Norm(Vec3.Cross(n, flatToHead));
            b = Vec3.Cross(n, a);
        }
        else
        {
            a = Norm(Vec3.Cross(new Vec3(0, 1, 0), n));
            b = Vec3.Cross(n, a);
        }
        // Free space out along the normal (up to 2.5 m), and how far the surface
        // runs along each tangent; the outline sits 1.4 cm behind the surface.
        var at = bestP + n * .01f;
        float free = FreeAlongW(st, at, n, 2.5f);
        float pa = Probe(st, at, n, a);
        float ma = Probe(st, at, n, a * -1);
        float pb = Probe(st, at, n, b);
        float mb = Probe(st, at, n, b * -1);
        float clr = MathF.Min(MathF.Min(pa, ma), MathF.Min(pb, mb));
        // sg is 1 cm off the surface minus 2.4 cm, which puts the outline 1.4 cm behind the
        // surface.
        var sg = at - n * .024f;
        slot.Outline[0] = toRig.Transform(sg + a * pa + b * pb);
        slot.Outline[1] = toRig.Transform(sg - a * ma + b * pb);
        slot.Outline[2] = toRig.Transform(sg - a * ma - b * mb);
        slot.Outline[3] = toRig.Transform(sg + a * pa - b * mb);
        // Bound box: free space along each tangent, sampled at two heights off
        // the surface; the smaller of the two counts.
        float lo = 0.1f, hi = Math.Clamp(free * 0.5f, 0.1f, 0.6f);
        float tAP = MathF.Min(BoxProbe(st, at + n * lo, a), BoxProbe(st, at + n * hi, a));
        float tAM = MathF.Min(BoxProbe(st, at + n * lo, a * -1), BoxProbe(st, at + n * hi, a * -1));
        float tBP = MathF.Min(BoxProbe(st, at + n * lo, b), BoxProbe(st, at + n * hi, b));
        float tBM = MathF.Min(BoxProbe(st, at + n * lo, b * -1), BoxProbe(st, at + n * hi, b * -1));
        var ee = new EmitterSurface
        {
            At = toRig.Transform(at), N = Norm(toRig.TransformNormal(n)),
            A = Norm(toRig.TransformNormal(a)), B = Norm(toRig.TransformNormal(b)),
            Type = type, Beyond = beyond, Scale = Math.Clamp(bestHd / MathF.Max(realD, CrossFade), .35f, 2f),
            Free = free,
            Clear = clr, FloorY = floorRig,
            PathId = i, Bounded = true,
            PatchAP = Shrink(pa), PatchAM = Shrink(ma),
            PatchBP = Shrink(pb), PatchBM = Shrink(mb),
            BoxAP = Shrink(tAP), BoxAM = Shrink(tAM),
            BoxBP = Shrink(tBP), BoxBM = Shrink(tBM),
            BoxNP = Shrink(free), BoxNM = .03f,
        };
        SetCircle(i, slot, in ee);
        return ee;
    }

    /// <summary>Builds the ring around the patch and hands it to the line sink.</summary>
    void SetCircle(int i, Slot slot, in EmitterSurface e)
    {
        // Scale of 0 or less is treated as 1. The radius is at least 4 cm.
        float radius = MathF.Max(.04f, .15f * LineVis.Size * (e.Scale <= 0 ? 1 : e.Scale));
        var ring = e.PatchCircle(radius, out float rim);
        EmitterSurface.Circle(ring, e.A, e.B, MathF.Max(rim, .03f), slot.Circle);
        // lines is null when no line sink was given this frame.
        lines?.SetPath(i, slot.Circle, true);
    }

    /// <summary>No trusted room: a virtual placement at the source with a
    /// fixed outline.</summary>
    EmitterSurface Virtual(int i, Vec3 src, Slot slot)
    {
        var e = EmitterSurface.Virtual(src, headRig, floorRig, 1);
        var sg = src - e.N * .024f;
        slot.Outline[0] = sg + e.A * .45f + e.B * CrossFade;
        slot.Outline[1] = sg - e.A * .45f + e.B * CrossFade;
        slot.Outline[2] = sg - e.A * .45f - e.B * CrossFade;
        slot.Outline[3] = sg + e.A * .45f - e.B * CrossFade;
        e.PathId = i;
        SetCircle(i, slot, in e);
        return e;
    }

    /// <summary>Air: snap to a mapped space centre within a metre, keep the
    /// height inside the room band, and bound the box by probing six
    /// directions.</summary>
    EmitterSurface Air(Vec3 srcW, float realD, Slot slot)
    {
        var st = stages; var sw = srcW;
        if (st.Map != null)
        {
            // Only space centres closer than 1 m replace the source position, and the nearest of
            // them wins.
            float best = 1f;
            foreach (var s in st.Map.Spaces)
            {
                var p = st.BuiltToWorldNow(s.Centre);
                float d = (p - srcW).Length;
                if (d < best) { best = d; sw = p; }
            }
        }
        // Keep it between 0.4 m above the floor and 0.2 m below the top.
        float alo = st.FloorWorldY + .4f, ahi = st.TopWorldY - .2f;
        // When the room is too short for the band (top − 0.2 ≤ floor + 0.4), the height is left
        // unclamped.
        if (ahi > alo) sw.y = Math.Clamp(sw.y, alo, ahi);
        slot.HitD = (sw - headW).Length;
        // Air scale is clamped more tightly than surface scale, to between 0.5 and 1.5.
        var ee = EmitterSurface.InAir(toRig.Transform(sw), headRig, floorRig, Math.Clamp(slot.HitD / MathF.Max(realD, CrossFade), .5f, 1.5f));
        ee.Free = FreeAlongW(st, sw, Norm(toWorld.TransformNormal(ee.N)), 2.5f);
        var aF = Norm(toWorld.TransformNormal(ee.A));
        var bF = Norm(toWorld.TransformNormal(ee.B));
        var nF = Norm(toWorld.TransformNormal(ee.N));
        // Both ways along each tangent and along the normal.
        ee.Bounded = true;
        ee.BoxAP = Shrink(BoxProbe(st, sw, aF)); ee.BoxAM = Shrink(BoxProbe(st, sw, aF * -1));
        ee.BoxBP = Shrink(BoxProbe(st, sw, bF)); ee.BoxBM = Shrink(BoxProbe(st, sw, bF * -1));
        ee.BoxNP = Shrink(BoxProbe(st, sw, nF)); ee.BoxNM = Shrink(BoxProbe(st, sw, nF * -1));
        // In the air the patch equals the box tangents, since there is no surface to run along.
        ee.PatchAP = ee.BoxAP;
        ee.PatchAM = ee.BoxAM;
        ee.PatchBP = ee.BoxBP;
        ee.PatchBM = ee.BoxBM;
        ee.Clear = MathF.Min(MathF.Min(ee.BoxAP, ee.BoxAM), MathF.Min(ee.BoxBP, ee.BoxBM));
        return ee;
    }

    /// <summary>How far a ray from the head stays inside the room, refined by
    /// three halvings; false if it starts outside or never leaves within maxD.</summary>
    bool FirstHit(RoomStages st, Vec3 ray, float maxD, out float hd)
    {
        hd = 0;
        float d = CrossFade;
        // A false result means the room could not be entered, because the first sample at
        // CrossFade is already outside.
        if (!st.InsideWorld(headW + ray * d, 0f)) return false;
        while (d <= maxD && st.InsideWorld(headW + ray * d, 0f)) d += .1f;
        if (d > maxD) return false;
        // The boundary lies in the last 0.1 m step. Three halvings narrow it to 12.5 mm, and the
        // inside end is kept.
        float lo = d - .1f, hi = d;
        for (int k = 0; k < 3; k++) { float m = (lo + hi) / 2; if (st.InsideWorld(headW + ray * m, 0f)) lo = m; else hi = m; }
        hd = lo;
        return true;
    }

    Vec3 NormalAt(RoomStages st, Vec3 p, Vec3 ray)
    {
        // Near the floor or the top of the room the normal is straight up or down.
        float room = st.FloorWorldY + 0.15f, top = st.TopWorldY - 0.12f;
        if (p.y < room) return new Vec3(0, 1, 0);
        if (p.y > top) return new Vec3(0, -1, 0);
        float e = 0.1f;
        Vec3 n = Vec3.Zero;
        // Central differences of an inside/outside test give a normal pointing into the room. Each
        // component is −1, 0 or 1.
        n.x = F(st, p + new Vec3(e, 0, 0)) - F(st, p - new Vec3(e, 0, 0));
        n.y = F(st, p + new Vec3(0, e, 0)) - F(st, p - new Vec3(0, e, 0));
        n.z = F(st, p + new Vec3(0, 0, e)) - F(st, p - new Vec3(0, 0, e));
        // A gradient that is too weak to use falls back to facing back along the ray.
        if (n.Length < .5f) n = ray * -1;
        // Normals are snapped: mostly vertical becomes ±Y, and anything else is flattened to
        // horizontal.
        if (MathF.Abs(n.y) > .7f * n.Length) return new Vec3(0, MathF.Sign(n.y), 0);
        n.y = 0;
        return n.Length > 1e-3f ? Norm(n) : Norm(new Vec3(-ray.x, 0, -ray.z));
    }

    /// <summary>
    /// The value is 1 inside the room shrunk by 5 cm and 0 elsewhere.
    /// </summary>
    static float F(RoomStages st, Vec3 w) => st.InsideWorld(w, -.05f) ? 1 : 0;

    /// <summary>What a patch is: the room volumes and labelled planes first,
    /// then a guess from the normal and height — floor, table, ceiling, wall.</summary>
    SurfaceType Classify(RoomStages st, Vec3 p, Vec3 n)
    {
        // A point within 12 cm of a labelled volume takes the volume's type.
        foreach (var v in volumes)
        {
            // Unlocated volumes and planes are skipped. Volumes come before planes, and the first
            // match wins.
            if (!v.Located) continue;
            var lp = v.Pose.orientation.Inverse * (p - v.Pose.position);
            if (lp.x < v.Min.x - .12f || lp.y < v.Min.y - .12f || lp.z < v.Min.z - .12f
                || lp.x > v.Max.x + .12f || lp.y > v.Max.y + .12f || lp.z > v.Max.z + .12f) continue;
            var t = FromLabel(v.Label);
            if (t != SurfaceType.Air) return t;
        }
        foreach (var pl in planes)
        {
            if (!pl.Located) continue;
            var lp = pl.Pose.orientation.Inverse * (p - pl.Pose.position);
            if (MathF.Abs(lp.z) > .12f) continue;
            if (lp.x < pl.Min.x - .05f || lp.y < pl.Min.y - .05f
                || lp.x > pl.Max.x + .05f || lp.y > pl.Max.y + .05f) continue;
            var t = FromLabel(pl.Label);
            // Labels that map to Wall are ignored on planes, so the normal-based guess decides
            // those.
            if (t != SurfaceType.Air && t != SurfaceType.Wall) return t;
        }
        if (n.y > .7f)
        {
            // Close to the floor is the floor; higher up is a table.
            bool onFloor = p.y < st.FloorWorldY + .15f;
            return onFloor ? SurfaceType.Floor : SurfaceType.Table;
        }
        if (n.y < -0.7f) return SurfaceType.Ceiling;
        return SurfaceType.Wall;
    }

    /// <summary>The surface type a room label stands for; Air when none matches.</summary>
    static SurfaceType FromLabel(string label)
    {
        if (string.IsNullOrEmpty(label)) return SurfaceType.Air;
        // The order matters because matching is by substring. A label holding more than one
        // keyword takes the first match in this list.
        if (label.Contains("WINDOW", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Window;
        if (label.Contains("SCREEN", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Screen;
        if (label.Contains("ART", StringComparison.OrdinalIgnoreCase)) return SurfaceType.WallArt;
        if (label.Contains("COUCH", StringComparison.OrdinalIgnoreCase)
         || label.Contains("BED", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Couch;
        if (label.Contains("TABLE", StringComparison.OrdinalIgnoreCase)
         || label.Contains("DESK", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Table;
        if (label.Contains("CEILING", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Ceiling;
        if (label.Contains("FLOOR", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Floor;
        if (label.Contains("WALL", StringComparison.OrdinalIgnoreCase)
         || label.Contains("STORAGE", StringComparison.OrdinalIgnoreCase)) return SurfaceType.Wall;
        return SurfaceType.Air;
    }

    public const float MaxBox = 2f;

    public const float Margin = 0.06f;

    /// <summary>Shrink a probe by <see cref="Margin"/>, never below 5 cm.</summary>
    static float Shrink(float d) => MathF.Max(0.05f, d - Margin);

    static float BoxProbe(RoomStages st, Vec3 from, Vec3 dir)
    {
        float free = FreeAlongW(st, from, dir, 2f);
        // Downward to the floor, add the margin back twice so the box still
        // reaches the floor after shrinking.
        if (dir.y < -.5f && (from + dir * free).y < st.FloorWorldY + .2f) return free + Margin + Margin;
        return free;
    }

    /// <summary>March along a direction, stopping at the first point outside
    /// the room; the free distance plus 5 cm, at most <paramref name="max"/>.</summary>
    static float FreeAlongW(RoomStages st, Vec3 from, Vec3 dir, float max)
    {
        float t = .1f;
        for (; t <= max; t += .1f)
            if (!st.InsideWorld(from + dir * t, -.05f)) break;
        // The result is the last inside sample plus 5 cm. If the start point is already outside,
        // it is 0.05.
        return Math.Min(max, t - 0.1f + 0.05f);
    }

    /// <summary>How far the surface under <paramref name="at"/> runs along
    /// <paramref name="d"/>, up to 1.5 m, at least 0.1 m.</summary>
    static float Probe(RoomStages st, Vec3 at, Vec3 n, Vec3 d)
    {
        // Sampling starts 3 cm behind the surface point.
        var org = at - n * .03f;
        float t = .1f;
        // Go on while the point behind the surface is solid and the point in
        // front of it is open.
        for (; t <= 1.5f; t += .1f)
        {
            var q = org + d * t;
            var inside = st.InsideWorld(q - n * .12f, -.05f);
            var beyond = st.InsideWorld(q + n * .12f, -.05f);
            // The march stops where the solid behind the surface ends or the open space in front
            // of it does, which is the patch edge.
            if (inside || !beyond) break;
        }
        // The result is at least 0.1 m even when the first sample already fails.
        return MathF.Max(0.1f, t - 0.1f);
    }

    /// <summary>Draw the placed emitters for this frame (debug only).</summary>
    public void DrawDebug(double now)
    {
        if (!ShowDebug) return;
        for (int i = 0; i < count; i++)
            if (slots[i].Have) DrawPlace(Get(i, now), slots[i]);
    }

    readonly Vec3[] box = new Vec3[8];

    void DrawPlace(EmitterSurface e, Slot slot)
    {
        var c = Colour(e.Type);
        Lines.Add(e.At - e.A * .04f, e.At + e.A * .04f, c, .004f);
        Lines.Add(e.At - e.B * .04f, e.At + e.B * .04f, c, .004f);
        Lines.Add(e.At, e.At + e.N * .15f, c, .003f);
        if (e.OnSurface)
        {
            var o = slot.Outline;
            for (int k = 0; k < 4; k++) Lines.Add(o[k], o[(k + 1) % 4], c, .002f);
            var r = slot.Circle;
            for (int k = 0; k < r.Length; k++) Lines.Add(r[k], r[(k + 1) % r.Length], c, .0015f);
        }
        // The bound box as wireframe: eight corners, twelve edges.
        if (e.Bounded)
        {
            var bc = new Color32(c.r, c.g, c.b, 110);
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose the plus or minus extent on A, B and N, so each of
                // the eight corners is one sign combination.
                box[k] = e.At
                    + e.A * ((k & 1) != 0 ? e.BoxAP : -e.BoxAM)
                    + e.B * ((k & 2) != 0 ? e.BoxBP : -e.BoxBM)
                    + e.N * ((k & 4) != 0 ? e.BoxNP : -e.BoxNM);
            }
            for (int k = 0; k < 8; k++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((k & bit) == 0) Lines.Add(box[k], box[k | bit], bc, .0015f);
        }
    }

    static Color32 Colour(SurfaceType t) => t switch
    {
        SurfaceType.Floor => new Color32(80, 220, 120, 255),
        SurfaceType.Wall => new Color32(90, 160, 255, 255),
        SurfaceType.Ceiling => new Color32(200, 200, 255, 255),
        SurfaceType.Table => new Color32(255, 190, 80, 255),
        SurfaceType.Couch => new Color32(255, 120, 160, 255),
        SurfaceType.Screen => new Color32(80, 240, 240, 255),
        SurfaceType.Window => new Color32(180, 255, 255, 255),
        SurfaceType.WallArt => new Color32(255, 100, 255, 255),
        SurfaceType.Virtual => new Color32(160, 160, 160, 255),
        _ => new Color32(255, 255, 255, 255),
    };

    public string Describe(int i)
    {
        if ((uint)i >= MaxTracks || !slots[i].Have) return "not placed";
        var p = slots[i];
        return $"{p.Cur} (sound {p.RealD:0.0} m, hit {p.HitD:0.0} m)";
    }

    static float HDist(Vec3 a, Vec3 b)
    {
        float a1 = a.x - b.x, a2 = a.z - b.z;
        return MathF.Sqrt(a1 * a1 + a2 * a2);
    }

#pragma warning disable CA1805, CA1860   // readability
    sealed class Slot
    {
        public Vec3 Src, HeadW, RigO, RigX;
        public object Room;
        public bool Have, Mist;
        public EmitterSurface Cur, Prev;

        public float RealD, HitD;
        public double SwitchAt = double.NegativeInfinity;
        public readonly Vec3[] Outline = new Vec3[4];
        public readonly Vec3[] Circle = new Vec3[32];
    }
#pragma warning restore CA1805, CA1860

    static Vec3 Norm(Vec3 v)
    {
        float l = v.Length;
        // A near-zero vector returns +Z rather than NaN.
        return l > 1e-6f ? v / l : new Vec3(0, 0, 1);
    }
}
