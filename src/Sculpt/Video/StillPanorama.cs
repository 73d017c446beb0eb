using System.Numerics;
using Sculpt.Spatial;

namespace Sculpt.Video;

/// <summary>A still equirectangular preview of the ambisonic scene.</summary>
/// <remarks>
/// Every sound is a disc on the sphere at its direction. Its angular size shrinks with its distance, and the nearest sounds are drawn last, on top.
/// </remarks>
public static class StillPanorama
{
    /// <summary>The disc's size at unit distance.</summary>
    public const float SphereRadius = 0.16f;
    public const float EarHeight = 1.2f;

    /// <summary>The title's latitude on the sphere, below the forward horizon.</summary>
    public const double TitleLatDeg = -36;

    /// <param name="sphereScale">Scales the discs' size, not their placement.</param>
    public static byte[] Render(int width, int height, IReadOnlyList<Sphere> spheres, string title, string subtitle, float sphereScale = 1f, float sphereStrength = 1f)
    {
        // Packed 8-bit RGB, three bytes per pixel, row after row; ToYuv420 reads the same layout.
        var rgb = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            // The row's centre latitude: the top row sits just under +90°, the bottom just over
            // -90°.
            var colour = Background(Math.PI / 2 - (y + 0.5) / height * Math.PI);
            var i = y * width * 3; var r = B(colour.X); var g = B(colour.Y); var b = B(colour.Z);
            for (var x = 0; x < width; x++) { rgb[i++] = r; rgb[i++] = g; rgb[i++] = b; }
        }

        // Farthest first, so nearer discs paint over farther ones where they overlap.
        foreach (var s in spheres.OrderByDescending(s => s.Place.Length())) DrawSphere(rgb, width, height, s, sphereScale, sphereStrength);

        // The title sits 36° below the forward horizon, and the subtitle 42° below it.
        DrawText(rgb, width, height, Dir(0, -0.6283185307179586), PixelFont.Clean(title), 0.05, new Vector3(0.95f, 0.93f, 0.88f), 1);
        DrawText(rgb, width, height, Dir(0, -0.7330382858376184), PixelFont.Clean(subtitle), 0.022, new Vector3(0.55f, 0.85f, 0.92f), 0.9f);
        return rgb;
    }

    /// <summary>
    /// Rounds to nearest and clamps, so glow added past 1 saturates at 255 and never wraps.
    /// </summary>
    private static byte B(float v) => (byte)Math.Clamp((int)(v * 255 + 0.5f), 0, 255);
    private static Vector3 Get(byte[] rgb, int i) => new(rgb[i * 3] / 255f, rgb[i * 3 + 1] / 255f, rgb[i * 3 + 2] / 255f);
    private static void Set(byte[] rgb, int i, Vector3 c) { rgb[i * 3] = B(c.X); rgb[i * 3 + 1] = B(c.Y); rgb[i * 3 + 2] = B(c.Z); }

    // Sky above the horizon, floor below.
    private static Vector3 Background(double lat)
    {
        var sky0 = new Vector3(0.02f, 0.02f, 0.06f);
        // The sky's horizon colour; its red channel reuses SphereRadius, so changing the disc size
        // also tints the sky.
        var sky1 = new Vector3(SphereRadius, 0.13f, 0.3f);
        var floor0 = new Vector3(0.05f, 0.05f, 0.08f);
        var floor1 = new Vector3(0.02f, 0.02f, 0.03f);
        var c = lat >= 0 ? Vector3.Lerp(sky1, sky0, (float)Math.Pow(lat / (Math.PI / 2), 0.6))
                         : Vector3.Lerp(floor0, floor1, (float)Math.Pow(-lat / (Math.PI / 2), 0.8));
        // Rings on the floor where it lies at the distance law's boundaries from the ear.
        if (lat < 0)
        {
            // The floor seen at latitude -lat lies EarHeight/tan(-lat) away; the 1e-4 floor stops
            // the tangent reaching zero at the horizon.
            var ground = EarHeight / Math.Tan(Math.Max(1e-4, -lat)); // how far away the floor seen at this latitude is
            void Ring(double at, Vector3 col, double strength)
            {
                // The ring widens with distance: 4 cm at 1 m, 7 cm at 3 m.
                var width = 0.025 + 0.015 * at;
                var nu = (ground - at) / width;
                c += col * (float)(strength * Math.Exp(-nu * nu));
            }
            Ring(1, new(0.3f, 0.55f, 0.65f), 0.35);
            Ring(3, new(0.3f, 0.55f, 0.65f), 0.5);
            // A red ring where the distance law reaches silence.
            Ring(Ambisonics.MaxDistance, new(0.6f, 0.2f, 0.2f), 0.35);
        }
        // The horizon: a bright band at lat 0.
        var h = (float)Math.Exp(-Math.Abs(lat) / 0.07) * 0.18f;
        // The horizon band falls to 1/e of its strength 0.07 rad (about 4°) either side of lat 0.
        return c + new Vector3(0.45f, 0.4f, 0.7f) * h;
    }

    /// <summary>The direction a pixel looks along — the inverse of Pixel, unit, at the ear.</summary>
    public static Vector3 Dir(double lon, double lat) =>
        new((float)(Math.Sin(lon) * Math.Cos(lat)), (float)Math.Sin(lat), (float)(-Math.Cos(lon) * Math.Cos(lat)));

    /// <summary>Longitude, latitude of a direction; +Z behind the listener, +X to the right ear.</summary>
    public static (double lon, double lat) LonLat(Vector3 d)
    {
        d = Vector3.Normalize(d);
        // Longitude 0 looks along -Z, straight ahead; +90° is +X, to the right. The clamp keeps
        // Asin inside its domain when rounding pushes Y past ±1.
        return (Math.Atan2(d.X, -d.Z), Math.Asin(Math.Clamp(d.Y, -1f, 1f)));
    }

    /// <summary>The equirectangular pixel a direction falls at.</summary>
    public static (double u, double v) Pixel(Vector3 d, int width, int height)
    {
        var (lon, lat) = LonLat(d);
        // Longitude -π maps to u = 0 and +π to u = width; latitude +π/2 maps to v = 0, the top
        // row.
        return ((lon + Math.PI) / (2 * Math.PI) * width, (Math.PI / 2 - lat) / Math.PI * height);
    }

    /// <summary>Every pixel centre inside a spherical cap, at its actual spherical distance.</summary>
    private static void ForCap(int width, int height, Vector3 centre, double radius, Action<int, Vector3> each)
    {
        var (lon, lat) = LonLat(centre);
        // The cap's rows are clamped into the image; a cap past a pole is cut at the top or bottom
        // row.
        var v0 = Math.Max(0, (int)Math.Floor((Math.PI / 2 - (lat + radius)) / Math.PI * height));
        var v1 = Math.Min(height - 1, (int)Math.Ceiling((Math.PI / 2 - (lat - radius)) / Math.PI * height));
        for (var row = v0; row <= v1; row++)
        {
            var rowLat = Math.PI / 2 - (row + 0.5) / height * Math.PI;
            var c = Math.Cos(rowLat);
            // Near a pole, or when the cap reaches over one, every longitude may lie inside, so
            // the whole row is taken.
            var half = c < 1e-3 || Math.Abs(rowLat) + radius >= Math.PI / 2
                ? Math.PI
                : Math.Min(Math.PI, Math.Asin(Math.Min(1, Math.Sin(radius) / c)) + 1e-3);
            var a0 = (int)Math.Floor((lon - half + Math.PI) / (2 * Math.PI) * width);
            var a1 = (int)Math.Ceiling((lon + half + Math.PI) / (2 * Math.PI) * width);
            // A span of a full turn or more would visit some columns twice and blend them twice,
            // so it is clamped to one pass of the row.
            if (a1 - a0 >= width) { a0 = 0; a1 = width - 1; }
            for (var col = a0; col <= a1; col++)
            {
                // Wraps columns past either edge round the seam at ±180°.
                var u = (col % width + width) % width;
                var rowLon = (u + 0.5) / width * 2 * Math.PI - Math.PI;
                each(row * width + u, Dir(rowLon, rowLat));
            }
        }
    }

    // Each sphere is a shaded disc around its direction, sized by its distance, with a glow past its rim, its number on its face and its name below it.
    private static void DrawSphere(byte[] rgb, int width, int height, Sphere s, float scale = 1, float strength = 1)
    {
        // A floor of 0.3 m so a sound at the ear cannot make an unbounded disc.
        var length = MathF.Max(s.Place.Length(), 0.3f);
        // A sound at the listener's own position is drawn straight ahead.
        var dir = s.Place.LengthSquared() < 1e-8f ? new Vector3(0, 0, -1) : Vector3.Normalize(s.Place);
        // The angular radius whose sine is size/distance, capped at asin 0.9 (about 64°). At 1 m:
        // asin 0.16 ≈ 0.161 rad.
        var radius = Math.Asin(Math.Min(0.9, SphereRadius * scale / length));
        var col = (s.Silent ? new Vector3(0.35f, 0.35f, 0.38f) : s.Colour) * strength;
        var glowStrength = (s.Silent ? 0.15f : 0.55f) * strength;
        // The cap reaches 2.6 disc radii, covering the glow, which ends at 2.6 radii.
        ForCap(width, height, dir, radius * 2.6, (i, d) =>
        {
            // The angle from the disc's centre in units of its radius: under 1 is inside the disc.
            var r = Math.Acos(Math.Clamp(Vector3.Dot(d, dir), -1f, 1f)) / radius;
            var cur = Get(rgb, i);
            if (r < 1)
            {
                var shade = 0.55f + 0.45f * (float)Math.Sqrt(1 - r * r); // a glowing disc whose rim darkens
                // Antialiasing: coverage rises from 0 at the rim to 1 one pixel-height inside it.
                var aa = (float)Math.Clamp((1 - r) * radius * height / Math.PI, 0, 1);
                cur = Vector3.Lerp(cur, col * shade, aa);
            }
            else cur += col * (glowStrength * (float)Math.Exp(-3 * (r - 1)) * (float)(1 - (r - 1) / 1.6));
            Set(rgb, i, cur);
        });
        DrawText(rgb, width, height, dir, s.Number, radius * 1.0, new Vector3(0.05f, 0.05f, 0.08f), 0.85f); // the number, tiny and dark, in its own face
        var tagDir = TurnDown(dir, radius * 1.75); // the name, on the sphere below it
        DrawText(rgb, width, height, tagDir, PixelFont.Clean(s.Name), Math.Max(radius * 0.32, 0.018), (s.Silent ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.92f, 0.92f, 0.95f)) * Math.Max(0.6f, strength), 1);
    }

    // Below a direction by an angle, along its meridian — the point the tag lies at.
    private static Vector3 TurnDown(Vector3 d, double angle)
    {
        var (lon, lat) = LonLat(d);
        // Held 0.01 rad off the south pole, where longitude stops having meaning.
        return Dir(lon, Math.Max(-Math.PI / 2 + 0.01, lat - angle));
    }

    // Text on the sphere: each glyph cell is a square of angular size at its direction, in the plane perpendicular to the view (the top of the letters pointing up); each pixel sampled 3×3.
    private static void DrawText(byte[] rgb, int width, int height, Vector3 at, string text, double size, Vector3 colour, float alpha)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var view = Vector3.Normalize(at);
        var lon = LonLat(view).lon;
        // Horizontal and perpendicular to the view at this longitude, so text stays level rather
        // than rolling.
        var right = new Vector3((float)Math.Cos(lon), 0, (float)Math.Sin(lon));
        var up = Vector3.Cross(right, view);
        var cell = size / 7;          // the glyph's 7 rows, each a square of this angle
        var cw = cell * 6;            // 5 columns + a gap
        // The full text width: one cw per glyph, less the trailing gap.
        var textWidth = text.Length * cw - cell; var u0 = -textWidth / 2;
        var v0 = size / 2;
        // The angle from the centre to the text block's corner, plus a margin, bounds the cap to
        // visit.
        var radius = Math.Atan(Math.Sqrt(textWidth * textWidth / 4 + size * size / 4)) + 0.01;
        var pix = Math.PI / height;
        ForCap(width, height, view, radius, (i, d) =>
        {
            var lit = 0;
            for (var sy = 0; sy < 3; sy++)
                for (var sx = 0; sx < 3; sx++)
                {
                    // Pixels more than about 78° from the text's direction are skipped; the
                    // projection below would stretch without bound as facing nears zero.
                    var facing = Vector3.Dot(d, view);
                    if (facing <= 0.2f) continue;
                    // Projects onto the tangent plane (gnomonic), offset by a third of a pixel for
                    // each 3×3 subsample.
                    var u = Vector3.Dot(d, right) / facing + (sx - 1) * pix / 3;
                    var v = Vector3.Dot(d, up) / facing + (sy - 1) * pix / 3;
                    var along = (u - u0) / cw; var across = (v0 - v) / cell;
                    if (along < 0 || across < 0 || across >= 7) continue;
                    var gi = (int)along;
                    if (gi >= text.Length) continue;
                    // Column 5 of each cell is the gap between glyphs.
                    if (PixelFont.Lit(text[gi], (int)((along - gi) * 6), (int)across)) lit++;
                }
            if (lit == 0) return;
            // Coverage is the lit fraction of the 9 samples, scaled by alpha.
            var a = alpha * lit / 9;
            Set(rgb, i, Vector3.Lerp(Get(rgb, i), colour, a));
        });
    }

    /// <summary>YUV 4:2:0 of the panorama, BT.601 narrow range.</summary>
    public static (byte[] y, byte[] u, byte[] v) ToYuv420(byte[] rgb, int width, int height)
    {
        // Width and height are expected to be even; otherwise the chroma planes' size and the 2×2
        // blocks do not match.
        var y = new byte[width * height]; var u = new byte[width * height / 4]; var v = new byte[width * height / 4];
        for (var i = 0; i < width * height; i++)
        {
            var r = rgb[i * 3] / 255f; var g = rgb[i * 3 + 1] / 255f; var b = rgb[i * 3 + 2] / 255f;
            // BT.601 luma scaled to 16–235; the weights sum to 219.
            y[i] = (byte)Math.Clamp((int)(16 + 65.481f * r + 128.553f * g + 24.966f * b + 0.5f), 16, 235);
        }

        var cw = width / 2;
        for (var row = 0; row < height / 2; row++)
            for (var col = 0; col < cw; col++)
            {
                float ar = 0, ag = 0, ab = 0;
                for (var dv = 0; dv < 4; dv++)
                {
                    var p = ((row * 2 + (dv >> 1)) * width + col * 2 + (dv & 1)) * 3;
                    ar += rgb[p]; ag += rgb[p + 1]; ab += rgb[p + 2];
                }

                // 1020 = 4 × 255: the mean of the 2×2 block, scaled to 0..1.
                ar /= 1020; ag /= 1020; ab /= 1020;
                // Chroma in 16–240, centred on 128; each row of weights sums to zero, so grey
                // gives 128.
                u[row * cw + col] = (byte)Math.Clamp((int)(128 - 37.797f * ar - 74.203f * ag + 112 * ab + 0.5f), 16, 240);
                v[row * cw + col] = (byte)Math.Clamp((int)(128 + 112 * ar - 93.786f * ag - 18.214f * ab + 0.5f), 16, 240);
            }

        return (y, u, v);
    }

    /// <param name="Place">Where it sits, from the listener — the radius is its distance.</param>
    /// <param name="Colour">What the disc is drawn in, unless it is silent.</param>
    public sealed record Sphere(Vector3 Place, string Number, string Name, Vector3 Colour, bool Silent);
}
