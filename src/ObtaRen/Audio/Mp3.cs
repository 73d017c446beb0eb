using System.IO;
using System.Runtime.InteropServices;

namespace ObtaRen.Audio;

/// <summary>
/// MP3 encoding through the native libmp3lame. CBR rather than LAME's own
/// VBR, with LAME's Xing frame written ahead of the audio.
/// </summary>
public static class Mp3
{
	/// <summary>
	/// Constant bitrate in kbps; every take and converted WAV is encoded at this rate.
	/// </summary>
	public const int Kbps = 256;
	const string Lib = "mp3lame";
	const int Chunk = 8192;

	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern nint lame_init();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_close(nint gfp);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_num_channels(nint gfp, int n);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_in_samplerate(nint gfp, int rate);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_out_samplerate(nint gfp, int rate);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_brate(nint gfp, int kbps);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_mode(nint gfp, int mode);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_quality(nint gfp, int q);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_VBR(nint gfp, int vbr);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_set_bWriteVbrTag(nint gfp, int on);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_init_params(nint gfp);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_encode_buffer_ieee_float(
		nint gfp, float[] l, float[] r, int n, byte[] mp3, int size);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int lame_encode_flush(nint gfp, byte[] mp3, int size);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern nuint lame_get_lametag_frame(
		nint gfp, byte[] buf, nuint size);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void id3tag_init(nint gfp);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void id3tag_v1_only(nint gfp);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void id3tag_set_title(nint gfp, byte[] title);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void id3tag_set_artist(nint gfp, byte[] artist);

	static bool? available;

	/// <summary>Whether the native encoder library loads.</summary>
	public static bool Available
	{
		get
		{
			// The probe result is cached, so a library that failed to load is not retried until
			// restart.
			if (available is { } known) return known;
			try
			{
				var ctx = lame_init();
				if (ctx != nint.Zero) lame_close(ctx);
				// The probe context is closed at once; it only proves lame_init can be called and
				// returns a handle.
				return (available = ctx != nint.Zero).Value;
			}
			catch (Exception) { return (available = false).Value; }
		}
	}

	/// <summary>
	/// Mono floats encoded as CBR MP3 with an ID3v1 tag that names the take.
	/// </summary>
	public static void WriteMono(string path, float[] samples, int rate,
		string? title = null) =>
		Write(path, 1, rate, title, (l, r, n, at) =>
		{
			// The last chunk may be short: at 10000 samples the second call copies 1808 and the
			// third returns 0, ending the encode.
			int take = Math.Min(n, samples.Length - at);
			Array.Copy(samples, at, l, 0, take);
			return take;
		});

	/// <summary>
	/// Encode a 16/24/32-bit PCM or 32-bit float WAV, streaming its samples
	/// into the encoder. More than two channels keep the first two.
	/// </summary>
	public static void FromWav(string wavPath, string mp3Path, string? title = null)
	{
		using var f = File.OpenRead(wavPath);
		var (format, channels, rate, bits, dataLen) = Wav.ReadLayout(f);
		bool isFloat = format == 3;
		int bytes = bits / 8;
		int frame = bytes * channels;
		// A trailing partial frame is dropped: 1001 bytes of 16-bit stereo gives 250 frames.
		long frames = dataLen / frame;
		int outCh = Math.Min(2, channels);
		// Holds one chunk of raw frames across all channels, even those beyond the first two that
		// are discarded.
		var raw = new byte[Chunk * frame];
		long readFrames = 0;
		Write(mp3Path, outCh, rate, title, (l, r, n, _) =>
		{
			int take = (int)Math.Min(n, frames - readFrames);
			if (take <= 0) return 0;
			int got = 0;
			// Stream reads may return fewer bytes than asked, so the loop keeps reading until the
			// chunk is full or the file ends.
			while (got < take * frame)
			{
				int step = f.Read(raw, got, take * frame - got);
				if (step <= 0) break;
				got += step;
			}
			// A short read at the end keeps only whole frames.
			int decoded = got / frame;
			for (int i = 0; i < decoded; i++)
			{
				int at = i * frame;
				l[i] = Wav.Sample(raw, at, bytes, isFloat);
				if (outCh == 2) r[i] = Wav.Sample(raw, at + bytes, bytes, isFloat);
			}
			readFrames += decoded;
			return decoded;
		});
	}

	/// <summary>fill returns how many frames it wrote into l (and r when stereo).</summary>
	static void Write(string path, int channels, int rate, string? title,
		Func<float[], float[], int, int, int> fill)
	{
		var gfp = lame_init();
		if (gfp == nint.Zero) throw new InvalidOperationException(
			"The MP3 encoder couldn't start.");
		try
		{
			lame_set_num_channels(gfp, channels);
			lame_set_in_samplerate(gfp, rate);
			// Any other input rate is encoded at 48 kHz.
			lame_set_out_samplerate(gfp, rate is 44100 or 48000 or 32000 ? rate : 48000);
			lame_set_VBR(gfp, 0);
			lame_set_brate(gfp, Kbps);
			// LAME mode 3 is mono and 1 is joint stereo.
			lame_set_mode(gfp, channels == 1 ? 3 : 1);   // mono : joint stereo
			lame_set_quality(gfp, 2);
			lame_set_bWriteVbrTag(gfp, 1);
			id3tag_init(gfp);
			id3tag_v1_only(gfp);
			id3tag_set_artist(gfp, Latin1("ElmeZo"));
			if (!string.IsNullOrWhiteSpace(title)) id3tag_set_title(gfp, Latin1(title));
			if (lame_init_params(gfp) < 0) throw new InvalidOperationException(
				"The MP3 encoder refused its settings.");

			var l = new float[Chunk];
			var r = new float[Chunk];
			// LAME's own bound for one chunk: 1.25 times the samples plus 7200, giving 17440 bytes
			// for 8192 samples.
			var mp3 = new byte[Chunk * 5 / 4 + 7200];   // LAME's own bound for one chunk
			using var f = File.Create(path);
			for (int at = 0; ; )
			{
				int n = fill(l, r, Chunk, at);
				if (n <= 0) break;
				at += n;
				// For mono, l is passed as both channels because LAME reads only the left one.
				int bytes = lame_encode_buffer_ieee_float(gfp, l,
					channels == 2 ? r : l, n, mp3, mp3.Length);
				if (bytes < 0) throw new InvalidOperationException(
					$"The MP3 encoder failed ({bytes}).");
				f.Write(mp3, 0, bytes);
			}
			// The flush uses the same buffer and writes out the encoder's remaining frames plus
			// the ID3v1 tag.
			int tail = lame_encode_flush(gfp, mp3, mp3.Length);
			if (tail > 0) f.Write(mp3, 0, tail);
			// LAME's own Xing frame ahead of the audio lets players read the
			// take's length instead of walking every frame to the end.
			var lt = lame_get_lametag_frame(gfp, mp3, (nuint)mp3.Length);
			if (lt > 0 && lt <= (nuint)mp3.Length)
			{
				// The first frame was reserved as a placeholder during encoding, so the finished
				// tag overwrites it in place.
				f.Position = 0;
				f.Write(mp3, 0, (int)lt);
			}
		}
		finally { lame_close(gfp); }
	}

	static byte[] Latin1(string s)
	{
		// ID3v1 fields hold 30 bytes, so longer text is cut; the extra zero byte ends the C
		// string.
		var b = new byte[Math.Min(30, s.Length) + 1];
		for (int i = 0; i < b.Length - 1; i++)
			b[i] = s[i] is >= (char)32 and < (char)256 ? (byte)s[i] : (byte)'?';
		return b;
	}
}
