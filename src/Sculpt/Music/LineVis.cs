using System;
using System.Collections.Generic;
using StereoKit;
using Sculpt.Spatial;

namespace Sculpt.Music;

/// <summary>
/// The playing song as lines. Every note a track starts becomes the track's <see cref="VisEffect"/>:
/// a few <see cref="GpuLine"/>s fired from its emitter (<see cref="SurfaceOf"/>), shaped by the
/// effect's row in <see cref="Looks"/> (the numbers <see cref="VisDb"/> gives), sized by how loud the
/// note is heard and thinned by its pitch, with faint echoes for a wet sound, a pulse on the beat for
/// a steady track, and a mote (<see cref="Motes"/>).
/// </summary>
public sealed class LineVis
{
    /// <summary>The gallery's scenarios (<see cref="VisDb.ModeInfo"/>).</summary>
    public enum DemoMode { Single, Soft, Chord, Rapid, Run, Held, Repeats, PhraseEnd, Reverb, BuildUp, Breakdown }

    /// <summary>The gallery's places (<see cref="VisDb.SpaceInfo"/>).</summary>
    public enum DemoSpace { Wall, Floor, Table, Ceiling, Corner, OpenAir, NoRoom }

    /// <summary>Multiplier on emitter extents.</summary>
    public static float Size { get => Tuning.Emitters.Size; set => Tuning.Emitters.Size = value; }

    /// <summary>How much of the view the lines may cover before fewer are spawned.</summary>
    public static float FillBudget { get => Tuning.Emitters.FillBudget; set => Tuning.Emitters.FillBudget = value; }

    /// <summary>Notes heard this quiet or quieter draw nothing.</summary>
    public const float QuietDb = -30f;

    /// <summary>A note this soon after the track's last draws half as many lines.</summary>
    public const double Rapid = 0.07;

    /// <summary>The most echo copies a wet sound gets, and how late they come.</summary>
    public const int MaxEchoes = 4;
    public const float EchoFrom = 0.16f, EchoTo = 0.3f;

    const float Golden = 2.3999631f;

    public Func<double> Now = () => Time.Total;
    /// <summary>Where the listener's head is.</summary>
    public Vec3 Viewer;
    /// <summary>What lightning is aimed round: the middle of the head and hands.</summary>
    public Vec3 Focus;
    public float FloorY = -1.5f;
    public NoteMotes? Motes;
    /// <summary>Track i's emitter. Without it each track stands on a virtual one at its source.</summary>
    public Func<int, EmitterSurface>? SurfaceOf;
    /// <summary>How far a line can go from a point along a direction, up to a most.</summary>
    public Func<Vec3, Vec3, float, float>? ClearAlong;

    /// <summary>The pool every effect is drawn from.</summary>
    public GpuLines Lines { get; }

    readonly TrackLook looks = new();
    readonly SongEnergy energy = new();
    readonly List<Note> starting = new();
    readonly float[] level = new float[GpuLines.MaxTracks];
    readonly int[] repeats = new int[GpuLines.MaxTracks];
    readonly double[] lastAt = new double[GpuLines.MaxTracks];
    readonly Random rng = new(5);
    double lastBeat = double.NaN, lastNow = double.NaN;

    public LineVis(int pool) => Lines = new GpuLines(pool, Tuning.Emitters.DefaultPoints);

    /// <summary>
    /// Per frame: each track's box and level go to the pool, and the notes the tracks started since
    /// the last update are fired. Nothing fires on a pause, a jump back (a loop or a seek) or a skip
    /// of a second or more.
    /// </summary>
    public void Update(MusicSession s, double beat, bool playing, Func<int, Vec3> sourceOf, Enhance enhance)
    {
        double now = Now();
        float dt = double.IsNaN(lastNow) ? 0 : (float)Math.Max(0, now - lastNow);
        lastNow = now;
        var song = s.Song;
        double beatSec = 60 / Math.Max(1, song.Bpm);
        Lines.BeatSec = (float)beatSec;
        Lines.SongBeat = (float)beat;
        Lines.Viewer = Viewer;
        bool advancing = playing && beat > lastBeat && (beat - lastBeat) * beatSec < 1;
        double from = lastBeat;
        lastBeat = beat;
        var phase = energy.At(s, beat);
        var tracks = song.Tracks;
        for (int k = 0; k < Math.Min(tracks.Count, GpuLines.MaxTracks); k++)
        {
            var t = tracks[k];
            var at = SurfaceOf?.Invoke(k) ?? EmitterSurface.Virtual(sourceOf(k), Viewer, FloorY);
            Lines.SetBox(k, at);
            // The level a track breathes with falls away over half a second after each note.
            level[k] *= MathF.Exp(-dt / 0.5f);
            // As Enhance does: the window is shifted by 1e-9 so a note is fired once.
            if (advancing && Tuning.Emitters.Enabled && !t.IsClick && t.Sound != null && !s.IsSilent(t) && t.Notes.Count > 0)
            {
                s.NotesStarting(t, from + 1e-9, beat + 1e-9, starting);
                foreach (var n in starting) Fire(s, k, t, n, beat, beatSec, at, phase, enhance, now);
            }
            Lines.SetLevel(k, level[k]);
            Motes?.Lines.SetLevel(k, level[k]);
        }
    }

    /// <summary>Draws the pool and the motes (the headset).</summary>
    public void Draw()
    {
        double now = Now();
        Lines.Draw(now);
        Motes?.Draw(now);
    }

    /// <summary>Hands every live line, the motes' too, to <paramref name="sink"/> (offline frames).</summary>
    public void Trace(GpuLineCpu.SegmentSink sink)
    {
        double now = Now();
        Lines.Trace(now, sink);
        if (Motes != null && Motes.Advance(now)) Motes.Lines.Trace(now, sink);
    }

    /// <summary>One note as its track's effect.</summary>
    void Fire(MusicSession s, int k, Track t, Note n, double beat, double beatSec, in EmitterSurface at,
        in SongEnergy.State phase, Enhance enhance, double now)
    {
        var p = enhance.ProfileOf(t.Sound!);
        var env = enhance.EnvOf(p);
        var tr = VisTraits.Of(p, env, t.Sound);
        // The level heard: velocity × volume × distance in the mix × the sound's own level.
        float db = 20 * MathF.Log10(MathF.Max(1e-6f, n.Velocity * t.Volume
            * Ambisonics.DistanceGain(t.PlaceNow.Length()) * tr.SoundGain));
        if (db <= QuietDb) return;
        float loud = Math.Clamp(1 - db / QuietDb, 0f, 1f);
        var effect = t.Visual ?? VisTraits.Primary(tr.Family)[0];
        var entry = VisDb.Of(effect);
        var look = Looks[Array.IndexOf(VisDb.All, entry)];
        var tab = looks.Of(s, t, (float)(p.DurationSec / beatSec));
        var ctx = looks.Context(s, t, tab, n, beat, s.Song.Bpm, in phase);

        float scale = at.Scale <= 0 ? 1 : at.Scale;
        float size = (0.3f + 0.7f * loud) * ctx.SizeK * Size * scale;
        float count = (look.N + look.NLoud * loud) * ctx.CountK * Tuning.Emitters.Amount;
        float life = look.Life * ctx.LifeK * Tuning.Emitters.Life * (1 + p.Wet);
        float bright = (0.4f + 0.6f * loud) * Tuning.Emitters.Glow, spin = 1, soft = look.Soft + 0.2f - 0.4f * p.Bright;
        // Building up: bigger and faster; a breakdown: sparse, soft and long; the ending: slow, lingering, dimming.
        if (phase.Phase == SongEnergy.Phase.Building) { size *= 1.25f; spin = 1.6f; }
        else if (phase.Phase == SongEnergy.Phase.Breakdown) { count *= 0.6f; life *= 1.4f; soft += 0.2f; }
        else if (phase.Phase == SongEnergy.Phase.Ending) { life *= 1.5f; spin = 0.6f; bright *= 1 - 0.6f * Math.Clamp(phase.Progress, 0f, 1f); }
        if (now - lastAt[k] < Rapid) count *= 0.5f;
        lastAt[k] = now;
        if (Lines.Over > 1) count /= Lines.Over;
        int lines = Math.Max(1, (int)MathF.Round(count));
        int rep = repeats[k]++;
        level[k] = MathF.Max(level[k], loud);

        // Held notes of pads last the note, and fade from its end.
        float noteSec = (float)(n.Length * beatSec), hold = 0.25f;
        if (entry.Family == VisFamily.Pad && noteSec > 0) { life += noteSec; hold = noteSec / life; }
        // C2 and below ×1.6 as wide, C6 and above ×0.5; dark sounds wider as well.
        float width = (1.6f - 1.1f * Math.Clamp((n.Midi - 36) / 48f, 0f, 1f)) * (0.55f + 0.45f * loud) * (1.25f - 0.5f * p.Bright);
        var flags = look.Flags
            | (tab.Steady >= 0.8f ? GpuLine.Options.BeatLocked : 0)
            | (entry.Family == VisFamily.Pad ? GpuLine.Options.Breathes : 0)
            | (look.Shape == GpuLine.Shape.Comet && (tr.Noisy || tr.Noise > 0.5f) ? GpuLine.Options.Jagged : 0);

        // Two octaves go once round a small circle in the emitter's plane: the track's lowest
        // note at the bottom, up the right-hand side to the top an octave higher, down the left.
        float ang = -MathF.PI / 2 + MathF.PI * (n.Midi - tab.Low) / 12f;
        var from = look.Centre || !Tuning.Emitters.PitchCircle ? at.At
            : at.At + (at.A * MathF.Cos(ang) + at.B * MathF.Sin(ang)) * (Tuning.Emitters.PitchRadius * scale);
        var hot = Lift(p.Main, 0.35f);

        for (int j = 0; j < lines; j++)
        {
            // Fanned round the emitter, each repeat turned by the golden angle.
            float turn = rep * Golden + MathF.Tau * j / lines + Rand() * 0.3f;
            var fan = at.A * MathF.Cos(turn) + at.B * MathF.Sin(turn);
            var toward = Focus - from;
            var d = Norm(at.N * look.Out + Vec3.Up * look.Up + fan * look.Fan
                + Norm(toward) * look.Toward + RandUnit() * look.Scatter);
            // The line's own plane: across d, leaning the way it was fanned.
            var a = fan - d * Vec3.Dot(fan, d);
            a = a.Length > 1e-3f ? Norm(a) : Norm(Vec3.Cross(d, at.A));
            var b = Vec3.Cross(d, a);

            // How far it travels, fitted to the room and the emitter's space.
            float travel = GpuLineCpu.Travel(life, look.Drag);
            float reach = MathF.Abs(look.Speed) * size * travel;
            if (ClearAlong != null && reach > 0) reach = MathF.Min(reach, ClearAlong(from, d, reach));
            reach = MathF.Min(reach, at.Reach(d, 0.05f));
            if (look.Toward > 0) reach = MathF.Min(reach, 0.6f * toward.Length);
            float speed = reach / MathF.Max(travel, 1e-3f);

            var g = new GpuLine
            {
                Kind = look.Shape, Flags = flags,
                // Converging lines start out there and come in.
                Origin = look.Speed < 0 ? from + d * reach : from,
                Velocity = d * (look.Speed < 0 ? -speed : speed),
                Drag = look.Drag, Gravity = look.Gravity,
                A = a, B = b, Trail = look.Trail, Extra = look.Extra,
                Spin = look.Spin * spin * (j % 2 == 0 || look.Shape == Bolt ? 1 : -1), Wobble = look.Wobble,
                Seed = Rand01() * MathF.Tau,
                Head = Alpha(hot, bright), Tail = Alpha(p.Main, bright * 0.5f),
                WidthHead = look.W0 * width, WidthTail = look.W1 * width,
                Softness = soft, Core = 0.5f,
                Life = life, FadeIn = MathF.Max(0.02f, env.Build), Hold = hold,
                TumbleAxis1 = a, TumbleRate1 = look.Tumble, TumbleAxis2 = b, TumbleRate2 = look.Tumble * 0.6f,
                TremoloHz = tr.ModHz, TremoloDepth = 0.6f * tr.TremoloDepth,
                Track = k,
            };
            // Nothing goes through the floor: falling lines land on it, bouncing by Bounce.
            g.CollideWith(new Vec3(0, at.FloorY, 0), Vec3.Up, look.Bounce);
            Form(ref g, look, at, k, d, a, b, size, rep, ctx, tr, reach, beatSec * s.Song.BeatsPerBar, j, lines);
            Lines.Spawn(g, now);

            // A wet sound's echoes: later, wider, fainter and softer.
            int echoes = (int)MathF.Round(MaxEchoes * p.Wet);
            for (int e = 1; e <= echoes; e++)
            {
                var echo = g;
                echo.Delay = EchoFrom + (EchoTo - EchoFrom) * (e - 1) / Math.Max(1, echoes - 1);
                echo.WidthHead *= 1.8f; echo.WidthTail *= 1.8f;
                echo.Head = Alpha(hot, bright * 0.3f / e); echo.Tail = Alpha(p.Main, bright * 0.15f / e);
                echo.Softness = 1;
                Lines.Spawn(echo, now);
            }
        }
        Motes?.Note(new NoteMotes.Source
        {
            Effect = effect, Track = k, At = from, Out = at.N, ToYou = Norm(Viewer - from),
            Main = p.Main, Hot = hot, Loud = loud, Strength = bright,
        }, now);
    }

    /// <summary>What each kind of line reads from its axes, radius and the note.</summary>
    static void Form(ref GpuLine g, in Look look, in EmitterSurface at, int k, Vec3 d, Vec3 a, Vec3 b, float size,
        int rep, in NoteContext ctx, in VisTraits tr, float reach, double barSec, int j, int lines)
    {
        float r = look.R0 * size;
        switch (look.Shape)
        {
            case GpuLine.Shape.Comet:
                // A wobble across it: vibrato's, or a jagged one for noise; R0 loops a returning one aside.
                g.A = a * MathF.Min(0.02f, tr.VibratoCents / 2000f + 0.01f * tr.Noise);
                g.Wobble = MathF.Max(tr.ModHz, 3f);
                g.B = b * r;
                // Bent by the pitch move.
                g.Bow = 0.4f * reach * Math.Clamp(tr.PitchMove / 12f, -1f, 1f);
                break;
            case GpuLine.Shape.Helix:
                g.Wobble = r;
                break;
            case GpuLine.Shape.Wave:
                // Across the emitter, rippling along d; an anchored one flies out along d, fluttering across.
                bool flag = (look.Flags & GpuLine.Options.Anchored) != 0;
                g.A = (flag ? d : a) * r;
                g.B = (flag ? b : d) * (look.Wobble * size);
                break;
            case GpuLine.Shape.Bolt:
                g.A = d * r;
                g.B = at.N;
                g.Wobble = look.Wobble * r;
                break;
            case GpuLine.Shape.Path:
                // Round the track's ring: starts spread over it, Spin laps a bar, B across it.
                g.PathId = k;
                g.Extra = (float)j / lines;
                g.Spin = (float)(look.Spin / barSec);
                g.A = Vec3.Zero;
                g.B = at.N * (look.Wobble * size);
                g.Wobble = 3;
                break;
            default:
                // Ring, polygon, orbit, Lissajous: flat in the plane (a, b), R0 across.
                g.Trail = r;
                if (look.Shape == GpuLine.Shape.Ring)
                {
                    g.Extra = look.Extra * size;
                    g.Wobble = look.Wobble * tr.Noise;
                    g.Bow = ((rep & 1) == 0 ? 0.4f : -0.4f) * reach;
                }
                else if (look.Shape == GpuLine.Shape.Polygon)
                {
                    // Corners from the chord, else 3, 4, 5 in turn; a rose's petals from the interval;
                    // accents are stars.
                    g.Extra = (look.Flags & GpuLine.Options.Rose) != 0 ? 2 + Math.Abs(ctx.Info.Interval) % 5
                        : ctx.Info.ChordSize >= 3 ? Math.Min(ctx.Info.ChordSize, 8) : 3 + rep % 3;
                    g.Wobble = ctx.Info.Accent ? 0.45f : 0;
                    g.Bow = ((rep & 1) == 0 ? 0.45f : -0.45f) * reach;
                }
                break;
        }
    }

    /// <summary>
    /// One effect as lines, read off <see cref="VisDb"/>'s numbers; lengths in metres for the
    /// loudest note, times in seconds. Out, Up, Fan and Toward weigh the way each line goes: off
    /// the surface, upwards, round the emitter's plane, at <see cref="Focus"/>; Scatter adds a
    /// random way. Speed is how fast it sets off (negative: it comes in from there), R0 its size
    /// (a radius, a half-length, a bolt's length), W0→W1 its width from head to tail. Extra, Spin,
    /// Wobble and Trail go to the <see cref="GpuLine"/> as its shape reads them; Tumble turns it
    /// about two axes. Centre: fired from the emitter's centre rather than the note's pitch.
    /// </summary>
    readonly record struct Look(GpuLine.Shape Shape, GpuLine.Options Flags, float N, float NLoud, float Life,
        float Speed, float Drag, float Gravity, float Bounce, float Out, float Up, float Fan, float Toward,
        float Scatter, float R0, float W0, float W1, float Soft, float Trail, float Extra, float Spin,
        float Wobble, float Tumble, bool Centre);

    const GpuLine.Shape Comet = GpuLine.Shape.Comet, Ring = GpuLine.Shape.Ring, Wave = GpuLine.Shape.Wave,
        Helix = GpuLine.Shape.Helix, Polygon = GpuLine.Shape.Polygon, Orbit = GpuLine.Shape.Orbit,
        Bolt = GpuLine.Shape.Bolt, Lissajous = GpuLine.Shape.Lissajous, Path = GpuLine.Shape.Path;
    const GpuLine.Options None = GpuLine.Options.None;

    /// <summary>Row i draws <see cref="VisDb.All"/>[i].</summary>
    static readonly Look[] Looks =
    {
        //     shape      flags                                           N   +loud life  speed drag grav bounce out  up   fan  toward scatter R0    W0    W1     soft trail extra spin wobble tumble centre
        new(Comet,     None,                                               5, 9,  0.85f, 1.7f, 1.2f, 4.5f, 0.4f, 1,   1,   0.7f, 0,   0.5f, 0,     .009f, .002f, 0.3f, .08f, 0,    0,   0,     0,   false), // Sparks
        new(Ring,      None,                                               1, 0,  0.7f,  0,    3.5f, 0,    0,    1,   0,   0,    0,   0,    .03f,  .06f,  .015f, 0.5f, 0,    2.4f, 0.5f, 0.08f, 0,   false), // ShockRing
        new(Bolt,      None,                                               2, 0,  0.4f,  0,    0,    0,    0,    0.3f, 0,  0.6f, 1,   0.2f, 0.6f,  .010f, .005f, 0.3f, 0,    0,    14,  0.12f, 0,   false), // Lightning
        new(Bolt,      GpuLine.Options.Flat,                               2, 1,  0.55f, 1,    3,    0,    0,    0,   0,   1,    0,   0.1f, 0.94f, .008f, .004f, 0.3f, 0,    0,    10,  0.12f, 0,   false), // Crawl
        new(Ring,      None,                                               2, 0,  0.9f,  0,    3,    0,    0,    1,   0,   0,    0,   0,    .03f,  .03f,  .008f, 0.6f, 0,    2.8f, 0.3f, 0,     0,   false), // Ripple
        new(Comet,     None,                                               1, 0,  2.5f,  2.2f, 0,    6,    0.72f, 0.1f, 1, 0.15f, 0,  0.05f, 0,     .016f, .004f, 0.3f, .12f, 0,    0,   0,     0,   false), // BouncingComet
        new(Comet,     None,                                               5, 7,  1.2f,  3.9f, 3.5f, 0,    0,    0.4f, 0,  1,    0,   0.1f, 0,     .014f, .004f, 0.3f, -.5f, 0,    0,   0,     0,   false), // Sunburst
        new(Helix,     GpuLine.Options.Growing,                            1, 0,  1.5f,  1.9f, 2,    0,    0,    1,   0.2f, 0,   0,   0.2f, .04f,  .012f, .006f, 0.3f, -1,   3,    9,   0,     0,   false), // Helix
        new(Comet,     GpuLine.Options.Bowed,                              1, 0,  2,     1.6f, 1.5f, 0,    0,    1,   0.3f, 0,   0,   0.1f, 0,     .010f, .005f, 0.3f, 2,    0,    0,   0,     0,   false), // PitchLaser
        new(Wave,      GpuLine.Options.Anchored | GpuLine.Options.Breathes, 1, 0,  1.2f,  0,    0,    0,    0,    0,   0,   1,    0,   0.1f, 0.41f, .02f,  .01f,  0.4f, 0,    1.5f, 4,   0.04f, 0,   false), // Ribbon
        new(Polygon,   None,                                               1, 0,  1.6f,  1.5f, 2.2f, 0,    0,    1,   0.2f, 0.3f, 0,  0.2f, 0.12f, .010f, .010f, 0.3f, 0,    0,    1,   0,     7,   false), // Polygon
        new(Polygon,   GpuLine.Options.Rose | GpuLine.Options.Bowed,       1, 0,  1.6f,  1.25f, 2.2f, 0,   0,    1,   0.2f, 0.3f, 0,  0.2f, 0.13f, .008f, .008f, 0.3f, 0,    0,    0.8f, 0,    0,   false), // Rose
        new(Comet,     None,                                               1, 0,  2.4f,  1.2f, 3,    0,    0,    0.3f, 0,  1,    0,   0,    0,     .012f, .004f, 0.3f, -.6f, 0,    0,   0,     0,   false), // SpiralArm
        new(Orbit,     None,                                               1, 2,  2.5f,  0,    0,    0,    0,    1,   0,   0,    0,   1,    0.19f, .010f, .004f, 0.3f, 0,    2.5f, 2.1f, 0,    0,   false), // Orbit
        new(Ring,      GpuLine.Options.Bowed,                              1, 0,  1.3f,  0.35f, 1.6f, 0,   0,    0,   1,   0,    0,   0,    .06f,  .03f,  .008f, 0.5f, 0,    0.57f, 0.5f, 0,    0,   false), // PulseRings
        new(Polygon,   None,                                               1, 0,  1.6f,  0,    0,    0,    0,    1,   0,   0,    0,   0,    0.22f, .005f, .0025f, 0.3f, 0,   0,    0.3f, 0,    0,   false), // Constellation
        new(Wave,      None,                                               2, 1,  2,     0.25f, 0.5f, 0,   0,    0,   1,   0,    0,   0,    0.5f,  .012f, .012f, 0.6f, 0,    2,    3,   0.03f, 0,   false), // Wave
        new(Lissajous, None,                                               1, 0,  2,     0,    0,    0,    0,    1,   0,   0,    0,   0.3f, 0.44f, .008f, .008f, 0.5f, 0,    3,    0.6f, 2,    0,   false), // Lissajous
        new(Path,      None,                                               1, 0,  2.5f,  0,    0,    0,    0,    1,   0,   0,    0,   0,    0,     .008f, .003f, 0.5f, 0.5f, 0,    0.25f, 0.02f, 0, false), // Tendril
        new(Ring,      None,                                               1, 0,  1.8f,  0,    1.2f, 0,    0,    1,   0,   0,    0,   0,    .05f,  .09f,  .04f,  1,    0,    1,    0.2f, 0,    0,   false), // Stain
        new(Comet,     None,                                               6, 8,  1.3f,  2.4f, 0,    6,    0.3f, 0.3f, 1,  0.25f, 0,  0.3f, 0,     .009f, .002f, 0.3f, 0.1f, 0,    0,   0,     0,   false), // Fountain
        new(Comet,     None,                                               8, 0,  0.6f,  -1.2f, 0,   0,    0,    1,   0,   0,    0,   2,    0,     .012f, .003f, 0.3f, .15f, 0,    0,   0,     0,   true),  // Implosion
        new(Comet,     None,                                               3, 2,  1.6f,  0.8f, 0,    7,    0.3f, 1,   0.3f, 0.5f, 0,  0.3f, 0,     .012f, .003f, 0.3f, .12f, 0,    0,   0,     0,   false), // FallingComets
        new(Comet,     None,                                               3, 3,  1.5f,  0.3f, 0,    1.5f, 0,    0,   -1,  0.3f, 0,   0.1f, 0,     .009f, .003f, 0.3f, 0.3f, 0,    0,   0,     0,   false), // Drips
        new(Comet,     GpuLine.Options.Return,                             1, 0,  1.1f,  1.6f, 0,    0,    0,    1,   0.2f, 0.4f, 0,  0.2f, 0.3f,  .016f, .004f, 0.3f, .15f, 1.1f, 0,   0,     0,   false), // Boomerang
        new(Ring,      None,                                               3, 0,  1.6f,  0,    0.8f, 0,    0,    1,   0,   0,    0,   2,    .05f,  .02f,  .008f, 0.15f, 0,   0.49f, 0,   0,     3,   true),  // Gyroscope
        new(Path,      GpuLine.Options.BeatLocked,                         2, 0,  2.2f,  0,    0,    0,    0,    1,   0,   0,    0,   0,    0,     .012f, .004f, 0.3f, .15f, 0,    1,   0,     0,   true),  // EdgeChase
        new(Bolt,      GpuLine.Options.Flat,                               3, 0,  0.6f,  0,    0,    0,    0,    0,   0,   1,    0,   0.1f, 0.35f, .010f, .005f, 0.3f, 0,    0,    10,  0.15f, 0,   true),  // BreakThrough
    };

    float Rand() => (float)rng.NextDouble() * 2 - 1;
    float Rand01() => (float)rng.NextDouble();

    /// <summary>A uniform direction, as NoteMotes draws one.</summary>
    Vec3 RandUnit()
    {
        for (int k = 0; k < 8; k++)
        {
            var v = new Vec3(Rand(), Rand(), Rand());
            float l = v.Length;
            if (l > 0.05f && l <= 1) return v / l;
        }
        return Vec3.Up;
    }

    static Vec3 Norm(Vec3 v) { float l = v.Length; return l > 1e-6f ? v / l : Vec3.Up; }

    static Color32 Alpha(Color32 c, float a) => new(c.r, c.g, c.b, (byte)Math.Clamp(255 * a, 0, 255));

    /// <summary>Part of the way to white.</summary>
    static Color32 Lift(Color32 c, float k) =>
        new((byte)(c.r + (255 - c.r) * k), (byte)(c.g + (255 - c.g) * k), (byte)(c.b + (255 - c.b) * k), c.a);
}
