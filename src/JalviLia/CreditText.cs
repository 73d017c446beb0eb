using System.Numerics;
using JalviLia;
using StbTrueTypeSharp;

namespace JalviLia;

/// <summary>
/// The end credits' big typography, painted straight into an equirectangular picture.
/// stb_truetype reads the font from the assembly's embedded resources and rasterises the
/// line, which is then mapped onto the picture as a flat panel in front of the camera.
/// </summary>
public static class CreditText
{
    /// <summary>Looked up by name among this assembly's embedded resources.</summary>
    public const string FontResource = "Nunito-SemiBold.ttf";

    private static byte[]? fontData;

    /// <summary>Paints <paramref name="text"/> in <paramref name="colour"/> onto an
    /// equirectangular picture, as seen on a flat panel <paramref name="distance"/> away in
    /// front of the picture's centre column, with the glyphs' baseline <paramref
    /// name="baselineY"/> above the horizon and capitals <paramref name="capHeight"/> tall.
    /// </summary>
    public static void Draw(byte[] rgb, int width, int height, string text,
        float distance, float baselineY, float capHeight, Vector3 colour, float alpha)
    {
        var ttf = Font();

        // Rasterise the caps at least 64 pixels tall, and finer than they land on the
        // picture, so sampling the map stays smooth.
        double rowsPerUnit = height / Math.PI / distance; // texel rows per unit of length at the panel's distance
        // The factor of 6 oversamples the raster relative to its footprint on the picture; the
        // floor of 64 keeps small or distant text from rasterising into a few blurry pixels.
        float rasterPx = (float)Math.Max(64, capHeight * rowsPerUnit * 6);
        var (map, w, h, cap, capPadTop) = Rasterise(ttf, text, rasterPx);
        // cap is the requested raster cap height, so one map pixel covers capHeight/cap units of
        // the panel; e.g. capHeight 0.2 at 64 px gives 0.003125 per map pixel.
        float texPerMapPx = capHeight / cap;            // onto-the-panorama texels per rasteriser pixel
        float left = -w * texPerMapPx / 2;              // centred on the camera's axis
        // Row 0 of the map sits capPadTop rows above the baseline, so the panel's top edge is
        // raised by that much.
        float baseline = baselineY + capPadTop * texPerMapPx; // (the glyphs' baseline sits at baselineY)

        // The band of the panorama this can land on
        double angle = Math.Atan2(w * texPerMapPx / 2, distance) + 0.01;
        // The 0.01 radian margins widen the band so supersample points near its edges are still
        // visited.
        double elevHigh = Math.Atan2(baseline, distance) + 0.01;
        double elevLow = Math.Atan2(baseline - h * texPerMapPx, distance) - 0.01;
        // Azimuth 0 maps to the centre column (x = width/2), which is why the band is centred on
        // π.
        int x0 = (int)Math.Floor((Math.PI - angle) / (2 * Math.PI) * width);
        int x1 = (int)Math.Ceiling((Math.PI + angle) / (2 * Math.PI) * width);
        int y0 = (int)Math.Floor((Math.PI / 2 - elevHigh) / Math.PI * height);
        int y1 = (int)Math.Ceiling((Math.PI / 2 - elevLow) / Math.PI * height);

        // A 256-entry table decodes each existing byte to linear light without a pow call per
        // channel.
        var srgb = Enumerable.Range(0, 256).Select(i => PanoramaCanvas.SrgbToLinear(i / 255f)).ToArray();
        var ink = new Vector3(PanoramaCanvas.SrgbToLinear(colour.X),
            PanoramaCanvas.SrgbToLinear(colour.Y), PanoramaCanvas.SrgbToLinear(colour.Z));

        // The band is clamped to the picture, so text wider than the panorama is cut off rather
        // than wrapped.
        for (int y = Math.Max(0, y0); y <= Math.Min(height - 1, y1); y++)
        for (int x = Math.Max(0, x0); x <= Math.Min(width - 1, x1); x++)
        {
            // Supersample the pixel against the glyph map: which part of the text (if any)
            // does this part of the sphere show? (3x3 points per pixel is plenty — the
            // glyph edges are soft anyway.)
            float coverage = 0;
            for (int v = 0; v < 3; v++)
            for (int u = 0; u < 3; u++)
            {
                // Sample points sit at 1/6, 1/2 and 5/6 of the pixel in each direction.
                double az = (x + (u + 0.5) / 3) / width * 2 * Math.PI - Math.PI;
                double el = Math.PI / 2 - (y + (v + 0.5) / 3) / height * Math.PI;
                double horiz = Math.Sin(az) * Math.Cos(el), up = Math.Sin(el);
                double fwd = Math.Cos(az) * Math.Cos(el);
                // Directions nearly sideways or behind the camera are skipped; dividing by fwd
                // there would throw the projection towards infinity.
                if (fwd <= 0.1) continue;
                // Projecting the ray onto the plane at depth distance gives panel coordinates in
                // the same units as capHeight and baselineY.
                double across = horiz / fwd * distance, above = up / fwd * distance;
                coverage += Sample(map, w, h, (float)((across - left) / texPerMapPx),
                    (float)((baseline - above) / texPerMapPx));
            }
            if (coverage <= 0) continue;
            // Coverage is summed over 9 points, so dividing by 9 gives the fraction of the pixel
            // covered.
            float a = alpha * coverage / 9f;
            int i = (y * width + x) * 3;
            for (int c = 0; c < 3; c++)
            {
                // Blending in linear light keeps anti-aliased edges from looking darker than
                // blending in sRGB would.
                float outLin = srgb[rgb[i + c]] * (1 - a) + ink[c] * a; // over the scene, in light
                rgb[i + c] = (byte)Math.Clamp((int)(PanoramaCanvas.LinearToSrgb(outLin) * 255 + 0.5f), 0, 255);
            }
        }
    }

    /// <summary>Bilinear read of the coverage map (0 outside its edges).</summary>
    private static float Sample(float[] map, int w, int h, float x, float y)
    {
        // Reads outside the map are transparent, so the bilinear filter fades to nothing at the
        // edges.
        float At(int xx, int yy) => xx < 0 || yy < 0 || xx >= w || yy >= h ? 0 : map[yy * w + xx];
        // Shifting by half a pixel treats each map value as sitting at its pixel's centre.
        x -= 0.5f;
        y -= 0.5f;
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        return (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy)
             + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy;
    }

    private static byte[] Font()
    {
        // The font is read once and cached; concurrent first calls may each read it, and the last
        // one written is kept.
        if (fontData != null) return fontData;
        using var s = typeof(CreditText).Assembly.GetManifestResourceStream(FontResource)
            ?? throw new InvalidOperationException($"The font {FontResource} isn't in the exe.");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return fontData = ms.ToArray();
    }

    /// <summary>
    /// Rasterises <paramref name="text"/> with the cap height in pixels. Returns one float
    /// per pixel of coverage (0 to 1), with <c>capPadTop</c> saying which row of the map
    /// the glyphs' baseline sits on.
    /// </summary>
    private static unsafe (float[] map, int w, int h, float cap, int capPadTop) Rasterise(byte[] ttf, string text, float capPx)
    {
        // The array is pinned for the whole call because stb_truetype keeps raw pointers into it
        // inside font.
        fixed (byte* data = ttf)
        {
            var font = new StbTrueType.stbtt_fontinfo();
            if (StbTrueType.stbtt_InitFont(font, data, 0) == 0)
                throw new InvalidOperationException("Couldn't read the font.");

            // The capital "H"'s bounds give the cap height, in pixels per unit of the font
            int boxX0, capBottom, boxX1, capTop;
            StbTrueType.stbtt_GetCodepointBox(font, 'H', &boxX0, &capBottom, &boxX1, &capTop);
            // The Max guards against a font whose 'H' has an empty box, which would otherwise
            // divide by zero.
            float fontScale = capPx / Math.Max(1, capTop - capBottom);
            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &lineGap);

            int pad = 4;
            // The map's top reserves the full ascent plus padding, so accents above the caps are
            // not clipped.
            int capPadTop = (int)Math.Ceiling(ascent * fontScale) + pad;
            int height = capPadTop + (int)Math.Ceiling(-descent * fontScale) + pad;

            // How wide the line is, summing advances and kerning
            float penX = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int advance, lsb;
                StbTrueType.stbtt_GetCodepointHMetrics(font, text[i], &advance, &lsb);
                penX += advance * fontScale;
                if (i + 1 < text.Length)
                    penX += StbTrueType.stbtt_GetCodepointKernAdvance(font, text[i], text[i + 1]) * fontScale;
            }
            // Two pads keep glyph overhang at either end inside the map.
            int width = (int)Math.Ceiling(penX) + pad * 2;
            var map = new float[width * height];

            // The second pass must repeat the first pass's advance and kerning sums exactly, or
            // glyphs could run past the measured width.
            penX = pad;
            for (int i = 0; i < text.Length; i++)
            {
                int advance, lsb;
                StbTrueType.stbtt_GetCodepointHMetrics(font, text[i], &advance, &lsb);

                // Rasterise this glyph with its pen position's fraction fed in: rather than
                // rounding every glyph's origin to the pixel grid, each glyph lands where its
                // metrics say, so the line is exactly as wide as they say.
                float shift = penX - MathF.Floor(penX);
                int bx0, by0, bx1, by1;
                StbTrueType.stbtt_GetCodepointBitmapBoxSubpixel(font, text[i], fontScale, fontScale,
                    shift, 0, &bx0, &by0, &bx1, &by1);
                int gw = bx1 - bx0, gh = by1 - by0;
                // Glyphs with no ink, such as a space, only advance the pen.
                if (gw > 0 && gh > 0)
                {
                    var glyph = new byte[gw * gh];
                    fixed (byte* g = glyph)
                        StbTrueType.stbtt_MakeCodepointBitmapSubpixel(font, g, gw, gh, gw,
                            fontScale, fontScale, shift, 0, text[i]);
                    // by0 is relative to the baseline (negative above it), so adding capPadTop
                    // turns it into a map row.
                    int gx = (int)MathF.Floor(penX) + bx0, gy = capPadTop + by0;
                    for (int yy = 0; yy < gh; yy++)
                    for (int xx = 0; xx < gw; xx++)
                    {
                        int mx = gx + xx, my = gy + yy;
                        // Overlapping glyphs add their coverage, capped at 1.
                        if (mx >= 0 && my >= 0 && mx < width && my < height)
                            map[my * width + mx] = Math.Min(1, map[my * width + mx] + glyph[yy * gw + xx] / 255f);
                    }
                }

                penX += advance * fontScale;
                if (i + 1 < text.Length)
                    penX += StbTrueType.stbtt_GetCodepointKernAdvance(font, text[i], text[i + 1]) * fontScale;
            }

            return (map, width, height, capPx, capPadTop);
        }
    }
}
