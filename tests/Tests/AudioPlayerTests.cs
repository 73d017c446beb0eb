/*
 * Plays a streamed editor sound through the shared live output, with the output pointed at a
 * temporary WAV by an environment variable, then reads that file and the output's counters back.
 * The constructor gives each test a fresh file and notes how many samples the shared mixer had
 * already produced; every sample position a test checks is measured from that mark. Dispose stops
 * the player and then the output, clears the variable and deletes the directory, so the next test
 * starts clean. The collection keeps these tests from running in parallel, because they all drive
 * the same static output.
 */
using ObtaRen.Audio;
using ObtaRen.Model;
using Sculpt;
using Sculpt.Spatial;
using StereoKit;
using Xunit;

namespace Tests;

/// <summary>The live output: AudioOut's real-time thread, its mixer and the device stand-in, which all tests here share.</summary>
[CollectionDefinition("AudioOut", DisableParallelization = true)]
public sealed class AudioOutCollection;

/// <summary>The editor's StreamPlayer played through AudioOut into the Linux device stand-in, written to a WAV.</summary>
[Collection("AudioOut")]
public sealed class AudioPlayerTests : IDisposable
{
    const int Rate = 48000;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and WAV.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("audio-").FullName;
    readonly string wav;
    readonly long startSample;
    readonly StreamPlayer player = new();

    /// <summary>Starts the output writing to a fresh WAV; a test's samples are counted from here.</summary>
    public AudioPlayerTests()
    {
        wav = Path.Combine(dir, "out.wav");
        // Set before Start is called, as each test expects the started output to write to this
        // path.
        Environment.SetEnvironmentVariable("SCULPT_AUDIO_FILE", wav);
        // Read before Start. The mixer's count carries over from earlier tests, so subtracting
        // this mark turns its counters into positions in this test's WAV.
        startSample = AudioOut.Mixer.SamplesOut;
        AudioOut.Start();
        Assert.Null(AudioOut.Error);
    }

    public void Dispose()
    {
        // The player is stopped before the output, and the variable is cleared after, so a later
        // test cannot inherit this test's file.
        player.Stop();
        AudioOut.Stop();
        Environment.SetEnvironmentVariable("SCULPT_AUDIO_FILE", null);
        Directory.Delete(dir, true);
    }

    /// <summary>Two seconds of A3.</summary>
    static Sound Tone()
    {
        Point P(double t) => new() { Time = t, LoudnessDb = -10, Saturation = 1, Hue = 0.4, Value = 1, Texture = "none" };
        return new Sound { RootMidi = 57, DurationSec = 2, Layers = [new Layer { Points = [P(0), P(1), P(2)] }] };
    }

    static double LevelDb(ReadOnlySpan<float> x)
    {
        // Mean square power in dB. The 1e-20 keeps the log finite on silence, so an all-zero span
        // reads -200 dB.
        double sum = 0;
        foreach (float v in x) sum += v * v;
        return 10 * Math.Log10(sum / x.Length + 1e-20);
    }

    double Playhead(double afterSec)
    {
        // The player must report a playhead after the wait; a null fails the test here.
        Thread.Sleep(TimeSpan.FromSeconds(afterSec));
        return Assert.NotNull(player.PlayheadSec);
    }

    [Fact]
    public void AStreamedSoundIsHeardAndItsPlayheadRunsScrubsAndPreviews()
    {
        player.Play(Tone(), new Vec3(0, 0, -0.5f));

        double first = Playhead(0.4);
        // Read right after the first playhead, so the two can be compared once the WAV shows where
        // sound began.
        long heard = AudioOut.Player.HeardSample - startSample;
        Assert.InRange(Playhead(0.5) - first, 0.4, 0.6);
        player.Scrub(1.5);
        // A scrub may start up to ScrubBehindSec before the target and run one grain past it, with
        // 20 ms of slack.
        Assert.InRange(Playhead(0.25), 1.5 - StreamPlayer.ScrubBehindSec, 1.5 + StreamPlayer.ScrubGrainSec + 0.02);
        player.Scrub(null);
        player.Preview((0.5, 0.8));
        Assert.InRange(Playhead(0.25), 0.5 - StreamPlayer.ScrubBehindSec, 0.8);
        AudioOut.Stop();

        var (x, _) = Wav.ReadMono(wav);
        int onset = Array.FindIndex(x, v => Math.Abs(v) > 1e-3f);
        // The first playhead minus the time from the WAV's first audible sample to the heard
        // sample must agree within 15 ms, which is 720 samples at 48 kHz.
        Assert.InRange(first - (heard - onset) / (double)Rate, -0.015, 0.015);   // the playhead is what is heard then
        // Samples 4800 to 19200 cover 0.1 s to 0.4 s; A3 is 220 Hz.
        Assert.InRange(Tones.PitchOf(x[(Rate / 10)..(4 * Rate / 10)], Rate), 218, 222);
        Assert.InRange(LevelDb(x.AsSpan(Rate / 10, Rate / 5)), -20, -3);
    }

    [Fact]
    public void StoppedPlayersRenderAndWriteNothingMore()
    {
        player.Play(Tone(), new Vec3(0, 0, -0.5f));
        Thread.Sleep(300);
        player.Stop();
        // Taken right after Stop, so the silence check below starts where this player's output
        // ended.
        long stoppedAt = AudioOut.Mixer.SamplesOut - startSample;

        Assert.False(player.IsPlaying);
        Assert.Null(player.PlayheadSec);
        Thread.Sleep(200);
        AudioOut.Stop();
        // Both are read after the output stops, and again 100 ms later, to show that neither the
        // mixer nor the file writer moves on.
        long rendered = AudioOut.Mixer.SamplesOut, written = new FileInfo(wav).Length;
        Thread.Sleep(100);
        Assert.Equal(rendered, AudioOut.Mixer.SamplesOut);
        Assert.Equal(written, new FileInfo(wav).Length);

        var (x, _) = Wav.ReadMono(wav);
        Assert.Equal(rendered - startSample, x.Length);
        Assert.True(LevelDb(x.AsSpan(Rate / 10, Rate / 10)) > -20, "heard while playing");
        // Three mixer chunks past the stop allow for audio already queued when Stop was called.
        Assert.True(LevelDb(x.AsSpan((int)stoppedAt + 3 * Sculpt.Music.MusicMixer.Latency)) < -90, "silent once stopped");
    }
}
