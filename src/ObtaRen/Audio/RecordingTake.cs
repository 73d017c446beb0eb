using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObtaRen.Audio;

/// <summary>
/// One take while it is being recorded: mono samples at the session rate,
/// a countdown of room tone first, then the sound.
/// </summary>
public sealed class RecordingTake(int rate, double maxSec, double countdownSec = RecordingTake.DefaultCountdownSec, double quietFromSec = 0)
{
	public const double DefaultCountdownSec = 3;

	/// <summary>
	/// The room's profile is taken from the countdown, past its first
	/// ProfileSkipSec and short of its last ProfileGuardSec.
	/// </summary>
	public const double ProfileSkipSec = 0.3;
	public const double ProfileGuardSec = 0.2;
	public double CountdownSec { get; } = Math.Max(1, countdownSec);

	/// <summary>Where in the countdown the room is known to be quiet; the profile starts no earlier.</summary>
	public double QuietFromSec { get; } = Math.Clamp(quietFromSec, 0, (Math.Max(1, countdownSec)) - 0.5);
	public int Rate { get; } = rate;
	public double MaxSec { get; } = maxSec;
	readonly List<float> _samples = [];

	/// <summary>Appends samples up to the countdown plus the take's maximum length.</summary>
	public void Add(ReadOnlySpan<float> x)
	{
		int room = CountdownSamples + (int)(MaxSec * Rate);
		// Samples past the countdown plus MaxSec are silently dropped.
		int take = Math.Min(room - _samples.Count, x.Length);
		for (int i = 0; i < take; i++)
		{
			_samples.Add(x[i]);
			// Only samples after the countdown feed voice detection.
			if (_samples.Count > CountdownSamples) Listen(x[i]);
		}
	}

	/// <summary>Seconds of voice heard after the countdown.</summary>
	public double VoicedSec { get; private set; }
	public double QuietFor => VoicedSec < MinVoiceSec ? 0 : TakeSec - LastVoiceSec;

	public const double VoiceOverRoom = 4;     // times the room's level…
	public const double VoiceFloor = 0.0032;   // …but never below about -50 dBFS
	public const double MinVoiceSec = 0.3;
	/// <summary>
	/// Blocks last 20 ms, which is 960 samples at 48 kHz.
	/// </summary>
	readonly int _block = Math.Max(1, rate / 50);
	int _blockFill;
	double _blockSum, _roomRms = -1;

	/// <summary>Take time of the last block heard as voice; -1 before any.</summary>
	public double LastVoiceSec { get; private set; } = -1;

	void Listen(float v)
	{
		_blockSum += v * v;
		if (++_blockFill < _block) return;
		// The room is measured once, across the quiet preroll, and each block
		// has to clearly clear it.
		if (_roomRms < 0) _roomRms = RoomRms();
		double rms = Math.Sqrt(_blockSum / _block);
		_blockSum = 0;
		_blockFill = 0;
		// The threshold is the larger of four times the room level and 0.0032.
		if (rms <= Math.Max(_roomRms * VoiceOverRoom, VoiceFloor)) return;
		VoicedSec += (double)_block / Rate;
		LastVoiceSec = TakeSec;
	}

	double RoomRms()
	{
		(int from, int to) = ProfileRange();
		if (to <= from) return 0;   // no preroll to measure: only the floor counts
		double sum = 0;
		for (int i = from; i < to; i++) sum += (double)_samples[i] * _samples[i];
		return Math.Sqrt(sum / (to - from));
	}

	(int from, int to) ProfileRange()
	{
		int from = (int)(Math.Max(ProfileSkipSec, QuietFromSec) * Rate);
		int to = (int)((CountdownSec - ProfileGuardSec) * Rate);
		// from is clamped to to, so a short countdown yields an empty range instead of a reversed
		// one.
		return (Math.Min(from, to), to);   // an empty profile when the preroll is too short
	}
	int CountdownSamples => (int)(CountdownSec * Rate);
	public double ReceivedSec => (double)_samples.Count / Rate;
	public bool CountingDown => _samples.Count < CountdownSamples;
	public int SecondsLeft => Math.Max(1, (int)Math.Ceiling(CountdownSec - ReceivedSec));
	public double TakeSec => Math.Max(0, ReceivedSec - CountdownSec);
	public bool Full => TakeSec >= MaxSec;

	/// <summary>
	/// keepSec: the speaker stopped early—the take is the countdown plus the
	/// first keepSec of speech, the rest dropped. Null keeps whatever arrived.
	/// </summary>
	public (float[] samples, double? noiseDb, float peak) Finish(double? keepSec = null)
	{
		var raw = CollectionsMarshal.AsSpan(_samples);
		if (keepSec is { } keep)
			raw = raw[..Math.Min(raw.Length, CountdownSamples + (int)(Math.Max(0, keep) * Rate))];
		// A take with nothing after the countdown returns empty with no noise level.
		if (raw.Length <= CountdownSamples) return ([], null, 0);
		// The room's profile comes from the countdown's preroll.
		(int from, int to) = ProfileRange();
		// Fewer than four FFT frames in the range yields a null profile, and the take is then
		// returned uncleaned.
		var profile = NoiseReducer.Profile(raw[from..to]);
		float peak = 0;
		foreach (float v in raw[CountdownSamples..]) peak = Math.Max(peak, Math.Abs(v));
		// The cleaning runs from the profile's start, so the reducer settles
		// on the room before the take begins.
		return profile is null
			? (raw[CountdownSamples..].ToArray(), null, peak)
			: (NoiseReducer.Clean(raw[from..], profile)[(CountdownSamples - from)..],
				NoiseReducer.LevelDb(profile), peak);
	}
}
