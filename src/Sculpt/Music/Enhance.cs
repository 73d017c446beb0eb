/*
 * Turns a song's playing notes into glowing line marks drawn around each track's sound source.
 * Update, Strike and PadRing turn each note start into state. Percussive sounds get a timed ring.
 * Other tracks follow the Arrangement from Analyse: Burst and Bloom tracks get a pooled Shape, and
 * Orbit and Trail tracks update ongoing per-track state. Each Sound is reduced once to a cached
 * Profile of loudness, pitch and colour curves, and in Immersive mode to an Env envelope that
 * shapes timing and size. Draw builds line points from that state into one of two SoftLines
 * buffers, either inline or on a background worker, and the methods that change tracks, shapes,
 * rings or placements first wait for that worker through Sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using StereoKit;
using ObtaRen.Model;
using Sound = ObtaRen.Model.Sound;

namespace Sculpt.Music;

/// <summary>How much the visuals do. Lively is the default. Subtle keeps the same
/// shapes (coils, orbits, a pen that draws, blooms) but smaller and dimmer, with
/// fewer on screen. Immersive adds variations per repeat and can map the marks
/// onto the surface a track is placed on. Off draws nothing.</summary>
public sealed class Enhance
{
    /// <summary>
    /// Levels are ordered, so Full is true from Lively upward and Immersive also gets the Lively
    /// sizes and counts, while Vary is true only for Immersive.
    /// </summary>
    public enum Level { Off, Subtle, Lively, Immersive }

    /// <summary>How a track's music is drawn, told from its shape: a long held sound
    /// blooms (Bloom); a quickly repeated pitch circles (Orbit); a line moving through
    /// a range of pitches trails a pen (Trail); anything else bursts where it struck
    /// (Burst).</summary>
    public enum Style { Burst, Orbit, Trail, Bloom }

    /// <summary>
    /// NotesPerBeat counts every note, chord members included, over the loop length; GapSec is the
    /// median time between onsets; SamePitch is the share of onsets followed by the same pitch; Low
    /// and High bound the track's MIDI pitches.
    /// </summary>
    public sealed record Arrangement(Style Style, float NotesPerBeat,
                                     float GapSec, float SamePitch,
                                     int Low, int High);

    /// <summary>A note that fired during an update, for the caller's own view of it.</summary>
    public readonly record struct Fired(int TrackIndex, int Midi, float Velocity);

    /// <summary>
    /// Build, Hold, SustainSec and DecaySec are seconds; Impact and SustainLevel run from 0 to 1,
    /// with SustainLevel relative to the sound's peak loudness.
    /// </summary>
    public readonly record struct Env(float Build, float Impact, float Hold,
                                      float SustainLevel, float SustainSec, float DecaySec);

    /// <summary>The most shapes drawn at once, per level.</summary>
    public const int MaxCoilsLively = 32;

    /// <summary>
    /// Subtle only ever uses the first 12 slots of the 32-slot shape pool, since NewShape scans
    /// only up to this count.
    /// </summary>
    public const int MaxCoilsSubtle = 12;

    /// <summary>Concurrent rings across all tracks.</summary>
    public const int MaxRings = 40;

    /// <summary>How long a shape lingers after it is drawn, in seconds, per level.</summary>
    public const float LifeLively = 2.2f, LifeSubtle = 1.5f;

    /// <summary>The same pitch struck again on a track closer together than this
    /// flares the shape it already has instead of starting a new one.</summary>
    public const double MinGapLively = 0.2, MinGapSubtle = 0.4;

    public const double RingGap = 0.2;

    /// <summary>The most shapes one track may hold at once, per level.</summary>
    public const int PerTrackLively = 4;

    public const int PerTrackSubtle = 2;

    /// <summary>
    /// Number of samples in each Profile curve; the loudness, pitch and colour curves all use it,
    /// and Sample interpolates across them.
    /// </summary>
    const int ProfilePoints = 48;
    /// <summary>
    /// Capacity of each trail's ring buffer of pen positions; the 228-entry scratch arrays pts and
    /// cols can hold a full trail.
    /// </summary>
    const int TrailCap = 220;
    /// <summary>
    /// The golden angle in radians; stepping by it on each repeat spreads successive placements and
    /// phases without quickly repeating.
    /// </summary>
    const float Golden = 2.3999631f;

    /// <summary>
    /// Envelope treats any rise shorter than this as instant, giving a build of zero.
    /// </summary>
    public const float MinBuildSec = 0.04f;
    /// <summary>
    /// In Immersive mode BuildAt lowers Detail when a build emits more points than this, and raises
    /// it again below 70 percent of it.
    /// </summary>
    public const int DetailTarget = 3500;
    public const float DefaultUpdateHz = 30f;

    /// <summary>
    /// Static, so the level is shared by every Enhance instance; Full and Vary read it on each
    /// call.
    /// </summary>
    public static Level Mode = Level.Lively;

    /// <summary>
    /// Side counts cycled by repeat number for tonal rings; 0 draws a round ring, the others draw
    /// polygons with that many sides.
    /// </summary>
    static readonly int[] RingSides = { 0, 6, 3, 5, 4 };

    /// <summary>
    /// The buffer being drawn and the buffer being filled: the same object after an inline Build,
    /// different objects while the worker builds; Draw swaps them.
    /// </summary>
    SoftLines shown;
    SoftLines building;
    /// <summary>
    /// Created on the first threaded Draw, then loops forever waiting on go, building into building
    /// and setting done.
    /// </summary>
    Thread worker;
    /// <summary>
    /// Time and step handed to the worker; Kick writes them before signalling go, so the worker
    /// reads the values for its own job.
    /// </summary>
    double jobNow;
    float jobDt;
    /// <summary>
    /// Set by the worker when a build throws; the next Sync reports and clears it.
    /// </summary>
    Exception workerError;

    /// <summary>
    /// Fixed pools: shapes and rings are reused rather than allocated per note, and each slot gets
    /// its own LineCache numbered by its index.
    /// </summary>
    readonly Shape[] shapes = Enumerable.Range(0, MaxCoilsLively).Select(i => new Shape { Cache = new LineCache(i) }).ToArray();
    readonly Ring[] rings = Enumerable.Range(0, MaxRings).Select(i => new Ring { Cache = new LineCache(i + 7) }).ToArray();
    /// <summary>
    /// Per-track visual state keyed by track id, created by VisOf the first time a non-percussive
    /// track plays.
    /// </summary>
    readonly Dictionary<int, TrackVis> tracks = new();
    /// <summary>
    /// Keyed by Sound reference, not by value, so two equal-looking sounds still get separate
    /// entries.
    /// </summary>
    readonly Dictionary<Sound, Profile> profiles = new(ReferenceEqualityComparer.Instance);
    readonly Random rng = new(7);
    /// <summary>
    /// How often each (track id, MIDI pitch) pair has struck, counted only in Immersive mode to
    /// vary repeats.
    /// </summary>
    readonly Dictionary<(int, int), int> repeats = new();
    readonly Dictionary<Profile, Env> envs = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Placement per track id, set through Place and read by Line when mapping marks onto a
    /// surface.
    /// </summary>
    readonly Dictionary<int, Placement> placed = new();
    /// <summary>
    /// Scratch for surface mapping and for thinning; Line grows these when a longer line arrives,
    /// and they are separate so thinned input is not overwritten while it is being mapped.
    /// </summary>
    Vec3[] mapPts = new Vec3[228];
    Color32[] mapCols = new Color32[228];
    Vec3[] thinPts = new Vec3[228];
    Color32[] thinCols = new Color32[228];
    /// <summary>
    /// Play position of the previous Update; NaN means there is none yet, so the next Update fires
    /// nothing.
    /// </summary>
    double lastHeard = double.NaN;
    /// <summary>The song's beats per bar as of the last update, which VisOf measures a track's length by.</summary>
    int beatsPerBar = 4;

    /// <summary>
    /// Every clock read in the class goes through Now and Step, so replacing these changes the time
    /// base for ring starts, shape ages and builds.
    /// </summary>
    public Func<double> Now = () => Time.Total;
    public Func<double> Step = () => Time.Step;

    /// <summary>
    /// The two buffers swapped by threaded Draw, each created with a capacity of 12000.
    /// </summary>
    readonly SoftLines[] buffers = { new SoftLines(12000), new SoftLines(12000) };
    /// <summary>
    /// go wakes the worker for one build; done is reset when a job is handed over and set when it
    /// finishes, and starts set, meaning no job is pending.
    /// </summary>
    readonly AutoResetEvent go = new(false);
    readonly ManualResetEventSlim done = new(true);
    /// <summary>
    /// Shared scratch for the line being assembled: the draw methods fill pts and cols and
    /// AddWithEchoes reads them, so only one line is assembled at a time.
    /// </summary>
    Vec3[] pts = new Vec3[228];
    Color32[] cols = new Color32[228];
    Vec3[] echoPts = new Vec3[228];
    Color32[] echoCols = new Color32[228];
    /// <summary>
    /// Reused list that MusicSession.NotesStarting fills for each track in Update.
    /// </summary>
    readonly List<Note> starting = new();
    /// <summary>
    /// The list Update returns; it is cleared on each call, so callers must read it before the next
    /// Update.
    /// </summary>
    readonly List<Fired> fired = new();
    readonly Stopwatch buildClock = new();

    public Enhance()
    {
        // Both names start on the first buffer, matching what an inline Build expects.
        shown = building = buffers[0];
    }

    static bool Full => Mode >= Level.Lively;

    static bool Vary => Mode == Level.Immersive;

    /// <summary>
    /// A scale from 0.35 to 1 that BuildAt adapts in Immersive mode; below 0.95 Line thins long
    /// lines, and AddWithEchoes draws fewer echoes as it falls.
    /// </summary>
    public float Detail { get; private set; } = 1f;

    /// <summary>
    /// The buffer last completed, which is the one drawn.
    /// </summary>
    public SoftLines Soft => shown;

    /// <summary>
    /// Redraw rate that BuildAt passes to each LineCache.Due, stored in Tuning.Visuals.
    /// </summary>
    public static float UpdateHz
    {
        get => Tuning.Visuals.UpdateHz;
        set => Tuning.Visuals.UpdateHz = value;
    }

    /// <summary>
    /// When false, Draw builds inline on the calling thread; when true, it hands builds to the
    /// worker.
    /// </summary>
    public static bool Threaded
    {
        get => Tuning.Visuals.Threaded;
        set => Tuning.Visuals.Threaded = value;
    }

    /// <summary>
    /// Milliseconds the last BuildAt took, measured by buildClock.
    /// </summary>
    public double BuildMs { get; private set; }

    /// <summary>
    /// Point count of the last build, or 0 after a Draw with Mode Off.
    /// </summary>
    public int LastPoints { get; private set; }

    /// <summary>
    /// Active shapes plus orbit and trail tracks that are still visibly alive.
    /// </summary>
    public int ActiveCoils =>
        shapes.Count(c => c.Active) +
        tracks.Values.Count(t => t.Alive > 0.01f && t.Arr.Style is Style.Orbit or Style.Trail);

    public int ActiveRings => rings.Count(r => r.Active);

    /// <summary>
    /// Classifies a looped track by its rhythm and pitch movement, with the sound's Profile
    /// deciding whether it can bloom.
    /// </summary>
    public static Arrangement Analyse(IReadOnlyList<Note> notes, double lengthBeats, Profile p, double bpm)
    {
        // With no notes or no loop length only the sound's duration decides: 0.9 seconds or longer
        // blooms, anything shorter bursts.
        if (notes.Count == 0 || lengthBeats <= 0)
            return new Arrangement(p.DurationSec >= 0.9 ? Style.Bloom : Style.Burst, 0f, 10f, 0f, 60, 60);

        // Onsets merge notes that start within 0.05 beats of the previous kept onset, so a chord
        // counts once and keeps the pitch of its first note in beat order.
        var sorted = notes.OrderBy(n => n.Beat).ToList();
        var onsets = new List<(double Beat, int Midi)>();
        foreach (Note n in sorted)
            if (onsets.Count == 0 || n.Beat - onsets[^1].Beat > 0.05)
                onsets.Add((n.Beat, n.Midi));

        var gaps = new List<double>();
        int same = 0;
        // Gaps are measured around the loop, with the last onset's gap running to the first onset
        // plus the loop length. With onsets at beats 0, 1, 2 and 3 in a 4-beat loop, the last gap
        // is 0 - 3 = -3, and adding 4 gives 1, so all four gaps are 1.
        for (int k = 0; k < onsets.Count; k++)
        {
            var here = onsets[k];
            var next = onsets[(k + 1) % onsets.Count];
            double gap = next.Beat - here.Beat;
            // A gap this small only comes from wrapping, or from a single onset paired with
            // itself, and adding the loop length turns it into a full cycle.
            if (gap <= 0.0001) gap += lengthBeats;
            // A lone onset contributes one gap equal to the loop length, so gaps is never empty
            // here.
            if (onsets.Count > 1 || gap < lengthBeats + 1e-6) gaps.Add(gap);
            // Counts onsets whose successor, including the wrap back to the first, has the same
            // pitch.
            if (onsets.Count > 1 && here.Midi == next.Midi) same++;
        }
        gaps.Sort();

        double secPerBeat = 60.0 / Math.Max(1.0, bpm);
        // Upper median of the gaps converted to seconds; a bpm below 1 counts as 1. At 120 bpm a
        // 1-beat median gives 0.5 seconds.
        float gapSec = (float)(gaps[gaps.Count / 2] * secPerBeat);
        float samePitch = onsets.Count > 1 ? (float)same / onsets.Count : 1f;
        int low = sorted.Min(n => n.Midi);
        int high = sorted.Max(n => n.Midi);
        float perBeat = (float)(notes.Count / lengthBeats);

        // The first match wins. Take four onsets all at pitch 60, 0.5 seconds apart, on a 0.5
        // second sound: Bloom fails on duration, while gap 0.5 <= 0.7, samePitch 4/4 = 1 and at
        // least three onsets make it an Orbit. The same rhythm climbing at least 2 semitones fails
        // samePitch and becomes a Trail.
        Style style = p.DurationSec >= 0.9 && gapSec >= 0.6f * p.DurationSec ? Style.Bloom
            : gapSec <= 0.7f && samePitch >= 0.6f && onsets.Count >= 3 ? Style.Orbit
            : gapSec <= 0.9f && high - low >= 2 && onsets.Count >= 3 ? Style.Trail
            : Style.Burst;
        return new Arrangement(style, perBeat, gapSec, samePitch, low, high);
    }

    int Repeat(int trackId, int midi)
    {
        // Returns -1 outside Immersive, which every caller reads as no variation; otherwise it
        // returns the count before this strike, so the first strike of a pair returns 0.
        if (!Vary) return -1;
        // Past 512 pairs the whole table is dropped and counts restart from 0.
        if (repeats.Count > 512) repeats.Clear();
        repeats.TryGetValue((trackId, midi), out int count);
        repeats[(trackId, midi)] = count + 1;
        return count;
    }

    public Env EnvOf(Profile p)
    {
        // Cached by Profile reference; the table is emptied once it holds more than 64 entries.
        if (envs.TryGetValue(p, out Env env)) return env;
        if (envs.Count > 64) envs.Clear();
        return envs[p] = Envelope(p);
    }

    /// <summary>
    /// Reads attack, hold, sustain and decay off a Profile's loudness curve. Levels are compared
    /// with the peak, and index distances become seconds through step, the time between samples.
    /// </summary>
    public static Env Envelope(Profile p)
    {
        float[] loud = p.Loud;
        int n = loud.Length;
        // With the 48-point curve and a 1 second sound, step is 1/47, about 0.021 seconds.
        float step = (float)(p.DurationSec / (n - 1));
        float peak = 0f;
        foreach (float v in loud) peak = Math.Max(peak, v);
        // Percussive or silent sounds get an instant full-impact hit that decays over most of
        // their length, plus a tail that grows with Wet.
        if (p.Percussive || peak <= 0.0001f)
            return new Env(0f, 1f, 0f, 0f, 0f, (float)p.DurationSec * 0.8f + 0.8f * p.Wet + 0.2f);

        // top is the first sample at 90 percent of peak, or the last sample if none reaches it.
        int top = 0;
        while (top < n - 1 && loud[top] < 0.9f * peak) top++;
        // A sound that starts at 70 percent of peak or more counts as already at full level,
        // whatever top is.
        float build = loud[0] >= 0.7f * peak ? 0f : top * step;
        if (build < MinBuildSec) build = 0f;

        // Impact compares the loudness about 0.1 seconds past the top with the peak, so a short
        // build and a sharp drop give an impact near 1. Take step 1/47 and top 3 on a sound that
        // starts low: the build of 0.064 gives 1 - 0.064/0.15 = 0.57. Then after = 3 + round(4.7)
        // = 8, and if loud[8] is half the peak, drop is 0.5, so impact = 0.57 * 0.775 = 0.44.
        int after = Math.Min(n - 1, top + Math.Max(1, (int)MathF.Round(0.1f / step)));
        float drop = Math.Clamp(1f - loud[after] / peak, 0f, 1f);
        float impact = Math.Clamp((build <= 0f ? 1f : Math.Clamp(1f - build / 0.15f, 0f, 1f)) * (0.55f + 0.45f * drop), 0f, 1f);

        // Hold extends from top while each following sample stays at 85 percent of peak or more.
        int holdEnd = top;
        while (holdEnd < n - 1 && loud[holdEnd + 1] >= 0.85f * peak) holdEnd++;
        float hold = (holdEnd - top) * step;

        // Trims trailing samples under 5 percent of peak, but never back past the end of the hold.
        int last = n - 1;
        while (last > holdEnd && loud[last] < 0.05f * peak) last--;

        float sustainLevel = 0f, sustainSec = 0f;
        int decayFrom = holdEnd;
        // A sustain is a run after the hold whose samples stay at 75 percent or more of the run's
        // first sample. It counts only if it lasts 0.15 seconds, and then decay starts after it
        // instead of after the hold.
        if (holdEnd + 1 <= last)
        {
            int start = holdEnd + 1;
            float first = loud[start];
            float sum = first;
            int end = start;
            while (end < last && loud[end + 1] >= 0.75f * first)
            {
                end++;
                sum += loud[end];
            }
            float length = (end - start + 1) * step;
            if (length >= 0.15f)
            {
                sustainSec = length;
                sustainLevel = Math.Clamp(sum / (end - start + 1) / peak, 0f, 1f);
                decayFrom = end;
            }
        }
        // Decay runs from the end of the hold or sustain to last, plus a tail of 1.2 seconds per
        // unit of Wet and 0.15 seconds.
        return new Env(build, impact, hold, sustainLevel, sustainSec, Math.Max(0f, (last - decayFrom) * step) + 1.2f * p.Wet + 0.15f);
    }

    /// <summary>
    /// Sets where a track's marks go. A move on the same surface of under 1.5 metres eases toward
    /// the new placement instead of jumping; any other change snaps.
    /// </summary>
    public void Place(int trackId, Placement p)
    {
        Sync();
        if (placed.TryGetValue(trackId, out Placement was) && was.OnSurface && p.OnSurface &&
            was.Surface == p.Surface && Dist(was.Origin, p.Origin) < 1.5f)
        {
            // Exponential easing with a 0.3 second time constant and the step capped at 0.1
            // seconds. At 60 frames per second k is about 0.054, so each call closes about 5
            // percent of the distance.
            float k = 1f - MathF.Exp(-(float)Math.Min(Step(), 0.1) / 0.3f);
            p.Origin = was.Origin + (p.Origin - was.Origin) * k;
            p.Anchor = was.Anchor + (p.Anchor - was.Anchor) * k;
            p.Scale = was.Scale + (p.Scale - was.Scale) * k;
            p.BC = was.BC + (p.BC - was.BC) * k;
        }
        placed[trackId] = p;
    }

    /// <summary>
    /// An unplaced track gets a default Placement whose OnSurface is false, so Map leaves its
    /// points unchanged.
    /// </summary>
    public Placement PlacementOf(int trackId) =>
        placed.TryGetValue(trackId, out Placement p) ? p : default;

    /// <summary>Clamps a point into the placement's bounds, fading it out the further
    /// it had to move.</summary>
    static Vec3 Keep(in Placement pl, Vec3 p, ref float fade)
    {
        // Expresses the point along the box axes BX, BY and BZ and clamps each coordinate to the
        // half extents in BH.
        Vec3 rel = p - pl.BC;
        float x = Vec3.Dot(rel, pl.BX);
        float y = Vec3.Dot(rel, pl.BY);
        float z = Vec3.Dot(rel, pl.BZ);
        float cx = Math.Clamp(x, -pl.BH.x, pl.BH.x);
        float cy = Math.Clamp(y, -pl.BH.y, pl.BH.y);
        float cz = Math.Clamp(z, -pl.BH.z, pl.BH.z);
        // Distance outside is the sum of the amounts clamped on each axis, and fade falls linearly
        // to 0 at 0.15 outside; 0.05 outside gives 1 - 0.05/0.15, about 0.67.
        float outside = MathF.Abs(x - cx) + MathF.Abs(y - cy) + MathF.Abs(z - cz);
        if (outside <= 0f)
        {
            fade = 1f;
            return p;
        }
        fade = Math.Max(0f, 1f - outside / 0.15f);
        return pl.BC + pl.BX * cx + pl.BY * cy + pl.BZ * cz;
    }

    /// <summary>
    /// Adds a polyline to the buffer being built. In Immersive mode it thins the line when Detail
    /// is low and maps it onto the track's surface when the track is placed on one. A trackId below
    /// 0 is never mapped.
    /// </summary>
    void Line(int trackId, ReadOnlySpan<Vec3> p, ReadOnlySpan<Color32> c, float w, float soft)
    {
        if (Vary && Detail < 0.95f && p.Length > 12)
        {
            // At stride 3, 20 points keep indices 0, 3 and so on up to 18, and since 19 is off the
            // stride it is appended, giving 8 points.
            int stride = Detail < 0.5f ? 3 : 2;
            if (thinPts.Length < p.Length)
            {
                thinPts = new Vec3[p.Length];
                thinCols = new Color32[p.Length];
            }
            int count = 0;
            for (int k = 0; k < p.Length; k += stride)
            {
                thinPts[count] = p[k];
                thinCols[count] = c[k];
                count++;
            }
            // The end point is always kept so a thinned line still reaches where it did.
            if ((p.Length - 1) % stride != 0)
            {
                thinPts[count] = p[p.Length - 1];
                thinCols[count] = c[c.Length - 1];
                count++;
            }
            p = thinPts.AsSpan(0, count);
            c = thinCols.AsSpan(0, count);
        }

        if (trackId < 0 || !Vary || !placed.TryGetValue(trackId, out Placement pl) || !pl.OnSurface)
        {
            building.Add(p, c, w, soft);
            return;
        }

        if (mapPts.Length < p.Length)
        {
            mapPts = new Vec3[p.Length];
            mapCols = new Color32[p.Length];
        }

        // Unbounded placements map every point and scale the width with the placement, never below
        // 0.4 of it.
        if (!pl.Bounded)
        {
            for (int k = 0; k < p.Length; k++)
                mapPts[k] = pl.Map(p[k]);
            building.Add(mapPts.AsSpan(0, p.Length), c, w * Math.Max(pl.Scale, 0.4f), soft);
            return;
        }

        // Bounded placements also clamp each point into the box and scale its alpha by how far it
        // was pulled in, so marks fade out at the box walls.
        for (int k = 0; k < p.Length; k++)
        {
            float fade = 1f;
            mapPts[k] = Keep(in pl, pl.Map(p[k]), ref fade);
            mapCols[k] = fade >= 1f ? c[k] : new Color32(c[k].r, c[k].g, c[k].b, (byte)(c[k].a * fade));
        }
        building.Add(mapPts.AsSpan(0, p.Length), mapCols.AsSpan(0, p.Length), w * Math.Max(pl.Scale, 0.4f), soft);
    }

    /// <summary>
    /// Segment form of Line, with the same routing but no thinning. It takes the weaker fade of the
    /// two ends and drops the segment when either end is 0.15 or more outside the box.
    /// </summary>
    void Line(int trackId, Vec3 a, Vec3 b, Color32 c, float w, float soft)
    {
        if (trackId < 0 || !Vary || !placed.TryGetValue(trackId, out Placement pl) || !pl.OnSurface)
        {
            building.Add(a, b, c, w, soft);
            return;
        }
        if (!pl.Bounded)
        {
            building.Add(pl.Map(a), pl.Map(b), c, w * Math.Max(pl.Scale, 0.4f), soft);
            return;
        }
        float fadeA = 1f;
        float fadeB = 1f;
        Vec3 ka = Keep(in pl, pl.Map(a), ref fadeA);
        Vec3 kb = Keep(in pl, pl.Map(b), ref fadeB);
        float fade = Math.Min(fadeA, fadeB);
        if (fade > 0f)
            building.Add(ka, kb, new Color32(c.r, c.g, c.b, (byte)(c.a * fade)), w * Math.Max(pl.Scale, 0.4f), soft);
    }

    /// <summary>
    /// Hashes the sound's brightness, duration and noise with the track id into one of four
    /// variants, so the same track and sound always pick the same variant.
    /// </summary>
    static int VariantOf(int trackId, Profile p) =>
        (int)(Hash((uint)(p.Bright * 1000f) ^ (uint)(p.DurationSec * 1000.0) << 10 ^ (uint)(p.Noise * 1000f) << 20 ^ (uint)trackId * 2654435761u) % 4u);

    /// <summary>
    /// Blocks until any running build finishes, then logs a stored worker exception. Callers run it
    /// before touching state the worker reads.
    /// </summary>
    void Sync()
    {
        if (worker == null) return;
        done.Wait();
        if (workerError != null)
        {
            Exception error = workerError;
            workerError = null;
            Log.Err($"Enhance worker: {error}");
        }
    }

    /// <summary>
    /// Hands one build to the worker, creating the worker on first use. done is reset before go is
    /// set, so a Sync that follows always waits for this build.
    /// </summary>
    void Kick(double now, float dt)
    {
        if (worker == null)
        {
            worker = new Thread(() =>
            {
                while (true)
                {
                    go.WaitOne();
                    try
                    {
                        BuildAt(jobNow, jobDt);
                    }
                    catch (Exception e)
                    {
                        // A failed build is discarded and its error kept for Sync; done is still
                        // set, so the main thread is not left waiting.
                        workerError = e;
                        building.Discard();
                    }
                    done.Set();
                }
            })
            { IsBackground = true, Name = "Visuals" };
            worker.Start();
        }
        jobNow = now;
        jobDt = dt;
        done.Reset();
        go.Set();
    }

    public Style? StyleOf(int trackId) =>
        tracks.TryGetValue(trackId, out TrackVis vis) ? vis.Arr.Style : null;

    /// <summary>
    /// Stops every shape and ring and forgets tracks, repeats and placements, while cached profiles
    /// and envelopes stay. Resetting lastHeard keeps the next Update from firing notes across the
    /// jump.
    /// </summary>
    public void Clear()
    {
        Sync();
        foreach (Shape s in shapes) s.Active = false;
        foreach (Ring r in rings) r.Active = false;
        tracks.Clear();
        repeats.Clear();
        placed.Clear();
        lastHeard = double.NaN;
    }

    /// <summary>
    /// Fires the notes whose starts fall between the previous and the current play position and
    /// returns them. Sources are refreshed even when nothing fires, so lingering orbits and trails
    /// follow moved tracks.
    /// </summary>
    public IReadOnlyList<Fired> Update(MusicSession s, double heard, bool playing, Func<int, Vec3> sourceOf)
    {
        Sync();
        fired.Clear();
        for (int k = 0; k < s.Song.Tracks.Count; k++)
            if (tracks.TryGetValue(s.Song.Tracks[k].Id, out TrackVis vis))
                vis.SetSource(sourceOf(k));

        if (Mode == Level.Off)
        {
            lastHeard = heard;
            return fired;
        }

        // Only forward steps of under one second fire notes, so a pause, a seek or a jump back
        // produces no burst. The position is still recorded, so the step after a jump starts from
        // the new place.
        bool advancing = playing && !double.IsNaN(lastHeard) && heard > lastHeard && heard - lastHeard < 1.0;
        double from = lastHeard;
        lastHeard = heard;
        if (!advancing) return fired;

        var list = s.Song.Tracks;
        beatsPerBar = s.Song.BeatsPerBar;
        for (int k = 0; k < list.Count; k++)
        {
            Track t = list[k];
            // Click tracks, tracks without a sound, silent tracks and empty or zero-length tracks
            // draw nothing.
            if (t.IsClick || t.Sound == null || s.IsSilent(t) || t.Notes.Count == 0 || t.LengthBeats(s.Song.BeatsPerBar) <= 0)
                continue;
            // Both ends of the window move by the same tiny amount, so consecutive windows still
            // meet exactly.
            s.NotesStarting(t, from + 1e-9, heard + 1e-9, starting);
            foreach (Note n in starting)
            {
                fired.Add(new Fired(k, n.Midi, n.Velocity));
                // Fired carries the track's index in the song list, while NoteOn keys its state by
                // the track's Id.
                NoteOn(t, n.Midi, n.Velocity, sourceOf(k), s.Song.Bpm);
            }
        }
        return fired;
    }

    /// <summary>
    /// Draws a single note struck outside playback, handled like a note found by Update.
    /// </summary>
    public void Strike(int trackIndex, Track t, int midi, float velocity, Vec3 source, double bpm)
    {
        if (Mode == Level.Off || t.Sound == null) return;
        Sync();
        NoteOn(t, midi, velocity, source, bpm);
    }

    /// <summary>
    /// Draws a short flat ring just above a pad. A and B span the horizontal plane, TrackId -1
    /// keeps it off any surface mapping, and it lasts 0.25 seconds.
    /// </summary>
    public void PadRing(Vec3 top, float radius, Color32 col)
    {
        if (Mode == Level.Off) return;
        Sync();
        Ring ring = NewRing();
        ring.TrackId = -1;
        ring.Shards = 0;
        ring.Centre = top + new Vec3(0f, 0.004f, 0f);
        ring.A = new Vec3(1f, 0f, 0f);
        ring.B = new Vec3(0f, 0f, 1f);
        ring.R0 = radius + 0.005f;
        ring.R1 = radius + 0.022f;
        ring.Thick = 0.008f;
        ring.Soft = 1f;
        ring.Dur = 0.25;
        // Scale sets the alpha rather than multiplying it, and DrawRing multiplies by that alpha,
        // so this ring starts at 45 or 30 percent strength.
        ring.Col = Scale(col, Full ? 0.45f : 0.3f);
    }

    /// <summary>
    /// Builds a frame facing the world origin from c. n points from c toward the origin with its
    /// vertical part cut to 30 percent, x is horizontal, and y is perpendicular to both.
    /// </summary>
    static void Facing(Vec3 c, out Vec3 x, out Vec3 y, out Vec3 n)
    {
        n = Norm(new Vec3(-c.x, -c.y * 0.3f, -c.z));
        x = Norm(Vec3.Cross(new Vec3(0f, 1f, 0f), n));
        y = Vec3.Cross(n, x);
    }

    /// <summary>
    /// Maps MIDI 36 to 0.25 and MIDI 84 to 1.45, clamped between them; MIDI 60 gives 0.25 + 0.5 *
    /// 1.2 = 0.85.
    /// </summary>
    static float PitchHeight(int midi) =>
        0.25f + Math.Clamp((midi - 36) / 48f, 0f, 1f) * 1.2f;

    /// <summary>
    /// Returns the track's state and reanalyses its arrangement only when its notes, length or
    /// sound change.
    /// </summary>
    TrackVis VisOf(Track t, Profile p, double bpm)
    {
        if (!tracks.TryGetValue(t.Id, out TrackVis vis))
            tracks[t.Id] = vis = new TrackVis { Id = t.Id, Cache = new LineCache(t.Id * 3 + 1) };

        // A weighted sum of beats and pitches that changes when notes move or change pitch.
        double sum = 0;
        foreach (Note n in t.Notes)
            sum += n.Beat * 7.0 + n.Midi;

        int count = t.Notes.Count;
        double length = t.LengthBeats(beatsPerBar);
        Sound sound = t.Sound;
        // Analysis reruns only when the note count, a beat/pitch checksum, the loop length or the
        // Sound reference change.
        if (count != vis.Key.Item1 || sum != vis.Key.Item2 || length != vis.Key.Item3 || !ReferenceEquals(sound, vis.Key.Item4))
        {
            vis.Key = (count, sum, length, sound);
            vis.Arr = Analyse(t.Notes, length, p, bpm);
            vis.Variant = VariantOf(t.Id, p);
        }
        // The profile is refreshed on every note, even when analysis is skipped.
        vis.P = p;
        return vis;
    }

    /// <summary>
    /// Routes a note: percussive sounds make rings, Orbit and Trail tracks update their ongoing
    /// state, and Burst and Bloom tracks get a new Shape.
    /// </summary>
    void NoteOn(Track t, int midi, float velocity, Vec3 src, double bpm)
    {
        Profile p = ProfileOf(t.Sound);
        double now = Now();
        bool lively = Full;
        var (side, away) = VisualPlaces.Axes(src);
        int id = t.Id;
        // Pitch as 0 to 1 over MIDI 36 to 84.
        float pitch = Math.Clamp((midi - 36) / 48f, 0f, 1f);

        if (p.Percussive)
        {
            // A track gets at most one ring per 0.2 seconds, and faster hits are dropped before
            // they touch the repeat count.
            foreach (Ring r in rings)
                if (r.Active && r.TrackId == id && now - r.Start < 0.2)
                    return;

            Ring ring = NewRing();
            ring.TrackId = id;
            ring.Seed = rng.Next();
            int rep = Repeat(id, midi);
            float angle = rep * Golden;
            // Ring height runs from 0.1 to 1.0 above the source, rising with brightness and pitch.
            float height = 0.1f + 0.9f * p.Bright * (0.5f + 0.5f * pitch);
            ring.Centre = src + side * ((float)(rng.NextDouble() * 2.0 - 1.0) * 0.15f) + new Vec3(0f, height, 0f);
            // In Immersive the random side offset gives way to a golden-angle sweep and a hashed
            // height change, and the ring is tilted and rotated by amounts taken from the repeat
            // count.
            if (rep >= 0)
                ring.Centre = src + side * (0.18f * MathF.Sin(angle)) + new Vec3(0f, height * (0.85f + 0.3f * Hash01((uint)(rep * 7919))), 0f);
            Facing(ring.Centre, out ring.A, out ring.B, out Vec3 normal);
            if (rep >= 0)
            {
                float tiltB = 0.5f * MathF.Sin(angle * 1.3f);
                float tiltA = 0.5f * MathF.Cos(angle * 0.7f);
                ring.A = Norm(ring.A * MathF.Cos(tiltA) + normal * MathF.Sin(tiltA));
                ring.B = Norm(ring.B * MathF.Cos(tiltB) + normal * MathF.Sin(tiltB));
                ring.Rot = angle;
            }

            // Scales the final radius: larger for loud and darker sounds, 70 percent in Subtle. In
            // Lively at velocity 1 and brightness 0.5, reach is 1 * 1 * 0.85 = 0.85.
            float reach = (lively ? 1f : 0.7f) * (0.6f + 0.4f * velocity) * (0.5f + 0.7f * (1f - p.Bright));
            // Noisy sounds burst into 8 to 18 radial shards; the others draw a soft expanding
            // ring.
            if (p.Noise > 0.3f)
            {
                ring.Shards = (int)(8f + 10f * p.Bright);
                ring.R0 = 0.03f;
                ring.R1 = 0.45f * reach;
                ring.Thick = 0.024f - 0.008f * p.Bright;
                ring.Soft = 0.6f;
                ring.Dur = 0.35 + 0.4 * Math.Min(1.0, p.DurationSec);
                if (rep >= 0)
                {
                    ring.Shards += rep % 3 * 3;
                    ring.R1 *= 0.8f + 0.4f * Hash01((uint)(rep * 104729));
                    // In Immersive the duration follows the envelope's decay instead, clamped to
                    // 0.25 to 1.2 seconds.
                    ring.Dur = Math.Clamp(EnvOf(p).DecaySec * 1.1, 0.25, 1.2);
                }
            }
            else
            {
                ring.Shards = 0;
                ring.R0 = 0.05f;
                ring.R1 = 0.7f * reach;
                ring.Thick = (lively ? 0.08f : 0.05f) * (0.6f + 0.6f * (1f - p.Bright));
                ring.Soft = 1f;
                ring.Dur = 0.6 + 0.4 * Math.Min(1.0, p.DurationSec * 2.0);
                if (rep >= 0)
                {
                    ring.Sides = RingSides[rep % RingSides.Length];
                    if (rep % 2 == 1) ring.R1 *= 0.82f;
                    ring.Dur = Math.Clamp(EnvOf(p).DecaySec * 1.6, 0.35, 1.4);
                }
            }
            ring.Col = p.Main;

            // Low, non-noisy hits in Lively or Immersive also send a wide flat ring across the
            // floor below the source.
            if (midi < 48 && p.Noise <= 0.3f && lively)
            {
                Ring floor = NewRing();
                floor.TrackId = -1;
                floor.Shards = 0;
                floor.Centre = new Vec3(src.x, src.y - 0.15f, src.z);
                floor.A = new Vec3(1f, 0f, 0f);
                floor.B = new Vec3(0f, 0f, 1f);
                floor.R0 = 0.2f;
                floor.R1 = 1.8f;
                floor.Thick = 0.06f;
                floor.Soft = 1f;
                floor.Dur = 0.7;
                floor.Col = Scale(p.Main, 0.3f);
                if (rep >= 0)
                {
                    // Only the varied floor ring takes the track id, so only it is mapped with the
                    // track's placement.
                    floor.TrackId = id;
                    floor.Sides = RingSides[(rep + 2) % RingSides.Length];
                    floor.Rot = angle;
                    floor.Centre += new Vec3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 0.25f;
                }
            }
            return;
        }

        // Everything below handles non-percussive sounds.
        TrackVis vis = VisOf(t, p, bpm);
        vis.SetSource(src);
        vis.LastNote = now;

        switch (vis.Arr.Style)
        {
            case Style.Orbit:
            {
                // The orbit's target height follows pitch; its centre is set directly on the first
                // note and eased toward later targets in DrawOrbit.
                vis.OTargetY = src.y + PitchHeight(midi) * 0.8f;
                if (!vis.OSet)
                {
                    Vec3 home = src + away * 0.2f;
                    vis.OCentre = new Vec3(home.x, vis.OTargetY, home.z);
                    vis.OSet = true;
                }
                // One lap of a pulse takes 2.2 median gaps, clamped to 0.45 to 2.5 seconds; a 0.5
                // second gap gives 1.1 seconds.
                float period = Math.Clamp(vis.Arr.GapSec * 2.2f, 0.45f, 2.5f);
                int rep = Repeat(id, midi);
                float from = 0f;
                float dir = 1f;
                if (rep >= 0)
                {
                    // The starting point along the loop steps by the golden angle as a fraction of
                    // a turn, and the direction reverses every four repeats.
                    from = rep * Golden / MathF.Tau;
                    from -= MathF.Floor(from);
                    dir = rep / 4 % 2 == 0 ? 1 : -1;
                    vis.OTiltTarget = 0.45f + 0.3f * MathF.Sin(rep * Golden);
                    Env env = EnvOf(p);
                    period *= Math.Clamp(1.25f - 0.5f * env.Impact + 0.5f * env.Hold, 0.6f, 1.6f);
                }
                vis.Pulses.Add((now, period, velocity, from, dir));
                // Only the latest 8 pulses are kept.
                if (vis.Pulses.Count > 8) vis.Pulses.RemoveAt(0);
                vis.ORadius = (lively ? 1f : 0.8f) * (0.24f + 0.2f * (1f - p.Bright)) * (0.7f + 0.3f * velocity);
                return;
            }
            case Style.Trail:
            {
                // Pen height places the pitch within the track's range over 1.1 metres, above a
                // base 0.3 over the source, and a range under 2 semitones counts as 2. With a
                // range of 60 to 64, MIDI 62 gives 0.3 + 0.5 * 1.1 = 0.85.
                float range = Math.Max(2, vis.Arr.High - vis.Arr.Low);
                vis.PenTargetY = src.y + 0.3f + (midi - vis.Arr.Low) / range * 1.1f;
                if (!vis.PenSet)
                {
                    vis.PenY = vis.PenTargetY;
                    vis.PenSet = true;
                }
                vis.NoteP = p;
                vis.NoteStart = now;
                vis.NoteVel = velocity;
                int rep = Repeat(id, midi);
                if (rep >= 0)
                {
                    // In Immersive a repeated pitch starts a small loop flourish, which DrawTrail
                    // draws.
                    if (midi == vis.LastMidi)
                    {
                        vis.LoopAt = now;
                        vis.LoopPhase = rep * Golden;
                        vis.LoopDir = rep % 2 == 0 ? 1 : -1;
                    }
                    Env env = EnvOf(p);
                    // Trail length follows the envelope at 2.5 times hold, sustain and decay
                    // together, clamped to 1.2 to 4.5 seconds.
                    vis.TrailLife = Math.Clamp((env.Hold + env.SustainSec + env.DecaySec) * 2.5f, 1.2f, 4.5f);
                }
                vis.LastMidi = midi;
                return;
            }
        }

        NewShape(vis.Arr.Style, t.Id, p, midi, velocity, src, side, away, lively, now);
    }

    /// <summary>
    /// Starts or reuses a Burst or Bloom shape. Only the first max slots are searched, so Subtle
    /// never touches slots past 12.
    /// </summary>
    void NewShape(Style kind, int trackId, Profile p, int midi, float velocity, Vec3 src, Vec3 side, Vec3 away, bool lively, double now)
    {
        int max = lively ? MaxCoilsLively : MaxCoilsSubtle;
        int perTrack = lively ? PerTrackLively : PerTrackSubtle;
        int mine = 0;
        Shape newest = null;
        Shape oldest = null;
        for (int k = 0; k < max; k++)
        {
            Shape s = shapes[k];
            if (!s.Active || s.TrackId != trackId) continue;
            mine++;
            if (newest == null || s.Start > newest.Start) newest = s;
            if (oldest == null || s.Start < oldest.Start) oldest = s;
        }

        int rep = Repeat(trackId, midi);
        // The same pitch again on this track within the minimum gap flares the newest shape
        // instead. Repeat runs before this test, so a flare still advances the repeat count.
        if (newest != null && newest.Midi == midi && now - newest.Start < (lively ? MinGapLively : MinGapSubtle))
        {
            newest.Flare = 1f;
            if (rep >= 0) newest.Spin += rep % 2 == 0 ? 1.4f : -1.4f;
            return;
        }

        Shape shape;
        // A track at its per-track limit recycles its own oldest shape; otherwise the first free
        // slot is used, or the oldest shape of any track when all are busy.
        if (mine >= perTrack && oldest != null)
        {
            shape = oldest;
        }
        else
        {
            shape = shapes[0];
            for (int k = 0; k < max; k++)
            {
                if (!shapes[k].Active)
                {
                    shape = shapes[k];
                    break;
                }
                if (shapes[k].Start < shape.Start) shape = shapes[k];
            }
        }

        shape.Active = true;
        shape.Kind = kind;
        shape.TrackId = trackId;
        shape.Midi = midi;
        shape.P = p;
        shape.Seed = rng.Next();
        shape.Flare = 0f;
        shape.Start = now;
        // Start height follows pitch, higher for blooms, with a random sideways offset of up to 15
        // cm.
        shape.Origin = src + side * ((float)(rng.NextDouble() * 2.0 - 1.0) * 0.15f) + new Vec3(0f, PitchHeight(midi) * (kind == Style.Bloom ? 0.9f : 0.7f), 0f);
        Facing(shape.Origin, out shape.X, out shape.Y, out shape.N);
        shape.Phase = (float)(rng.NextDouble() * Math.PI * 2.0);
        shape.Spin = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.6f;
        shape.Strength = (lively ? 1f : 0.7f) * (0.55f + 0.45f * velocity);
        float wet = 1f + 1.5f * p.Wet;
        if (kind == Style.Bloom)
        {
            // Bloom size grows with sound length up to 3 seconds and with velocity; Lively at
            // velocity 1 with a 3 second sound gives 0.85.
            shape.Size = (lively ? 1f : 0.8f) * (0.5f + 0.35f * (float)Math.Min(1.0, p.DurationSec / 3.0)) * (0.7f + 0.3f * velocity);
            shape.DrawSec = Math.Clamp(p.DurationSec, 0.5, 4.0);
            shape.Velocity = new Vec3(0f, 0.05f, 0f) + away * 0.03f;
            shape.Life = (lively ? LifeLively : LifeSubtle) * wet;
        }
        else
        {
            // Bursts are small and larger for darker sounds; Lively at brightness 0.5 and velocity
            // 1 gives 0.05 + 0.035 = 0.085.
            shape.Size = (lively ? 1f : 0.8f) * (0.05f + 0.07f * (1f - p.Bright)) * (0.7f + 0.3f * velocity);
            shape.DrawSec = Math.Clamp(p.DurationSec * 0.6, 0.08, 0.4);
            float heading = (float)(rng.NextDouble() * Math.PI * 2.0);
            // Bursts drift upward with a random sideways heading and a slight move away.
            shape.Velocity = side * (0.06f * MathF.Cos(heading)) + new Vec3(0f, 0.12f + 0.05f * (float)rng.NextDouble(), 0f) + away * 0.04f;
            shape.Life = (lively ? LifeLively : LifeSubtle) * 0.8f * wet;
        }
        shape.Dir = 1f;
        shape.Variant = 0;
        // -1 marks no hold phase; DrawBloom and DrawBurst test HoldFrom >= 0.
        shape.HoldFrom = shape.HoldTo = -1f;

        // The rest runs only in Immersive, replacing random placement with variation by repeat and
        // timing from the envelope.
        if (rep < 0) return;

        int variant = tracks.TryGetValue(trackId, out TrackVis vis) ? vis.Variant : 0;
        float angle = rep * Golden;
        // Blooms change variant every second repeat, bursts on each repeat.
        shape.Variant = kind == Style.Bloom ? (variant + rep / 2) % 4 : (variant + rep) % 4;
        shape.Origin = src + side * (0.18f * MathF.Sin(angle)) + new Vec3(0f, PitchHeight(midi) * (kind == Style.Bloom ? 0.9f : 0.7f), 0f);
        Facing(shape.Origin, out shape.X, out shape.Y, out shape.N);
        shape.Phase = angle + (float)(rng.NextDouble() - 0.5) * 0.3f;
        shape.Spin = (rep % 2 == 0 ? 1 : -1) * (0.25f + 0.35f * (float)rng.NextDouble());
        if (kind == Style.Bloom)
        {
            // Rotates the bloom's X and Y about its normal by up to 0.45 radians.
            float tilt = 0.45f * MathF.Sin(angle);
            Vec3 x = shape.X * MathF.Cos(tilt) + shape.Y * MathF.Sin(tilt);
            shape.Y = shape.Y * MathF.Cos(tilt) - shape.X * MathF.Sin(tilt);
            shape.X = x;
            shape.Dir = rep % 3 == 2 ? -1 : 1;
        }
        else
        {
            shape.Dir = rep / 2 % 2 == 0 ? 1 : -1;
        }

        Env env = EnvOf(p);
        // The hold window, in seconds after the start, during which the shape stays bright and
        // stops drifting.
        shape.HoldFrom = env.Build;
        shape.HoldTo = env.Build + env.Hold;
        if (kind == Style.Bloom)
        {
            shape.DrawSec = Math.Clamp(env.Build + env.Hold + env.SustainSec, 0.3, 4.0);
            shape.Life = (env.DecaySec * 1.5f + 0.5f) * (lively ? 1f : 0.7f);
            shape.Size *= 0.85f + 0.3f * Math.Max(env.SustainLevel, env.Hold > 0.2f ? 1f : 0.5f);
            return;
        }
        // Sharp attacks draw quickly and then move and grow more, while soft or held sounds draw
        // more slowly.
        shape.DrawSec = Math.Clamp(0.06 + 0.3 * (1f - env.Impact) + 0.5 * env.Hold, 0.06, 0.6);
        shape.Velocity *= 0.6f + 0.8f * env.Impact;
        shape.Size *= 0.8f + 0.45f * env.Impact;
        shape.Life = (env.DecaySec * 1.4f + 0.4f) * (lively ? 1f : 0.7f);
    }

    /// <summary>
    /// Takes the first inactive ring, or else the oldest active one, and resets its start, sides
    /// and rotation; the caller sets everything else.
    /// </summary>
    Ring NewRing()
    {
        Ring ring = null;
        foreach (Ring r in rings)
        {
            if (!r.Active)
            {
                ring = r;
                break;
            }
            if (ring == null || r.Start < ring.Start) ring = r;
        }
        ring.Active = true;
        ring.Start = Now();
        ring.Sides = 0;
        ring.Rot = 0f;
        return ring;
    }

    /// <summary>
    /// Cached by Sound reference; the table is emptied once it holds more than 64 entries.
    /// </summary>
    public Profile ProfileOf(Sound sound)
    {
        if (profiles.TryGetValue(sound, out Profile p)) return p;
        if (profiles.Count > 64) profiles.Clear();
        return profiles[sound] = BuildProfile(sound);
    }

    /// <summary>
    /// Reduces a Sound to a Profile: its duration, whether it is percussive, 48-sample loudness,
    /// pitch and colour curves, and averaged brightness, noise, wetness and modulation.
    /// </summary>
    public static Profile BuildProfile(Sound sound)
    {
        var p = new Profile();
        // The main layer is the one with the loudest single point.
        var main = sound.Layers
            .Where(l => l.Points.Count > 0)
            .OrderByDescending(l => l.Points.Max(q => q.LoudnessDb))
            .FirstOrDefault();
        // The profile runs from the note start to the latest layer point or hit end, capped by the
        // sound's own duration when that is positive, then clamped to 0.08 to 4 seconds.
        double start = SoundBank.NoteStart(sound);
        double end = 0;
        foreach (var layer in sound.Layers)
            if (layer.Points.Count > 0)
                end = Math.Max(end, layer.Points[layer.Points.Count - 1].Time);
        foreach (var hit in sound.Hits)
            end = Math.Max(end, hit.EndSec);
        if (sound.DurationSec > 0) end = Math.Min(end, sound.DurationSec);

        p.DurationSec = Math.Clamp(end - start, 0.08, 4.0);
        // Sounds with no layer that has points, or shorter than 0.22 seconds, are percussive.
        p.Percussive = main == null || p.DurationSec < 0.22;

        if (main == null)
        {
            double weight = 0, brightSum = 0, noiseSum = 0;
            foreach (var hit in sound.Hits)
            {
                // Hits are weighted by linear amplitude from decibels, so 0 dB weighs 1 and -20 dB
                // weighs 0.1.
                double amp = Math.Pow(10.0, hit.LoudnessDb / 20.0);
                brightSum += hit.Brightness * amp;
                noiseSum += (1.0 - hit.Thump) * amp;
                weight += amp;
            }
            p.Bright = weight > 0 ? (float)(brightSum / weight) : 0.5f;
            p.Noise = weight > 0 ? (float)(noiseSum / weight) : 0.5f;
            var hitColour = ColourMap.For(p.Bright, 0.75, 1.0);
            p.Main = new Color32((byte)(hitColour.r * 255f), (byte)(hitColour.g * 255f), (byte)(hitColour.b * 255f), 255);
            // Hit-only sounds get a fixed exponential decay from 1 to about 0.018 and one flat
            // colour.
            for (int k = 0; k < ProfilePoints; k++)
            {
                p.Loud[k] = MathF.Exp(-4f * k / (ProfilePoints - 1));
                p.Col[k] = p.Main;
            }
            return p;
        }

        var points = main.Points;
        double loudest = points.Max(q => q.LoudnessDb);
        double basePitch = points[0].PitchCents;
        double hueSum = 0, satSum = 0, weightSum = 0, valueSum = 0, vibSum = 0, tremSum = 0, rateSum = 0;
        for (int k = 0; k < ProfilePoints; k++)
        {
            // Each of the 48 samples reads the main layer at an even time across the profile. It
            // interpolates between the two points around that time and holds the end values
            // outside the layer's span.
            double time = start + p.DurationSec * k / (ProfilePoints - 1);
            Point from, to;
            double u;
            if (time <= points[0].Time)
            {
                from = to = points[0];
                u = 0;
            }
            else if (time >= points[points.Count - 1].Time)
            {
                from = to = points[points.Count - 1];
                u = 0;
            }
            else
            {
                int next = 1;
                while (next < points.Count - 1 && points[next].Time < time) next++;
                from = points[next - 1];
                to = points[next];
                double span = to.Time - from.Time;
                u = span > 0 ? (time - from.Time) / span : 0;
            }

            double loud = from.LoudnessDb + (to.LoudnessDb - from.LoudnessDb) * u;
            double cents = from.PitchCents + (to.PitchCents - from.PitchCents) * u;
            double hue = from.Hue + (to.Hue - from.Hue) * u;
            double sat = from.Saturation + (to.Saturation - from.Saturation) * u;
            double value = from.Value + (to.Value - from.Value) * u;

            // Loudness maps to 0 to 1 over the 36 dB below the loudest point, so 12 dB down gives
            // 1 - 12/36, about 0.67. Samples outside the layer's time span are cut to 40 percent.
            float level = (float)Math.Clamp(1.0 + (loud - loudest) / 36.0, 0.0, 1.0);
            if (time < points[0].Time || time > points[points.Count - 1].Time) level *= 0.4f;
            p.Loud[k] = level;
            // Pitch is stored in cents relative to the layer's first point, with non-finite values
            // replaced by 0.
            p.Cents[k] = double.IsFinite(cents - basePitch) ? (float)(cents - basePitch) : 0f;
            var pointColour = ColourMap.For(hue, sat, 1.0);
            p.Col[k] = new Color32((byte)(pointColour.r * 255f), (byte)(pointColour.g * 255f), (byte)(pointColour.b * 255f), 255);

            hueSum += hue * level;
            satSum += sat * level;
            weightSum += level;
            valueSum += value * level;
            // Modulation values come from the earlier bracketing point, without interpolation.
            vibSum += from.Modulation.VibratoCents * level;
            tremSum += from.Modulation.TremoloDb * level;
            rateSum += from.Modulation.RateHz * level;
        }

        // Bright is the loudness-weighted mean of hue, Noise is one minus the mean saturation, and
        // Wet is one minus the mean value; with no weight they stay at 0.5, 0 and 0.
        p.Bright = weightSum > 0 ? (float)Math.Clamp(hueSum / weightSum, 0.0, 1.0) : 0.5f;
        p.Noise = weightSum > 0 ? (float)Math.Clamp(1.0 - satSum / weightSum, 0.0, 1.0) : 0f;
        if (weightSum > 0)
        {
            p.Wet = (float)Math.Clamp(1.0 - valueSum / weightSum, 0.0, 1.0);
            p.VibratoCents = (float)(vibSum / weightSum);
            p.TremoloDb = (float)(tremSum / weightSum);
            p.ModRateHz = (float)(rateSum / weightSum);
        }
        var mainColour = ColourMap.For(p.Bright, 0.8, 1.0);
        p.Main = new Color32((byte)(mainColour.r * 255f), (byte)(mainColour.g * 255f), (byte)(mainColour.b * 255f), 255);
        return p;
    }

    /// <summary>
    /// Draws this frame's visuals. Inline mode builds into the shown buffer and draws it. Threaded
    /// mode draws the buffer the worker just finished, which was built for the time predicted for
    /// this frame, and hands the other buffer to the worker for the next frame.
    /// </summary>
    public void Draw()
    {
        if (Mode == Level.Off)
        {
            Sync();
            // With Mode Off nothing is drawn, and a separate, half-built buffer is thrown away.
            if (building != shown) building.Discard();
            LastPoints = 0;
            return;
        }
        if (!Threaded)
        {
            Build();
            shown.Draw();
            return;
        }
        Sync();
        // After an inline Build both names refer to one buffer, so the other buffer becomes the
        // build target before swapping.
        if (building == shown)
            building = shown == buffers[0] ? buffers[1] : buffers[0];
        (shown, building) = (building, shown);
        // Carries the drawn buffer's intensity over to the one being refilled.
        building.Intensity = shown.Intensity;
        // The worker builds for the next frame's time, Now plus this step, with the step capped at
        // 0.1 seconds.
        Kick(Now() + Step(), (float)Math.Min(Step(), 0.1));
        shown.Draw();
    }

    /// <summary>
    /// Builds synchronously into the shown buffer, after waiting out any worker build.
    /// </summary>
    public void Build()
    {
        Sync();
        building = shown;
        BuildAt(Now(), (float)Math.Min(Step(), 0.1));
    }

    /// <summary>
    /// Fills the building buffer from tracks, then shapes, then rings. Each item either replays its
    /// last captured lines or, when its LineCache says it is due at the update rate, redraws and
    /// captures the new lines. It may run on the worker thread.
    /// </summary>
    void BuildAt(double now, float dt)
    {
        buildClock.Restart();
        SoftLines lines = building;
        float hz = UpdateHz;
        bool lively = Full;

        foreach (TrackVis vis in tracks.Values)
        {
            if (vis.P == null) continue;
            // How long a track keeps sounding after its last note: 2.5 seconds for orbits and 1.5
            // for others, stretched up to 2.5 times for wet sounds.
            float linger = (vis.Arr.Style == Style.Orbit ? 2.5f : 1.5f) * (1f + 1.5f * vis.P.Wet);
            bool sounding = now - vis.LastNote < linger;
            // Alive rises to 1 over 0.3 seconds while sounding and falls to 0 over the linger
            // time. An orbit with Wet 0.4 lingers 4 seconds, so a 1/30 second step lowers Alive by
            // 1/120.
            vis.Alive = Math.Clamp(vis.Alive + (sounding ? dt / 0.3f : -dt / linger), 0f, 1f);
            bool trail = vis.Arr.Style == Style.Trail;
            bool orbit = vis.Arr.Style == Style.Orbit && vis.Alive > 0f;
            // Burst and Bloom tracks draw only through their shapes, and a fully faded orbit draws
            // nothing, so their caches are reset.
            if (!trail && !orbit)
            {
                vis.Cache.Reset();
                continue;
            }
            double last = vis.Cache.T;
            bool fresh = !vis.Cache.Valid;
            if (!vis.Cache.Due(now, hz, (int)vis.Arr.Style))
            {
                lines.Replay(vis.Cache, now);
                continue;
            }
            // The step is the time since this item last drew, capped at 0.1 seconds, or the frame
            // step when its cache holds nothing yet.
            float step = fresh ? dt : (float)Math.Clamp(now - last, 0.0, 0.1);
            // The marks bracket the lines this item adds, so Capture can store them for replay.
            int mark = lines.Mark;
            int lineMark = lines.LineMark;
            if (trail) DrawTrail(vis, now, step, lively);
            else DrawOrbit(vis, now, step, lively);
            lines.Capture(vis.Cache, mark, lineMark, now);
        }

        foreach (Shape s in shapes)
        {
            if (!s.Active) continue;
            double last = s.Cache.T;
            bool fresh = !s.Cache.Valid;
            if (!s.Cache.Due(now, hz, s.Start))
            {
                lines.Replay(s.Cache, now);
                continue;
            }
            float step = fresh ? dt : (float)Math.Clamp(now - last, 0.0, 0.1);
            int mark = lines.Mark;
            int lineMark = lines.LineMark;
            if (s.Kind == Style.Bloom) DrawBloom(s, now, step, lively);
            else DrawBurst(s, now, step, lively);
            lines.Capture(s.Cache, mark, lineMark, now);
        }

        foreach (Ring r in rings)
        {
            if (!r.Active) continue;
            // Rings pass no step because DrawRing depends only on age.
            if (!r.Cache.Due(now, hz, r.Start))
            {
                lines.Replay(r.Cache, now);
                continue;
            }
            int mark = lines.Mark;
            int lineMark = lines.LineMark;
            DrawRing(r, now, lively);
            lines.Capture(r.Cache, mark, lineMark, now);
        }

        LastPoints = lines.Points;
        // Immersive adapts Detail: more than 3500 points or any dropped line shrinks it by 10
        // percent down to 0.35, and fewer than 2450 points grows it by 2 percent up to 1. From 1,
        // ten heavy builds in a row bring it to 0.35.
        if (Vary)
        {
            if (LastPoints > DetailTarget || lines.Dropped > 0)
                Detail = Math.Max(0.35f, Detail * 0.9f);
            else if (LastPoints < 2450f)
                Detail = Math.Min(1f, Detail * 1.02f);
        }
        BuildMs = buildClock.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Loudness of a profile at a time in seconds, and zero after the sound ends. Tremolo dips it
    /// by up to 60 percent: TremoloDb 6 gives depth 0.3, so the level swings between the sampled
    /// value and 70 percent of it.
    /// </summary>
    static float Envelope(Profile p, double sec)
    {
        float u = (float)(sec / p.DurationSec);
        if (u > 1f) return 0f;
        float level = Sample(p.Loud, u);
        if (p.TremoloDb > 0.5f && p.ModRateHz > 0f)
            level *= 1f - Math.Min(0.6f, p.TremoloDb / 20f) * (0.5f + 0.5f * MathF.Sin((float)sec * p.ModRateHz * MathF.Tau));
        return level;
    }

    /// <summary>
    /// Keeps a ring buffer of pen positions per track. THead is the next write slot and TCount the
    /// number of live entries before it, so the oldest entry is at THead minus TCount.
    /// </summary>
    void DrawTrail(TrackVis v, double now, float dt, bool lively)
    {
        Profile p = v.NoteP ?? v.P;
        Vec3 src = v.Src;
        // Trail life is 8 median gaps clamped to 1.5 to 4 seconds and stretched for wet sounds, or
        // the length from the envelope in Immersive.
        float life = Math.Clamp(v.Arr.GapSec * 8f, 1.5f, 4f) * (1f + 1.2f * p.Wet) * (lively ? 1f : 0.7f);
        if (Vary && v.TrailLife > 0f) life = v.TrailLife;
        // Drops points older than life from the old end.
        while (v.TCount > 0 && now - v.TTime[(v.THead - v.TCount + TrailCap) % TrailCap] > life)
            v.TCount--;

        if (v.Alive > 0f && v.PenSet)
        {
            // Pen height eases toward its target with a time constant of 0.6 median gaps, kept
            // within 0.08 to 0.4 seconds.
            float follow = 1f - MathF.Exp(-dt / Math.Clamp(v.Arr.GapSec * 0.6f, 0.08f, 0.4f));
            v.PenY += (v.PenTargetY - v.PenY) * follow;
            float t = (float)now;
            float offset = v.Id * 1.3f;
            double age = now - v.NoteStart;
            float env = v.NoteP != null ? Envelope(v.NoteP, age) : 0f;
            float vibrato = p.VibratoCents > 3f && p.ModRateHz > 0f
                ? MathF.Sin(t * p.ModRateHz * MathF.Tau) * Math.Min(0.04f, p.VibratoCents / 2500f) * env
                : 0f;
            Vec3 jitter = p.Noise > 0.05f ? new Vec3(Rand(), Rand(), Rand()) * (0.03f * p.Noise * env) : Vec3.Zero;
            // The pen's ground position wanders around the source on slow sine paths phased by
            // track id, so tracks differ; Immersive variants 1 and 2 use other paths.
            Vec3 ground = new Vec3(src.x, 0f, src.z) + v.Side * (0.8f * MathF.Sin(t * 0.5f + offset)) + v.Away * (0.3f - 0.4f * MathF.Sin(t * 0.37f + offset * 2f));
            if (Vary)
            {
                switch (v.Variant % 3)
                {
                    case 1:
                        ground = new Vec3(src.x, 0f, src.z) + v.Side * (0.7f * MathF.Sin(t * 0.55f + offset)) + v.Away * (0.25f + 0.55f * MathF.Cos(t * 0.55f + offset));
                        break;
                    case 2:
                        ground = new Vec3(src.x, 0f, src.z) + v.Side * (0.8f * MathF.Sin(t * 0.31f + offset)) + v.Away * (0.25f + 0.4f * MathF.Sin(t * 0.62f + offset));
                        break;
                }
            }
            v.Pen = new Vec3(ground.x, v.PenY + vibrato, ground.z) + jitter;

            // loop runs from 0 to 1 over the flourish. Outside that range nothing is added,
            // including before any flourish, when LoopAt is negative infinity and loop is
            // infinite.
            float loop = (float)((now - v.LoopAt) / Math.Clamp(v.Arr.GapSec * 0.8f, 0.15f, 0.5f));
            if (loop >= 0f && loop < 1f)
            {
                float a0 = v.LoopPhase;
                float a1 = a0 + v.LoopDir * MathF.Tau * Smooth(loop);
                // Traces a 6 cm circle in the side-and-up plane, measured from its start angle so
                // the offset begins at zero.
                v.Pen += v.Side * (0.06f * (MathF.Cos(a1) - MathF.Cos(a0))) + new Vec3(0f, 0.06f * (MathF.Sin(a1) - MathF.Sin(a0)), 0f);
            }

            // Brightness follows the current note's envelope and velocity, with a floor of 12
            // percent of Alive so a resting trail still shows.
            float bright = Math.Max(0.12f * v.Alive, env * v.NoteVel) * (lively ? 1f : 0.7f);
            Color32 col = v.NoteP != null ? Sample(v.NoteP.Col, (float)Math.Clamp(age / v.NoteP.DurationSec, 0.0, 1.0)) : p.Main;
            int last = (v.THead - 1 + TrailCap) % TrailCap;
            // A point is added only after the pen has moved more than 1 cm or 50 ms have passed,
            // which keeps the buffer from filling with duplicates.
            if (v.TCount == 0 || Dist(v.TPos[last], v.Pen) > 0.01f || now - v.TTime[last] > 0.05)
            {
                v.TPos[v.THead] = v.Pen;
                v.TTime[v.THead] = now;
                v.TCol[v.THead] = Scale(col, bright);
                v.THead = (v.THead + 1) % TrailCap;
                v.TCount = Math.Min(v.TCount + 1, TrailCap);
            }
        }

        int count = v.TCount;
        if (count < 2) return;
        // Copies the trail oldest first, fading each point by (1 - age / life) to the power 1.5.
        for (int k = 0; k < count; k++)
        {
            int idx = (v.THead - count + k + TrailCap) % TrailCap;
            float fade = (float)((now - v.TTime[idx]) / life);
            pts[k] = v.TPos[idx];
            cols[k] = Fade(v.TCol[idx], MathF.Pow(1f - Math.Clamp(fade, 0f, 1f), 1.5f));
        }
        float width = (lively ? 0.05f : 0.035f) * (0.5f + 0.9f * (1f - p.Bright));
        AddWithEchoes(v.Id, count, width, 1f - 0.4f * p.Noise, 0.009f, 0.45f - 0.3f * p.Noise, v.Pen, p.Wet, lively);

        // While the note still sounds, a short bright tick marks the pen tip.
        if (v.NoteP != null && now - v.NoteStart < v.NoteP.DurationSec)
        {
            Color32 tip = Whiter(Scale(p.Main, Envelope(v.NoteP, now - v.NoteStart) * v.NoteVel), 0.6f);
            Line(v.Id, v.Pen - new Vec3(0.006f, 0f, 0f), v.Pen + new Vec3(0.006f, 0f, 0f), tip, 0.03f, 1f);
        }
    }

    /// <summary>
    /// Draws a closed loop around a centre that eases toward the target height, with pulses of
    /// light, one per recent note, travelling around it.
    /// </summary>
    void DrawOrbit(TrackVis v, double now, float dt, bool lively)
    {
        Profile p = v.P;
        Vec3 home = v.Src + v.Away * 0.2f;
        Vec3 target = new Vec3(home.x, v.OTargetY, home.z);
        // The centre eases with a 0.4 second time constant, and the loop's first axis turns
        // between the facing X and N at 0.15 radians per second.
        v.OCentre += (target - v.OCentre) * (1f - MathF.Exp(-dt / 0.4f));
        v.OSpin += dt * 0.15f;
        Facing(v.OCentre, out Vec3 x, out Vec3 y, out Vec3 n);
        float cos = MathF.Cos(v.OSpin);
        float sin = MathF.Sin(v.OSpin);
        Vec3 axisA = x * cos + n * sin;
        if (Vary)
            v.OTilt += (v.OTiltTarget - v.OTilt) * (1f - MathF.Exp(-dt / 0.25f));
        // The second axis is the facing Y shortened to 75 percent plus a sideways part set by the
        // tilt, so the loop is an ellipse that can lean.
        Vec3 axisB = y * 0.75f + Norm(Vec3.Cross(axisA, y)) * v.OTilt;
        int segments = lively ? 96 : 64;
        // Pulses are dropped after 1.4 laps, when their fade has reached zero.
        v.Pulses.RemoveAll(q => now - q.Start > q.Period * 1.4);

        // segments + 1 points close the loop, since the first and last points share an angle.
        for (int k = 0; k <= segments; k++)
        {
            float u = (float)k / segments;
            float angle = u * MathF.Tau;
            // Radius swells with the loudness curve, roughens with noise and ripples twelve times
            // around with vibrato.
            float radius = v.ORadius * (0.8f + 0.2f * Sample(p.Loud, u));
            if (p.Noise > 0.05f)
                radius *= 1f + 0.25f * p.Noise * (Hash01((uint)(k * 7919 + v.Id)) - 0.5f);
            if (p.VibratoCents > 3f)
                radius *= 1f + Math.Min(0.15f, p.VibratoCents / 800f) * MathF.Sin(angle * 12f + (float)now * 2f);

            float ca = MathF.Cos(angle);
            float sa = MathF.Sin(angle);
            if (Vary)
            {
                // Variant 1 flattens the loop, 2 turns it into a figure of eight, and 3 pushes it
                // toward a rounded square.
                switch (v.Variant)
                {
                    case 1:
                        sa *= 0.55f;
                        break;
                    case 2:
                        sa = MathF.Sin(angle) * MathF.Cos(angle) * 1.3f;
                        break;
                    case 3:
                        ca = MathF.Sign(ca) * MathF.Pow(MathF.Abs(ca), 0.55f);
                        sa = MathF.Sign(sa) * MathF.Pow(MathF.Abs(sa), 0.55f);
                        break;
                }
            }
            pts[k] = v.OCentre + axisA * (ca * radius) + axisB * (sa * radius);

            float glow = 0f;
            foreach (var pulse in v.Pulses)
            {
                float age = (float)((now - pulse.Start) / pulse.Period);
                // d is this point's distance from the pulse head along the loop, wrapped into -0.5
                // to 0.5. The head is a narrow Gaussian, and the tail falls off exponentially
                // behind it in the pulse's direction.
                float d = u - (pulse.From + pulse.Dir * (age - MathF.Floor(age)));
                d -= MathF.Round(d);
                float head = MathF.Exp(-(d / 0.025f) * (d / 0.025f));
                float tail = pulse.Dir * d <= 0f ? MathF.Exp(pulse.Dir * d / 0.18f) : 0f;
                // Pulses keep full strength for 0.4 laps, then fade out by 1.4 laps.
                float fade = Math.Clamp(1.4f - age, 0f, 1f);
                glow = Math.Max(glow, Math.Max(head, 0.7f * tail) * fade * (0.5f + 0.5f * pulse.Velocity));
            }
            // A 12 percent base keeps the loop dimly visible between pulses, and strong pulse
            // heads turn whiter.
            float level = v.Alive * (0.12f + 0.88f * glow) * (lively ? 1f : 0.7f);
            cols[k] = Whiter(Scale(Sample(p.Col, u), level), 0.5f * glow * glow);
        }
        AddWithEchoes(v.Id, segments + 1, (lively ? 0.05f : 0.035f) * (0.6f + 0.8f * (1f - p.Bright)), 1f - 0.4f * p.Noise, 0.008f, 0.4f, v.OCentre, p.Wet, lively);
    }

    /// <summary>
    /// Draws a bloom as an arc that opens over DrawSec and then fades over Life, deactivating the
    /// shape once Life has passed.
    /// </summary>
    void DrawBloom(Shape s, double now, float dt, bool lively)
    {
        Profile p = s.P;
        float age = (float)(now - s.Start);
        float after = (float)Math.Max(0.0, age - s.DrawSec);
        if (after > s.Life)
        {
            s.Active = false;
            return;
        }
        float grow = Smooth(age / (float)s.DrawSec);
        float fade = 1f - Smooth(after / s.Life);
        // While drawing, brightness follows the sound's loudness stretched to DrawSec, with a
        // floor of 0.35. During a hold it stays at 0.9 or more and the bloom stops drifting.
        float level = age < s.DrawSec ? Math.Max(0.35f, Envelope(p, age * p.DurationSec / s.DrawSec)) : 0.35f;
        if (s.HoldFrom >= 0f && age >= s.HoldFrom && age < s.HoldTo)
            level = Math.Max(level, 0.9f);
        else
            s.Origin += s.Velocity * dt;

        int n = lively ? 64 : 40;
        float open = 0.35f + 0.65f * grow;
        // Immersive variant 1 draws three stacked strands with dimmer outer ones, variant 2 two
        // mirrored strands, and variant 3 one wavy strand.
        int strands = !Vary ? 1 : s.Variant switch { 1 => 3, 2 => 2, _ => 1 };
        for (int k = 0; k < strands; k++)
        {
            float lift = s.Variant == 1 ? (k - 1) * 0.14f * s.Size : 0f;
            float flip = s.Variant == 2 && k == 1 ? -1 : 1;
            float squeeze = s.Variant == 1 ? 1f - 0.18f * Math.Abs(k - 1) : 1f;
            float wave = s.Variant == 3 ? 1 : 0;
            float dim = s.Variant == 1 && k != 1 ? 0.6f : 1f;
            for (int j = 0; j < n; j++)
            {
                float u = (float)j / (n - 1);
                // The arc spans up to 1.4 radians each side, starting at 35 percent open. It bends
                // down along Y and out along N, and pitch bends lift it by up to 0.1 at 1200
                // cents.
                float a = (u * 2f - 1f) * open * 1.4f;
                float w = s.Size * (1f + 0.15f * after);
                float cents = Sample(p.Cents, u);
                float vib = p.VibratoCents > 3f
                    ? MathF.Sin(u * 30f + (float)now * p.ModRateHz * MathF.Tau) * Math.Min(0.03f, p.VibratoCents / 3000f)
                    : 0f;
                if (!Vary)
                    pts[j] = s.Origin + s.X * (MathF.Sin(a) * w) + s.Y * ((1f - MathF.Cos(a)) * -w * 0.4f + Math.Clamp(cents / 1200f, -1f, 1f) * 0.1f + vib) + s.N * ((1f - MathF.Cos(a)) * w * 0.3f);
                else
                    pts[j] = s.Origin + s.X * (MathF.Sin(a) * w * squeeze) + s.Y * ((1f - MathF.Cos(a)) * -w * 0.4f * s.Dir * flip + Math.Clamp(cents / 1200f, -1f, 1f) * 0.1f + vib + lift + wave * MathF.Sin(u * MathF.Tau * 3f + (float)now * 2.5f) * 0.05f * w) + s.N * ((1f - MathF.Cos(a)) * w * 0.3f);
                // Fades both ends of the arc to zero.
                float taper = MathF.Sin(MathF.PI * u);
                cols[j] = Scale(Sample(p.Col, u), s.Strength * fade * level * taper * 0.8f * dim);
            }
            AddWithEchoes(s.TrackId, n, (lively ? 0.07f : 0.05f) * (0.6f + 0.6f * (1f - p.Bright)), 1f, 0.006f, 0.5f, s.Origin, p.Wet, lively);
        }
    }

    /// <summary>
    /// Draws a burst as a spiral that unwinds over DrawSec, then breaks into drifting pieces as it
    /// fades over Life.
    /// </summary>
    void DrawBurst(Shape s, double now, float dt, bool lively)
    {
        Profile p = s.P;
        float age = (float)(now - s.Start);
        float after = (float)Math.Max(0.0, age - s.DrawSec);
        if (after > s.Life)
        {
            s.Active = false;
            return;
        }
        // Fades in over 40 ms; a flare adds up to 70 percent and decays over about a third of a
        // second.
        float fade = Math.Min(1f, age / 0.04f) * (1f - Smooth(after / s.Life));
        s.Flare = Math.Max(0f, s.Flare - dt * 3f);
        bool holding = s.HoldFrom >= 0f && age >= s.HoldFrom && age < s.HoldTo;
        float level = s.Strength * fade * (1f + 0.7f * s.Flare) * (holding ? 1.2f : 1f);
        if (!holding)
            s.Origin += s.Velocity * dt * (0.3f + 0.7f * Smooth(after / 0.5f));

        float drawn = (float)Math.Clamp(age / s.DrawSec, 0.0, 1.0);
        // The point count grows with the drawn fraction, is lower for noisy sounds, and is always
        // at least 2.
        int count = Math.Max(2, (int)(drawn * (lively ? 40 : 26) * (1f - 0.4f * p.Noise)) + 1);
        float broken = Math.Max(0f, after - 0.15f);
        // From 0.15 seconds after drawing, the spiral splits into more pieces, faster for noisy
        // sounds, up to 6. At 0.5 seconds with no noise that gives 1 + (int)1.5 = 2.
        int pieces = Math.Min(6, 1 + (int)(broken * (3f + 5f * p.Noise)));
        // In Immersive the spin clock stops during the hold window and resumes after it without a
        // jump.
        float clock = !Vary || s.HoldFrom < 0f ? age
            : age < s.HoldFrom ? age
            : age < s.HoldTo ? s.HoldFrom
            : age - (s.HoldTo - s.HoldFrom);
        float turn = s.Phase + s.Spin * clock;
        int arms = Vary && s.Variant == 1 ? 2 : 1;

        for (int arm = 0; arm < arms; arm++)
        {
            for (int piece = 0; piece < pieces; piece++)
            {
                // Each piece shares its end index with the next, so an unbroken spiral stays
                // joined; once broken, a gap trimmed from both ends opens between them. With count
                // 41 in 2 pieces at broken 0.5, piece 0 spans 0 to 20 and the gap is (int)(20 *
                // 0.25) = 5, so it is drawn from 2 to 17.
                int from = count * piece / pieces;
                int to = count * (piece + 1) / pieces;
                if (pieces > 1)
                {
                    int gap = (int)((to - from) * Math.Min(0.5f, broken * 0.5f));
                    from += gap / 2;
                    to -= gap - gap / 2;
                }
                int len = to - from + 1;
                if (len < 2) continue;

                Vec3 drift = PieceDir(s.Seed + arm * 977, piece) * (0.09f * MathF.Pow(broken, 1.3f));
                for (int k = 0; k < len; k++)
                {
                    // The last piece ends at count, so the index is clamped.
                    int idx = Math.Min(from + k, count - 1);
                    float u = drawn * idx / Math.Max(1, count - 1);
                    float a = turn + u * 1.35f * MathF.Tau;
                    float r = s.Size * (1f - 0.65f * u) * (0.6f + 0.4f * Sample(p.Loud, u)) * (1f + 0.5f * after);
                    // Variant 2 is a shallow zigzag, variant 3 a spiral widening outward, and the
                    // default turns with Dir, where variant 1 adds a second arm half a turn round.
                    if (Vary)
                    {
                        switch (s.Variant)
                        {
                            case 2:
                                a = turn + s.Dir * u * 0.6f * MathF.Tau;
                                r = s.Size * (1f - 0.5f * u) * (0.6f + 0.4f * Sample(p.Loud, u)) * (1f + 0.5f * after) * (1f + 0.45f * ((idx & 1) == 0 ? 1 : -1));
                                break;
                            case 3:
                                a = turn + s.Dir * u * 1.1f * MathF.Tau;
                                r = s.Size * (0.3f + 0.7f * u) * (0.6f + 0.4f * Sample(p.Loud, u)) * (1f + 0.5f * after);
                                break;
                            default:
                                a = turn + arm * MathF.PI + s.Dir * u * 1.35f * MathF.Tau;
                                break;
                        }
                    }
                    Vec3 point = s.Origin + s.X * (MathF.Cos(a) * r) + s.Y * (MathF.Sin(a) * r + Math.Clamp(Sample(p.Cents, u) / 1200f, -1f, 1f) * 0.05f) + drift;
                    // Noisy sounds scatter points by a hash of seed and index, so the scatter
                    // stays fixed between frames.
                    if (p.Noise > 0.05f)
                        point += new Vec3(Hash01((uint)(s.Seed + idx * 31)) - 0.5f, Hash01((uint)(s.Seed + idx * 57)) - 0.5f, 0f) * (s.Size * 0.5f * p.Noise);
                    pts[k] = point;
                    cols[k] = Scale(Sample(p.Col, u), level * (0.5f + 0.5f * u));
                }
                AddWithEchoes(s.TrackId, len, (lively ? 0.035f : 0.025f) * (0.6f + 0.8f * (1f - p.Bright)), 1f - 0.4f * p.Noise, 0.007f, 0.4f - 0.25f * p.Noise, s.Origin, p.Wet, lively);
            }
        }
    }

    /// <summary>Draws the line in pts/cols as a soft glow and a whiter core, then
    /// adds fading, growing echoes for wet sounds.</summary>
    void AddWithEchoes(int trackId, int n, float glowW, float glowSoft, float coreW, float coreSoft, Vec3 centre, float wet, bool lively)
    {
        // Draws the glow from cols, then a narrow core in a copy 45 percent whiter.
        Span<Vec3> points = pts.AsSpan(0, n);
        Line(trackId, points, cols.AsSpan(0, n), glowW, glowSoft);
        for (int k = 0; k < n; k++)
            echoCols[k] = Whiter(cols[k], 0.45f);
        Line(trackId, points, echoCols.AsSpan(0, n), coreW, coreSoft);

        // The echo count is wet times 3 in Lively or 1.5 in Subtle, scaled by Detail in Immersive,
        // with halves rounded to even; Wet 0.5 in Lively gives Round(1.5) = 2.
        int echoes = (int)MathF.Round(wet * (lively ? 3f : 1.5f) * (Vary ? Detail : 1f));
        Vec3 away = echoes > 0 ? VisualPlaces.Axes(centre).Item2 : Vec3.Zero;
        for (int e = 1; e <= echoes; e++)
        {
            // Each echo spreads 16 percent further from the centre, rises 3.5 cm and moves 12 cm
            // away per step, and keeps 0.42 to the power of its number of the original alpha.
            float grow = 1f + 0.16f * e;
            float keep = MathF.Pow(0.42f, e);
            Vec3 lift = new Vec3(0f, 0.035f * e, 0f) + away * (0.12f * e);
            for (int k = 0; k < n; k++)
            {
                echoPts[k] = centre + (pts[k] - centre) * grow + lift;
                echoCols[k] = Fade(cols[k], keep);
            }
            Line(trackId, echoPts.AsSpan(0, n), echoCols.AsSpan(0, n), glowW * (1f + 0.4f * e), 1f);
        }
    }

    /// <summary>
    /// Draws an expanding ring or shard burst. The radius eases out from R0 to R1 and the alpha
    /// falls linearly to zero over Dur, when the ring deactivates.
    /// </summary>
    void DrawRing(Ring r, double now, bool lively)
    {
        float t = (float)((now - r.Start) / r.Dur);
        if (t >= 1f)
        {
            r.Active = false;
            return;
        }
        float ease = 1f - (1f - t) * (1f - t);
        float radius = r.R0 + (r.R1 - r.R0) * ease;
        Color32 col = Scale(r.Col, r.Col.a / 255f * (1f - t) * (lively ? 1f : 0.7f));

        if (r.Shards > 0)
        {
            for (int k = 0; k < r.Shards; k++)
            {
                // Each shard's angle, length, inner start and bend come from separate bit fields
                // of one hash, so a ring's shards keep their shape from frame to frame.
                uint h = Hash((uint)(r.Seed + k * 104729));
                float angle = (h & 1023u) / 1024f * MathF.PI * 2f + r.Rot;
                float length = 0.25f + 0.5f * (h >> 10 & 255u) / 255f;
                Vec3 dir = r.A * MathF.Cos(angle) + r.B * MathF.Sin(angle);
                Vec3 across = r.A * -MathF.Sin(angle) + r.B * MathF.Cos(angle);
                float inner = radius * (0.55f + 0.3f * (h >> 18 & 63u) / 63f);
                float outer = inner + radius * length * (1f - 0.5f * t);
                pts[0] = r.Centre + dir * inner;
                pts[1] = r.Centre + dir * ((inner + outer) / 2f) + across * (radius * 0.06f * ((h >> 24 & 15u) / 7.5f - 1f));
                pts[2] = r.Centre + dir * outer;
                cols[0] = cols[1] = cols[2] = col;
                Line(r.TrackId, pts.AsSpan(0, 3), cols.AsSpan(0, 3), r.Thick, r.Soft);
                // A thin, whiter core is drawn over each shard.
                cols[0] = cols[1] = cols[2] = Whiter(col, 0.6f);
                Line(r.TrackId, pts.AsSpan(0, 3), cols.AsSpan(0, 3), r.Thick * 0.25f, 0.2f);
            }
            return;
        }

        // Polygons use 8 segments per side; circles use 120 per metre of radius, kept within 24 to
        // 64, so a radius of 0.3 gives 36.
        int segments = r.Sides > 0 ? r.Sides * 8 : Math.Clamp((int)(radius * 120f), 24, 64);
        float wedge = r.Sides > 0 ? MathF.Tau / r.Sides : 0f;
        for (int k = 0; k <= segments; k++)
        {
            float angle = (float)k / segments * MathF.PI * 2f + r.Rot;
            // For polygons each point's distance is the apothem divided by the cosine of its angle
            // from the middle of its side, which keeps the edges straight. When k is a multiple of
            // 8 the distance equals the radius, putting the corners on the circle.
            float dist = r.Sides > 0
                ? radius * MathF.Cos(MathF.PI / r.Sides) / MathF.Cos(k % 8 / 8f * wedge - MathF.PI / r.Sides)
                : radius;
            pts[k] = r.Centre + r.A * (MathF.Cos(angle) * dist) + r.B * (MathF.Sin(angle) * dist);
            cols[k] = col;
        }
        Line(r.TrackId, pts.AsSpan(0, segments + 1), cols.AsSpan(0, segments + 1), r.Thick * (1f - 0.4f * t), r.Soft);
    }

    /// <summary>
    /// A hashed drift direction per piece: sideways in -1 to 1, upward between 0.3 and 1.3, and in
    /// depth in -0.5 to 0.5.
    /// </summary>
    static Vec3 PieceDir(int seed, int k)
    {
        uint h = Hash((uint)(seed + k * 31337));
        return new Vec3((h & 255u) / 127.5f - 1f, 0.3f + (h >> 8 & 255u) / 255f, (h >> 16 & 255u) / 255f - 0.5f);
    }

    float Rand() => (float)rng.NextDouble() * 2f - 1f;

    /// <summary>
    /// The low 16 bits of the hash as a value from 0 to 1.
    /// </summary>
    static float Hash01(uint x) => (Hash(x) & 65535u) / 65535f;

    /// <summary>
    /// An integer bit mixer of alternating xor-shifts and multiplies, so nearby inputs give
    /// unrelated outputs.
    /// </summary>
    static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 2146121005u;
        x ^= x >> 15;
        x *= 2221713035u;
        x ^= x >> 16;
        return x;
    }

    static float Dist(Vec3 a, Vec3 b)
    {
        Vec3 d = a - b;
        return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    }

    /// <summary>
    /// Linear interpolation along a curve at u from 0 to 1, needing at least two entries. With 48
    /// entries u = 0.5 gives f = 23.5, halfway between entries 23 and 24.
    /// </summary>
    static float Sample(float[] a, float u)
    {
        float f = Math.Clamp(u, 0f, 1f) * (a.Length - 1);
        int i = Math.Min((int)f, a.Length - 2);
        return a[i] + (a[i + 1] - a[i]) * (f - i);
    }

    /// <summary>
    /// Nearest entry, without interpolation.
    /// </summary>
    static Color32 Sample(Color32[] a, float u) =>
        a[Math.Clamp((int)MathF.Round(u * (a.Length - 1)), 0, a.Length - 1)];

    /// <summary>
    /// Keeps the colour and sets alpha to f of full, ignoring the old alpha.
    /// </summary>
    static Color32 Scale(Color32 c, float f) =>
        new Color32(c.r, c.g, c.b, (byte)Math.Clamp(255f * f, 0f, 255f));

    /// <summary>
    /// Multiplies the existing alpha by f.
    /// </summary>
    static Color32 Fade(Color32 c, float f) =>
        new Color32(c.r, c.g, c.b, (byte)Math.Clamp(c.a * f, 0f, 255f));

    /// <summary>
    /// Moves each channel w of the way toward white, keeping alpha.
    /// </summary>
    static Color32 Whiter(Color32 c, float w) =>
        new Color32((byte)(c.r + (255 - c.r) * w), (byte)(c.g + (255 - c.g) * w), (byte)(c.b + (255 - c.b) * w), c.a);

    /// <summary>
    /// Zero, tiny or NaN lengths fall back to the +Z unit vector, so callers never divide by zero.
    /// </summary>
    static Vec3 Norm(Vec3 v)
    {
        float length = MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        if (!(length > 1e-6f)) return new Vec3(0f, 0f, 1f);
        return v / length;
    }

    /// <summary>
    /// Smoothstep of u clamped to 0 to 1.
    /// </summary>
    static float Smooth(float u)
    {
        u = Math.Clamp(u, 0f, 1f);
        return u * u * (3f - 2f * u);
    }

    /// <summary>
    /// The cached summary of a Sound built by BuildProfile; the three arrays are 48-sample curves
    /// across DurationSec.
    /// </summary>
    public sealed class Profile
    {
        public double DurationSec;
        public bool Percussive;
        public float Noise;
        public float Wet;
        public float VibratoCents;
        public float TremoloDb;
        public float ModRateHz;
        public Color32 Main;
        public float[] Cents = new float[ProfilePoints];
        public float[] Loud = new float[ProfilePoints];
        public Color32[] Col = new Color32[ProfilePoints];
        public float Bright = 0.5f;
    }

    /// <summary>
    /// Per-track state for orbit and trail drawing plus the cached arrangement; it lives until
    /// Clear.
    /// </summary>
    sealed class TrackVis
    {
        public int Id;
        public Vec3 Src;
        /// <summary>
        /// Inputs of the last analysis: note count, beat and pitch sum, loop length and Sound
        /// reference.
        /// </summary>
        public (int, double, double, Sound) Key;
        public float Alive;
        public Vec3 Pen;
        public float PenY;
        public float PenTargetY;
        public bool PenSet;
        public int THead;
        public int TCount;
        /// <summary>
        /// The profile of the note now driving the trail, or null before the first note.
        /// </summary>
        public Profile NoteP;
        public double NoteStart;
        public float NoteVel;
        public Vec3 OCentre;
        public bool OSet;
        public float OTargetY;
        public float OSpin;
        public int Variant;
        public float LoopPhase;
        public Profile P;

        /// <summary>
        /// Stores the source and recomputes its side and away axes from it.
        /// </summary>
        public void SetSource(Vec3 src)
        {
            Src = src;
            var axes = VisualPlaces.Axes(src);
            Side = axes.Item1;
            Away = axes.Item2;
        }

        public Vec3 Side = new Vec3(1f, 0f, 0f);
        public Vec3 Away = new Vec3(0f, 0f, -1f);
        public Arrangement Arr = new Arrangement(Style.Burst, 0f, 10f, 0f, 60, 60);
        public double LastNote = double.NegativeInfinity;
        /// <summary>
        /// The trail's ring buffer of TrailCap positions, times and colours, indexed through THead
        /// and TCount.
        /// </summary>
        public readonly Vec3[] TPos = new Vec3[TrailCap];
        public readonly double[] TTime = new double[TrailCap];
        public readonly Color32[] TCol = new Color32[TrailCap];
        public float ORadius = 0.2f;
        /// <summary>
        /// Each pulse's start time, lap period, velocity, starting point as a fraction of the loop,
        /// and direction as plus or minus 1.
        /// </summary>
        public readonly List<(double Start, float Period, float Velocity, float From, float Dir)> Pulses = new();
        public float OTilt = 0.45f;
        public float OTiltTarget = 0.45f;
        public int LastMidi = -1;
        public double LoopAt = double.NegativeInfinity;
        public float LoopDir = 1f;
        /// <summary>
        /// -1 means unset, so DrawTrail falls back to its gap-based life.
        /// </summary>
        public float TrailLife = -1f;
        public LineCache Cache = new LineCache();
    }

    /// <summary>
    /// A pooled Burst or Bloom mark; the draw methods deactivate it once its life has passed after
    /// drawing.
    /// </summary>
    sealed class Shape
    {
        public bool Active;
        public Style Kind;
        public int TrackId;
        public int Midi;
        public Profile P;
        public Vec3 Origin;
        public Vec3 Velocity;
        /// <summary>
        /// X, Y and N frame the shape; Facing sets them, and Immersive blooms tilt X and Y.
        /// </summary>
        public Vec3 X;
        public Vec3 Y;
        public Vec3 N;
        public float Size;
        public float Phase;
        public float Spin;
        public float Strength;
        public float Life;
        public float Flare;
        public int Variant;
        public double Start;
        public double DrawSec;
        public int Seed;
        public float Dir = 1f;
        public float HoldFrom = -1f;
        public float HoldTo = -1f;
        public LineCache Cache = new LineCache();
    }

    /// <summary>
    /// A pooled percussive ring or shard burst; TrackId -1 means it is never mapped onto a surface.
    /// </summary>
    sealed class Ring
    {
        public bool Active;
        public Vec3 Centre;
        public Vec3 A;
        public Vec3 B;
        public float R0;
        public float R1;
        public float Thick;
        public float Soft;
        public float Rot;
        public int Shards;
        public int Sides;
        public int Seed;
        public double Start;
        public double Dur;
        public Color32 Col;
        public int TrackId = -1;
        public LineCache Cache = new LineCache();
    }

    /// <summary>Where a track's marks are drawn: around its source, or mapped onto a
    /// surface, optionally kept inside a bounding box.</summary>
    public struct Placement
    {
        /// <summary>
        /// When false, Map returns points unchanged and Line draws them where they are.
        /// </summary>
        public bool OnSurface;
        public bool Horizontal;
        public bool Floating;
        public bool Bounded;
        /// <summary>
        /// Box centre, axes and half extents for Bounded placements, used by Keep.
        /// </summary>
        public Vec3 BC;
        public Vec3 BX;
        public Vec3 BY;
        public Vec3 BZ;
        public Vec3 BH;
        public Vec3 Src;
        public Vec3 SrcSide;
        public Vec3 SrcToward;
        public Vec3 Origin;
        public Vec3 Side;
        public Vec3 Up;
        public Vec3 Toward;
        public Vec3 Anchor;
        public Vec3 PA;
        public Vec3 PB;
        public Vec3 N;
        public float Scale;
        public float Radius;
        public float Depth;
        public int Surface;
        public string Name;

        /// <summary>
        /// Re-expresses a point relative to the source in the surface's frame: its offset along
        /// SrcSide goes along Side, its height along Up and its offset along SrcToward along
        /// Toward, all scaled by Scale, with depth also scaled by Depth.
        /// </summary>
        public readonly Vec3 Map(Vec3 p)
        {
            if (!OnSurface) return p;
            Vec3 rel = p - Src;
            return Origin + Side * (Vec3.Dot(rel, SrcSide) * Scale) + Up * (rel.y * Scale) + Toward * (Vec3.Dot(rel, SrcToward) * Scale * Depth);
        }

        /// <summary>
        /// A placement at the source whose source and surface frames match, with Scale and Depth of
        /// 1; OnSurface stays false, so marks are drawn where they are.
        /// </summary>
        public static Placement Around(Vec3 src)
        {
            var (side, away) = VisualPlaces.Axes(src);
            Vec3 toward = new Vec3(-away.x, -away.y, -away.z);
            return new Placement
            {
                Src = src,
                SrcSide = side,
                SrcToward = toward,
                Origin = src,
                Side = side,
                Up = new Vec3(0f, 1f, 0f),
                Toward = toward,
                Anchor = src,
                PA = side,
                PB = new Vec3(0f, 1f, 0f),
                N = toward,
                Scale = 1f,
                Radius = 1.5f,
                Depth = 1f,
                Surface = -1,
                Name = ""
            };
        }
    }
}
