/*
 * Assembles the 'moov' metadata once all sample data is on disk: Movie for the still-image .mov, a
 * second Movie overload for an encoder's .mov, and Mp4Movie for the interleaved .mp4. Each writes
 * an 'mvhd' with a timescale of 1000, a video track (id 1) with the spherical-video 'uuid' box and
 * an 'avc1' sample entry, and a sound track (id 2) whose sample entry carries the 'SA3D' channel
 * map. The sample tables must mirror how the caller laid samples into 'mdat': offsets, chunk
 * counts and sizes come in from that writing pass. The one exception is the still Movie's sound
 * 'stsc', which assumes 48000-frame chunks.
 */
using System.Linq;
using System.Text;

namespace Sculpt.Video;

public static partial class Mov360
{
#pragma warning disable IDE1006 // PascalCase — these name the QuickTime and MP4 box PDFs' types
    /// <summary>
    /// Describes the file Write produced: all video frames in one chunk at videoOffset, the IDR
    /// frame first, followed by the sound in 48000-frame chunks.
    /// </summary>
    internal static void Movie(
        BinaryWriter m,
        Sound sound,
        int width,
        int height,
        byte[] sps,
        byte[] pps,
        int frames,
        int delta,
        int[] sizes,
        long videoOffset,
        List<long> chunkOffsets,
        uint movieDuration)
    {
        Box(
            m,
            "mvhd",
            b =>
            {
                // Version/flags and zero creation and modification times.
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 0);
                // A movie timescale of 1000, so movieDuration is in milliseconds.
                BE32(b, 1000);
                BE32(b, movieDuration);
                // Preferred rate 1.0 in 16.16 and volume 1.0 in 8.8, then 10 reserved bytes.
                BE32(b, 0x00010000);
                BE16(b, 0x100);
                b.Write(new byte[10]);
                Matrix(b);
                // 24 zero bytes for the preview, poster, selection and current times.
                b.Write(new byte[24]);
                // The next free track id, since tracks 1 and 2 are used.
                BE32(b, 3);
            });
        Box(
            m,
            "trak",
            t =>
            {
                // Video track id 1 with volume 0 and the picture size.
                Tkhd(t, 1, movieDuration, 0, width, height);
                // The spherical-video XML, preceded by its 16-byte uuid, sits directly inside the
                // video 'trak'.
                Box(t, "uuid", b =>
                {
                    b.Write(SphericalUuid);
                    b.Write(Encoding.UTF8.GetBytes(SphericalXml));
                });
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
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // At VideoTimescale, frames × delta is the duration in ticks.
                                BE32(b, VideoTimescale);
                                BE32(b, (uint)(frames * delta));
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        // The media handler marks this as a video track.
                        Hdlr(md, "mhlr", "vide", "VideoHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                // vmhd: version/flags 1, then 8 zero bytes for graphics mode and
                                // opcolor.
                                Box(mi, "vmhd", b =>
                                {
                                    BE32(b, 1);
                                    b.Write(new byte[8]);
                                });
                                // QuickTime 'minf' carries a data handler 'hdlr' besides the data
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
                                                // stsd version/flags, then one sample entry.
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                Box(
                                                    b,
                                                    "avc1",
                                                    e =>
                                                    {
                                                        // Six reserved bytes and data-reference index 1.
                                                        e.Write(new byte[6]);
                                                        BE16(e, 1);
                                                        // Version and revision 0, a 4-byte vendor, then the
                                                        // temporal and spatial quality words, all written as
                                                        // given.
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        e.Write(Ascii("SDGH"));
                                                        BE32(e, 0);
                                                        BE32(e, 0x200);
                                                        // Picture size in pixels as 16-bit values.
                                                        BE16(e, (ushort)width);
                                                        BE16(e, (ushort)height);
                                                        // Horizontal and vertical resolution of 72 dpi in
                                                        // 16.16, a zero data size, then a frame count of 1
                                                        // per sample.
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0);
                                                        BE16(e, 1);
                                                        // The compressor name is a fixed 32-byte field
                                                        // holding a Pascal string: a length byte, the ASCII
                                                        // bytes, then zero padding.
                                                        var label = new byte[32];
                                                        byte[] vn = Encoding.ASCII .GetBytes("ElmeZo still");

                                                        label[0] = (byte)vn.Length;
                                                        vn.CopyTo(label, 1);
                                                        e.Write(label);
                                                        // Depth 24, then color-table id −1 (0xffff), meaning
                                                        // no color table.
                                                        BE16(e, 0x18);
                                                        BE16(e, 0xffff);
                                                        // avcC is built from the SPS itself: configuration
                                                        // version 1, then SPS bytes 1 to 3 (profile,
                                                        // constraint flags, level), since byte 0 is the NAL
                                                        // header. The SPS must therefore be at least 4 bytes
                                                        // long.
                                                        Box(
                                                            e,
                                                            "avcC",
                                                            a =>
                                                            {
                                                                a.Write((byte)1);
                                                                a.Write(sps[1]);
                                                                a.Write(sps[2]);
                                                                a.Write(sps[3]);
                                                                // 0xFF is the reserved bits plus a length size of 4
                                                                // bytes, the prefix WriteSample writes; 0xE1 is the
                                                                // reserved bits plus a count of one SPS.
                                                                a.Write((byte)0xFF);
                                                                a.Write((byte)0xE1);
                                                                BE16(a, (ushort)sps.Length);
                                                                a.Write(sps);
                                                                // One PPS follows, with its 16-bit length.
                                                                a.Write((byte)1);
                                                                BE16(a, (ushort)pps.Length);
                                                                a.Write(pps);
                                                            });
                                                    });
                                            });
                                        // One run: 'frames' samples, each delta ticks long, in
                                        // step with the mdhd duration of frames × delta.
                                        Box(
                                            st,
                                            "stts",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, (uint)frames);
                                                BE32(b, (uint)delta);
                                            });
                                        // A single sync sample, number 1: the IDR frame is the
                                        // only random-access point, and every other frame depends
                                        // on it.
                                        Box(st, "stss", b => { BE32(b, 0); BE32(b, 1); BE32(b, 1); });
                                        // One run from chunk 1 putting all frames in a single
                                        // chunk, matching the contiguous write in Write.
                                        Box(
                                            st,
                                            "stsc",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, 1);
                                                BE32(b, (uint)frames);
                                                BE32(b, 1);
                                            });
                                        // Sample size 0 means sizes vary, so each frame's size
                                        // follows, its 4-byte prefix included.
                                        Box(
                                            st,
                                            "stsz",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 0);
                                                BE32(b, (uint)frames);
                                                foreach (int s in sizes)
                                                {
                                                    BE32(b, (uint)s);
                                                }
                                            });
                                        // One chunk, at the offset where the first sample was
                                        // written.
                                        Box(
                                            st,
                                            "stco",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, (uint)videoOffset);
                                            });
                                    });
                            });
                    });
            });
        // The same sound track SoundTrak builds, with 48000 frames per chunk and always a 32-bit
        // 'stco'.
        Box(
            m,
            "trak",
            t =>
            {
                // Track id 2 with volume 1.0 and no picture size.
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
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // The media timescale is the sample rate, so the duration is the
                                // frame count.
                                BE32(b, (uint)sound.Rate);
                                BE32(b, (uint)sound.Frames);
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        Hdlr(md, "mhlr", "soun", "SoundHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                Box(mi, "smhd", b =>
                                {
                                    BE32(b, 0);
                                    BE16(b, 0);
                                    BE16(b, 0);
                                });
                                Hdlr(mi, "dhlr", "url ", "DataHandler");
                                Dinf(mi);
                                Box(
                                    mi,
                                    "stbl",
                                    st =>
                                    {
                                    // One sample entry: 16-bit 4-channel 'sowt' PCM, as Write
                                    // produces it.
                                    Box(
                                        st,
                                        "stsd",
                                        body: b =>
                                        {
                                            BE32(b, 0);
                                            BE32(b, 1);
                                            Box(
                                                b,
                                                "sowt",
                                                body: e =>
                                                {
                                                    // Reserved bytes and data-reference index 1, version
                                                    // 0 fields, then 4 channels of 16 bits.
                                                    e.Write(new byte[6]);
                                                    BE16(e, 1);
                                                    BE16(e, 0);
                                                    BE16(e, 0);
                                                    BE32(e, 0);
                                                    BE16(e, 4);
                                                    BE16(e, 16);
                                                    BE16(e, 0);
                                                    BE16(e, 0);
                                                    // The rate in 16.16 fixed point; the int shift
                                                    // overflows for 48000, but the uint cast keeps the
                                                    // intended bits.
                                                    BE32(e, (uint)(sound.Rate << 16));
                                                    // Version and type bytes 0, order 1, ordering and
                                                    // normalization bytes 0, 4 channels, and the
                                                    // identity channel map.
                                                    Box(
                                                        e,
                                                        "SA3D",
                                                        body: a =>
                                                        {
                                                            a.Write((byte)0);
                                                            a.Write((byte)0);
                                                            BE32(a, 1);
                                                            a.Write((byte)0);
                                                            a.Write((byte)0);
                                                            BE32(a, 4);
                                                            for (uint c = 0; c < 4; c++)
                                                            {
                                                                BE32(a, c);
                                                            }
                                                        });
                                                });
                                        });
                                    // Every PCM frame is one sample of duration 1 in the rate
                                    // timescale.
                                    Box(
                                        st,
                                        "stts",
                                        body: b =>
                                        {
                                            BE32(b, 0);
                                            BE32(b, 1);
                                            BE32(b, (uint)sound.Frames);
                                            BE32(b, 1);
                                        });
                                    // Frames in the final chunk. The 48000 must match the chunk
                                    // size in Write's sound loop, or the tables would point into
                                    // the wrong bytes.
                                    long last = sound.Frames - (chunkOffsets.Count - 1) * 48000L;
                                    Box(
                                        st,
                                        "stsc",
                                        b =>
                                        {
                                            // Two runs only when there are several chunks and the
                                            // last is short: 100000 frames give (1, 48000, 1) and
                                            // (3, 4000, 1).
                                            bool two = chunkOffsets.Count > 1 && last != 48000L;
                                            BE32(b, 0);
                                            BE32(b, two ? 2u : 1u);
                                            BE32(b, 1);
                                            // With a single chunk, the one run holds all of its
                                            // frames.
                                            BE32(
                                                b,
                                                (uint)(chunkOffsets.Count > 1
                                                    || last == 48000L
                                                        ? 48000L
                                                        : last));
                                            BE32(b, 1);
                                            if (two)
                                            {
                                                BE32(b, (uint)chunkOffsets.Count);
                                                BE32(b, (uint)last);
                                                BE32(b, 1);
                                            }
                                        });
                                    // Each 8-byte frame is a sample of constant size.
                                    Box(
                                        st,
                                        "stsz",
                                        body: b =>
                                        {
                                            BE32(b, 0);
                                            BE32(b, 8);
                                            BE32(b, (uint)sound.Frames);
                                        });
                                    // Offsets are stored in 32 bits, one per 48000-frame chunk.
                                    Box(
                                        st,
                                        "stco",
                                        body: b =>
                                        {
                                            BE32(b, 0);
                                            BE32(b, (uint)chunkOffsets.Count);
                                            foreach (long o in chunkOffsets)
                                            {
                                                BE32(b, (uint)o);
                                            }
                                        });
                                    });
                            });
                    });
            });
    }

    /// <summary>The movie of an encoded video: its samples one to a chunk, then the sound
    /// track.</summary>
    internal static void Movie(
        BinaryWriter m,
        Sound sound,
        EncodedVideo video,
        long[] offsets,
        bool co64,
        List<long> chunkOffsets,
        uint movieDuration,
        uint videoMs)
    {
        // mvhd with zeroed times and a timescale of 1000.
        Box(
            m,
            "mvhd",
            b =>
            {
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 1000);
                // The movie lasts as long as the longer of the sound and the video, in
                // milliseconds.
                BE32(b, Math.Max(movieDuration, videoMs));
                BE32(b, 0x00010000);
                BE16(b, 0x100);
                b.Write(new byte[10]);
                Matrix(b);
                b.Write(new byte[24]);
                // The next free track id, since tracks 1 and 2 are used.
                BE32(b, 3);
            });
        Box(
            m,
            "trak",
            t =>
            {
                // The track header uses the video's own length rather than the sound's.
                Tkhd(t, 1, videoMs, 0, video.Width, video.Height);
                Box(t, "uuid", b =>
                {
                    b.Write(SphericalUuid);
                    b.Write(Encoding.UTF8.GetBytes(SphericalXml));
                });
                // An edit list is written only when the encoder reported a media start time: one
                // segment videoMs long (movie timescale) starting at media time mt (the video's
                // timescale) at rate 1.0.
                if (video.EditMediaTime is long mt)
                {
                    Box(t, "edts", ed => Box(ed, "elst", b =>
                    {
                        BE32(b, 0);
                        BE32(b, 1);
                        BE32(b, videoMs);
                        BE32(b, (uint)mt);
                        BE32(b, 0x00010000);
                    }));
                }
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
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // The media keeps the encoder's timescale and duration, so its
                                // stts and ctts deltas apply unchanged.
                                BE32(b, video.Timescale);
                                BE32(b, (uint)video.Duration);
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        // The media handler marks this as a video track.
                        Hdlr(md, "mhlr", "vide", "VideoHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                // vmhd with flags 1 and zero graphics mode and opcolor.
                                Box(mi, "vmhd", b =>
                                {
                                    BE32(b, 1);
                                    b.Write(new byte[8]);
                                });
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
                                                // One 'avc1' entry laid out as in the still Movie,
                                                // with the encoder's size.
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                Box(
                                                    b,
                                                    "avc1",
                                                    e =>
                                                    {
                                                        e.Write(new byte[6]);
                                                        BE16(e, 1);
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        e.Write(Ascii("SDGH"));
                                                        BE32(e, 0);
                                                        BE32(e, 0x200);
                                                        BE16(e, (ushort)video.Width);
                                                        BE16(e, (ushort)video.Height);
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0);
                                                        BE16(e, 1);
                                                        var label = new byte[32];
                                                        byte[] vn = Encoding.ASCII.GetBytes("ElmeZo 360");

                                                        label[0] = (byte)vn.Length;
                                                        vn.CopyTo(label, 1);
                                                        e.Write(label);
                                                        BE16(e, 0x18);
                                                        BE16(e, 0xffff);
                                                        // The encoder's avcC payload is copied as it is, so
                                                        // its declared NAL length size has to match the
                                                        // samples as they were copied.
                                                        Box(
                                                            e,
                                                            "avcC",
                                                            a =>
                                                            {
                                                                a.Write(video.AvcC);
                                                            });
                                                    });
                                            });
                                        // The stts runs come straight from the encoder as (count,
                                        // delta) pairs.
                                        Box(
                                            st,
                                            "stts",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, (uint)video.Stts.Count);
                                                foreach ((uint n, uint d) in video.Stts)
                                                {
                                                    BE32(b, n);
                                                    BE32(b, d);
                                                }
                                            });
                                        // Written only when the encoder supplied composition
                                        // offsets.
                                        if (video.Ctts is not null)
                                        {
                                            Box(
                                                st,
                                                "ctts",
                                                b =>
                                                {
                                                    // The version sits in the top byte of the
                                                    // version/flags word. Offsets are written as their
                                                    // 32-bit two's-complement bits, so negative ones
                                                    // keep their value.
                                                    BE32(b, (uint)video.CttsVersion << 24);
                                                    BE32(b, (uint)video.Ctts.Count);
                                                    foreach ((uint n, int o) in video.Ctts)
                                                    {
                                                        BE32(b, n);
                                                        BE32(b, (uint)o);
                                                    }
                                                });
                                        }
                                        // Written only when the encoder gave a sync list; in MP4
                                        // and QuickTime a track without 'stss' treats every sample
                                        // as a sync sample.
                                        if (video.Sync is not null)
                                        {
                                            Box(
                                                st,
                                                "stss",
                                                b =>
                                                {
                                                    BE32(b, 0);
                                                    BE32(b, (uint)video.Sync.Length);
                                                    foreach (uint n in video.Sync)
                                                    {
                                                        BE32(b, n);
                                                    }
                                                });
                                        }
                                        // One run from chunk 1 with one sample per chunk, because
                                        // WriteEncoded recorded an offset for every sample.
                                        Box(
                                            st,
                                            "stsc",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, 1);
                                                BE32(b, 1);
                                                BE32(b, 1);
                                            });
                                        // Variable sizes, one per sample, in the encoder's order.
                                        Box(
                                            st,
                                            "stsz",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 0);
                                                BE32(b, (uint)video.Count);
                                                foreach (int s in video.Sizes)
                                                {
                                                    BE32(b, (uint)s);
                                                }
                                            });
                                        // One offset per sample, 64-bit when the file passed 4 GB.
                                        ChunkOffsets(st, offsets, co64);
                                    });
                            });
                    });
            });
        // The sound track with 48000-frame chunks, matching the WriteSound call in WriteEncoded.
        SoundTrak(m, sound, chunkOffsets, 48000, movieDuration, co64);
    }

    /// <summary>
    /// The 'moov' for WriteEncodedMp4: video samples go fps to a chunk and AAC frames aPer to a
    /// chunk, and each track uses its own offset list from the interleaved write.
    /// </summary>
    private static void Mp4Movie(
        BinaryWriter m,
        Sound sound,
        EncodedVideo video,
        List<byte[]> aac,
        byte[] asc,
        int maxFrame,
        uint maxBitrate,
        uint avgBitrate,
        List<long> vOffsets,
        List<long> aOffsets,
        int fps,
        int aPer,
        bool co64,
        uint videoMs,
        uint soundMs)
    {
        Box(
            m,
            "mvhd",
            b =>
            {
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 1000);
                // The movie duration is the longer of the two tracks, in milliseconds.
                BE32(b, Math.Max(videoMs, soundMs));
                BE32(b, 0x00010000);
                BE16(b, 0x100);
                b.Write(new byte[10]);
                Matrix(b);
                b.Write(new byte[24]);
                BE32(b, 3);
            });
        Box(
            m,
            "trak",
            t =>
            {
                // Video track id 1 with its own length and the picture size.
                Tkhd(t, 1, videoMs, 0, video.Width, video.Height);
                // The same optional edit list as in the .mov, with the media time in the video's
                // timescale.
                if (video.EditMediaTime is long mt)
                {
                    Box(t, "edts", ed => Box(ed, "elst", b =>
                    {
                        BE32(b, 0);
                        BE32(b, 1);
                        BE32(b, videoMs);
                        BE32(b, (uint)mt);
                        BE32(b, 0x00010000);
                    }));
                }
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
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // The encoder's timescale and duration, as in the .mov.
                                BE32(b, video.Timescale);
                                BE32(b, (uint)video.Duration);
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        // An MP4-form handler with the subtype 'vide'.
                        Mp4Hdlr(md, "vide", "VideoHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                Box(
                                    mi,
                                    "vmhd",
                                    b =>
                                    {
                                        BE32(b, 1);
                                        b.Write(new byte[8]);
                                    });
                                // No data handler 'hdlr' here, unlike the QuickTime tracks; only
                                // the data reference.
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
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                Box(
                                                    b,
                                                    "avc1",
                                                    e =>
                                                    {
                                                        e.Write(new byte[6]);
                                                        BE16(e, 1);
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        // Twelve zero bytes where the QuickTime entry has
                                                        // version, revision, vendor and qualities.
                                                        e.Write(new byte[12]);
                                                        BE16(e, (ushort)video.Width);
                                                        BE16(e, (ushort)video.Height);
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0x00480000);
                                                        BE32(e, 0);
                                                        BE16(e, 1);
                                                        var label = new byte[32];
                                                        byte[] vn = Encoding.ASCII .GetBytes(
                                                            "ElmeZo 360");

                                                        label[0] = (byte)vn.Length;
                                                        vn.CopyTo(label, 1);
                                                        e.Write(label);
                                                        BE16(e, 0x18);
                                                        BE16(e, 0xffff);
                                                        Box(
                                                            e,
                                                            "avcC",
                                                            a =>
                                                            {
                                                                // The encoder's avcC, copied as it is.
                                                                a.Write(video.AvcC);
                                                            });
                                                    });
                                            });
                                        Box(
                                            st,
                                            "stts",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, (uint)video.Stts.Count);
                                                foreach ((uint n, uint d) in video.Stts)
                                                {
                                                    BE32(b, n);
                                                    BE32(b, d);
                                                }
                                            });
                                        if (video.Ctts is not null)
                                        {
                                            Box(
                                                st,
                                                "ctts",
                                                b =>
                                                {
                                                    BE32(b, (uint)video.CttsVersion << 24);
                                                    BE32(b, (uint)video.Ctts.Count);
                                                    foreach ((uint n, int o) in video.Ctts)
                                                    {
                                                        BE32(b, n);
                                                        BE32(b, (uint)o);
                                                    }
                                                });
                                        }
                                        if (video.Sync is not null)
                                        {
                                            Box(
                                                st,
                                                "stss",
                                                b =>
                                                {
                                                    BE32(b, 0);
                                                    BE32(b, (uint)video.Sync.Length);
                                                    foreach (uint n in video.Sync)
                                                    {
                                                        BE32(b, n);
                                                    }
                                                });
                                        }
                                        // fps samples per chunk, with the last chunk holding the
                                        // rest, as the interleaving loop wrote them.
                                        Stsc(st, vOffsets.Count, fps, video.Count);
                                        Box(
                                            st,
                                            "stsz",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 0);
                                                BE32(b, (uint)video.Count);
                                                foreach (int s in video.Sizes)
                                                {
                                                    BE32(b, (uint)s);
                                                }
                                            });
                                        ChunkOffsets(st, vOffsets, co64);
                                    });
                            });
                    });
                // Here the spherical uuid comes after 'mdia' inside the video 'trak'.
                Box(t, "uuid", b =>
                {
                    b.Write(SphericalUuid);
                    b.Write(Encoding.UTF8.GetBytes(SphericalXml));
                });
            });
        Box(
            m,
            "trak",
            t =>
            {
                // Sound track id 2, with soundMs taken from the PCM frame count and not from the
                // AAC frames.
                Tkhd(t, 2, soundMs, 0x100, 0, 0);
                // the sound starts after the encoder's 1024 priming samples
                Box(t, "edts", ed => Box(ed, "elst", b =>
                {
                    // The segment is soundMs long in the movie timescale; the media time is in the
                    // sound's own timescale (its sample rate), so 1024 counts samples, not
                    // milliseconds.
                    BE32(b, 0);
                    BE32(b, 1);
                    BE32(b, soundMs);
                    BE32(b, 1024);
                    BE32(b, 0x00010000);
                }));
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
                                BE32(b, 0);
                                BE32(b, 0);
                                BE32(b, 0);
                                // The media timescale is the sample rate.
                                BE32(b, (uint)sound.Rate);
                                // The media duration counts every AAC frame, the flushed final one
                                // included, as 1024 samples.
                                BE32(b, (uint)(aac.Count * 1024));
                                BE16(b, 0x55c4);
                                BE16(b, 0);
                            });
                        // An MP4-form handler with the subtype 'soun'.
                        Mp4Hdlr(md, "soun", "SoundHandler");
                        Box(
                            md,
                            "minf",
                            mi =>
                            {
                                Box(mi, "smhd", b =>
                                {
                                    BE32(b, 0);
                                    BE16(b, 0);
                                    BE16(b, 0);
                                });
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
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                Box(
                                                    b,
                                                    "mp4a",
                                                    e =>
                                                    {
                                                        // Six reserved bytes, data-reference index 1, then 8
                                                        // reserved bytes in place of version, revision and
                                                        // vendor.
                                                        e.Write(new byte[6]);
                                                        BE16(e, 1);
                                                        e.Write(new byte[8]);
                                                        // 4 channels, sample size 16, two zero 16-bit
                                                        // fields, then the rate in 16.16.
                                                        BE16(e, 4);
                                                        BE16(e, 16);
                                                        BE16(e, 0);
                                                        BE16(e, 0);
                                                        BE32(e, (uint)(sound.Rate << 16));
                                                        // The decoder configuration: the
                                                        // AudioSpecificConfig, with the largest frame as
                                                        // buffer size and the peak and average bitrates.
                                                        Box(
                                                            e,
                                                            "esds",
                                                            es => Esds(
                                                                es,
                                                                asc,
                                                                (uint)maxFrame,
                                                                maxBitrate,
                                                                avgBitrate));
                                                        // The same SA3D map as on the PCM tracks, placed
                                                        // after 'esds' in the same sample entry.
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
                                                                for (uint c = 0; c < 4; c++)
                                                                {
                                                                    BE32(a, c);
                                                                }
                                                            });
                                                    });
                                            });
                                        // One run: every AAC frame lasts 1024 samples.
                                        Box(
                                            st,
                                            "stts",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 1);
                                                BE32(b, (uint)aac.Count);
                                                BE32(b, 1024);
                                            });
                                        // aPer frames per chunk, with the remainder in the last
                                        // chunk, as interleaved.
                                        Stsc(st, aOffsets.Count, aPer, aac.Count);
                                        // Variable sizes: each encoded frame's byte length.
                                        Box(
                                            st,
                                            "stsz",
                                            b =>
                                            {
                                                BE32(b, 0);
                                                BE32(b, 0);
                                                BE32(b, (uint)aac.Count);
                                                foreach (byte[] a in aac)
                                                {
                                                    BE32(b, (uint)a.Length);
                                                }
                                            });
                                        // The audio chunk offsets recorded during interleaving.
                                        ChunkOffsets(st, aOffsets, co64);
                                    });
                            });
                    });
            });
    }
}
