/*
 * Draws a slow-moving background of soft glowing ribbons: seven curved veils high around the
 * viewer and four closed rings low near the floor. The constructor randomises the seven veils once
 * from the seed, so the same seed always gives the same layout. Each Draw call rebuilds every
 * vertex from the time t in shared scratch arrays and appends each strip to one SoftLines buffer.
 * `fade` scales every vertex alpha. When `submit` is false, lines.Draw is skipped and the caller
 * can render through `Soft`.
 */
using System;
using StereoKit;

namespace Sculpt.Music
{
    // ========================================================================
    //  MIST — a wide procedural painting: drifting veils of soft light and a few thick ground
    //  arcs, far in the background.
    //  Whole-layer multiplier `fade` scales the alpha of everything drawn.
    // ========================================================================
    public sealed class Mist
    {
        /// <summary>
        /// Passed to the SoftLines constructor as its capacity; one Draw call adds 7×40 + 4×36 =
        /// 424 vertices.
        /// </summary>
        public const int Cap = 2000;
        public const float FloorY = -1.45f;

        private readonly SoftLines lines = new SoftLines(Cap) { Intensity = 1.0f };
        private struct Bank { public float Radius,Y,Span,Start,Drift,Phase,Thick,Height; public Color32 Col; }
        private readonly Bank[] banks;
        /// <summary>
        /// Scratch buffers shared by the veils and the rings, refilled for each strip before it is
        /// added. Their length must equal `n` in Draw, because the veils pass the whole arrays.
        /// </summary>
        private readonly Vec3[] pts=new Vec3[40]; private readonly Color32[] cs=new Color32[40];
        private readonly float[] th=new float[40], so=new float[40];
        public int Points => lines.Points;
        public SoftLines Soft => lines;

        public Mist(int seed = 7)
        {
            var rng = new Random(seed);
            // A restrained cool palette — these are far background notes.
            Color32[] palette = { new Color32(70,96,150,0), new Color32(60,120,140,0), new Color32(96,84,150,0), new Color32(80,110,170,0), new Color32(56,100,128,0) };
            banks = new Bank[7];
            // Radius grows with the index, so bank 0 lies at 7–8 and bank 6 at 14.8–15.8. Drift
            // alternates sign, so neighbouring veils slide in opposite directions.
            for (int i = 0; i < banks.Length; i++)
                banks[i] = new Bank
                {
                    Radius = 7f + i * 1.3f + (float)rng.NextDouble(),
                    Y = -0.9f + (float)rng.NextDouble() * 2.6f,
                    Span = 2.2f + (float)rng.NextDouble() * 1.6f,
                    Start = (float)(rng.NextDouble() * Math.PI * 2.0),
                    Drift = (0.008f + (float)rng.NextDouble() * 0.014f) * (i % 2 == 0 ? 1f : -1f),
                    Phase = (float)(rng.NextDouble() * 10.0),
                    Thick = 1.1f + (float)rng.NextDouble() * 1.4f,
                    Height = 0.35f + (float)rng.NextDouble() * 0.5f,
                    Col = palette[i % palette.Length],
                };
        }

        public void Draw(double t, float fade = 1f, bool submit = true)
        {
            // With zero or negative fade, nothing is added and nothing is submitted.
            if (fade <= 0f) return;
            float ta = (float)t;
            const int n = 40;                                 // vertices owned by each bank
            foreach (Bank bank in banks)
            {
                float start = bank.Start + bank.Drift * ta;       // very slow angular drift
                float breath = 0.75f + 0.25f * (float)Math.Sin(ta * 0.11 + bank.Phase);  // veil glow
                for (int i = 0; i < n; i++)
                {
                    float u = i / (float)(n - 1);
                    float a = start + (u - 0.5f) * bank.Span;
                    float h = bank.Height * (float)Math.Sin(u * 5.1 + ta * 0.07 + bank.Phase) * 0.6f
                            + bank.Height * 0.4f * (float)Math.Sin(u * 11.3 - ta * 0.05 + bank.Phase * 2.0);
                    float rad = bank.Radius * (1f + 0.06f * (float)Math.Sin(u * 7.0 + ta * 0.04 + bank.Phase));
                    // An angle of 0 places the point on the −Z axis, and angles grow toward +X.
                    pts[i] = new Vec3(rad * (float)Math.Sin(a), bank.Y + h, -rad * (float)Math.Cos(a));
                    float ends = (float)Math.Sin(u * Math.PI);
                    // `ends` is 0 at both tips and 1 at the middle, and breath ranges from 0.5 to
                    // 1. At fade 1 the peak alpha is therefore 34.
                    cs[i] = WithAlpha(bank.Col, 34f * ends * ends * breath * fade);      // fades out toward both ends
                    th[i] = bank.Thick * (0.6f + 0.4f * ends);                           // restrained ribbon
                    so[i] = 1f;
                }
                lines.Add(pts, cs, th, so);
            }

            // Far-field ground arcs, just above the FloorY plane, with gentle heaving.
            for (int b = 0; b < 4; b++)
            {
                int m = 36;
                float rad0 = 2.4f + b * 1.1f;
                float yBase = -1.33f + b * 0.07f;
                for (int i = 0; i < m; i++)
                {
                    float u = i / (float)(m - 1);
                    // Because u runs from 0 to 1, the angle sweeps a full 2π, so the first and
                    // last vertices meet and the ring closes.
                    float a = u * (float)Math.PI * 2f + ta * 0.012f * (b % 2 == 0 ? 1f : -1f);
                    float rad = rad0 * (1f + 0.08f * (float)Math.Sin(a * 3.0 + ta * 0.09 + b));
                    pts[i] = new Vec3(rad * (float)Math.Sin(a), yBase + 0.05f * (float)Math.Sin(a * 4 - ta * 0.1), -rad * (float)Math.Cos(a));
                    float br = 0.65f + 0.35f * (float)Math.Sin(a * 2.0 + ta * 0.13 + b * 1.7);
                    cs[i] = WithAlpha(new Color32(76, 104, 140, 0), 26f * br * fade);
                    th[i] = 0.55f + 0.25f * b;
                    so[i] = 1f;
                }
                // Only the first 36 slots are passed; slots 36–39 still hold values from the last
                // veil.
                lines.Add(pts.AsSpan(0, m), cs.AsSpan(0, m), th.AsSpan(0, m), so.AsSpan(0, m));
            }

            if (submit) lines.Draw();
        }

        /// <summary>
        /// Clamping before the byte cast stops fades above 1 from wrapping alpha past 255.
        /// </summary>
        private static Color32 WithAlpha(Color32 c, float a) => new Color32(c.r, c.g, c.b, (byte)Math.Clamp(a, 0, 255));
    }
}
