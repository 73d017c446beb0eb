using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLayer;
using Sculpt.Spatial;
using StereoKit;
using ObtaRen.Audio;

namespace Sculpt.Tutorial;

/// <summary>Recorded narration for every tutorial step, and the bookkeeping the app needs
/// about it: how long each recording runs, decoding it off the application thread, and
/// playing it from a point in the world.</summary>
public static class Narration
{
    /// <summary>Which recordings exist. <c>mp3</c> is the shipping format; <c>wav</c> is
    /// accepted beside it.</summary>
    public static readonly string[] Extensions = { ".mp3", ".wav" };

    /// <summary>Every step's spoken length, filled in once and read ever after.</summary>
    static readonly ConcurrentDictionary<string, float> lengths = new();

    /// <summary>(step id, narrator's words) for every step, in tour order — taken from
    /// the single <see cref="TutorialConfig.Steps"/> catalogue rather than a parallel
    /// table.</summary>
    public static IReadOnlyList<(string Id, string Words)> Lines =>
        lines ??= TutorialConfig.Steps.Select(s => (s.Id, s.Tip)).ToList();
    /// <summary>
    /// Built on first read of Lines and kept; a later change to the step catalogue is not seen
    /// here.
    /// </summary>
    static List<(string Id, string Words)>? lines;

    /// <summary>How long a step waits, in seconds: the step's own delay plus one second.</summary>
    public static float Delay(string id) => 1f + (TutorialConfig.Find(id)?.Delay ?? 0f);

    /// <summary>The words a step says, or its raw id when no step has that id.</summary>
    public static string? Text(string id) => TutorialConfig.Find(id)?.Tip ?? id;

    /// <summary>Gain on a narration's own <c>ClipSource</c>: the spatial distance gain at
    /// half a metre, scaled by the reference distance.</summary>
    public const float GainRefDistance = 0.2f;
    /// <summary>
    /// With the reference distance at 0.2 the ratio is 0.2 / 0.2 = 1, so the gain is the distance
    /// gain at half a metre; the 0.05 floor only matters if the reference distance drops below it.
    /// </summary>
    public static float Gain =>
        Ambisonics.DistanceGain(0.5f) * GainRefDistance / Math.Max(GainRefDistance, 0.05f);

    /// <summary>How many decoded recordings to keep at once. Old ones are dropped, so
    /// revisiting one costs its decode again.</summary>
    public const int KeepDecoded = 6;
    /// <summary>
    /// Every decoded recording is resampled to this rate, and the placeholder test in Decode counts
    /// samples at it.
    /// </summary>
    const int Rate = 48000;

    /// <summary>A recording no longer than this, in seconds, counts as no recording.</summary>
    public const float PlaceholderSec = 0.3f;

    // Ids are spelled exactly as the file is named, so this keys on the embedded resource directly.
    public static Func<string, float> Seconds = SecondsEmbedded; // test seam
    /// <summary>
    /// Tries the extensions in order, so when a step ships as both mp3 and wav the mp3 wins. The
    /// caller owns and disposes the returned stream.
    /// </summary>
    public static Stream? Embedded(string id, out string ext)
    {
        foreach (var e in Extensions)
        {
            var s = typeof(Narration).Assembly.GetManifestResourceStream($"narration/{id}{e}");
            if (s != null) { ext = e; return s; }
        }
        ext = ""; return null;
    }

    /// <summary>
    /// The result, zero included, is cached for good: a recording that failed to read or was a
    /// placeholder stays silent until restart.
    /// </summary>
    static float SecondsEmbedded(string id) => lengths.GetOrAdd(id, i =>
    {
        try
        {
            using var s = Embedded(i, out _);
            if (s == null) return 0; // no recording shipped under that id → silence, no clock
            float real;
            if (IsWav(s))
            {
                var (buf, hz) = Wav.ReadMono(s);
                // A recording can exist with nothing in it yet (a silent PCM file). That
                // is not a clip, so it reports no length.
                real = buf.Any(v => MathF.Abs(v) > 1e-4f) ? (float)buf.Length / hz : 0f;
            }
            else
            {
                using var mp3 = new MpegFile(s);
                real = (float)mp3.Duration.TotalSeconds;
            }

            // A clip of 0.3 s or less reports zero, the same as no recording, so Play and Prefetch
            // skip it.
            return real > PlaceholderSec ? real : 0f;
        }
        catch (Exception e) { Log.Warn($"Narration {i}: {e.Message}"); return 0; }
    });

    // How the bytes were packaged, read from the file's head rather than the name the
    // stream was fetched under.
    static bool IsWav(Stream s)
    {
        Span<byte> head = stackalloc byte[4];
        // The head is read and the position restored so the decoder that follows starts at byte
        // zero; this needs a seekable stream.
        long at = s.Position;
        int n = s.Read(head);
        s.Position = at;
        return n == 4 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F';
    }

    // ---- decode cache
    // Decoding an MP3 is expensive, so recordings are decoded on the thread pool and the
    // most recent ones are kept.
    static readonly object cacheLock = new();
    /// <summary>
    /// Most recently used at the front; the tail is evicted once the count passes KeepDecoded.
    /// </summary>
    static readonly LinkedList<(string Id, Task<float[]?> Task)> decoded = new();

    /// <summary>The decoded recording for <paramref name="id"/>, decoding it (on the
    /// thread pool) if it is not already — or already under way.</summary>
    static Task<float[]?> Samples(string id)
    {
        lock (cacheLock)
        {
            // Linear scan is fine at six entries; a match is moved to the front so it is evicted
            // last.
            for (var node = decoded.First; node != null; node = node.Next)
                if (node.Value.Id == id)
                {
                    // A revisit is probably the next one: keep it warm.
                    decoded.Remove(node); decoded.AddFirst(node); return node.Value.Task;
                }
            // The task is stored before it finishes, so a second request for the same id while
            // decoding shares it instead of decoding twice.
            var task = Task.Run(() => Decode(id));
            decoded.AddFirst((id, task));
            while (decoded.Count > KeepDecoded) decoded.RemoveLast();
            return task;
        }
    }

    /// <summary>Start decoding the recordings of the given steps before they are needed.</summary>
    public static void Prefetch(IEnumerable<string> ids)
    {
        // Only ids with a real length are decoded, so prefetching a silent step costs nothing.
        // Prefetching more than KeepDecoded ids evicts the earliest ones before they are used.
        foreach (var id in ids)
            if (id != null && Seconds(id) > 0) Samples(id);
    }

    /// <summary>Decode one recording to the mono float form a <c>ClipSource</c> plays: a
    /// WAV is read as mono directly, an MP3 is decoded and reduced to mono by averaging
    /// the channels. Resampled to the canonical rate when the file was not made at it.</summary>
    static float[]? Decode(string id)
    {
        try
        {
            using var s = Embedded(id, out var rawExt);
            if (s == null) return null;
            float[] buf;
            int rate;
            if (IsWav(s))
            {
                (buf, rate) = Wav.ReadMono(s);
            }
            else
            {
                using var mp3 = new MpegFile(s);
                // Guards the frame size and the division below against a zero channel count.
                int ch = Math.Max(1, mp3.Channels);
                rate = mp3.SampleRate;
                var acc = new List<float>();
                var frame = new float[4096 * ch];
                int got;
                while ((got = mp3.ReadSamples(frame, 0, frame.Length)) > 0)
                {
                    // Only whole interleaved frames are averaged; a trailing partial frame in a
                    // read is dropped. For stereo, sample pairs (L,R) become (L+R)/2.
                    for (int i = 0; i + ch <= got; i += ch)
                    {
                        float sum = 0; for (int k = 0; k < ch; k++) sum += frame[i + k];
                        acc.Add(sum / ch);
                    }
                }
                buf = acc.ToArray();
            }
            // The final 16 is passed to the resampler as given.
            if (rate != Rate) buf = Resampler.Resample(buf, rate, Rate, 16);
            // A recording no longer than the placeholder length is treated as none.
            return buf.Length > Rate * PlaceholderSec ? buf : null;
        }
        catch (Exception e) { Log.Warn($"Narration {id}: {e.Message}"); return null; }
    }

    /// <summary>Play a step's narration from a world point and return the voice so the
    /// caller can track it — null when the step has no recording or the audio output is
    /// not running.</summary>
    public static ClipSource? Play(string id, Vec3 at)
    {
        // Checked before any voice is made so a missing or placeholder recording never starts an
        // empty source.
        if (Seconds(id) <= 0 || !AudioOut.Player.Running) return null; // nothing to play → leave the silence

        var src = new ClipSource(null!) { World = at, Gain = Gain, IsNarration = true };

        var task = Samples(id);
        // A cached decode is set at once, otherwise samples arrive later on a pool thread; a
        // failed decode sets null.
        if (task.IsCompletedSuccessfully) src.SetSamples(task.Result);
        else task.ContinueWith(t => src.SetSamples(
            t.IsCompletedSuccessfully ? t.Result : null));
        AudioOut.Play(src);
        return src;
    }

    /// <summary>Every step id that currently has a recording.</summary>
    public static IEnumerable<string> Recorded() => Lines.Select(l => l.Id).Where(id => Seconds(id) > 0);
}
