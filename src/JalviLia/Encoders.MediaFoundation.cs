/*
 * Media Foundation is driven through raw vtable slots to write NV12 pictures into an MPEG-4 file
 * with one H.264 stream. Open must come first: it starts COM and Media Foundation, makes the sink
 * writer, adds the H.264 output stream, sets the NV12 input type and begins writing. Each Write
 * then wraps one picture in a timestamped sample. Finish closes the file. The writer, stream
 * index, frame counter, frame size and frame duration set in Open are shared by the later calls.
 */
using System.Runtime.InteropServices;

namespace JalviLia;

/// <summary>
/// The sink writer's part of <see cref="MediaFoundationEncoder"/>: an MPEG-4 file with one H.264 stream fed
/// NV12 pictures. The COM methods are called at their vtable slots (IUnknown 0-2, IMFAttributes 3-32,
/// then each interface's own).
/// </summary>
public sealed partial class MediaFoundationEncoder
{
    public unsafe void Open(string mp4Path, int width, int height, int fps, int bitrate)
    {
        this.width = width;
        this.height = height;
        // NV12 is a full luma plane plus a half-height interleaved chroma plane, so 1.5 bytes a
        // pixel: 1920×1080 gives 3,110,400 bytes.
        frameBytes = width * height * 3 / 2;
        // Sample times are in 100 ns units, so 30 fps gives 333,333 per frame.
        frameDuration = 10_000_000L / fps;
        frame = 0;
        // A non-negative HRESULT counts as success, so this is also true when COM was already
        // initialised on this thread.
        comInit = CoInitializeEx(0, 0 /* COINIT_MULTITHREADED */) >= 0;
        Ok(MFStartup(MF_VERSION, MFSTARTUP_FULL), "MFStartup");
        started = true;

        Ok(MFCreateAttributes(out nint attrs, 3), "MFCreateAttributes");
        try
        {
            SetUInt32(attrs, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
            SetUInt32(attrs, MF_SINK_WRITER_DISABLE_THROTTLING, 1);
            SetGuid(attrs, MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_MPEG4);
            // The writer is built from these attributes, so releasing our reference in the finally
            // below still leaves the writer usable.
            Ok(MFCreateSinkWriterFromURL(mp4Path, 0, attrs, out writer), "MFCreateSinkWriterFromURL");
        }
        finally { Release(attrs); }

        nint output = VideoType(MFVideoFormat_H264, fps);
        try
        {
            SetUInt32(output, MF_MT_AVG_BITRATE, (uint)bitrate);
            SetUInt32(output, MF_MT_MPEG2_PROFILE, ProfileHigh);
            uint index;
            Ok(((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)Slot(writer, 3))(writer, output, &index), "AddStream");
            // This index names the stream in SetInputMediaType and in every WriteSample.
            stream = index;
        }
        finally { Release(output); }

        nint input = VideoType(MFVideoFormat_NV12, fps);
        try
        {
            // The stride equals the width because rows are packed with no padding, as frameBytes
            // assumes.
            SetUInt32(input, MF_MT_DEFAULT_STRIDE, (uint)width);
            Ok(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Slot(writer, 4))(writer, stream, input, 0), "SetInputMediaType");
        }
        finally { Release(input); }
        // Writing can start only once the input type is set; samples sent before this call fail.
        Ok(((delegate* unmanaged[Stdcall]<nint, int>)Slot(writer, 5))(writer), "BeginWriting");
    }

    public unsafe void Write(byte[] nv12)
    {
        Ok(MFCreateMemoryBuffer((uint)frameBytes, out nint buffer), "MFCreateMemoryBuffer");
        nint sample = 0;
        try
        {
            byte* data;
            Ok(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, 3))(buffer, &data, null, null), "Lock");
            // At most one frame is copied, so a longer array is cut off at frameBytes.
            Marshal.Copy(nv12, 0, (nint)data, Math.Min(nv12.Length, frameBytes));
            ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, 4))(buffer);
            Ok(((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(buffer, 6))(buffer, (uint)frameBytes), "SetCurrentLength");

            Ok(MFCreateSample(out sample), "MFCreateSample");
            Ok(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(sample, 42))(sample, buffer), "AddBuffer");
            // Frame n starts at n × frameDuration: frame 3 at 30 fps starts at 999,999.
            Ok(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, 36))(sample, frame * frameDuration), "SetSampleTime");
            Ok(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, 38))(sample, frameDuration), "SetSampleDuration");
            Ok(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Slot(writer, 6))(writer, stream, sample), "WriteSample");
            // The counter moves only after WriteSample succeeds, so a failed frame does not leave
            // a gap in the timestamps.
            frame++;
        }
        finally { Release(sample); Release(buffer); }
    }

    /// <summary>
    /// Finalize completes the file, so it comes after the last Write.
    /// </summary>
    public unsafe void Finish() => Ok(((delegate* unmanaged[Stdcall]<nint, int>)Slot(writer, 11))(writer), "Finalize");

    /// <summary>IUnknown::Release, for a pointer that may be null.</summary>
    private static unsafe void Release(nint obj)
    {
        if (obj != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(obj, 2))(obj);
    }

    /// <summary>A progressive BT.709 video type of this size and rate.</summary>
    private nint VideoType(Guid subtype, int fps)
    {
        Ok(MFCreateMediaType(out nint type), "MFCreateMediaType");
        SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
        SetGuid(type, MF_MT_SUBTYPE, subtype);
        SetUInt32(type, MF_MT_INTERLACE_MODE, Progressive);
        // Width goes in the high 32 bits and height in the low: 1920×1080 packs as (1920 << 32) |
        // 1080.
        SetUInt64(type, MF_MT_FRAME_SIZE, (ulong)width << 32 | (uint)height);
        // The rate is the ratio fps/1, and the pixel aspect below is 1/1, meaning square pixels.
        SetUInt64(type, MF_MT_FRAME_RATE, (ulong)fps << 32 | 1);
        SetUInt64(type, MF_MT_PIXEL_ASPECT_RATIO, 1UL << 32 | 1);
        SetUInt32(type, MF_MT_YUV_MATRIX, MatrixBT709);
        SetUInt32(type, MF_MT_VIDEO_NOMINAL_RANGE, Range16_235);
        SetUInt32(type, MF_MT_VIDEO_PRIMARIES, PrimariesBT709);
        SetUInt32(type, MF_MT_TRANSFER_FUNCTION, TransFunc709);
        return type;
    }

    private static unsafe void SetUInt32(nint attrs, Guid key, uint value) =>
        Ok(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(attrs, 21))(attrs, &key, value), "SetUINT32");

    private static unsafe void SetUInt64(nint attrs, Guid key, ulong value) =>
        Ok(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(attrs, 22))(attrs, &key, value), "SetUINT64");

    private static unsafe void SetGuid(nint attrs, Guid key, Guid value) =>
        Ok(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(attrs, 24))(attrs, &key, &value), "SetGUID");
}
