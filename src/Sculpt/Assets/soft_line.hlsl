#include "stereokit.hlsli"

// SoftLines' shader: each point is a pair of vertices at the same spot, pushed apart here to the
// line's width, facing the viewer. norm is the line's direction, uv.x is -(1+softness) or
// +(1+softness) for the two sides, uv.y the half-width in metres.

//--name = sculpt/soft_line
//--intensity = 1
float intensity;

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

psIn vs(vsIn input, uint id : SV_InstanceID) {
	psIn o;
	o.view_id = id % sk_view_count;
	id        = id / sk_view_count;

	float3 world = mul(float4(input.pos.xyz, 1), sk_inst[id].world).xyz;
	float3 dir   = normalize(mul(float4(input.norm, 0), sk_inst[id].world).xyz);
	float3 eye   = normalize(sk_camera_pos[o.view_id].xyz - world);
	float3 side  = normalize(cross(dir, eye));
	world += side * input.uv.x * input.uv.y;

	o.pos    = mul(float4(world, 1), sk_viewproj[o.view_id]);
	o.col    = input.col * sk_inst[id].color;
	o.across = float2(input.uv.x, abs(input.uv.x));
	return o;
}

float4 ps(psIn input) : SV_TARGET {
	// Solid to the line's width, then fading to nothing over the soft margin.
	float soft = max(input.across.y - 1, 0.001);
	float a    = saturate((input.across.y - abs(input.across.x)) / soft);
	return float4(input.col.rgb * input.col.a * a * intensity, 1);
}
