using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Sculpt.Video;

/// <summary>The first video track of an H.264 MP4 file: its size, timing and sample table.</summary>
public sealed class EncodedVideo
{
    public int Width, Height;
    public uint Timescale;
    public List<(uint Count, uint Delta)> Stts = new();
    public List<(uint Count, int Offset)> Ctts;       // null if the file has none
    public byte CttsVersion;
    public uint[] Sync;                                // null = every sample is a sync sample
    public long? EditMediaTime;                        // the edit list's first segment with a media time, if it has one
    public int Count => Sizes.Length;
    /// <summary>
    /// This is the decode duration in timescale units, summed as long so that count × delta cannot
    /// overflow.
    /// </summary>
    public long Duration => Stts.Sum(e => (long)e.Count * e.Delta);

    public string Path = "";
    public byte[] AvcC = Array.Empty<byte>();         // the SPS and PPS, exactly as the file has them
    public long[] Offsets = Array.Empty<long>();
    public int[] Sizes = Array.Empty<int>();

    /// <summary>Reads the moov box and the first video track's sample table out of an MP4 file.</summary>
    public static EncodedVideo ReadMp4(string path)
    {
        using var f = File.OpenRead(path);
        var video = new EncodedVideo { Path = path };
        byte[] moov = null;
        // Only the top-level boxes are scanned, and the scan stops at moov. A size of 0 has
        // already become "to the end of the file", so the size check only guards against a
        // nonpositive 64-bit size.
        for (long pos = 0, len = f.Length; pos + 8 <= len;)
        {
            var (size, type, header) = ReadHeader(f, pos, len);
            if (type == "moov") { moov = new byte[size - header]; f.Position = pos + header; f.ReadExactly(moov); break; }
            if (size <= 0) break;
            pos += size;
        }
        if (moov == null) throw new InvalidDataException("The encoder's file has no moov box.");

        foreach (var trak in Children(moov, "trak"))
        {
            var mdia = Child(trak, "mdia"); if (mdia == null) continue;
            // The handler type sits after version/flags and pre_defined, at offset 8.
            var hdlr = Child(mdia, "hdlr"); if (hdlr == null || Encoding.ASCII.GetString(hdlr, 8, 4) != "vide") continue;
            var mdhd = Child(mdia, "mdhd");
            // Version 1 mdhd has 64-bit creation and modification times, which pushes the
            // timescale from offset 12 to 20.
            video.Timescale = mdhd[0] == 1 ? BE32(mdhd, 20) : BE32(mdhd, 12);

            // An edit list may drop frames off the start to put the first one at presentation
            // time zero; empty edits (a negative media time) are skipped.
            var edts = Child(trak, "edts");
            if (edts != null)
            {
                var elst = Child(edts, "elst");
                if (elst != null && BE32(elst, 4) >= 1)
                {
                    int n = (int)BE32(elst, 4), at = 8;
                    for (int e = 0; e < n; e++)
                    {
                        // A version 1 entry has a 64-bit duration and media time (20 bytes in
                        // all); version 0 uses 32-bit fields (12 bytes). The int cast makes the
                        // version 0 value signed, so an empty edit's −1 is caught below.
                        long mediaTime = elst[0] == 1 ? (long)BE64(elst, at + 8) : (int)BE32(elst, at + 4);
                        at += elst[0] == 1 ? 20 : 12;
                        if (mediaTime >= 0) { video.EditMediaTime = mediaTime; break; }
                    }
                }
            }

            var stbl = Child(Child(mdia, "minf"), "stbl");
            var stsd = Child(stbl, "stsd");
            // This skips stsd's version/flags and entry count; only the first sample entry is
            // read.
            int s = 8;
            string entry = Encoding.ASCII.GetString(stsd, s + 4, 4);
            if (entry != "avc1" && entry != "avc3") throw new InvalidDataException($"The encoder wrote {entry}, not H.264.");
            int len = (int)BE32(stsd, s);
            // In the visual sample entry, width and height sit at offsets 32 and 34, and the child
            // boxes such as avcC begin at offset 86.
            video.Width = BE16(stsd, s + 32); video.Height = BE16(stsd, s + 34);
            var within = stsd.AsSpan(s + 86, len - 86).ToArray();       // the sample entry's child boxes
            video.AvcC = Child(within, "avcC") ?? throw new InvalidDataException("No avcC in the encoder's file.");

            var stts = Child(stbl, "stts");
            for (int i = 0, n = (int)BE32(stts, 4); i < n; i++) video.Stts.Add((BE32(stts, 8 + i * 8), BE32(stts, 12 + i * 8)));
            var ctts = Child(stbl, "ctts");
            if (ctts != null)
            {
                video.CttsVersion = ctts[0];
                video.Ctts = new List<(uint, int)>();
                for (int i = 0, n = (int)BE32(ctts, 4); i < n; i++) video.Ctts.Add((BE32(ctts, 8 + i * 8), (int)BE32(ctts, 12 + i * 8)));
            }
            var stss = Child(stbl, "stss");
            if (stss != null) { int n = (int)BE32(stss, 4); video.Sync = new uint[n]; for (int i = 0; i < n; i++) video.Sync[i] = BE32(stss, 8 + i * 4); }

            var stsz = Child(stbl, "stsz");
            int count = (int)BE32(stsz, 8);
            uint unit = BE32(stsz, 4);
            video.Sizes = new int[count];
            // A nonzero sample_size means every sample has that size, and no per-sample table
            // follows.
            for (int i = 0; i < count; i++) video.Sizes[i] = (int)(unit != 0 ? unit : BE32(stsz, 12 + i * 4));

            var stco = Child(stbl, "stco");
            long[] chunks;
            if (stco != null) { chunks = new long[BE32(stco, 4)]; for (int i = 0; i < chunks.Length; i++) chunks[i] = BE32(stco, 8 + i * 4); }
            else { var co64 = Child(stbl, "co64"); chunks = new long[BE32(co64, 4)]; for (int i = 0; i < chunks.Length; i++) chunks[i] = (long)BE64(co64, 8 + i * 8); }
            var stsc = Child(stbl, "stsc");
            var runs = new List<(uint First, uint N)>();
            for (int i = 0, n = (int)BE32(stsc, 4); i < n; i++) runs.Add((BE32(stsc, 8 + i * 12), BE32(stsc, 12 + i * 12)));
            video.Offsets = new long[count];
            int idx = 0;
            for (int c = 0; c < chunks.Length && idx < count; c++)
            {
                // An stsc run applies from its 1-based first chunk up to the next run's first
                // chunk. Taking the last run whose start is at or before this chunk relies on the
                // runs being ascending. For example, with (1,3),(5,1), chunks 1–4 hold three
                // samples each and chunks 5 onward hold one.
                uint n = 0; foreach (var r in runs) if (r.First <= c + 1) n = r.N;
                long at = chunks[c];
                // Samples in a chunk are packed back to back, so each offset is the previous one
                // plus its size.
                for (uint k = 0; k < n && idx < count; idx++, k++) { video.Offsets[idx] = at; at += video.Sizes[idx]; }
            }
            // Every sample must fall in some chunk; a short chunk table leaves idx below count.
            if (idx != count)
                throw new InvalidDataException("The encoder's sample table doesn't add up.");
            // Only the first track whose handler is vide is returned; any later tracks are
            // ignored.
            return video;
        }
        throw new InvalidDataException("The encoder's file has no video track.");
    }

    // --- the ISO base media box reader (every box is: 32-bit size, 4-byte type) ---

    /// <summary>A box's header: its size (0 means it runs to the end of the file; 1 means the real size
    /// is the 64-bit field that follows), its four-byte type, and how long the two header fields are —
    /// the content always starts there, and the caller has to know where that is.</summary>
    private static (long Size, string Type, int Header) ReadHeader(Stream f, long pos, long len)
    {
        var head = new byte[16];
        f.Position = pos; f.ReadExactly(head, 0, 8);
        long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head);
        string type = Encoding.ASCII.GetString(head, 4, 4);
        int header = 8;
        if (size == 1) { f.ReadExactly(head, 8, 8); size = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8)); header = 16; }
        else if (size == 0) size = len - pos;
        return (size, type, header);
    }

    private static IEnumerable<byte[]> Children(byte[] box, string type)
    {
        // Boxes are walked in order; a size smaller than its own header or running past the parent
        // ends the walk quietly, so a damaged tail yields fewer children rather than an exception.
        for (int p = 0; p + 8 <= box.Length; )
        {
            long size = BE32(box, p); string t = Encoding.ASCII.GetString(box, p + 4, 4);
            int header = 8;
            if (size == 1) { size = (long)BE64(box, p + 8); header = 16; }
            else if (size == 0) size = box.Length - p;
            if (size < header || p + size > box.Length) yield break;
            // Each match comes back as a fresh copy of the box content only, without the header.
            if (t == type) yield return box.AsSpan(p + header, (int)size - header).ToArray();
            p += (int)size;
        }
    }
    private static byte[] Child(byte[] box, string type) => Children(box, type).FirstOrDefault();
    private static uint BE32(byte[] b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
    private static ulong BE64(byte[] b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at));
    private static ushort BE16(byte[] b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
}

/// <summary>Hand-written H.264 Baseline units: the parameter sets, an IDR frame carrying a picture as
/// raw samples, and P frames that skip every macroblock. One slice per frame, CAVLC, no B frames.</summary>
public static class H264Still
{
    private const int LogMaxFrameNum = 16;          // frame_num is 16 bits wide

    // --- parameter sets ---

    /// <summary>The SPS and PPS NAL units for a picture of the given size, with the level picked from
    /// its macroblock count.</summary>
    public static (byte[] Sps, byte[] Pps) ParameterSets(int width, int height)
    {
        if (width % 16 != 0 || height % 16 != 0) throw new ArgumentException("Width and height must be multiples of 16.");
        var sps = new Bits();
        sps.U(66, 8);                                   // Baseline
        // The two high bits set constraint_set0 and constraint_set1; the six bits below them stay
        // zero.
        sps.U(0xC0, 8);                                 // constraint_set0/1
        sps.U(Level(width, height), 8);
        sps.Ue(0);                                      // seq_parameter_set_id
        sps.Ue(LogMaxFrameNum - 4);                     // log2_max_frame_num_minus4 = 12
        sps.Ue(2);                                      // pic_order_cnt_type = 2: output order is decode order
        sps.Ue(1);                                      // max_num_ref_frames = 1
        sps.U(0, 1);                                    // gaps_in_frame_num_allowed: no
        sps.Ue(width / 16 - 1);
        sps.Ue(height / 16 - 1);
        sps.U(1, 1);                                    // frame_mbs_only
        sps.U(1, 1);                                    // direct_8x8_inference
        sps.U(0, 1);                                    // frame_cropping
        sps.U(0, 1);                                    // no VUI
        sps.Trailing();
        byte[] spsNal = Nal(3, 7, sps.ToArray());

        var pps = new Bits();
        pps.Ue(0); pps.Ue(0);                           // parameter set ids
        pps.U(0, 1);                                    // entropy coding: CAVLC
        pps.U(0, 1);                                    // bottom_field_pic_order_in_frame_present
        pps.Ue(0);                                      // one slice group
        pps.Ue(0);                                      // one reference, hence zero again
        pps.Ue(0);
        pps.U(0, 1);                                    // weighted_pred
        pps.U(0, 2);                                    // weighted_bipred
        pps.Se(0); pps.Se(0); pps.Se(0);                // pic_init_qp, pic_init_qs, chroma_qp_index_offset
        pps.U(1, 1);                                    // deblocking filter control: parameters present
        pps.U(0, 1);                                    // constrained_intra_pred
        pps.U(0, 1);                                    // redundant_pic_cnt_present
        pps.Trailing();
        return (spsNal, Nal(3, 8, pps.ToArray()));
    }

    /// <summary>Level 4 up to 8 192 macroblocks per frame; above that, 5.1 (36 864) or 6.</summary>
    private static int Level(int w, int h)
    {
        int mbs = w / 16 * (h / 16);
        // The returned value is level_idc, the level times ten. For example, 1920x1088 gives 8 160
        // macroblocks, which is level 4 (40); 3840x2176 gives 32 640, which is 5.1 (51).
        return mbs <= 8192 ? 40 : mbs <= 36864 ? 51 : 60;
    }

    // --- pictures ---

    /// <summary>An IDR frame carrying the given 4:2:0 picture as I_PCM macroblocks. Samples of zero are
    /// raised to one.</summary>
    public static byte[] IdrFrame(int width, int height, byte[] y, byte[] cb, byte[] cr)
    {
        int mbsPerRow = width / 16, mbsPerCol = height / 16;
        // The capacity is 384 PCM bytes per macroblock, plus two for mb_type and alignment, plus
        // 64 for the header. A 1920x1088 picture has 8 160 macroblocks, so that is about 3.15 MB,
        // and the buffer rarely needs to grow.
        var b = new Bits(mbsPerRow * mbsPerCol * (256 + 64 + 64 + 2) + 64);
        b.Ue(0);                                        // first_mb_in_slice
        b.Ue(7);                                        // I slice, all slices
        b.Ue(0);                                        // seq_parameter_set_id
        b.U(0, LogMaxFrameNum);                         // frame_num
        b.Ue(0);                                        // idr_pic_id
        b.U(0, 1);                                      // no_output_of_prior_pics
        b.U(0, 1);                                      // long_term_reference
        b.Se(0);                                        // slice_qp_delta
        b.Ue(1);                                        // disable_deblocking_filter_idc

        int widthC = width / 2;
        for (int Y = 0; Y < mbsPerCol; Y++)
            for (int X = 0; X < mbsPerRow; X++)
            {
                b.Ue(25);                               // mb_type = I_PCM
                // pcm_sample bytes must start on a byte boundary; Byte throws if they do not.
                b.Align();                              // pcm_alignment_zero_bits
                for (int j = 0; j < 16; j++)
                {
                    int at = (Y * 16 + j) * width + X * 16;
                    // The floor of one means no PCM sample byte written here is ever zero.
                    for (int i = 0; i < 16; i++) b.Byte(Math.Max((byte)1, y[at + i]));
                }
                for (int j = 0; j < 8; j++)
                {
                    int at = (Y * 8 + j) * widthC + X * 8;
                    for (int i = 0; i < 8; i++) b.Byte(Math.Max((byte)1, cb[at + i]));
                }
                for (int j = 0; j < 8; j++)
                {
                    int at = (Y * 8 + j) * widthC + X * 8;
                    for (int i = 0; i < 8; i++) b.Byte(Math.Max((byte)1, cr[at + i]));
                }
            }
        b.Trailing();
        return Nal(3, 5, b.ToArray());
    }

    /// <summary>A P slice of nothing but skips — one mb_skip_run of the macroblock count, so the picture
    /// repeats its reference unchanged. frame_num is the index's low 16 bits.</summary>
    public static byte[] SkipFrame(int width, int height, int index)
    {
        var b = new Bits();
        b.Ue(0);                                        // first_mb_in_slice
        b.Ue(5);                                        // P slice, all slices
        b.Ue(0);                                        // seq_parameter_set_id
        // frame_num wraps modulo 65 536 to match log2_max_frame_num = 16. The IDR uses frame_num
        // 0, so the index must count frames in decode order from that IDR.
        b.U(index & 0xFFFF, LogMaxFrameNum);            // frame_num
        b.U(0, 1);                                      // num_ref_idx_active_override
        b.U(0, 1);                                      // ref_pic_list_modification_flag_l0
        // With max_num_ref_frames = 1, the sliding window makes each skip frame the new reference,
        // so every frame copies the one just before it.
        b.U(0, 1);                                      // adaptive_ref_pic_marking: sliding window
        b.Se(0);                                        // slice_qp_delta
        b.Ue(1);                                        // disable_deblocking_filter_idc = 1
        // One run covers every macroblock, so no macroblock data follows before the trailing bits.
        b.Ue(width / 16 * (height / 16));               // mb_skip_run
        b.Trailing();
        // nal_ref_idc is nonzero so the frame is kept as a reference; type 1 is a non-IDR slice.
        return Nal(2, 1, b.ToArray());
    }

    /// <summary>An RBSP in a NAL unit, with the emulation-prevention bytes a decoder needs to get the
    /// same bits back.</summary>
    private static byte[] Nal(int refIdc, int type, byte[] rbsp)
    {
        // The first byte is the NAL header: nal_ref_idc in bits 6–5 and the unit type in the low
        // five bits, with the forbidden bit left zero.
        var o = new List<byte>(rbsp.Length + rbsp.Length / 64 + 8) { (byte)(refIdc << 5 | type) };
        int zeros = 0;
        foreach (byte v in rbsp)
        {
            // Emulation prevention: after two zero bytes, any byte of 0 to 3 gets a 0x03 in front
            // of it. For example, 00 00 01 becomes 00 00 03 01. The zero count restarts after the
            // inserted byte and then counts the current byte, so 00 00 00 00 becomes 00 00 03 00
            // 00.
            if (zeros >= 2 && v <= 3) { o.Add(3); zeros = 0; }
            o.Add(v); zeros = v == 0 ? zeros + 1 : 0;
        }
        return o.ToArray();
    }

    /// <summary>MSB-first bit writer with a grow-as-needed buffer.</summary>
    private sealed class Bits
    {
        private byte[] buf;
        private int len, bit;
        public Bits(int capacity = 64) => buf = new byte[Math.Max(16, capacity)];
        private void Grow() { if (len + 2 > buf.Length) Array.Resize(ref buf, buf.Length * 2); }
        public void U(int value, int n)
        {
            for (int i = n - 1; i >= 0; i--)
            {
                Grow();
                // The buffer starts zeroed, so only the one bits need to be ORed in. Grow keeps at
                // least one spare byte beyond len.
                if ((value >> i & 1) != 0) buf[len] |= (byte)(0x80 >> bit);
                if (++bit == 8) { bit = 0; len++; }
            }
        }
        public void Ue(int v)
        {
            // Exp-Golomb: write v+1 in binary, preceded by one fewer zeros than it has bits. For
            // example, v=3 gives code 4 (100), which is written as 00100.
            uint code = (uint)(v + 1);
            int n = 32 - BitOperations.LeadingZeroCount(code);
            U(0, n - 1);
            for (int i = n - 1; i >= 0; i--) U((int)(code >>> i) & 1, 1);
        }
        /// <summary>
        /// Signed mapping: 1→1, −1→2, 2→3, 0→0.
        /// </summary>
        public void Se(int v) => Ue(v <= 0 ? -2 * v : 2 * v - 1);
        public void Align() { while (bit != 0) U(0, 1); }
        public void Byte(byte v) { if (bit != 0) throw new InvalidOperationException("Not aligned."); Grow(); buf[len++] = v; }
        public void Trailing() { U(1, 1); Align(); }
        public byte[] ToArray() { var o = new byte[len]; Array.Copy(buf, o, len); return o; }
    }
}
