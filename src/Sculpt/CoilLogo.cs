/*
 * Builds a nine-letter wordmark once, in the constructor, and draws it each frame as glowing
 * polylines. Each glyph stroke is smoothed with Catmull-Rom, resampled to equal spacing, and given
 * a per-point offset that winds around the stroke and into z, shaped by the letter's sound style.
 * Draw maps every point through the caller's placement matrix and brightens it with a light that
 * travels letter by letter, plus an optional beat for the rings. The results go to Soft in layered
 * passes. Extent gives the planar bounds for framing. OnlyLetter, ShowPulse and ShowRings limit
 * what both methods cover.
 */
namespace Sculpt
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using StereoKit;

    /// <summary>
    /// The hero wordmark as living geometry: a loft of fixed-length segments
    /// along each letterform's centre-line that coils up and into the depth
    /// axis. A travelling bright head runs the word letter by letter.
    /// </summary>
    public sealed class CoilLogo
    {
        // sim-seconds the light takes to travel one letter: the word completes
        // in 9 × this.
        public const float PulseSecPerLetter = 1.4f;

        /// <summary>
        /// Pulse divides the U distance from the head by this before the Gaussian, so 0.02 of U
        /// away from the head the head term is e^-1.
        /// </summary>
        public const float HeadWidth = 0.02f;
        /// <summary>
        /// Behind the head the trail falls by a factor of e for every 0.09 of U.
        /// </summary>
        public const float TailLength = 0.09f;

        // Along-curve distance between segment midpoints.
        private const float Step = 0.9f;
        /// <summary>
        /// Pulse wraps time modulo this count, so it has to match the number of entries in Word.
        /// </summary>
        public const int Letters = 9;

        // Rings run 0.07 of a beat later than the ring before them.
        public const float RingStagger = 0.07f;

        // First-order decay of a ring's beat light.
        public const float RingDecay = 0.16f;

        // Rings sit 2 cm behind the geometry, in world units.
        public const float RingsBackM = 0.02f;

        /// <summary>
        /// Width runs from the first letter's left edge to the last letter's right edge, in glyph
        /// units, and ignores the coil offsets.
        /// </summary>
        public float Width { get; private set; }
        public Vec3 Centre { get; private set; }
        /// <summary>
        /// Recounted with LINQ on every read.
        /// </summary>
        public int PointCount => strands.Sum(s => s.Spine.Length);

        /// <summary>
        /// True only when a single letter is selected and this letter is a different one.
        /// </summary>
        bool Skip(int letter) => OnlyLetter >= 0 && letter != OnlyLetter;

        /// <summary>
        /// The logo bounds laid flat on the plane, x,y only. The rings count
        /// only when asked for.
        /// </summary>
        public (Vec2 a, Vec2 b) Extent(bool withRings)
        {
            // If every letter is skipped, the result keeps these sentinels, with a at MaxValue and
            // b at MinValue.
            float x0 = float.MaxValue, y0 = float.MaxValue;
            float x1 = float.MinValue, y1 = float.MinValue;
            void Grow(float x, float y, float m)
            {
                x0 = MathF.Min(x0, x - m); y0 = MathF.Min(y0, y - m);
                x1 = MathF.Max(x1, x + m); y1 = MathF.Max(y1, y + m);
            }
            foreach (var s in strands) for (int i = 0; i < s.Spine.Length && !Skip(s.Letter); i++)
            {
                Vec3 q = s.Spine[i] + s.Offset[i];
                // The margins roughly cover the drawn line widths: 4.5 for strands, 1 for sparks
                // and 4 for rings. Ring corners use the unpulsed radii.
                Grow(q.x, q.y, 4.5f);
            }
            foreach (var s in sparks) if (!Skip(s.Letter)) { Grow(s.A.x, s.A.y, 1f); Grow(s.B.x, s.B.y, 1f); }
            if (withRings) foreach (var r in rings) if (!Skip(r.l)) { Grow(r.at.x - r.rx, r.at.y - r.ry, 4f); Grow(r.at.x + r.rx, r.at.y + r.ry, 4f); }
            return (new Vec2(x0, y0), new Vec2(x1, y1));
        }

        /// <summary>
        /// Filled only by Build and never changed after that. Draw and Extent read them.
        /// </summary>
        readonly List<Strand> strands = new List<Strand>();
        readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// Per ring: owning letter, centre, x and y radii, brightness factor and colour. Rings are
        /// added in triples, which Draw relies on through i % 3.
        /// </summary>
        readonly List<(int l, Vec3 at, float rx, float ry, float dim, Color32 col)> rings = new List<(int, Vec3, float, float, float, Color32)>();
        public readonly SoftLines Soft = new SoftLines(14000);
        /// <summary>
        /// Sized for one ring dash of 8 segments (9 points). Reused for every dash.
        /// </summary>
        readonly Vec3[] ringSeg = new Vec3[9];
        readonly Color32[] ringCol = new Color32[9];

        // OnlyLetter -1 draws the whole figure.
        public bool ShowPulse = true;
        public bool ShowRings = true;
        public int OnlyLetter = -1;

        /// <summary>
        /// Scratch buffers shared by all strands in Draw. They start at 64 entries, grow to the
        /// longest strand and never shrink.
        /// </summary>
        Vec3[] pts = new Vec3[64];
        Color32[] cols = new Color32[64];
        Color32[] glows = new Color32[64];
        float[] pulse = new float[64];

        public CoilLogo()
        {
            Build();
        }

        // One ellipse cycle: (cx,cy) centre, rx/ry radii, n segments, starting at `a0` degrees.
        static (float X, float Y)[] Ell(float cx, float cy, float rx, float ry, int n = 12, float a0 = 90) =>
            Enumerable.Range(0, n).Select(i => (cx + rx * MathF.Cos((a0 + 360f * i / n) * MathF.PI / 180), cy + ry * MathF.Sin((a0 + 360f * i / n) * MathF.PI / 180))).ToArray();

        // A glyph is a list of strokes, each a polyline and whether it closes on itself.
        static (float Width, ((float X, float Y)[] Pts, bool Closed)[] Strokes) Glyph(char ch) => ch switch
        {
            'S' => (58f, new[] {(new[]{(54f,86f),(40f,99f),(20f,99f),(6f,88f),(6f,70f),(20f,58f),(30f,52f),(42f,46f),(54f,34f),(54f,14f),(40f,1f),(20f,1f),(4f,14f)},false)}),
            'o' => (56f, new[] {(Ell(28,31,27,31,12,90),true)}),
            'u' => (54f, new[]
            {
                (new[]{(0f,62f),(0f,24f),(6f,8f),(22f,0f),(38f,2f),(50f,12f),(54f,26f)},false),
                (new[]{(54f,62f),(54f,0f)},false),
            }),
            'n' => (54f, new[]
            {
                (new[]{(0f,0f),(0f,62f)},false),
                (Arch,false),
            }),
            'D' => (72f, new[]
            {
                (new[]{(0f,0f),(0f,100f)},false),
                (new[]{(0f,100f),(30f,100f),(56f,90f),(70f,66f),(72f,40f),(62f,16f),(36f,1f),(0f,0f)},false),
            }),
            'g' => (54f, new[]
            {
                (Ell(26,31,25,30,12,90),true),
                (new[]{(53f,62f),(53f,-6f),(48f,-28f),(30f,-38f),(12f,-36f),(2f,-28f)},false),
            }),
            'h' => (54f, new[]
            {
                (new[]{(0f,0f),(0f,100f)},false),
                (Arch,false),
            }),
            _ => (54f, Array.Empty<((float X, float Y)[], bool)>())
        };

        /// <summary>
        /// Reads six hex digits as red, green and blue, with alpha fixed at 255.
        /// </summary>
        static Color32 Hex(string h) =>
            new(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16), 255);

        /// <summary>
        /// Lays the letters left to right. Each letter gets its own seeded Random, so the coil
        /// geometry is the same on every run.
        /// </summary>
        void Build()
        {
            float ox = 0f;
            for (int i = 0; i < Word.Length; i++)
            {
                var (g, sk) = Word[i];
                Letter(i, g, Sounds[sk], ox, new Random(i + 3));
                ox += Glyph(g).Width + 27f; // inter-letter gap
            }
            // Takes away the gap added after the last letter. With the widths in Glyph: 512 + 9×27
            // = 755, so Width = 728 and the centre x is 364.
            Width = ox - 27f;
            Centre = new Vec3(Width / 2, 45, 0);
        }

        /// <summary>
        /// Turns one glyph into strands: smooth and resample each stroke, then coil it. It then
        /// re-derives U from arc length and adds sparks and rings.
        /// </summary>
        void Letter(int index, char ch, SoundStyle s, float ox, Random rnd)
        {
            var glyph = Glyph(ch);
            var col = Hex(s.Hex);
            var strokes = new List<List<(float x, float y)>>();
            foreach (var (pts, closed) in glyph.Strokes)
            {
                var poly = pts.Select(q => (q.X + ox, q.Y)).ToList();
                // Twenty samples per control span; Resample then evens out the spacing.
                var dense = Catmull(poly, closed, 20);
                // Closes the loop so that resampling runs back to the starting point.
                if (closed) dense.Add(dense[0]);
                strokes.Add(Resample(dense, Step));
            }
            // Global arclength drives the coiling across all strokes,
            // in stroke-then-point order.
            int total = strokes.Sum(l => l.Count);
            int ei = 0; float ed = (float)rnd.NextDouble() * 6f; // decorrelates neighbouring letters
            foreach (var line in strokes)
            {
                var strand = new Strand { Letter = index, Col = col, Dim = s.Dim };
                int m = line.Count;
                strand.Spine = new Vec3[m]; strand.Offset = new Vec3[m]; strand.Front = new float[m]; strand.U = new float[m];
                for (int n = 0; n < m; n++)
                {
                    // Tangent/normal from neighbours.
                    var p0 = line[Math.Max(0, n - 1)]; var e = line[Math.Min(m - 1, n + 1)];
                    // Central difference, one-sided at the ends. A zero length is replaced by 1 so
                    // that repeated points give a zero tangent instead of NaN.
                    float tx = e.x - p0.x, ty = e.y - p0.y, tl = MathF.Sqrt(tx * tx + ty * ty);
                    if (tl == 0) tl = 1;
                    tx /= tl; ty /= tl;
                    float nx = -ty, ny = tx;
                    // A point-count fraction over the whole letter, which the style's R and K see
                    // as 0 to 1. For 'low', R(0.5) = 2.6 + 6.4 = 9.0, and R is 2.6 at either end.
                    float u = (float)ei / total;
                    ei++;
                    float R = s.R(u);
                    // The winding angle advances by K per unit of arc length and carries across
                    // this letter's strokes.
                    ed += s.K(u) * Step;
                    float sinE = MathF.Sin(ed), cosE = MathF.Cos(ed);
                    // The offset circles the spine: sin drives the normal, cos drives a flattened
                    // tangent term and z. This gives a helix with radius R around each stroke.
                    strand.Offset[n] = new Vec3(
                        nx * R * sinE + tx * R * 0.32f * cosE + ((float)rnd.NextDouble() - 0.5f) * s.Jit,
                        ny * R * sinE + ty * R * 0.32f * cosE + ((float)rnd.NextDouble() - 0.5f) * s.Jit,
                        R * Step * cosE);
                    strand.Spine[n] = new Vec3(line[n].x, line[n].y, 0);
                    // With Step 0.9, cosE = 1 clamps to 1 and cosE = -1 clamps to 0. Points on the
                    // +z side of the coil are lit fully, and Draw dims the rest to 30%.
                    strand.Front[n] = Math.Clamp(0.5f + cosE * Step, 0f, 1f);
                    strand.U[n] = u;
                }
                strands.Add(strand);
            }
            // Per-letter recompute so the phase follows this letter's own path length.
            var own = strands.Where(x => x.Letter == index).ToList();
            // Replaces the point-fraction U with the cumulative 3D length of the coiled curve, so
            // that the pulse moves at an even speed. Jumps between strands add no length.
            float acc = 0;
            foreach (var si in own)
            {
                for (int n = 0; n < si.Spine.Length; n++)
                {
                    if (n > 0) { Vec3 dq = si.Spine[n] + si.Offset[n] - (si.Spine[n - 1] + si.Offset[n - 1]); acc += MathF.Sqrt(dq.x * dq.x + dq.y * dq.y + dq.z * dq.z); }
                    si.U[n] = acc;
                }
            }
            foreach (var si in own)
                for (int n = 0; n < si.U.Length; n++)
                    si.U[n] /= Math.Max(acc, 1e-3f);
            // Each spark is a short radial dash placed near a random stroke point. Its U is that
            // point's index fraction within its own stroke.
            for (int i = 0; i < s.Sparks; i++)
            {
                var line = strokes[rnd.Next(strokes.Count)];
                int q = rnd.Next(line.Count);
                var (px, py) = line[q];
                float ang = (float)rnd.NextDouble() * MathF.PI * 2, dist = s.R(0.5f) + 3f + (float)rnd.NextDouble() * 9f;
                float bx = px + MathF.Cos(ang) * dist, by = py + MathF.Sin(ang) * dist;
                float len = 1.2f + (float)rnd.NextDouble() * 3f;
                float bz = ((float)rnd.NextDouble() - 0.5f) * 8;
                sparks.Add(new Spark { Letter = index, A = new Vec3(bx, by, bz), B = new Vec3(bx + MathF.Cos(ang) * len, by + MathF.Sin(ang) * len, bz), Col = col, U = (float)q / line.Count });
            }
            // Three concentric elliptical rings centred near the letter. Their height is the
            // radius times Step, and each has a dimmer factor than the last.
            if (s.Rings)
                foreach (var (r, d) in new[] { (58f, 0.3f), (70f, 0.17f), (82f, 0.08f) })
                    rings.Add(new(index, new Vec3(ox + 34, 50, -4), r, r * Step, d, col));
        }

        // Catmull-Rom with end extrapolation. Closed letters are wrapped:
        // ring the list as p[n-1], p[0..n-1], p[0], p[1], so the seam segments
        // are the same cubic as every interior segment.
        static List<(float X, float Y)> Catmull(List<(float X, float Y)> pts, bool closed, int n = 20)
        {
            // A two-point stroke becomes n+1 evenly spaced points on a straight line.
            if (pts.Count == 2 && !closed)
            {
                var (ax, ay) = pts[0]; var (bx, by) = pts[1];
                return Enumerable.Range(0, n + 1).Select(i => (ax + (bx - ax) * i / n, ay + (by - ay) * i / n)).ToList();
            }
            // Open strokes repeat their end points so that the first and last spans have control
            // points.
            var q = closed
                ? new[] { pts[^1] }.Concat(pts).Concat(new[] { pts[0], pts[1] }).ToList()
                : new[] { pts[0] }.Concat(pts).Concat(new[] { pts[^1] }).ToList();
            var o = new List<(float X, float Y)>();
            // One span per original point pair. Each emits n samples with t running from 0 up to
            // (n-1)/n, so no shared point is written twice.
            for (int i = 1; i < q.Count - 2; i++)
            {
                var p0 = q[i - 1]; var p1 = q[i]; var p2 = q[i + 1]; var p3 = q[i + 2];
                for (int j = 0; j < n; j++)
                {
                    float t = (float)j / n; float t2 = t * t; float t3d = t2 * t;
                    float cub(float a0, float a1, float a2, float a3) =>
                        0.5f * (2 * a1 + (-a0 + a2) * t + (2 * a0 - 5 * a1 + 4 * a2 - a3) * t2 + (-a0 + 3 * a1 - 3 * a2 + a3) * t3d);
                    o.Add((cub(p0.X, p1.X, p2.X, p3.X), cub(p0.Y, p1.Y, p2.Y, p3.Y)));
                }
            }
            // Adds the final end point: the last point for an open stroke, or pts[0] for a closed
            // one.
            o.Add(q[^2]);
            return o;
        }

        /// <summary>
        /// Walks the polyline and drops a point every `step` of arc length, starting from pts[0].
        /// </summary>
        static List<(float X, float Y)> Resample(List<(float X, float Y)> pts, float step)
        {
            var r = new List<(float X, float Y)> { pts[0] };
            float carry = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                var (ax, ay) = pts[i - 1]; var (bx, by) = pts[i];
                float dx = bx - ax, dy = by - ay, len = MathF.Sqrt(dx * dx + dy * dy);
                if (len == 0) continue;
                // The carry is the distance already covered since the last placed point. With step
                // 0.9 and a 2.0 segment, points land at 0.9 and 1.8, the carry is 0.2, and the
                // next segment's first point comes at 0.7.
                float d = step - carry;
                for (; d <= len; d += step) r.Add((ax + dx * d / len, ay + dy * d / len));
                carry = len - (d - step);
            }
            var (ex, ey) = pts[^1];
            // The true end point is added only when it lies more than 0.3 step past the last
            // sample, which avoids a near-duplicate.
            if (MathF.Sqrt((r[^1].X - ex) * (r[^1].X - ex) + (r[^1].Y - ey) * (r[^1].Y - ey)) > step * 0.3f) r.Add((ex, ey));
            return r;
        }

        // --------------------------------- drawing ---------------------------------

        public static float Pulse(int letter, float u, double time)
        {
            // Gives how far the light is along this letter. At time 7.7, 7.7 / 1.4 = 5.5, so
            // letter 5 has phase 0.5.
            float phase = (float)(time / PulseSecPerLetter % Letters) - letter;
            // Lets the last letter's fade, phase 1 to 1.36, run on after the cycle wraps back to
            // 0.
            if (phase < -1f) phase += Letters; // next bar's front letter, still inbound
            // Outside this window the letter is dark. The 0.36 past 1 is the fade-out.
            if (phase < -0.05f || phase > 1.36f) return 0f;
            float gap = (u - phase) / HeadWidth;
            float head = MathF.Exp(-gap * gap);
            float trail = u <= phase ? MathF.Exp(-(phase - u) / TailLength) : 0f;
            float fade = phase > 1f ? Math.Clamp(1f - (phase - 1f) / 0.36f, 0f, 1f) : 1f;
            // At phase 0.5 and u 0.45, the head term is e^-6.25 ≈ 0.002 and the trail term is
            // e^-0.556 ≈ 0.574. The result is 0.75 × 0.574 ≈ 0.43.
            return Math.Clamp(Math.Max(head, 0.75f * trail) * fade, 0f, 1f);
        }

        // `beat` is quarter notes, NaN when there is no beat.
        public static float BeatPulse(int ring, double beat, int beatsPerBar)
        {
            // A missing or negative beat gives no light.
            if (double.IsNaN(beat) || beat < 0) return 0f;
            double phase = beat - ring * RingStagger;
            if (phase < 0) return 0f;
            double b = Math.Floor(phase);
            float u = (float)(phase - b);
            // Ring 1 at beat 4.17: phase 4.10, b = 4, u = 0.10. With 4 beats per bar, 4 % 4 = 0,
            // so 1 × e^-0.625 ≈ 0.54. Off-bar beats start at 0.6.
            return ((long)b % Math.Max(1, beatsPerBar) == 0 ? 1f : 0.6f) * MathF.Exp(-u / RingDecay); // bar line brighter
        }

        /// <summary>
        /// Per frame, draws strands, then sparks, then rings into Soft, using the same placement
        /// for all of them. With submit false, Soft.Draw is not called here.
        /// </summary>
        public void Draw(Matrix placement, double time, float strength = 1f, double beat = double.NaN, int beatsPerBar = 4, bool submit = true)
        {
            // Line widths are given in plate units and converted to world length along the
            // placement's X axis, so they scale with the logo.
            float halo = Scale(placement, 9f), core = Scale(placement, 2.2f);
            float wire = Scale(placement, 0.7f), spark = Scale(placement, 1.2f);
            float ringCore = Scale(placement, 3.2f), ringGlow = Scale(placement, 8f);
            foreach (var s in strands)
            {
                if (Skip(s.Letter)) continue;
                int n = s.Spine.Length;
                // Resizes all four scratch buffers together. They must stay at least n long
                // because spans of length n are taken from them.
                if (pts.Length < n) { pts = new Vec3[n]; cols = new Color32[n]; glows = new Color32[n]; pulse = new float[n]; }
                for (int j = 0; j < n; j++)
                {
                    float p = pulse[j] = ShowPulse ? Pulse(s.Letter, s.U[j], time) : 0f;
                    // The pulse pushes points outward, up to 25% more offset at full light.
                    pts[j] = placement.Transform(s.Spine[j] + s.Offset[j] * (1f + 0.25f * p));
                    // Brightness combines strength, the letter's Dim, facing (30% to 100%) and
                    // pulse (40% to 100%).
                    float lit = strength * s.Dim * (0.3f + 0.7f * s.Front[j]) * (0.4f + 0.6f * p);
                    // Only a strong pulse whitens the core, and the effect grows with the square
                    // of p.
                    cols[j] = Whiten(Scale(s.Col, lit), 0.6f * p * p);
                    glows[j] = Scale(s.Col, lit * (0.3f + 0.7f * p));
                }
                var line = pts.AsSpan(0, n);
                Soft.Add(line, glows.AsSpan(0, n), halo, 1f);
                Soft.Add(line, cols.AsSpan(0, n), core, 0.45f);
                // Overwrites cols after the core pass, so the white wire has to come last. Its
                // alpha is the core alpha weighted by facing and pulse.
                for (int j = 0; j < n; j++)
                    cols[j] = new Color32(255, 255, 255, (byte)Math.Min(255f, cols[j].a * (s.Front[j] * 0.6f + 0.4f * pulse[j])));
                Soft.Add(line, cols.AsSpan(0, n), wire, 0.3f);
            }
            // Sparks brighten as the head passes.
            foreach (var s in sparks)
            {
                if (Skip(s.Letter)) continue;
                // A spark uses its stroke-index U, so it lights up roughly when the head reaches
                // that part of the stroke.
                float p = ShowPulse ? Pulse(s.Letter, s.U, time) : 0f;
                Color32 col = Scale(s.Col, strength * (0.35f + 0.65f * p));
                Soft.Add(placement.Transform(s.A), placement.Transform(s.B), col, spark, 0.4f);
            }
            // The ring depth is a world distance, so it is converted back into
            // plate units.
            float unit = Scale(placement, 1f);
            // For example, if one plate unit is 0.001 m in the world, the rings sit 20 plate units
            // back. A degenerate matrix gives no offset.
            float back = unit > 1e-6f ? RingsBackM / unit : 0f;
            for (int i = 0; ShowRings && i < rings.Count; i++)
            {
                var (l, at, rx, ry, dim, rc) = rings[i];
                if (Skip(l)) continue;
                // Ring i is driven by beat offset i % 3, so each ring answers its
                // own beat rather than all pulsing together.
                int which = i % 3;
                // The ring takes the brighter of its letter's mid-letter pulse and its own
                // staggered beat.
                float lift = MathF.Max(ShowPulse ? Pulse(l, 0.5f, time) : 0f, BeatPulse(which, beat, beatsPerBar));
                float rs = 1f + 0.12f * lift;
                var w = Scale(rc, strength * dim * (0.6f + 1.4f * lift));
                var g = Scale(rc, strength * dim * (0.35f + 0.9f * lift));
                var around = MathF.PI * (rx + ry);
                // Dash count follows the approximate circumference. For r = 58: π × (58 + 52.2) ≈
                // 346, 346 / 39 ≈ 8.9, so 8 dashes, with a floor of 4.
                int nr = Math.Max(4, (int)(around / 39f));
                for (int j = 0; j < nr; j++)
                {
                    // The numerator is smaller than Tau, so each dash stops short of the next slot
                    // and leaves a gap.
                    float a0 = (float)j / nr * MathF.Tau, a1 = a0 + 4.8332195f / nr;
                    int nSeg = 8;
                    var seg = ringSeg.AsSpan(0, nSeg + 1);
                    var fade = ringCol.AsSpan(0, nSeg + 1);
                    for (int k = 0; k <= nSeg; k++)
                    {
                        float a = a0 + (a1 - a0) * k / nSeg;
                        seg[k] = placement.Transform(at + new Vec3(MathF.Cos(a) * rx * rs, MathF.Sin(a) * ry * rs, -back));
                        fade[k] = g;
                    }
                    // Glow pass first, then the same points are refilled with the core colour.
                    // Both passes share one buffer.
                    Soft.Add(seg, fade, ringGlow, 1f);
                    fade.Fill(w);
                    Soft.Add(seg, fade, ringCore, 0.8f);
                }
            }
            if (submit) Soft.Draw();
        }

        // Visible length of `units` along the placed plate's X axis.
        static float Scale(Matrix m, float units)
        {
            // Measures the transformed length of a vector of `units` along X. This includes scale
            // but not translation.
            Vec3 o = m.Transform(Vec3.Zero), x = m.Transform(new Vec3(units, 0, 0)) - o;
            return MathF.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z);
        }

        /// <summary>
        /// Moves each channel toward 255 by w and keeps alpha. w = 0 leaves the colour as it is.
        /// </summary>
        static Color32 Whiten(Color32 c, float w) =>
            new((byte)(c.r + (255 - c.r) * w), (byte)(c.g + (255 - c.g) * w), (byte)(c.b + (255 - c.b) * w), c.a);

        /// <summary>
        /// Keeps the RGB and carries the intensity f in alpha, clamped to 0..255.
        /// </summary>
        static Color32 Scale(Color32 c, float f) =>
            new(c.r, c.g, c.b, (byte)Math.Clamp(255f * f, 0f, 255f));

        /// <summary>
        /// A shoulder shared by 'n' and 'h', from the stem at height 36 down to the right foot.
        /// </summary>
        static readonly (float X, float Y)[] Arch =
        {
            (0f, 36f), (6f, 54f), (22f, 62f), (40f, 60f), (52f, 48f), (54f, 30f), (54f, 0f),
        };

        /// <summary>
        /// Per style: colour, coil radius R(u), winding rate K(u), then optional jitter, spark
        /// count, rings and dim.
        /// </summary>
        static readonly Dictionary<string, SoundStyle> Sounds = new()
        {
            ["hiss"] = new("7FE3F0", u => 3.6f + 0.9f * MathF.Sin(u * 47f), _ => 1f, 1.3f),
            ["vowel"] = new("B7B0F2", _ => 6.2f, _ => 0.36f),
            ["low"] = new("F29A78", u => 2.6f + 6.4f * MathF.Sin(MathF.PI * u), _ => 0.24f),
            ["hum"] = new("FAC775", _ => 4.4f, _ => 0.62f, 0.12f),
            ["kick"] = new("F08DB4", u => 2.4f + 11f * MathF.Exp(-4.2f * u), u => 0.28f + 0.3f * u, 0f, 0, true),
            ["rosette"] = new("9DB6F6", u => 2.8f + 4.4f * MathF.Abs(MathF.Sin(5f * MathF.PI * u)), _ => 0.5f),
            ["tremolo"] = new("F6B489", u => 5.2f * (0.62f + 0.38f * MathF.Sin(u * 2f * MathF.PI * 7f)), _ => 0.33f),
            ["glide"] = new("85B7EB", u => 6.6f - 4.2f * u, u => 0.78f - 0.5f * u),
            ["breath"] = new("B9F1E1", _ => 5.4f, _ => 0.55f, 2.1f, 0, false, 0.8f),
        };

        /// <summary>
        /// Order sets the X layout and the order the pulse travels, with index equal to letter
        /// number.
        /// </summary>
        static readonly (char c, string k)[] Word = {
            ('S', "hiss"), ('o', "vowel"), ('u', "low"), ('n', "hum"), ('D', "kick"),
            ('o', "rosette"), ('u', "tremolo"), ('g', "glide"), ('h', "breath"),
        };

        private sealed class Strand
        {
            public int Letter;
            public Color32 Col;
            /// <summary>
            /// The spine holds resampled centre-line points at z 0. The offset holds the coil
            /// displacement. Both are indexed alongside Front and U.
            /// </summary>
            public Vec3[] Spine = Array.Empty<Vec3>();
            public Vec3[] Offset = Array.Empty<Vec3>();
            public float[] Front = Array.Empty<float>();
            public float[] U = Array.Empty<float>();
            public float Dim = 1f;
        }

        /// <summary>
        /// A short detached dash from A to B. U sets when the pulse lights it.
        /// </summary>
        private sealed class Spark
        {
            public int Letter;
            public Vec3 A, B;
            public Color32 Col;
            public float U;
        }

        /// <summary>
        /// R and K are both evaluated at u in 0..1 across the letter.
        /// </summary>
        private sealed record SoundStyle(string Hex, Func<float, float> R, Func<float, float> K, float Jit = 0f, int Sparks = 0, bool Rings = false, float Dim = 1f);
    }
}
