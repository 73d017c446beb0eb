/*
 * Opens an AAudio output stream for 32-bit float stereo at a fixed rate and writes interleaved
 * frames to it, each call blocking for up to 200 ms. Open does all setup: it configures a builder,
 * opens the stream, refuses any rate but the requested one, sizes the buffer and starts playback.
 * Write calls Open again when the stream reports a disconnect. A handle of 0 marks a closed or
 * failed stream for Write, Queued, Underruns and Dispose. Underrun counts from replaced streams
 * are carried in xrunsBefore, so the total spans reopens.
 */
using System.Runtime.InteropServices;

namespace Sculpt.Spatial;

/// <summary>
/// Stereo output for Android: AAudio, the platform's low-latency audio API,
/// written to in blocking mode. The buffer is sized to whole bursts, at least
/// two, covering the shared buffer time. A stream that reports a disconnect
/// is reopened once and the write retried.
/// </summary>
internal sealed class AAudioOut : IStereoOut
{
    const string Lib = "aaudio";

    [DllImport(Lib)] static extern int AAudio_createStreamBuilder(out nint builder);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setDirection(nint b, int d);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setSampleRate(nint b, int r);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setChannelCount(nint b, int c);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setFormat(nint b, int f);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setPerformanceMode(nint b, int m);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setSharingMode(nint b, int m);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setUsage(nint b, int u);
    [DllImport(Lib)] static extern void AAudioStreamBuilder_setContentType(nint b, int c);
    [DllImport(Lib)] static extern int AAudioStreamBuilder_openStream(nint b, out nint stream);
    [DllImport(Lib)] static extern int AAudioStreamBuilder_delete(nint b);
    [DllImport(Lib)] static extern int AAudioStream_requestStart(nint s);
    [DllImport(Lib)] static extern int AAudioStream_requestStop(nint s);
    [DllImport(Lib)] static extern int AAudioStream_close(nint s);
    [DllImport(Lib)] static extern int AAudioStream_write(nint s, float[] buffer, int frames, long timeoutNanos);
    [DllImport(Lib)] static extern long AAudioStream_getFramesRead(nint s);
    [DllImport(Lib)] static extern long AAudioStream_getFramesWritten(nint s);
    [DllImport(Lib)] static extern int AAudioStream_getXRunCount(nint s);
    [DllImport(Lib)] static extern int AAudioStream_getFramesPerBurst(nint s);
    [DllImport(Lib)] static extern int AAudioStream_setBufferSizeInFrames(nint s, int frames);
    [DllImport(Lib)] static extern int AAudioStream_getSampleRate(nint s);
    [DllImport(Lib)] static extern nint AAudio_convertResultToText(int result);

    /// <summary>
    /// These mirror AAudio's C enum values and must match the platform headers.
    /// </summary>
    const int DirectionOutput = 0, FormatFloat = 2, SharingShared = 1;
    const int PerfLowLatency = 12, UsageGame = 14, ContentMusic = 2;
    const int ErrorDisconnected = -899;

    private readonly int rate;
    private nint stream;
    private int xrunsBefore;

    public string Name { get; private set; } = "AAudio";

    public AAudioOut(int rate)
    {
        this.rate = rate;
        Open();
    }

    /// <summary>
    /// Falls back to the numeric code when the library returns no text.
    /// </summary>
    private static string Text(int r) => Marshal.PtrToStringAnsi(AAudio_convertResultToText(r)) ?? r.ToString();

    private void Open()
    {
        int r = AAudio_createStreamBuilder(out nint b);
        if (r != 0) throw new InvalidOperationException("AAudio: " + Text(r));
        // The builder is deleted in the finally whether or not the stream opened; the stream
        // itself outlives it.
        try
        {
            AAudioStreamBuilder_setDirection(b, DirectionOutput);
            AAudioStreamBuilder_setSampleRate(b, rate);
            AAudioStreamBuilder_setChannelCount(b, 2);
            AAudioStreamBuilder_setFormat(b, FormatFloat);
            AAudioStreamBuilder_setPerformanceMode(b, PerfLowLatency);
            AAudioStreamBuilder_setSharingMode(b, SharingShared);
            AAudioStreamBuilder_setUsage(b, UsageGame);
            AAudioStreamBuilder_setContentType(b, ContentMusic);
            r = AAudioStreamBuilder_openStream(b, out stream);
            if (r != 0) throw new InvalidOperationException("AAudio: " + Text(r));
        }
        finally { AAudioStreamBuilder_delete(b); }

        int opened = AAudioStream_getSampleRate(stream);
        // A stream opened at another rate is closed, its handle zeroed, and refused.
        if (opened != rate)
        {
            AAudioStream_close(stream);
            stream = 0;
            throw new InvalidOperationException($"AAudio opened at {opened} Hz, not {rate}.");
        }

        int burst = Math.Max(1, AAudioStream_getFramesPerBurst(stream));
        int target = (int)(StereoOut.BufferSec * rate);
        // Rounds the target up to whole bursts and never goes under two bursts: at 48 kHz with a
        // 192-frame burst, 1440 frames become 1536.
        int want = Math.Max(2 * burst, (target + burst - 1) / burst * burst);
        int got = AAudioStream_setBufferSizeInFrames(stream, want);
        // got is the size the device accepted, which can differ from want.
        Name = $"AAudio ({got} frames, burst {burst})";

        r = AAudioStream_requestStart(stream);
        if (r != 0) throw new InvalidOperationException("AAudio start: " + Text(r));
    }

    public bool Write(float[] interleaved, int frames)
    {
        if (stream == 0) return false;
        // The timeout is in nanoseconds, so 200,000,000 is 200 ms; a non-negative result is the
        // number of frames written, a negative one an error code.
        int r = AAudioStream_write(stream, interleaved, frames, 200_000_000);
        if (r == ErrorDisconnected)
        {
            // The route changed under the stream: reopen once and retry the write.
            xrunsBefore += AAudioStream_getXRunCount(stream);
            AAudioStream_close(stream);
            stream = 0;
            try { Open(); }
            catch { return false; }
            // There is only one retry: a second failure falls through as a negative result and
            // Write returns false.
            r = AAudioStream_write(stream, interleaved, frames, 200_000_000);
        }
        return r >= 0;
    }

    public long Queued
    {
        get
        {
            if (stream == 0) return 0;
            long read = AAudioStream_getFramesRead(stream);
            long written = AAudioStream_getFramesWritten(stream);
            // Frames written but not yet read by the device are what is still queued; the result
            // is floored at 0.
            return Math.Max(0, written - read);
        }
    }

    public int Underruns => xrunsBefore + (stream != 0 ? AAudioStream_getXRunCount(stream) : 0);

    public void Dispose()
    {
        // A second call returns early because the handle is already 0.
        if (stream == 0) return;
        AAudioStream_requestStop(stream);
        AAudioStream_close(stream);
        stream = 0;
    }
}
