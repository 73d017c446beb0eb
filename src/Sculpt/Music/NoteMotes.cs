using System;
using System.Linq;
using StereoKit;

namespace Sculpt.Music
{
    /// <summary>
    /// Little light lines drifting away from where notes are struck.
    ///
    /// They have to look assembled, which is why there are nine kinds of thing rather than one: a tail,
    /// a sliver, a loop, a squiggle, a shard, a bud, a curl, a knot, a bolt, each with its own path. The
    /// geometry and the path are chosen at the instant the note starts and never change. The particle
    /// that remains is <see cref="GpuLine"/>.
    /// </summary>
    public sealed class NoteMotes
    {
        public const int MaxPoolSize = 500;
        public const int Points = 10;
        public const float HeadRadius = 0.28f;
        public const float HandRadius = 0.04f;
        public const float PathClearOfHead = 0.4f;
        public const float Margin = 0.15f;

        public static int PoolSize { get => Tuning.Motes.PoolSize; set => Tuning.Motes.PoolSize = value; }
        public static float Chance { get => Tuning.Motes.Chance; set => Tuning.Motes.Chance = value; }
        public static float PerTrackPerSec { get => Tuning.Motes.PerTrackPerSec; set => Tuning.Motes.PerTrackPerSec = value; }
        public static float SizeCm { get => Tuning.Motes.SizeCm; set => Tuning.Motes.SizeCm = value; }
        public static float SizeVariety { get => Tuning.Motes.SizeVariety; set => Tuning.Motes.SizeVariety = value; }
        public static float Life { get => Tuning.Motes.Life; set => Tuning.Motes.Life = value; }
        public static float Drift { get => Tuning.Motes.Drift; set => Tuning.Motes.Drift = value; }
        public static float Brightness { get => Tuning.Motes.Brightness; set => Tuning.Motes.Brightness = value; }
        public static float FadeFrom { get => Tuning.Motes.FadeFrom; set => Tuning.Motes.FadeFrom = value; }
        public static float FadeTo { get => Tuning.Motes.FadeTo; set => Tuning.Motes.FadeTo = value; }
        public static bool TouchFades { get => Tuning.Motes.TouchFades; set => Tuning.Motes.TouchFades = value; }

        public static void Defaults() => Tuning.Motes.Reset();

        /// <summary>
        /// How a thing travels once it is away from where it began.
        /// </summary>
        public enum Path : byte
        {
            Burst,   // straight, quick, and then it stops
            Glide,   // straight and long
            Curve,   // straight ahead but meanders the whole way
            Float,   // slow and lazy
            Sink,    // downward, no lower than the floor
            Rise     // upward
        }

        public struct Source
        {
            /// <summary>
            /// The effect, which decides the geometry and the path.
            /// </summary>
            public VisEffect Effect;

            /// <summary>One colour per track.</summary>
            public int Track;
            public Vec3 At;
            public Vec3 Out;
            public Vec3 ToYou;
            public Color32 Main;
            public Color32 Hot;
            public float Loud;
            public float Strength;
        }

        /// <summary>
        /// The shapes. Each maps to a geometry with its own definition, and to the effect that already
        /// has that shape - which is why the names are the names they are.
        /// </summary>
        public enum Shape : byte
        {
            Dash,    // thin wave - Sparks
            Sliver,  // a quarter period of wave
            Arc,     // flat ring - ShockRing
            Squiggle,// a wave and a half, with a little flutter across - Wave
            Shard,   // polygon with glittering sides - Polygon
            Petal,   // rose - Rose
            Curl,    // helix - Helix
            Knot,    // figure eight - Lissajous
            Zigzag   // bolt - Lightning
        }

        void Size()
        {
            // Any change of pool size throws away every live and pending mote. A size of 0 turns
            // the motes off, but the arrays never shrink below 16.
            int c = Math.Clamp(PoolSize, 0, MaxPoolSize);
            if (c == sized) return;
            sized = c;
            Lines.Configure(Math.Max(16, c), Points);
            motes = new Mote[Math.Max(16, c)];
            live = 0;  pendingCount = 0;
        }

        /// <summary>Where the head is: paths keep clear of it, and motes that reach it fade.</summary>
        public Vec3  Head = default;
        /// <summary>Where the hands are, if they are tracked. Only the shapes themselves, so that a line
        /// that crosses one is caught where it does, not at the wrist.</summary>
        public HandShape? HandL, HandR;
        public float FloorY = -1.55f;
        public float SizeScale = 1f;
        public bool DistanceFade = true;

        /// <summary>How far along a direction something can go from a point before it meets
        /// a wall or the floor line. The query lives in the scene, not here.</summary>
        public Func<Vec3, Vec3, float, float>? ClearAlong;

        public readonly GpuLines Lines = new GpuLines(16, Points);

        /// <summary>
        /// The fixed seed means that the same notes give the same motes on every run.
        /// </summary>
        readonly Random rng = new Random(11);
        Mote[]  motes = Array.Empty<Mote>();
        int sized = -1;
        int live;
        /// <summary>
        /// This queue caps how many motes can wait between flushes.
        /// </summary>
        readonly (GpuLine, Mote)[] pending = new (GpuLine, Mote)[48];
        int pendingCount;
        double lastFlush = double.NegativeInfinity;
        readonly double[] nextFrom = new double[32];
        HandShape? prevL, prevR;

        /// <summary>Motes put into the pool.</summary>
        public long Spawned { get; private set; }
        public long SkippedFull { get; private set; }
        public long SkippedNoRoom { get; private set; }
        public long Touched { get; private set; }
        public int Alive => live + pendingCount;

        public void Clear()
        {
            Lines.Clear();
            for (int k = 0; k < motes.Length; k++) motes[k].Live = false;
            live = 0; pendingCount = 0;
            Array.Clear(nextFrom);
        }

        /// <summary>
        /// Something has been struck at <paramref name="s"/>'s position and loudness. Maybe join it, maybe
        /// not; the deciders are the per-track clock, the chance and how loud it is.
        /// </summary>
        public void Note(in Source s, double now)
        {
            Size();
            // Notes quieter than 0.04 never spawn anything. The uint cast also sends negative
            // tracks out, so Track must be 0 to 31 to match the 32 per-track clocks.
            if (sized <= 0 || (uint)s.Track >= 32 || s.Loud < HandRadius) return;
            if (now < nextFrom[s.Track]) return;

            float loud = MathF.Min(s.Loud, 1f);
            // Loudness scales the chance. With Chance 1, a silent note passes 35% of the time and
            // a full-loudness one always does.
            if (Rand01() > Chance * (0.35f + 0.65f * loud)) return;

            // The track's clock moves only once a note has passed the chance roll, so rejected
            // notes do not delay the next one. The rate is floored at 0.1 per second, so the gap
            // is never longer than 10 s. At 4 per second the next note on this track may come 0.25
            // s later.
            nextFrom[s.Track] = now + 1f / MathF.Max(PerTrackPerSec, 0.1f);
            int count = loud > 0.8f && Rand01() < 0.3f ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                // Motes still waiting for the next flush count against the pool. Once either the
                // pool or the 48-entry queue is full, the rest of this note is skipped.
                if (Alive >= sized || pendingCount >= pending.Length) { SkippedFull++; return; }
                if (Make(s, loud, out var g, out var m))
                {
                    pending[pendingCount++] = (g, m);
                }
                else SkippedNoRoom++;
            }
        }

        /// <returns>The geometry and the path for an effect. This is what keeps the
        /// colour and the travel looking like the effect it came from.</returns>
        public static (Shape, Path) StyleOf(VisEffect e) => e switch
        {
            VisEffect.Sparks        => (Shape.Dash,    Path.Burst),
            VisEffect.ShockRing     => (Shape.Arc,     Path.Glide),
            VisEffect.Wave          => (Shape.Squiggle, Path.Float),
            VisEffect.Sunburst      => (Shape.Dash,    Path.Glide),
            VisEffect.PulseRings    => (Shape.Arc,     Path.Float),
            VisEffect.Polygon       => (Shape.Shard,   Path.Glide),
            VisEffect.Helix         => (Shape.Curl,    Path.Curve),
            VisEffect.Lissajous     => (Shape.Knot,    Path.Float),
            VisEffect.Rose          => (Shape.Petal,   Path.Curve),
            VisEffect.BouncingComet => (Shape.Sliver,  Path.Burst),
            VisEffect.Boomerang     => (Shape.Sliver,  Path.Curve),
            VisEffect.Orbit         => (Shape.Curl,    Path.Curve),
            VisEffect.Lightning     => (Shape.Zigzag,  Path.Burst),
            VisEffect.Fountain      => (Shape.Dash,    Path.Rise),
            VisEffect.Gyroscope     => (Shape.Arc,     Path.Curve),
            VisEffect.Tendril       => (Shape.Squiggle, Path.Curve),
            VisEffect.Ribbon        => (Shape.Squiggle, Path.Glide),
            VisEffect.Implosion     => (Shape.Arc,     Path.Float),
            VisEffect.SpiralArm     => (Shape.Curl,    Path.Glide),
            VisEffect.Constellation => (Shape.Shard,   Path.Float),
            VisEffect.PitchLaser    => (Shape.Dash,    Path.Glide),
            VisEffect.Ripple        => (Shape.Arc,     Path.Float),
            VisEffect.Crawl         => (Shape.Zigzag,  Path.Glide),
            VisEffect.Drips         => (Shape.Sliver,  Path.Sink),
            VisEffect.EdgeChase     => (Shape.Dash,    Path.Glide),
            VisEffect.Stain         => (Shape.Squiggle, Path.Float),
            VisEffect.BreakThrough  => (Shape.Zigzag,  Path.Burst),
            VisEffect.FallingComets => (Shape.Dash,    Path.Sink),
            _                       => (Shape.Dash,    Path.Glide)
        };

        (float, float, float, float) PathOf(Path p) => p switch
        {
            //           speed      |   lifetime  | drag    | arc amplitude (metres)
            Path.Burst => (Lerp(0.5f, 1.1f), Lerp(4f, 6f),   2.5f, 0f),
            Path.Glide => (Lerp(1.2f, 2.4f), Lerp(8f, 11f),  0.45f, Lerp(0f, 0.1f)),
            Path.Curve => (Lerp(1.0f, 2.0f), Lerp(9f, 13f),  0.35f, Lerp(0.35f, 0.7f)),
            Path.Float => (Lerp(0.4f, 0.9f), Lerp(11f, 15f), 0.2f,  Lerp(0.15f, 0.3f)),
            Path.Sink  => (Lerp(0.7f, 1.4f), Lerp(7f, 10f),  0.6f,  Lerp(0.05f, 0.15f)),
            _          => (Lerp(0.8f, 1.6f), Lerp(7f, 10f),  0.5f,  Lerp(0.1f, 0.25f))
        };

        bool Make(in Source s, float loud, out GpuLine l, out Mote m)
        {
            l = default; m = default;
            var (shape, path) = StyleOf(s.Effect);
            // PathOf draws fresh random values each time it is called, so two motes from one
            // effect still differ.
            var (speed0, life, drag, curve) = PathOf(path);
            // Drift and Life are clamped to 0.1 to 4 times the path's own values.
            speed0 *= Math.Clamp(Drift, 0.1f, 4f);
            life *= Math.Clamp(Life, 0.1f, 4f);

            // Which way it starts depends on the path, but all of them start from the thing so speaking
            // is still speaking.
            var dir = Norm(s.Out);
            // The mote starts 3 cm out along the note's direction, with up to 2 cm of random
            // jitter.
            var at = s.At + dir * 0.03f + RandUnit() * 0.02f;

            // Up to four headings the path allows are tried; the first that reaches far enough wins,
            // otherwise the one that reaches furthest.
            float reach = 0;
            Vec3 go = dir;
            for (int k = 0; k < 4; k++)
            {
                var cand = DirFor(path, dir, s.ToYou, k);
                float r = Reach(at, cand, speed0);
                // Any heading that reaches 60% of the wanted distance is taken at once. Otherwise
                // the longest of the four tries is kept.
                if (r >= speed0 * 0.6f) { reach = r; go = cand; break; }
                if (r > reach) { reach = r; go = cand; }
            }
            // From here on, speed0 is the distance travelled in metres, capped at the clear reach.
            // Less than Margin (15 cm) of room means no mote is made.
            if (reach < Margin) return false;
            speed0 = MathF.Min(speed0, reach);

            var d = go;
            var end = at + d * speed0;

            // A direction across the line of travel, turned away from the head, so the arc bows away
            // from it and into clear space.
            var across = Norm(Vec3.Cross(d, RandUnit()));
            if (curve > 0.001f)
            {
                var mid = at + d * (speed0 * 0.5f);
                // The bow side is flipped so that it points away from the head.
                if (Vec3.Dot(across, Head - mid) > 0) across *= -1;
                // The bow is limited to the clear space beside the midpoint, minus Margin. If its
                // peak would still come within 0.4 m of the head, it is dropped entirely.
                curve = MathF.Min(curve * Math.Clamp(Drift, 0.1f, 4f), MathF.Max(0, Clear(mid, across, curve + Margin) - Margin));
                if (SegmentDistance(Head, mid, mid + across * curve) < PathClearOfHead) curve = 0;
            }
            else curve = 0;

            float travel = GpuLineCpu.Travel(life, drag);
            // The velocity is chosen so that the drag-limited travel over the whole life lands
            // exactly on the end point. With 1 m to go and a travel factor of 2, the velocity is
            // 0.5 m/s.
            var vel = (end - at) * (1f / MathF.Max(travel, 0.001f));

            // Size is the note's in every shape, scaled by how loud it is.
            float size = SizeCm / 100f * (1f + Math.Clamp(SizeVariety, 0f, 0.9f) * Rand()) * (0.8f + 0.3f * loud);
            // The size is floored at 4 mm before SizeScale is applied.
            size = MathF.Max(size, 0.004f) * Math.Clamp(SizeScale, 0.1f, 10f);
            float trail = size * 0.5f;

            // Brightness and Strength together become the alpha, clamped to 0 to 1. The tail gets
            // 60% of it.
            float brightness = Math.Clamp(0.85f * Brightness * s.Strength, 0f, 1f);

            // A random axis, and one perpendicular to it and to the bow direction.
            var a = RandUnit();
            // b is perpendicular to both the bow direction and the random axis a. The flat shapes
            // use it as their plane.
            var b = Norm(Vec3.Cross(across, a));

            l = new GpuLine
            {
                Origin = at,
                Velocity = vel,
                Drag = drag,
                Head = WithAlpha(s.Hot, brightness),
                Tail = WithAlpha(s.Main, brightness * 0.6f),
                WidthHead = Math.Clamp(size * 0.24f, 0.0025f, 0.006f * MathF.Max(1, SizeScale)),
                Softness = 0.75f,
                Core = 0.25f,
                Life = life,
                FadeIn = 0.2f,
                Hold = 0.5f,
                TumbleAxis1 = RandUnit(),
                TumbleRate1 = Lerp(0.6f, 1.8f) * (Rand() < 0 ? -1 : 1),
                Seed = Rand01() * MathF.PI * 2,
                Track = s.Track,
                Flags = GpuLine.Options.Breathes
            };
            l.WidthTail = l.WidthHead * 0.7f;

            // The geometry. Width w is the wave's offset across; shapes that do not set it leave it whole.
            float w = 1f;
            switch (shape)
            {
                case Shape.Dash:      // a small wave, half a cycle, travelling
                    l.Kind = GpuLine.Shape.Wave;
                    l.A = a * trail;           // length: half the size in either direction
                    w = 0.0005f;               // and very nearly a straight line
                    l.Extra = 1f;              // half a wavelength along the dash
                    break;
                case Shape.Sliver:    // a quarter of a wave, so it ends BESIDE where it came from rather than
                                      // going back through it - the picture that looks like a small S lying down
                    l.Kind = GpuLine.Shape.Wave;
                    l.A = a * trail;
                    w = trail * 0.35f;
                    l.Extra = 0.5f;            // a quarter wavelength
                    // This overrides the random seed, so every sliver starts at the same phase.
                    l.Seed = MathF.PI / 2;     // starts at the top of its swing rather than asleep in the middle
                    break;
                case Shape.Squiggle:  // as a sliver but longer and turning
                    l.Kind = GpuLine.Shape.Wave;
                    l.A = a * (trail * 1.2f);
                    w = trail * 0.3f;
                    l.Extra = 3f;              // one and a half wavelengths along rather than half
                    l.Spin = 4f;
                    break;
                case Shape.Arc:
                    l.Kind = GpuLine.Shape.Ring;
                    l.A = b;
                    l.Trail = trail;
                    l.Spin = 0.6f;
                    l.Segments = 3;
                    l.Segment = rng.Next(3);
                    break;
                case Shape.Shard:     // a flat many-sided piece whose sides catch the light as it turns
                    l.Kind = GpuLine.Shape.Polygon;
                    l.A = b;
                    l.Trail = trail * 0.8f;
                    l.Extra = 3;       // three sides
                    l.Spin = 0.8f;
                    break;
                case Shape.Petal:     // a rose
                    // rng.Next(4) gives 0 to 3, so there are 2 to 5 petals.
                    int petals = 2 + rng.Next(4);      // two to five: an oval, a flower, or a rice grain
                    l.Kind = GpuLine.Shape.Polygon;
                    l.Flags |= GpuLine.Options.Rose;
                    l.A = b;
                    l.Trail = trail;
                    l.Extra = petals;
                    l.Spin = 0.7f;
                    l.Segments = petals;
                    l.Segment = rng.Next(petals);
                    break;
                case Shape.Curl:      // a spiral around the line of travel rather than a loop across it
                    l.Kind = GpuLine.Shape.Orbit;
                    l.A = b;
                    l.Trail = trail * 0.6f;
                    l.Extra = 3.5f;    // three and a half turns, so the head is not on top of the start
                    l.Spin = 4f * (Rand() < 0 ? -1 : 1);   // either way round
                    break;
                case Shape.Knot:      // a figure eight
                    l.Kind = GpuLine.Shape.Lissajous;
                    l.A = b;
                    l.Trail = trail * 0.7f;
                    l.Extra = 3;
                    l.Wobble = 2;
                    l.Spin = 1.5f;
                    l.Segments = 2;
                    l.Segment = rng.Next(2);
                    break;
                case Shape.Zigzag:   // a bolt
                    l.Kind = GpuLine.Shape.Bolt;
                    l.A = a * size;
                    l.Wobble = trail * 0.35f;
                    l.Spin = 6f;
                    break;
            }
            // B is set after the switch, so shapes that do not set w get a unit-length B across
            // the travel.
            l.B = across * w;

            // The path's bow, started from nothing and reaching its amplitude and back to nothing.
            if (curve > 0)
            {
                // The part of B perpendicular to the initial velocity.
                var p = Norm(vel);
                var outwards = l.B - p * Vec3.Dot(l.B, p);
                float width = outwards.Length;
                if (width > 1e-6f)
                {
                    l.Flags |= GpuLine.Options.Bowed;
                    // The line's bow is scaled against B's width, with the width floored at 0.3.
                    // The CPU copy is built so its length comes out as exactly curve metres. For a
                    // dash whose width is 0.0005, Bow is 600 times curve, while m.Bow is still
                    // curve long.
                    l.Bow = curve * MathF.Max(width, 0.3f) / width;
                    // This must follow the same bow the shader draws, or touches are tested
                    // against the wrong point.
                    m.Bow = outwards * (l.Bow / MathF.Max(width, 0.3f));
                }
            }

            m.Origin = at; m.Vel = vel; m.Drag = drag; m.Life = life; m.TravelEnd = travel; m.Live = true;
            return true;
        }

        /// <summary>A direction for the path. Outward by default, with the sinking and rising ones pulled
        /// down or up; later tries (<paramref name="k"/>) scatter more widely, and the result is turned
        /// away from facing you.</summary>
        Vec3 DirFor(Path p, Vec3 outward, Vec3 toYou, int k)
        {
            // t runs 0.7, 1.0, 1.3 and 1.6 for the four tries, so later tries scatter more widely.
            float t = 0.7f + 0.3f * k;
            var d = p switch
            {
                Path.Sink => Up * -0.8f + outward * 0.45f + RandUnit() * (0.3f * t),
                Path.Rise => Up *  0.8f + outward * 0.35f + RandUnit() * (0.3f * t),
                _         => outward * 0.6f + Up * Margin + RandUnit() * (0.8f * t)
            };
            d = Norm(d);
            // Headings that point back against the outward direction are bent forward again.
            if (Vec3.Dot(d, outward) < -0.1f) d = Norm(d + outward * 0.8f);
            // And never roughly at the head, which reads as a whisker in the face even though it does not
            // pass through it. A small turn toward the side off it is the difference between an obstacle
            // and pointing at the person.
            float into = Vec3.Dot(d, toYou);
            // Anything aimed more than 0.6 toward the listener is pulled back off them. For
            // example, 0.9 into the face loses 0.45 of the toYou direction before it is
            // renormalised.
            if (into > 0.6f) d = Norm(d - toYou * (into - 0.6f) * 1.5f);
            return d;
        }

        /// <summary>How far a segment of travel stays clear of walls, the floor and the head.</summary>
        float Reach(Vec3 from, Vec3 d, float want)
        {
            float r = MathF.Min(want, Clear(from, d, want + Margin) - Margin);
            // The floor bounds a line only when it can reach it at all.
            if (d.y < -0.01f) r = MathF.Min(r, (from.y - (FloorY + Margin)) / -d.y);
            if (r <= 0) return 0;

            // Against the head: stop short of the point closest to it.
            if (SegmentDistance(Head, from, from + d * r) < PathClearOfHead)
            {
                // t is the distance along d to the point closest to the head. Travel stops
                // PathClearOfHead short of it. If the head is behind the start, t is negative and
                // the reach becomes 0.
                float t = Vec3.Dot(Head - from, d);
                r = MathF.Min(r, MathF.Max(0, t - PathClearOfHead));
            }
            return r;
        }

        float Clear(Vec3 from, Vec3 d, float max) => ClearAlong == null ? max : ClearAlong(from, d, max);

        /// <summary>Advances and draws the particles.</summary>
        public void Draw(double now)
        {
            if (!Advance(now)) return;
            Lines.Draw(now);
        }

        /// <summary>Everything but the drawing: flushing struck notes, releasing what the head and hands
        /// reach, and setting the distance fade for this frame.</summary>
        public bool Advance(double now)
        {
            Size();
            if (sized <= 0) return false;

            // Struck notes are batched and spawned at most once every 0.1 s.
            if (pendingCount > 0 && now - lastFlush >= 0.1) Flush(now);

            // Nothing to check with nothing alive.
            if (live > 0) Touch(now);

            // The hands are saved only after Touch, so that next frame's check can use the halfway
            // shape.
            prevL = HandL;  prevR = HandR;
            Lines.FadeFrom = FadeFrom;
            // FadeTo is kept at least 0.1 beyond FadeFrom. Zero is the value used when distance
            // fade is off.
            Lines.FadeTo = DistanceFade ? MathF.Max(FadeTo, FadeFrom + 0.1f) : 0;
            Lines.FadeNear = 0.2f;
            return true;
        }

        void Flush(double now)
        {
            lastFlush = now;
            for (int i = 0; i < pendingCount; i++)
            {
                int free = -1;
                for (int k = 0; k < motes.Length; k++) if (!motes[k].Live) { free = k; break; }
                // Pending motes that find no free slot are lost without being counted in either
                // skip counter.
                if (free < 0) break;           // pool full: the rest of this batch is dropped
                var (g, m) = pending[i];
                m.Start = now;
                m.Id = Lines.Spawn(g, now);
                motes[free] = m;
                live++;
                Spawned++;
            }
            pendingCount = 0;
        }

        void Touch(double now)
        {
            for (int k = 0; k < motes.Length; k++)
            {
                ref var m = ref motes[k];
                if (!m.Live) continue;
                float age = (float)(now - m.Start);

                // When a mote ends its life, its slot is freed without a Release call.
                if (age >= m.Life) { m.Live = false; live--; continue; }
                if (!TouchFades) continue;

                var p = At(m, age);
                // The head is treated as a 0.28 m sphere around Head.
                if ((p - Head).Length < HeadRadius || Touches(p, HandL, prevL) || Touches(p, HandR, prevR))
                {
                    // Faded out over a moment rather than cut off.
                    Lines.Release(m.Id, now, 0.3f);
                    m.Live = false;
                    live--;
                    Touched++;
                }
            }
        }

        /// <summary>True if the point comes within <see cref="HandRadius"/> of this frame's shape, or of
        /// the shape halfway between last frame's and this one's, so that a fast hand does not pass
        /// over a mote between frames.</summary>
        static bool Touches(Vec3 p, HandShape? now, HandShape? before)
        {
            if (now is not HandShape h) return false;
            if (Near(p, h)) return true;

            if (before is not HandShape b) return false;
            // The halfway shape averages each of the three points between last frame and this one.
            return Near(p, new HandShape((h.Wrist + b.Wrist) * 0.5f, (h.IndexTip + b.IndexTip) * 0.5f, (h.LittleTip + b.LittleTip) * 0.5f));
        }

        /// <summary>Against one frame's shape. Quick out when far from the wrist.</summary>
        static bool Near(Vec3 p, in HandShape h)
        {
            // Points more than 0.3 m from the wrist never count as touched.
            if ((p - h.Wrist).Length > 0.3f) return false;
            return SegmentDistance(p, h.Wrist, h.IndexTip) < HandRadius
                || SegmentDistance(p, h.Wrist, h.LittleTip) < HandRadius
                || SegmentDistance(p, h.IndexTip, h.LittleTip) < HandRadius;
        }

        /// <summary>Where a mote is at a given age. Uses the same mapping the shaders use, which is why
        /// this can respond to the hands rather than playing out and being cut short.</summary>
        static Vec3 At(in Mote m, float age)
        {
            float s = GpuLineCpu.Travel(age, m.Drag);
            var p = m.Origin + m.Vel * s;
            if (m.Bow.x != 0 || m.Bow.y != 0 || m.Bow.z != 0)
                p += m.Bow * MathF.Sin(MathF.PI * Math.Clamp(s / MathF.Max(m.TravelEnd, 1e-4f), 0, 1));
            return p;
        }

        /// <summary>Just the shape of a hand: the wrist and two fingertips.</summary>
        public readonly record struct HandShape(Vec3 Wrist, Vec3 IndexTip, Vec3 LittleTip);
        static readonly Vec3 Up = new(0, 1, 0);

        struct Mote
        {
            public GpuLineId Id;
            public Vec3 Origin, Vel, Bow;
            public float Drag;
            public float Life, TravelEnd;
            public double Start;
            public bool Live;
        }

        float Rand() => (float)rng.NextDouble() * 2 - 1;
        float Rand01() => (float)rng.NextDouble();
        float Lerp(float a, float b) => a + (b - a) * Rand01();

        /// <summary>A uniform direction: rejection-sampled from the cube before normalising, because a
        /// normalised random point of the cube leans toward its corners.</summary>
        Vec3 RandUnit()
        {
            for (int k = 0; k < 8; k++)
            {
                var v = new Vec3(Rand(), Rand(), Rand());
                float l = v.Length;
                // A point is kept only if it lies inside the unit ball and not too near the
                // centre. After eight misses the result is straight up.
                if (l > 0.05f && l <= 1) return v / l;
            }
            return Up;
        }

        /// <summary>
        /// Vectors that are close to zero normalise to straight up rather than to NaN.
        /// </summary>
        static Vec3 Norm(Vec3 v) { float l = v.Length; return l > 1e-6f ? v / l : Up; }

        static float SegmentDistance(Vec3 p, Vec3 a, Vec3 b)
        {
            var ab = b - a;
            float l2 = Vec3.Dot(ab, ab);
            // A segment of near-zero length is treated as its start point.
            float t = l2 > 1e-8f ? Math.Clamp(Vec3.Dot(p - a, ab) / l2, 0, 1) : 0;
            return (a + ab * t - p).Length;
        }

        static Color32 WithAlpha(Color32 c, float a)
            => new(c.r, c.g, c.b, (byte)Math.Clamp(255 * a, 0, 255));
    }
}
