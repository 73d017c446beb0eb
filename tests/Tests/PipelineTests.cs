/*
 * Tests the sculpting pipeline. The bundled sample is read, analysed, sculpted and given textures
 * once, as the program's start does, and the result is shared by every test through a Lazy. Export
 * is checked as WAV, MP3, JSON and one WAV per texture. WithLoop, WithRoot and Tuned are checked
 * to return changed sounds while leaving their input as it was. Library analysis of a folder is
 * checked to write .ana and .json files beside each WAV. Analysis is also checked to refuse silent
 * or too-short input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NLayer;
using ObtaRen.Analysis;
using ObtaRen.Audio;
using ObtaRen.Model;
using ObtaRen.Synth;
using Sculpt;
using Xunit;

namespace Tests;

/// <summary>The editor's pipeline: the start's sample, analysis, sculpting, export and the <c>--analyse</c> run.</summary>
public sealed class PipelineTests : IDisposable
{
    const int Rate = 48000;
    /// <summary>
    /// Each test instance gets its own temporary folder for exports and library runs.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("pipeline-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The bundled sample, opened as the program's start opens it; analysed once for every test.</summary>
    static readonly Lazy<Sculpted> Bundled = new(() =>
    {
        // Default settings, as the program starts with.
        var settings = new SculptSettings();
        (float[] samples, int rate) = Pipeline.ReadBundledSample();
        FrameAnalysis analysis = Pipeline.Analyse(samples, rate);
        // AutoResolution chooses between the automatic sculpt, whose result is taken from a tuple,
        // and the plain one.
        Sculpted sculpted = settings.AutoResolution ? Pipeline.SculptAuto(analysis, settings).result : Pipeline.Sculpt(analysis, settings);
        return Pipeline.PickTexturesByEar(sculpted, settings, samples, rate);
    });

    /// <summary>
    /// Enums are read as strings, matching the exported JSON.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Only time and pitch vary; loudness, colour and texture stay fixed, so rendered pitch depends
    /// on cents alone.
    /// </summary>
    static Point Voiced(double time, double cents) =>
        new() { Time = time, PitchCents = cents, LoudnessDb = -10, Saturation = 1, Hue = 0.4, Value = 1, Texture = "none" };

    /// <summary>0.6 s on the root, then 0.3 s 130 cents above it.</summary>
    static Sound TwoNotes() => new()
    {
        RootMidi = 57, DurationSec = 0.9,
        Layers = [new Layer { Points = [Voiced(0, 0), Voiced(0.3, 0), Voiced(0.6, 0), Voiced(0.62, 130), Voiced(0.9, 130)] }],
    };

    [Fact]
    public void TheBundledSampleOpensAndExportsAsAWavWithItsJson()
    {
        Sound sound = Bundled.Value.Sound;
        Assert.NotEmpty(sound.Layers);
        // Checked to two decimal places.
        Assert.Equal(1.3, sound.DurationSec, 2);

        var written = Pipeline.Export(Path.Combine(dir, "take.wav"), Bundled.Value, new SculptSettings(), batch: false);

        // The sound's file comes first, then its JSON.
        Assert.Equal(["take.wav", "take.json"], written.Select(Path.GetFileName));
        var (y, rate) = Wav.ReadMono(written[0]);
        Assert.Equal(Pipeline.ExportRate, rate);
        // The WAV may be up to 0.05 s shorter or 0.2 s longer than the sound.
        Assert.InRange(y.Length / (double)rate, sound.DurationSec - 0.05, sound.DurationSec + 0.2);
        Assert.True(Pipeline.PeakOf(y) > 0.05, "the WAV holds the sound");
        var saved = JsonSerializer.Deserialize<Sound>(File.ReadAllText(written[1]), Json)!;
        Assert.Equal(sound.DurationSec, saved.DurationSec);
        // The JSON keeps each layer's point count.
        Assert.Equal(sound.Layers.Select(l => l.Points.Count), saved.Layers.Select(l => l.Points.Count));
    }

    [Fact]
    public void ABatchExportWritesOneWavPerTexture()
    {
        var written = Pipeline.Export(Path.Combine(dir, "take.wav"), Bundled.Value, new SculptSettings(), batch: true);

        Assert.Empty(Bundled.Value.Sound.Resonances);   // so no "captured" texture
        // After the WAV and JSON, one file per texture, in the order of Textures.All's keys.
        Assert.Equal(["take.wav", "take.json", .. Textures.All.Keys.Select(t => $"take_{t}.wav")], written.Select(Path.GetFileName));
        // Base64 turns each file's bytes into a string, so Distinct can compare contents.
        var batch = written.Skip(2).Select(f => Convert.ToBase64String(File.ReadAllBytes(f))).ToList();
        Assert.Equal(batch.Count, batch.Distinct().Count());   // each in its own texture
    }

    [Fact]
    public void AWavExportOfASoundBetweenSemitonesIsTunedUpFromTheNoteBelow()
    {
        // Every point is 70 cents above MIDI 57.
        var sound = new Sound { RootMidi = 57, DurationSec = 0.6, Layers = [new Layer { Points = [Voiced(0, 70), Voiced(0.3, 70), Voiced(0.6, 70)] }] };

        var written = Pipeline.Export(Path.Combine(dir, "take.wav"), new Sculpted(new FrameAnalysis(), sound, 57), new SculptSettings(), batch: false);

        byte[] wav = File.ReadAllBytes(written[0]);
        // Skips the chunk's four-byte id and four-byte size to reach its data.
        int smpl = wav.AsSpan().IndexOf("smpl"u8) + 8;
        // In the smpl data, offset 12 holds the unity MIDI note and offset 16 the pitch fraction
        // of a semitone over 2³²; 57 plus 0.7 means 70 cents above the note below.
        Assert.Equal((57, 0.7), (BitConverter.ToInt32(wav, smpl + 12), Math.Round(BitConverter.ToUInt32(wav, smpl + 16) / 4294967296.0, 3)));
    }

    [Fact]
    public void AnMp3ExportWritesAnMp3OfTheSound()
    {
        // mp3: true swaps the WAV for an MP3; the JSON is still written.
        var written = Pipeline.Export(Path.Combine(dir, "take.wav"), Bundled.Value, new SculptSettings(), batch: false, mp3: true);

        Assert.Equal(["take.mp3", "take.json"], written.Select(Path.GetFileName));
        using var mp3 = new MpegFile(written[0]);
        Assert.Equal(Pipeline.ExportRate, mp3.SampleRate);
        Assert.InRange(mp3.Duration.TotalSeconds, 1.25, 1.6);
    }

    [Fact]
    public void WithLoopSetsTheLoopAndOffOrABackwardRangeClearsIt()
    {
        Sound sound = TwoNotes();
        // The loop runs from 0.2 s to 0.6 s.
        Sound looped = Pipeline.WithLoop(sound, true, 0.2, 0.6);

        Assert.Equal((0.2, 0.6), (looped.Loop!.StartSec, looped.Loop.EndSec));
        // The input sound stays without a loop.
        Assert.Null(sound.Loop);
        Assert.Null(Pipeline.WithLoop(looped, false, 0.2, 0.6).Loop);
        // An end before the start clears the loop, as turning it off does.
        Assert.Null(Pipeline.WithLoop(looped, true, 0.6, 0.2).Loop);
    }

    [Fact]
    public void WithRootMovesThePitchTheSoundPlaysAt()
    {
        Sound sound = TwoNotes();
        // 69 is 57 + 12, one octave up.
        Sound octaveUp = Pipeline.WithRoot(sound, 69);

        Assert.Equal(57, sound.RootMidi);
        // MIDI 57 is 220 Hz, the pitch the sound is sung at.
        Assert.InRange(Tones.PitchOf(Pipeline.Render(sound).Samples, Rate), 218, 222);
        Assert.InRange(Tones.PitchOf(Pipeline.Render(octaveUp).Samples, Rate), 436, 444);
    }

    [Fact]
    public void TunedPullsANoteTowardsItsSemitoneByTheAmount()
    {
        Sound sound = TwoNotes();

        // With amount 0.5, 130 cents is 30 above the semitone at 100; halving that gap gives 115.
        // Points on 0 stay put.
        Assert.Equal([0, 0, 0, 115, 115], Pipeline.Tuned(sound, 0.5).Layers[0].Points.Select(p => Math.Round(p.PitchCents)));
        // The input's points are unchanged.
        Assert.Equal(130, sound.Layers[0].Points[^1].PitchCents);
    }

    [Fact]
    public void AnalysingAFolderWritesAnAnalysisTheSampleOpensWithAndASound()
    {
        string wav = Path.Combine(dir, "tone.wav");
        // A 0.6 s tone at 220 Hz with root 57 written into the WAV.
        Wav.WriteSampler24(wav, Tones.Sung(220, 0.6), Rate, 57, null, 0);

        // The return value counts the WAVs analysed; one is in the folder.
        Assert.Equal(1, Pipeline.AnalyseLibrary(dir));

        var (mono, rate) = Pipeline.ReadWav(wav);
        // The .ana beside the WAV must read back with the checksum and prepared data of that same
        // audio.
        using (var ana = File.OpenRead(Path.ChangeExtension(wav, ".ana")))
            Assert.NotNull(AnalysisFile.TryRead(ana, AnalysisFile.Checksum(mono, rate), Pipeline.Prepare(mono, rate)));
        var entry = UserLibrary.FromJson(File.ReadAllText(Path.ChangeExtension(wav, ".json")));
        Assert.Equal(57, entry.DetectedRootMidi);
        Assert.NotEmpty(entry.Sound.Layers);
        Assert.NotNull(entry.Analyzer);
    }

    [Fact]
    public void AnalysingKeepsAnAuthoredSoundFileAndReplacesAGeneratedOne()
    {
        foreach (string name in new[] { "authored", "generated" })
            Wav.WriteSampler24(Path.Combine(dir, name + ".wav"), Tones.Sung(220, 0.3), Rate, 57, null, 0);
        // An entry made from only a sound and a root is kept as written.
        string authored = UserLibrary.ToJson(new UserLibrary.Entry(TwoNotes(), 57));
        // The entry with the two extra values is treated as generated, so it is rewritten.
        string stale = UserLibrary.ToJson(new UserLibrary.Entry(TwoNotes(), 57, 30, "old"));
        File.WriteAllText(Path.Combine(dir, "authored.json"), authored);
        File.WriteAllText(Path.Combine(dir, "generated.json"), stale);

        // Both WAVs are analysed, whichever JSON sits beside them.
        Assert.Equal(2, Pipeline.AnalyseLibrary(dir));

        Assert.Equal(authored, File.ReadAllText(Path.Combine(dir, "authored.json")));
        Assert.NotEqual(stale, File.ReadAllText(Path.Combine(dir, "generated.json")));
    }

    [Theory]
    [InlineData(false, "silent")]   // long enough, every sample zero
    [InlineData(true, "short")]     // a tone of 40 ms
    public void ASilentOrTooShortRecordingIsRefused(bool tone, string why)
    {
        // Either a 40 ms tone or half a second of zeros.
        float[] x = tone ? Tones.Sung(220, 0.04) : new float[Rate / 2];
        // Analyse throws InvalidDataException, with the reason in its message.
        var e = Assert.Throws<InvalidDataException>(() => Pipeline.Analyse(x, Rate));
        Assert.Contains(why, e.Message);
    }
}
