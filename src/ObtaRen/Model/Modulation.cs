namespace ObtaRen.Model;

using System.Text.Json.Serialization;

/// <summary>A track's modulation: a rate, and what it does to loudness and pitch.</summary>
public sealed class Modulation
{
    public double RateHz { get; set; }
    public double TremoloDb { get; set; }
    public double VibratoCents { get; set; }

    /// <summary>
    /// Only a positive depth counts as active. Negative values read as off both here and in Blend.
    /// </summary>
    public bool IsActive => TremoloDb > 0 || VibratoCents > 0;
    public Modulation Clone() => new() { RateHz = RateHz, TremoloDb = TremoloDb, VibratoCents = VibratoCents };

    private ModTarget _target; private double _depth;

    /// <summary>Legacy: the pair reads as this.</summary>
    [JsonIgnore]
    public ModTarget Target
    {
        // The stored pair wins over the legacy field whenever either is positive. Loudness is
        // chosen first when both are set.
        get => TremoloDb > 0 ? ModTarget.Loudness : VibratoCents > 0 ? ModTarget.Pitch : _target;
        // Writing this sets the pair from the last stored depth and zeroes the other kind.
        set { _target = value; ApplyLegacy(); }
    }

    /// <summary>Legacy: the active one reads as this.</summary>
    [JsonIgnore]
    public double Depth
    {
        get => Target switch { ModTarget.Loudness => TremoloDb, ModTarget.Pitch => VibratoCents, _ => _depth };
        // Setting depth while the target is None clears both the tremolo and the vibrato.
        set { _target = Target; _depth = value; ApplyLegacy(); }
    }

    private void ApplyLegacy()
    {
        TremoloDb = _target == ModTarget.Loudness ? _depth : 0;
        VibratoCents = _target == ModTarget.Pitch ? _depth : 0;
    }

    /// <summary>The motion a value between two modulations hears: the same kind on both (or both
    /// kinds on either) is an ordinary lerp; ON-TO-OFF fades its one motion out with the rate held;
    /// OFF-ON rises the same way; two different kinds fade the first out, then the second in.</summary>
    public static (double Rate, double Trem, double Vib) Blend(Modulation a, Modulation b, double u)
    {
        // u runs from 0 at a to 1 at b. Values outside that range extrapolate.
        double L(double x, double y) => x + (y - x) * u;
        // Kind is a bitmask: 1 is tremolo, 2 is vibrato, 0b11 is both.
        int ka = Kind(a), kb = Kind(b);
        if (ka == kb || ka == 0b11 || kb == 0b11)
        {
            return (L(a.RateHz, b.RateHz), L(a.TremoloDb, b.TremoloDb), L(a.VibratoCents, b.VibratoCents));
        }
        if (ka == 0)   // off -> on: rises from nothing at u=0
        {
            return (b.RateHz, b.TremoloDb * u, b.VibratoCents * u);
        }
        if (kb == 0)   // on -> off: falls silent at u=1
        {
            return (a.RateHz, a.TremoloDb * (1 - u), a.VibratoCents * (1 - u));
        }
        // This branch handles tremolo against vibrato: a's motion reaches zero at u = 0.5, then
        // b's rises. Example: at u = 0.25, a plays at half depth.
        return u < 0.5 ? (a.RateHz, a.TremoloDb * (1 - 2 * u), a.VibratoCents * (1 - 2 * u))
                       : (b.RateHz, b.TremoloDb * (2 * u - 1), b.VibratoCents * (2 * u - 1));
    }

    private static int Kind(Modulation m) => (m.TremoloDb > 0 ? 1 : 0) | (m.VibratoCents > 0 ? 2 : 0);
}
