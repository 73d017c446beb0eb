using System;
using StereoKit;

namespace Sculpt.Tutorial;

/// <summary>
/// The translucent hand drawn wherever the instructor's hands are. A shape
/// carries how curled each finger and the thumb are, how spread the fingers
/// are and how far the thumb pinches, and the skeleton is rebuilt from it:
/// forward kinematics down each finger, and a FABRIK pass at the end to land
/// the thumb tip by the index tip for a pinch.
///   Pose       : shape -> joint positions (pure, no I/O).
///   Draw       : translucent outline of each finger and the thumb, palm edges
///                and webbing, plus knuckle beads and thin knuckle plates.
///   DrawFlat   : the board-level shortcut, one flat open palm at a point.
///   Outline    : the glowing line that traces a path.
/// </summary>
public static class GhostHand
{
    const float ThumbRadius = 0.0115f;
    const int Sub = 4;

    // (base, bone lengths [mcp->pip->dip->tip], tube radius, spread angle)
    static readonly (Vec3 at, float L0, float L1, float L2, float r, float radial)[] Fingers = {
        (new Vec3(-0.026f, 0.012f, 0.046f), .040f, .024f, .021f, .0092f, -0.09f),  // index
        (new Vec3(-0.008f, 0.012f, 0.050f), .045f, .028f, .023f, .0096f,  0.00f),  // middle
        (new Vec3( 0.010f, 0.012f, 0.046f), .042f, .026f, .022f, .0090f,  0.06f),  // ring
        (new Vec3( 0.027f, 0.011f, 0.037f), .033f, .019f, .019f, .0080f,  0.14f),  // little
    };
    static readonly Vec3 ThumbBase = new(-0.024f, 0.008f, -0.020f);
    static readonly float[] ThumbLengths = { .044f, .033f, .026f };
    /// <summary>
    /// Pose writes into this shared rig, so a later call overwrites what an earlier LocalEffector
    /// call read.
    /// </summary>
    static readonly GhostRig scratch = new(); // reused by LocalEffector

    public static readonly Color32 Cyan = new(127, 227, 240, 255); // #7FE3F0
    /// <summary>
    /// These shared buffers hold at most 2 * 12 + 8 = 32 outline points. Draw uses static state and
    /// is not reentrant.
    /// </summary>
    static readonly Vec3[] buf = new Vec3[64];
    static readonly Color32[] cols = new Color32[64];
    static readonly float[] vis = new float[64];
    static readonly Vec3[] centre = new Vec3[16];
    static readonly Vec3[] sides = new Vec3[16];
    static readonly float[] radius = new float[16];
    static readonly GhostRig flatRig = new(); // reused by DrawFlat

    // -----------------------------------------------------------------------
    /// BUILD a skeleton for this shape. Orthonormal hand frame, so a hand on the
    /// board is translated to a hand away from it and moving it leaves it there.
    /// `across` is the hand's lateral axis, `fwd` the way the hand points,
    /// `up` the back of the hand.
    /// </summary>
    public static GhostRig Pose(HandShape s, Vec3 origin, Vec3 across, Vec3 up, Vec3 fwd,
                                bool right, GhostRig into = null)
    {
        Vec3 W(Vec3 c) => origin + across * c.x + up * c.y + fwd * c.z;
        // a hand-frame direction in world space
        Vec3 Dir(Vec3 p) => across * p.x + up * p.y + fwd * p.z;
        var r = into ?? new GhostRig();
        r.Origin = origin; r.Across = across; r.Up = up; r.Fwd = fwd; r.Right = right;

        // The order matches Fingers and Joints[i + 1]. Joints[0] is always the thumb.
        float[] g = { s.Index, s.Middle, s.Ring, s.Little };

        // ---- the four fingers -------------------------------------------
        // Flexion accumulates down the finger, each joint adding its own share
        // of the curl; a fully open finger starts a touch back from straight.
        for (int i = 0; i < 4; i++)
        {
            var (at, l0, l1, l2, rad, spr) = Fingers[i];
            float t = Math.Clamp(g[i], 0f, 1f);
            // Spread 0 gives 0.6 times the base angle and 1 gives 1.8 times. For the little
            // finger, 0.14 rad becomes 0.084 to 0.252 rad.
            float spread = spr * (.6f + 1.2f * s.Spread); // fingers fan with Spread
            Vec3 a = new(MathF.Sin(spread), 0, MathF.Cos(spread));

            // per-bone flexion: MCP, PIP, DIP
            float[] f = { t * 1.35f, t * 1.75f, t * 1.15f };
            float[] bone = { l0, l1, l2 };

            Vec3 p = at;
            var joints = r.Joints[i + 1];
            var rs = r.Radii[i + 1];
            joints[0] = W(p);
            rs[0] = rad;
            // At t = 0 this gives y = +sin(0.05), which tilts the open finger slightly toward the
            // back of the hand.
            float ang = -0.05f;
            for (int j = 0; j < 3; j++)
            {
                // MATHS: rotate the bone direction `ang` radians in the finger's
                // own flexion plane. Bending curls the finger across the palm, so
                // the rotation axis is the lateral one.
                ang += f[j];
                float c = MathF.Cos(ang), sn = MathF.Sin(ang);
                // `a` has no y component, so `d` stays unit length and each bone keeps its exact
                // length.
                var d = a * c + new Vec3(0, -sn, 0);
                p += d * bone[j];
                joints[j + 1] = W(p);
                rs[j + 1] = rad * (j == 0 ? .9f : j == 1 ? .82f : .74f); // taper to the tip
            }
        }

        // ---- thumb: opposed, not fanned ---------------------------------
        // It starts on the radial edge of the palm and sweeps across and
        // forwards, so at full opposition it runs up under the index finger.
        // Open thumb sits more radial and higher; closed thumb comes across
        // toward the index base.
        {
            var th = r.Joints[0];
            var trs = r.Radii[0];
            // three bones, three flexion amounts, rotating in the sweep/twist plane
            Vec3 sweep = new Vec3(-0.62f, -0.08f, 0.78f).Normalized;
            Vec3 twist = new Vec3(0.55f, -0.83f, 0.10f);
            // Removes the part of `twist` along `sweep`, so the two are perpendicular and the
            // thumb direction stays unit length at every angle.
            twist = (twist - sweep * Vec3.Dot(twist, sweep)).Normalized;

            float thumbClamp = Math.Clamp(s.Thumb, 0, 1);
            // Even at Thumb 0 the first bone is already bent 0.15 rad from the sweep.
            float[] tf = { .15f + thumbClamp * .35f, thumbClamp * .55f, thumbClamp * .75f };
            Vec3 p = ThumbBase;
            th[0] = W(p); trs[0] = ThumbRadius;
            float ang = 0f;
            for (int j = 0; j < 3; j++)
            {
                ang += tf[j];
                var d = sweep * MathF.Cos(ang) + twist * MathF.Sin(ang);
                p += d * ThumbLengths[j];
                th[j + 1] = W(p);
                trs[j + 1] = ThumbRadius * (j == 0 ? .86f : j == 1 ? .78f : .70f);
            }
        }

        // ---- pinch -------------------------------------------------------
        // FABRIK pulls the thumb tip toward a point just under and behind the
        // index tip, as far as Pinch says, keeping the thumb bone lengths.
        if (s.Pinch > .001f)
        {
            var idx = r.Joints[1];
            // The target is 6 mm toward the palm side of the index tip and 4 mm back along its
            // last bone, so the two tips meet rather than overlap.
            Vec3 target = idx[3] - Dir(new(0, 1, 0)) * .006f
                         - (idx[3] - idx[2]).Normalized * .004f;
            // Pinch scales how far along the straight line from the open tip to the target the
            // goal is set. For example, 0.5 puts it halfway, and values outside 0..1 are clamped.
            Vec3 pinchedTarget = r.Joints[0][3] + (target - r.Joints[0][3]) * Math.Clamp(s.Pinch, 0, 1);
            Fabrik(r.Joints[0], ThumbLengths, pinchedTarget);
        }

        // ---- flesh -------------------------------------------------------
        // Palm edge landmarks on the thumb and little-finger sides, kept apart
        // from the skeleton so the pinch just solved is left alone.
        {
            var pt = r.PalmThumbSide; var pl = r.PalmLittleSide;
            // the MCP line sits a few millimetres proud of the back of the hand
            pt[0] = W(new(-0.036f, 0.016f, +0.050f));
            pt[1] = W(new(-0.041f, 0.016f, +0.024f));
            pt[2] = W(new(-0.040f, 0.016f, -0.004f));
            pt[3] = W(new(-0.034f, 0.017f, -0.040f));
            pt[4] = W(new(-0.027f, 0.018f, -0.062f)); // down past the wrist
            pl[0] = W(new(+0.034f, 0.015f, +0.040f));
            pl[1] = W(new(+0.039f, 0.015f, +0.016f));
            pl[2] = W(new(+0.040f, 0.015f, -0.014f));
            pl[3] = W(new(+0.036f, 0.016f, -0.042f));
            pl[4] = W(new(+0.029f, 0.018f, -0.064f));
        }

        return r;
    }

    /// FABRIK: pull the end onto the target, then pin each other joint the fixed
    /// distance away from its neighbour. Three bones, six passes.
    static void Fabrik(Vec3[] j, float[] len, Vec3 target)
    {
        Vec3 root = j[0];
        for (int pass = 0; pass < 6; pass++)
        {
            j[3] = target;
            // Backward pass: with the tip pinned on the target, each joint slides along the line
            // to its outer neighbour until it sits exactly len[k] away.
            for (int k = 2; k >= 0; k--) j[k] = j[k + 1] + (j[k] - j[k + 1]).Normalized * len[k];
            // The thumb base is re-pinned every pass, so the solve can never drag the thumb off
            // the palm.
            j[0] = root;
            // Forward pass: bone lengths are rebuilt outward from the root. Each pass ends on
            // exact lengths, and a target out of reach leaves the tip short of it.
            for (int k = 1; k <= 3; k++) j[k] = j[k - 1] + (j[k] - j[k - 1]).Normalized * len[k - 1];
        }
    }

    /// The effector in hand-local space: the index tip, moved toward the pinch
    /// point by `pinchWeight`.
    public static Vec3 LocalEffector(HandShape s, float pinchWeight)
    {
        // With the identity frame at the origin, the posed rig is already in hand-local
        // coordinates.
        var r = Pose(s, Vec3.Zero, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), true, scratch);
        return r.IndexTip + (r.PinchPoint - r.IndexTip) * Math.Clamp(pinchWeight, 0, 1);
    }

    // -----------------------------------------------------------------------
    /// Draw the ghost hand. Alpha is overall opacity; what lies behind the palm,
    /// as seen from the eye, is dimmed.
    /// </summary>
    public static void Draw(SoftLines lines, GhostRig rig, Vec3 eye, float alpha, Color32? colour = null)
    {
        // Below 0.01 nothing is drawn, including the beads.
        if (alpha <= 0.01f) return;
        Color32 c = colour ?? Cyan;
        Color32 line = new(c.r, c.g, c.b, B(1.00f));
        Color32 glow = new(c.r, c.g, c.b, B(0.22f));
        Color32 add = new(c.r, c.g, c.b, B(0.40f)); // knuckle plates and beads
        // The normal is flipped toward the eye, so "behind the palm" means the far side from the
        // viewer whichever face is shown.
        Vec3 palmN = rig.Up * (Vec3.Dot(eye - rig.Origin, rig.Up) >= 0 ? 1 : -1);
        // The palm plane sits 17 mm along Up from the origin, roughly level with the flesh
        // landmarks.
        Vec3 palmAt = rig.Origin + rig.Up * 0.017f;
        var disp = new (Vec3 a, Vec3 b)[5];

        // Each finger and the thumb is drawn as one outline: a Catmull-Rom spline
        // through its joints, offset to either side across the line of sight,
        // with a rounded tip.
        {
            for (int bone = 0; bone < 5; bone++)
            {
                var j = rig.Joints[bone];
                var rd = rig.Radii[bone];
                // landmark cut: the first stretch starts this far along its bone
                // instead of inside the palm, the thumb's farther out
                float cut = bone == 0 ? 0.55f : 0.32f;
                int n = 0;
                for (int b = 0; b < 3; b++)
                {
                    // Clamping the neighbour indices repeats the end joints, so the spline still
                    // passes through j[0] and j[3].
                    var a0 = j[Math.Max(b - 1, 0)]; var b0 = j[b];
                    var b1 = j[b + 1]; var b2 = j[Math.Min(b + 2, 3)];
                    for (int s = 0; s < 4; s++)
                    {
                        float u = s / 4f;
                        if (b == 0 && u < cut)
                        {
                            // When the cut falls between samples, the sample just before it is
                            // moved onto the cut and earlier ones are dropped. With cut 0.32 the
                            // first bone yields u = 0.32, 0.5, 0.75. With the thumb's 0.55 it
                            // yields 0.55, 0.75.
                            if ((s + 1) < 4 && (s + 1) / 4f > cut) u = cut; else continue;
                        }
                        float u2 = u * u, u3 = u2 * u;
                        centre[n] = (b0 * 2f + (b1 - a0) * u
                                   + (a0 * 2f - b0 * 5f + b1 * 4f - b2) * u2
                                   + (b0 * 3f - a0 - b1 * 3f + b2) * u3) * 0.5f;
                        radius[n++] = rd[b] + (rd[b + 1] - rd[b]) * u;
                    }
                }
                // The samples stop short of u = 1, so the tip joint is appended here. A finger has
                // at most 12 points and the thumb 11, within the 16-slot arrays.
                centre[n] = j[3]; radius[n++] = rd[3];

                // Each side runs across both the tangent and the line of sight,
                // flipped to agree with the one before, and the one before is
                // carried over where the finger is seen end-on.
                var across = rig.Across;
                for (int ii = 0; ii < n; ii++)
                {
                    var tg = ii == 0 ? centre[1] - centre[0]
                           : ii == n - 1 ? centre[ii] - centre[ii - 1]
                           : centre[ii + 1] - centre[ii - 1];
                    var tn = tg.Normalized;
                    var td = eye - centre[ii];
                    var toeye = td.Normalized;
                    var sd = Vec3.Cross(tn, toeye);
                    float sm = sd.Length;
                    // 0.15 is the sine of about 8.6 degrees. Closer to end-on than that, the cross
                    // product has no stable direction, so the previous side is reused.
                    sd = sm < 0.15f ? across : sd / sm; // edge-on: any side is grazing
                    // Keeping the sign consistent with the previous side stops the outline
                    // twisting over itself between samples.
                    if (Vec3.Dot(sd, across) < 0) sd = -sd; // keep one handedness
                    sides[ii] = sd;
                    across = sd;
                }

                int m = 0;
                for (int ii = 0; ii < n; ii++) buf[m++] = centre[ii] - sides[ii] * radius[ii];
                var axis = centre[n - 1] - centre[n - 2];
                var along = axis.Normalized;
                float tipR = radius[n - 1];
                for (int k = 1; k < 9; k++)
                {
                    // a rounded tip, so the finger does not end square
                    float a2 = MathF.PI * k / 9f;
                    // k runs 1 to 8, skipping 0 and 9, whose points are already the last entries
                    // of the two side runs. The cap reaches 5% past a circle along the bone.
                    buf[m++] = centre[n - 1] - sides[n - 1] * (tipR * MathF.Cos(a2))
                             + along * (tipR * 1.05f * MathF.Sin(a2));
                }
                for (int ii = n - 1; ii >= 0; ii--) buf[m++] = centre[ii] + sides[ii] * radius[ii];
                Loop(m, line);

                // This holds both base ends of each outline, with index 0 the thumb. The webbing
                // and palm edges below depend on every entry being filled first.
                disp[bone] = (centre[0] - sides[0] * radius[0], centre[0] + sides[0] * radius[0]);

                // ---- knuckle plates: a short arc over each of the two middle
                // joints, turned to face the eye
                for (int k = 1; k <= 2; k++)
                {
                    Vec3 u = (j[k + 1] - j[k - 1]).Normalized;
                    Vec3 toeye = (eye - j[k]).Normalized;
                    Vec3 side = toeye - u * Vec3.Dot(toeye, u);
                    Vec3 nn = Vec3.Cross(u, toeye);
                    // Skipped when the joint is seen along the bone, since no facing direction
                    // exists.
                    if (side.Length < 1e-3f || nn.Length < 1e-3f) continue;
                    side = side.Normalized; nn = nn.Normalized;
                    int count = 0;
                    for (int q = 0; q <= 6; q++)
                    {
                        // The angles run from pi/4 to 3pi/4, a quarter arc centred on the side
                        // facing the eye.
                        float a = MathF.PI * (0.25f + 0.5f * q / 6f);
                        buf[count++] = j[k] + nn * (rd[k] * .8f * MathF.Cos(a))
                                          + side * (rd[k] * .55f * MathF.Sin(a))
                                          + u * (rd[k] * .25f);
                    }
                    for (int q = 0; q < count; q++)
                    {
                        float v = Vis(buf[q]);
                        cols[q] = new Color32(add.r, add.g, add.b, (byte)(add.a * v));
                    }
                    lines.Add(buf.AsSpan(0, count), cols.AsSpan(0, count), 0.0013f, 0.5f);
                }
            }
        }

        // ---- webbing: a shallow curve between neighbouring fingers, dipped back toward the wrist
        for (int i = 1; i < 4; i++)
        {
            // The loop starts at 1, so webbing spans only index-middle, middle-ring and
            // ring-little, never the thumb.
            var a = disp[i].b; var b = disp[i + 1].a;
            // use whichever ends of the two fingers face each other
            if ((disp[i].a - disp[i + 1].a).Length < (a - b).Length) a = disp[i].a;
            if ((disp[i + 1].b - a).Length < (b - a).Length) b = disp[i + 1].b;
            // This is a quadratic Bezier control point 6 mm toward the wrist, so the curve's
            // middle dips 3 mm.
            var mid = (a + b) * .5f - rig.Fwd * (.006f);
            int n = 0;
            for (int k = 0; k <= 6; k++)
            {
                float u = k / 6f;
                buf[n++] = a * ((1 - u) * (1 - u)) + mid * (2 * (1 - u) * u) + b * (u * u);
            }
            Loop(n, line);
        }

        // ---- palm edges
        // The radial edge runs from the index base round to the thumb base,
        // bulged out toward the thumb side of the palm; the thumb's other edge
        // carries on down past the wrist, and the little finger's outer edge
        // runs down the ulnar side.
        {
            var index = disp[1]; var little = disp[4]; var thumb = disp[0];
            // the index edge nearer the thumb, and the thumb edge nearer that
            float gap0 = (index.a - thumb.a).Length + (index.a - thumb.b).Length;
            float gap1 = (index.b - thumb.a).Length + (index.b - thumb.b).Length;
            Vec3 cT = gap0 < gap1 ? index.a : index.b;
            bool nearA = (thumb.a - cT).Length < (thumb.b - cT).Length;
            Vec3 cW = nearA ? thumb.a : thumb.b;
            Vec3 cV = nearA ? thumb.b : thumb.a;
            // The control point is 60% of the way from the chord midpoint to PalmThumbSide[1].
            Vec3 bulge = (cT + cW) * 0.5f + (rig.PalmThumbSide[1] - (cT + cW) * 0.5f) * 0.6f;
            int n = 0;
            for (int k = 0; k <= 8; k++)
            {
                float u = k / 8f;
                buf[n++] = cT * ((1 - u) * (1 - u)) + bulge * (2 * (1 - u) * u) + cW * (u * u);
            }
            Loop(n, line);
            Edge(cV, new[] { rig.PalmThumbSide[3], rig.PalmThumbSide[4] });
            // The little-finger edge starts from whichever base end lies nearer PalmLittleSide[0].
            Vec3 cP = (little.b - rig.PalmLittleSide[0]).Length < (little.a - rig.PalmLittleSide[0]).Length ? little.b : little.a;
            Edge(cP, rig.PalmLittleSide);
        }

        // ---- knuckle beads
        int bn = 0;
        for (int i = 1; i <= 4; i++) buf[bn++] = rig.Joints[i][0] + rig.Up * (.008f);
        for (int k = 0; k < bn; k++) cols[k] = add;
        // The beads sit 8 mm along Up from each finger base and skip the behind-palm dimming.
        lines.Add(buf.AsSpan(0, bn), cols.AsSpan(0, bn), 0.0013f, 0.60f);

        // Alpha times k is clamped to 0..1, so alpha above 1 saturates rather than wrapping the
        // byte.
        byte B(float k) => (byte)(255 * Math.Clamp(alpha * k, 0f, 1f));

        // How much of a point survives: 1 on the eye's side of the palm; behind
        // it and within the palm's own footprint a point fades down to 0.15
        // over the first few millimetres of depth.
        float Vis(Vec3 p)
        {
            var q = p - rig.Origin;
            float lateral = Vec3.Dot(q, rig.Across);
            float ahead = Vec3.Dot(q, rig.Fwd);
            float face = Vec3.Dot(p - palmAt, palmN);
            if (face > -0.004f) return 1f;
            // Full dimming within 38 mm of the centre line, fading to none at 46 mm.
            float roll = Math.Clamp((0.046f - MathF.Abs(lateral)) / 0.008f, 0f, 1f);
            // Full between 67 mm behind and 50 mm ahead of the origin, with 8 mm ramps at each
            // end.
            float over = Math.Clamp(MathF.Min(ahead + 0.075f, 0.058f - ahead) / 0.008f, 0f, 1f);
            // The dimming ramps in from 4 mm to 10 mm behind the palm plane. At most 0.85 is taken
            // off, leaving 0.15.
            float near = Math.Clamp(((-face) - 0.004f) / 0.006f, 0f, 1f);
            return 1f - 0.85f * roll * over * near;
        }

        // A core line and its glow through the first `count` points of buf.
        void Loop(int count, Color32 col, Func<float, float> fade = null)
        {
            for (int i = 0; i < count; i++) vis[i] = Vis(buf[i]);
            for (int i = 0; i < count; i++)
            {
                // Fade gets the position along the run from 0 to 1. A single point gets 0.
                float f = (fade != null ? fade(count > 1 ? (float)i / (count - 1) : 0f) : 1f) * vis[i];
                cols[i] = new Color32(col.r, col.g, col.b, (byte)(col.a * f));
            }
            lines.Add(buf.AsSpan(0, count), cols.AsSpan(0, count), 0.0021f, 0.35f); // core
            for (int i = 0; i < count; i++)
            {
                float f = (fade != null ? fade(count > 1 ? (float)i / (count - 1) : 0f) : 1f) * vis[i];
                cols[i] = new Color32(glow.r, glow.g, glow.b, (byte)(glow.a * f));
            }
            lines.Add(buf.AsSpan(0, count), cols.AsSpan(0, count), 0.0090f, 1.0f); // glow
        }

        // A palm edge: a Catmull-Rom run from `start` through `path`, fading out
        // toward its end.
        void Edge(Vec3 start, Vec3[] path)
        {
            // This is a fresh array on every call, unlike the shared static buffers.
            var pts = new Vec3[path.Length + 1];
            pts[0] = start;
            Array.Copy(path, 0, pts, 1, path.Length);
            int count = 0;
            for (int seg = 0; seg + 1 < pts.Length; seg++)
            {
                Vec3 e0 = pts[Math.Max(seg - 1, 0)], e1 = pts[seg];
                Vec3 e2 = pts[seg + 1], e3 = pts[Math.Min(seg + 2, pts.Length - 1)];
                // Sub samples per segment plus the appended end. A five-point path gives 5 * 4 + 1
                // = 21 points.
                for (int t = 0; t < Sub; t++)
                {
                    float w = t / (float)Sub, w2 = w * w, w3 = w2 * w;
                    buf[count++] = (e1 * 2f + (e2 - e0) * w
                                  + (e0 * 2f - e1 * 5f + e2 * 4f - e3) * w2
                                  + (e1 * 3f - e0 - e2 * 3f + e3) * w3) * 0.5f;
                }
            }
            buf[count++] = pts[pts.Length - 1];
            // Opacity drops from 1 at the start to 0.05 at the last point.
            Loop(count, line, x => 1f - x * x * 0.95f);
        }
    }

    /// <summary>A resting flat open hand at `palm`, pointing along `fwd`, for
    /// board-level instruction.</summary>
    public static void DrawFlat(SoftLines lines, Vec3 palm, Vec3 fwd, bool right, Vec3 eye, float alpha)
    {
        Vec3 up = new(0, 1, 0);
        // `fwd` must not be vertical, or the cross product with `up` is zero.
        Vec3 across = Vec3.Cross(fwd, up).Normalized * (right ? 1 : -1);
        // The two sign flips cancel, so `uu` is `fwd` flattened onto the horizontal for either
        // hand, while `across` flips for the left hand.
        Vec3 uu = Vec3.Cross(up, across).Normalized * (right ? 1 : -1);
        Pose(HandShape.Flat, palm, across, up, uu, right, flatRig);
        Draw(lines, flatRig, eye, alpha);
    }

    // -----------------------------------------------------------------------
    static Color32[] outlineCols = new Color32[64];
    static Vec3[] outlineBuf = new Vec3[64];

    /// <summary>
    /// The active way forward: a glowing line in cyan unless told otherwise,
    /// traced through the given points and closed back on itself if asked.
    /// </summary>
    public static void Outline(SoftLines lines, System.ReadOnlySpan<Vec3> pts, float alpha, bool closed, Color32? colour = null)
    {
        // Fewer than two points make no line, so nothing is drawn.
        if (alpha <= 0.01f || pts.Length < 2) return;
        int n0 = pts.Length + (closed ? 1 : 0);
        // The buffers grow to twice the needed size, so slowly lengthening paths do not reallocate
        // on every call.
        if (outlineBuf.Length < n0) { outlineBuf = new Vec3[n0 * 2]; outlineCols = new Color32[n0 * 2]; }
        pts.CopyTo(outlineBuf);
        // A closed outline repeats the first point at the end.
        if (closed) outlineBuf[n0 - 1] = pts[0];
        Color32 c = colour ?? Cyan;
        byte A(float k) => (byte)(255 * Math.Clamp(alpha * k, 0f, 1f));
        var core = new Color32(c.r, c.g, c.b, A(1.00f));
        var gl = new Color32(c.r, c.g, c.b, A(0.22f));
        for (int i = 0; i < n0; i++) outlineCols[i] = core;
        lines.Add(outlineBuf.AsSpan(0, n0), outlineCols.AsSpan(0, n0), 0.0021f, 0.35f);
        for (int i = 0; i < n0; i++) outlineCols[i] = gl;
        lines.Add(outlineBuf.AsSpan(0, n0), outlineCols.AsSpan(0, n0), 0.0090f, 1.0f);
    }
}
