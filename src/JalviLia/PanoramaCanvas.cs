using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using StereoKit;
using Sculpt;

namespace JalviLia;

/// <summary>
/// A frame twice as wide as it is tall, every pixel a direction, written out as an
/// equirectangular NV12 frame for the video encoder. Lines are rasterised rather than drawn:
/// each piece of every line is an antialiased ribbon, cut at each end on the half-angle with its
/// neighbour so the pieces meet without a gap or an overlap.
///
/// Pieces are sorted into rows of sixteen-pixel tiles. At render every row is rasterised on its
/// own, and only the tiles that were drawn into are converted again.
/// </summary>
public sealed class PanoramaCanvas {
	/// <summary>
	/// Both sides must be whole multiples of this, so no tile ever crosses the frame's edge and
	/// each tile's chroma is exactly eight by eight samples.
	/// </summary>
	public const int Tile = 16; // the video encoder's own block size

	public readonly int Width, Height;
	readonly int tilesX, tilesY;
	/// <summary>
	/// Three floats per pixel. It holds what the lines add, on top of baseLinear, and ComposeRow
	/// sets it back to zero as it reads it.
	/// </summary>
	readonly float[] acc;         // this frame's mark, RGB, linear light, 0..1
	/// <summary>
	/// One flag per tile, set by Raster and cleared by ComposeRow. Any tile left unflagged keeps
	/// the background copied in from baseNv12.
	/// </summary>
	readonly bool[] dirty;
	readonly List<Piece>[] rows;  // pieces that reach each row of tiles
	readonly float[] baseLinear;  // the empty sky
	readonly byte[] baseNv12;     // it, already in the output's own format

	/// <summary>
	/// The background is read as packed 8-bit sRGB, width * height * 3 bytes. Either side not a
	/// multiple of Tile throws.
	/// </summary>
	public PanoramaCanvas(int width, int height, byte[] background) {
		if (width % Tile != 0 || height % Tile != 0) throw new ArgumentException(
			$"The frame must be a multiple of {Tile} pixels each way.");
		Width = width; Height = height; tilesX = width / Tile; tilesY = height / Tile;
		acc = new float[width * height * 3];
		dirty = new bool[tilesX * tilesY];
		rows = Enumerable.Range(0, tilesY).Select(_ => new List<Piece>()).ToArray();
		// The background in linear light, for the lines to be added onto.
		baseLinear = new float[width * height * 3];
		// 256 entries, one for every byte value, so decoding a frame's worth of pixels is only
		// lookups.
		var dec = Enumerable.Range(0, 256).Select(i => SrgbToLinear(i / 255f)).ToArray();
		for (int i = 0; i < baseLinear.Length; i++) baseLinear[i] = dec[background[i]];
		baseNv12 = new byte[width * height * 3 / 2];
		ConvertTiles(background, baseNv12, all: true);
	}

	// Angles, not chords.
	const double MaxPieceRad = 0.5 * Math.PI / 180;
	const float NearClip = 0.15f;
	readonly List<Piece> chain = new();
	Vec3 chainStart, chainEnd;

	/// <summary>Pieces handed to the rows since the last render.</summary>
	public int Pieces { get; private set; }

	public void Add(Sculpt.SoftLines soft, float intensity = 1f, float widthScale = 1f) {
		for (int l = 0; l < soft.LineCount; l++) {
			var (first, n) = soft.Line(l);
			for (int i = first; i < first + n - 1; i++) {
				soft.GetPoint(i, out var a, out var ca, out float ha, out float sa);
				soft.GetPoint(i + 1, out var b, out var cb, out float hb, out float sb);
				AddSegment(a, b, ca, cb, ha * widthScale, hb * widthScale, sa, intensity);
			}
			Flush();   // a stroke ends, the next one is not a continuation of it
		}
	}

	/// <summary>
	/// One segment of a line. It is cut into however many great-circle pieces its angle needs,
	/// every one no longer than half a degree, with the colour and the width blended along it.
	/// A segment that does not start where the last one ended begins a new chain.
	/// </summary>
	public void AddSegment(Vec3 a, Vec3 b, StereoKit.Color32 ca, StereoKit.Color32 cb,
						   float hwA, float hwB, float softness, float intensity = 1f) {
		// An exact float match is needed to carry on a chain. Any other start closes off what came
		// before, and its ends get no mitre.
		if (chain.Count > 0 && (a.x != chainEnd.x || a.y != chainEnd.y || a.z != chainEnd.z)) Flush();
		// If both ends are transparent, or either end is within NearClip of the camera, the
		// segment is dropped and the chain is broken at that point.
		if (ca.a == 0 && cb.a == 0 || Len(a) < NearClip || Len(b) < NearClip) { Flush(); return; }
		if (chain.Count == 0) chainStart = a;
		double ang = Math.Acos(Math.Clamp(Dot(a, b) / (Len(a) * Len(b)), -1f, 1f));
		// Half-degree pieces at most, and never more than 4096. For example, a 2.1 degree segment
		// comes out as 5 pieces.
		int n = Math.Clamp((int)Math.Ceiling(ang / MaxPieceRad), 1, 4096);
		// Alpha is folded into the colour here. The extra /255 takes the 0..255 channels down to
		// 0..1, so at full alpha and intensity 1, a channel of 255 adds 1.0.
		float wa = ca.a / 255f / 255f * intensity, wb = cb.a / 255f / 255f * intensity;
		float r0 = ca.r * wa, g0 = ca.g * wa, b0 = ca.b * wa;
		float r1 = cb.r * wb, g1 = cb.g * wb, b1 = cb.b * wb;
		Vec3 prev = a; float uPrev = 0;
		for (int i = 1; i <= n; i++) {
			float u = i / (float)n;
			// The last piece ends exactly at b, so that chainEnd matches the next segment's start
			// bit for bit.
			Vec3 cur = i == n ? b : Lerp(a, b, u);
			AddPiece(prev, cur,
				Mix(r0, r1, uPrev), Mix(g0, g1, uPrev), Mix(b0, b1, uPrev),
				Mix(r0, r1, u), Mix(g0, g1, u), Mix(b0, b1, u),
				Mix(hwA, hwB, uPrev), Mix(hwA, hwB, u), softness);
			prev = cur; uPrev = u;
		}
		chainEnd = b;
	}

	void AddPiece(Vec3 p, Vec3 q,
				  float r0, float g0, float b0, float r1, float g1, float b1,
				  float hwm0, float hwm1, float soft) {
		var (ax, ay) = Pixel(p); var (bx, by) = Pixel(q);
		// The shorter way round the seam is taken. bx may then lie outside 0..Width, and Raster
		// wraps it back.
		if (bx - ax > Width / 2f) bx -= Width; else if (ax - bx > Width / 2f) bx += Width;
		float kY = Height / MathF.PI;
		// The width in metres becomes an angle seen from the camera and then a pixel count.
		// Height/PI is pixels per radian, about 611 for a 1920-pixel height.
		float hw0 = MathF.Atan(hwm0 / Len(p)) * kY, hw1 = MathF.Atan(hwm1 / Len(q)) * kY;
		if (hw0 < 0.05f && hw1 < 0.05f) { Flush(); return; }   // under a tenth of a pixel wide, leave it
		// A pixel column covers less sky by the cosine of the row's latitude, so the piece
		// reaches that many more columns across.
		float lat = MathF.PI / 2 - (ay + by) / 2 / Height * MathF.PI;
		// The floor of 0.02 keeps sweep / cos finite near the poles.
		float cos = Math.Max(0.02f, MathF.Cos(lat));
		float sweep = Math.Max(hw0, hw1) + 1;
		var piece = new Piece {
			X0 = ax, Y0 = ay, X1 = bx, Y1 = by, Hw0 = Math.Max(hw0, .001f), Hw1 = Math.Max(hw1, .001f),
			Soft = Math.Clamp(soft, 0, 1), Cos = cos,
			R0 = r0, G0 = g0, B0 = b0, R1 = r1, G1 = g1, B1 = b1,
			YMin = Math.Max(0, (int)MathF.Floor(Math.Min(ay, by) - sweep)),
			YMax = Math.Min(Height - 1, (int)MathF.Ceiling(Math.Max(ay, by) + sweep)),
		};
		// and as far across as the width reaches at this latitude
		float xc = Math.Min(Width / 2f, sweep / cos);
		piece.XMin = (int)MathF.Floor(Math.Min(ax, bx) - xc);
		piece.XMax = (int)MathF.Ceiling(Math.Max(ax, bx) + xc);
		// If the span would wrap the whole way round, it is capped at exactly one width, starting
		// at ax, so that no column gets drawn twice.
		if (piece.XMax - piece.XMin >= Width) { piece.XMin = (int)MathF.Floor(ax) - Width / 2; piece.XMax = piece.XMin + Width - 1; }
		if (piece.YMin > piece.YMax) { Flush(); return; }
		chain.Add(piece);
	}

	void Flush() {
		int m = chain.Count;
		// A chain that comes back to where it began is a loop, and its two open ends are the
		// same corner.
		var d = chainEnd - chainStart;
		// At least three pieces are needed. The ends must also meet within 0.001 of a unit, since
		// the squared distance is compared against 1e-6.
		bool loop = m > 2 && d.x * d.x + d.y * d.y + d.z * d.z < 1e-6f;
		for (int i = 0; i < m; i++) {
			var p = chain[i];
			Dir(p, out float ax, out float ay);
			// The end plane is the half-angle of the two directions, so it lands on the
			// corner instead of beyond it.
			p.N0x = ax; p.N0y = ay; p.N1x = ax; p.N1y = ay;
			if (i > 0 || loop) {
				var pr = chain[i > 0 ? i - 1 : m - 1];
				Dir(pr, out float bx, out float by);
				// A mitre is only made when the turn is under 90 degrees. For sharper turns, each
				// piece keeps a square end, because the half-angle plane would clip the piece
				// itself.
				if (bx * ax + by * ay > 0) Unit(ax + bx, ay + by, out p.N0x, out p.N0y);
			}
			if (i + 1 < m || loop) {
				var nx = chain[i + 1 < m ? i + 1 : 0];
				Dir(nx, out float bx, out float by);
				if (bx * ax + by * ay > 0) Unit(ax + bx, ay + by, out p.N1x, out p.N1y);
			}
			// A piece goes into every tile row its bounds reach. Each row rasterises only its own
			// part of the y range.
			for (int ty = p.YMin / Tile; ty <= p.YMax / Tile; ty++) rows[ty].Add(p);
			Pieces++;
		}
		chain.Clear();
	}
	static void Dir(in Piece p, out float dx, out float dy) => Unit(p.X1 - p.X0, p.Y1 - p.Y0, out dx, out dy);
	static void Unit(float x, float y, out float ux, out float uy) {
		float d = MathF.Sqrt(x * x + y * y);
		if (d < 1e-6f) { ux = 1; uy = 0; return; }
		ux = x / d; uy = y / d;
	}

	#region the whole frame, at once

	/// <summary>
	/// Everything that was added since the last render: the empty sky under it, the tiles that
	/// were drawn into composed, and the whole written into the frame in NV12.
	/// </summary>
	/// <param name="nv12">The destination. Rewritten in full, so there is nothing to clear.</param>
	public void Render(byte[] nv12) {
		// Whatever chain is still open gets closed here, so that its last pieces reach the rows
		// before drawing starts.
		Flush();
		Buffer.BlockCopy(baseNv12, 0, nv12, 0, baseNv12.Length);
		// Every row holds the pieces that reach it and writes only its own tiles, so the rows
		// run side by side.
		Parallel.For(0, tilesY, Spare, ty => {
			var list = rows[ty];
			// Nothing is written to acc for this row, so its tiles have no dirty flags and skip
			// ComposeRow.
			if (list.Count == 0) return; // no piece reached this row, the empty sky under it stands
			int y0 = ty * Tile, y1 = y0 + Tile - 1;
			// Rows in parallel never share a pixel. Raster only writes y values within ya..yb, and
			// those fall inside this row's tiles.
			foreach (var p in list) Raster(p, Math.Max(y0, p.YMin), Math.Min(y1, p.YMax));
			ComposeRow(ty, nv12);
			list.Clear();
		});
		Pieces = 0;
	}

	// leave one core for the caller
	static readonly ParallelOptions Spare = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

	void Raster(in Piece p, int ya, int yb) {
		// Distances are measured in a frame squashed by Cos along x. That keeps the ribbon's width
		// the same angle in every direction at this latitude.
		float e0x = (p.X1 - p.X0) * p.Cos, e0y = p.Y1 - p.Y0;
		float ee = e0x * e0x + e0y * e0y;
		if (ee < 1e-6f) return;
		float inv = 1 / MathF.Sqrt(ee);
		for (int y = ya; y <= yb; y++) {
			float rym = y + .5f - p.Y0, rym1 = y + .5f - p.Y1;
			for (int x = p.XMin; x <= p.XMax; x++) {
				float rx = x + .5f - p.X0;
				// Pixels that fall behind the start plane, or on or past the end plane, belong to
				// the neighbouring piece. The strict and non-strict tests make sure a pixel on the
				// shared plane is counted only once.
				if (rx * p.N0x + rym * p.N0y < 0) continue;
				if ((x + .5f - p.X1) * p.N1x + rym1 * p.N1y >= 0) continue;
				float s = rx * p.Cos;
				float t = Math.Clamp((s * e0x + rym * e0y) / ee, 0, 1);
				float d = MathF.Abs(s * e0y - rym * e0x) * inv;
				float h = p.Hw0 + (p.Hw1 - p.Hw0) * t;
				float u = d / h;
				if (u >= 1) continue;
				// The fade is never narrower than 1.5 pixels, which keeps thin lines antialiased
				// whatever their softness is.
				float fade = Math.Max(p.Soft, 1.5f / h);
				float a = Math.Clamp((1 - u) / fade, 0, 1);
				a = a * a * (3 - 2 * a); // smoothstep
				// Columns that went past the seam are folded back onto the frame.
				int mx = x % Width; if (mx < 0) mx += Width;
				int o = (y * Width + mx) * 3;
				acc[o + 0] += (p.R0 + (p.R1 - p.R0) * t) * a;
				acc[o + 1] += (p.G0 + (p.G1 - p.G0) * t) * a;
				acc[o + 2] += (p.B0 + (p.B1 - p.B0) * t) * a;
				dirty[(y / Tile) * tilesX + mx / Tile] = true;
			}
		}
	}

	void ComposeRow(int ty, byte[] nv12) {
		Span<byte> buf = stackalloc byte[Tile * Tile * 3];
		for (int tx = 0; tx < tilesX; tx++) {
			int ti = ty * tilesX + tx;
			if (!dirty[ti]) continue;
			dirty[ti] = false;
			for (int j = 0; j < Tile; j++)
				for (int i = 0; i < Tile; i++) {
					int o = ((ty * Tile + j) * Width + tx * Tile + i) * 3, to = (j * Tile + i) * 3;
					for (int k = 0; k < 3; k++) {
						float v = baseLinear[o + k] + acc[o + k];
						acc[o + k] = 0; // consume, and leave this tile ready for the next frame
						// Linear light is quantised to 4096 steps before the table lookup. Sums
						// above 1 clip to white.
						buf[to + k] = ToSrgb[Math.Clamp((int)(v * 4095 + .5f), 0, 4095)];
					}
				}
			TileToNv12(buf, tx, ty, nv12);
		}
	}

	void ConvertTiles(byte[] rgbFrame, byte[] nv12, bool all) {
		var tile = new byte[Tile * Tile * 3];
		for (int ty = 0; ty < tilesY; ty++)
			for (int tx = 0; tx < tilesX; tx++) {
				for (int j = 0; j < Tile; j++)
					Buffer.BlockCopy(rgbFrame, ((ty * Tile + j) * Width + tx * Tile) * 3, tile, j * Tile * 3, Tile * 3);
				TileToNv12(tile, tx, ty, nv12);
			}
	}

	/// <summary>
	/// RGB to NV12 (BT.709, limited range, each chroma sample the mean of the four pixels under
	/// it), applied to one tile at a time.
	/// </summary>
	void TileToNv12(ReadOnlySpan<byte> rgb, int tx, int ty, byte[] nv12) {
		const float r = .2126f, g = .7152f, b = .0722f;
		int yLen = Width * Height;
		for (int j = 0; j < Tile; j++)
			for (int i = 0; i < Tile; i++) {
				int o = (j * Tile + i) * 3;
				float rr = rgb[o] / 255f, gg = rgb[o + 1] / 255f, bb = rgb[o + 2] / 255f;
				nv12[(ty * Tile + j) * Width + tx * Tile + i]
					= (byte)Math.Clamp((int)(16 + 219 * (r * rr + g * gg + b * bb) + .5f), 16, 235);
			}
		for (int j = 0; j < Tile / 2; j++)
			for (int i = 0; i < Tile / 2; i++) {
				float sr = 0, sg = 0, sb = 0;
				for (int n = 0; n < 4; n++) {
					// n runs through the 2x2 block: bit 1 picks the row and bit 0 the column.
					int o = ((j * 2 + (n >> 1)) * Tile + i * 2 + (n & 1)) * 3;
					sr += rgb[o]; sg += rgb[o + 1]; sb += rgb[o + 2];
				}
				sr /= 4 * 255; sg /= 4 * 255; sb /= 4 * 255;
				float luma = r * sr + g * sg + b * sb;
				// BT.709 chroma divisors: 2(1-0.0722) = 1.8556 and 2(1-0.2126) = 1.5748.
				float cb = (sb - luma) / 1.8556f, cr = (sr - luma) / 1.5748f;
				// The UV plane begins after yLen bytes. It has Height/2 rows, each Width bytes,
				// with U and V interleaved in pairs.
				int co = yLen + (ty * Tile / 2 + j) * Width + (tx * Tile / 2 + i) * 2;
				nv12[co] = (byte)Math.Clamp((int)(128 + 224 * cb + .5f), 16, 240);
				nv12[co + 1] = (byte)Math.Clamp((int)(128 + 224 * cr + .5f), 16, 240);
			}
	}
	#endregion

	#region shared with the line pipeline

	(float x, float y) Pixel(Vec3 d) {
		float r = Len(d);
		// Column 0 faces +z, which is behind the camera, so -z falls at the centre of the frame.
		// Row 0 is straight up.
		return ((MathF.Atan2(d.x, -d.z) + MathF.PI) / (2 * MathF.PI) * Width,
				(MathF.PI / 2 - MathF.Asin(Math.Clamp(d.y / r, -1, 1))) / MathF.PI * Height);
	}

	public static float SrgbToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
	public static float LinearToSrgb(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1 / 2.4f) - 0.055f;
	/// <summary>Linear light, in 4096 steps, back to the 8-bit sRGB the panorama is.</summary>
	static readonly byte[] ToSrgb = BuildToSrgb();
	static byte[] BuildToSrgb() => Enumerable.Range(0, 4096)
		.Select(i => (byte)Math.Clamp((int)(LinearToSrgb(i / 4095f) * 255 + .5f), 0, 255)).ToArray();
	static float Len(Vec3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
	static float Dot(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	static Vec3 Lerp(Vec3 a, Vec3 b, float u) => new(a.x + (b.x - a.x) * u, a.y + (b.y - a.y) * u, a.z + (b.z - a.z) * u);
	static float Mix(float a, float b, float u) => a + (b - a) * u;
	#endregion

	/// <summary>One great-circle piece, everything the rasteriser asks of it, copied out of the Vecs.</summary>
	struct Piece {
		public float X0, Y0, X1, Y1;     // pixel columns, continuous
		public float Hw0, Hw1;           // half widths, pixels, at each end
		public float Soft;               // share of the half width the coverage fades over
		public float Cos;                // of the row's latitude, so a column near the poles is narrow
		public float R0, G0, B0, R1, G1, B1;
		public int XMin, XMax, YMin, YMax;
		public float N0x, N0y, N1x, N1y; // each end's cutting plane
	}
}
