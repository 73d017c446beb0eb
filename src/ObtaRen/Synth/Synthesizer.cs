/*
 * Renders a whole sound to a mono float buffer ready for playback. Render streams the synth in
 * 4096-sample blocks for the sound's duration or its last hit's end, whichever is later, plus a 2
 * s reverb tail; Finish then trims, fades, normalises and maps the loop into the trimmed buffer.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ObtaRen.Model;

namespace ObtaRen.Synth;

/// <summary>
/// Render output; TrimStartSec is where the returned buffer began in the raw render, in seconds.
/// </summary>
public sealed class RenderResult
{
    public required float[] Samples { get; init; }
    public required int SampleRate { get; init; }
    public double TrimStartSec { get; init; }
    /// <summary>Sample indices into the returned (post-trim) buffer.</summary>
    public (int Start, int End)? LoopSamples { get; init; }
    public double DurationSec => Samples.Length / (double)SampleRate;
}

/// <summary>
/// Turns a Sound into exactly what you will hear: a mono sample buffer plus loop points.
/// </summary>
public static class SynthEngine
{
    public const double ReverbTailSec = 2.0;

    public static RenderResult Render(Sound sound, int sampleRate = 48000)
    {
        int n = (int)((Math.Max(sound.DurationSec, sound.Hits.Select(h => h.EndSec).DefaultIfEmpty(0).Max())
                       + ReverbTailSec) * sampleRate);
        var raw = new double[n];
        var engine = new SynthStream(sampleRate);
        engine.SetSound(sound);
        var block = new double[4096];
        for (int i = 0; i < n; i += 4096)
        {
            int count = Math.Min(4096, n - i);
            engine.Render(block, count);
            Array.Copy(block, 0, raw, i, count);
        }
        return Finish(raw, sound, sampleRate);
    }

    /// <summary>Trims silence (or the sound's own trim points), applies fades, normalises to -1 dB and maps the loop.</summary>
    private static RenderResult Finish(double[] x, Sound sound, int sampleRate)
    {
        double rate = sampleRate;
        // A silent render, peak below 1e-12, returns one zero sample and no loop.
        double peak = x.Length == 0 ? 0 : x.Max(v => Math.Abs(v));
        if (peak < 1e-12)
            return new RenderResult { Samples = new float[1], SampleRate = sampleRate };

        // Threshold is 60 dB below peak; without explicit trims the start backs off 1 ms before
        // the first sample above it and the end stops just after the last.
        double threshold = peak * Math.Pow(10, -3.0);
        int start = sound.TrimStartSec is double trimStart
            ? Math.Clamp((int)(trimStart * rate), 0, x.Length - 1)
            : Math.Max(0, Array.FindIndex(x, v => Math.Abs(v) > threshold) - (int)(0.001 * rate));
        int end = sound.TrimEndSec is double trimEnd
            ? Math.Clamp((int)(trimEnd * rate), start + 1, x.Length)
            : Math.Max(start + 1, Array.FindLastIndex(x, v => Math.Abs(v) > threshold) + 1);

        var samples = new float[end - start];
        int fadeIn = (int)(sound.FadeInSec * rate);
        int fadeOut = (int)(sound.FadeOutSec * rate);
        // 10^-0.05 ≈ 0.891 puts the peak at -1 dB; the peak is taken from the untrimmed render, so
        // trims that cut it leave the result quieter.
        double gain = Math.Pow(10, -0.05) / peak;
        for (int i = 0; i < samples.Length; i++)
        {
            double g = gain;
            // Raised-cosine fades multiply; a 10 ms fade-in at 48 kHz spans 480 samples and halves
            // gain at sample 240.
            if (i < fadeIn) g *= 0.5 - 0.5 * Math.Cos(Math.PI * i / fadeIn);
            int fromEnd = samples.Length - 1 - i;
            if (fromEnd < fadeOut) g *= 0.5 - 0.5 * Math.Cos(Math.PI * fromEnd / fadeOut);
            samples[i] = (float)(x[start + i] * g);
        }

        (int, int)? loop = null;
        if (sound.Loop is { } region)
        {
            // Loop points shift by the trim and are clamped so start is at most two from the end
            // and end falls after start inside the buffer.
            int loopStart = Math.Clamp((int)(region.StartSec * rate) - start, 0, samples.Length - 2);
            int loopEnd = Math.Clamp((int)(region.EndSec * rate) - start, loopStart + 1, samples.Length - 1);
            loop = (loopStart, loopEnd);
        }

        return new RenderResult
        {
            Samples = samples,
            SampleRate = sampleRate,
            TrimStartSec = start / rate,
            LoopSamples = loop
        };
    }
}
