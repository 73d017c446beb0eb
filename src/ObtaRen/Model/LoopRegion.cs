namespace ObtaRen.Model;

/// <summary>An optional seamless loop region, expressed as times from the start of the sound.</summary>
public sealed class LoopRegion
{
    /// <summary>
    /// Times are in seconds from the start of the sound.
    /// </summary>
    public double StartSec { get; set; }
    public double EndSec { get; set; }
}
