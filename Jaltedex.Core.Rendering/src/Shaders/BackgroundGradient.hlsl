// Draws the full-canvas background: a linear gradient through up to three colour stops.

cbuffer GradientParams : register(b0)
{
    float Angle;      // radians; 0 runs left to right, positive turns clockwise on screen
    float StopCount;  // 1 = solid, 2 or 3 stops
    float2 Pad;
    float4 Stop0;
    float4 Stop1;
    float4 Stop2;
};

struct VSOut
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

VSOut VSMain(uint vertexId : SV_VertexID)
{
    // Two triangles covering the canvas, uv (0,0) at the top left.
    static const float2 corners[6] = { float2(0, 0), float2(1, 0), float2(0, 1), float2(0, 1), float2(1, 0), float2(1, 1) };
    float2 t = corners[vertexId];
    VSOut o;
    o.Position = float4(t.x * 2 - 1, 1 - t.y * 2, 0, 1);
    o.Uv = t;
    return o;
}

float4 PSMain(VSOut input) : SV_Target
{
    if (StopCount < 1.5)
        return Stop0;

    // Project onto the gradient direction; the canvas corners map to 0 and 1.
    float2 dir = float2(cos(Angle), sin(Angle));
    float extent = 0.5 * (abs(dir.x) + abs(dir.y));
    float t = saturate(0.5 + dot(input.Uv - 0.5, dir) / (2 * extent));

    if (StopCount < 2.5)
        return lerp(Stop0, Stop1, t);
    return t < 0.5 ? lerp(Stop0, Stop1, t * 2) : lerp(Stop1, Stop2, t * 2 - 1);
}
