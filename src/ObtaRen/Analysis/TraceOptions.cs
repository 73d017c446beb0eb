/*
 * Settable tracing options with defaults; EffectsBodies is static, so one value is shared by every
 * instance.
 */
namespace ObtaRen.Analysis;

/// <summary>
/// Options of pitch-line tracing.
/// </summary>
public sealed class TraceOptions
{
    public bool Voice { get; set; }

    public double Resolution { get; set; } = 30.0;

    public string Texture { get; set; } = "auto";

    public double Space { get; set; } = 1;

    public double Character { get; set; } = 1;

    public int? RootMidi { get; set; }

    public static bool EffectsBodies = true;
}
