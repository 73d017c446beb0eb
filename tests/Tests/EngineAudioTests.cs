/*
 * Runs the engine's audio writers, readers, resampler and take clean-up on made-up sound and
 * checks the results by sample, byte offset, level or pitch. Each test instance makes its own
 * temporary directory for the files it writes, and Dispose deletes it with everything in it.
 * LevelDb and Room are helpers the tests share: one gives a signal's mean power in dB, the other
 * gives repeatable noise at the fixed 48 kHz rate.
 */
using System.Text;
using ObtaRen.Analysis;
using ObtaRen.Audio;
using Xunit;

namespace Tests;

/// <summary>The engine's audio files, resampling and take clean-up, through its public calls.</summary>
public sealed class EngineAudioTests : IDisposable
{
    const int Rate = 48000;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("engine-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Mean square in dB; the 1e-20 floor puts an all-zero span at -200 dB instead of minus
    /// infinity.
    /// </summary>
    static double LevelDb(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (float v in x) sum += v * v;
        return 10 * Math.Log10(sum / x.Length + 1e-20);
    }

    /// <summary>Seeded white noise, the room tone of a take.</summary>
    static float[] Room(double sec, double amp, int seed)
    {
        // A fixed seed gives the same noise on every run; the values are uniform in [-amp, amp)
        // and the count is sec * Rate, truncated.
        var rng = new Random(seed);
        return Enumerable.Range(0, (int)(sec * Rate)).Select(_ => (float)(amp * (2 * rng.NextDouble() - 1))).ToArray();
    }

    [Theory]
    [InlineData(48000, 16000)]   // polyphase tables
    [InlineData(44100, 130003)]  // too many phases for tables: sinc per sample
    public void ResamplingGivesTheToneAsIfMadeAtTheNewRate(int from, int to)
    {
        // The reference is the same tone made directly at the target rate, so the error must sit
        // 80 dB under the tone itself.
        var y = Resampler.Resample(Tones.Sung(400, 0.5, from), from, to);
        var made = Tones.Sung(400, 0.5, to);

        Assert.Equal(made.Length, y.Length);
        var error = y.Zip(made, (a, b) => a - b).ToArray();
        Assert.True(LevelDb(error) < LevelDb(made) - 80, $"error {LevelDb(error) - LevelDb(made):F1} dB");
    }

    [Fact]
    public void SamplerWavRoundTripsItsSamplesRootPitchFractionAndLoop()
    {
        string path = Path.Combine(dir, "s.wav");
        var x = Tones.Sung(440, 0.01)[..479];   // an odd count, so the data chunk carries a pad byte
        Wav.WriteSampler24(path, x, Rate, 57, (100, 400), 0.25);

        var (y, rate) = Wav.ReadMono(path);
        Assert.Equal(Rate, rate);
        Assert.Equal(x.Length, y.Length);
        for (int i = 0; i < x.Length; i++) Assert.Equal(x[i], y[i], 1e-6);

        var b = File.ReadAllBytes(path);
        int I(int at) => BitConverter.ToInt32(b, at);
        Assert.Equal(b.Length - 8, I(4));
        // The smpl chunk follows the 44-byte header, 479 * 3 = 1437 data bytes and the one pad
        // byte, which puts it at offset 1482.
        int smpl = 44 + 3 * x.Length + 1;
        Assert.Equal("smpl", Encoding.ASCII.GetString(b, smpl, 4));
        // 36 bytes of fixed fields plus one 24-byte loop record.
        Assert.Equal(36 + 24, I(smpl + 4));
        int at = smpl + 8;
        // 1e9 / 48000 = 20833.3 ns, truncated; a fraction of 0.25 times 2^32 is 1 << 30.
        Assert.Equal((20833, 57, 1 << 30, 1), (I(at + 8), I(at + 12), I(at + 16), I(at + 28)));   // period ns, root, fraction, loops
        Assert.Equal((0, 100, 400), (I(at + 40), I(at + 44), I(at + 48)));                        // forward loop, start, end
    }

    [Fact]
    public void MultiWriterWritesItsOwnChannelsAndFixesTheSizesOnDispose()
    {
        string path = Path.Combine(dir, "m.wav");
        // 16 buffers as the song export hands them; channel c holds c/100 plus a ramp.
        var all = Enumerable.Range(0, 16).Select(c => Enumerable.Range(0, 100).Select(i => c / 100f + i / 10000f).ToArray()).ToArray();
        using (var w = new Wav.MultiWriter24(path, Rate, 4))
        {
            w.Write(all, 60);
            w.Write(all, 40);
        }

        var b = File.ReadAllBytes(path);
        // 100 frames of 4 channels at 3 bytes each is 1200 bytes after the 44-byte header, so
        // buffers 4 to 15 were not written.
        Assert.Equal(44 + 100 * 4 * 3, b.Length);
        Assert.Equal((b.Length - 8, 4, 100 * 4 * 3), (BitConverter.ToInt32(b, 4), (int)BitConverter.ToInt16(b, 22), BitConverter.ToInt32(b, 40)));
        for (int c = 0; c < 4; c++)
            Assert.Equal(c / 100.0, (b[44 + 3 * c] | b[45 + 3 * c] << 8 | b[46 + 3 * c] << 16) / 8388608.0, 6);
        var (mono, _) = Wav.ReadMono(path);
        Assert.Equal(100, mono.Length);
        // The last frame is index 39 of the second write; (0 + 0.01 + 0.02 + 0.03) / 4 = 0.015,
        // plus 39 / 10000 from the ramp.
        Assert.Equal(0.015 + 39 / 10000.0, mono[^1], 6);   // each write starts at its buffers' first frame; 4 channels mixed
    }

    [Fact]
    public void ReadMonoRefusesAFileThatIsNotAWav() =>
        Assert.Throws<InvalidDataException>(() => Wav.ReadMono(new MemoryStream("ID3 and then some mp3"u8.ToArray())));

    [Fact]
    public void AnalysisFileRoundTripsAndRefusesAnotherSamplesChecksum()
    {
        var source = Tones.Sung(220, 0.02);
        var prepared = Resampler.Resample(source, Rate, 16000);
        var a = new FrameAnalysis
        {
            Count = 2, DurationSec = 0.02, LoudnessDb = [-20, -21], PitchHz = [220, 221], Periodicity = [0.9, 0.8],
            CentroidHz = [900, 901], BandDb = [[-30, -31], [-32, -33]], Resonances = [(440, 30, -12)],
            EnvFast = [0.1, 0.2, 0.3], EnvSlowDb = [-40, -41, -42], Samples = prepared,
            FormantFrames = [[700, 80, 1200, 90, 2500, 100, 3500, 120], [710, 81, 1210, 91, 2510, 101, 3510, 121]],
        };
        var file = new MemoryStream();
        AnalysisFile.Write(file, a, AnalysisFile.Checksum(source, Rate));

        file.Position = 0;
        // Read back with the same checksum; Samples is the array passed in, not one rebuilt from
        // the file.
        var b = AnalysisFile.TryRead(file, AnalysisFile.Checksum(source, Rate), prepared)!;
        double[][] Rows(FrameAnalysis f) =>
            [[f.Count, f.DurationSec], f.LoudnessDb, f.PitchHz, f.Periodicity, f.CentroidHz, f.EnvFast, f.EnvSlowDb, .. f.BandDb, .. f.FormantFrames!];
        Assert.Equal(Rows(a), Rows(b));
        Assert.Equal(a.Resonances, b.Resonances);
        Assert.Same(prepared, b.Samples);

        // Adding one to the float's bit pattern is the smallest change a sample can take, and it
        // must still change the checksum so that TryRead returns null.
        source[5] = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(source[5]) + 1);
        file.Position = 0;
        Assert.Null(AnalysisFile.TryRead(file, AnalysisFile.Checksum(source, Rate), prepared));
    }

    [Fact]
    public void Mp3StartsWithA256kFrameAndEndsWithItsTag()
    {
        string path = Path.Combine(dir, "t.mp3");
        Mp3.WriteMono(path, Tones.Sung(440, 1.0), Rate, "Tone");

        var b = File.ReadAllBytes(path);
        // 144 * 256000 / 48000 = 768 bytes per frame.
        const int Frame = 144 * 256000 / Rate;   // MPEG-1 layer III at 256 kbps and 48 kHz
        foreach (int at in new[] { 0, Frame })   // ID3v1 only, so the LAME/Xing frame comes first, then the audio
            Assert.Equal((0xFF, 0xFB, 0xD), (b[at], b[at + 1], b[at + 2] >> 4));   // sync, MPEG-1 layer III, 256 kbps
        // 4 header bytes plus 17 bytes of mono side info.
        Assert.Equal("Info", Encoding.ASCII.GetString(b, 4 + 17, 4));              // the CBR tag after a mono frame's side info
        // One second at 256 kbps is 32000 bytes.
        Assert.InRange(b.Length, 32000, 32000 + 4 * Frame + 128);   // a second at 32 kB/s, the tag frame, the encoder's delay, ID3v1
        Assert.Equal("TAGTone", Encoding.ASCII.GetString(b, b.Length - 128, 7));
        Assert.Equal("ElmeZo", Encoding.ASCII.GetString(b, b.Length - 128 + 33, 6));
    }

    [Fact]
    public void ARecordingTakeKeepsTheVoiceAfterTheCountdownAndCleansTheRoom()
    {
        var take = new RecordingTake(Rate, maxSec: 1.5, countdownSec: 1);
        take.Add(Room(1, 0.01, 1));
        // The voice is added 4800 samples (0.1 s) after the 1 s countdown.
        var after = Room(2, 0.01, 2);   // half a second more than the take may hold
        var voice = Tones.Sung(220, 0.6);
        for (int i = 0; i < voice.Length; i++) after[4800 + i] += voice[i];
        take.Add(after);

        Assert.True(take.Full);
        Assert.Equal(0.6, take.VoicedSec, 2);
        var (x, noiseDb, _) = take.Finish();
        Assert.Equal((int)(1.5 * Rate), x.Length);
        Assert.InRange(Tones.PitchOf(x[4800..(4800 + voice.Length)], Rate), 218, 222);
        // 0.2 s to 0.5 s lies inside the voice, which must keep its level to within 1 dB.
        Assert.InRange(LevelDb(x.AsSpan(9600, 14400)) - LevelDb(after.AsSpan(9600, 14400)), -1, 1);
        // From 1 s on only room tone is left, and it must come out at least 10 dB quieter.
        Assert.True(LevelDb(x.AsSpan(48000)) < LevelDb(after.AsSpan(48000, 24000)) - 10, "the room is turned down");
        // Uniform noise of amplitude 0.01 has an RMS of 0.01 / sqrt(3), which is -44.8 dB.
        Assert.InRange(noiseDb!.Value, -46, -44);   // uniform noise of 0.01 is -44.8 dBFS
    }

    [Fact]
    public void PhoneCleanupKeepsTheVoiceAndDropsTheCountdownTap()
    {
        var x = Room(1.6, 0.003, 3);
        // A burst decaying over 1440 samples (30 ms) that starts at sample 4800.
        for (int i = 0; i < 1440; i++) x[4800 + i] += (float)(0.5 * Math.Sin(i * 0.3) * Math.Exp(-i / 300.0));   // the tap at 0.1 s
        var voice = Tones.Sung(220, 0.5);
        for (int i = 0; i < voice.Length; i++) x[36000 + i] += voice[i];                                    // the voice at 0.75 s

        var y = PhoneCleanup.Clean(x, Rate);

        // The output must run between 0.5 s and 0.75 s, which leaves room for the voice but not
        // for much else.
        Assert.InRange(y.Length, 0.5 * Rate, 0.75 * Rate);
        Assert.InRange(Tones.PitchOf(y, Rate), 218, 222);
    }
}
