/*
 * Picks the stereo output for the running operating system and turns any failure into an error
 * message with a null result, so callers need only check for null.
 */
namespace Sculpt.Spatial;

/// <summary>Where the decoded sound leaves the computer, already turned into two channels.</summary>
public static class StereoOut
{
    /// <summary>
    /// 30 ms of buffering, from which AAudioOut and WaveOut size their buffers.
    /// </summary>
    public const double BufferSec = 0.03;

    public static IStereoOut? TryOpen(int rate, out string? error)
    {
        error = null;
        try
        {
            if (OperatingSystem.IsAndroid()) return new AAudioOut(rate);
            if (OperatingSystem.IsWindows()) return new WaveOut(rate);
            if (OperatingSystem.IsLinux()) return new FileOut(rate);
            error = "No direct stereo output on this platform.";
        }
        catch (Exception ex) { error = "Could not open the stereo output: " + ex.Message; }
        return null;
    }
}
