// Draws an image or video frame as a rotated, cropped, colour-graded quad with rounded corners and a border; premultiplied output.

cbuffer ImageParams : register(b0)
{
    float4 Rect;          // left, top (upper edge), width, height in NDC, y up
    float4 UvRect;        // crop origin u, v, size u, v
    float Opacity;
    float Rotation;       // radians, counter-clockwise about the quad's centre
    float CanvasAspect;   // width / height
    float CornerRadius;   // 0..1 of the shorter half side; 1 is fully round
    float4 MatrixR;       // colour matrix rows: out = dot(row.xyz, rgb) + row.w
    float4 MatrixG;
    float4 MatrixB;
    float Brightness;     // -1..1, 0 neutral
    float Contrast;       // -1..1, 0 neutral
    float Saturation;     // -1..1, 0 neutral
    float Dim;            // 0..1
    float4 BorderColor;
    float BorderWidth;    // fraction of the canvas height
    float3 BorderPad;
};

Texture2D SourceTexture : register(t0);
SamplerState SourceSampler : register(s0);

struct VSOut
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
    float2 Local : TEXCOORD1;   // offset from the quad centre, in canvas-height units of NDC
};

VSOut VSMain(uint vertexId : SV_VertexID)
{
    static const float2 corners[6] = { float2(0, 0), float2(1, 0), float2(0, 1), float2(0, 1), float2(1, 0), float2(1, 1) };
    float2 t = corners[vertexId];

    float2 center = float2(Rect.x + Rect.z * 0.5, Rect.y - Rect.w * 0.5);
    // Rotate in aspect-corrected space so the quad keeps its shape on a non-square canvas.
    float2 local = float2((t.x - 0.5) * Rect.z * CanvasAspect, (0.5 - t.y) * Rect.w);
    float s, c;
    sincos(Rotation, s, c);
    float2 rotated = float2(local.x * c - local.y * s, local.x * s + local.y * c);

    VSOut o;
    o.Position = float4(center.x + rotated.x / CanvasAspect, center.y + rotated.y, 0, 1);
    o.Uv = UvRect.xy + t * UvRect.zw;
    o.Local = local;
    return o;
}

float4 PSMain(VSOut input) : SV_Target
{
    float4 texel = SourceTexture.Sample(SourceSampler, input.Uv);
    float a = texel.a;
    float3 rgb = a > 0 ? texel.rgb / a : float3(0, 0, 0);

    rgb = float3(dot(MatrixR.xyz, rgb) + MatrixR.w,
                 dot(MatrixG.xyz, rgb) + MatrixG.w,
                 dot(MatrixB.xyz, rgb) + MatrixB.w);
    rgb *= 1 + Brightness;
    rgb = (rgb - 0.5) * (1 + Contrast) + 0.5;
    float luma = dot(rgb, float3(0.2126, 0.7152, 0.0722));
    rgb = lerp(float3(luma, luma, luma), rgb, 1 + Saturation);
    rgb = saturate(rgb) * (1 - Dim);

    float4 color = float4(rgb * a, a);

    // Signed distance to the rounded rectangle's edge (negative inside).
    float2 halfSize = 0.5 * abs(float2(Rect.z * CanvasAspect, Rect.w));
    float radius = saturate(CornerRadius) * min(halfSize.x, halfSize.y);
    float2 q = abs(input.Local) - halfSize + radius;
    float dist = length(max(q, 0)) + min(max(q.x, q.y), 0) - radius;
    float aa = max(fwidth(dist), 1e-6);

    if (BorderWidth > 0)
    {
        float border = saturate(0.5 + (dist + BorderWidth * 2) / aa) * BorderColor.a;
        color = float4(BorderColor.rgb, 1) * border + color * (1 - border);
    }

    float coverage = saturate(0.5 - dist / aa);
    return color * coverage * Opacity;
}
