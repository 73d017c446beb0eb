/*
 * Keeps every line in the scene in a fixed pool of slots and draws them all with one shared ribbon
 * mesh and one material. Each slot's GpuLine is packed into a row of 14 float texels in `data`,
 * which is uploaded to a texture the shader reads. `Spawn`, `Revive` and `Release` write rows and
 * track when each slot ends, in seconds since a lazily set epoch. `Draw` counts live slots,
 * uploads only the textures marked dirty (lines, paths, emitter boxes, track levels) and sets
 * per-frame floats. Handles carry a serial that is bumped on each write and on `Clear`, so a
 * handle to an overwritten slot is refused.
 */
using Sculpt.Music;
using StereoKit;
using System;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Sculpt.Music;

/// <summary>
/// Plain description of one line; `Write` copies and clamps these fields into the slot's texels,
/// and nothing keeps a reference to the struct afterwards.
/// </summary>
public struct GpuLine
{
    /// <summary>
    /// The integer value of each shape is stored as a float in texel 2 alpha, so the order matters.
    /// `StateOf` recognises Ring by a stored value between 0.5 and 1.5.
    /// </summary>
    public enum Shape : int { Comet, Ring, Wave, Helix, Polygon, Orbit, Bolt, Lissajous, Path }

    /// <summary>
    /// Cast to float into texel 12 alpha; every value is a power of two no larger than 512, so
    /// combinations survive the float exactly.
    /// </summary>
    [Flags]
    public enum Options
    {
        None = 0, Return = 1, Jagged = 2, BeatLocked = 4, Growing = 8,
        Rose = 16, Arc = 32, Flat = 64, Anchored = 128, Breathes = 256, Bowed = 512,
    }

    public Shape   Kind;
    public Options Flags;

    public Vec3    Origin;
    public Vec3    Velocity;
    public float   Drag;
    public float   Gravity;

    public Vec3    A;
    public Vec3    B;
    public float   Trail;
    public float   Extra;
    public float   Spin;
    public float   Wobble;
    public float   Seed;

    public Color32 Head;
    public Color32 Tail;
    public float   WidthHead;
    public float   WidthTail;
    public float   Softness;
    public float   Core;
    public float   Life;
    public float   FadeIn;
    public float   Hold;

    /// <summary>
    /// Added to the start time in `Spawn`, so the row starts later while slot choice still uses the
    /// current time.
    /// </summary>
    public float   Delay;

    public Vec3    TumbleAxis1;
    public Vec3    TumbleAxis2;
    public float   TumbleRate1;
    public float   TumbleRate2;

    public Vec3    PlaneNormal;
    public float   PlaneOffset;
    public float   Restitution;

    public float   PathId;
    public float   Bow;

    public float   TremoloHz;
    public float   TremoloDepth;
    /// <summary>
    /// Any value outside 0..MaxTracks-1 is written as -1.
    /// </summary>
    public int     Track;
    public int     Segment;
    /// 0 or 1, or the number of segments this shape is split into
    public int     Segments;

    /// Put a wall or the floor in front of it.
    public void CollideWith(Vec3 point, Vec3 normal, float restitution = 0.55f)
    {
        // A near-zero normal removes the plane. Otherwise the normal is normalised and the offset
        // is taken along it, e.g. normal (0,2,0) through point (0,1,0) gives plane normal (0,1,0)
        // and offset 1.
        float l = normal.Length;
        if (l < 1e-5f)
        {
            PlaneNormal = Vec3.Zero;
            PlaneOffset = 0f;
            return;
        }
        PlaneNormal  = normal / l;
        PlaneOffset  = Vec3.Dot(PlaneNormal, point);
        Restitution  = restitution;
    }
} 

/// <summary>
/// Slot index plus the serial the slot had when written; the implicit int conversion yields only
/// the slot.
/// </summary>
public readonly record struct GpuLineId(int Slot, uint Serial)
{
    public static implicit operator int(GpuLineId id) => id.Slot;
}

/// Every line in the scene at once, in one cheap object.
public sealed class GpuLines
{
    /// <summary>
    /// Row width per slot, matching the texel offsets 0..13 used in `Write`.
    /// </summary>
    public const int   Texels     = 14;
    public const int   MaxPaths   = 64;
    public const int   PathPoints = 64;
    public const int   MaxTracks  = 32;
    /// <summary>
    /// Sentinel stored in texel 12 red while a line is held; `Release` replaces it with the release
    /// time.
    /// </summary>
    public const float NotReleased = 1e9f;
    /// <summary>
    /// Divisor applied to every `ScreenArea` result.
    /// </summary>
    public const float ScreenSr = 2.5f;

    Tex?      tex;
    Tex?      pathTex;
    Tex?      levelTex;
    Tex? boxTex;
    public const int BoxTexels = 4;
    Mesh?     mesh;
    Material? material;
    bool      shaderMissing;
    bool      dirty;
    /// <summary>
    /// Slot where the next free-slot search begins, so slots are reused round-robin.
    /// </summary>
    int       cursor;

    /// <summary>
    /// NaN until the first `Clock` call sets it.
    /// </summary>
    double    epoch = double.NaN;

    public int   Pool {get; private set;}
    public int   Points {get; private set;}
    public int   Alive {get; private set;}
    public long  Uploads {get; private set;}
    public long  Spawned {get; private set;}
    public long  Stolen {get; private set;}    
    public long  Released {get; private set;}

    public float Intensity = 1f;
    public float Fill {get; private set;}
    public float FillBudget;
    /// <summary>
    /// Fill as a fraction of the budget; 0 when no budget is set.
    /// </summary>
    public float Over => FillBudget > 0 ? Fill / FillBudget : 0f;

    public float BeatSec  = 0.5f;

    public float SongBeat;

    public float MinWidth;

    public float FadeFrom;

    public float FadeTo;

    public float FadeNear;
    public Vec3? Viewer;
    public bool ShaderMissing => shaderMissing;

    public ReadOnlySpan<Color> Rows => data;

    /// <summary>
    /// One row of `Texels` colours per slot, laid out slot after slot.
    /// </summary>
    Color[] data    = Array.Empty<Color>();
    /// <summary>
    /// Per slot, the clock time after which it is dead; negative infinity for a slot never used.
    /// </summary>
    float[] endAt  = Array.Empty<float>();
    float[] area  = Array.Empty<float>();
    uint[]  serial = Array.Empty<uint>();

    readonly Color[] boxData = new Color[BoxTexels * MaxTracks]; 
    bool boxesDirty = true; 

    /// <summary>
    /// Per path, one header texel (count, closed, length) followed by up to `PathPoints` point
    /// texels.
    /// </summary>
    readonly Color[] pathData   = new Color[MaxPaths * (PathPoints + 1)];
    readonly float[] pathLength = new float[MaxPaths];
    readonly Color[] levels     = new Color[MaxTracks];
    bool             pathsDirty = true, levelsDirty = true, meshStale = true;

    public GpuLines(int pool = 768, int points = 24) => Configure(pool, points);

    public void Configure(int pool, int points)
    {
        // Both sizes are clamped; when the clamped values equal the current ones nothing is
        // rebuilt and live lines are kept.
        pool   = Math.Clamp(pool,   16, 4096);
        points = Math.Clamp(points,  4,   64);
        if (pool == Pool && points == Points) return;

        Pool   = pool;
        Points = points;
        data   = new Color[Texels * pool];
        endAt = new float[pool];
        area = new float[pool];
        serial = new uint[pool];
        // Every slot starts dead and with negative life, and the mesh is rebuilt on the next
        // `Draw`.
        Array.Fill(endAt, float.NegativeInfinity);
        for (int i = 0; i < pool; i++)
            data[i * Texels + 1] = new Color(0, 0, 0, -1);   /// life < 0 : never drawn

        cursor     = 0;
        dirty      = true;
        meshStale  = true;
    }

    public void Clear()
    {
        for (int i = 0; i < Pool; i++)
        {
            endAt[i] = float.NegativeInfinity;
            data[i * Texels + 1].a = -1;    /// life < 0 : never drawn
            serial[i]++;   /// every old handle can no longer see the new line...
        }
        Fill = 0;
        dirty = true;
    }

    /// Seconds, measured from the first spawn. 
    float Clock(double now)
    {
        // The epoch is taken from the first call of any method that reads the clock.
        if (double.IsNaN(epoch)) epoch = now;
        /// Nothing has been alive for a long time, so the epoch can go 
        if (now - epoch > 3600 && Alive == 0 && AllDead(now)) { epoch = now; Clear(); }
        return (float)(now - epoch);
    }

    bool AllDead(double now)
    {
        float t = (float)(now - epoch);
        foreach (float e in endAt) if (e > t) return false;
        return true;
    }

    /// Put a line... 
    public GpuLineId Spawn(in GpuLine l, double now)
    {
        // `t` includes the delay; `t - l.Delay` is the current time used to test for free slots.
        float t = Clock(now) + l.Delay;
        int slot = -1;
        for (int k = 0; k < Pool; k++)
        {
            int i = (cursor + k) % Pool;
            // A slot whose end time has passed is free. The search wraps from the cursor, e.g.
            // with Pool 16 and cursor 15, k=1 checks slot 0.
            if (endAt[i] < t - l.Delay) { slot = i; break; }
        }
        // With no free slot, the slot at the cursor is overwritten even if still live.
        if (slot < 0) { slot = cursor; Stolen++; }   /// full, so the next slot in turn is taken over
        cursor = (slot + 1) % Pool;
        Spawned++;
        return Write(slot, in l, t);
    }

    /// Put a line over a slot an old line is already sitting in...
    public GpuLineId Revive(GpuLineId id, in GpuLine l, double now)
    {
        int slot = id.Slot;
        float t = Clock(now);
        // The uint cast also rejects negative slots. A stale serial or an ended line falls back to
        // a fresh `Spawn`.
        if ((uint)slot >= (uint)Pool || serial[slot] != id.Serial || endAt[slot] < t)
            return Spawn(in l, now);          /// that slot is no longer the one it handed over
        return Write(slot, in l, t + l.Delay);
    }

    /// Where a live line is, and how wide it is, right now...
    public bool StateOf(GpuLineId id, double now, out LineState st)
    {
        st = default;
        int slot = id.Slot;
        float t = Clock(now);
        if ((uint)slot >= (uint)Pool || serial[slot] != id.Serial || endAt[slot] < t)
            return false;

        var r = GpuLineCpu.Row.From(data, slot);
        float dt = MathF.Max(0, t - r.Start);
        st.Age    = dt;
        st.Centre = GpuLineCpu.CentreAt(in r, dt);
        GpuLineCpu.AxesAt(in r, dt, out st.A, out st.B);
        /// the radius it is drawn at this instant; a ring grows as it travels
        st.Radius = r.Kind is > 0.5f and < 1.5f
              ? r.Trail + r.Phys.w * GpuLineCpu.Travel(dt, r.Phys.y)
              : r.Trail;
        st.Turn   = r.Phys.z * dt + r.Misc.z;
        return true;
    }

    GpuLineId Write(int slot, in GpuLine l, float t)
    {
        // End time is the (possibly delayed) start plus Life, and it is what every liveness test
        // reads.
        endAt[slot] = t + l.Life;
        area[slot]  = ScreenArea(in l);
        // Bumping the serial invalidates every handle previously given out for this slot.
        serial[slot]++;

        var ax1 = Unit(l.TumbleAxis1, l.TumbleRate1, out float r1);
        var ax2 = Unit(l.TumbleAxis2, l.TumbleRate2, out float r2);
        Vec3 n = l.PlaneNormal; float nl = n.Length;
        n = nl > 1e-5f ? n / nl : Vec3.Zero;           /// no plane, no bounce

        int o = slot * Texels;
        data[o+ 0] = new Color(l.Origin.x,     l.Origin.y,     l.Origin.z,     t);
        data[o+ 1] = new Color(l.Velocity.x,   l.Velocity.y,   l.Velocity.z,   l.Life);
        data[o+ 2] = new Color(l.A.x,          l.A.y,          l.A.z,          (float)l.Kind);
        data[o+ 3] = new Color(l.B.x,          l.B.y,          l.B.z,          l.Trail);
        data[o+ 4] = new Color(l.Head.r / 255f, l.Head.g / 255f, l.Head.b / 255f, l.Head.a / 255f);
        data[o+ 5] = new Color(l.Tail.r / 255f, l.Tail.g / 255f, l.Tail.b / 255f, l.Tail.a / 255f);
        data[o+ 6] = new Color(l.WidthHead, l.WidthTail, Math.Clamp(l.Softness, 0f, 1f), Math.Clamp(l.Core, 0f, 1f));
        data[o+ 7] = new Color(l.Gravity, l.Drag, l.Spin, l.Extra);
        data[o+ 8] = new Color(l.FadeIn, l.Wobble, l.Seed, Math.Clamp(l.Hold, 0f, 0.99f));
        data[o+ 9] = new Color(ax1.x, ax1.y, ax1.z, r1);
        data[o+10] = new Color(ax2.x, ax2.y, ax2.z, r2);
        // The offset is divided by the normal's length so the stored plane stays consistent with
        // the normalised normal, e.g. normal (0,2,0) with offset 2 becomes (0,1,0) with offset 1.
        data[o+11] = new Color(n.x,   n.y,   n.z,   nl > 1e-5f ? l.PlaneOffset / nl : 0f);
        // For Path lines the blue channel holds the path index clamped to 0..63; for other shapes
        // it holds Bow.
        data[o+12] = new Color(NotReleased, Math.Clamp(l.Restitution, 0f, 1f), l.Kind == GpuLine.Shape.Path ? Math.Clamp(l.PathId, 0f, 63f) : l.Bow, (float)l.Flags);
        int segs=Math.Clamp(l.Segments, 1, 15);
        // Split lines store 16·count + index, e.g. 4 segments with Segment 2 gives 66. An unsplit
        // line stores 0.
        data[o+13] = new Color(Math.Max(0, l.TremoloHz), Math.Clamp(l.TremoloDepth, 0f, 1f), l.Track < 0 || l.Track >= MaxTracks ? -1 : l.Track,(float)(segs > 1 ? Math.Clamp(l.Segment, 0, segs - 1) + 16 * segs : 0/*16*n + k*/));

        dirty = true;
        return new GpuLineId(slot, serial[slot]);
    }

    /// End the note's hold and let it fade out. No-op on a dead handle
    public bool Release(GpuLineId id, double now, float fade = 0.3f)
    {
        int slot = id.Slot;
        if ((uint)slot >= (uint)Pool || serial[slot] != id.Serial) return false;
        float t = Clock(now);
        if (endAt[slot] < t) return false;      /// already faded...
/// the texture keeps the shape the note was drawn with while held, so it fades from where it is...
        int o = slot * Texels;
        // Start time, life and the hold fraction in texel 8 alpha decide whether the line is still
        // holding.
        float start = data[o].a, life0 = data[o + 1].a;
        // A line whose delayed start has not come yet is released from its start, not from now.
        float t0 = Math.Max(t, start);
        // Example: start 10, life 4, hold 0.5 means holding ends at 12; a release at 11 continues.
        if (t0 >= start + life0 * data[o + 8].a) return false;  /// already in its release... 
        if (data[o + 12].r < NotReleased) return false;         /// already released

        // Continuing the example with fade 0.3: until = min(14, 11.3) = 11.3, so life becomes 1.3
        // and the area shrinks by 1.3/4. The fade is at least 0.01 s and never extends the line.
        float until = Math.Min(endAt[slot], t0 + Math.Max(fade, 0.01f));
        data[o + 12].r = t0;
        data[o + 1].a = until - start;          /// Life from the beginning of the line... 
        if (until - start < life0) area[slot] *= (until - start) / life0;
        endAt[slot] = until;
        Released++;
        dirty = true;
        return true;
    }

    /// Draw whatever is alive now. One mesh, one shader, one draw call...
    public void Draw(double now)
    {
        float t = Clock(now);
        int live = 0; float fill = 0;
        // `Alive` and `Fill` are refreshed on every call, even when nothing is drawn.
        for (int i = 0; i < endAt.Length; i++)
            if (endAt[i] >= t) { live++; fill += area[i]; }
        Alive = live; Fill = fill;
        // No work is done while nothing is alive or after the shader failed to load.
        if (live == 0 || shaderMissing) return;

        if (material == null)
        {
            var s = Shader.FromFile("gpu_line.hlsl");
            // The missing-shader state is latched, so loading is not retried on later frames.
            if (s == null) { shaderMissing = true; Log.Warn("GpuLines: gpu_line shader missing."); return; }
            material = new Material(s)
            {
                Transparency = Transparency.Add,
                DepthWrite   = false,          /// ... But do not depth write...
                FaceCull     = Cull.None
            };
        }
        // Runs before the line upload; `BuildMesh` itself re-uploads the line texture when one
        // exists.
        if (meshStale) BuildMesh();
        if (tex == null || dirty)
        {
            if (tex == null)
            {
                // Float texture, `Texels` wide and `Pool` high, point-sampled and clamped so the
                // shader reads each texel exactly.
                tex = new Tex(TexType.ImageNomips | TexType.Dynamic, TexFormat.RGBA128);
                tex.SampleMode = TexSample.Point; tex.AddressMode = TexAddress.Clamp;
                tex.SetColors(Texels, Pool, data);
                material.SetTexture("lineData", tex);
            }
            else tex.SetColors(Texels, Pool, data);
            Uploads++;
            dirty = false;
        }
        /// the other textures are only uploaded when a path, a box or a level changes


        if (pathTex == null || pathsDirty)
        {
            pathTex ??= new Tex(TexType.ImageNomips | TexType.Dynamic, TexFormat.RGBA128);
            pathTex.SampleMode = TexSample.Point; pathTex.AddressMode = TexAddress.Clamp;
            pathTex.SetColors(PathPoints + 1, MaxPaths, pathData);
            material.SetTexture("pathData", pathTex);
            pathsDirty = false;
        }
        if (boxTex == null || boxesDirty)
        {
            boxTex ??= new Tex(TexType.ImageNomips | TexType.Dynamic, TexFormat.RGBA128);
            boxTex.SampleMode = TexSample.Point; boxTex.AddressMode = TexAddress.Clamp;
            boxTex.SetColors(BoxTexels, MaxTracks, boxData);
            material.SetTexture("boxData", boxTex);
            boxesDirty = false;
        }

        if (levelTex == null || levelsDirty)
        {
            levelTex ??= new Tex(TexType.ImageNomips | TexType.Dynamic, TexFormat.RGBA128);
            levelTex.SampleMode = TexSample.Point; levelTex.AddressMode = TexAddress.Clamp;
            levelTex.SetColors(MaxTracks, 1, levels);
            material.SetTexture("trackLevels", levelTex);
            levelsDirty = false;
        }
        // The beat length is floored at 0.05 s, and only the fractional part of the song beat is
        // passed.
        material.SetFloat("beatSec",  MathF.Max(BeatSec, 0.05f));
        material.SetFloat("nowSec",   t);
        material.SetFloat("lastPoint", Points - 1);
        material.SetFloat("intensity", Intensity);
        material.SetFloat("songBeat", SongBeat - MathF.Floor(SongBeat));
        material.SetFloat("minWidth", Math.Max(0, MinWidth));
        material.SetFloat("fadeFrom", Math.Max(0, FadeFrom));
        material.SetFloat("fadeTo",   Math.Max(0, FadeTo));
        material.SetFloat("fadeNear", Math.Max(0, FadeNear));
        // Non-null here because `meshStale` starts true and `Configure` sets it again whenever the
        // pool changes.
        mesh!.Draw(material, Matrix.Identity);
    }
 /// --- Paths
    public void SetPath(int id, ReadOnlySpan<Vec3> points, bool closed)
    {
        // Out-of-range ids are ignored. Extra points beyond `PathPoints` are dropped, and the
        // header records the count actually stored.
        if ((uint)id >= MaxPaths) return;
        int n = Math.Min(points.Length, PathPoints);
        int o = id * (PathPoints + 1);
        float len = 0;
        for (int i = 0; i < n; i++)
        {
            pathData[o + 1 + i] = new Color(points[i].x, points[i].y, points[i].z, 0);
            if (i > 0) len += (points[i] - points[i - 1]).Length;
        }
        // The closing segment is counted only for more than two points. Example: closed
        // (0,0,0),(1,0,0),(1,1,0) gives 1 + 1 + √2.
        if (closed && n > 2) len += (points[0] - points[n - 1]).Length;
        pathData[o] = new Color(n, closed ? 1 : 0, len, 0);
        pathLength[id] = len;
        pathsDirty = true;
    }

    public float PathLength(int id) => (uint)id < MaxPaths ? pathLength[id] : 0;

  /// The point a fraction along it is, on the CPU...  
    public Vec3 PathPoint(int id, float f) =>
        GpuLineCpu.PathAt(pathData, PathPoints, id, f);
    public void SetLevel(int track, float level)
    {
        if ((uint)track >= (uint)MaxTracks) return;
        level = Math.Clamp(level, 0f, 1f);
        // Changes smaller than 0.004 are ignored, so the level texture is not marked for re-upload
        // for them.
        if (MathF.Abs(levels[track].r - level) < 0.004f) return;
        levels[track].r = level;
        levelsDirty = true;
    }

    /// Walk everything live, on the CPU
    public void Trace(double now, GpuLineCpu.SegmentSink sink)
    {
        // Updates `Alive` and `Fill` the same way `Draw` does, then walks the rows on the CPU only
        // when something is live.
        float t = Clock(now);
        int live = 0;
        float fill = 0;
        for (int i = 0; i < endAt.Length;i++)
        if (endAt[i] >= t) { live++; fill += area[i]; }
    Alive = live; Fill=fill;
        if (live > 0)
            GpuLineCpu.Trace(data, Pool, Points, t, SongBeat, BeatSec,
                pathData, levels, boxData, sink, MinWidth);
    }
    /// ... A track's emitter surface, as rows the shader can read...
    public void SetBox(int track, in EmitterSurface s)
    {
        if ((uint)track >= (uint)MaxTracks) return;
        int o = track * BoxTexels;
        // An unbounded surface writes an all-zero centre texel; a bounded one carries alpha 1.
        Color cen = s.Bounded ? new Color(s.At.x, s.At.y, s.At.z, 1f) : default;
        Color c      = new Color(s.A.x, s.A.y, s.A.z, MathF.Max(s.BoxAP, s.PatchAP));
        Color span = new Color(s.B.x, s.B.y, s.B.z, MathF.Max(s.BoxAM, s.PatchAM));
        Color cs = new Color(MathF.Max(s.BoxBP, s.PatchBP), MathF.Max(s.BoxBM, s.PatchBM), s.BoxNP, s.BoxNM);
        // Identical rows leave `boxesDirty` untouched, so no upload follows.
        if (Same(boxData[o], cen) && Same(boxData[o + 1], c) && Same(boxData[o + 2], span) && Same(boxData[o + 3], cs)) return;
        boxData[o] = cen; boxData[o + 1] = c; boxData[o + 2] = span; boxData[o + 3] = cs;
        boxesDirty = true;
    }
    static bool Same(Color a, Color b)
        => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

    public ReadOnlySpan<Color> Boxes => boxData;
    /// The clock's zero (only valid once something has been spawned...)
    public float EpochOffset => double.IsNaN(epoch) ? 0f : (float)epoch; 
    public ReadOnlySpan<Color> Paths => pathData;
    public ReadOnlySpan<Color> Levels => levels;
/// What a line's bounds are on the screen.
    public float ScreenArea(in GpuLine l)
    {
        // The estimate is width times length over distance squared, scaled by `ScreenSr`. Example:
        // widths 0.02 and 0.02, a Polygon with Trail 0.5, and no viewer give 0.02·π/9/2.5 ≈
        // 0.0028.
        float wide = 0.5f * (Math.Abs(l.WidthHead) + Math.Abs(l.WidthTail));   /// radius across, in metres
        float length;                                                          /// along, metres or radians
        switch (l.Kind)
        {
            case GpuLine.Shape.Comet:
            case GpuLine.Shape.Helix:
                length = SpineLength(in l);
                if (l.Kind == GpuLine.Shape.Helix)
                {
                    float coil = MathF.Tau * Math.Abs(l.Wobble) * Math.Abs(l.Extra);
                    length = MathF.Sqrt(length * length + coil * coil);    /// through the coil, over the spine's length
                }
                break;
            case GpuLine.Shape.Ring:
                length =MathF.Tau*(Math.Abs(l.Trail) + 0.6f * Math.Abs(l.Extra) * Reach(l.Drag, l.Life));
/// Split into segments, each draws only its share of the ring
if (l.Segments>1) length*=0.9f/l.Segments;
                break;
            case GpuLine.Shape.Wave:
                length = 2f * l.A.Length;
                break;
            case GpuLine.Shape.Polygon:
                length = MathF.Tau * Math.Abs(l.Trail);
                break;
            case GpuLine.Shape.Orbit:
                length =Math.Abs(l.Trail*l.Extra);
                break;
            case GpuLine.Shape.Bolt:
                length = 1.4f * l.A.Length;
                break;
            case GpuLine.Shape.Lissajous:
                /// Each segment draws its part of the curve:
                length = 1.6f * MathF.Tau * Math.Abs(l.Trail) / Math.Max(1, l.Segments);
                break;
            case GpuLine.Shape.Path:
                // Uses the path's length at spawn time; `Trail` is taken as a fraction of it,
                // capped at 1.
                length = PathLength((int)l.PathId) * Math.Min(Math.Abs(l.Trail), 1f);
                break;
            default:
                length = 0.5f;
                break;
        }
        /// Distance to the viewer, 3 m when there is none
        float range = Viewer == null ? 3f : Math.Max(0.5f, (l.Origin - Viewer.Value).Length);
        return wide * length / (range * range) / ScreenSr;  /// falls off with the square of the distance
    }

    /// How far a drag comet coasts before it stops, by how long has it lived 
    static float Reach(float drag, float life)
        => drag > 0.001f ? (1f - MathF.Exp(-drag * life)) / drag : life;
    
    static float SpineLength(in GpuLine l)
    {
        float v = l.Velocity.Length;
     // Full spine length: coasting distance plus a quarter of |gravity|·life².
     float grow=v*Reach(l.Drag, l.Life)+0.25f * Math.Abs(l.Gravity) * l.Life * l.Life;
/// Trail < 0 is a fraction of the whole length, capped at the whole. 
        if (l.Trail >= 0)
        return Math.Min(grow, (v+0.5f * Math.Abs(l.Gravity) * l.Life) *l.Trail);
        return grow*Math.Min(-l.Trail, 1f);
    }

    /// The axis a line tumbles about, and how fast, both zero if it has none
    static Vec3 Unit(Vec3 axis, float rate, out float r)
    {
        float l = axis.Length;
        // A near-zero axis or a zero rate disables tumbling entirely.
        if (l < 1e-5f || rate == 0f) { r = 0f; return Vec3.Zero; }
        r = rate;
        return axis / l;
    }

    void BuildMesh()
    {
        int pts     = Points;
        // Two vertices per point and two triangles per quad, e.g. Pool 768 and Points 24 give
        // 36,864 vertices and 105,984 indices.
        var verts   = new Vertex[Pool * pts * 2];
        var indices = new uint[Pool * (pts - 1) * 6];
        int v = 0, ix = 0;
        var col     = new Color32(255, 255, 255, 255);

        for (int s = 0; s < Pool; s++)
        {
            uint a = (uint)v;
            for (int i = 0; i < pts; i++)
            {
                // The position holds slot, point index and side (−1 or +1) rather than a place,
                // and the shader turns these into geometry.
                verts[v++] = new Vertex(new Vec3(s, i, -1), Vec3.Zero, Vec2.Zero, col);
                verts[v++] = new Vertex(new Vec3(s, i, 1), Vec3.Zero, Vec2.Zero, col);
            }
            for (int i = 0; i < pts - 1; i++)
            {
                uint q = a + (uint)(i * 2);
                indices[ix++] = q; indices[ix++] = q + 1; indices[ix++] = q + 2;
                indices[ix++] = q + 1; indices[ix++] = q + 3; indices[ix++] = q + 2;
            }
        }

        mesh ??= new Mesh();
        mesh.SetData(verts, indices);
        // The bounds are fixed rather than computed from the vertex positions, which are indices
        // rather than places.
        mesh.Bounds = new Bounds(Vec3.Zero, new Vec3(1000, 1000, 1000));
        meshStale   = false;
        // A rebuild follows a pool resize, so the existing texture is resized and filled with the
        // new rows at once.
        if (tex != null) { tex.SetColors(Texels, Pool, data); Uploads++; dirty = false; }
    }
    /// <summary>
    /// Filled by `StateOf` with the centre, axes, drawn radius, turn and age of a live line.
    /// </summary>
    public struct LineState
    {
        public Vec3 Centre, A, B;
        public float Radius, Turn, Age;
    }
}
