namespace Sculpt.Spatial;

/// <summary>A platform's stereo device, written to in blocking mode by the audio thread.</summary>
public interface IStereoOut : IDisposable
{
    /// <summary>The backend's name, as shown to the user.</summary>
    string Name { get; }

    /// <summary>
    /// Hands <paramref name="frames"/> interleaved stereo frames to the device, blocking until it
    /// has taken them. False means the device failed and the output should stop.
    /// </summary>
    bool Write(float[] interleaved, int frames);

    /// <summary>Frames taken but not yet heard.</summary>
    long Queued { get; }

    /// <summary>How many times the device ran dry.</summary>
    int Underruns { get; }
}
