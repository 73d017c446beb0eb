using System.IO;

namespace ObtaRen.Audio;

/// <summary>
/// WAV files: reading any PCM or float WAV as mono, and writing 24-bit PCM, mono with a sampler
/// chunk or multichannel.
/// </summary>
public static class Wav
{
	/// <summary>
	/// Walks a RIFF/WAVE from the stream's position to its data chunk, leaving the stream at the
	/// first sample. Only 16/24/32-bit PCM and 32-bit float pass.
	/// </summary>
	internal static (int format, int channels, int rate, int bits, long dataLen) ReadLayout(Stream f)
	{
		using var b = new BinaryReader(f, System.Text.Encoding.ASCII, leaveOpen: true);
		if (System.Text.Encoding.ASCII.GetString(b.ReadBytes(4)) != "RIFF")
			throw new InvalidDataException("Not a RIFF file.");
		// The RIFF size is skipped; chunk sizes and the file length bound the walk instead.
		b.ReadUInt32();
		if (System.Text.Encoding.ASCII.GetString(b.ReadBytes(4)) != "WAVE")
			throw new InvalidDataException("Not a WAVE file.");
		int format = 0, channels = 0, rate = 0, bits = 0;
		long dataStart = -1, dataLen = 0;
		while (f.Position + 8 <= f.Length)
		{
			var id = System.Text.Encoding.ASCII.GetString(b.ReadBytes(4));
			uint size = b.ReadUInt32();
			// RIFF chunks are word-aligned, so an odd size carries one pad byte.
			long next = f.Position + size + (size & 1);
			if (id == "fmt ")
			{
				format = b.ReadUInt16();
				channels = b.ReadUInt16();
				rate = (int)b.ReadUInt32();
				// Byte rate and block align are skipped; the frame size is rebuilt from bits and
				// channels.
				b.ReadUInt32();
				b.ReadUInt16();
				bits = b.ReadUInt16();
				// Only an extension of at least 40 bytes holds the sub-format GUID, whose first
				// two bytes give the real format code.
				if (format == 0xFFFE && size >= 40)
				{   // extensible: the real format is the first field of the guid
					b.ReadUInt16();
					b.ReadUInt16();   // valid bits
					b.ReadUInt32();   // channel mask
					format = b.ReadUInt16();
				}
			}
			else if (id == "data")
			{
				dataStart = f.Position;
				// A size of uint.MaxValue means unknown length, and any data chunk is clamped to
				// what the file actually holds.
				dataLen = Math.Min(size == uint.MaxValue ? long.MaxValue : size,
					f.Length - f.Position);
				break;
			}
			// A chunk that claims to run past the end of the file stops the walk rather than
			// seeking beyond it.
			if (next > f.Length) break;
			f.Position = next;
		}
		if (dataStart < 0 || channels <= 0 || rate <= 0)
			throw new InvalidDataException("No audio in the WAV.");
		bool isFloat = format == 3;
		bool isPcm = format == 1 && bits is 16 or 24 or 32;
		if (!isPcm && !(isFloat && bits == 32))
			throw new InvalidDataException($"Unsupported WAV ({format}, {bits}-bit).");
		return (format, channels, rate, bits, dataLen);
	}

	internal static float Sample(byte[] b, int o, int bytes, bool isFloat) => bytes switch
	{
		2 => BitConverter.ToInt16(b, o) / 32768f,
		3 => ((b[o] | b[o + 1] << 8 | b[o + 2] << 16) << 8 >> 8) / 8388608f,
		_ => isFloat ? BitConverter.ToSingle(b, o) : BitConverter.ToInt32(b, o) / 2147483648f,
	};

	/// <summary>A WAV file, mixed down to mono, with its own rate.</summary>
	public static (float[] samples, int rate) ReadMono(string path)
	{
		using var f = File.OpenRead(path);
		return ReadMono(f);
	}

	/// <summary>The WAV at the stream's position, mixed down to mono, with its own rate.</summary>
	public static (float[] samples, int rate) ReadMono(Stream s)
	{
		var (format, channels, rate, bits, dataLen) = ReadLayout(s);
		int bytes = bits / 8, frame = bytes * channels;
		var raw = new byte[dataLen / frame * frame];
		int got = s.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false);
		var mono = new float[got / frame];
		for (int i = 0; i < mono.Length; i++)
		{
			float sum = 0;
			for (int c = 0; c < channels; c++) sum += Sample(raw, i * frame + c * bytes, bytes, format == 3);
			mono[i] = sum / channels;
		}
		return (mono, rate);
	}

	/// <summary>
	/// A 24-bit mono WAV with a sampler chunk: its unity note is <paramref name="rootMidi"/>, tuned
	/// <paramref name="pitchOffsetSemitones"/> (0..1) above it, and the loop, when there is one, plays forwards.
	/// </summary>
	public static void WriteSampler24(string path, float[] samples, int rate, int rootMidi, (int Start, int End)? loop,
		double pitchOffsetSemitones)
	{
		using var w = new BinaryWriter(File.Create(path));
		int loops = loop is null ? 0 : 1, smpl = 36 + 24 * loops, data = samples.Length * 3;
		Header(w, 4 + (8 + 16) + (8 + data + (data & 1)) + (8 + smpl), 1, rate, data);
		foreach (float v in samples) Put24(w, v);
		if ((data & 1) == 1) w.Write((byte)0);
		w.Write("smpl"u8);
		w.Write(smpl);
		w.Write(0); w.Write(0);                                   // manufacturer, product
		w.Write((int)Math.Round(1e9 / rate));                     // sample period in ns
		w.Write(rootMidi);
		w.Write((uint)Math.Min(uint.MaxValue, Math.Round(Math.Clamp(pitchOffsetSemitones, 0, 1) * 4294967296.0)));
		w.Write(0); w.Write(0);                                   // SMPTE format and offset
		w.Write(loops);
		w.Write(0);                                               // sampler data
		if (loop is { } l)
		{
			w.Write(0); w.Write(0);                               // cue id, forward loop
			w.Write(l.Start); w.Write(l.End);
			w.Write(0); w.Write(0);                               // fraction, endless
		}
	}

	/// <summary>RIFF, WAVE, a plain PCM fmt chunk and the data chunk's header.</summary>
	private static void Header(BinaryWriter w, int riffSize, int channels, int rate, int dataBytes)
	{
		w.Write("RIFF"u8); w.Write(riffSize); w.Write("WAVE"u8);
		w.Write("fmt "u8); w.Write(16);
		w.Write((short)1); w.Write((short)channels); w.Write(rate);
		w.Write(rate * channels * 3); w.Write((short)(channels * 3)); w.Write((short)24);
		w.Write("data"u8); w.Write(dataBytes);
	}

	private static void Put24(BinaryWriter w, float v)
	{
		int i = (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8388607.0);
		w.Write((byte)i); w.Write((byte)(i >> 8)); w.Write((byte)(i >> 16));
	}

	/// <summary>A 24-bit PCM WAV of any channel count, written a block at a time; the sizes are set on Dispose.</summary>
	public sealed class MultiWriter24 : IDisposable
	{
		private readonly BinaryWriter w;
		private readonly int channels;
		private long frames;

		public MultiWriter24(string path, int rate, int channels)
		{
			this.channels = channels;
			w = new BinaryWriter(File.Create(path));
			Header(w, 0, channels, rate, 0);
		}

		/// <summary>The first frames of the first <c>channels</c> buffers, interleaved.</summary>
		public void Write(float[][] channelBuffers, int frames)
		{
			for (int i = 0; i < frames; i++)
				for (int c = 0; c < channels; c++) Put24(w, channelBuffers[c][i]);
			this.frames += frames;
		}

		public void Dispose()
		{
			long data = frames * channels * 3;
			if ((data & 1) == 1) w.Write((byte)0);
			w.Seek(4, SeekOrigin.Begin); w.Write((uint)(36 + data + (data & 1)));
			w.Seek(40, SeekOrigin.Begin); w.Write((uint)data);
			w.Dispose();
		}
	}
}
