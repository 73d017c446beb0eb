// STAND-IN: no AAC encoder that works frame by frame on both x86 and Arm is to be had here, so
// this one writes SILENCE. Every frame it returns is a valid AAC-LC raw data block in which each
// channel's spectrum is empty, and its AudioSpecificConfig matches those frames, so a file muxed
// from them plays - quietly - in any player. The sound it is given is not heard. Swap in a real
// encoder with the same members to carry the sound.

namespace Sculpt.Video;

/// <summary>AAC-LC, one 1024-frame block a call (STAND-IN: the frames are silent).</summary>
public sealed class AacEncoder
{
    private static readonly int[] Rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];

    // The syntactic elements of each standard channel configuration, in order: 0 a single
    // channel, 1 a channel pair, 3 a low-frequency channel.
    private static readonly Dictionary<int, (int Config, int[] Elements)> Layouts = new()
    {
        [1] = (1, [0]),
        [2] = (2, [1]),
        [3] = (3, [0, 1]),
        [4] = (4, [0, 1, 0]),
        [5] = (5, [0, 1, 1]),
        [6] = (6, [0, 1, 1, 3]),
        [8] = (7, [0, 1, 1, 1, 3]),
    };

    private readonly byte[] silent;

    /// <param name="channels">1-6 or 8, laid out as AAC's channel configuration for that count.</param>
    /// <param name="sampleRate">One of AAC's sampling rates.</param>
    /// <param name="bitrate">Not used: silence takes the same few bytes at any rate.</param>
    public AacEncoder(int channels, int sampleRate, int bitrate)
    {
        int rate = Array.IndexOf(Rates, sampleRate);
        if (rate < 0) throw new ArgumentException($"AAC has no sampling rate {sampleRate}.");
        if (!Layouts.TryGetValue(channels, out var layout)) throw new ArgumentException($"AAC has no standard layout for {channels} channels.");

        // AudioSpecificConfig: object type 2 (LC), the rate's index, the channel configuration,
        // then GASpecificConfig: 1024-sample frames, no core coder, no extension.
        var asc = new Bits();
        asc.Put(2, 5); asc.Put(rate, 4); asc.Put(layout.Config, 4); asc.Put(0, 3);
        AudioSpecificConfig = asc.ToArray();

        var frame = new Bits();
        var tags = new int[4];
        foreach (int element in layout.Elements)
        {
            frame.Put(element, 3);
            frame.Put(tags[element]++, 4);
            if (element == 1) frame.Put(0, 1);                 // common_window: each channel its own
            for (int c = 0; c < (element == 1 ? 2 : 1); c++) SilentChannel(frame);
        }
        frame.Put(7, 3);                                       // ID_END
        silent = frame.ToArray();
    }

    /// <summary>The AudioSpecificConfig the frames are decoded with.</summary>
    public byte[] AudioSpecificConfig { get; }

    /// <summary>One raw AAC frame for 1024 frames of interleaved samples (STAND-IN: silent).</summary>
    public byte[] Encode(float[] interleaved) => (byte[])silent.Clone();

    /// <summary>The last frame, for what the encoder still holds (STAND-IN: silent).</summary>
    public byte[] Flush() => (byte[])silent.Clone();

    // An individual_channel_stream with no scale factor bands: a gain, a long window with
    // max_sfb 0 and no prediction, and no pulse, TNS or gain control data. Its spectrum is zero.
    private static void SilentChannel(Bits b)
    {
        b.Put(100, 8);                                         // global_gain
        b.Put(0, 1); b.Put(0, 2); b.Put(0, 1);                 // ics_reserved_bit, ONLY_LONG_SEQUENCE, sine window
        b.Put(0, 6); b.Put(0, 1);                              // max_sfb, predictor_data_present
        b.Put(0, 1); b.Put(0, 1); b.Put(0, 1);                 // pulse, tns, gain control
    }

    /// <summary>Bits written most significant first, the last byte padded with zeros.</summary>
    private sealed class Bits
    {
        private readonly List<byte> bytes = [];
        private int used = 8;

        public void Put(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                if (used == 8) { bytes.Add(0); used = 0; }
                if (((value >> i) & 1) != 0) bytes[^1] |= (byte)(0x80 >> used);
                used++;
            }
        }

        public byte[] ToArray() => [.. bytes];
    }
}
