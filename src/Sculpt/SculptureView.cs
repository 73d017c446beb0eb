/*
 * Turns one Sound into cached line geometry and replays it each frame through StereoKit's
 * immediate-mode Lines and Text. Build fits a mapping from the sound's extents: a time window, a
 * loudness range 48 dB deep, a pitch scale for the coil spine, and the depth extents.
 * FreezeMapping keeps that mapping on later builds. Build then fills the dots, segments,
 * polylines, markers and coils lists, using the ribbon builder or the coil builder according to
 * Style. Draw, DrawPicture and DrawThumbnail only read those lists, so Build must run again after
 * Style or the sound changes. Map is the one coordinate function that the builders and the hit
 * helpers share.
 */
using StereoKit;
using ObtaRen.Analysis;
using ObtaRen.Model;

namespace Sculpt;

/// <summary>
/// Renders a sculpture as lines in a room-scale space. In the graph view left–right is time,
/// up–down is loudness and depth is pitch; in the coil view pitch sets the height instead.
///
/// An envelope's colour at an instant is its hue, saturation and value evaluated there.
/// </summary>
public sealed class SculptureView
{
    // One material shared by every backdrop.
    private static Material? backdropMaterial;
    /// <summary>
    /// TimeToX sends t0 to -0.3 and t1 to +0.3, so the canvas is centred on x = 0.
    /// </summary>
    public const float Width = 0.6f;    // time
    /// <summary>
    /// The y span between dbFloor (y = 0) and dbTop; the coil view also caps the spine's pitch
    /// range from it.
    /// </summary>
    public const float Height = 0.25f; // dB
    /// <summary>
    /// Graph-view depth: one octave up moves 0.12 m toward negative z, so +1200 cents lands at z =
    /// -0.12.
    /// </summary>
    public const float DepthPerOctave = 0.12f; // z per octave

    // The dynamic range below the loudest value in the sound.
    private const double DbRange = 48;

    /// <summary>
    /// The fraction by which envelope dot offsets shrink at the trough of a modulation cycle, so
    /// the ridge factor runs from 0.65 to 1.
    /// </summary>
    private const float RidgeDepth = 0.35f;
    /// <summary>
    /// Ribbon sample spacing in seconds: 60 samples a second when steady, up to 240 under fast
    /// modulation.
    /// </summary>
    private const double SteadyStep = 1.0 / 60;
    private const double MinStep = 1.0 / 240;
    /// <summary>
    /// Samples per modulation cycle. At 20 Hz, 1/(6·20) ≈ 0.0083 s lies inside the clamp; at 5 Hz,
    /// 1/30 is clamped down to SteadyStep.
    /// </summary>
    private const double RingsPerCycle = 6;
    private const float LineDot = 0.0035f;
    private const float EnvelopeDot = 0.0025f;
    private const float PointDot = 0.007f;
    /// <summary>
    /// Only every third ribbon sample gets a faint drop line to the floor.
    /// </summary>
    private const int DropEvery = 3;

    /// <summary>
    /// The spine rises 0.08 m per octave before zoom; Build may shrink this so the pitch range
    /// fits.
    /// </summary>
    public const float CoilPerOctave = 0.08f;
    /// <summary>
    /// The x advance per full turn before TurnScale; with 24 points per turn one step is about
    /// 0.00021 m.
    /// </summary>
    private const float CoilTurn = 0.005f;
    private const int CoilPointsPerTurn = 24;
    /// <summary>
    /// ry follows loudness within these limits, rz follows hue, and Value picks a depth between
    /// CoilNearZ and CoilFarZ.
    /// </summary>
    private const float CoilMinRy = 0.003f;
    private const float CoilMaxRy = 0.04f;
    private const float CoilBrightRz = 0.01f;
    private const float CoilDarkRz = 0.04f;
    private const float CoilNearZ = 0.03f;
    private const float CoilFarZ = -0.07f;

    /// <summary>
    /// The time window mapped across Width. It starts at 0..1, so TimeToX has a nonzero span before
    /// the first Build.
    /// </summary>
    private double t0, t1 = 1;
    /// <summary>
    /// Build sets dbTop to the loudest point or hit and dbFloor to 48 dB below it.
    /// </summary>
    private double dbFloor = -60, dbTop;
    private string rootName = "";
    /// <summary>
    /// The depth extents of the built geometry plus 2 cm. They place the depth axis, the backdrop
    /// and the range of the scale lines, and are only refit when the mapping is not frozen.
    /// </summary>
    private float zNear, zFar;
    public float TurnScale { get; set; } = 1;
    public float ThicknessScale { get; set; } = 1;
    /// <summary>
    /// The MIDI note of the sound's root; DrawScaleLines counts semitones from it.
    /// </summary>
    private int scaleRoot = 60;
    /// <summary>
    /// Set once Build has found any time; HasSound and every draw method check it.
    /// </summary>
    private bool built;

    /// <summary>How far the envelope dots sit off the ribbon line at the least.</summary>
    public const float BaseRadius = 0.003f;
    /// <summary>
    /// The sound's tuning centre in cents; thumbnails leave it at zero.
    /// </summary>
    private double scaleCentre;

    private const float ScaleBack = 0.03f;

    /// <summary>
    /// Auto-tuned voiced layers flattened onto the scale pane; they are drawn only while Scale is
    /// set.
    /// </summary>
    private readonly List<LinePoint[]> shadowLines = new();

    // How the pitch axis is scaled in the coil spine: metres per cent, and where the spine
    // is centred so a voice stays roughly on screen.
    private double pitchBase = 0.12, metresPerCent = CoilPerOctave / 1200.0;

    /// <summary>Scales how far a cent reaches along the coil's pitch axis.</summary>
    public float PitchZoom { get; set; } = 1;
    public ViewStyle Style { get; set; } = ViewStyle.Graph;

    /// <summary>A sound's layout is kept once it has one, so it is not refit as it changes.</summary>
    public bool FreezeMapping { get; set; }
    public bool HasSound => built;

    /// <summary>Draws as a miniature: no backdrop, frame or guide lines.</summary>
    public bool Thumbnail { get; set; }

    /// <summary>The scale whose pitches are drawn as guide lines, if any.</summary>
    public KeyScale? Scale { get; set; }

    /// <summary>Draws coil tubes in grey.</summary>
    public bool GreyRibbons { get; set; }

    /// <summary>
    /// With a scale in the coil view, the backdrop moves onto the pane the scale lines use;
    /// otherwise it sits 1 cm behind the farthest geometry.
    /// </summary>
    private float BackPaneZ =>
        Scale is not null && Style == ViewStyle.Coil ? PaneZ
            : zFar - 0.01f;
    /// <summary>
    /// At least 10 cm back: zFar = -0.05 gives -0.10, and zFar = -0.2 gives -0.21.
    /// </summary>
    private float PaneZ => Math.Min(zFar - 0.01f, -0.10f);
    /// <summary>
    /// Scale lines sit 2 mm in front of the pane so the backdrop does not cover them.
    /// </summary>
    private float ScalePaneZ => PaneZ + 0.002f;

    public IReadOnlyList<LinePoint[]> Polylines => polylines;
    public IReadOnlyList<LinePoint[]> ShadowLines => shadowLines;
    public IReadOnlyList<(Vec3 p, Color col)> Markers => markers;

    /// <summary>Where markers sit — on the coil's near face in the coil view.</summary>
    public float MarkerZ => Style == ViewStyle.Coil ? CoilNearZ : 0;
    public float BackZ => zFar;
    /// <summary>
    /// The back of the laid-out geometry minus the 3 cm margin, set together with zNear and zFar.
    /// </summary>
    public float LayoutBackZ { get; private set; }

    /// <summary>Seconds of music across one metre of canvas.</summary>
    public double SecondsPerMetre => (t1 - t0) / Width;

    /// <summary>
    /// Unvoiced points carry NaN pitch and are drawn at zero cents. Coil: y comes from pitch and z
    /// from value; value 0.85 gives z = 0.03 + (-0.10)(0.15) = 0.015. Graph: y comes from loudness
    /// and z from pitch.
    /// </summary>
    public Vec3 Map(double t, double db, double cents, double value = 0.85)
    {
        if (double.IsNaN(cents)) cents = 0;
        if (Style == ViewStyle.Coil)
        {
            // Coils stand on a spine: time sets the position along it, pitch its height.
            // Value sets depth: full value sits at the near face, none further back.
            float z = (CoilFarZ - CoilNearZ)
                * (float)(1 - Math.Clamp(value, 0, 1));
            return new Vec3(TimeToX(t), (float)(pitchBase + cents * metresPerCent), CoilNearZ + z);
        }
        // The clamp lets a value louder than dbTop rise to 1.5 × Height. Example: 12 dB below the
        // top gives 36/48 = 0.75, so y = 0.1875.
        float y = (float)Math.Clamp((db - dbFloor) / (dbTop - dbFloor), 0, 1.5) * Height;
        float z3 = -(float)(cents / 1200.0) * DepthPerOctave;
        return new Vec3(TimeToX(t), y, z3);
    }

    /// <summary>
    /// Linear: t0 maps to -0.3, t1 to +0.3 and the midpoint to 0; XToTime inverts it.
    /// </summary>
    public float TimeToX(double t) => (float)((t - t0) / (t1 - t0)) * Width - Width / 2;

    /// <summary>Shift the whole view so a moment lands under a given x — the swipe that pans it.</summary>
    public void PanTimeTo(double t, float x)
    {
        // Moves both ends by the same amount, so the window length and scale stay as they were.
        // Example: if x maps to 2.0 s and t is 3.0 s, the window slides 1 s later.
        double shift = t - XToTime(x);
        t0 += shift;
        t1 += shift;
    }

    /// <summary>A loop marker: an upright line with inward ticks at both ends and a small triangle above.</summary>
    private void DrawLoopMarker(float x, int inward, float z)
    {
        // Red when LoopCrossed is set, green otherwise.
        Color32 col = LoopCrossed
            ? new Color32(255, 90, 90, 255) // the loop markers are crossed
            : new Color32(80, 220, 120, 255);
        Lines.Add(new Vec3(x, 0, z), new Vec3(x, Height, z), col, 0.0015f);
        Lines.Add(new Vec3(x, 0, z), new Vec3(x + inward * 0.008f, 0, z), col, 0.0015f);
        Lines.Add(new Vec3(x, Height, z), new Vec3(x + inward * 0.008f, Height, z), col, 0.0015f);
        // A small triangle above the marker, pointing inward.
        const float tipY = Height + 0.012f;
        var top = new Vec3(x, tipY + PointDot, z);
        var bottom = new Vec3(x, tipY - PointDot, z);
        var tip = new Vec3(x + inward * 0.012f, tipY, z);
        Lines.Add(top, bottom, col, 0.002f);
        Lines.Add(bottom, tip, col, 0.002f);
        Lines.Add(tip, top, col, 0.002f);
    }

    /// <summary>
    /// Inverses of the graph mappings. YToDb does not undo the 0..1.5 clamp, and none of them hold
    /// for the coil view's pitch or depth.
    /// </summary>
    public double XToTime(float x) => t0 + (x + Width / 2) / Width * (t1 - t0);
    public double YToDb(float y) => dbFloor + y / Height * (dbTop - dbFloor);
    public static double ZToCents(float z) => -z / DepthPerOctave * 1200;
    /// <summary>What one dB of change moves the view by.</summary>
    public float YPerDb => (float)(Height / (dbTop - dbFloor));

    /// <summary>What one cent moves the view by: 0.1 mm per cent.</summary>
    public static float ZPerCent => 0.0001f;

    /// <summary>What a vibrato deviation moves the view by.</summary>
    public static float VibratoZPerCent => ZPerCent * VibratoZoom;

    /// <summary>The front of the layout in depth.</summary>
    public float FrontZ => zNear;
    public bool HideTimeLine { get; set; } = false;
    public bool HideRootLine { get; set; } = false;
    public bool LoopCrossed { get; set; } = false;
    /// <summary>
    /// Before any Build this is the bare canvas, 0.1 m deep; Build replaces it with the axes plus
    /// geometry plus a 3 cm margin.
    /// </summary>
    public Bounds Bounds { get; private set; } = new(new Vec3(0, Height / 2, 0), new Vec3(Width, Height, 0.1f));

    /// <summary>What the drawn content actually covers.</summary>
    public Bounds ContentBounds { get; private set; } = new(new Vec3(0, Height / 2, 0), new Vec3(Width, Height, 0.1f));

    public bool ShowLoopStart { get; set; } = true;
    public bool ShowLoopEnd { get; set; } = true;
    /// <summary>
    /// Cached geometry refilled by each Build. Dots are drawn with Dot, segments as single lines,
    /// polylines as strips, markers once per point or hit, and coils keep each tube path with its
    /// start x and step so the playhead can find its index.
    /// </summary>
    private readonly List<(Vec3 p, Color32 col, float size)> dots = new();
    private readonly List<(Vec3 a, Vec3 b, Color32 col, float size)> segments = new();
    private readonly List<LinePoint[]> polylines = new();
    /// <summary>
    /// A scratch buffer reused by BuildRibbon for each layer.
    /// </summary>
    private readonly List<double> sampleTimes = new();
    private readonly List<(Vec3 p, Color col)> markers = new();
    private readonly List<(LinePoint[] points, float startX, float step)> coils = new();

    /// <summary>The backdrop's opacity; zero leaves it out.</summary>
    public float BackdropOpacity { get; set; } = 0.92f;
    public float BackdropBelow { get; set; } = 0.16f;
    private static readonly Color BackdropColour = new(0.03f, 0.035f, 0.05f, 1.0f);

    /// <summary>The least luminance a drawn colour is lifted to.</summary>
    public static double MinLuminance = 0.12;

    public enum ColourView { Full, Brightness, Tone, Space }
    public enum ViewStyle { Graph, Coil }
    public ColourView Colours { get; set; } = ColourView.Full;

    /// <summary>How much a picture is stretched vertically.</summary>
    public const float PictureStretch = 1.8f;

    /// <summary>How far the backdrop's top is pulled down.</summary>
    public const float BackdropTopTrim = 0.1f;

    /// <summary>How much the vibrato depth is exaggerated.</summary>
    public const float VibratoZoom = 4;

    /// <summary>
    /// Key and Pads hold pitch classes 0..11 counted from KeyRoot, as DrawScaleLines reads them.
    /// </summary>
    public sealed record KeyScale(int KeyRoot, int[] Key, int[] Pads);

    /// <summary>A point's position flattened onto the scale-line pane.</summary>
    private Vec3 OnScaleLines(Point p, float lift)
    {
        // Coil: keeps x and y and pushes z onto the scale pane plus the lift. Graph: keeps x and z
        // and sets y to the lift, flattening onto the floor.
        Vec3 v = Map(p.Time, p.LoudnessDb,
            double.IsNaN(p.PitchCents) ? 0 : p.PitchCents, p.Value);
        if (Style == ViewStyle.Coil) v.z = ScalePaneZ + lift;
        else                         v.y = lift;
        return v;
    }

    private static Color Opposite(Color c)
    {
        // Each channel is reflected about the midpoint of its max and min. This keeps the range
        // and turns the hue halfway round: (0.9, 0.2, 0.5) becomes (0.2, 0.9, 0.6).
        float hi = Math.Max(c.r, Math.Max(c.g, c.b));
        float lo = Math.Min(c.r, Math.Min(c.g, c.b));
        return new Color(hi + lo - c.r, hi + lo - c.g, hi + lo - c.b, c.a);
    }

    private static Color Greyed(Color c)
    {
        // The mean of the channels, darkened to 70%.
        float g = (c.r + c.g + c.b) / 3f * 0.7f;
        return new Color(g, g, g, c.a);
    }

    public float PictureHalfDepth(Vec2 box)
    {
        // Uses the same fit as DrawPicture. Example: content 0.6 × 0.2 in a 0.3 × 0.2 box gives h
        // = 0.36 and s = min(0.46, 0.444) = 0.444.
        if (!HasSound) return 0;
        Bounds b = ContentBounds;
        float w = Math.Max(0.05f, b.dimensions.x), h = Math.Max(0.02f, b.dimensions.y) * PictureStretch;
        float s = Math.Min(box.x * 0.92f / w, box.y * 0.80f / h);
        return s * b.dimensions.z / 2;
    }

    public float PictureHalfHeight(Vec2 box)
    {
        if (!HasSound) return 0;
        Bounds b = ContentBounds;
        float w = Math.Max(0.05f, b.dimensions.x), h = Math.Max(0.02f, b.dimensions.y) * PictureStretch;
        float s = Math.Min(box.x * 0.92f / w, box.y * 0.80f / h);
        // Includes the vertical stretch, unlike the depth result.
        return s * PictureStretch * b.dimensions.y / 2;
    }

    /// <summary>
    /// A coil thumbnail whose turns are three times as long and whose lines are thinner.
    /// </summary>
    public static SculptureView NewPicture() => new() { Style = ViewStyle.Coil, Thumbnail = true, TurnScale = 3, ThicknessScale = 0.45f };
    /// <summary>
    /// Loudness at the floor gives 3 mm and at the top 40 mm; the 1.3 clamp allows up to 0.0511 m
    /// for louder values.
    /// </summary>
    public float CoilRy(double db) => CoilMinRy + (CoilMaxRy - CoilMinRy) * (float)Math.Clamp((db - dbFloor) / (dbTop - dbFloor), 0.0, 1.3);
    /// <summary>
    /// Hue 0 gives 0.04 m of depth radius and hue 1 gives 0.01 m, so higher hue flattens the tube
    /// front to back.
    /// </summary>
    public static float CoilRz(double hue) => CoilDarkRz + (CoilBrightRz - CoilDarkRz) * (float)Math.Clamp(hue, 0, 1);

    /// <summary>An integer hash mapped to [0, 1].</summary>
    private static double Hash01(uint x)
    {
        // A deterministic integer mix: the same input gives the same jitter on every rebuild, so
        // shapes do not flicker.
        x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
        return x / 4294967295.0;
    }

    /// <summary>
    /// Hits use brightness as hue and a fixed saturation of 0.35, matching both hit builders.
    /// </summary>
    public Color HitColour(HitPoint hit) => PointColour(hit.Brightness, 0.35, hit.Value);

    /// <summary>
    /// Depth comes from Sculptor.HitSpace passed as the value, the same as in BuildCoilHit.
    /// </summary>
    public Vec3 HitPosition(HitPoint hit, Sound sound) =>
        Map(hit.Time, hit.LoudnessDb, Sculptor.HitCents(hit, sound), Sculptor.HitSpace(hit, sound));

    /// <summary>Whether a cube-shaped tool touches a point, counting the coil's radii in the coil view.</summary>
    public bool TouchesCube(Vec3 centre, double db, double hue, Vec3 tool, float half)
    {
        Vec3 d = tool - centre;
        float ry = 0, rz = 0;
        if (Style == ViewStyle.Coil) { ry = CoilRy(db); rz = CoilRz(hue); }
        // An axis-aligned box test; in the coil view the y and z limits grow by the tube's radii
        // at that loudness and hue.
        return Math.Abs(d.x) < half && Math.Abs(d.y) < half + ry && Math.Abs(d.z) < half + rz;
    }

    public float Gap(Vec3 centre, double db, double hue, Vec3 tool)
    {
        Vec3 d = tool - centre;
        // In the graph view this is the plain distance to the centre.
        if (Style != ViewStyle.Coil) return d.Length;
        float ry = CoilRy(db), rz = CoilRz(hue);
        float r = MathF.Sqrt(d.y * d.y + d.z * d.z);
        float surface = 0;
        if (r > 1e-6f)
        {
            float cy = d.y / r, cz = d.z / r;
            // s is the ellipse radius in the direction of the tool. Example: ry = 0.02, rz = 0.04,
            // tool 0.05 straight above gives s = 0.02 and a gap of 0.03.
            float s = 1 / MathF.Sqrt(cy * cy / (ry * ry) + cz * cz / (rz * rz));
            // Inside the tube the gap is zero; a tool on the spine itself counts only its x
            // distance.
            surface = Math.Max(0, r - s);
        }
        return MathF.Sqrt(d.x * d.x + surface * surface);
    }

    private Color PointColour(double hue, double saturation, double value)
    {
        // The Brightness, Tone and Space views show one channel as grey.
        Color c = Colours switch
        {
            ColourView.Brightness => Grey(hue),
            ColourView.Tone => Grey(saturation),
            ColourView.Space => Grey(value),
            _ => ColourFor(hue, saturation, value),
        };
        // Lifted for visibility, then converted to linear for StereoKit.
        return Visible(c).ToLinear();
    }

    /// <summary>Lift a colour toward white just enough to be seen against a black field.</summary>
    public static Color Visible(Color c)
    {
        // Approximates sRGB decoding with a 2.2 power, then weights the channels by Rec. 709
        // luminance.
        static double Lin(double v) => Math.Pow(Math.Clamp(v, 0, 1), 2.2);
        static double L(Color x) => 0.2126 * Lin(x.r) + 0.7152 * Lin(x.g) + 0.0722 * Lin(x.b);
        if (L(c) >= MinLuminance) return c;
        // A twelve-step bisection for the least blend toward white that reaches the threshold,
        // precise to about 1/4096. Pure black needs t ≈ 0.38.
        double lo = 0, hi = 1;
        for (int i = 0; i < 12; i++)
        {
            double t = (lo + hi) / 2;
            Color x = new((float)(c.r + (1 - c.r) * t), (float)(c.g + (1 - c.g) * t), (float)(c.b + (1 - c.b) * t), c.a);
            if (L(x) >= MinLuminance) hi = t; else lo = t;
        }
        // Returns the upper bound, so the result always meets MinLuminance.
        return new((float)(c.r + (1 - c.r) * hi), (float)(c.g + (1 - c.g) * hi), (float)(c.b + (1 - c.b) * hi), c.a);
    }


    /// <summary>A grey for a single quantity, never fully black.</summary>
    private static Color Grey(double v)
    {
        // Maps 0..1 onto 0.12..1.
        float g = (float)(0.12 + 0.88 * Math.Clamp(v, 0, 1));
        return new Color(g, g, g, 1);
    }

    public static Color ColourFor(double hue, double saturation, double value) =>
        ColourMap.For(hue, saturation, value);

    /// <summary>
    /// Channels are clamped into bytes, and the colour's own alpha is replaced by the one passed
    /// in.
    /// </summary>
    private static Color32 ToC32(Color c, float alpha) => new(
        (byte)Math.Clamp(c.r * 255, 0, 255),
        (byte)Math.Clamp(c.g * 255, 0, 255),
        (byte)Math.Clamp(c.b * 255, 0, 255), (byte)Math.Clamp(alpha * 255, 0, 255));

    public void Build(Sound sound)
    {
        var times = sound.Layers.SelectMany(l => l.Points.Select(p => p.Time))
            .Concat(sound.Hits.Select(h => h.Time)).Concat(sound.Hits.Select(h => h.EndSec)).ToList();
        var dbs = sound.Layers.SelectMany(l => l.Points.Select(p => p.LoudnessDb))
            .Concat(sound.Hits.Select(h => h.LoudnessDb)).ToList();
        // With no points or hits, HasSound turns false; the other lists keep their old content but
        // nothing draws it.
        if (times.Count == 0) { built = false; markers.Clear(); return; }

        // The first Build always fits a mapping, even when the mapping is frozen.
        bool keep = FreezeMapping && built;
        if (!keep)
        {
            t0 = times.Min();
            // A 50 ms minimum window, so a single instant does not divide by zero.
            t1 = Math.Max(times.Max(), t0 + 0.05);
            dbTop = dbs.Max();
            dbFloor = dbTop - DbRange;
            // The coil's pitch scale, shrunk if the sound's pitch range would not fit.
            var cs = sound.Layers.SelectMany(l => l.Points.Select(
                    p => double.IsNaN(p.PitchCents) ? 0 : p.PitchCents))
                .Concat(sound.Hits.Select(h => Sculptor.HitCents(h, sound)))
                .DefaultIfEmpty(0).ToList();
            double low = cs.Min(), top = cs.Max();
            metresPerCent = CoilPerOctave * PitchZoom / 1200.0;
            // Example at zoom 1: a 2400-cent range needs 0.16 m, which is over the 0.15 m cap, so
            // metresPerCent becomes 0.15/2400.
            double spineCap = Height * (PitchZoom > 1 ? 0.9 : 0.6);
            if ((top - low) * metresPerCent > spineCap)
                metresPerCent = spineCap / (top - low);
            // Centres the midpoint of the pitch range at Height/2. Example: 0..1200 cents at
            // 0.0000667 m per cent gives pitchBase = 0.125 - 0.04 = 0.085.
            pitchBase = Height / 2 - (low + top) / 2 * metresPerCent;
        }
        rootName = sound.RootName;
        scaleRoot = sound.RootMidi;
        scaleCentre = Thumbnail ? 0 : PitchTuning.PitchCentreCents(sound);
        shadowLines.Clear();
        // The auto-tuned copy feeds only the shadow lines; the tubes keep the sound as it is.
        Sound auto =
            !Thumbnail && sound.AutoTune > 0 ? PitchTuning.AutoTuned(sound) : sound;

        dots.Clear(); segments.Clear(); polylines.Clear(); markers.Clear(); coils.Clear();

        // The builder follows the current Style, which is why a style change needs another Build.
        foreach (var layer in sound.Layers)
            if (Style == ViewStyle.Coil) BuildCoil(layer);
            else BuildRibbon(layer);
        for (int i = 0; i < sound.Hits.Count; i++)
            if (Style == ViewStyle.Coil) BuildCoilHit(sound.Hits[i], sound);
            else BuildHit(sound.Hits[i], sound);
        built = true;

        // The bounds start from the axes' own extent.
        var min = new Vec3(-0.3f, 0, -0.02f);
        var max = new Vec3(0.3f, Height, 0.02f);
        // Extend is a local function declared at the end of Build; it widens min and max.
        foreach (var d in dots) Extend(d.Item1);
        foreach (var s in segments) { Extend(s.Item1); Extend(s.Item2); }
        foreach (var pl in polylines) foreach (var p in pl) Extend(p.pt);
        var margin = new Vec3(0.03f, 0.03f, 0.03f);
        Bounds = new Bounds((min + max) * 0.5f, (max - min) + margin * 2);
        if (!keep)
        {
            // The frozen mapping keeps the old depth extents even when the new geometry reaches
            // further.
            zNear = max.z + 0.02f;
            zFar = min.z - 0.02f;
            LayoutBackZ = min.z - margin.z;
        }
        if (!Thumbnail)
        {
            foreach (var layer in auto.Layers)
            {
                // Only voiced, non-hit layers with at least two points get a shadow line.
                if (layer.Type != Articulation.Voiced || layer.IsHit || layer.Points.Count < 2) continue;
                var pts = new LinePoint[layer.Points.Count];
                // Drawn in the opposite colour so they stand apart from the tube.
                for (int i = 0; i < pts.Length; i++)
                {
                    Point p = layer.Points[i];
                    pts[i] = new LinePoint(OnScaleLines(p, 0.003f),
                        ToC32(Opposite(PointColour(p.Hue, Math.Max(p.Saturation, 0.6), 1)), 1), 0.0028f);
                }
                shadowLines.Add(pts);
            }
        }

        // The bounds of everything that is drawn.
        var cLo = new Vec3(float.MaxValue, float.MaxValue, float.MaxValue);
        var cHi = new Vec3(float.MinValue, float.MinValue, float.MinValue);
        void Fit(Vec3 p) { cLo = new(Math.Min(cLo.x, p.x), Math.Min(cLo.y, p.y), Math.Min(cLo.z, p.z)); cHi = new(Math.Max(cHi.x, p.x), Math.Max(cHi.y, p.y), Math.Max(cHi.z, p.z)); }
        foreach (var d in dots) Fit(d.Item1);
        foreach (var s in segments) { Fit(s.Item1); Fit(s.Item2); }
        foreach (var pl in polylines) foreach (var p in pl) Fit(p.pt);
        ContentBounds = cLo.x <= cHi.x ? new Bounds((cLo + cHi) * 0.5f, cHi - cLo) : Bounds;
        void Extend(Vec3 p) { min = new Vec3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z)); max = new Vec3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z)); }
    }

    private void BuildRibbon(Layer layer)
    {
        // A sorted copy; a single point is cloned 10 ms later so there is a segment to
        // interpolate.
        var pts = layer.Points.OrderBy(p => p.Time).ToList();
        if (pts.Count == 0) return;
        if (pts.Count == 1) pts.Add(CloneAt(pts[0], pts[0].Time + 0.01));

        const bool signed = true;

        // Marker ball for the point itself.
        foreach (var p in pts)
            markers.Add((Map(p.Time, p.LoudnessDb, signed ? p.PitchCents : 0, 0.85), PointColour(p.Hue, p.Saturation, p.Value)));

        double start = pts[0].Time, end = pts[^1].Time;
        sampleTimes.Clear();
        // evalSeg is Evaluate's forward cursor. next is the next original point, whose time caps
        // each step, so every point's time becomes a sample and corners are kept.
        int evalSeg = 0, next = 1;
        double time = start;
        sampleTimes.Add(time);
        while (time < end - 1e-9)
        {
            // While modulation is on, take several samples per cycle so the
            // ripple is not aliased away.
            Sample s = Evaluate(pts, time, ref evalSeg);
            // Example: at 20 Hz the interval is 1/120 s; without modulation it is 1/60 s.
            double interval = (s.Tremolo > 0 || signed && s.Vibrato > 0) && s.Rate > 0
                ? Math.Clamp(1 / (RingsPerCycle * s.Rate), MinStep, SteadyStep) : SteadyStep;
            while (next < pts.Count - 1 && pts[next].Time <= time + 1e-9) next++;
            time = Math.Min(time + interval, pts[next].Time);
            sampleTimes.Add(time);
        }
        // When every point shares one time, the loop does not run; a second sample 10 ms later
        // keeps the path two points long.
        if (sampleTimes.Count < 2) sampleTimes.Add(start + 0.01);
        int n = sampleTimes.Count;
        var path = new LinePoint[n];

        int seg2 = 0;
        double phase = 0;
        float yPer = YPerDb, zPer = VibratoZPerCent;
        // Seeds the jitter from the dot count so each layer differs; the multiplication wraps.
        uint salt = (uint)(dots.Count * unchecked((int)2654435761u));
        // Tremolo spreads dots up and down along the loudness axis; vibrato spreads them along z,
        // the pitch axis.
        var side = Vec3.Up;
        var uSide = new Vec3(0, 0, 1);

        for (int i = 0; i < n; i++)
        {
            double t = sampleTimes[i];
            // The last sample has no successor and assumes SteadyStep.
            double dt = i < n - 1 ? sampleTimes[i + 1] - t : SteadyStep;
            Sample s = Evaluate(pts, t, ref seg2);
            var pos = Map(t, s.Db, signed ? s.Cents : 0, 0.85);
            var c32 = ToC32(PointColour(s.Hue, s.Sat, s.Value), 1);
            // The connecting line is faint (alpha 110) and thin, and the dots carry the full
            // colour.
            path[i] = new LinePoint(pos, new Color32(c32.r, c32.g, c32.b, 110), 0.0012f);

            dots.Add((pos, c32, LineDot));
            if (i % DropEvery == 0)
                segments.Add((pos, new Vec3(pos.x, 0, pos.z), new Color32(c32.r, c32.g, c32.b, 45), 0.001f));

            // Tremolo dB become metres through YPerDb; vibrato cents become metres at 0.0004 m per
            // cent.
            float tremoloAmp = (float)Math.Max(0, s.Tremolo) * yPer;
            float vibratoAmp = signed ? (float)Math.Max(0, s.Vibrato) * zPer : 0;
            if (tremoloAmp > 0 || vibratoAmp > 0)
            {
                // Cycles completed within this sample step.
                double rate = Math.Max(0, s.Rate) * dt;
                // When the modulation is too fast for the sampling to follow, fade from the
                // smooth cosine to fixed pseudo-random levels so the ridge does not alias
                // into a false pattern.
                double cos = 0.5 - 0.5 * Math.Cos(phase);
                double hash = Hash01(salt + (uint)i);
                // Zero at 0.125 cycles per step or fewer (8+ samples per cycle) and one at 0.25 or
                // more. Example: 20 Hz with dt = 1/120 gives 0.167 and a gate of 0.33.
                double gate = Math.Clamp((rate - 0.125) / 0.125, 0, 1);
                float ridge = 1 - RidgeDepth * (1 - (float)(cos + (hash - cos) * gate));
                var env = new Color32(c32.r, c32.g, c32.b, 200);
                if (tremoloAmp > 0)
                {
                    dots.Add((pos + side * (BaseRadius + tremoloAmp * ridge), env, EnvelopeDot));
                    dots.Add((pos - side * (BaseRadius + tremoloAmp * ridge), env, EnvelopeDot));
                }
                if (vibratoAmp > 0)
                {
                    dots.Add((pos + uSide * (BaseRadius + vibratoAmp * ridge), env, EnvelopeDot));
                    dots.Add((pos - uSide * (BaseRadius + vibratoAmp * ridge), env, EnvelopeDot));
                }
            }
            // The phase advances after this sample is drawn and is wrapped to stay small.
            phase = (phase + 2 * Math.PI * Math.Max(0, s.Rate) * dt) % (2 * Math.PI);
        }

        polylines.Add(path);
    }

    /// <summary>Same evaluation as the ribbon, drawn as a tube wound around a spine: tremolo
    /// swells its vertical radius and vibrato moves its height.</summary>
    private void BuildCoil(Layer layer)
    {
        // Prepared as in BuildRibbon: sorted, with a single point cloned.
        var pts = layer.Points.OrderBy(p => p.Time).ToList();
        if (pts.Count == 0) return;
        if (pts.Count == 1) pts.Add(CloneAt(pts[0], pts[0].Time + 0.01));

        foreach (var p in pts)
            markers.Add((Map(p.Time, p.LoudnessDb, p.PitchCents, p.Value), GreyRibbons ? Greyed(PointColour(p.Hue, p.Saturation, p.Value)) : PointColour(p.Hue, p.Saturation, p.Value)));

        // Example at TurnScale 1: a step of about 0.000208 m over a 0.3 m span gives 1441 ticks.
        float startX = TimeToX(pts[0].Time), endX = TimeToX(pts[^1].Time);
        float step = CoilTurn * TurnScale / CoilPointsPerTurn;
        float ts = ThicknessScale;
        int nTicks = Math.Max(2, (int)Math.Ceiling((endX - startX) / step) + 1);
        var path = new LinePoint[nTicks];
        // One glint point per turn, along the spine.
        var glints = new LinePoint[Math.Max(2, nTicks / CoilPointsPerTurn + 1)];
        int seg = 0, gi = 0;
        double phase = 0;
        double prevTime = pts[0].Time;
        uint salt = (uint)(coils.Count * unchecked((int)2654435761u) + 17);
        for (int i = 0; i < nTicks; i++)
        {
            // Samples are even in x, and time is recovered with XToTime, so the time window must
            // already be fitted.
            float px = Math.Min(startX + i * step, endX);
            double time = XToTime(px);
            Sample s = Evaluate(pts, time, ref seg);
            // The phase integrates the rate over the real time elapsed, because equal x steps need
            // not be equal times.
            phase += 2 * Math.PI * Math.Max(0, s.Rate) * (time - prevTime);
            prevTime = time;
            // Sine wave through the modulation cycle.
            double wave = Math.Sin(phase);
            // Vibrato shifts the spine's height, exaggerated by VibratoZoom. Tremolo changes the
            // loudness used for ry, so the tube swells.
            double cents = s.Cents + s.Vibrato * VibratoZoom * wave;
            var pos = Map(time, s.Db, cents, s.Value);
            float ry = CoilRy(s.Db + s.Tremolo * wave);
            float rz = CoilRz(s.Hue);
            double sat = Math.Clamp(s.Sat, 0, 1);
            // Each 24 ticks go once around the spine.
            double th = 2 * Math.PI * i / CoilPointsPerTurn, poly = 1;
            if (sat < 0.85)
            {
                // Less saturated tubes become polygons with fewer sides and a rougher outline.
                int sides = 3 + (int)Math.Round(sat / 0.85 * 5);
                double arc = 2 * Math.PI / sides, a = th % arc;
                // The distance to the polygon's edge in direction th: 1 at the corners and
                // cos(π/sides) at the edge midpoints.
                poly = Math.Cos(Math.PI / sides) / Math.Cos(a - arc / 2);
                // Jitter of up to ±17.5% at saturation 0, and none at 0.85 or above.
                poly *= 1 + (1 - sat) * 0.35 * (Hash01(salt + (uint)i) - 0.5);
            }
            // An ellipse around pos: ry across y and rz across z.
            var c = pos + new Vec3(0, (float)(Math.Sin(th) * poly) * ry, (float)(Math.Cos(th) * poly) * rz);
            var c32 = ToC32(GreyRibbons ? Greyed(PointColour(s.Hue, s.Sat, s.Value)) : PointColour(s.Hue, s.Sat, s.Value), 1);
            // Shading from the tube's own angle around the spine.
            float cos = (float)Math.Cos(th), sin = (float)Math.Sin(th);
            // Brighter toward the near face where cos > 0, clamped to 0.25..1.05.
            float k = Math.Clamp(0.55f + 0.4f * cos + DepthPerOctave * sin, 0.25f, 1.05f);
            // Alpha runs 150..230 and thickness rises on the near side, so the front of each turn
            // reads first.
            path[i] = new LinePoint(c, new Color32(Shade(c32.r, k), Shade(c32.g, k), Shade(c32.b, k), (byte)(150 + 80 * Math.Max(0f, cos))),
                (0.0011f + 0.0009f * Math.Max(0f, cos)) * ts);
            if (i % CoilPointsPerTurn != 0 || gi >= glints.Length) continue;
            glints[gi++] = new LinePoint(pos, new Color32(c32.r, c32.g, c32.b, 90), 0.001f * ts);
        }
        polylines.Add(path);
        // The glints strip is trimmed to the entries filled.
        if (gi >= 2) polylines.Add(glints[..gi]);
        // The glow code uses startX and step to turn the playhead's x into an index on this path.
        coils.Add((path, startX, step));
    }

    private static byte Shade(byte v, float k) => (byte)Math.Clamp(v * k, 0, 255);

    /// <summary>A hit as a burst of spikes around its point: a harder thump gives fewer,
    /// shorter spikes and adds a ring.</summary>
    private void BuildCoilHit(HitPoint hit, Sound sound, bool grey = false)
    {
        var pos = Map(hit.Time, hit.LoudnessDb, Sculptor.HitCents(hit, sound), Sculptor.HitSpace(hit, sound));
        var col = PointColour(hit.Brightness, 0.35, hit.Value);
        if (grey) col = Greyed(col);
        markers.Add((pos, col));
        var c32 = ToC32(col, 1);
        // Spikes reach 1.3 × the tube's radius at this loudness.
        float reach = CoilRy(hit.LoudnessDb) * 1.3f;
        double thump = Math.Clamp(hit.Thump, 0, 1);
        // Thump 0 gives 12 spikes and thump 1 gives 6.
        int spikes = 6 + (int)Math.Round((1 - thump) * 6);
        for (int i = 0; i < spikes; i++)
        {
            double ang = 2 * Math.PI * i / spikes;
            // The x component is 0.35 of the z component, so spikes lean along time.
            var dir = new Vec3((float)(Math.Cos(ang) * 0.35), (float)Math.Sin(ang), (float)Math.Cos(ang));
            // The seed comes from the hit time in 0.1 ms units plus the spike index, so lengths
            // stay the same between rebuilds, within 0.75..1.25 of the base.
            float len = reach * (float)(1 - 0.5 * thump) * (0.75f + 0.5f * (float)Hash01((uint)(hit.Time * 10000) + (uint)i));
            segments.Add((pos, pos + dir * len, new Color32(c32.r, c32.g, c32.b, 220), 0.0018f * ThicknessScale));
        }
        if (thump > 0.2)
        {
            var ring = new LinePoint[25];
            float r = reach * 0.55f;
            for (int i = 0; i < ring.Length; i++)
            {
                // Dividing by Length - 1 makes the last point repeat the first, closing the ring
                // in the y-z plane.
                double ang = 2 * Math.PI * i / (ring.Length - 1);
                ring[i] = new LinePoint(pos + new Vec3(0, (float)Math.Sin(ang) * r, (float)Math.Cos(ang) * r), c32, 0.003f * ThicknessScale);
            }
            polylines.Add(ring);
        }
    }

    private void BuildHit(HitPoint hit, Sound sound)
    {
        var pos = Map(hit.Time, hit.LoudnessDb, Sculptor.HitCents(hit, sound), 0.85);
        markers.Add((pos, PointColour(hit.Brightness, 0.35, hit.Value)));
        var c32 = ToC32(PointColour(hit.Brightness, 0.35, hit.Value), 1);
        // Floor shadow and a vertical tick: a hit has a duration too, short though it is.
        float tick = 0.008f + (float)hit.DurationSec * 0.15f;
        segments.Add((new Vec3(pos.x, 0, pos.z), pos, new Color32(c32.r, c32.g, c32.b, 140), 0.0012f));
        segments.Add((pos - new Vec3(0, tick, 0), pos + new Vec3(0, tick, 0), c32, CoilTurn));
    }

    private readonly List<LinePoint[]> thumbBuffers = new();
    private struct Sample { public double Db, Cents, Hue, Sat, Value, Rate, Tremolo, Vibrato; }

    /// <summary>
    /// The cursor only moves forward, so calls sharing it must come in non-decreasing time. It
    /// stops at Count - 2, which needs at least two points and keeps a and b valid. Times outside
    /// the pair clamp u to 0 or 1.
    /// </summary>
    private static Sample Evaluate(List<Point> p, double t, ref int seg)
    {
        while (seg < p.Count - 2 && t >= p[seg + 1].Time) seg++;
        Point a = p[seg], b = p[seg + 1];
        double u = t <= a.Time ? 0 : t >= b.Time ? 1 : (t - a.Time) / (b.Time - a.Time);
        // L reads u when called, so it uses the eased value set below.
        double L(double x, double y) => x + (y - x) * u;
        // Easing comes from the earlier point. Example: EaseIn turns 0.5 into 0.25; Step holds a's
        // values until b is reached.
        u = a.Interpolation switch
        {
            Interp.EaseIn => u * u,
            Interp.EaseOut => 1 - (1 - u) * (1 - u),
            Interp.EaseInOut => u * u * (3 - 2 * u),
            Interp.Step => 0,
            _ => u,
        };
        // NaN pitches are blended as zero.
        double pa = double.IsNaN(a.PitchCents) ? 0 : a.PitchCents;
        double pb = double.IsNaN(b.PitchCents) ? 0 : b.PitchCents;
        var s = new Sample
        {
            Db = L(a.LoudnessDb, b.LoudnessDb), Cents = L(pa, pb), Hue = L(a.Hue, b.Hue),
            Sat = L(a.Saturation, b.Saturation), Value = L(a.Value, b.Value),
        };
        // Modulation blends between the two points.
        (s.Rate, s.Tremolo, s.Vibrato) = Modulation.Blend(a.Modulation, b.Modulation, u);
        return s;
    }

    /// <summary>
    /// Modulation is cloned, not shared with the source point.
    /// </summary>
    private static Point CloneAt(Point p, double t) => new()
    {
        Time = t, LoudnessDb = p.LoudnessDb, PitchCents = p.PitchCents,
        Hue = p.Hue, Saturation = p.Saturation, Value = p.Value, Texture = p.Texture,
        Modulation = p.Modulation.Clone(), Type = p.Type, Interpolation = p.Interpolation
    };

    public static void Dot(Vec3 at, Color32 col, float size)
    {
        // A segment 0.3 × size long and size thick, so it draws as a short rounded blob.
        const float w = 0.3f;
        var half = new Vec3(size * w / 2, 0, 0);
        Lines.Add(at - half, at + half, col, size);
    }

    public static void Ring(Vec3 at, float radius, Color32 col, float thickness)
    {
        // Thirteen points with the last repeating the first, giving 12 segments in the x-y plane.
        var ring = new LinePoint[13];
        for (int i = 0; i < ring.Length; i++)
        {
            float ang = 2 * MathF.PI * i / (ring.Length - 1);
            ring[i] = new LinePoint(at + new Vec3(MathF.Cos(ang) * radius, MathF.Sin(ang) * radius, 0), col, thickness);
        }
        Lines.Add(ring);
    }

    private void DrawBackdrop()
    {
        if (BackdropOpacity <= 0) return;

        // One shared material for every backdrop, created once, drawn behind the lines.
        if (backdropMaterial == null)
        {
            // One static material serves every instance. It is created lazily; blending with no
            // depth writes and a queue offset of -20 puts it behind the lines.
            backdropMaterial = Material.Unlit.Copy();
            backdropMaterial.Transparency = Transparency.Blend;
            backdropMaterial.DepthWrite = false;
            backdropMaterial.QueueOffset = -20;
        }

        var tint = BackdropColour * 1f;
        // Opacity comes only from BackdropOpacity.
        tint.a = BackdropOpacity;
        float pad = 0.04f;
        float w = Width + 2 * pad;
        // The top sits at 0.2875 + 0.04 - 0.1 = 0.2275 m.
        float lo = 0, hi = 0.2875f + pad - BackdropTopTrim;
        float z = BackPaneZ;
        Mesh.Cube.Draw(backdropMaterial,
            Matrix.TS(new Vec3(0, (hi + lo) / 2, z), new Vec3(w, hi - lo, 0.002f)),
            tint, RenderLayer.Layer0);
    }

    /// <summary>Draw the sculpture scaled to fit a box, facing a given way.</summary>
    public void DrawPicture(Vec3 centre, Quat face, Vec2 box, double? playheadSec)
    {
        if (!HasSound) return;
        Bounds b = ContentBounds;
        float w = Math.Max(0.05f, b.dimensions.x), h = Math.Max(0.02f, b.dimensions.y) * PictureStretch;
        float s = Math.Min(box.x * 0.92f / w, box.y * 0.80f / h);
        // The content centre becomes the origin so the sculpture is centred on the box; y is
        // scaled by the extra stretch.
        DrawThumbnail(Matrix.TRS(centre, face, new Vec3(s, s * PictureStretch, s)), b.center, playheadSec);
    }

    /// <summary>Draw the lines through a transform, relative to an origin, with the playhead's glow.</summary>
    public void DrawThumbnail(Matrix m, Vec3 origin, double? playheadSec)
    {
        if (!HasSound) return;
        int used = 0;
        // Reuses arrays in thumbBuffers by position from frame to frame, reallocating only when a
        // polyline's length changes.
        LinePoint[] Buffer(int n)
        {
            if (used == thumbBuffers.Count) thumbBuffers.Add(new LinePoint[n]);
            if (thumbBuffers[used].Length != n) thumbBuffers[used] = new LinePoint[n];
            return thumbBuffers[used++];
        }
        foreach (var pl in polylines)
        {
            var buf = Buffer(pl.Length);
            for (int i = 0; i < pl.Length; i++)
                buf[i] = new LinePoint(m.Transform(pl[i].pt - origin), pl[i].color, pl[i].thickness);
            Lines.Add(buf);
        }
        foreach (var (a, b, col, size) in segments)
            Lines.Add(m.Transform(a - origin), m.Transform(b - origin), col, size);
        // The glow is drawn only when the playhead lies inside the mapped window.
        if (playheadSec is not double p || p < t0 || p > t1) return;
        float cx = TimeToX(p);
        foreach (var (pts, startX, step) in coils)
        {
            // ti is the tube point nearest the playhead; the window spans 48 ticks, two turns, on
            // each side.
            int ti = (int)Math.Round((cx - startX) / step);
            int lo = Math.Max(0, ti - 48), hi = Math.Min(pts.Length, ti + 48);
            if (hi - lo < 2) continue;
            var segLn = new LinePoint[hi - lo];
            for (int i = lo; i < hi; i++)
            {
                var src = pts[i];
                float near = 1 - Math.Abs(i - ti) / 48f;
                // Up blends toward white by 70% × near: near = 1 turns 100 into 208. Thickness
                // grows up to 2.5 ×.
                static byte Up(byte v, float k) => (byte)Math.Min(255, v + (255 - v) * 0.7f * k);
                var c = src.color;
                segLn[i - lo] = new LinePoint(m.Transform(src.pt - origin),
                    new Color32(Up(c.r, near), Up(c.g, near), Up(c.b, near), 255),
                    src.thickness * (1 + 1.5f * near));
            }
            Lines.Add(segLn);
        }
    }

    /// <summary>The playhead's glow on the coils, drawn in place.</summary>
    private void DrawThumbnailGlow(double? playhead)
    {
        // The same glow as in DrawThumbnail, drawn in view space without a transform.
        if (playhead is not double p || p < t0 || p > t1) return;
        float cx = TimeToX(p);
        foreach (var (pts, startX, step) in coils)
        {
            int ti = (int)Math.Round((cx - startX) / step);
            int lo = Math.Max(0, ti - 48), hi = Math.Min(pts.Length, ti + 48);
            if (hi - lo < 2) continue;
            var segLn = new LinePoint[hi - lo];
            for (int i = lo; i < hi; i++)
            {
                var src = pts[i];
                float near = 1 - Math.Abs(i - ti) / 48f;
                static byte Up(byte v, float k) => (byte)Math.Min(255, v + (255 - v) * 0.7f * k);
                var c = src.color;
                segLn[i - lo] = new LinePoint(src.pt,
                    new Color32(Up(c.r, near), Up(c.g, near), Up(c.b, near), 255),
                    src.thickness * (1 + 1.5f * near));
            }
            Lines.Add(segLn);
        }
    }

    /// <summary>Time line, root line, labels, loop markers and playhead glow for the coil view.</summary>
    private void DrawCoilFrame(double? playheadSec, (double start, double end)? loop,
        Color32 grey, Color32 dim, float xl, float xr)
    {
        var face = Quat.LookDir(0, 0, 1);
        if (!HideTimeLine)
            Lines.Add(new Vec3(xl, 0, CoilNearZ), new Vec3(xr, 0, CoilNearZ), grey, 0.002f);
        // The root line sits at zero cents on the spine.
        float rootPitch = (float)pitchBase;
        if (!HideRootLine && Scale is null)
        {
            Lines.Add(new Vec3(xl, rootPitch, CoilFarZ), new Vec3(xr, rootPitch, CoilFarZ), dim, 0.001f);
            Text.Add($"root {rootName}",
                Matrix.TRS(new Vec3(xl - 0.035f, rootPitch, CoilFarZ), face, 0.45f),
                TextStyles.RoomNote, TextAlign.Center, TextAlign.Center);
        }
        if (!HideTimeLine)
            Text.Add($"{t1 - t0:0.00} s", Matrix.TRS(new Vec3(xr, -0.015f, CoilNearZ), face, 0.5f),
                TextStyles.RoomNumber, TextAlign.Center, TextAlign.Center);
        if (loop is not null)
        {
            if (ShowLoopStart) DrawLoopMarker(TimeToX(loop.Value.start), 1, CoilNearZ);
            if (ShowLoopEnd) DrawLoopMarker(TimeToX(loop.Value.end), -1, CoilNearZ);
        }
        // The same brightening window as the thumbnail glow, drawn in view space.
        if (playheadSec is double p && p >= t0 && p <= t1)
        {
            // Brighten the coils around the playhead.
            float cx = TimeToX(p);
            foreach (var (pts, startX, step) in coils)
            {
                int ti = (int)Math.Round((cx - startX) / step);
                int lo = Math.Max(0, ti - 48), hi = Math.Min(pts.Length, ti + 48);
                if (hi - lo < 2) continue;
                var seg = new LinePoint[hi - lo];
                for (int i = lo; i < hi; i++)
                {
                    var src = pts[i];
                    float near = 1 - Math.Abs(i - ti) / 48f;
                    static byte Up(byte v, float k) => (byte)Math.Min(255, v + (255 - v) * 0.7f * k);
                    var c = src.color;
                    seg[i - lo] = new LinePoint(src.pt,
                        new Color32(Up(c.r, near), Up(c.g, near), Up(c.b, near), 255),
                        src.thickness * (1 + 1.5f * near));
                }
                Lines.Add(seg);
            }
        }
    }

    /// <summary>Lines at the pitches of the scale's key and pads, with the tonic brightest.</summary>
    private void DrawScaleLines(float xl, float xr)
    {
        KeyScale? s = Scale;
        if (s is null) return;
        // Lines are offset by the sound's tuning centre, which need not sit on a whole semitone.
        double start = scaleCentre - 100 * Math.Round(scaleCentre / 100);
        int centre = scaleRoot + (int)Math.Round(scaleCentre / 100);
        bool coil = Style == ViewStyle.Coil;
        // The visible pitch range of the current mapping.
        double bottom = coil ? -pitchBase / metresPerCent
                             : -zNear / DepthPerOctave * 1200;
        double topC = coil ? (0.2875 - pitchBase) / metresPerCent
                           : -zFar / DepthPerOctave * 1200;
        // Graph depth runs opposite to pitch, so the bounds may come reversed.
        if (topC < bottom) (topC, bottom) = (bottom, topC);
        int lo = scaleRoot + (int)Math.Floor((bottom - start) / 100);
        int hi = scaleRoot + (int)Math.Ceiling((topC - start) / 100);
        if (hi - lo > 60) return; // too many lines to be useful
        var face = Quat.LookDir(0, 0, 1);
        var dim = new Color32(75, 75, 92, 255);
        var bright = new Color32(70, 165, 190, 255);
        var white = new Color32(225, 225, 240, 255);
        for (int iz = lo; iz <= hi; iz++)
        {
            // Kept in 0..11 for notes below KeyRoot too: a difference of -1 gives 11.
            int pitchClass = ((iz - s.KeyRoot) % 12 + 12) % 12;
            // Only the one semitone nearest the tuning centre is the tonic, not its octaves.
            bool isTonic = iz == centre;
            bool isPad = s.Pads.Contains(pitchClass);
            bool isKey = s.Key.Contains(pitchClass);
            if (!isTonic && !isPad && !isKey) continue;
            // Semitones from the root plus the fractional offset.
            double cents = (iz - scaleRoot) * 100.0 + start;
            var c = isTonic ? white : isPad ? bright : dim;
            float thick = isTonic ? 0.0018f : isPad ? 0.0012f : 0.0006f;
            Vec3 a, b;
            if (coil)
            {
                float y = (float)(pitchBase + cents * metresPerCent);
                // Lines off the spine's visible height are skipped.
                if (y < 0 || y > 0.2875f) continue;
                a = new Vec3(xl, y, ScalePaneZ);
                b = new Vec3(xr, y, ScalePaneZ);
            }
            else
            {
                float z = -(float)(cents / 1200.0) * DepthPerOctave;
                // Lines outside the laid-out depth are skipped.
                if (z > zNear || z < zFar) continue;
                a = new Vec3(xl, 0, z);
                b = new Vec3(xr, 0, z);
            }
            Lines.Add(a, b, c, thick);
            if (isTonic || isPad)
                Text.Add(NoteNames.ToName(iz), Matrix.TRS(a + new Vec3(-0.02f, 0, 0), face, 0.4f),
                    isTonic ? TextStyles.RoomNote : TextStyles.RoomLabel, TextAlign.Center, TextAlign.Center);
        }
    }

    public void Draw(double? playheadSec, (double start, double end)? loop)
    {
        // StereoKit's Lines and Text are immediate mode, so everything must be resubmitted each
        // frame.
        if (!HasSound) return;
        if (!Thumbnail) DrawBackdrop();
        foreach (var pl in polylines) Lines.Add(pl);
        foreach (var (a, b, col, size) in segments) Lines.Add(a, b, col, size);
        foreach (var (at, c, size) in dots) Dot(at, c, size);
        // Thumbnails stop after the geometry and playhead glow: no markers, scale lines or frame.
        if (Thumbnail) { DrawThumbnailGlow(playheadSec); return; }
        foreach (var (at, c) in markers) Dot(at, ToC32(c, 1), PointDot);
        if (Scale is not null)
        {
            DrawScaleLines(-Width / 2, Width / 2);
            foreach (var pl in shadowLines) Lines.Add(pl);
        }
        var grey = new Color32(140, 140, 150, 255);
        var dim = new Color32(80, 80, 90, 255);
        float xl = -Width / 2, xr = Width / 2;
        // The coil view draws its own frame and skips the graph axes below.
        if (Style == ViewStyle.Coil) { DrawCoilFrame(playheadSec, loop, grey, dim, xl, xr); return; }
        // Time runs along the front floor and loudness up the left edge.
        Lines.Add(new Vec3(xl, 0, 0), new Vec3(xr, 0, 0), grey, 0.002f);
        Lines.Add(new Vec3(xl, 0, 0), new Vec3(xl, Height, 0), grey, 0.002f);
        // Depth axis on the left floor corner.
        Lines.Add(new Vec3(xl, 0, zNear), new Vec3(xl, 0, zFar), grey, 0.002f);
        // A dim outline of the floor between zNear and zFar.
        Lines.Add(new Vec3(xl, 0, zNear), new Vec3(xr, 0, zNear), dim, 0.001f);
        Lines.Add(new Vec3(xl, 0, zFar), new Vec3(xr, 0, zFar), dim, 0.001f);
        Lines.Add(new Vec3(xr, 0, zNear), new Vec3(xr, 0, zFar), dim, 0.001f);

        Quat face = Quat.LookDir(0, 0, 1);
        Text.Add($"{t1 - t0:0.00} s", Matrix.TRS(new Vec3(xr, -0.015f, 0), face, 0.5f),
            TextStyles.RoomNumber, TextAlign.Center, TextAlign.Center);
        // The loudness labels show the fitted top and the floor 48 dB below it.
        Text.Add($"{dbTop:0} dB", Matrix.TRS(new Vec3(xl - 0.03f, Height, 0), face, 0.5f),
            TextStyles.RoomNumber, TextAlign.Center, TextAlign.Center);
        Text.Add($"{dbFloor:0} dB", Matrix.TRS(new Vec3(xl - 0.03f, 0, 0), face, 0.5f),
            TextStyles.RoomNumber, TextAlign.Center, TextAlign.Center);
        Text.Add($"root {rootName}", Matrix.TRS(new Vec3(xl, -0.015f, 0), face, 0.5f),
            TextStyles.RoomNote, TextAlign.Center, TextAlign.Center);
        Text.Add("higher pitch", Matrix.TRS(new Vec3(xl - 0.03f, 0, zFar), face, 0.4f),
            TextStyles.RoomLabel, TextAlign.Center, TextAlign.Center);

        if (loop is not null)
        {
            if (ShowLoopStart) DrawLoopMarker(TimeToX(loop.Value.start), 1, 0);
            if (ShowLoopEnd) DrawLoopMarker(TimeToX(loop.Value.end), -1, 0);
        }
        // The playhead stands at the near face and is 5% taller than the canvas.
        if (playheadSec is double p && p >= t0 && p <= t1)
            Lines.Add(new Vec3(TimeToX(p), 0, zNear), new Vec3(TimeToX(p), Height * 1.05f, zNear), new Color32(255, 255, 255, 255), 0.003f);
    }
}
