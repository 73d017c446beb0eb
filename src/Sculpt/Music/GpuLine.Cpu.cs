/*
 * Unpacks per-line state from a span of Color texels, one block of GpuLines.Texels texels per pool
 * slot, and evaluates each line's points and look on the CPU. Trace skips slots whose age lies
 * outside [0, Life], fills a buffer of points through PointAt, then calls Look at both ends of
 * every segment, scaled by the BoxFade mask, and hands the visible segments to the caller's sink.
 * PointAt chooses a shape from the Kind value and builds it from shared helpers: drag-shortened
 * ballistic travel, bouncing and folding at a plane, tumbling, and interpolation along stored
 * paths. The paths, levels and boxes spans are supplied on each call, and no state is kept between
 * calls.
 */
using System;
using StereoKit;

namespace Sculpt.Music;

// CPU mirror of the line state: 14 rows of Color per pool slot, a point is a
// function of (age, u), and Trace walks every live line's segments.
public static class GpuLineCpu
{
    /// <summary>
    /// Trace calls this once per drawn segment, passing the line's W.z as the softness.
    /// </summary>
    public delegate void SegmentSink(Vec3 a, Vec3 b, Color32 ca, Color32 cb,
        float hwA, float hwB, float softness);

    /// <summary>
    /// In texels 0 to 3 the rgb holds a vector and the alpha a scalar (Start, Life, Kind, Trail);
    /// texels 4 to 13 are whole Vec4 rows.
    /// </summary>
    public struct Row
    {
        public Vec3 Origin, Vel, A, B;
        public float Start, Life, Kind, Trail;
        public Vec4 C0, C1, W, Phys, Misc, Tum1, Tum2, Plane, Rel, Trem;

        /// <summary>
        /// Reads texels slot*Texels through slot*Texels+13, so rows must reach that far or span
        /// indexing throws.
        /// </summary>
        public static Row From(ReadOnlySpan<Color> rows, int slot)
        {
            int o = slot * GpuLines.Texels;
            return new Row
            {
                Origin = V(rows[o]), Start = rows[o].a,
                Vel = V(rows[o + 1]), Life = rows[o + 1].a,
                A = V(rows[o + 2]), Kind = rows[o + 2].a,
                B = V(rows[o + 3]), Trail = rows[o + 3].a,
                C0 = V4(rows[o + 4]), C1 = V4(rows[o + 5]), W = V4(rows[o + 6]),
                Phys = V4(rows[o + 7]), Misc = V4(rows[o + 8]),
                Tum1 = V4(rows[o + 9]), Tum2 = V4(rows[o + 10]),
                Plane = V4(rows[o + 11]), Rel = V4(rows[o + 12]),
                Trem = V4(rows[o + 13]),
            };
        }
        static Vec3 V(Color c) => new(c.r, c.g, c.b);
        static Vec4 V4(Color c) => new(c.r, c.g, c.b, c.a);
    }

    /// Walk the pool, and for every live line call sink for each of its points-1
    /// segments whose endpoints are not both fully transparent, with the endpoint
    /// colours, half-widths (floored at half of minWidth) and the line's softness.
    public static void Trace(ReadOnlySpan<Color> rows, int pool, int points, float t,
        float songBeat, float beatSec, ReadOnlySpan<Color> paths, ReadOnlySpan<Color> levels,
        ReadOnlySpan<Color> boxes,
        SegmentSink sink, float minWidth = 0f)
    {
        // Maps point index j to u in [0,1]; with points = 5, u runs 0, 0.25, 0.5, 0.75, 1.
        float last = points - 1f;
        // Points go on the stack up to 128 and on the heap above that; one buffer is reused for
        // every slot.
        Span<Vec3> ps = points <= 128 ? stackalloc Vec3[points] : new Vec3[points];
        for (int i = 0; i < pool; i++)
        {
            int o = i * GpuLines.Texels;
            // Only the two scalars are read here, so an unborn or expired slot is rejected before
            // a whole Row is built.
            float age = t - rows[o].a;
            if (age < 0f || age > rows[o + 1].a) continue;
            Row l = Row.From(rows, i);
            // All points are built first because each interior point ends one segment and starts
            // the next.
            for (int j = 0; j < points; j++)
                ps[j] = PointAt(l, age, j / last, last, paths);
            for (int j = 0; j < points - 1; j++)
            {
                Look(l, age, j / last, songBeat, beatSec, levels, out Color32 ca, out float hwA, BoxFade(boxes, l.Trem.z, ps[j]));
                Look(l, age, (j + 1) / last, songBeat, beatSec, levels, out Color32 cb, out float hwB, BoxFade(boxes, l.Trem.z, ps[j + 1]));
                // A segment with one visible end is still drawn, so it can fade out across its
                // length.
                if (ca.a == 0 && cb.a == 0) continue;
                // With the default minWidth of 0, the floor only turns negative half-widths into
                // 0.
                sink(ps[j], ps[j + 1], ca, cb, MathF.Max(hwA, 0.5f * minWidth),
                    MathF.Max(hwB, 0.5f * minWidth), l.W.z);
            }
        }
    }

    // Box keep-mask fade: 1 inside the line's box, easing to 0 across the zone
    // straddling each face, and 0 well outside it.
    public static float BoxFade(ReadOnlySpan<Color> boxes, float track, Vec3 p)
    {
        // A track below -0.5 means no box; otherwise it is rounded, so a track of 2.0 reads the
        // box that starts at texel 2*BoxTexels.
        if (track < -0.5f) return 1f;
        int c = (int)(track + 0.5f) * GpuLines.BoxTexels;
        // Texel c holds the box origin in rgb and an enable flag in alpha; c+1 and c+2 hold axes u
        // and v, whose alphas are the extents along +u and -u; c+3 holds the extents along +v, -v,
        // +w and -w.
        if (c + 3 >= boxes.Length || boxes[c].a < 0.5f) return 1f;
        Color p0 = boxes[c], e1 = boxes[c + 1], e2 = boxes[c + 2], e3 = boxes[c + 3];
        Vec3 d = p - new Vec3(p0.r, p0.g, p0.b);
        Vec3 u = new(e1.r, e1.g, e1.b), vv = new(e2.r, e2.g, e2.b);
        Vec3 w = Vec3.Cross(u, vv);
        float du = Vec3.Dot(d, u), dv = Vec3.Dot(d, vv), dw = Vec3.Dot(d, w);
        // sd is the greatest overshoot past any of the six faces and is negative inside; du = 0.3
        // with e1.a = 0.2 gives 0.1. It is measured in axis units, which match world units only
        // for unit, perpendicular axes.
        float sd = MathF.Max(MathF.Max(du > 0 ? du - e1.a : -du - e2.a,
                                       dv > 0 ? dv - e3.r : -dv - e3.g),
                             dw > 0 ? dw - e3.b : -dw - e3.a);
        // The fade straddles each face from 0.05 inside to 0.04 outside, so a point 0.04 or more
        // outside the box gets 0.
        return 1f - Smooth(-0.05f, 0.04f, sd);
    }

    // The line's colour, half-width and opacity at (age, u).
    public static void Look(in Row l, float age, float u, float songBeat, float beatSec, ReadOnlySpan<Color> levels,
        out Color32 col, out float hw, float boxFade = 1f)
    {
        // Kind is matched in windows of ±0.5. Kinds 0, 3, 5 and 8 or more, and kind 2 with flag
        // 128, colour along u. Kinds 1, 4 and 7 colour by age over Life. The rest use distance
        // from the middle.
        float kind = l.Kind;
        bool poison = kind < 0.5f || (kind > 2.5f && kind < 3.5f) || (kind > 4.5f && kind < 5.5f) || kind > 7.5f
            || (kind > 1.5f && kind < 2.5f && Flag(l, 128));
        bool speq = (kind > 0.5f && kind < 1.5f) || (kind > 3.5f && kind < 4.5f) || (kind > 6.5f && kind < 7.5f);
        // In the last case u = 0.25 gives 0.5, so C0 sits at the middle and C1 at both ends.
        float p = poison ? u : speq ? age / l.Life : MathF.Abs(u * 2 - 1);
        Vec4 c = Lerp(l.C0, l.C1, p);
        const float r = 0.5f;
        hw = r * Lerp(l.W.x, l.W.y, p);
        // dAge is the age at release. Before Life, fade-out runs from release to Life; otherwise
        // it starts at fraction Misc.w of Life, e.g. from 3 s to 4 s when Life is 4 and Misc.w is
        // 0.75.
        float dAge = l.Rel.x - l.Start, poisonA, bright;
        poisonA = dAge < l.Life ? Smooth(dAge, l.Life, age) : Smooth(l.Life * l.Misc.w, l.Life, age);
        // Fades in over Misc.x seconds (at least 1 ms), then out by poisonA, times the box mask.
        bright = Smooth(0f, MathF.Max(l.Misc.x, 1e-3f), age) * (1 - poisonA) * boxFade;
        // Beat pulse decaying with seconds since the beat; for beatSec 0.5 the time constant is
        // 0.12 s, so at f = 0.5 bin ≈ 0.125 and brightness drops to about 0.61, against 1 with
        // 1.35× width on the beat.
        if (Flag(l, 4))
        {
            float f = songBeat - MathF.Floor(songBeat);
            float bin = MathF.Exp(-f * beatSec / MathF.Min(0.120f, 0.4f * beatSec));
            bright *= 0.55f + 0.45f * bin;
            hw *= 1f + 0.35f * bin;
        }
        // Tremolo at Trem.x Hz with depth Trem.y; full depth blacks out at each sine peak and
        // narrows the line by 30%.
        if (l.Trem.y > 1e-3f)
        {
            float shim = System.Math.Clamp(l.Trem.y, 0f, 1f) * (0.5f + 0.5f * MathF.Sin(MathF.Tau * l.Trem.x * age + l.Misc.z));
            bright *= 1 - shim;
            hw *= 1 - 0.3f * shim;
        }
        // A level index outside the span counts as 0, giving 0.45 brightness and 0.8 width.
        if (Flag(l, 256) && l.Trem.z > -0.5f)
        {
            int b = (int)(l.Trem.z + 0.5f);
            float lv = b >= 0 && b < levels.Length ? System.Math.Clamp(levels[b].r, 0f, 1f) : 0f;
            bright *= 0.45f + 0.55f * lv;
            hw *= 0.8f + 0.4f * lv;
        }
        // W.w lifts rgb up to 30% toward white, so c.x = 0.5 with W.w = 1 becomes byte 166; alpha
        // alone carries brightness.
        float h = 0.3f * System.Math.Clamp(l.W.w, 0f, 1f);
        col = new Color32(B(c.x + (1 - c.x) * h), B(c.y + (1 - c.y) * h), B(c.z + (1 - c.z) * h), B(c.w * bright));
    }

    /// <summary>
    /// Rel.w is a bitfield held in a float; for Rel.w = 260, bit 4 gives floor(65) = 65, odd, so it
    /// is set, and bit 8 gives 32, even, so it is clear. The 0.01 absorbs rounding just below an
    /// integer.
    /// </summary>
    public static bool Flag(in Row l, float bit) => Fmod(MathF.Floor(l.Rel.w / bit + 0.01f), 2f) > 0.5f;

    /// <summary>
    /// Equal inputs give equal output, so jitter keyed on a floored time step holds still within
    /// that step.
    /// </summary>
    public static float Hash(float x, float y, float z)
    {
        x = Frac(x * 0.1031f); y = Frac(y * 0.1031f); z = Frac(z * 0.1031f);
        float d = x * (z + 31.32f) + y * (y + 31.32f) + z * (x + 31.32f);
        x += d; y += d; z += d;
        return Frac((x + y) * z);
    }

    // Distance travelled under linear drag; the plain time when drag is negligible.
    public static float Travel(float t, float drag)
    {
        // The negated test also returns t for a NaN drag; drag 1 at t 1 gives about 0.632, tending
        // to 1/drag.
        if (!(drag > 0.001f)) return t;
        return (1 - MathF.Exp(-drag * t)) / drag;
    }

    public static Vec3 Rotate(Vec3 v, Vec3 axis, float ang)
    {
        float c = MathF.Cos(ang), s = MathF.Sin(ang);
        // Rodrigues' rotation, exact only for a unit-length axis.
        return v * c + Vec3.Cross(axis, v) * s + axis * (Vec3.Dot(axis, v) * (1 - c));
    }

    // Height above the plane of a body thrown at h0 with normal speed vn under gravity g,
    // bouncing with restitution e for at most six hops.
    public static float BounceH(float h0, float vn, float g, float e, float t)
    {
        // tLand is the positive root of h0 + vn t - g t²/2 = 0. With h0 0, vn 2, g 10 and e 0.5,
        // it lands at 0.4 s, then hops last 0.2 s, 0.1 s and so on, and after six hops it rests at
        // 0.
        float vImpact = MathF.Sqrt(vn * vn + 2f * g * MathF.Max(h0, 0f));
        float tLand = (vn + vImpact) / g;
        if (t <= tLand) return h0 + vn * t - 0.5f * g * t * t;
        t -= tLand;
        float v = vImpact * e;
        for (int hop = 0; hop < 6; hop++)
        {
            float span = 2f * v / g;
            if (t <= span) return v * t - 0.5f * g * t * t;
            t -= span;
            v *= e;
        }
        return 0f;
    }

    static bool HasPlane(in Row l) => l.Plane.x * l.Plane.x + l.Plane.y * l.Plane.y + l.Plane.z * l.Plane.z > 0.5f;

    static Vec3 N(in Row l) => new Vec3(l.Plane.x, l.Plane.y, l.Plane.z);

    static Vec3 Bounced(in Row l, Vec3 p, float t)
    {
        if (!HasPlane(l)) return p;
        Vec3 n = N(l);
        // Gravity is projected onto the normal, so only planes facing upward bounce.
        float g = l.Phys.x * n.y;
        if (g < 0.01f) return p;
        float h = BounceH(Vec3.Dot(n, l.Origin) - l.Plane.w, Vec3.Dot(n, l.Vel), g, l.Rel.y, t);
        // Keeps p's position within the plane and replaces its height with the bounce height.
        return p - n * (Vec3.Dot(n, p) - l.Plane.w - h);
    }

    // Reflects a point that went below the plane back above it, scaled by the restitution.
    static Vec3 Fold(in Row l, Vec3 p)
    {
        if (!HasPlane(l)) return p;
        Vec3 n = N(l);
        float d = Vec3.Dot(n, p) - l.Plane.w;
        if (!(d < 0f)) return p;
        // With d = -0.2 and restitution 0.5 the point ends 0.1 above the plane; a NaN d passes
        // through unchanged.
        return p - n * (d * (1f + l.Rel.y));
    }

    static Vec3 Carried(in Row l, float t)
    {
        // Velocity travel slows with drag (Phys.y), but the gravity drop (Phys.x, along -y) does
        // not.
        Vec3 p = l.Origin + l.Vel * Travel(t, l.Phys.y) + new Vec3(0, -0.5f * l.Phys.x * t * t, 0);
        if (Flag(l, 512))
        {
            float spd = l.Vel.Length;
            Vec3 v = l.Vel / MathF.Max(spd, 1e-5f);
            Vec3 n = l.B - v * Vec3.Dot(l.B, v);
            // Flag 512 bows the path sideways along B with the Vel component removed, shortened
            // when its length is under 0.3; the bow is Rel.z times sin(π·progress), so it peaks
            // mid-flight and returns to 0 at Life.
            p += n / MathF.Max(n.Length, 0.3f) * (l.Rel.z * MathF.Sin(MathF.PI * System.Math.Clamp(Travel(t, l.Phys.y)
                / MathF.Max(Travel(l.Life, l.Phys.y), 1e-4f), 0f, 1f)));
        }
        return p;
    }

    static Vec3 Centre(in Row l, float t) => Bounced(l, Carried(l, t), t);

    public static Vec3 CentreAt(in Row l, float age) => Centre(l, age);

    public static void AxesAt(in Row l, float age, out Vec3 a, out Vec3 b)
    {
        // Axes are tumbled about the origin at the same rates as the points, giving the line's
        // current frame.
        a = Tumble(l, l.A, Vec3.Zero, age);
        b = Tumble(l, l.B, Vec3.Zero, age);
    }

    static Vec3 Tumble(in Row l, Vec3 p, Vec3 centre, float age)
    {
        // Both spin angles grow with drag-shortened time, so spin slows as drag acts; a zero rate
        // skips that rotation.
        float phys0 = Travel(age, l.Phys.y);
        if (l.Tum1.w != 0) p = centre + Rotate(p - centre, new Vec3(l.Tum1.x, l.Tum1.y, l.Tum1.z), l.Tum1.w * phys0);
        if (l.Tum2.w != 0) p = centre + Rotate(p - centre, new Vec3(l.Tum2.x, l.Tum2.y, l.Tum2.z), l.Tum2.w * phys0);
        return p;
    }

    // A random-rate walk on flagged lines, a sine otherwise.
    static float Wob(in Row l, float t, float u, float age, float last)
        => Flag(l, 2)
            ? Hash(l.Misc.z * 7.13f, MathF.Floor(u * last + 0.5f), MathF.Floor(age * MathF.Max(l.Misc.y, 1e-3f))) * 2 - 1
            : MathF.Sin(MathF.Tau * l.Misc.y * t + l.Misc.z);

    static Vec3 Flight(in Row l, float t, float relAge)
    {
        // Phys.w is the flight duration, floored at 0.05 s.
        float d = MathF.Max(l.Phys.w, 0.05f);
        if (Flag(l, 1))
        {
            float half = 0.5f * d, tt = t;
            // With flag 8 the out-and-back flight holds at its midpoint until release, then
            // resumes from whichever is later of release and the midpoint.
            if (Flag(l, 8)) tt = t < half ? t : relAge < l.Life ? half + MathF.Max(0f, t - MathF.Max(relAge, half)) : half;
            float f = System.Math.Clamp(tt / d, 0f, 1f);
            // The loop reaches Origin + Vel·half at f = 0.5 and returns to Origin at f = 1.
            return l.Origin + l.Vel * (half * 0.5f * (1f - MathF.Cos(MathF.PI * 2 * f)))
                + l.B * (0.5f * MathF.Sin(MathF.PI * 2 * f));
        }
        float s = System.Math.Clamp(t / d, 0f, 1f);
        // Without flag 1 the line runs straight along Vel for d seconds, arched by B, then stops.
        return l.Origin + l.Vel * (d * s) + l.B * MathF.Sin(MathF.PI * s);
    }

    static Vec3 Spine(in Row l, float head, float u, float relAge, out float tau)
    {
        if (l.Trail >= 0)
        {
            // Head 2, Trail 0.5 and u = 1 give tau = 1.5; tau goes back to the caller as the
            // point's own clock.
            tau = System.Math.Clamp(head - u * l.Trail, 0f, MathF.Max(head, 0f));
            if (Flag(l, 1) || Flag(l, 32)) return Flight(l, tau, relAge);
            return Centre(l, tau);
        }

        // A negative trail grades the points' clocks backwards along the line from the head.
        float scale = 1f + u * MathF.Max(l.Trail, -1f);
        // Trail -0.5 gives the tail scale 0.5, half the head's clock; clamping Trail at -1 keeps
        // the scale at 0 or more.
        tau = head * scale;
        Vec3 p = l.Origin + l.Vel * (Travel(head, l.Phys.y) * scale) + new Vec3(0, -0.5f * l.Phys.x * tau * tau, 0);
        return Bounced(l, p, tau);
    }

    // One point of a path: its header row holds the point count (r) and whether it is closed (g).
    public static Vec3 PathAt(ReadOnlySpan<Color> paths, int pathPoints, int id, float f)
    {
        // Each path takes pathPoints+1 texels, a header followed by the points; a header count
        // below 2 is treated as 2.
        int o = id * (pathPoints + 1);
        if (id < 0 || o + pathPoints >= paths.Length) return Vec3.Zero;
        Color h = paths[o];
        float n = MathF.Max(h.r, 2), x, s, sNext;
        // A closed path wraps f and joins the last point to the first; an open one clamps f, so
        // with n = 4 and f = 0.5, x = 1.5 blends points 1 and 2 equally.
        if (h.g > 0.5f) { x = Frac(f) * n; s = MathF.Floor(x); sNext = Fmod(s + 1, n); }
        else { x = System.Math.Clamp(f, 0f, 1f) * (n - 1); s = MathF.Min(MathF.Floor(x), n - 2); sNext = s + 1; }
        Color d = paths[o + 1 + (int)s], e = paths[o + 1 + (int)sNext];
        float ua = x - s;
        return new Vec3(d.r + (e.r - d.r) * ua, d.g + (e.g - d.g) * ua, d.b + (e.b - d.b) * ua);
    }

    static float Theta(in Row l, float u)
    {
        // Trem.w packs a part count n and a start part; 50 gives n = 3 and stride 2, so θ = 2π(2 +
        // u)/3.
        float n = MathF.Floor(l.Trem.w / 16f + 0.01f), stride = l.Trem.w - n * 16;
        return MathF.Tau * (stride + u) / MathF.Max(n, 1);
    }

    // The point of a line at (age, u), by kind, then tumbled and folded at the plane.
    public static Vec3 PointAt(in Row l, float age, float u, float last, ReadOnlySpan<Color> paths)
    {
        // head is the age at release, passed on as relAge.
        float head = l.Rel.x - l.Start;
        float kind = l.Kind;
        Vec3 p, c;
        if (kind < 0.5f || (kind > 2.5f && kind < 3.5f))
        {
            // Flag 8 without flag 1 freezes the spine at the release age.
            float a = Flag(l, 8) && !Flag(l, 1) ? MathF.Min(age, head) : age;
            p = Spine(l, a, u, head, out float phys0);
            if (kind < 0.5f)
            {
                p += l.A * Wob(l, phys0, u, age, last);
            }
            else
            {
                // The helix keeps radius Misc.y until release, then shrinks it to 15% by Life.
                float amp = l.Misc.y * (head < l.Life ? 1 - 0.85f * Smooth(head, l.Life, age) : 1);
                float ph = MathF.Tau * l.Phys.w * u + l.Phys.z * age + l.Misc.z;
                p += (l.A * MathF.Cos(ph) + l.B * MathF.Sin(ph)) * amp;
            }
            // c is the centre that Tumble spins the finished point about.
            c = l.Origin;
        }
        else if (kind > 7.5f)
        {
            float a = Flag(l, 8) ? MathF.Min(age, head) : age;
            // Phys.z moves along the path in path fractions per second, and Trail spreads the
            // points back along it.
            p = PathAt(paths, GpuLines.PathPoints, (int)(l.Rel.z + 0.5f), l.Phys.w + l.Phys.z * a - u * l.Trail) + l.A
                + l.B * MathF.Sin(MathF.Tau * l.Misc.y * u + l.Misc.z);
            c = l.Origin;
        }
        else
        {
            c = Centre(l, age);   // the endpoints orbit the centre line
            if (kind < 1.5f)
            {
                float n = MathF.Floor(l.Trem.w / 16f + 0.01f);
                // With n above 1.5 the ring becomes an arc spanning 90% of one part, inset by
                // 0.05; its radius grows with travel and ripples in five lobes by Misc.y.
                float t = n > 1.5f ? MathF.Tau * (l.Trem.w - n * 16 + 0.05f + 0.9f * u) / n : u * MathF.Tau;
                float ph = t + l.Phys.z * age;
                float op = l.Trail + l.Phys.w * Travel(age, l.Phys.y);
                op *= 1 + l.Misc.y * MathF.Sin(ph * 5 + l.Misc.z);
                p = c + (l.A * MathF.Cos(ph) + l.B * MathF.Sin(ph)) * op;
            }
            else if (kind < 2.5f)
            {
                if (Flag(l, 128))
                {
                    // Fans from Origin toward the centre plus A, with a wave whose amplitude grows
                    // with u.
                    Vec3 np = l.Origin + (c - l.Origin) * u + l.A * u;
                    p = np + l.B * (MathF.Sin(u * l.Phys.w * MathF.PI + l.Misc.z - l.Phys.z * age) * u);
                }
                else
                {
                    float ss = u * 2 - 1;
                    Vec3 b = c + l.A * ss;
                    // The 1 - ss² envelope pins both ends of the wave, which travels at Phys.z.
                    p = b + l.B * (MathF.Sin(ss * l.Phys.w * MathF.PI + l.Misc.z - l.Phys.z * age) * (1 - ss * ss));
                }
            }
            else if (kind < 4.5f)
            {
                float ph0 = l.Misc.z + l.Phys.z * age;
                if (Flag(l, 16))
                {
                    float theta = Theta(l, u);
                    p = c + (l.A * MathF.Cos(theta + ph0) + l.B * MathF.Sin(theta + ph0))
                        * (l.Trail * MathF.Cos(l.Phys.w * theta));
                }
                else
                {
                    float r = System.Math.Clamp(l.Misc.y, 0f, 1f);
                    // Phys.w 5 with r 0.5 gives 10 vertices, every other one at half radius: a
                    // five-pointed star; u moves linearly between vertices.
                    float half = MathF.Max(3f, MathF.Floor(l.Phys.w + .5f)) * (r > 1e-3f ? 2 : 1);
                    float tt = u * half;
                    float seg = MathF.Floor(tt);
                    float frac = tt - seg;
                    float pa = MathF.Tau * seg / half + ph0;
                    float pb = MathF.Tau * (seg + 1f) / half + ph0;
                    float amA = l.Trail * (Fmod(seg, 2f) > 0.5f ? 1 - r : 1);
                    float amB = l.Trail * (Fmod(seg + 1f, 2f) > 0.5f ? 1 - r : 1);
                    Vec3 cA = (l.A * MathF.Cos(pa) + l.B * MathF.Sin(pa)) * amA;
                    Vec3 cB = (l.A * MathF.Cos(pb) + l.B * MathF.Sin(pb)) * amB;
                    p = c + cA + (cB - cA) * frac;
                }
            }
            else if (kind < 5.5f)
            {
                float ph = l.Misc.z + l.Phys.z * age;
                int s = MathF.Sign(l.Phys.z);
                // An arc of Phys.w radians trailing behind a point spinning at Phys.z; with zero
                // spin the sign is 0 and every point coincides.
                ph -= s * u * l.Phys.w;
                p = c + (l.A * MathF.Cos(ph) + l.B * MathF.Sin(ph)) * l.Trail;
            }
            else if (kind < 6.5f)
            {
                Vec3 axis, perp;
                float spd = l.A.Length;
                Vec3 hat = l.A / MathF.Max(spd, 1e-4f);
                // Flag 64 offsets only across B × hat, keeping the bolt flat; otherwise the frame
                // comes from world up, or x when hat is near vertical.
                if (Flag(l, 64))
                {
                    perp = Norm(Vec3.Cross(l.B, hat) + new Vec3(1e-5f, 0, 0));
                    axis = Vec3.Zero;
                }
                else
                {
                    Vec3 e = MathF.Abs(hat.y) < 0.9f ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0);
                    perp = Norm(Vec3.Cross(hat, e));
                    axis = Vec3.Cross(hat, perp);
                }
                // Jitter is reseeded every 1/Phys.z seconds; per-point noise adds to values
                // interpolated across cells of four points, under a sin(πu) envelope that pins
                // both ends.
                float seed = MathF.Floor(age * MathF.Max(l.Phys.z, 1e-3f));
                float g = MathF.Floor(u * last + 0.5f), cell = MathF.Floor(g / 4f), frac = g / 4f - cell;
                float s3 = l.Misc.z * 3.7f;
                float qa = Hash(s3, g, seed) * 2 - 1, qb = Hash(s3 + 17, g, seed) * 2 - 1;
                float wp = Hash(s3 + 41, cell, seed) * 2 - 1, wt = Hash(s3 + 59, cell, seed) * 2 - 1;
                float wna = Hash(s3 + 41, cell + 1, seed) * 2 - 1, wnb = Hash(s3 + 59, cell + 1, seed) * 2 - 1;
                float env = l.Misc.y * MathF.Sin(MathF.PI * u);
                float c1 = (wp + (wna - wp) * frac + 0.45f * qa) * env;
                float c2 = (wt + (wnb - wt) * frac + 0.45f * qb) * env;
                p = c + l.A * u + perp * c1 + axis * c2;
            }
            else
            {
                float theta = Theta(l, u), ph = l.Misc.z + l.Phys.z * age;
                Vec3 O = Vec3.Cross(l.A, l.B);
                // Two sines in the A–B plane plus an out-of-plane term along A × B, all scaled by
                // Trail.
                p = c + (l.A * MathF.Sin(l.Phys.w * theta + ph) + l.B * MathF.Sin(l.Misc.y * theta)
                         + O * (0.4f * MathF.Sin((l.Phys.w + l.Misc.y) * theta + 0.5f * ph))) * l.Trail;
            }
        }
        // Tumbling comes before folding, so the plane test sees the rotated point.
        return Fold(l, Tumble(l, p, c, age));
    }

    public static float Smooth(float e0, float e1, float x)
    {
        // Smoothstep; equal edges become a step at e1, and Smooth(0, 1, 0.25) = 0.15625.
        float t = e1 != e0 ? System.Math.Clamp((x - e0) / (e1 - e0), 0f, 1f) : (x >= e1 ? 1f : 0f);
        return t * t * (3 - 2 * t);
    }

    static float Frac(float x) => x - MathF.Floor(x);
    /// <summary>
    /// Truncation keeps the sign of x, unlike Frac, which always returns the part above the floor.
    /// </summary>
    static float Fmod(float x, float y) => x - y * MathF.Truncate(x / y);
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    static Vec4 Lerp(Vec4 a, Vec4 b, float t) => new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
    static byte B(float v) => (byte)System.Math.Clamp(v * 255f + 0.5f, 0f, 255f);
    /// <summary>
    /// A near-zero vector falls back to +y.
    /// </summary>
    static Vec3 Norm(Vec3 v) { float m = v.Length; return m > 1e-6f ? v / m : new Vec3(0, 1, 0); }
}
