/*
 * Drives a MusicSession over a MusicMixer offline and checks which notes are heard and when. Each
 * test builds a song and loads it into the session. It then hooks the mixer's OnNote callback to
 * record notes, resets the mixer for rendering, calls PlaySong and renders fixed 256-sample
 * chunks. The first test checks chain order, start times in samples, PCM voices and the stop at
 * the song's end. The second checks that a five-note chord on beat 0 is all heard as PCM in the
 * first chunk.
 */
using Sculpt.Music;
using Xunit;

namespace Tests;

/// <summary>The session between the open song and the mixer, rendered offline as the export renders it.</summary>
public sealed class SongSessionTests
{
    [Fact]
    public void PlayingASongPlaysItsChainsNotesInOrderOnTheBeatAndStopsAtItsEnd()
    {
        // Two one-bar sections at 120 BPM, played A A B: a beat is 24000 samples.
        var song = Song.Default(SongTests.Hum(60), "A");
        // The default chain is dropped, so only A, A, B play.
        song.Chain.Clear();
        var (a, b) = (new Section { Name = "A" }, new Section { Name = "B" });
        song.Chain.AddRange([a, a, b]);
        song.Bpm = 120;
        // Align gives the new sections their lanes, one per channel, before the lanes are indexed
        // below.
        song.Align();
        // Muting the click leaves only the melody's notes in the heard list.
        song.Channels[0].Mute = true;
        (a.Tracks[1].Bars, b.Tracks[1].Bars) = (1, 1);
        a.Tracks[1].Notes.AddRange([new Note { Beat = 0, Midi = 60 }, new Note { Beat = 2.5, Midi = 62 }]);
        b.Tracks[1].Notes.Add(new Note { Beat = 1, Midi = 64 });
        var mixer = new MusicMixer { LiveLimit = 0 };
        var session = new MusicSession(mixer);
        session.LoadSong(song);
        foreach (var t in new[] { a.Tracks[1], b.Tracks[1] })
            foreach (var n in t.Notes) session.BankOf(t)!.StorePcm(n.Midi, session.BankOf(t)!.RenderPitch(n.Midi));
        var heard = new List<(int Midi, long Sample, VoiceSource Source)>();
        // SamplesOut at the moment of the callback gives each note's start, to the chunk it falls
        // in.
        mixer.OnNote = (_, midi, source) => heard.Add((midi, mixer.SamplesOut, source));
        mixer.ResetForRender();
        mixer.Output = MusicMixer.MixOutput.Stereo;

        session.PlaySong(0);
        var (left, right) = (new float[256], new float[256]);
        float peak = 0;
        // The song is three 4-beat bars, 12 beats; 14 beats of 24000 samples is 336000, which
        // gives 1312 chunks of 256.
        for (int chunk = 0; chunk < 14 * 24000 / 256; chunk++)   // two beats past the end
        {
            mixer.Render(left, right, 256);
            peak = Math.Max(peak, left.Max(Math.Abs));
        }

        Assert.True(session.SongMode);
        Assert.Equal([60, 62, 60, 62, 64], heard.Select(h => h.Midi));
        // A's notes at 0 and 2.5, again at 4 and 6.5, then B's beat 1 lands at 8 + 1 = 9.
        Assert.Equal([0, 2.5, 4, 6.5, 9], heard.Select(h => Math.Round(h.Sample / 24000.0 * 4) / 4));   // to the chunk it starts in
        Assert.All(heard, h => Assert.Equal(VoiceSource.Pcm, h.Source));
        Assert.True(peak > 0.1, "the notes sound");
        // Past the end the mixer reports ended and not playing, with its beat held at the song's
        // total.
        Assert.True(mixer.Ended && !mixer.Playing);
        Assert.Equal(song.TotalBeats, mixer.Beat);
    }

    [Fact]
    public void PlayingASongRendersItsFirstBeatsNotesBeforeTheLiveCapCanSkipAny()
    {
        var song = Song.Default(SongTests.Hum(60), "A");
        song.Channels[0].Mute = true;
        // Five notes at beat 0 in the first section's melody lane.
        song.Chain[0].Tracks[1].Notes.AddRange([.. new[] { 48, 52, 55, 60, 64 }.Select(m => new Note { Beat = 0, Midi = m })]);
        // Left at its defaults, unlike the first test's mixer with LiveLimit 0.
        var mixer = new MusicMixer();
        var session = new MusicSession(mixer);
        session.LoadSong(song);
        var heard = new List<VoiceSource>();
        mixer.OnNote = (_, _, source) => heard.Add(source);
        mixer.ResetForRender();

        session.PlaySong(0);
        mixer.Render(new float[256], new float[256], 256);

        // Exactly five notes are heard in the first chunk, each as a Pcm voice.
        Assert.Equal(Enumerable.Repeat(VoiceSource.Pcm, 5), heard);
    }
}
