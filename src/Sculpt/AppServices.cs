namespace Sculpt;

using System.Text.Json;
using System.Text.Json.Serialization;
using StereoKit;
using ObtaRen.Analysis;
using ObtaRen.Model;

/// <summary>Hooks for runtime permissions; the microphone counts as granted unless replaced.</summary>
public static class AppPermissions
{
    public static Func<bool> EyeGranted;
    public static System.Action<Action<bool>> RequestMic;
    public static Func<bool> MicGranted = () => true;
}

/// <summary>One shader, one mesh, many soft lines, drawn and cleared each frame.</summary>
public sealed class SoftLines
{
    // The cap is what one mesh will hold.
    public const int MaxPoints = 6000;
    public readonly int Cap;
    public SoftLines(int cap = MaxPoints) { Cap = cap; }

    // Softness rides in uv.x as ±(1 + softness), the half-width in uv.y.
    Vertex[] verts = System.Array.Empty<Vertex>();
    uint[] inds = System.Array.Empty<uint>();
    // A point needs two vertices, and a line of n points n-1 joined sections.
    const int Step = 512;
    int points;
    int indCount;
    readonly System.Collections.Generic.List<(int At, int N)> lines = new();
    Mesh mesh;
    Material material;
    bool shaderMissing;
    public float Intensity = 1f;

    public static System.Action<SoftLines> BeforeDraw;

    public int Points => points;
    public int Dropped { get; private set; }     // lines that didn't fit this frame
    public int LineCount => lines.Count;
    public (int At, int N) Line(int k) => lines[k];
    public void GetPoint(int i, out Vec3 pos, out Color32 col, out float halfWidth, out float softness)
    {
        ref var v = ref verts[i * 2];
        pos = v.pos; col = v.col; halfWidth = v.uv.y; softness = MathF.Abs(v.uv.x) - 1f;
    }
    public void Discard() { points = 0; indCount = 0; Dropped = 0; lines.Clear(); }

    /// <summary>Sets both vertices of point i: pos, norm (along the line) and col, with softness clamped to 0..1.</summary>
    void Put(int i, Vec3 p, Vec3 dir, Color32 col, float thickness, float softness)
    {
        // Softness is stored as 1 plus itself, so uv.x is at least 1 in size and its sign tells
        // the two sides; GetPoint undoes this with Abs minus 1.
        float t = 1f + Math.Clamp(softness, 0f, 1f);
        float hw = thickness / 2f;
        verts[i * 2]     = new Vertex { pos = p, norm = dir, uv = new Vec2(-t, hw), col = col };
        verts[i * 2 + 1] = new Vertex { pos = p, norm = dir, uv = new Vec2(t, hw), col = col };
    }

    void Join(int at, int n)  // quads between neighbours
    {
        // Vertices b and b+1 are the two sides of one point, b+2 and b+3 of the next, so each
        // section is two triangles.
        for (int i = 0; i < n - 1; i++)
        {
            uint b = (uint)((at + i) * 2);
            inds[indCount++] = b; inds[indCount++] = b + 1; inds[indCount++] = b + 2;
            inds[indCount++] = b + 1; inds[indCount++] = b + 3; inds[indCount++] = b + 2;
        }
    }
    /// <summary>A segment.</summary>
    public void Add(Vec3 a, Vec3 b, Color32 col, float thickness, float softness)
    {
        Begin(2, out int at);
        if (at < 0) return;
        Vec3 n = b - a;
        Put(at, a, n, col, thickness, softness); Put(at + 1, b, n, col, thickness, softness);
        Join(at, 2);
    }

    /// <summary>A polyline with its own width and softness per point. Reserves its room up front, or it takes nothing at all.</summary>
    public void Add(ReadOnlySpan<Vec3> pts, ReadOnlySpan<Color32> cols, ReadOnlySpan<float> thickness, ReadOnlySpan<float> softness)
    {
        int n = pts.Length;
        if (n < 2) return;
        Begin(n, out int at);
        if (at < 0) return;
        for (int i = 0; i < n; i++)
        {
            // Norm is the tangent.
            Vec3 d = pts[Math.Min(i + 1, n - 1)] - pts[Math.Max(i - 1, 0)];
            Put(at + i, pts[i], d, cols[i], thickness[i], softness[i]);
        }
        Join(at, n);
    }
    /// <summary>Same line, same width and softness all the way.</summary>
    public void Add(ReadOnlySpan<Vec3> pts, ReadOnlySpan<Color32> cols, float thickness, float softness)
    {
        int n = pts.Length; if (n < 2) return;
        Begin(n, out int at); if (at < 0) return;
        for (int i = 0; i < n; i++)
        {
            Vec3 d = pts[Math.Min(i + 1, n - 1)] - pts[Math.Max(i - 1, 0)];
            Put(at + i, pts[i], d, cols[i], thickness, softness);
        }
        Join(at, n);
    }

    /// <summary>Reserve room for a line you're about to fill, growing the buffers in steps.</summary>
    void Begin(int n, out int at)
    {
        at = -1;
        // All or nothing: a line over the cap is counted in Dropped and gets at = -1, so callers
        // must check at before writing.
        if (points + n > Cap) { Dropped++; return; }   // a line that doesn't fit takes nothing

        int wanted = points + n;
        if (verts.Length < wanted * 2)
        {
            // Rounds the point count up to a multiple of Step, so 600 points become 1024 and the
            // buffers grow rarely; indices get six per point, which covers two triangles per
            // joined section.
            int extra = (wanted + Step - 1) / Step * Step;
            System.Array.Resize(ref verts, extra * 2);
            System.Array.Resize(ref inds, extra * 6);
        }

        at = points;
        points += n;
        lines.Add((at, n));
    }

    /// <summary>How far the stroke has gone: point count and line count.</summary>
    public int Mark => points;
    public int LineMark => lines.Count;

    /// <summary>The new lines go to <paramref name="cache"/>, with each point's velocity when the lines match the last capture.</summary>
    public void Capture(LineCache cache, int fromPoint, int fromLine, double t)
    {
        int n = points - fromPoint, nl = lines.Count - fromLine;
        // Velocities are only taken when the point count, line count and every line's length match
        // the last capture and time has moved forward; otherwise each point would be paired with
        // an unrelated old point.
        bool sameLines = cache.Valid && n == cache.Points && nl == cache.Lines && t > cache.T;
        if (sameLines) for (int i = 0; i < nl; i++) if (lines[fromLine + i].N != cache.Counts[i]) { sameLines = false; break; }
        cache.Ensure(n, nl);
        float rate = sameLines ? (float)(1.0 / (t - cache.T)) : 0f;
        // Vertex i*2 is the first of a point's pair; with no match or no elapsed time the velocity
        // is zero, so a replay draws the snapshot where it was captured.
        for (int i = 0; i < n; i++) cache.Vel[i] = rate > 0 ? (verts[(fromPoint + i) * 2].pos - cache.V[i * 2].pos) * rate : Vec3.Zero;
        // The old positions are read above before this copy overwrites them, so the copy has to
        // come after the velocity step.
        System.Array.Copy(verts, fromPoint * 2, cache.V, 0, n * 2);
        for (int k = 0; k < nl; k++) cache.Counts[k] = lines[fromLine + k].N;
        cache.Points = n; cache.Lines = nl; cache.T = t; cache.Valid = true;
    }

    /// <summary>Re-adds the cached lines, moved along their velocity by the time since capture, at most MaxAhead.</summary>
    public void Replay(LineCache cache, double t)
    {
        if (!cache.Valid || cache.Points == 0) return;
        // The time since capture is held to 0..MaxAhead, so a stale snapshot stops drifting
        // instead of flying off; a replay before capture time stays put.
        float ahead = (float)Math.Clamp(t - cache.T, 0, cache.MaxAhead);
        int k = 0;
        for (int i = 0; i < cache.Lines; i++)
        {
            int n = cache.Counts[i];
            // A line that no longer fits is skipped, but k still advances past its points so the
            // later lines read the right cached points.
            Begin(n, out int at);
            if (at >= 0) { for (int j = 0; j < n; j++) { Vec3 d = cache.Vel[k + j] * ahead;
                ref Vertex a = ref verts[(at + j) * 2];     a = cache.V[(k + j) * 2];     a.pos += d;
                ref Vertex b = ref verts[(at + j) * 2 + 1]; b = cache.V[(k + j) * 2 + 1]; b.pos += d; }
              Join(at, n); }
            k += n;
        }
    }

    public void Draw()                           // draws what was added, then clears it
    {
        BeforeDraw?.Invoke(this);
        // Every path out of Draw empties the lines, so what is added lasts only one frame, even
        // with no shader or nothing to draw.
        if (points <= 0) { points = 0; indCount = 0; Dropped = 0; lines.Clear(); return; }
        if (shaderMissing) { points = 0; indCount = 0; Dropped = 0; lines.Clear(); return; }
        if (material == null)
        {
            Shader shader = Shader.FromFile("soft_line.hlsl");
            // A missing shader is remembered and never looked up again; later frames are just
            // cleared.
            if (shader == null) { shaderMissing = true; Log.Warn("SoftLines: soft_line shader missing."); }
            else
            {
                material = new Material(shader) { Transparency = Transparency.Add, DepthWrite = false, FaceCull = Cull.None };
                mesh = new Mesh { KeepData = false };
            }
        }

        if (material != null && mesh != null)
        {
            material.SetFloat("intensity", Intensity);
            // The index tail past indCount is cleared, so triangles left from a busier frame
            // become degenerate instead of drawing old vertices.
            System.Array.Clear(inds, indCount, inds.Length - indCount);
            mesh.SetVerts(verts, false);
            mesh.SetInds(inds);
            // Huge, fixed bounds: the verts change every frame.
            mesh.Bounds = new Bounds(Vec3.Zero, new Vec3(100, 100, 100));
            mesh.Draw(material, Matrix.Identity);
        }
        points = 0; indCount = 0; Dropped = 0; lines.Clear();
    }
}

/// <summary>A snapshot of a run of lines with per-point velocity, so they can be replayed between captures.</summary>
public sealed class LineCache
{
    internal Vertex[] V = System.Array.Empty<Vertex>();        internal int[] Counts = System.Array.Empty<int>();
    internal int Points, Lines;
    internal double T;
    internal bool Valid;
    internal Vec3[] Vel = System.Array.Empty<Vec3>();
    public float Phase, MaxAhead = 0.05f;                     // the cadence offset among caches, and how far past the capture time a replay may extrapolate
    public LineCache() { }
    /// <summary>
    /// Slots are spread by the golden-ratio fraction, so slot 1 gets 0.618 and slot 2 0.236, and
    /// caches with the same rate capture on different frames.
    /// </summary>
    public LineCache(int slot) { Phase = (slot * 0.618034f) % 1f; }   // different caches fall due on different frames
    public void Reset() { Valid = false; Points = Lines = 0; tick = long.MinValue; }

    // The capture cadence: Due says whether to capture again now; a different owner starts over.
    long tick = long.MinValue; double key = double.MinValue;
    public bool Due(double now, float hz, double owner = 0)
    {
        // A new owner key drops the snapshot, so one cache is never replayed for another owner's
        // lines.
        if (owner != key) { key = owner; Reset(); }
        // A rate of zero or less captures every frame.
        if (hz <= 0) return true;
        // The tick changes once per 1/hz seconds; at 10 Hz, times 1.00 and 1.05 with phase 0 both
        // fall in tick 10.
        long tk = (long)Math.Floor(now * hz + Phase);
        if (Valid && tk == tick) return false;
        // Replays may run one and a half capture periods ahead, so one late capture does not
        // freeze the lines.
        tick = tk; MaxAhead = 1.5f / hz; return true;
    }
    internal void Ensure(int n, int nl)
    {
        // Grows by half again over the need, and at least to 16 points, so captures that change
        // size a little don't reallocate each time.
        if (V.Length < n * 2) { int extra = Math.Max(n, 16) * 3 / 2; System.Array.Resize(ref V, extra * 2); System.Array.Resize(ref Vel, extra); }
        if (Counts.Length < nl) System.Array.Resize(ref Counts, Math.Max(nl, 4) * 2);
    }
}

/// <summary>Hue, saturation and value in 0..1 to a colour; hue spans red to blue, saturation and value are kept off zero.</summary>
public static class ColourMap
{
    public static Color For(double hue, double saturation, double value) => Hsv(
        (float)(Math.Clamp(hue, 0, 1) * 240.0 / 360.0),
        (float)(0.25 + 0.75 * Math.Clamp(saturation, 0, 1)),
        (float)(0.25 + 0.75 * Math.Clamp(value, 0, 1)));

    public static Color Hsv(float h, float s, float v)
    {
        // Hue wraps into 0..1, negatives too, before being split into six sectors; the Min keeps
        // rounding at 6 in the last one.
        h = (h % 1f + 1f) % 1f * 6f;
        int i = Math.Min(5, (int)h);
        float f = h - i;
        float p = v * (1 - s), q = v * (1 - s * f), tc = v * (1 - s * (1 - f));
        var (r, g, b) = i switch
        {
            0 => (v, tc, p), 1 => (q, v, p), 2 => (p, v, tc),
            3 => (p, q, v), 4 => (tc, p, v), _ => (v, p, q),
        };
        return new Color(r, g, b, 1f);
    }
}

/// <summary>Sounds saved as JSON files in folders under the library root.</summary>
public static class UserLibrary
{
    public static string RootOverride;
    public static string Root => RootOverride ?? Path.Combine(PlatformPaths.UserFolder(), "Sound library");

    public const string DefaultFolder = "My sounds";

    public static string ToJson(Entry e) => JsonSerializer.Serialize(e, Json);
    public static Entry FromJson(string json) => JsonSerializer.Deserialize<Entry>(json, Json);

    /// <summary>Folders, "My sounds" first and always created, the rest by name.</summary>
    public static IReadOnlyList<string> Folders()
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Root, DefaultFolder));
            return Directory.GetDirectories(Root).Select(Path.GetFileName).Where(n => n != null)
                .Select(n => n!)
                .OrderBy(n => n == DefaultFolder ? "" : n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return new[] { DefaultFolder }; }
    }

    /// <summary>Sound names in a folder, sorted by name.</summary>
    public static IReadOnlyList<string> Sounds(string folder)
    {
        try
        {
            string dir = Path.Combine(Root, folder);
            if (!Directory.Exists(dir)) return System.Array.Empty<string>();
            return Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension).Where(n => n != null).Select(n => n!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>A sound name not used in any folder.</summary>
    public static string NextName(string prefix = "#R")
    {
        var taken = Folders().SelectMany(Sounds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names are compared across all folders ignoring case; with #R1 and #R2 taken this returns
        // #R3.
        for (int n = 1; ; n++) if (!taken.Contains(prefix + n)) return prefix + n;
    }

    /// <summary>A folder name never used; empty folders count.</summary>
    public static string NextFolderName()
    {
        var taken = Folders().ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int n = 1; ; n++) if (!taken.Contains("#F" + n)) return "#F" + n;
    }

    public static string Clean(string name) { name = PlatformPaths.SafeName(name ?? "").Trim(); foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-'); return name.Length > 0 ? name : "#"; }

    /// <summary>An empty folder goes; one holding sounds stays, and the default one stays always.</summary>
    public static bool DeleteEmptyFolder(string name)
    {
        try
        {
            name = Clean(name);
            if (string.Equals(name, DefaultFolder, StringComparison.OrdinalIgnoreCase)) return false;
            string dir = Path.Combine(Root, name);
            // A folder holding anything at all, files or subfolders, is kept.
            if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) return false;
            // Every change bumps Version so views built from an older version know to rebuild.
            Directory.Delete(dir); Version++; return true;
        }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return false; }
    }

    public static bool CreateFolder(string name)
    {
        try { Directory.CreateDirectory(Path.Combine(Root, Clean(name))); return true; }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return false; }
    }

    /// <summary>Anything already at that path.</summary>
    public static bool Exists(string folder, string name) => File.Exists(PathOf(folder, name));
    static string PathOf(string folder, string name) => Path.Combine(Root, Clean(folder), Clean(name) + Ext);

    /// <summary>Overwrites. detectedRootMidi is the detected pitch, resolution is what the sound was sculpted at.</summary>
    public static string Save(string folder, string name, Sound sound, int detectedRootMidi, float? resolution = null)
    {
        folder = Clean(folder); name = Clean(name);
        Directory.CreateDirectory(Path.Combine(Root, folder));
        File.WriteAllText(PathOf(folder, name), JsonSerializer.Serialize(new Entry(sound, detectedRootMidi, resolution), Json));
        Version++;
        return name;
    }

    const string Ext = ".json";

    /// <summary>The file a sound lives in.</summary>
    public static string FileOf(string folder, string name) => PathOf(folder, name);

    /// <summary>Keeps what's already there (name 2, 3...) so an import never overwrites a sound.</summary>
    public static string ImportJson(string folder, string name, string json)
    {
        var (sound, root, res) = ParseImport(json);
        string baseName = Clean(name), unique = baseName;
        // Suffixes start at 2: "Bass", then "Bass 2", "Bass 3".
        for (int n = 2; Exists(folder, unique); n++) unique = $"{baseName} {n}";
        return Save(folder, unique, sound, root, res);
    }

    /// <summary>A library entry or a bare sound; bad input throws before anything is kept.</summary>
    public static (Sound Sound, int RootMidi, float? Resolution) ParseImport(string json)
    {
        Sound sound = null; int root = -1; float? resolution = null;
        // An entry is tried first; if it fails or has no sound the text is read as a bare sound,
        // and a sound with no layers and no hits is refused.
        try { var e = JsonSerializer.Deserialize<Entry>(json, Json); if (e?.Sound != null) { sound = e.Sound; root = e.DetectedRootMidi; resolution = e.Resolution; } } catch { }
        if (sound == null) { try { sound = JsonSerializer.Deserialize<Sound>(json, Json); } catch { } }
        if (sound == null || (sound.Layers.Count == 0 && sound.Hits.Count == 0)) throw new InvalidDataException("That file isn't a ElmeZo sound.");
        // A bare sound has no detected root, so the sound's own root is used.
        if (root < 0) root = sound.RootMidi;
        return (sound, root, resolution);
    }

    public sealed record Entry(Sound Sound, int DetectedRootMidi, float? Resolution = null, string Analyzer = null);

    public static Sculpted Load(string folder, string name)
        => Load(folder, name, out _);
    public static Sculpted Load(string folder, string name, out float? resolution)
    {
        var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(PathOf(folder, name)), Json)
            ?? throw new InvalidDataException($"'{name}' could not be read.");
        resolution = entry.Resolution;
        // The analysis isn't stored; an empty one stands in.
        return new Sculpted(new FrameAnalysis(), entry.Sound, entry.DetectedRootMidi);
    }

    public static bool Move(string folder, string name, string toFolder)
    {
        try { string to = PathOf(toFolder, name); Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Move(PathOf(folder, name), to, true); Version++; return true; }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return false; }
    }

    public static string Rename(string folder, string name, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName)) return "Type a name first.";
        // The same name exactly is nothing to do; a change of case alone is allowed past the clash
        // check below.
        newName = Clean(newName); if (string.Equals(newName, Clean(name), StringComparison.Ordinal)) return null;
        if (Exists(folder, newName) && !string.Equals(newName, Clean(name), StringComparison.OrdinalIgnoreCase)) return $"There is already a sound called {newName} in {folder}.";
        try { File.Move(PathOf(folder, name), PathOf(folder, newName), true); Version++; return null; }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return "Could not rename it: " + e.Message; }
    }

    public static bool Delete(string folder, string name)
    {
        try { File.Delete(PathOf(folder, name)); Version++; return true; }
        catch (Exception e) { Log.Warn($"User library: {e.Message}"); return false; }
    }

    /// <summary>Advances on every change; what is showing compares it to what it last built from.</summary>
    public static int Version { get; private set; }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
}
