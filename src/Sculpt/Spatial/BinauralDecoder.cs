/*
 * Decodes an ambisonic bed to two ears through Steam Audio, loaded as the native phonon library
 * through direct P/Invoke declarations. TryCreate is the only way to build a decoder: it turns a
 * missing or mismatched library, or any setup failure, into an error message and a null result.
 * The constructor creates a context, a default HRTF and an ambisonics decode effect for one fixed
 * rate and frame size, plus unmanaged input and output buffers. Decode copies one frame of each
 * bed channel in, applies the effect for the given head orientation and copies left and right out.
 * Dispose releases effect, HRTF and context in the reverse of their creation order.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Sculpt.Spatial;

/// <summary>
/// Turns a third-order ambisonic bed (16 channels) into binaural stereo through
/// Steam Audio's default HRTF, rotated by the listener's head.
/// </summary>
public sealed class BinauralDecoder : IDisposable
{
    /// <summary>
    /// Samples per decode; every array passed to Decode must hold at least this many.
    /// </summary>
    public readonly int Frame;
    private nint context;
    private nint hrtf;
    private nint effect;
    private readonly Phonon.Buffer input;
    private readonly Phonon.Buffer output;

    private BinauralDecoder(int rate, int frame)
    {
        Frame = frame;
        context = Phonon.CreateContext();
        // Rate and frame size are fixed here, and the HRTF and the effect are both built for them.
        var audio = new Phonon.AudioSettings { samplingRate = rate, frameSize = frame };
        // Default HRTF at unit volume, with no normalization.
        var hrtfSettings = new Phonon.HrtfSettings
        {
            type = Phonon.HrtfDefault, volume = 1f, normType = Phonon.HrtfNormNone,
        };
        int r = Phonon.iplHRTFCreate(context, ref audio, ref hrtfSettings, out hrtf);
        if (r != Phonon.StatusSuccess)
            throw new InvalidOperationException($"Steam Audio: no HRTF (error {r}).");

        // The effect decodes to a stereo layout through this HRTF, up to Ambisonics.Order.
        var decode = new Phonon.DecodeSettings
        {
            speakerLayout = new Phonon.SpeakerLayout { type = Phonon.SpeakerStereo },
            hrtf = hrtf,
            maxOrder = Ambisonics.Order,
        };
        r = Phonon.iplAmbisonicsDecodeEffectCreate(context, ref audio, ref decode, out effect);
        if (r != Phonon.StatusSuccess)
            throw new InvalidOperationException($"Steam Audio: no ambisonics decoder (error {r}).");

        // Input holds one channel per ambisonic component; output holds left and right.
        input = new Phonon.Buffer(Ambisonics.Channels, frame);
        output = new Phonon.Buffer(2, frame);
    }

    public static BinauralDecoder? TryCreate(int rate, int frame, out string? error)
    {
        try
        {
            error = null;
            return new BinauralDecoder(rate, frame);
        }
        catch (DllNotFoundException)
        {
            // The native library could not be loaded at all.
            error = "Spatial audio isn't available here (Steam Audio's library is missing).";
        }
        catch (EntryPointNotFoundException)
        {
            // The library loaded but lacks an export declared in Phonon.
            error = "Spatial audio isn't available here (wrong Steam Audio library).";
        }
        catch (Exception ex)
        {
            // Any other failure, including the status errors the constructor throws, keeps its
            // message.
            error = "Spatial audio could not start: " + ex.Message;
        }
        return null;
    }

    /// <summary>Decodes one frame of the 16-channel bed for a head turned by <paramref name="head"/>.</summary>
    public void Decode(float[][] bed, Quaternion head, float[] left, float[] right)
    {
        // Copies Frame samples from each of the first Ambisonics.Channels bed arrays.
        for (int ch = 0; ch < Ambisonics.Channels; ch++) input.Write(ch, bed[ch]);

        // binaural 1 turns on HRTF rendering; the listener's axes are the head quaternion applied
        // to +X for right, +Y for up and -Z for ahead, and origin stays zero.
        var p = new Phonon.DecodeParams
        {
            order = Ambisonics.Order,
            hrtf = hrtf,
            binaural = 1,
            orientation = new Phonon.CoordinateSpace3
            {
                right = Vector3.Transform(Vector3.UnitX, head),
                up = Vector3.Transform(Vector3.UnitY, head),
                ahead = Vector3.Transform(-Vector3.UnitZ, head),
            },
        };
        // Both buffers are passed by their descriptors, whose data field points at the table of
        // channel pointers.
        Phonon.iplAmbisonicsDecodeEffectApply(effect, ref p, ref input.Desc, ref output.Desc);
        output.Read(0, left);
        output.Read(1, right);
    }

    /// <summary>
    /// Clears the effect's internal state without releasing anything.
    /// </summary>
    public void Reset() => Phonon.iplAmbisonicsDecodeEffectReset(effect);

    public void Dispose()
    {
        // context 0 marks a decoder already disposed, so a second call does nothing.
        if (context == 0) return;
        Phonon.iplAmbisonicsDecodeEffectRelease(ref effect);
        Phonon.iplHRTFRelease(ref hrtf);
        Phonon.iplContextRelease(ref context);
        input.Dispose();
        output.Dispose();
        context = 0;
    }
}

/// <summary>The part of Steam Audio's C API the decoder needs, declared directly.</summary>
internal static class Phonon
{
    private const string Lib = "phonon";

    /// <summary>
    /// Passed to iplContextCreate as the API version the structs below are laid out for.
    /// </summary>
    public const uint Version = 0x040801u;
    public const int StatusSuccess = 0;
    public const int SimdSse2 = 0;
    public const int SimdAvx2 = 3;
    public const int SpeakerStereo = 1;
    public const int HrtfDefault = 0;
    public const int HrtfNormNone = 0;

    [DllImport(Lib)] public static extern int iplContextCreate(ref ContextSettings settings, out nint context);
    [DllImport(Lib)] public static extern void iplContextRelease(ref nint context);
    [DllImport(Lib)] public static extern int iplHRTFCreate(nint context, ref AudioSettings audio, ref HrtfSettings hrtf, out nint result);
    [DllImport(Lib)] public static extern void iplHRTFRelease(ref nint hrtf);
    [DllImport(Lib)] public static extern int iplAmbisonicsDecodeEffectCreate(nint context, ref AudioSettings audio, ref DecodeSettings settings, out nint effect);
    [DllImport(Lib)] public static extern void iplAmbisonicsDecodeEffectRelease(ref nint effect);
    [DllImport(Lib)] public static extern void iplAmbisonicsDecodeEffectReset(nint effect);
    [DllImport(Lib)] public static extern int iplAmbisonicsDecodeEffectApply(nint effect, ref DecodeParams p, ref AudioBuffer input, ref AudioBuffer output);
    [DllImport(Lib)] public static extern int iplAmbisonicsEncodeEffectCreate(nint context, ref AudioSettings audio, ref EncodeSettings settings, out nint effect);
    [DllImport(Lib)] public static extern void iplAmbisonicsEncodeEffectRelease(ref nint effect);
    [DllImport(Lib)] public static extern int iplAmbisonicsEncodeEffectApply(nint effect, ref EncodeParams p, ref AudioBuffer input, ref AudioBuffer output);

    public static nint CreateContext()
    {
        // x64 processes ask for the AVX2 level, every other architecture for SSE2.
        var settings = new ContextSettings
        {
            version = Version,
            simdLevel = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? SimdAvx2 : SimdSse2,
        };
        int r = iplContextCreate(ref settings, out nint context);
        if (r != StatusSuccess) throw new InvalidOperationException($"Steam Audio could not start (error {r}).");
        return context;
    }

    /// <summary>Deinterleaved channels in unmanaged memory, with the pointer table the API reads.</summary>
    public sealed class Buffer : IDisposable
    {
        public readonly int Channels;
        public readonly int Samples;
        private readonly nint[] chans;
        private nint table;
        public AudioBuffer Desc;

        public Buffer(int channels, int samples)
        {
            Channels = channels;
            Samples = samples;
            chans = new nint[channels];
            for (int i = 0; i < channels; i++) chans[i] = Marshal.AllocHGlobal(samples * 4);
            // The table holds one native pointer per channel, and Desc.data points at it, giving
            // the API an array of channel pointers.
            table = Marshal.AllocHGlobal(channels * IntPtr.Size);
            Marshal.Copy(chans, 0, table, channels);
            Desc = new AudioBuffer { numChannels = channels, numSamples = samples, data = table };
        }

        /// <summary>
        /// Copies exactly Samples floats, so from must hold at least that many; Read has the same
        /// rule for to.
        /// </summary>
        public void Write(int channel, float[] from) => Marshal.Copy(from, 0, chans[channel], Samples);

        public void Read(int channel, float[] to) => Marshal.Copy(chans[channel], to, 0, Samples);

        public void Dispose()
        {
            // table 0 marks a buffer already freed.
            if (table == 0) return;
            foreach (var c in chans) Marshal.FreeHGlobal(c);
            Marshal.FreeHGlobal(table);
            table = 0;
        }
    }

    /// <summary>
    /// These structs go to native code by reference, so field order and types must match the C
    /// declarations exactly.
    /// </summary>
    public struct AudioBuffer
    {
        public int numChannels;
        public int numSamples;
        public nint data;
    }

    public struct AudioSettings
    {
        public int samplingRate;
        public int frameSize;
    }

    public struct ContextSettings
    {
        public uint version;
        /// <summary>
        /// Zero callbacks leave logging and allocation to the library's own defaults.
        /// </summary>
        public nint logCallback;
        public nint allocateCallback;
        public nint freeCallback;
        public int simdLevel;
        public int flags;
    }

    public struct CoordinateSpace3
    {
        public Vector3 right;
        public Vector3 up;
        public Vector3 ahead;
        public Vector3 origin;
    }

    public struct DecodeParams
    {
        public int order;
        public nint hrtf;
        public CoordinateSpace3 orientation;
        public int binaural;
    }

    public struct DecodeSettings
    {
        public SpeakerLayout speakerLayout;
        public nint hrtf;
        public int maxOrder;
    }

    public struct EncodeParams
    {
        public Vector3 direction;
        public int order;
    }

    public struct EncodeSettings
    {
        public int maxOrder;
    }

    public struct HrtfSettings
    {
        public int type;
        public nint sofaFileName;
        public nint sofaData;
        public int sofaDataSize;
        public float volume;
        public int normType;
    }

    public struct SpeakerLayout
    {
        public int type;
        public int numSpeakers;
        public nint speakers;
    }
}
