using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalviLia;

/// <summary>
/// A place for the renderer's animation to be written to a file, one picture at a time,
/// as MP4+H.264.
/// </summary>
public interface IVideoEncoder : IDisposable
{
    /// <summary>What will be built on — "ffmpeg (libx264)" or "Windows Media Foundation
    /// (H.264)".</summary>
    string Name { get; }

    /// <summary>Starts writing <paramref name="mp4Path"/>: <paramref name="width"/> ×
    /// <paramref name="height"/> pixels, <paramref name="fps"/> per second,
    /// <paramref name="bitrate"/> bits a second.</summary>
    void Open(string mp4Path, int width, int height, int fps, int bitrate);

    /// <summary>The next picture, `NV12` (the full-resolution luma rows followed by the
    /// half-height, interleaved U/V rows).</summary>
    void Write(byte[] nv12);

    /// <summary>All the pictures are in · the file is made good. Throws with the
    /// encoder's own complaint if it couldn't.</summary>
    void Finish();
}

/// <summary>
/// Picks the encoder: ffmpeg if a path to it is given; otherwise Windows Media Foundation.
/// </summary>
public static class Encoders
{
    /// <summary><paramref name="ffmpegPath"/> null → Media Foundation.</summary>
    public static IVideoEncoder Create(string? ffmpegPath)
    {
        // A given path wins even on Windows; it is not checked here, so a bad path surfaces when
        // Open starts the process.
        if (ffmpegPath is not null) return new FfmpegEncoder(ffmpegPath);
        if (OperatingSystem.IsWindows()) return new MediaFoundationEncoder();
        throw new PlatformNotSupportedException(
            "Rendering video needs Windows (its built-in H.264 encoder).");
    }
}

/// <summary>
/// Pipes the frames into an `ffmpeg` process as raw `NV12` video, encoded as H.264 via
/// libx264.
/// </summary>
public sealed class FfmpegEncoder : IVideoEncoder
{
    private readonly string exe;
    private Process? p;
    private Stream? input;
    private string err = "";

    public string Name => "ffmpeg (libx264)";

    public FfmpegEncoder(string exe) => this.exe = exe;

    public void Open(string mp4Path, int width, int height, int fps, int bitrate)
    {
        // Stderr is redirected so ffmpeg's own error text can be carried into the exception from
        // Finish.
        var psi = new ProcessStartInfo(exe) { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[]
        {
            "-y", "-hide_banner", "-loglevel", "error",
            "-f", "rawvideo", "-pix_fmt", "nv12", "-s", $"{width}x{height}", "-r", fps.ToString(), "-i", "-",
            "-c:v", "libx264", "-preset", "veryfast", "-b:v", bitrate.ToString(), "-pix_fmt", "yuv420p",
            mp4Path,
        }) psi.ArgumentList.Add(arg);
        p = Process.Start(psi)!;
        // Lines arrive on a thread-pool thread; err is only read after WaitForExit in Finish.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) err += e.Data + "\n"; };
        p.BeginErrorReadLine();
        input = p.StandardInput.BaseStream;
    }

    public void Write(byte[] nv12) => input!.Write(nv12, 0, nv12.Length);

    public void Finish()
    {
        // Closing stdin is ffmpeg's end of input; it must come before waiting, or WaitForExit
        // would never return.
        input?.Close();
        p?.WaitForExit();
        if (p is { ExitCode: not 0 })
            throw new InvalidOperationException("ffmpeg failed: " + err);
    }

    public void Dispose()
    {
        // Kill is wrapped because the process may exit between the check and the call.
        try { if (p is { HasExited: false }) p.Kill(); } catch { }
        p?.Dispose();
    }
}

/// <summary>
/// Windows' own H.264 encoder (the Media Foundation "sink writer"), driven straight out of
/// `mfreadwrite.dll`/`mfplat.dll`: no ffmpeg needed. H.264 takes the `NV12` frames the
/// renderer makes as-is.
/// </summary>
public sealed partial class MediaFoundationEncoder : IVideoEncoder
{
    // COM objects are called through function pointers read off their vtables (see Slot).
    private nint writer;
    private uint stream;
    private int width, height, frameBytes;
    /// <summary>
    /// Media Foundation times samples in 100-nanosecond units, so at 30 fps a frame lasts 333333.
    /// </summary>
    private long frame, frameDuration; // 100-ns units
    private bool started, comInit;

    /// <summary>
    /// These values are passed to Media Foundation as they stand and must match its headers.
    /// </summary>
    private const uint MF_VERSION = 131184u;
    private const uint MFSTARTUP_FULL = 0u;
    private const uint Progressive = 2u;
    private const uint ProfileHigh = 100u;
    private const uint MatrixBT709 = 1u;
    private const uint Range16_235 = 2u;
    private const uint PrimariesBT709 = 2u;
    private const uint TransFunc709 = 5u;

    [DllImport("ole32.dll", ExactSpelling = true)] private static extern int CoInitializeEx(nint reserved, uint coinit);
    [DllImport("ole32.dll", ExactSpelling = true)] private static extern void CoUninitialize();
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateMediaType(out nint type);
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateAttributes(out nint attrs, uint initialSize);
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);
    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint writer);

    public string Name => "Windows Media Foundation (H.264)";

    private static void Ok(int hr, string what)
    {
        // Failing HRESULTs are negative; the two listed codes additionally get a hint about the
        // picture size.
        if (hr < 0) throw new InvalidOperationException($"Windows' video encoder failed ({what}: 0x{hr:X8}). " +
            (unchecked((int)0xC00D36B3) == hr || unchecked((int)0x80004005) == hr ? "The picture size may be too big for this PC's encoder." : ""));
    }

    /// <summary>The function pointer at slot <paramref name="i"/> of <paramref name="obj"/>'s
    /// virtual-function table.</summary>
    private static unsafe nint Slot(nint obj, int i) => ((nint*)Marshal.ReadIntPtr(obj))[i];

    public void Dispose()
    {
        // The writer is released before MFShutdown and CoUninitialize, so it is not torn down
        // after its runtime.
        Release(writer);
        writer = 0;
        // The flags make Dispose safe to call twice and undo only the startup that succeeded.
        if (started) { MFShutdown(); started = false; }
        if (comInit) { CoUninitialize(); comInit = false; }
    }

    public MediaFoundationEncoder()
    {
    }

    // The GUIDs of the attributes and media types used (MFAPI.h / mfidl.h / mftransform.h).
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    private static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    private static readonly Guid MF_MT_VIDEO_PRIMARIES = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    private static readonly Guid MF_MT_TRANSFER_FUNCTION = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71"); // 'H264'
    private static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71"); // 'NV12'
    private static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
    private static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
    private static readonly Guid MFTranscodeContainerType_MPEG4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
}
