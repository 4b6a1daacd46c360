// Draws a premultiplied texture over the whole target at an opacity (the text layer's scratch bitmap).

cbuffer QuadParams : register(b0)
{
    float Opacity;
    float3 Pad;
};

Texture2D SourceTexture : register(t0);
SamplerState SourceSampler : register(s0);

struct VSOut
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

VSOut VSMain(uint vertexId : SV_VertexID)
{
    static const float2 corners[6] = { float2(0, 0), float2(1, 0), float2(0, 1), float2(0, 1), float2(1, 0), float2(1, 1) };
    float2 t = corners[vertexId];
    VSOut o;
    o.Position = float4(t.x * 2 - 1, 1 - t.y * 2, 0, 1);
    o.Uv = t;
    return o;
}

float4 PSMain(VSOut input) : SV_Target
{
    return SourceTexture.Sample(SourceSampler, input.Uv) * Opacity;
}
