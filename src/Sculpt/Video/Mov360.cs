/*
 * Builds QuickTime .mov files with an equirectangular-360 video track and a four-channel ambisonic
 * PCM track, and supplies the low-level box writers the other parts share. ReadWav finds the PCM
 * inside a WAV. Write and WriteEncoded check that the sound is 4-channel 16- or 24-bit, write
 * 'ftyp', then write an 'mdat' whose size header is computed up front from the exact byte counts
 * they are about to stream. After the samples they write a 'moov' built from the offsets recorded
 * while streaming. Every box except 'mdat' goes through Box, which buffers its body so the size
 * prefix is known first, and both writers here re-quantize the sound to 16-bit little-endian in
 * 48000-frame chunks.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Sculpt.Video;

/// <summary>
/// Writes a .mov that YouTube reads as a 360 video with spatial (ambisonic) audio:
///
/// * a spherical-video XML packet in a 'uuid' atom (ffcc8263-…) in the video track tells
///   YouTube "this is equirectangular 360";
/// * the 'SA3D' atom inside the sound sample entry tells YouTube the four FOA channels,
///   written as a 16-bit two's-complement PCM track;
/// * the video is 'avc1' -- either a still written by <see cref="H264Still"/> (one I-frame,
///   then P-frames that code nothing) or an encoder's output.
/// </summary>
public static partial class Mov360
{
    /// <summary>The time units per second of a still video's track.</summary>
    public const int VideoTimescale = 30000;

    /// <summary>The spherical-video metadata YouTube looks for.</summary>
    internal const string SphericalXml = "<?xml version=\"1.0\"?><rdf:SphericalVideo xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:GSpherical=\"http://ns.google.com/videos/1.0/spherical/\"><GSpherical:Spherical>true</GSpherical:Spherical><GSpherical:Stitched>true</GSpherical:Stitched><GSpherical:StitchingSoftware>ElmeZo</GSpherical:StitchingSoftware><GSpherical:ProjectionType>equirectangular</GSpherical:ProjectionType></rdf:SphericalVideo>";

    /// <summary>The 'uuid' atom's id that marks the spherical-video XML.</summary>
    internal static readonly byte[] SphericalUuid = Convert.FromHexString("ffcc8263f8554a938814587a02521fdd");

    /// <summary>An uncompressed PCM sound in a WAV file.</summary>
    /// <param name="WavPath">The ambisonic WAV read from.</param>
    /// <param name="Channels">Must be 4.</param>
    /// <param name="Rate">Frames per second.</param>
    /// <param name="Bits">Bits per sample, 16 or 24.</param>
    /// <param name="DataOffset">Where the PCM starts in the WAV.</param>
    /// <param name="Frames">How many frames there are.</param>
    public sealed record Sound(
        string WavPath, int Channels, int Rate, int Bits, long DataOffset, long Frames);

    /// <summary>Reads the PCM track out of a WAV.</summary>
    /// <param name="path">The WAV to read.</param>
    /// <returns>Where the sound is.</returns>
    public static Sound ReadWav(string path)
    {
        using FileStream f = File.OpenRead(path);
        // The 12-byte RIFF header: 'RIFF', a 32-bit size that is not checked, then 'WAVE'.
        var head = new byte[12];
        f.ReadExactly(head);
        if (Encoding.ASCII.GetString(head, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(head, 8, 4) != "WAVE")
        {
            throw new InvalidDataException("Not a WAV file.");
        }
        // These stay 0 until a 'fmt ' chunk is seen; a 'data' chunk that comes before any 'fmt '
        // yields a Sound with zero channels, rate and bits, which the writers' channel check then
        // rejects.
        int channels = 0, rate = 0, bits = 0;
        var chunk = new byte[8];
        // Walks the chunk list by 8-byte headers (4-byte id, little-endian 32-bit size); a short
        // read of a header ends the walk and falls through to the "no data" error.
        while (f.Read(chunk, 0, 8) == 8)
        {
            string id = Encoding.ASCII.GetString(chunk, 0, 4);
            // RIFF sizes exclude the 8-byte header and any pad byte; reading as unsigned into a
            // long keeps sizes above 2 GB positive.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(4));
            if (id == "fmt ")
            {
                // The whole fmt body is read; the fields below assume at least the 16 bytes of the
                // basic PCM layout, so a shorter body makes the span reads throw.
                var fmt = new byte[size];
                f.ReadExactly(fmt);
                // Offsets in the fmt body: format tag at 0 (not checked), channels at 2, sample
                // rate at 4, byte rate at 8, block align at 12, bits per sample at 14.
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                // RIFF chunks are padded to even length; skipping the pad keeps the next header
                // read in step.
                if ((size & 1) == 1) { f.Seek(1, SeekOrigin.Current); }
            }
            else if (id == "data")
            {
                // The stream position is now the first PCM byte. Frames are the data bytes divided
                // by bytes per frame: 4 channels of 24 bits is 12 bytes, so a 576000-byte chunk is
                // 48000 frames. Math.Max keeps the divisor at least 1 when no fmt was seen.
                return new Sound(path, channels, rate, bits, f.Position,
                    size / Math.Max(1, channels * bits / 8));
            }
            else
            {
                // Skips an unknown chunk's body plus its pad byte when the size is odd, so a size
                // of 5 moves 6 bytes.
                f.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        throw new InvalidDataException("The WAV file has no data.");
    }

    /// <summary>Writes a still 360 video -- one H.264 I-frame and then only skip P-frames --
    /// with its FOA sound.</summary>
    /// <param name="path">The .mov to write.</param>
    /// <param name="width">The picture's width in pixels; a multiple of 16.</param>
    /// <param name="height">Its height in pixels; a multiple of 16.</param>
    /// <param name="y">The luma plane, <c>width * height</c> 8-bit values.</param>
    /// <param name="cb">The Cb plane, <c>(width/2) * (height/2)</c> values.</param>
    /// <param name="cr">The Cr plane, <c>(width/2) * (height/2)</c> values.</param>
    /// <param name="sound">The FOA PCM track; it sets the video's length.</param>
    /// <param name="fps">The video frame rate.</param>
    /// <param name="progress">Reports 0..1 while writing.</param>
    /// <param name="cancel">Aborts the write.</param>
    /// <exception cref="ArgumentException">The sound is not FOA.</exception>
    public static void Write(
        string path,
        int width,
        int height,
        byte[] y,
        byte[] cb,
        byte[] cr,
        Sound sound,
        int fps = 30,
        Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        // The 'SA3D' box written for this track always declares first order with 4 channels, so
        // any other layout is refused here.
        if (sound.Channels != 4)
        {
            throw new ArgumentException("YouTube's spatial audio takes first-order ambisonics: 4 channels.");
        }
        // The conversion loop below has branches only for 3-byte and 2-byte samples.
        if (sound.Bits != 24 && sound.Bits != 16)
        {
            throw new ArgumentException("The sound must be 16- or 24-bit PCM.");
        }
        // The sound's length in seconds; it, not the picture, fixes how many video frames are
        // written.
        double secs = (double)sound.Frames / sound.Rate;
        // Rounds up so the video covers the whole sound: 10.01 s at 30 fps gives 301 frames, and
        // an empty sound still gets the one I-frame.
        int frames = Math.Max(1, (int)Math.Ceiling(secs * fps));
        // Ticks per frame at VideoTimescale: 30 fps gives 1000 and 24 fps gives 1250; integer
        // division truncates, so at 29 fps a frame lasts 1034 ticks, a little under 1/29 s.
        int delta = VideoTimescale / fps;
        (byte[] sps, byte[] pps) = H264Still.ParameterSets(width, height);
        // The picture is coded once, as the IDR frame at index 0; each later frame is a skip frame
        // that codes nothing new.
        byte[] intra = H264Still.IdrFrame(width, height, y, cb, cr);
        var skip = new byte[frames - 1][];
        for (int i = 1; i < frames; i++)
        {
            // Skip frames are generated per frame index, starting at 1 after the IDR frame.
            skip[i - 1] = H264Still.SkipFrame(width, height, i);
        }

        // Each sample size includes the 4-byte big-endian length prefix that WriteSample puts
        // before the NAL unit, which is the 4-byte length size declared in 'avcC'.
        int[] sizes = new int[frames];
        sizes[0] = intra.Length + 4;
        for (int i = 1; i < frames; i++)
        {
            sizes[i] = skip[i - 1].Length + 4;
        }
        // Summed as long so that many large frames can't overflow int.
        long videoBytes = sizes.Sum(s => (long)s);
        // Every output frame is 4 channels × 2 bytes = 8 bytes whatever the input width, because
        // the sound is re-quantized to 16 bits below.
        long soundBytes = sound.Frames * 8;

        using var f = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        var w = new BinaryWriter(f);
        // An 'ftyp' with major and compatible brand 'qt  ' marks a QuickTime file; the 32-bit
        // value goes into the minor-version field as given.
        Box(
            w,
            "ftyp",
            b =>
            {
                b.Write(Ascii("qt  "));
                BE32(b, 0x20050300);
                b.Write(Ascii("qt  "));
            });

        // 'mdat' is written by hand rather than through Box so its payload can stream straight to
        // disk. Its size field must equal the 8-byte header plus video plus sound exactly, so
        // these counts have to match what the loops below write.
        long mdatBody = 8 + videoBytes + soundBytes;
        // A 32-bit box size can't hold more, and this path has no 64-bit 'mdat' header.
        if (mdatBody > 0xFFFFFFFFL)
        {
            throw new InvalidOperationException("The video would be over 4 GB.");
        }
        BE32(w, (uint)mdatBody);
        w.Write(Ascii("mdat"));
        // The first video sample's file offset. All frames are written back to back as one chunk,
        // so this is the only entry in the video's chunk table.
        long videoOffset = f.Position;
        WriteSample(w, intra);
        for (int i = 0; i < skip.Length; i++)
        {
            WriteSample(w, skip[i]);
        }

        // The video is counted as the first 10% of progress, the sound loop reports 10% to 95%,
        // and 1 is reported after 'moov' is written.
        progress?.Invoke(0.1);
        var chunkOffsets = new List<long>();
        // The WAV is reopened at the data offset ReadWav found; ReadExactly throws if the file
        // holds fewer frames than Frames says.
        using (FileStream wav = File.OpenRead(sound.WavPath))
        {
            wav.Position = sound.DataOffset;
            // Bytes per input frame: 12 for 24-bit FOA, 8 for 16-bit.
            int inBytes = sound.Bits / 8 * sound.Channels;
            // The buffers hold one 48000-frame chunk. The same count is hard-coded in Movie's
            // sound 'stsc', so the two must change together.
            var inBuf = new byte[48000 * inBytes];
            var outBuf = new byte[48000 * sound.Channels * 2];
            long left = sound.Frames;
            while (left > 0)
            {
                cancel.ThrowIfCancellationRequested();
                // The last chunk may be short: 100000 frames give chunks of 48000, 48000 and 4000.
                int n = (int)Math.Min(48000L, left);
                wav.ReadExactly(inBuf, 0, n * inBytes);
                // Iterates over single samples (frames × channels), so the channel interleaving is
                // kept as it is.
                for (int i = 0; i < n * sound.Channels; i++)
                {
                    // 24-bit samples are assembled little-endian, shifted left 8 so the sign bit
                    // lands in bit 31, then shifted right 16 arithmetically to keep the top 16
                    // bits sign-extended; bytes 00 80 FF become −128. For 16-bit samples the short
                    // cast does the sign extension.
                    int v = sound.Bits == 24
                        ? ((inBuf[i * 3] | inBuf[i * 3 + 1] << 8 | inBuf[i * 3 + 2] << 16) << 8) >> 16
                        : (short)(inBuf[i * 2] | inBuf[i * 2 + 1] << 8);
                    // The low byte goes first because the output is little-endian, as the 'sowt'
                    // sample entry declares.
                    outBuf[i * 2] = (byte)v;
                    outBuf[i * 2 + 1] = (byte)(v >> 8);
                }
                // Each chunk's start is recorded before writing; the list becomes the sound
                // track's chunk-offset table.
                chunkOffsets.Add(f.Position);
                // n × 8 bytes, which is 4 channels × 2 bytes per frame, in step with soundBytes.
                f.Write(outBuf, 0, n * 8);
                left -= n;
                progress?.Invoke(
                    0.1 + (0.85 * (1 - left / (double)Math.Max(1, sound.Frames))));
            }
        }

        // Movie-level durations use a timescale of 1000 per second, so this is milliseconds: 10.5
        // s gives 10500.
        uint movieDuration = (uint)Math.Round(secs * 1000);
        // 'moov' comes after 'mdat' because it needs the offsets gathered while streaming.
        Box(w, "moov", b => Movie(b, sound, width, height, sps, pps, frames, delta, sizes, videoOffset, chunkOffsets, movieDuration));
        // Pushes everything through to the file before the using declaration disposes the stream.
        w.Flush();
        progress?.Invoke(1);
    }

    /// <summary>
    /// Writes one AVC sample in length-prefixed form: a 4-byte big-endian size, then the NAL bytes,
    /// so each sample takes nal.Length + 4 bytes on disk.
    /// </summary>
    private static void WriteSample(BinaryWriter w, byte[] nal)
    {
        BE32(w, (uint)nal.Length);
        w.Write(nal);
    }

    /// <summary>The Track Header: a volume for a sound, a size for the picture.</summary>
    internal static void Tkhd(
        BinaryWriter t, uint id, uint duration, ushort volume, int width, int height)
    {
        Box(
            t,
            "tkhd",
            b =>
            {
                // Version 0 with the low four flag bits set.
                BE32(b, 0x0000000F);
                // Creation and modification times are zero.
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, id);
                // A reserved word sits between the track id and the duration, which is in the
                // movie timescale (milliseconds).
                BE32(b, 0);
                BE32(b, duration);
                // Eight reserved bytes, then layer and alternate group, both 0.
                b.Write(new byte[8]);
                BE16(b, 0);
                BE16(b, 0);
                // Volume in 8.8 fixed point: 0x100 is 1.0 for the sound track, and the video track
                // passes 0. A reserved 16-bit field follows.
                BE16(b, volume);
                BE16(b, 0);
                Matrix(b);
                // Width and height in 16.16 fixed point, so 3840 is written as 3840 << 16; the
                // sound track passes 0 for both.
                BE32(b, (uint)(width << 16));
                BE32(b, (uint)(height << 16));
            });
    }

    /// <summary>
    /// A QuickTime-style handler: version/flags, component type ('mhlr' or 'dhlr') and subtype,
    /// three zero words, then the name as a Pascal string (a length byte and the ASCII bytes, with
    /// no terminator).
    /// </summary>
    internal static void Hdlr(BinaryWriter w, string type, string sub, string name)
    {
        Box(
            w,
            "hdlr",
            b =>
            {
                BE32(b, 0);
                b.Write(Ascii(type));
                b.Write(Ascii(sub));
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 0);
                var n = Encoding.ASCII.GetBytes(name);
                b.Write((byte)n.Length);
                b.Write(n);
            });
    }

    internal static void Dinf(BinaryWriter w)
    {
        // A data-reference table with one 'url ' entry whose flags are 1, meaning the media is in
        // this same file, so no URL string follows.
        Box(w, "dinf", d => Box(d, "dref", b =>
        {
            BE32(b, 0);
            BE32(b, 1);
            Box(b, "url ", u => BE32(u, 1));
        }));
    }

    /// <summary>
    /// The 3×3 display matrix with zeros off the diagonal: 1.0 in 16.16 fixed point for the first
    /// two diagonal entries and 1.0 in 2.30 fixed point for the last, which is the identity, so the
    /// picture is shown untransformed.
    /// </summary>
    internal static void Matrix(BinaryWriter b)
    {
        BE32(b, 0x00010000);
        BE32(b, 0);
        BE32(b, 0);
        BE32(b, 0);
        BE32(b, 0x00010000);
        BE32(b, 0);
        BE32(b, 0);
        BE32(b, 0);
        BE32(b, 0x40000000);
    }
#pragma warning restore IDE1006

    /// <summary>
    /// Runs the body into a MemoryStream first so the size (body + 8-byte header) is known before
    /// anything is written. Nested boxes repeat this, so each byte is copied once per enclosing
    /// box. The size field is 32 bits, which is why the large 'mdat' is written by hand.
    /// </summary>
    internal static void Box(BinaryWriter w, string type, Action<BinaryWriter> body)
    {
        using var inner = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the inner writer is disposed, and
        // disposing it first means everything the body wrote is in the stream before its length is
        // read.
        using (var iw = new BinaryWriter(inner, Encoding.ASCII, true))
        {
            body(iw);
        }
        // The size counts the 8-byte header itself: a body of 20 bytes gives a box size of 28.
        BE32(w, (uint)(inner.Length + 8));
        w.Write(Ascii(type));
        // Rewinds before copying, because CopyTo starts at the current position.
        inner.Position = 0;
        inner.CopyTo(w.BaseStream);
    }

    internal static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// BinaryWriter's own integer writes are little-endian, but box fields are big-endian, so the
    /// bytes go out most significant first: 0x00010000 becomes 00 01 00 00.
    /// </summary>
    internal static void BE32(BinaryWriter w, uint v)
    {
        w.Write((byte)(v >> 24));
        w.Write((byte)(v >> 16));
        w.Write((byte)(v >> 8));
        w.Write((byte)v);
    }

    internal static void BE16(BinaryWriter w, ushort v)
    {
        w.Write((byte)(v >> 8));
        w.Write((byte)v);
    }

    /// <summary>Writes an encoded picture and its FOA sound as the .mov — the video samples
    /// copied from the file the encoder wrote, then the sound in chunks of 48000 frames.</summary>
    /// <param name="path">The .mov to write.</param>
    /// <param name="video">The encoder's output: its sample offsets and sizes and the sample tables.</param>
    /// <param name="sound">The FOA PCM track.</param>
    /// <param name="progress">Reports 0..1, copying and sound together.</param>
    /// <param name="cancel">Aborts the write.</param>
    /// <exception cref="ArgumentException">The sound is not FOA.</exception>
    public static void WriteEncoded(
        string path, EncodedVideo video, Sound sound, Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (sound.Channels != 4)
        {
            throw new ArgumentException("YouTube's spatial audio takes first-order ambisonics: 4 channels.");
        }
        if (sound.Bits != 24 && sound.Bits != 16)
        {
            throw new ArgumentException("The sound must be 16- or 24-bit PCM.");
        }
        // The mdat payload is known before anything is written: the encoder's sample sizes plus 8
        // bytes per sound frame.
        long videoBytes = video.Sizes.Sum(s => (long)s);
        long soundBytes = sound.Frames * 8;
        long body = videoBytes + soundBytes;
        // Switches to the 64-bit 'mdat' header when the total, with a 16-byte header, would not
        // fit in 32 bits.
        bool big = body + 16 > 0xFFFFFFFFL;

        using var f = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var w = new BinaryWriter(f);
        Box(
            w,
            "ftyp",
            b =>
            {
                b.Write(Ascii("qt  "));
                BE32(b, 0x20050300);
                b.Write(Ascii("qt  "));
            });
        if (big)
        {
            // A size of 1 means the real size follows as a 64-bit value, and that value counts the
            // 16-byte header too.
            BE32(w, 1);
            w.Write(Ascii("mdat"));
            BE64(w, (ulong)(16 + body));
        }
        else
        {
            // Otherwise the ordinary 8-byte header, with size = 8 + payload.
            BE32(w, (uint)(8 + body));
            w.Write(Ascii("mdat"));
        }

        // the video: the encoder's samples, one after another
        var offsets = new long[video.Count];
        // Copies each sample from the encoder's file at its recorded offset; the new positions in
        // this file, not the encoder's offsets, go into the output tables.
        using (var src = new FileStream(
            video.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            var buf = new byte[1 << 20];
            for (int i = 0; i < video.Count; i++)
            {
                // Cancellation and progress are checked every 64 samples; copying the video takes
                // progress 0 to 0.6.
                if ((i & 63) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    progress?.Invoke(0.6 * i / Math.Max(1, video.Count));
                }
                // In this layout each sample is its own chunk, so every sample's position is a
                // chunk offset.
                offsets[i] = f.Position;
                src.Position = video.Offsets[i];
                int left = video.Sizes[i];
                while (left > 0)
                {
                    // Read may return fewer bytes than asked, so the loop runs until the sample is
                    // complete; a zero read means the file is shorter than the encoder's tables
                    // claim.
                    int n = src.Read(buf, 0, Math.Min(buf.Length, left));
                    if (n <= 0)
                    {
                        throw new InvalidDataException("The encoder's file ends early.");
                    }
                    f.Write(buf, 0, n);
                    left -= n;
                }
            }
        }

        // the sound, in chunks of 48000 frames, quantized to 16 bits on the way out
        List<long> chunkOffsets = WriteSound(
            f, sound, 48000, p => progress?.Invoke(0.6 + 0.38 * p), cancel);

        // Decided from the end of 'mdat': if the file already reaches past 4 GB, an offset may
        // too, so both tracks switch from 'stco' to 'co64'.
        bool co64 = f.Position > 0xFFFFFFFFL;
        double secs = (double)sound.Frames / sound.Rate;
        uint movieDuration = (uint)Math.Round(secs * 1000);
        // The video's length in milliseconds from the encoder's duration and timescale: 900000
        // ticks at 90000 gives 10000 ms. Math.Max keeps a zero timescale from being a divisor.
        uint videoMs = (uint)Math.Round(
            video.Duration * 1000.0 / Math.Max(1u, video.Timescale));
        // The sound track is described with 48000-frame chunks, matching the chunk size passed to
        // WriteSound above.
        Box(w, "moov", m => Movie(m, sound, video, offsets, co64, chunkOffsets, movieDuration, videoMs));
        w.Flush();
        progress?.Invoke(1);
    }

    /// <summary>Quantizes a WAV's FOA to 16-bit little-endian PCM and writes it in chunks of
    /// <paramref name="chunkFrames"/> frames.</summary>
    /// <returns>Each chunk's starting offset, for the track's chunk-offset table.</returns>
    internal static List<long> WriteSound(
        Stream o, Sound sound, int chunkFrames, Action<double> progress,
        CancellationToken cancel)
    {
        // Collects one entry per chunk, in file order, for the caller's chunk-offset table.
        var offsets = new List<long>();
        using FileStream wav = File.OpenRead(sound.WavPath);
        wav.Position = sound.DataOffset;
        // Input stride per frame: 12 bytes for 24-bit FOA, 8 for 16-bit.
        int inBytes = sound.Bits / 8 * sound.Channels;
        var inBuf = new byte[chunkFrames * inBytes];
        // The output buffer is sized for 2 bytes per sample whatever the input width.
        var outBuf = new byte[chunkFrames * sound.Channels * 2];
        long left = sound.Frames;
        while (left > 0)
        {
            cancel.ThrowIfCancellationRequested();
            // The final chunk holds whatever is left, so its size can be less than chunkFrames.
            int n = (int)Math.Min(chunkFrames, left);
            wav.ReadExactly(inBuf, 0, n * inBytes);
            for (int i = 0; i < n * sound.Channels; i++)
            {
                // This is the same conversion as in Write: 24-bit input keeps its top 16 bits,
                // sign-extended, and 16-bit input is copied.
                int v = sound.Bits == 24
                    ? ((inBuf[i * 3] | inBuf[i * 3 + 1] << 8 | inBuf[i * 3 + 2] << 16) << 8) >> 16
                    : (short)(inBuf[i * 2] | inBuf[i * 2 + 1] << 8);
                outBuf[i * 2] = (byte)v;
                outBuf[i * 2 + 1] = (byte)(v >> 8);
            }
            // The position is taken before the write, so it is the chunk's first byte.
            offsets.Add(o.Position);
            o.Write(outBuf, 0, n * 8);
            left -= n;
            // Reports the fraction of frames written so far, 0 to 1; WriteEncoded maps it into its
            // own range.
            progress?.Invoke(1 - left / (double)Math.Max(1, sound.Frames));
        }
        return offsets;
    }

    /// <summary>The .mov's audio track: 16-bit 'sowt' FOA with the 'SA3D' layout,
    /// <paramref name="chunkFrames"/> frames to a chunk.</summary>
    internal static void SoundTrak(
        BinaryWriter m, Sound sound, List<long> chunkOffsets, int chunkFrames,
        uint movieDuration, bool co64)
    {
        Box(
            m,
            "trak",
            t =>
            {
                // Track id 2 with volume 1.0 and no picture size; its duration is the sound's
                // length in milliseconds.
                Tkhd(t, 2, movieDuration, 0x100, 0, 0);
                Box(
                    t,
                    "mdia",
                    md =>
                    {
                        Box(
                            md,
                            "mdhd",
                            b =>
                            {
                                // mdhd fields: version/flags, then zero creation and modification
                                // times.
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // The media timescale is the sample rate, so one tick is one PCM
                                // frame and the duration is simply the frame count.
                                BE32(b, (uint)sound.Rate);
                                BE32(b, (uint)sound.Frames);
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        // The media handler marks this as a sound track.
                        Hdlr(md, "mhlr", "soun", "SoundHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                // smhd: version/flags, then a balance of 0 (centred) and a
                                // reserved field.
                                Box(mi, "smhd", b =>
                                {
                                    BE32(b, 0);
                                    BE16(b, 0);
                                    BE16(b, 0);
                                });
                                // QuickTime 'minf' carries a data handler 'hdlr' beside the data
                                // reference.
                                Hdlr(mi, "dhlr", "url ", "DataHandler");
                                Dinf(mi);
                                Box(
                                    mi,
                                    "stbl",
                                    st =>
                                    {
                                        Box(
                                            st,
                                            "stsd",
                                            b =>
                                            {
                                                // stsd version/flags, then an entry count of 1.
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                Box(
                                                    b,
                                                    "sowt",
                                                    e =>
                                                    {
                                                        // Six reserved bytes and data-reference index 1,
                                                        // pointing at the single entry Dinf writes.
                                                        e.Write(new byte[6]);
                                                        BE16(e, 1);
                                                        // Version 0 and revision 0 of the sound description,
                                                        // then a zero vendor.
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        BE32(e, 0);
                                                        // 4 channels and 16 bits per sample, describing the
                                                        // 16-bit data actually written rather than the WAV's
                                                        // own width.
                                                        BE16(e, 4);
                                                        BE16(e, 16);
                                                        // Compression id and packet size, both 0.
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        // Sample rate in 16.16 fixed point. For rates of
                                                        // 32768 and up, rate << 16 overflows int, but the
                                                        // cast to uint keeps the same bits, so 48000 is
                                                        // still written correctly.
                                                        BE32(e, (uint)(sound.Rate << 16));
                                                        // The spatial-audio box: version byte 0, type byte
                                                        // 0, order 1 as a 32-bit value, ordering and
                                                        // normalization bytes 0, a channel count of 4, then
                                                        // the channel map 0, 1, 2, 3, so channels are used
                                                        // in their stored order.
                                                        Box(
                                                            e,
                                                            "SA3D",
                                                            a =>
                                                            {
                                                                a.Write((byte)0);
                                                                a.Write((byte)0);
                                                                BE32(a, 1);
                                                                a.Write((byte)0);
                                                                a.Write((byte)0);
                                                                BE32(a, 4);
                                                                for (uint i = 0; i < 4; i++)
                                                                {
                                                                    BE32(a, i);
                                                                }
                                                            });
                                                    });
                                            });
                                        // One run: every PCM frame is a sample one tick long,
                                        // Frames of them.
                                        Box(
                                            st,
                                            "stts",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, (uint)sound.Frames);
                                                BE32(b, 1);
                                            });
                                        // Frames in the final chunk: 100000 frames in 3 chunks of
                                        // 48000 leave 100000 − 96000 = 4000.
                                        long last = sound.Frames
                                            - (chunkOffsets.Count - 1) * (long)chunkFrames;
                                        Box(
                                            st,
                                            "stsc",
                                            b =>
                                            {
                                                // A second run is needed only when the last chunk
                                                // differs: the first run starts at chunk 1 with
                                                // chunkFrames per chunk, and the second starts at
                                                // the last chunk with 'last'. With a single chunk,
                                                // the one run holds 'last' itself, so 30000 frames
                                                // give one entry of 30000.
                                                bool two = chunkOffsets.Count > 1
                                                           && last != chunkFrames;
                                                BE32(b, 0);
                                                BE32(b, two ? 2u : 1u);
                                                BE32(b, 1);
                                                BE32(
                                                    b,
                                                    (uint)(chunkOffsets.Count > 1
                                                        || last == chunkFrames
                                                            ? chunkFrames
                                                            : last));
                                                BE32(b, 1);
                                                if (two)
                                                {
                                                    BE32(b, (uint)chunkOffsets.Count);
                                                    BE32(b, (uint)last);
                                                    BE32(b, 1);
                                                }
                                            });
                                        // A constant sample size of 8 bytes (one 16-bit 4-channel
                                        // frame) with Frames samples, so no per-sample size table
                                        // follows.
                                        Box(
                                            st,
                                            "stsz",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 8);
                                                BE32(b, (uint)sound.Frames);
                                            });
                                        // 'co64' is used whenever the caller found the file past 4
                                        // GB.
                                        ChunkOffsets(st, chunkOffsets, co64);
                                    });
                            });
                    });
            });
    }

    /// <summary>
    /// Writes the chunk-offset table. 'stco' keeps only the low 32 bits of each offset, so callers
    /// pass co64 when an offset could be larger; 'co64' stores every offset in 64 bits.
    /// </summary>
    private static void ChunkOffsets(
        BinaryWriter st, IReadOnlyList<long> offsets, bool co64)
    {
        if (co64)
        {
            Box(
                st,
                "co64",
                b =>
                {
                    BE32(b, 0);
                    BE32(b, (uint)offsets.Count);
                    foreach (long o in offsets)
                    {
                        BE64(b, (ulong)o);
                    }
                });
        }
        else
        {
            Box(
                st,
                "stco",
                b =>
                {
                    BE32(b, 0);
                    BE32(b, (uint)offsets.Count);
                    foreach (long o in offsets)
                    {
                        BE32(b, (uint)o);
                    }
                });
        }
    }

    /// <summary>
    /// High word first, in keeping with the big-endian box layout.
    /// </summary>
    internal static void BE64(BinaryWriter w, ulong v)
    {
        BE32(w, (uint)(v >> 32));
        BE32(w, (uint)v);
    }
}
