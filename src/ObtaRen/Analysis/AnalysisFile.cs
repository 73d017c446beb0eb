namespace ObtaRen.Analysis;

/// <summary>
/// The <c>.ana</c> file: a stored <see cref="FrameAnalysis"/> with the checksum of the sample it was made
/// from. The samples themselves are not stored; the reader hands in the prepared ones.
/// </summary>
public static class AnalysisFile
{
    private const string Magic = "ANA1";

    /// <summary>A 64-bit FNV-1a hash of the rate and every sample's bits.</summary>
    public static ulong Checksum(float[] source, int rate)
    {
        ulong h = 14695981039346656037UL;
        void Mix(int v) { for (int i = 0; i < 4; i++) { h ^= (byte)(v >> (8 * i)); h *= 1099511628211UL; } }
        Mix(rate);
        foreach (float s in source) Mix(BitConverter.SingleToInt32Bits(s));
        return h;
    }

    public static void Write(Stream dst, FrameAnalysis a, ulong checksum)
    {
        using var w = new BinaryWriter(dst, System.Text.Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        w.Write(checksum);
        w.Write(a.Count);
        w.Write(a.DurationSec);
        foreach (double[] v in new[] { a.LoudnessDb, a.PitchHz, a.Periodicity, a.CentroidHz, a.EnvFast, a.EnvSlowDb }) Put(w, v);
        Put(w, a.BandDb);
        w.Write(a.Resonances.Count);
        foreach (var r in a.Resonances) { w.Write(r.Hz); w.Write(r.Q); w.Write(r.DbAboveSlope); }
        w.Write(a.FormantFrames is not null);
        if (a.FormantFrames is not null) Put(w, a.FormantFrames);
    }

    /// <summary>The stored analysis, or null when the file was made from another sample.</summary>
    public static FrameAnalysis? TryRead(Stream src, ulong checksum, float[] prepared)
    {
        using var r = new BinaryReader(src, System.Text.Encoding.UTF8, leaveOpen: true);
        if (r.ReadString() != Magic || r.ReadUInt64() != checksum) return null;
        int count = r.ReadInt32();
        double duration = r.ReadDouble();
        double[][] v = Enumerable.Range(0, 6).Select(_ => Get(r)).ToArray();
        double[][] bands = Rows(r);
        var resonances = Enumerable.Range(0, r.ReadInt32()).Select(_ => (r.ReadDouble(), r.ReadDouble(), r.ReadDouble())).ToList();
        double[][]? formants = r.ReadBoolean() ? Rows(r) : null;
        return new FrameAnalysis
        {
            Count = count, DurationSec = duration,
            LoudnessDb = v[0], PitchHz = v[1], Periodicity = v[2], CentroidHz = v[3], EnvFast = v[4], EnvSlowDb = v[5],
            BandDb = bands, Resonances = resonances, FormantFrames = formants, Samples = prepared,
        };
    }

    private static void Put(BinaryWriter w, double[] v) { w.Write(v.Length); foreach (double x in v) w.Write(x); }
    private static void Put(BinaryWriter w, double[][] rows) { w.Write(rows.Length); foreach (double[] row in rows) Put(w, row); }
    private static double[] Get(BinaryReader r) => Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadDouble()).ToArray();
    private static double[][] Rows(BinaryReader r) => Enumerable.Range(0, r.ReadInt32()).Select(_ => Get(r)).ToArray();
}
