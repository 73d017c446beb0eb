namespace ObtaRen.Synth;

using ObtaRen.Model;

/// <summary>
/// A sound's texture is the <b>material of the instrument it is</b>. The <see cref="Resonator"/>
/// body names what that is and where it rings: a metal tube, a glass, a box, a reed, a pipe.
/// Each sound carries one - automatic, by matching its captured resonances, or set by hand.
/// </summary>

public static class Textures
{
    /// <summary>
    /// A texture made from a whole source's own resonances, taken relative to its pitch - so it
    /// sits on the same note whatever key the sound later sounds in. The first four are the body.
    /// </summary>
    public static TextureParams Captured(IReadOnlyList<CapturedResonance> res, double captureRootHz)
    {
        // With no captured resonances there is nothing to build a body from, so the metallic
        // preset stands in.
        if (res.Count == 0)
        {
            return Get("metallic");
        }
        // Maps the capture root onto C4, so each resonance is stored as its frequency at C4.
        // Example: captured at A3 (220 Hz) the ratio is 261.63 / 220 ≈ 1.189, so a 1000 Hz peak is
        // stored as about 1189 Hz.
        double ratio = 261.63 / captureRootHz;                        // sounding freq = (freq at C4) * ratio
        // The body always has exactly four resonators, however many resonances were captured.
        Resonator[] body = new Resonator[4];
        for (int k = 0; k < 4; k++)
        {
            // Fewer than four captures are padded with silent copies of the first. The zero gain
            // keeps the slot filled without adding any sound.
            body[k] = k < res.Count
                ? new Resonator(res[k].FreqHz * ratio, res[k].Q, res[k].Gain)
                : new Resonator(res[0].FreqHz * ratio, res[0].Q, 0.0);
        }
        // BodyTracksPitch is true, so the C4-relative body follows the note that is played.
        return new TextureParams
        {
            Id = "captured",
            SourceType = "noise and partials through the captured resonances",
            OddEven = 0.0,
            Inharmonicity = 0.001,
            Distortion = 0.0,
            UnisonCents = 0.0,
            BodyMix = 0.85,
            BodyTracksPitch = true,
            Body = body,
            NoiseBodyMix = 0.85,
        };
    }

    /// <summary>The built-in presets, keyed by id.</summary>
    public static readonly IReadOnlyDictionary<string, TextureParams> All =
        new Dictionary<string, TextureParams>(StringComparer.OrdinalIgnoreCase)
    {
        // ---- named after the instrument they are ------------------------------------------------
        ["metallic"] = new TextureParams
        {
            Id = "metallic", SourceType = "inharmonic oscillator (metal tube)",
            OddEven = 0.0, Inharmonicity = 0.006, Distortion = 0.10, UnisonCents = 0.0,
            BodyMix = 0.6, BodyTracksPitch = true,
            Body = [new(523, 30, 1.0), new(1410, 40, 0.8), new(2730, 50, 0.6), new(4470, 60, 0.4)],
            NoiseBodyMix = 0.9, TiltOffset = 0.55,
        },
        ["glassy"] = new TextureParams
        {
            Id = "glassy", SourceType = "near-sine oscillator (glass)",
            OddEven = -0.3, Inharmonicity = 0.0015, Distortion = 0.0, UnisonCents = 7,
            BodyMix = 0.5, BodyTracksPitch = false,
            Body = [new(2100, 60, 1.0), new(3300, 80, 0.7), new(5200, 90, 0.5), new(7800, 100, 0.3)],
            NoiseBodyMix = 0.95, TiltOffset = -0.25,
        },
        ["woody"] = new TextureParams
        {
            Id = "woody", SourceType = "pulse train (hollow box)",
            OddEven = 0.5, Inharmonicity = 0.0, Distortion = 0.08, UnisonCents = 0.0,
            BodyMix = 0.9, BodyTracksPitch = false,
            Body = [new(220, 4, 1.0), new(480, 5, 0.9), new(950, 6, 0.8), new(1800, 7, 0.3)],
            NoiseBodyMix = 0.9, TiltOffset = 0.45,
        },
        ["reedy"] = new TextureParams
        {
            Id = "reedy", SourceType = "odd-harmonic oscillator (reed)",
            OddEven = -0.9, Inharmonicity = 0.0, Distortion = 0.25, UnisonCents = 0.0,
            BodyMix = 0.4, BodyTracksPitch = true,
            Body = [new(900, 4, 1.0), new(1900, 5, 0.5), new(3100, 6, 0.3), new(4600, 6, 0.2)],
            NoiseBodyMix = 0.4, NoiseComb = 0.93, TiltOffset = 0.6,
        },
        ["airy"] = new TextureParams
        {
            Id = "airy", SourceType = "soft oscillator (open pipe)",
            OddEven = -0.5, Inharmonicity = 0.0, Distortion = 0.0, UnisonCents = 6,
            BodyMix = 0.3, BodyTracksPitch = false,
            Body = [new(800, 2, 1.0), new(1600, 2, 0.6), new(3200, 2, 0.4), new(6400, 2, 0.3)],
            NoiseBodyMix = 0.3, Breath = 0.35, TiltOffset = -0.3,
        },
        ["synthetic"] = new TextureParams
        {
            Id = "synthetic", SourceType = "detuned saw stack",
            OddEven = 0.0, Inharmonicity = 0.0, Distortion = 0.35, UnisonCents = 14,
            BodyMix = 0.15, BodyTracksPitch = false,
            Body = [new(300, 1.5, 1.0), new(1000, 1.5, 0.5), new(3000, 1.5, 0.3), new(8000, 1.5, 0.2)],
            NoiseBodyMix = 0.15, NoiseHold = 6, TiltOffset = 0.7,
        },
        ["none"] = new TextureParams
        {
            Id = "none", SourceType = "plain harmonic oscillator",
            OddEven = 0.0, Inharmonicity = 0.0, Distortion = 0.0, UnisonCents = 0.0,
            BodyMix = 0.0, BodyTracksPitch = false,
            Body = [new(500, 1, 0), new(1500, 1, 0), new(2500, 1, 0), new(3500, 1, 0)],
            NoiseBodyMix = 0.0, Breath = 0.0, TiltOffset = 0.0,
        },
    };

    /// <summary>The built-in texture named <paramref name="id"/>.</summary>
    public static TextureParams Get(string id)
        => All.TryGetValue(id, out TextureParams? t)
            ? t
            : throw new ArgumentException($"Unknown texture '{id}'. Choose one of: {string.Join(", ", All.Keys)}.");
}
