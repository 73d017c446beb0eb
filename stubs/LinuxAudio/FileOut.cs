// A STAND-IN FOR A SOUND DEVICE, for Linux machines (development and CI), where the app has no
// stereo output of its own (StereoOut opens AAudio on Android and waveOut on Windows).
// It takes the interleaved stereo at real-time pace, as a device would: Write blocks while the
// "device buffer" (StereoOut.BufferSec) is full, and Queued counts what is still "playing".
// When the environment variable SCULPT_AUDIO_FILE names a path, everything written is also
// saved there as a 16-bit stereo WAV at the device's rate, its sizes fixed as it goes and on
// Dispose, so a run can be heard and checked afterwards. Nothing is played aloud.
// Compiled into src/Sculpt by Sculpt.csproj; it is not part of the app on any real platform.

using System.Diagnostics;

namespace Sculpt.Spatial;

internal sealed class FileOut : IStereoOut
{
    public const string PathVariable = "SCULPT_AUDIO_FILE";

    private readonly int rate;
    private readonly long capacity;          // frames the "device" holds, like a real buffer
    private readonly Stopwatch clock = new();
    private long clockBase;                  // frames written when the clock last (re)started
    private long written;                    // frames taken since open
    private int underruns;

    private FileStream? file;
    private byte[] bytes = Array.Empty<byte>();
    private long dataBytes;
    private long sizesFixedAt;               // frames in the file when the sizes were last written
    private readonly object fileLock = new();

    public string Name { get; }

    public FileOut(int rate)
    {
        this.rate = rate;
        capacity = Math.Max(256, (long)(StereoOut.BufferSec * rate));
        string? path = Environment.GetEnvironmentVariable(PathVariable);
        if (!string.IsNullOrWhiteSpace(path))
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir != null) Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            WriteHeader();
            Name = $"Linux stand-in, no device (writing {path})";
        }
        else Name = "Linux stand-in, no device (silent)";
    }

    /// <summary>Frames the clock says have been "heard" since open.</summary>
    private long Played => clockBase + (long)(clock.Elapsed.TotalSeconds * rate);

    public bool Write(float[] interleaved, int frames)
    {
        if (frames <= 0) return true;
        long w = Interlocked.Read(ref written);
        if (!clock.IsRunning) { clockBase = w; clock.Start(); }
        else if (Played > w)
        {
            // Ran dry before this block came: a device would have played silence meanwhile, so
            // its clock starts again from what it has.
            underruns++;
            clockBase = w;
            clock.Restart();
        }
        // Blocks until the buffer has room for the whole block.
        while (w + frames - Played > capacity)
        {
            long waitFrames = w + frames - Played - capacity;
            Thread.Sleep(Math.Max(1, (int)(waitFrames * 1000 / rate)));
        }
        if (!Save(interleaved, frames)) return false;
        Interlocked.Add(ref written, frames);
        return true;
    }

    public long Queued => clock.IsRunning ? Math.Max(0, Interlocked.Read(ref written) - Played) : 0;

    public int Underruns => underruns;

    private bool Save(float[] interleaved, int frames)
    {
        lock (fileLock)
        {
            if (file == null) return true;
            try
            {
                int n = frames * 2;
                if (bytes.Length < n * 2) bytes = new byte[n * 2];
                for (int i = 0; i < n; i++)
                {
                    float v = Math.Clamp(interleaved[i], -1f, 1f);
                    short s = (short)Math.Round(v * 32767f);
                    bytes[2 * i] = (byte)s;
                    bytes[2 * i + 1] = (byte)(s >> 8);
                }
                file.Write(bytes, 0, n * 2);
                dataBytes += n * 2;
                // The sizes are fixed every quarter second of sound, so a file cut off by a
                // killed process still reads up to there.
                long inFile = dataBytes / 4;
                if (inFile - sizesFixedAt >= rate / 4) { FixSizes(); sizesFixedAt = inFile; }
                return true;
            }
            catch (IOException) { return false; }
        }
    }

    private void WriteHeader()
    {
        var h = new byte[44];
        void Text(int at, string s) { for (int i = 0; i < 4; i++) h[at + i] = (byte)s[i]; }
        void U32(int at, uint v) => BitConverter.TryWriteBytes(h.AsSpan(at, 4), v);
        void U16(int at, ushort v) => BitConverter.TryWriteBytes(h.AsSpan(at, 2), v);
        Text(0, "RIFF"); U32(4, 36); Text(8, "WAVE");
        Text(12, "fmt "); U32(16, 16); U16(20, 1); U16(22, 2);
        U32(24, (uint)rate); U32(28, (uint)rate * 4); U16(32, 4); U16(34, 16);
        Text(36, "data"); U32(40, 0);
        file!.Write(h);
        file.Flush();
    }

    /// <summary>Writes the RIFF and data sizes for what the file holds now, and flushes it.</summary>
    private void FixSizes()
    {
        long end = file!.Position;
        Span<byte> v = stackalloc byte[4];
        BitConverter.TryWriteBytes(v, (uint)(36 + dataBytes));
        file.Position = 4; file.Write(v);
        BitConverter.TryWriteBytes(v, (uint)dataBytes);
        file.Position = 40; file.Write(v);
        file.Position = end;
        file.Flush();
    }

    public void Dispose()
    {
        lock (fileLock)
        {
            if (file == null) return;
            try { FixSizes(); }
            catch (IOException) { }
            file.Dispose();
            file = null;
        }
    }
}
