// Draws one pass of a separable Gaussian blur: samples a source region along one direction into the whole target.

cbuffer BlurParams : register(b0)
{
    float2 UvOrigin;    // source region sampled across the target
    float2 UvSize;
    float2 Direction;   // (1,0) horizontal or (0,1) vertical
    float2 TexelSize;   // source uv step for one target pixel
    float Amount;       // blur radius in target pixels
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
    o.Uv = UvOrigin + t * UvSize;
    return o;
}

static const int Taps = 16;

float4 PSMain(VSOut input) : SV_Target
{
    float radius = max(Amount, 0);
    float sigma = max(radius * 0.5, 1e-3);
    float2 stride = Direction * TexelSize * (radius / Taps);
    float2 lo = min(UvOrigin, UvOrigin + UvSize);
    float2 hi = max(UvOrigin, UvOrigin + UvSize);

    float4 sum = 0;
    float total = 0;
    [unroll]
    for (int i = -Taps; i <= Taps; i++)
    {
        float x = i * (radius / Taps);
        float w = exp(-(x * x) / (2 * sigma * sigma));
        // Stay inside the source region so the crop's surroundings don't bleed in.
        float2 uv = clamp(input.Uv + stride * i, lo, hi);
        sum += SourceTexture.Sample(SourceSampler, uv) * w;
        total += w;
    }
    return sum / total;
}
