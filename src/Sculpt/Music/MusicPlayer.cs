using Sculpt.Spatial;
using StereoKit;
using System;
using System.Threading;

namespace Sculpt.Music;

/// The music on its own isolated, high priority thread... 
/// ... splicing the track mixer's buffers into the spatial binaural decoder... 

public sealed class MusicPlayer
{
    public MusicMixer Mixer { get; } = new();

    /// The spatial renderer works at this quantum... 
    public const int Chunk = 256;

    Thread? thread;
    IStereoOut? direct;
    BinauralDecoder? decoder;
    volatile bool running;
    long written;    
    string? notice;
    bool noticeShown;   /// one notice on the first failure, then only the log has it

    /// True while an output is open
    public bool Spatial => direct != null;

    public string? OutputName => direct?.Name;

    /// Why there is no music
    public string? Error { get; private set; }
    public bool Running => running;
    public int Underruns { get; private set; }

    /// Start it off... 
    public void Start()
    {
        if (running) return;
        Stop();
        Error = null;
        string? fLog = null;

        decoder ??= BinauralDecoder.TryCreate(MusicMixer.Rate, Chunk, out fLog);
        if (decoder != null)
        direct = StereoOut.TryOpen(MusicMixer.Rate, out fLog);

        /// No music is not a reason to stop the whole app 
        if (decoder == null || direct == null)
        {
            Error = "No sound: " + fLog;
            if (!noticeShown)
                { notice = Error; noticeShown = true; }
            Log.Err("Audio output: " + fLog);
            return; 
        }

        Mixer.Decoder = decoder;

        // The heard position is counted from the mixer's own sample count, so a restart does not
        // jump the clock back to zero.
        Interlocked.Exchange(ref written, Mixer.SamplesOut);
        running = true;
        thread = new Thread(Run)
        { IsBackground = true, Name = "Audio output", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    /// A message for the caller to put up, once
    public string? TakeNotice()
    {
        string? n = notice;
        notice = null;
        return n;
    }

    public void Stop()
    {
        // A thread left over from a failed or finished run still gets joined and its output
        // closed.
        if (!running && thread == null) return;
        running = false;
        // The wait is capped at one second, so a stuck write cannot hang the caller; the output is
        // closed either way.
        thread?.Join(1000);
        thread = null;
        direct?.Dispose(); 
        direct = null;
    }

    public long Queued => direct?.Queued ?? 0;

    /// ... What the listener actually hears, right now... 
    public long HeardSample => Interlocked.Read(ref written) - Queued;

    public double HeardBeat => Mixer.BeatAt(HeardSample);

    void Run()
    {
        try
        {
            // One quantum per pass, matching the decoder's chunk size given at creation.
            int n = Chunk;
            var l = new float[n];
            var r = new float[n];
            var frames = new float[2 * n];
            var d = direct!;
            while (running)
            {
                Mixer.Render(l, r, n);    /// Every track, through the decoder... 

                /// ... out as one interleaved stereo quantum
                for (int i = 0; i < n; i++)
                {
                    frames[2 * i] = l[i];
                    frames[2 * i + 1] = r[i];
                }

                // A failed write ends the thread; Start has to be called again to bring sound
                // back.
                if (!d.Write(frames, n))
                {
                    Error = "The audio output stopped.";
                    running = false; 
                    break;
                } 

                // Updated only after the write, so HeardSample never counts samples the output has
                // not yet been given.
                Interlocked.Exchange(ref written, Mixer.SamplesOut);
                Underruns = d.Underruns;
            }
        }
        catch (Exception e)
        {
            Error = "Sound stopped: " + e.Message;
            Log.Err(e.ToString());
            running = false;
        }
    }
}
