namespace ObtaRen.Analysis;

/// <summary>
/// A recording's analysis on the 10 ms frame grid (<see cref="Analyzer.FrameHop"/> at
/// <see cref="Analyzer.SampleRate"/>), as <see cref="Analyzer.Analyze"/> builds it. A plain
/// <c>new FrameAnalysis()</c> is empty: it stands in for a stored sound with no analysis.
/// </summary>
public sealed class FrameAnalysis
{
    /// <summary>Number of frames.</summary>
    public int Count { get; init; }
    public double DurationSec { get; init; }
    /// <summary>Per frame: loudness in dB.</summary>
    public double[] LoudnessDb { get; init; } = [];
    /// <summary>Per frame: the tracked pitch, voiced or not.</summary>
    public double[] PitchHz { get; init; } = [];
    /// <summary>Per frame: 0..1, how periodic the frame is.</summary>
    public double[] Periodicity { get; init; } = [];
    public double[] CentroidHz { get; init; } = [];
    /// <summary>Per frame: the level of each of <see cref="Analyzer.Bands"/> bands in dB.</summary>
    public double[][] BandDb { get; init; } = [];
    /// <summary>The sound's decaying non-harmonic resonances; the third item is the peak level in dB.</summary>
    public List<(double Hz, double Q, double DbAboveSlope)> Resonances { get; init; } = [];
    /// <summary>Linear RMS, one value a millisecond.</summary>
    public double[] EnvFast { get; init; } = [];
    /// <summary>RMS in dB, one value a millisecond.</summary>
    public double[] EnvSlowDb { get; init; } = [];
    /// <summary>The prepared 16 kHz input.</summary>
    public float[] Samples { get; init; } = [];
    /// <summary>Per frame: F1, B1, F2, B2, F3, B3, F4, B4 (<see cref="FormantAnalyzer.Analyze"/>); null when there are none.</summary>
    public double[][]? FormantFrames { get; init; }

    /// <summary>The frame's time in seconds.</summary>
    public double TimeOf(int frame) => frame * (double)Analyzer.FrameHop / Analyzer.SampleRate;

    /// <summary>The resonant body over a span; the third item is a 0..1 depth.</summary>
    public List<(double Hz, double Q, double DbAboveSlope)> BodyOf(double fromSec, double toSec) =>
        Analyzer.StretchResonances(Samples, fromSec, toSec);
}
