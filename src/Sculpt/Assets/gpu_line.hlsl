#include "stereokit.hlsli"

// GpuLines' shader. Every slot of the pool is a strip of lastPoint+1 points, each a pair of
// vertices whose pos is (slot, point, side ±1). The line itself is the slot's row of lineData,
// evaluated here as GpuLineCpu evaluates it on the CPU (PointAt, Look, BoxFade: keep the two the
// same), then the pair is pushed apart across the view to the line's half-width, soft edged as in
// soft_line.

//--name = sculpt/gpu_line
//--beatSec = 0.5
//--nowSec = 0
//--lastPoint = 23
//--intensity = 1
//--songBeat = 0
//--minWidth = 0
//--fadeFrom = 0
//--fadeTo = 0
//--fadeNear = 0
float beatSec;
float nowSec;
float lastPoint;
float intensity;
float songBeat;
float minWidth;
float fadeFrom;
float fadeTo;
float fadeNear;

// 14 texels a slot (GpuLines.Texels), one row per slot.
//--lineData = white
Texture2D    lineData      : register(t0);
SamplerState lineData_s    : register(s0);
// A header (count, closed, length, 0) then up to 64 points, one row per path.
//--pathData = black
Texture2D    pathData      : register(t1);
SamplerState pathData_s    : register(s1);
// Four texels per track: centre (a = 1 when bounded), +A, +B, the other extents.
//--boxData = black
Texture2D    boxData       : register(t2);
SamplerState boxData_s     : register(s2);
// One texel per track, the level in r.
//--trackLevels = black
Texture2D    trackLevels   : register(t3);
SamplerState trackLevels_s : register(s3);

static const float PI  = 3.14159265;
static const float TAU = 6.28318531;

struct vsIn {
	float4 pos  : SV_Position;
	float3 norm : NORMAL0;
	float2 uv   : TEXCOORD0;
	float4 col  : COLOR0;
};
struct psIn {
	float4 pos    : SV_Position;
	float4 col    : COLOR0;
	float2 across : TEXCOORD0; // x: -t..t across the line, y: t = 1 + softness
	uint view_id  : SV_RenderTargetArrayIndex;
};

struct Row {
	float3 Origin, Vel, A, B;
	float  Start, Life, Kind, Trail;
	float4 C0, C1, W, Phys, Misc, Tum1, Tum2, Plane, Rel, Trem;
};

float4 Texel(int slot, int i) { return lineData.Load(int3(i, slot, 0)); }

Row RowOf(int slot) {
	Row l;
	float4 t0 = Texel(slot, 0), t1 = Texel(slot, 1), t2 = Texel(slot, 2), t3 = Texel(slot, 3);
	l.Origin = t0.xyz; l.Start = t0.w;
	l.Vel    = t1.xyz; l.Life  = t1.w;
	l.A      = t2.xyz; l.Kind  = t2.w;
	l.B      = t3.xyz; l.Trail = t3.w;
	l.C0   = Texel(slot, 4);  l.C1   = Texel(slot, 5);  l.W     = Texel(slot, 6);
	l.Phys = Texel(slot, 7);  l.Misc = Texel(slot, 8);  l.Tum1  = Texel(slot, 9);
	l.Tum2 = Texel(slot, 10); l.Plane = Texel(slot, 11); l.Rel  = Texel(slot, 12);
	l.Trem = Texel(slot, 13);
	return l;
}

bool Flag(Row l, float bit) { return fmod(floor(l.Rel.w / bit + 0.01), 2.0) > 0.5; }

float Smooth(float e0, float e1, float x) {
	float t = e1 != e0 ? saturate((x - e0) / (e1 - e0)) : (x >= e1 ? 1.0 : 0.0);
	return t * t * (3 - 2 * t);
}

float Hash(float x, float y, float z) {
	x = frac(x * 0.1031); y = frac(y * 0.1031); z = frac(z * 0.1031);
	float d = x * (z + 31.32) + y * (y + 31.32) + z * (x + 31.32);
	x += d; y += d; z += d;
	return frac((x + y) * z);
}

float3 Norm(float3 v) { float m = length(v); return m > 1e-6 ? v / m : float3(0, 1, 0); }

float Travel(float t, float drag) { return drag > 0.001 ? (1 - exp(-drag * t)) / drag : t; }

float3 Rotate(float3 v, float3 axis, float ang) {
	float c = cos(ang), s = sin(ang);
	return v * c + cross(axis, v) * s + axis * (dot(axis, v) * (1 - c));
}

float BounceH(float h0, float vn, float g, float e, float t) {
	float vImpact = sqrt(vn * vn + 2 * g * max(h0, 0));
	float tLand = (vn + vImpact) / g;
	if (t <= tLand) return h0 + vn * t - 0.5 * g * t * t;
	t -= tLand;
	float v = vImpact * e;
	for (int hop = 0; hop < 6; hop++) {
		float span = 2 * v / g;
		if (t <= span) return v * t - 0.5 * g * t * t;
		t -= span;
		v *= e;
	}
	return 0;
}

bool HasPlane(Row l) { return dot(l.Plane.xyz, l.Plane.xyz) > 0.5; }

float3 Bounced(Row l, float3 p, float t) {
	if (!HasPlane(l)) return p;
	float3 n = l.Plane.xyz;
	float g = l.Phys.x * n.y;
	if (g < 0.01) return p;
	float h = BounceH(dot(n, l.Origin) - l.Plane.w, dot(n, l.Vel), g, l.Rel.y, t);
	return p - n * (dot(n, p) - l.Plane.w - h);
}

float3 Fold(Row l, float3 p) {
	if (!HasPlane(l)) return p;
	float3 n = l.Plane.xyz;
	float d = dot(n, p) - l.Plane.w;
	if (!(d < 0)) return p;
	return p - n * (d * (1 + l.Rel.y));
}

float3 Carried(Row l, float t) {
	float3 p = l.Origin + l.Vel * Travel(t, l.Phys.y) + float3(0, -0.5 * l.Phys.x * t * t, 0);
	if (Flag(l, 512)) {
		float3 v = l.Vel / max(length(l.Vel), 1e-5);
		float3 n = l.B - v * dot(l.B, v);
		p += n / max(length(n), 0.3) * (l.Rel.z * sin(PI * saturate(Travel(t, l.Phys.y)
			/ max(Travel(l.Life, l.Phys.y), 1e-4))));
	}
	return p;
}

float3 Centre(Row l, float t) { return Bounced(l, Carried(l, t), t); }

float3 Tumble(Row l, float3 p, float3 centre, float age) {
	float phys0 = Travel(age, l.Phys.y);
	if (l.Tum1.w != 0) p = centre + Rotate(p - centre, l.Tum1.xyz, l.Tum1.w * phys0);
	if (l.Tum2.w != 0) p = centre + Rotate(p - centre, l.Tum2.xyz, l.Tum2.w * phys0);
	return p;
}

float Wob(Row l, float t, float u, float age) {
	return Flag(l, 2)
		? Hash(l.Misc.z * 7.13, floor(u * lastPoint + 0.5), floor(age * max(l.Misc.y, 1e-3))) * 2 - 1
		: sin(TAU * l.Misc.y * t + l.Misc.z);
}

float3 Flight(Row l, float t, float relAge) {
	float d = max(l.Phys.w, 0.05);
	if (Flag(l, 1)) {
		float halfway = 0.5 * d, tt = t;
		if (Flag(l, 8)) tt = t < halfway ? t : (relAge < l.Life ? halfway + max(0, t - max(relAge, halfway)) : halfway);
		float f = saturate(tt / d);
		return l.Origin + l.Vel * (halfway * 0.5 * (1 - cos(TAU * f))) + l.B * (0.5 * sin(TAU * f));
	}
	float s = saturate(t / d);
	return l.Origin + l.Vel * (d * s) + l.B * sin(PI * s);
}

float3 Spine(Row l, float head, float u, float relAge, out float tau) {
	if (l.Trail >= 0) {
		tau = clamp(head - u * l.Trail, 0, max(head, 0));
		if (Flag(l, 1) || Flag(l, 32)) return Flight(l, tau, relAge);
		return Centre(l, tau);
	}
	float scale = 1 + u * max(l.Trail, -1);
	tau = head * scale;
	float3 p = l.Origin + l.Vel * (Travel(head, l.Phys.y) * scale) + float3(0, -0.5 * l.Phys.x * tau * tau, 0);
	return Bounced(l, p, tau);
}

float3 PathAt(int id, float f) {
	if (id < 0 || id >= 64) return float3(0, 0, 0);
	float4 h = pathData.Load(int3(0, id, 0));
	float n = max(h.r, 2), x, s, sNext;
	if (h.g > 0.5) { x = frac(f) * n; s = floor(x); sNext = fmod(s + 1, n); }
	else { x = saturate(f) * (n - 1); s = min(floor(x), n - 2); sNext = s + 1; }
	float4 d = pathData.Load(int3(1 + (int)s, id, 0)), e = pathData.Load(int3(1 + (int)sNext, id, 0));
	return lerp(d.xyz, e.xyz, x - s);
}

float Theta(Row l, float u) {
	float n = floor(l.Trem.w / 16 + 0.01), stride = l.Trem.w - n * 16;
	return TAU * (stride + u) / max(n, 1);
}

float3 PointAt(Row l, float age, float u) {
	float head = l.Rel.x - l.Start;
	float kind = l.Kind;
	float3 p, c;
	if (kind < 0.5 || (kind > 2.5 && kind < 3.5)) {
		// Comet and helix: a spine, with a wobble or a coil round it.
		float a = Flag(l, 8) && !Flag(l, 1) ? min(age, head) : age;
		float phys0;
		p = Spine(l, a, u, head, phys0);
		if (kind < 0.5) {
			p += l.A * Wob(l, phys0, u, age);
		} else {
			float amp = l.Misc.y * (head < l.Life ? 1 - 0.85 * Smooth(head, l.Life, age) : 1);
			float ph = TAU * l.Phys.w * u + l.Phys.z * age + l.Misc.z;
			p += (l.A * cos(ph) + l.B * sin(ph)) * amp;
		}
		c = l.Origin;
	} else if (kind > 7.5) {
		// Path: along a track's ring.
		float a = Flag(l, 8) ? min(age, head) : age;
		p = PathAt((int)(l.Rel.z + 0.5), l.Phys.w + l.Phys.z * a - u * l.Trail) + l.A
			+ l.B * sin(TAU * l.Misc.y * u + l.Misc.z);
		c = l.Origin;
	} else {
		c = Centre(l, age);
		if (kind < 1.5) {
			// Ring, whole or one arc of several.
			float n = floor(l.Trem.w / 16 + 0.01);
			float t = n > 1.5 ? TAU * (l.Trem.w - n * 16 + 0.05 + 0.9 * u) / n : u * TAU;
			float ph = t + l.Phys.z * age;
			float op = l.Trail + l.Phys.w * Travel(age, l.Phys.y);
			op *= 1 + l.Misc.y * sin(ph * 5 + l.Misc.z);
			p = c + (l.A * cos(ph) + l.B * sin(ph)) * op;
		} else if (kind < 2.5) {
			// Wave, across its centre or anchored at its origin.
			if (Flag(l, 128)) {
				float3 np = l.Origin + (c - l.Origin) * u + l.A * u;
				p = np + l.B * (sin(u * l.Phys.w * PI + l.Misc.z - l.Phys.z * age) * u);
			} else {
				float ss = u * 2 - 1;
				float3 b = c + l.A * ss;
				p = b + l.B * (sin(ss * l.Phys.w * PI + l.Misc.z - l.Phys.z * age) * (1 - ss * ss));
			}
		} else if (kind < 4.5) {
			// Polygon, star or rose.
			float ph0 = l.Misc.z + l.Phys.z * age;
			if (Flag(l, 16)) {
				float theta = Theta(l, u);
				p = c + (l.A * cos(theta + ph0) + l.B * sin(theta + ph0)) * (l.Trail * cos(l.Phys.w * theta));
			} else {
				float r = saturate(l.Misc.y);
				float corners = max(3, floor(l.Phys.w + 0.5)) * (r > 1e-3 ? 2 : 1);
				float tt = u * corners;
				float seg = floor(tt);
				float fr = tt - seg;
				float pa = TAU * seg / corners + ph0;
				float pb = TAU * (seg + 1) / corners + ph0;
				float amA = l.Trail * (fmod(seg, 2) > 0.5 ? 1 - r : 1);
				float amB = l.Trail * (fmod(seg + 1, 2) > 0.5 ? 1 - r : 1);
				float3 cA = (l.A * cos(pa) + l.B * sin(pa)) * amA;
				float3 cB = (l.A * cos(pb) + l.B * sin(pb)) * amB;
				p = c + cA + (cB - cA) * fr;
			}
		} else if (kind < 5.5) {
			// Orbit: an arc trailing its head round the centre.
			float ph = l.Misc.z + l.Phys.z * age;
			ph -= sign(l.Phys.z) * u * l.Phys.w;
			p = c + (l.A * cos(ph) + l.B * sin(ph)) * l.Trail;
		} else if (kind < 6.5) {
			// Bolt: jagged along A, redrawn Phys.z times a second, pinned at both ends.
			float3 axis, perp;
			float3 hat = l.A / max(length(l.A), 1e-4);
			if (Flag(l, 64)) {
				perp = Norm(cross(l.B, hat) + float3(1e-5, 0, 0));
				axis = float3(0, 0, 0);
			} else {
				float3 e = abs(hat.y) < 0.9 ? float3(0, 1, 0) : float3(1, 0, 0);
				perp = Norm(cross(hat, e));
				axis = cross(hat, perp);
			}
			float seed = floor(age * max(l.Phys.z, 1e-3));
			float g = floor(u * lastPoint + 0.5), cell = floor(g / 4), fr = g / 4 - cell;
			float s3 = l.Misc.z * 3.7;
			float qa = Hash(s3, g, seed) * 2 - 1, qb = Hash(s3 + 17, g, seed) * 2 - 1;
			float wp = Hash(s3 + 41, cell, seed) * 2 - 1, wt = Hash(s3 + 59, cell, seed) * 2 - 1;
			float wna = Hash(s3 + 41, cell + 1, seed) * 2 - 1, wnb = Hash(s3 + 59, cell + 1, seed) * 2 - 1;
			float env = l.Misc.y * sin(PI * u);
			float c1 = (wp + (wna - wp) * fr + 0.45 * qa) * env;
			float c2 = (wt + (wnb - wt) * fr + 0.45 * qb) * env;
			p = c + l.A * u + perp * c1 + axis * c2;
		} else {
			// Lissajous knot.
			float theta = Theta(l, u), ph = l.Misc.z + l.Phys.z * age;
			float3 O = cross(l.A, l.B);
			p = c + (l.A * sin(l.Phys.w * theta + ph) + l.B * sin(l.Misc.y * theta)
				+ O * (0.4 * sin((l.Phys.w + l.Misc.y) * theta + 0.5 * ph))) * l.Trail;
		}
	}
	return Fold(l, Tumble(l, p, c, age));
}

// 1 inside the track's box, easing to 0 across its faces; 1 for a track without one.
float BoxFade(float track, float3 p) {
	if (track < -0.5) return 1;
	int c = (int)(track + 0.5);
	if (c >= 32) return 1;
	float4 p0 = boxData.Load(int3(0, c, 0));
	if (p0.a < 0.5) return 1;
	float4 e1 = boxData.Load(int3(1, c, 0)), e2 = boxData.Load(int3(2, c, 0)), e3 = boxData.Load(int3(3, c, 0));
	float3 d = p - p0.xyz;
	float3 w = cross(e1.xyz, e2.xyz);
	float du = dot(d, e1.xyz), dv = dot(d, e2.xyz), dw = dot(d, w);
	float sd = max(max(du > 0 ? du - e1.a : -du - e2.a, dv > 0 ? dv - e3.r : -dv - e3.g),
	               dw > 0 ? dw - e3.b : -dw - e3.a);
	return 1 - Smooth(-0.05, 0.04, sd);
}

// The line's colour (alpha the brightness) and half-width at (age, u).
void Look(Row l, float age, float u, float boxFade, out float4 col, out float hw) {
	float kind = l.Kind;
	bool poison = kind < 0.5 || (kind > 2.5 && kind < 3.5) || (kind > 4.5 && kind < 5.5) || kind > 7.5
		|| (kind > 1.5 && kind < 2.5 && Flag(l, 128));
	bool speq = (kind > 0.5 && kind < 1.5) || (kind > 3.5 && kind < 4.5) || (kind > 6.5 && kind < 7.5);
	float p = poison ? u : (speq ? age / l.Life : abs(u * 2 - 1));
	float4 c = lerp(l.C0, l.C1, p);
	hw = 0.5 * lerp(l.W.x, l.W.y, p);
	float dAge = l.Rel.x - l.Start;
	float poisonA = dAge < l.Life ? Smooth(dAge, l.Life, age) : Smooth(l.Life * l.Misc.w, l.Life, age);
	float bright = Smooth(0, max(l.Misc.x, 1e-3), age) * (1 - poisonA) * boxFade;
	if (Flag(l, 4)) {
		float f = songBeat - floor(songBeat);
		float bin = exp(-f * beatSec / min(0.120, 0.4 * beatSec));
		bright *= 0.55 + 0.45 * bin;
		hw *= 1 + 0.35 * bin;
	}
	if (l.Trem.y > 1e-3) {
		float shim = saturate(l.Trem.y) * (0.5 + 0.5 * sin(TAU * l.Trem.x * age + l.Misc.z));
		bright *= 1 - shim;
		hw *= 1 - 0.3 * shim;
	}
	if (Flag(l, 256) && l.Trem.z > -0.5) {
		int b = (int)(l.Trem.z + 0.5);
		float lv = b >= 0 && b < 32 ? saturate(trackLevels.Load(int3(b, 0, 0)).r) : 0;
		bright *= 0.45 + 0.55 * lv;
		hw *= 0.8 + 0.4 * lv;
	}
	float h = 0.3 * saturate(l.W.w);
	col = saturate(float4(c.rgb + (1 - c.rgb) * h, c.a * bright));
}

psIn vs(vsIn input, uint id : SV_InstanceID) {
	psIn o;
	o.view_id = id % sk_view_count;
	id        = id / sk_view_count;

	Row   l    = RowOf((int)(input.pos.x + 0.5));
	float j    = input.pos.y;
	float side = input.pos.z;
	float age  = nowSec - l.Start;
	o.col    = float4(0, 0, 0, 0);
	o.across = float2(0, 1);
	o.pos    = float4(0, 0, 0, 1);
	// A dead or unborn line folds to one point, so its triangles have no area.
	if (age < 0 || age > l.Life) return o;

	float u = j / lastPoint;
	float3 p = PointAt(l, age, u);
	// Along the line: towards the next point, or from the one before at the end.
	float3 along = j < lastPoint ? PointAt(l, age, (j + 1) / lastPoint) - p : p - PointAt(l, age, (j - 1) / lastPoint);
	float4 col;
	float hw;
	Look(l, age, u, BoxFade(l.Trem.z, p), col, hw);
	hw = max(hw, 0.5 * minWidth);

	float3 world = mul(float4(p, 1), sk_inst[id].world).xyz;
	along        = mul(float4(along, 0), sk_inst[id].world).xyz;
	float3 eye   = sk_camera_pos[o.view_id].xyz - world;
	float  dist  = length(eye);
	float3 across = cross(along, eye);
	across = dot(across, across) > 1e-12 ? normalize(across) : float3(0, 0, 0);
	// Faded out from fadeFrom to fadeTo away (not when fadeTo is 0), and in over fadeNear from the eye.
	float fade = fadeTo > fadeFrom ? 1 - smoothstep(fadeFrom, fadeTo, dist) : 1;
	fade *= fadeNear > 0 ? smoothstep(0, fadeNear, dist) : 1;

	float soft = 1 + l.W.z;
	world += across * side * hw * soft;
	o.pos    = mul(float4(world, 1), sk_viewproj[o.view_id]);
	o.col    = float4(col.rgb, col.a * fade) * sk_inst[id].color;
	o.across = float2(side * soft, soft);
	return o;
}

float4 ps(psIn input) : SV_TARGET {
	// Solid to the line's width, then fading to nothing over the soft margin.
	float soft = max(input.across.y - 1, 0.001);
	float a    = saturate((input.across.y - abs(input.across.x)) / soft);
	return float4(input.col.rgb * input.col.a * a * intensity, 1);
}
