using System.Numerics;
using ObtaRen.Audio;
using static ObtaRen.Audio.Wav;
using ObtaRen.Model;

namespace Sculpt.Music;

/// <summary>What a finished song can become. It is asked for in exactly the terms the hand
/// thought in - rendered through the same graph the loudspeakers hear at the same latency,
/// so what leaves the machine is what it sounded like.</summary>
public static class SongExport
{
    // The largest a session is allowed to grow. Numbers beyond stop being anything the hand
    // could have thought; the file stops being the song and becomes only something the
    // processor could survive. The cap holds for every user, under whatever name they have,
    // because it is a limit of the thing being made and not of the person making it.
    public const int VoiceLimit = 64; // Matches MusicMixer's render cap - what most songs ever reach.
    public const int MaxBars = 64;
    public const double TailFloorDb = -70; // Resonant sound sits -69..-60 dB; -70 drains it.
    public const double MaxTailSec = 8;    // Backstop; the decay ends long before this.
    /// <summary>Where finished songs are kept. Tests redirect it so an export is never written
    /// into the hand's own library.</summary>
    public static string? FolderOverride;
    public static string Folder => FolderOverride ?? Path.Combine(PlatformPaths.UserFolder(), "Exports");

    public static string DefaultPath(string songName, Options? opt = null)
    {
        // The suffix marks the ambisonic order or the 360 video, so different exports of one song
        // do not collide with each other. The timestamp, to the second, separates repeated
        // exports.
        string? extra = opt is { As: Format.Ambisonic } a ? (a.FirstOrder ? "_ambix1" : "_ambix3")
                       : opt is { As: Format.Video360 } ? "_360" : "";
        return Path.Combine(Folder, PlatformPaths.SafeName(
            $"{UserLibrary.Clean(songName ?? "Song")}_{DateTime.Now:yyyyMMdd-HHmmss}{extra}")
            + (opt is { As: Format.Video360 } ? ".mov" : ".wav"));
    }

    /// <summary>How many bars the song is: what a listener would call its length, and the one
    /// thing that guards a runaway before anyone pays to render one.</summary>
    public static int SongBars(Song song) =>
        Math.Max(1, (int)Math.Round(song.TotalBeats / song.BeatsPerBar));

    /// <summary>A snapshot of the song to hand to the export, taken on the hand's thread itself
    /// rather than the render thread. SongFile.ToJson takes no lock, so doing the copy there
    /// would race an edit that is mid-flight - Section.Tracks is a plain List, and the render
    /// thread's foreach throws if record button adds a Track while ToJson is walking it.</summary>
    public static SongFile.SongData Copy(Song song) => SongFile.Snapshot(song, null, true);

    public static Result Render(SongFile.SongData data, string path, Options opt,
                                Action<double, string>? progress = null, CancellationToken cancel = default)
    {
        // Goes through the same round trip a save does, so what is rendered is what is saved.
        Song song = SongFile.FromJson(SongFile.ToJson(data), "export");
        // Mute is set on the reparsed copy only, so the caller's data is untouched.
        if (song.Click != null && !opt.IncludeClick) song.Click.Mute = true; // The hand's to decide.
        if (opt.As == Format.Video360) throw new ArgumentException("Use RenderVideo for a 360 video.");
        // LiveLimit 0 is set here before LoadSong, so the session never sees a live limit.
        var mixer = new MusicMixer { VoiceLimit = VoiceLimit, LiveLimit = 0 }; // No budget under a harness.
        var session = new MusicSession(mixer, null, "", null);
        session.LoadSong(song);

        // When the measurement is asked for, the offline render is three passes with the
        // progress split between them, same as normalisation: the first 40% prepares every note
        // (the only pass with CPU to spare), the next 10% measures, and the remaining 50% is the
        // answer. A song without Normalise or Stems runs exactly as it did - one pass, every bar
        // of progress on the write.
        var withStems = opt.Stems;
        const double prepEnd = 0.4;                                // measuring the loudness starts here
        // Progress split: 0..0.4 prepares notes, 0.4..0.5 measures, and the mix ends at 1, or at
        // 0.65 when stems take the remaining 0.35.
        double mainFrom = opt.Normalise || withStems ? 0.5 : prepEnd;
        double mainTo   = withStems ? 0.65 : 1;

        // Prepare every PCM the reseat could need, up front, so the three passes that replay
        // the same notes do not each pay for the render again - the export's own rule restated.
        var jobs = song.AllTracks
            .Where(t => !t.IsClick && t.Sound != null && !t.Mute)
            .SelectMany(t => t.Notes.Select(n => n.Midi).Distinct().Select(m => (t, m))).ToList();
        for (int j = 0; j < jobs.Count; j++)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Invoke(prepEnd * j / Math.Max(1, jobs.Count), $"Preparing notes {j + 1}/{jobs.Count}");
            var bank = session.BankOf(jobs[j].t);
            // Each PCM is rendered once per distinct track and pitch pair, so every later pass
            // reuses it instead of rendering again.
            if (!bank.HasPcm(jobs[j].m)) bank.StorePcm(jobs[j].m, bank.RenderPitch(jobs[j].m));
            // A sound that Bounces keeps every note of every bar as its own sounding: every one
            // of those bars has to be prepared, not just one, because any of them is what plays.
            if (Hold.Of(jobs[j].t.Sound) == HoldMode.Bounce && bank.CanBounce && !bank.HasBounce(jobs[j].m)
                && jobs[j].t.Notes.Any(n => n.Midi == jobs[j].m && n.Length > 0))
                bank.StoreBounce(jobs[j].m, bank.RenderBounce(jobs[j].m));
        }

        int bars = SongBars(song);
        // Frames at 48 kHz. For example, 64 beats at 120 bpm is 32 s, or 1,536,000 frames. Every
        // pass uses this same count.
        long songFrames = (long)Math.Round(song.TotalBeats * 60.0 / song.Bpm * MusicMixer.Rate);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        float gain = 1;
        double measured = double.NaN;
        long? tail = null;      // The length every later pass must share.
        if (opt.Normalise || withStems)
        {
            var meter = new LoudnessMeter(2);
            double mFrom = prepEnd, mTo = mainFrom;
            // The measuring pass is always stereo at unity gain with no writer, whatever format is
            // asked for; its tail length becomes the fixed tail for the main pass.
            var trial = Pass(session, mixer, Format.Stereo, 1, true, null, meter, songFrames, null,
                f => progress?.Invoke(mFrom + (mTo - mFrom) * f, "Measuring the loudness"), cancel);
            tail = trial.Tail;
            measured = meter.Integrated();
            if (opt.Normalise && double.IsFinite(measured))
                gain = (float)Math.Clamp(Math.Pow(10, (LoudnessMeter.TargetLufs - measured) / 20), MinGain, MaxGain);
        }
        var mw = (opt.As == Format.Stereo ? new LoudnessMeter(2) : null);
        PassResult main;
        using (var w = new MultiWriter24(path, MusicMixer.Rate, opt.Channels))
            main = Pass(session, mixer, opt.As, gain, true, w, mw, songFrames, tail,
                f => progress?.Invoke(mainFrom + (mainTo - mainFrom) * f, "Mixing"), cancel,
                opt.FirstOrder);
        // The whole mix's loudness. Stereo is measured directly - the render is
        // at the 48 kHz it publishes, so the numbers match a real player exactly. The ambisonic
        // spheres have no player to measure against, so what is written is named honestly and
        // reports the gain that was actually applied.
        double loudness = mw != null ? mw.Integrated()
                         : (double.IsFinite(measured) ? measured + 20 * Math.Log10(gain) : double.NaN);
        // When Stems is on, the same render runs once more per audible layer - the layer
        // (`Channel`) being the unit the hand actually had a hand on: each track of a song, and
        // the click on its own channel too, because a song does not have to include the click
        // in its mix and still be something the hand would want to render on its own. Solo and
        // Mute are the layer's, exactly as the UI reads them: any Solo in the song turns every
        // non-solo layer silent, and a muted layer is silent regardless - so every stem comes
        // out of the same Solo/Mute the song itself plays under, not a theorised version of
        // them. The gain is the one measured from the whole mix (see above) and the tail length is
        // the one the measurement pass settled - one level for the whole set, because these are one
        // body of sound and have to stay that way, and every stem the exact length of the song
        // under every level, even the most extreme.
        var stems = withStems ? new List<string>() : null;
        if (withStems)
        {
            string dir = Path.ChangeExtension(path, null) + "_stems"; // Song_name.wav -> Song_name_stems/
            Directory.CreateDirectory(dir);
            // The audible layers, paired with the name each will be written as. Numbered by
            // Place in the graph so the names sort the way the song reads, then named by what
            // they are - the click by its own name, since that is how the app labels it too.
            var audible = new List<(Channel channel, string name)>();
            int order = 0;
            // The click never counts as a solo and is never silenced by one, matching the rule
            // used in Spheres.
            bool anySolo = song.Channels.Any(t => t.Solo && !t.IsClick);
            for (int channelIndex = 0; channelIndex < song.Channels.Count; channelIndex++)
            {
                var channel = song.Channels[channelIndex];
                // Mirrors the UI's mute badge exactly: one control, not two to keep in step.
                if (channel.Mute) continue;
                if (anySolo && !channel.Solo && !channel.IsClick) continue;
                // A track layer with no notes in any track is skipped; the click is kept even when
                // empty.
                if (!channel.IsClick && !song.AllTracks.Any(t => t.Channel == channel && t.Notes.Count > 0)) continue;
                string? raw = channel.IsClick ? "Click" : $"{channelIndex} {channel.SoundName}";
                // The number comes from order, counting only kept layers, so stem files are
                // numbered 01, 02... without gaps. The raw name carries the channel index.
                audible.Add((channel, $"{++order:00} {PlatformPaths.SafeName(raw)}")); // SafeName, like every export's own name.
            }
            for (int k = 0; k < audible.Count; k++)
            {
                cancel.ThrowIfCancellationRequested();
                // One channel audible for the whole render, every other one muted - the song's
                // own Mute/Solo is written back afterwards (the render never touches it, because
                // it works on a reparsed copy and only reads the Solo mask into the mixer).
                foreach (var channel in song.Channels) { channel.Mute = (channel != audible[k].channel); channel.Solo = false; }
                string stemPath = Path.Combine(dir, audible[k].name + ".wav");
                double from = mainTo + (1 - mainTo) * k / audible.Count;
                double span = (1 - mainTo) / audible.Count;
                using (var w = new MultiWriter24(stemPath, MusicMixer.Rate, opt.Channels))
                    Pass(session, mixer, opt.As, gain, limiter: false,
                         w, null, songFrames, main.Tail,            // Same length as the mix, every stem.
                         f => progress?.Invoke(from + span * f, $"Stem {k + 1} of {audible.Count}"), cancel,
                         opt.FirstOrder);
                stems!.Add(stemPath);
            }
        }
        progress?.Invoke(1, "Written");
        return new Result(path, main.Frames / 48000.0, bars, main.Peak, loudness, stems);
    }

    /// <summary>The renderer those passes share, so each pulls from it through render() and
    /// nothing else. Fixed at the publishing rate: A-Weighting is rate dependent, and every
    /// filter times itself off the rate it is given.</summary>
    private sealed record PassResult(long Frames, float Peak, long Tail);
    private static PassResult Pass(MusicSession session, MusicMixer mixer, Format format, float gain, bool limiter,
                                   MultiWriter24? w, LoudnessMeter? meter, long songFrames, long? fixedTail,
                                   Action<double>? progress, CancellationToken cancel, bool firstOrder = false)
    {
        const int Chunk = 256;
        mixer.ResetForRender();
        mixer.Output = format == Format.Ambisonic ? MusicMixer.MixOutput.Ambisonic
                                                  : MusicMixer.MixOutput.Stereo;
        mixer.OutputGain = gain;
        mixer.Limiter = limiter;
        int channelCount = format == Format.Ambisonic ? (firstOrder ? 4 : 16) : 2;
        var all = Enumerable.Range(0, format == Format.Ambisonic ? 16 : 2)
                            .Select(_ => new float[Chunk]).ToArray();// 16 ambisonic is the widest anything here renders into; first-order only uses the first four.
        float peak = 0;
        long frame = 0;
        session.PlaySong(0);
        void Fill() { if (format == Format.Ambisonic) mixer.RenderAmbisonic(all, Chunk); else mixer.Render(all[0], all[1], Chunk); }
        // This first chunk is rendered and thrown away before any frame is counted, so every pass
        // starts the same 256 frames in and the passes stay sample-aligned with each other.
        Fill();
        // The music, exactly as it leaves the machine.
        while (frame < songFrames)
        {
            cancel.ThrowIfCancellationRequested();
            Fill();
            // Only the final chunk is partial; n caps it so the body ends exactly at songFrames
            // and the rest is left to the tail loop.
            int n = (int)Math.Min(Chunk, songFrames - frame);
            if (n <= 0) break;
            for (int c = 0; c < channelCount; c++)
                for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(all[c][i]));
            w?.Write(all, n); meter?.Add(all, n);
            frame += n;
            // Progress reports only when the frame count lands on a multiple of 400 chunks
            // (102,400 frames). The body is given 95% and the tail the rest.
            if ((frame / Chunk) % 400 == 0 && progress != null) progress(0.95 * frame / songFrames);
        }
        // Because the performance plays and then moves on, no note continues past the
        // last bar; the mixer carries a voice through its decay exactly as it would
        // have, and the tail is read off the mix after the song has gone.
        mixer.Pause();
        double floor = Math.Pow(10, TailFloorDb / 20);
        int quiet = 0, quietFor = 10;
        int tailCap = (int)(MusicMixer.Rate * MaxTailSec / Chunk);
        var tailAll = Enumerable.Range(0, channelCount).Select(_ => new List<float>()).ToArray();
        int tailChunks = 0;
        // With a fixed tail the loop runs until exactly that many frames are gathered, however
        // loud they still are, so the mix and every stem share one length. Without one it stops
        // after 10 quiet chunks in a row (about 53 ms at 48 kHz) or after MaxTailSec, 1500 chunks
        // of 256.
        while (fixedTail.HasValue ? tailAll[0].Count < fixedTail.Value : (tailChunks < tailCap && quiet < quietFor))
        {
            Fill();

            float m = 0; for (int c = 0; c < channelCount; c++) for (int i = 0; i < Chunk; i++) m = Math.Max(m, Math.Abs(all[c][i]));
            quiet = m < floor ? quiet + 1 : 0;
            for (int c = 0; c < channelCount; c++) tailAll[c].AddRange(all[c]);
            tailChunks++;
        }
        // The tail is gathered in whole 256-frame chunks, so a fixed length that is not a multiple
        // of 256 overshoots; Take trims it back to the exact count.
        var tail = tailAll.Select(x => fixedTail.HasValue ? x.Take((int)fixedTail.Value).ToArray() : x.ToArray()).ToArray();
        int n2 = tail[0].Length;
        // Faded down to nothing over the last samples, so the file does not end on a click.
        const int GuardSamples = 2400;
        for (int c = 0; c < channelCount; c++)
            for (int i = 0; i < Math.Min(GuardSamples, n2); i++) tail[c][n2 - 1 - i] *= i / (float)GuardSamples;
        // Peak is taken after the fade, so it reports what is actually written.
        for (int c = 0; c < channelCount; c++) for (int i = 0; i < n2; i++) peak = Math.Max(peak, Math.Abs(tail[c][i]));
        w?.Write(tail, n2); meter?.Add(tail, n2); frame += n2;
        if (progress != null) progress(1);
        return new PassResult(frame, peak, n2);
    }

    // ── 360° video ──────────────────────────────────────────────────────────────────────
    /// <summary>Render the song as a 360° .mov: the full ambisonic WAV of the piece, under a picture
    /// - a black sphere with a sphere at each spawn location (same position, same layer colour as
    /// the 2D view), a white title at the centre, and a plain footer telling the viewer to look around.
    /// The WAV goes through the same Render() path every other export uses, so what is mixed into
    /// the file is what every other export mixes; it is written to a temp file first - the video
    /// writer takes a WAV, so this just sequences it.
    /// Always first order: four channels, the common format a 360 reader plays without a decoder.</summary>
    public static Result RenderVideo(SongFile.SongData data, string path, Options opt, string title,
                                     Action<double, string>? progress = null, CancellationToken cancel = default,
                                     int width = VideoWidth, int height = VideoHeight)
    {
        // The temp name is derived from the target path, so it lands in the same folder; the
        // finally block deletes it even on cancel or failure, ignoring delete errors.
        string tmp = path + ".sound.tmp.wav";             // Not the user's; deleted in every case.
        try
        {
            // The ambisonic format and first order are forced whatever the caller asked, so the
            // audio always has 4 channels.
            var r = Render(data, tmp, opt with { As = Format.Ambisonic, FirstOrder = true, Stems = false }, // A flat 360 file; stems are not asked of it.
                           (f, what) => progress?.Invoke(0.6 * f, what), cancel);   // The sound is 60%.
            cancel.ThrowIfCancellationRequested();
            progress?.Invoke(0.62, "Drawing the 360 picture");
            var spheres = Spheres(data, opt.IncludeClick);
            var pic = Sculpt.Video.StillPanorama.Render(width, height, spheres, title,
                "ELMEZO · LOOK AROUND: EACH SOUND IS WHERE IT WAS MIXED", 1f, 1f);
            var (y, u, v) = Sculpt.Video.StillPanorama.ToYuv420(pic, width, height);
            cancel.ThrowIfCancellationRequested();
            progress?.Invoke(0.7, "Writing the video");
            Sculpt.Video.Mov360.Write(path, width, height, y, u, v, Sculpt.Video.Mov360.ReadWav(tmp), VideoFps,
                                       f => progress?.Invoke(0.7 + 0.3 * f, "Writing the video"), cancel);
            progress?.Invoke(1, "Written");
            // Stems are not carried over, and the returned length is the sound's, not the video's.
            return new Result(path, r.Seconds, r.Bars, r.Peak, r.Lufs);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>The spheres the 360 picture shows: one per track of the song's first section -
    /// where it sits, its layer colour, and faded when it is muted, soloed away or too far
    /// off to be heard.</summary>
    public static List<Sculpt.Video.StillPanorama.Sphere> Spheres(SongFile.SongData data, bool includeClick)
    {
        var spheres = new List<Sculpt.Video.StillPanorama.Sphere>();
        var song = SongFile.FromJson(SongFile.ToJson(data), "picture");
        song.EnsureChannels();
        var chain = song.Chain[0];               // the first section.

        bool anySolo = chain.Tracks.Any(t => t.Solo && !t.IsClick);
        int number = 0;
        for (int i = 0; i < chain.Tracks.Count; i++)
        {
            var t = chain.Tracks[i];
            if (t.IsClick && !includeClick) continue;
            // Only non-click tracks are numbered from 1; the click is always tagged 0.
            string tag = t.IsClick ? "0" : (++number).ToString();
            var position = t.PlaceNow;
            string what = t.IsClick ? "click" : t.SoundName;
            bool faded = t.Mute || (anySolo && !t.Solo && !t.IsClick)
                         || Sculpt.Spatial.Ambisonics.DistanceGain(position.Length()) <= 0;
            // The same rule the trackball view colours a sphere by (FormTab.cs DrawSpawns), so the
            // picture reads the same as the app's own 2D view.
            Vector3 colour = t.IsClick ? new Vector3(0.75f, 0.75f, 0.75f)
                                       : Hsv((0.55f + 0.13f * i) % 1f, 0.6f, 0.95f);
            spheres.Add(new Sculpt.Video.StillPanorama.Sphere(position, tag, what, colour, faded));
        }
        return spheres;
    }

    /// <summary>0..1 H, S, V to a straight RGB sphere colour - the same mapping Form View and the
    /// song view both colour a track's dot by, so the handed-off picture matches the app.</summary>
    private static Vector3 Hsv(float h, float s, float v)
    {
        // These are piecewise-linear hue ramps, each clamped to 0..1. For example, h = 0 gives
        // a=1, b=0, c=0, which is pure red.
        float a = Math.Clamp(Math.Abs(h * 6 - 3) - 1, 0, 1), b = Math.Clamp(2 - Math.Abs(h * 6 - 2), 0, 1), c = Math.Clamp(2 - Math.Abs(h * 6 - 4), 0, 1);
        return new Vector3(v * (1 - s + s * a), v * (1 - s + s * b), v * (1 - s + s * c));
    }

    public sealed record Options(bool IncludeClick = false, Format As = Format.Stereo, bool FirstOrder = false, bool Normalise = false, bool Stems = false)
    {
        /// <summary>The file's channel count: 2 stereo, a first order file's 4 (FirstOrder by
        /// request, or a 360 video, which is first order) or 16 at third order
        /// (without FirstOrder).</summary>
        public int Channels => As switch
        {
            Format.Stereo    => 2,
            _ => FirstOrder || As == Format.Video360 ? 4 : 16,
        };
    }
    public sealed record Result(string Path, double Seconds, int Bars, float Peak, double Lufs = double.NaN,
                                 IReadOnlyList<string>? Stems = null);
    /// <summary>How a song can become a file. Stereo to any player, Ambisonics for the process
    /// again, and a 360° .mov for a viewer that arrives after the fact (the app's own Share
    /// sheet, or a video player in any browser). Video360 is Ambisonics rendered to WAV first
    /// and then put under a still picture at the song's length - so file and WAV are one
    /// artifact end to end, the same doctrine every other export is held to.</summary>
    public enum Format { Stereo, Ambisonic, Video360 }
    public const float MinGain = 0.05f, MaxGain = 10;

    public const int VideoWidth = 3840, VideoHeight = 1920;   // The 2:1 equirectangular a 360 viewer reads; the still is rendered at this size, not resampled.
    public const int VideoFps = 30;
}
