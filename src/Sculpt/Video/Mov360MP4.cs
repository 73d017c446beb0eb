/*
 * Writes the .mp4 form. The FOA sound is first encoded to AAC and held in memory; then the
 * encoder's video samples and the AAC frames are interleaved into 'mdat' in rounds of about one
 * second each, one video chunk then one audio chunk; finally Mp4Movie builds 'moov' from the
 * recorded offsets. The mdat size is fixed up front from the summed sample sizes, so the loop must
 * write exactly those bytes. Esds, Descriptor, Mp4Hdlr and Stsc supply the MP4-specific box
 * pieces.
 */
using System.Linq;
using System.Text;

namespace Sculpt.Video;

public static partial class Mov360
{
    /// <summary>Writes the picture and its FOA sound as an <c>.mp4</c>: the picture AVC-1, the
    /// sound AAC in 'mp4a' with the SA3D map, each one track, interleaved a second at a time.</summary>
    /// <param name="path">The .mp4 to write.</param>
    /// <param name="video">The encoder's output.</param>
    /// <param name="sound">The FOA track.</param>
    /// <param name="progress">Reports 0..1.</param>
    /// <param name="cancel">Aborts the write.</param>
    /// <param name="audioBitrate">The sound's encoded rate.</param>
    public static void WriteEncodedMp4(
        string path, EncodedVideo video, Sound sound, Action<double>? progress = null,
        CancellationToken cancel = default, int audioBitrate = 512_000)
    {
        if (sound.Channels != 4)
        {
            throw new ArgumentException("YouTube's spatial audio takes first-order ambisonics: 4 channels.");
        }
        if (sound.Bits != 24 && sound.Bits != 16)
        {
            throw new ArgumentException("The sound must be 16- or 24-bit PCM.");
        }
        // Encoding takes the first 30% of progress, and every encoded frame is kept in memory
        // until it is written.
        var (aac, asc) = EncodeAac(sound, audioBitrate,
            p => progress?.Invoke(0.3 * p), cancel);
        // one second of each track per chunk, the video's frame rate from its duration
        int fps = Math.Max(1, (int)Math.Round(video.Count / Math.Max(
            1e-6, video.Duration / (double)Math.Max(1u, video.Timescale))));
        // AAC frames per second, rounded up: 48000 Hz gives 46.875, so 47 frames per audio chunk.
        int aPer = (int)Math.Ceiling(sound.Rate / 1024.0);
        // Chunk counts round up: 95 frames at 30 fps make 4 video chunks, the last holding 5.
        int vChunks = (video.Count + fps - 1) / fps;
        int aChunks = (aac.Count + aPer - 1) / aPer;
        // The payload is the video samples plus the encoded AAC frames; the PCM sound is not
        // stored in this file.
        long body = video.Sizes.Sum(s => (long)s) + aac.Sum(a => (long)a.Length);
        // As in WriteEncoded, the 64-bit 'mdat' header is used when a 16-byte header plus payload
        // would overflow 32 bits.
        bool big = body + 16 > 0xFFFFFFFFL;

        using var f = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var w = new BinaryWriter(f);
        Box(
            w,
            "ftyp",
            b =>
            {
                // Major brand 'isom' with minor version 0x200, followed by the compatible brands.
                b.Write(Ascii("isom"));
                BE32(b, 0x200);
                b.Write(Ascii("isom"));
                b.Write(Ascii("iso2"));
                b.Write(Ascii("avc1"));
                b.Write(Ascii("mp41"));
            });
        if (big)
        {
            BE32(w, 1);
            w.Write(Ascii("mdat"));
            BE64(w, (ulong)(16 + body));
        }
        else
        {
            BE32(w, (uint)(8 + body));
            w.Write(Ascii("mdat"));
        }

        var vOffsets = new List<long>();
        var aOffsets = new List<long>();
        using (var src = new FileStream(
            video.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            var buf = new byte[1 << 20];
            // Round c writes video chunk c and then audio chunk c while either track has chunks
            // left; once one runs out, the remaining rounds write only the other.
            for (int c = 0; c < Math.Max(vChunks, aChunks); c++)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Invoke(0.3 + 0.68 * c / Math.Max(1, Math.Max(vChunks, aChunks)));
                if (c < vChunks)
                {
                    // One offset per video chunk, taken before its first sample.
                    vOffsets.Add(f.Position);
                    for (int i = c * fps; i < Math.Min(video.Count, (c + 1) * fps); i++)
                    {
                        src.Position = video.Offsets[i];
                        int left = video.Sizes[i];
                        while (left > 0)
                        {
                            // Partial reads are looped until the sample is complete; a zero read
                            // means the encoder's file is shorter than its tables.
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
                if (c < aChunks)
                {
                    // One offset per audio chunk, taken before its first frame.
                    aOffsets.Add(f.Position);
                    for (int j = c * aPer; j < Math.Min(aac.Count, (c + 1) * aPer); j++)
                    {
                        f.Write(aac[j]);
                    }
                }
            }
        }

        // Judged from the end of 'mdat', as in WriteEncoded, and applied to both tracks.
        bool co64 = f.Position > 0xFFFFFFFFL;
        uint videoMs = (uint)Math.Round(
            video.Duration * 1000.0 / Math.Max(1u, video.Timescale));
        // The sound's length in milliseconds from its PCM frame count.
        uint soundMs = (uint)Math.Round(sound.Frames * 1000.0 / sound.Rate);
        double secs = (double)sound.Frames / sound.Rate;
        // The largest AAC frame in bytes, written as the esds buffer size.
        int maxFrame = aac.Max(a => a.Length);
        // The peak bitrate if every frame were the largest: 3000 bytes × 8 × 48000 / 1024 =
        // 1,125,000 bits per second.
        uint maxBitrate = (uint)(maxFrame * 8L * sound.Rate / 1024);
        // The mean bitrate over the sound's length; Math.Max keeps an empty sound from dividing by
        // zero.
        uint avgBitrate = (uint)(aac.Sum(a => (long)a.Length) * 8 / Math.Max(0.001, secs));
        Box(w, "moov", m => Mp4Movie(m, sound, video, aac, asc, maxFrame, maxBitrate, avgBitrate,
            vOffsets, aOffsets, fps, aPer, co64, videoMs, soundMs));
        w.Flush();
        progress?.Invoke(1);
    }

    /// <summary>Encodes the FOA to AAC through <c>AacEncoder</c>, one 1024-frame block a call:
    /// the frames and the AudioSpecificConfig, ready for an mp4a box.</summary>
    /// <param name="sound">The ambisonic WAV's PCM track.</param>
    /// <param name="bitrate">The stream's bits per second.</param>
    /// <param name="progress">Reports 0..1.</param>
    /// <param name="cancel">Aborts.</param>
    public static (List<byte[]> Frames, byte[] AudioSpecificConfig) EncodeAac(
        Sound sound, int bitrate, Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        // An encoder for 4 channels at the WAV's rate, fed 1024-frame blocks of interleaved
        // floats.
        var enc = new AacEncoder(4, sound.Rate, bitrate);
        var frames = new List<byte[]>();
        int inBytes = sound.Bits / 8 * sound.Channels;
        var inBuf = new byte[1024 * inBytes];
        // 4096 = 1024 frames × 4 interleaved channels, reused for every block.
        var ch = new float[4096];
        using (FileStream wav = File.OpenRead(sound.WavPath))
        {
            wav.Position = sound.DataOffset;
            long left = sound.Frames;
            while (left > 0)
            {
                // Cancellation and progress are checked every 64 encoded frames.
                if ((frames.Count & 63) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    progress?.Invoke(1 - left / (double)Math.Max(1, sound.Frames));
                }
                // The final block may be short; the rest of it is zeroed below.
                int n = (int)Math.Min(1024, left);
                wav.ReadExactly(inBuf, 0, n * inBytes);
                for (int i = 0; i < n * sound.Channels; i++)
                {
                    // Both widths end up on a 16-bit scale as floats. A 24-bit sample is
                    // sign-extended (shift left 8, then arithmetic right 8) and divided by 256, so
                    // 0x7FFFFF gives about 32767.996; 16-bit values pass through unchanged.
                    ch[i] = sound.Bits == 24
                        ? (((inBuf[i * 3] | inBuf[i * 3 + 1] << 8 | inBuf[i * 3 + 2] << 16) << 8) >> 8) / 256f
                        : (short)(inBuf[i * 2] | inBuf[i * 2 + 1] << 8);
                }
                // the part of the block the sound doesn't reach stays silent
                for (int i = n * sound.Channels; i < ch.Length; i++)
                {
                    ch[i] = 0;
                }
                // Each call encodes one full 1024-frame block.
                frames.Add(enc.Encode(ch));
                left -= n;
            }
            // After the last block, Flush's output is appended as one more frame.
            frames.Add(enc.Flush());
            progress?.Invoke(1);
            return (frames, enc.AudioSpecificConfig);
        }
    }

    /// <summary>An <c>esds</c>: the ES descriptor with the AAC decoder config (buffer size and
    /// bitrates), the AudioSpecificConfig and the SL descriptor.</summary>
    private static void Esds(
        BinaryWriter b, byte[] asc, uint bufferSize, uint maxBitrate, uint avgBitrate)
    {
        BE32(b, 0); // version/flags
        // dcLen is the DecoderSpecificInfo descriptor with its 2-byte header. decLen is the
        // DecoderConfig descriptor: its own 2-byte header, 13 fixed bytes and dcLen. slLen is the
        // SL descriptor: 2 bytes of header plus 1.
        int dcLen = 2 + asc.Length;
        int decLen = 15 + dcLen;
        int slLen = 3;
        // The ES descriptor's body is ES_ID (2) + flags (1) + the nested descriptors; a 2-byte
        // AudioSpecificConfig gives 3 + 19 + 3 = 25.
        Descriptor(b, 3, 3 + decLen + slLen);
        // ES_ID 2, then a zero flags byte.
        BE16(b, 2);
        b.Write((byte)0);
        // The DecoderConfig body is 13 fixed bytes plus the nested DecoderSpecificInfo.
        Descriptor(b, 4, 13 + dcLen);
        // objectTypeIndication and stream-type bytes, written as given.
        b.Write((byte)0x40);
        b.Write((byte)0x15);
        // bufferSizeDB is a 24-bit field, so only the low 3 bytes go out.
        b.Write((byte)(bufferSize >> 16));
        b.Write((byte)(bufferSize >> 8));
        b.Write((byte)bufferSize);
        BE32(b, maxBitrate);
        BE32(b, avgBitrate);
        // The AudioSpecificConfig, copied as it is.
        Descriptor(b, 5, asc.Length);
        b.Write(asc);
        // The SLConfig descriptor with predefined value 2.
        Descriptor(b, 6, 1);
        b.Write((byte)0x02);
    }

#pragma warning disable IDE1006 // PascalCase — these name the box PDFs' types

    /// <summary>
    /// Only the single-byte length form is written, so each descriptor body is limited to 127
    /// bytes; longer ones throw rather than write a wrong length.
    /// </summary>
    private static void Descriptor(BinaryWriter b, byte tag, int length)
    {
        if (length > 127)
        {
            throw new InvalidOperationException("Descriptor too long.");
        }
        b.Write(tag);
        b.Write((byte)length);
    }

    /// <summary>A handler as MP4 writes it: no component type, the name null-terminated.</summary>
    private static void Mp4Hdlr(BinaryWriter w, string sub, string name)
    {
        // The MP4 layout: version/flags, a zero pre-defined word, the handler type, three reserved
        // words, then the name terminated by a zero byte.
        Box(
            w,
            "hdlr",
            b =>
            {
                BE32(b, 0);
                BE32(b, 0);
                b.Write(Ascii(sub));
                BE32(b, 0);
                BE32(b, 0);
                BE32(b, 0);
                b.Write(Encoding.ASCII.GetBytes(name));
                b.Write((byte)0);
            });
    }

    /// <summary><paramref name="per"/> samples a chunk, the rest in the last.</summary>
    private static void Stsc(
        BinaryWriter st, int chunks, int per, int samples)
    {
        // Samples in the last chunk: 95 samples in 4 chunks of 30 leave 5, giving the entries (1,
        // 30, 1) and (4, 5, 1).
        int last = samples - (chunks - 1) * per;
        Box(
            st,
            "stsc",
            b =>
            {
                // A second run is needed only when there are several chunks and the last differs
                // from per.
                bool two = chunks > 1 && last != per;
                BE32(b, 0);
                BE32(b, two ? 2u : 1u);
                BE32(b, 1);
                // With a single chunk, its one run holds all the samples.
                BE32(b, (uint)(chunks > 1 ? per : last));
                BE32(b, 1);
                if (two)
                {
                    BE32(b, (uint)chunks);
                    BE32(b, (uint)last);
                    BE32(b, 1);
                }
            });
    }

#pragma warning restore IDE1006
}
