// Draws a sticker's premultiplied glyph texture into a rectangle at an opacity.

cbuffer StickerParams : register(b0)
{
    float4 Rect;   // left, top (upper edge), width, height in NDC, y up
    float Opacity;
    float3 Pad;
};

Texture2D GlyphTexture : register(t0);
SamplerState GlyphSampler : register(s0);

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
    o.Position = float4(Rect.x + t.x * Rect.z, Rect.y - t.y * Rect.w, 0, 1);
    o.Uv = t;
    return o;
}

float4 PSMain(VSOut input) : SV_Target
{
    return GlyphTexture.Sample(GlyphSampler, input.Uv) * Opacity;
}
