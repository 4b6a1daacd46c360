// Draws visualizer instances (bars, dots, capsules, particles, progress track) as rounded quads; premultiplied output.

cbuffer WaveformParams : register(b0)
{
    float CanvasAspect;   // width / height
    float3 Pad;
};

// Eight floats per instance: centre x, y, half width, half height, rotation, corner radius, mode, pad.
StructuredBuffer<float> Instances : register(t0);
// One straight-alpha colour per instance.
StructuredBuffer<float4> Colors : register(t1);

struct VSOut
{
    float4 Position : SV_Position;
    float4 Color : COLOR0;
    float2 Local : TEXCOORD0;                  // offset from the centre, aspect-corrected
    nointerpolation float4 Shape : TEXCOORD1;  // half size (aspect-corrected), corner radius, mode
};

// Mode 0: rectangle whose corners are rounded by CornerRadius (0..1 of the shorter half side).
// Mode 1: ellipse filling the quad.

VSOut VSMain(uint vertexId : SV_VertexID, uint instanceId : SV_InstanceID)
{
    static const float2 corners[6] = { float2(-1, 1), float2(1, 1), float2(-1, -1), float2(-1, -1), float2(1, 1), float2(1, -1) };
    uint b = instanceId * 8;
    float2 center = float2(Instances[b], Instances[b + 1]);
    float2 halfSize = abs(float2(Instances[b + 2] * CanvasAspect, Instances[b + 3]));
    float rotation = Instances[b + 4];

    float2 local = corners[vertexId] * halfSize;
    float s, c;
    sincos(rotation, s, c);
    float2 rotated = float2(local.x * c - local.y * s, local.x * s + local.y * c);

    VSOut o;
    o.Position = float4(center.x + rotated.x / CanvasAspect, center.y + rotated.y, 0, 1);
    o.Color = Colors[instanceId];
    o.Local = local;
    o.Shape = float4(halfSize, Instances[b + 5], Instances[b + 6]);
    return o;
}

float4 PSMain(VSOut input) : SV_Target
{
    float2 halfSize = max(input.Shape.xy, 1e-6);

    // Both distances are computed outside flow control so fwidth stays valid.
    float radius = saturate(input.Shape.z) * min(halfSize.x, halfSize.y);
    float2 q = abs(input.Local) - halfSize + radius;
    float boxDist = length(max(q, 0)) + min(max(q.x, q.y), 0) - radius;
    float ellipseDist = length(input.Local / halfSize) - 1;
    float dist = input.Shape.w < 0.5 ? boxDist : ellipseDist;
    float coverage = saturate(0.5 - dist / max(fwidth(dist), 1e-6));

    float alpha = input.Color.a * coverage;
    return float4(input.Color.rgb * alpha, alpha);
}
