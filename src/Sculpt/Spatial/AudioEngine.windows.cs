/*
 * Plays interleaved float stereo through waveOut using six fixed buffers taken in turn. Write
 * gathers incoming frames in a staging array and, each time one block is full, waits for the next
 * buffer's header to carry the done flag, copies the block into that buffer's unmanaged memory and
 * submits it. No callback is registered; completion is found by polling the flags field of each
 * header. Headers and data blocks are allocated and prepared once in the constructor and freed
 * only in Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sculpt.Spatial
{
    /// <summary>
    /// Stereo output for Windows: the waveOut interface that winmm.dll has exported since
    /// Windows 3.1, declared directly. Headers and buffers stay alive until the OS reports
    /// them done, which is the one rule the API has.
    /// </summary>
    internal sealed class WaveOut : IStereoOut
    {
        public string Name => "waveOut";

        /// <summary>
        /// Pack 2 keeps the struct at the 18 bytes of WAVEFORMATEX instead of padding it to 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out nint hwo, uint device,
            ref WaveFormatEx fmt, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(nint hwo, nint hdr, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(nint hwo, nint hdr, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(nint hwo, nint hdr, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutReset(nint hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutClose(nint hwo);

        private const int HdrSize = 48;     // sizeof(WAVEHDR) on 64-bit Windows
        /// <summary>
        /// Offset of the flags field in the 64-bit header; the data pointer sits at 0 and the
        /// buffer length at 8.
        /// </summary>
        private const int FlagsOffset = 24;
        private const int Done = 0x00000001;
        private const int Count = 6;

        private readonly int framesPer;
        private readonly nint[] hdrs = new nint[Count];
        private readonly nint[] data = new nint[Count];
        private readonly bool[] inFlight = new bool[Count];
        private nint hwo;
        private int next, fill, underruns;
        private readonly float[] stage;

        public WaveOut(int rate)
        {
            // Each block holds half the shared buffer time, rounded down to a multiple of 256
            // frames and at least 256: at 48 kHz, 720 frames become 512.
            framesPer = Math.Max(256, (int)(StereoOut.BufferSec * rate / 2) / 256 * 256);
            stage = new float[framesPer * 2];

            // Format tag 3 is IEEE float, and 32-bit stereo makes each frame 8 bytes.
            var fmt = new WaveFormatEx
            {
                wFormatTag = 3, nChannels = 2,
                nSamplesPerSec = (uint)rate,
                nAvgBytesPerSec = (uint)rate * 2 * 32 / 8, nBlockAlign = 2 * 32 / 8,
                wBitsPerSample = 32,
            };
            // 0xFFFFFFFF selects WAVE_MAPPER, the default device; callback and flags 0 ask for no
            // notifications.
            int r = waveOutOpen(out hwo, 0xFFFFFFFF, ref fmt, 0, 0, 0);
            if (r != 0) throw new InvalidOperationException($"waveOutOpen failed ({r}).");

            for (int i = 0; i < Count; i++)
            {
                data[i] = Marshal.AllocHGlobal(framesPer * 2 * 4);
                hdrs[i] = Marshal.AllocHGlobal(HdrSize);
                // The header is zeroed first so every field except data and length starts empty
                // before it is prepared.
                for (int b = 0; b < HdrSize; b++) Marshal.WriteByte(hdrs[i], b, 0);
                Marshal.WriteIntPtr(hdrs[i], 0, data[i]);
                Marshal.WriteInt32(hdrs[i], 8, framesPer * 2 * 4);
                waveOutPrepareHeader(hwo, hdrs[i], HdrSize);
            }
        }

        private bool IsDone(int i) => (Marshal.ReadInt32(hdrs[i], FlagsOffset) & Done) != 0;

        public bool Write(float[] interleaved, int frames)
        {
            int offset = 0;
            while (offset < frames)
            {
                // Tops up the staging block; a partial block stays in stage until later calls
                // complete it.
                int n = Math.Min(frames - offset, framesPer - fill);
                Array.Copy(interleaved, offset * 2, stage, fill * 2, n * 2);
                fill += n; offset += n;
                if (fill < framesPer) break;

                var sw = Stopwatch.StartNew();
                // Waits up to 500 ms for the buffer in this slot, submitted six blocks ago, to
                // come back.
                while (inFlight[next] && !IsDone(next))
                {
                    if (sw.ElapsedMilliseconds > 500) return false;   // a stuck driver
                    Thread.Sleep(1);
                }
                // If every submitted buffer has finished, the device ran dry before this block
                // arrived, which counts as one underrun.
                if (inFlight[next] && AllDone()) underruns++;

                Marshal.Copy(stage, 0, data[next], framesPer * 2);
                int f = Marshal.ReadInt32(hdrs[next], FlagsOffset);
                // Clears the done flag so IsDone reports this submission and not the one before.
                Marshal.WriteInt32(hdrs[next], FlagsOffset, f & ~Done);
                waveOutWrite(hwo, hdrs[next], HdrSize);
                inFlight[next] = true;
                next = (next + 1) % Count;
                fill = 0;
            }
            return true;
        }

        private bool AllDone()
        {
            for (int i = 0; i < Count; i++) if (inFlight[i] && !IsDone(i)) return false;
            return true;
        }

        /// <summary>Frames sitting in memory the device has not played yet.</summary>
        public long Queued
        {
            get
            {
                long frames = fill;
                // Each unfinished buffer counts as a full block, on top of the frames waiting in
                // stage.
                for (int i = 0; i < Count; i++) if (inFlight[i] && !IsDone(i)) frames += framesPer;
                return frames;
            }
        }

        public int Underruns => underruns;

        public void Dispose()
        {
            if (hwo == 0) return;
            // waveOutReset hands back pending buffers so they can be unprepared before their
            // memory is freed; the device is closed last.
            waveOutReset(hwo);
            for (int i = 0; i < Count; i++)
            {
                waveOutUnprepareHeader(hwo, hdrs[i], HdrSize);
                Marshal.FreeHGlobal(hdrs[i]);
                Marshal.FreeHGlobal(data[i]);
            }
            waveOutClose(hwo);
            hwo = 0;
        }
    }
}
