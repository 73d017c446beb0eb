using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using StereoKit;
using Sculpt;
using Sculpt.Music;
using Sculpt.Room;
using Sculpt.Video;

namespace JalviLia;

/// <summary>
/// A song made into its own 360 movie: the sound exported as first-order ambisonics, and the
/// picture of the song's lines, mist and the coil logo as its scenes play, drawn onto an
/// equirectangular canvas, encoded and joined with the sound.
/// </summary>
public static class PcVideo {
	public static readonly Vector3 CreditColour = new(236 / 255f, 234 / 255f, 246 / 255f);

	public sealed record Result(string Path, double Seconds, int Frames, long Bytes);

	public const int Width = 3840;
	public const int Height = 1920;
	public const int Fps = 30;
	public const int Bitrate = 35_000_000;
	/// <summary>The logo at eight metres off, and how wide it looks from the camera.</summary>
	public const float LogoDistance = 8f, LogoWidthDeg = 25;
	/// <summary>The logo's elevation over the horizon.</summary>
	public const float LogoLiftDeg = 0;
	/// <summary>The caption's cap height and its gap from the logo, as shares of the logo's height.</summary>
	public const float CreditCap = 0.17f, CreditGap = 0.16f;
	public const string CreditLine = "created using";
	public const float CreditAlpha = 0.92f;
	/// <summary>Width of the logo's lines, wider than elsewhere because the logo is far away.</summary>
	public const float LogoLineScale = 2.2f;
	/// <summary>Brightness of the logo's lines.</summary>
	public const float LogoIntensity = 1.25f;
	public const float FloorY = -1.5f;

	public static Result Render(SongFile.SongData data, string path, SongExport.Options opt, string title,
								IVideoEncoder encoder, Action<double, string>? progress = null,
								CancellationToken cancel = default,
								int width = Width, int height = Height, int fps = Fps,
								int bitrate = Bitrate, double maxSeconds = double.PositiveInfinity) {
		string sound = path + ".sound.tmp.wav";
		string video = path + ".video.tmp.mp4";
		try {
			// The audio is rendered first because its length decides how many frames there will
			// be.
			SongExport.Render(data, sound, opt with { As = SongExport.Format.Ambisonic, FirstOrder = true },
				(f, what) => progress?.Invoke(0.15 * f, "Sound: " + what), cancel);
			var wav = Mov360.ReadWav(sound);
			double seconds = (double)wav.Frames / wav.Rate;
			// At least one frame is made, even for a song that is empty or has zero length.
			int frames = Math.Max(1, (int)Math.Ceiling(Math.Min(seconds, maxSeconds) * fps));
			// Own copy of the song.
			var song = SongFile.FromJson(SongFile.ToJson(data), "video");
			if (song.Click is { } click && !opt.IncludeClick) click.Mute = true;
			var session = new MusicSession(new MusicMixer(), null, "");
			session.LoadSong(song);
			progress?.Invoke(0.16, "Drawing the background");
			var background = StillPanorama.Render(width, height, Array.Empty<StillPanorama.Sphere>(),
				title, "LOOK AROUND: EACH SOUND IS WHERE IT WAS MIXED");
			var logo = new CoilLogo();
			Matrix placement = LogoPlacement(logo, out float halfH);
			float logoHeight = halfH * 2;
			CreditText.Draw(background, width, height, CreditLine, LogoDistance, LogoCentreY + halfH + CreditGap * logoHeight, CreditCap * logoHeight, CreditColour, CreditAlpha);
			var canvas = new PanoramaCanvas(width, height, background);
			// The canvas holds its own linear and NV12 copies, so this array can be let go.
			background = null!; // only what the canvas read from it
			// The lively look, whatever setting was last chosen.
			double now = 0, step = 1.0 / fps;
			var enhance = new Enhance { Now = () => now, Step = () => step };
			Enhance.Mode = Enhance.Level.Lively;
			// Notes as motes, for a viewer at the centre.
			var notes = new NoteMotes { Head = Vec3.Zero, FloorY = FloorY, ClearAlong = null, SizeScale = Tuning.Motes.MistSize, DistanceFade = false };
			var lines = new LineVis(768) {
				Now = () => now, Viewer = Vec3.Zero, Focus = Vec3.Zero, FloorY = FloorY, Motes = notes
			};
			lines.Lines.Viewer = Vec3.Zero;
			lines.Lines.FillBudget = LineVis.FillBudget;
			var places = new EmitterPlaces();
			var stages = new RoomStages();
			var planes = Array.Empty<RoomPlane>();
			var volumes = Array.Empty<RoomVolume>();
			lines.SurfaceOf = i => places.TryGet(i, now, out var s) ? s
				: EmitterSurface.Virtual(VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow), Vec3.Zero, FloorY);
			lines.ClearAlong = places.ClearAlong;
			var mist = new Mist(7);
			// Lines from LineVis take the default intensity of 1.
			var seg = new GpuLineCpu.SegmentSink((a, b, ca, cb, ha, hb, soft) => canvas.AddSegment(a, b, ca, cb, ha, hb, soft));
			double v = song.Bpm / 60.0;
			double songBeats = song.TotalBeats;
			session.PlaySong(0);
			places.Update(stages, planes, volumes, Vec3.Zero, true, FloorY, session.Song.Tracks.Count, i => VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow), 0, lines.Lines);
			// A beat just before zero is used so the lines are set up before the first frame is
			// drawn.
			lines.Update(session, -1e-6, true, i => VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow), enhance);
			encoder.Open(video, width, height, fps, bitrate);
			var frame = new byte[width * height * 3 / 2];
			var sw = Stopwatch.StartNew();
			for (int n = 0; n < frames; n++) {
				cancel.ThrowIfCancellationRequested();
				now = n * step;
				double beat = now * v;
				// Negative beats leave the current section as it is.
				if (beat >= 0) session.SelectSection(song.ChainAt(beat)); // the scene in force here
				places.Update(stages, planes, volumes, Vec3.Zero, true, FloorY, session.Song.Tracks.Count, i => VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow), now, lines.Lines);
				lines.Update(session, beat, beat < songBeats, i => VisualPlaces.EmitterSource(session.Song.Tracks[i].PlaceNow), enhance);
				lines.Trace(seg);

				mist.Draw(now, 1f, false);
				canvas.Add(mist.Soft);
				// The mist and logo buffers are cleared after every frame, so nothing builds up
				// from one frame to the next.
				mist.Soft.Discard();

				logo.Draw(placement, now, 1f, beat < songBeats ? beat : double.NaN, song.BeatsPerBar, submit: false);
				canvas.Add(logo.Soft, LogoIntensity, LogoLineScale);
				logo.Soft.Discard();

				canvas.Render(frame);
				encoder.Write(frame);
				if (n % 15 == 0) {
					// No time estimate is given during the first second of frames, since early
					// timings are not yet steady.
					double eta = n > fps ? sw.Elapsed.TotalSeconds / n * (frames - n) : double.NaN;
					progress?.Invoke(0.17 + 0.73 * n / frames,
									 $"Frame {n + 1} of {frames}"
									   + (double.IsNaN(eta) ? "" : ", about " + Minutes(eta) + " to go"));
				}
			}
			progress?.Invoke(0.9, "Finishing the video");
			encoder.Finish();
			// Cancelling once encoding is done still skips writing the file. The catch block then
			// deletes the output.
			cancel.ThrowIfCancellationRequested();
			var frames360 = EncodedVideo.ReadMp4(video);
			Mov360.WriteEncodedMp4(path, frames360, wav,
				f => progress?.Invoke(0.9 + 0.1 * f, "Writing the 360 video"), cancel);
			progress?.Invoke(1, "Done");
			return new Result(path, seconds, frames, new FileInfo(path).Length);
		} catch {
			// A failure takes away any partial output. The temporary sound and video files are
			// always removed.
			try { File.Delete(path); } catch { }
			throw;
		} finally {
			try { File.Delete(sound); } catch { }
			try { File.Delete(video); } catch { }
		}
	}

	/// <summary>
	/// Height of the logo's centre above the camera, from its distance and its elevation.
	/// </summary>
	public static float LogoCentreY => LogoDistance * MathF.Tan(LogoLiftDeg * MathF.PI / 180);

	/// <summary>
	/// Where the logo sits in the world: its softened bounds centred, scaled to look
	/// LogoWidthDeg wide, and set out in front of the camera at LogoDistance.
	/// </summary>
	public static Matrix LogoPlacement(CoilLogo logo, out float halfHeight) {
		var (min, max) = logo.Extent(withRings: true); // everything drawn, rings included, is what gets seen
		// The width of 16·tan(half angle) is set so that the logo spans LogoWidthDeg. The 16 is
		// double LogoDistance only while that stays at 8.
		float scale = 16 * MathF.Tan(LogoWidthDeg / 2 * MathF.PI / 180) / Math.Max(0.001f, max.x - min.x);
		halfHeight = (max.y - min.y) * scale / 2; // what CreditText.Draw takes for half a height
		// The logo is centred on its own bounds, then scaled, and only then moved out in front, so
		// the scale does not change its distance.
		return Matrix.T(-(min.x + max.x) / 2, -(min.y + max.y) / 2, 0)
			 * Matrix.S(scale)
			 * Matrix.T(0, LogoCentreY, -LogoDistance);
	}

	/// <summary>
	/// Anything under 90 seconds is shown in seconds. At 90 seconds and above it is shown in
	/// rounded minutes, so 150 seconds reads as "3 min".
	/// </summary>
	public static string Minutes(double sec) => sec < 90 ? $"{sec:0} s" : $"{sec / 60:0} min";
}
