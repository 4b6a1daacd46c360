// Draws the scene through one raster effect (Shake, PulseZoom, Bloom, Grain, VhsGlitch, ChromaticAberration, Vignette or Mirror).

cbuffer EffectParams : register(b0)
{
    float2 TexelSize;   // 1 / scene size in pixels
    float2 Direction;
    float Amount;       // effect strength, already scaled by the layer's opacity
    float Time;         // seconds
    float Aspect;       // width / height
    float Kind;         // (float)EffectKind
    float4 Extra;       // VhsGlitch: x, y = seeds; Vignette: x = audio level
};

Texture2D SceneTexture : register(t0);
SamplerState SceneSampler : register(s0);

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

// Same order as Jaltedex.Model.EffectKind.
static const int KindShake = 0;
static const int KindPulseZoom = 1;
static const int KindBloom = 2;
static const int KindGrain = 3;
static const int KindVhsGlitch = 4;
static const int KindChromaticAberration = 5;
static const int KindVignette = 6;
static const int KindMirror = 7;

float Hash(float2 p)
{
    return frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453);
}

float4 Scene(float2 uv)
{
    return SceneTexture.Sample(SceneSampler, uv);
}

float4 PSMain(VSOut input) : SV_Target
{
    float2 uv = input.Uv;
    int kind = (int)round(Kind);
    float amount = saturate(Amount);

    float2 texel = TexelSize;

    if (kind == KindShake)
    {
        float2 offset = float2(sin(Time * 37.0) + sin(Time * 23.0), cos(Time * 29.0) + sin(Time * 41.0)) * 0.5;
        return Scene(uv + offset * 0.02 * amount * float2(1 / Aspect, 1));
    }

    if (kind == KindPulseZoom)
    {
        float pulse = 0.5 + 0.5 * sin(Time * 6.2831853);
        float zoom = 1 + 0.15 * amount * pulse;
        return Scene(0.5 + (uv - 0.5) / zoom);
    }

    if (kind == KindBloom)
    {
        float4 base = Scene(uv);
        float3 glow = 0;
        [unroll]
        for (int ring = 1; ring <= 3; ring++)
        {
            [unroll]
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 0.7853982 + ring * 0.39;
                float2 offset = float2(cos(angle), sin(angle)) * texel * ring * 6;
                float3 c = Scene(uv + offset).rgb;
                glow += max(c - 0.6, 0);
            }
        }
        glow /= 24;
        return float4(base.rgb + glow * amount * 3, base.a);
    }

    if (kind == KindGrain)
    {
        float4 base = Scene(uv);
        float grain = Hash(uv / texel * 0.37 + frac(Time * 7.13) * 91.7) - 0.5;
        return float4(saturate(base.rgb + grain * amount * 0.3 * base.a), base.a);
    }

    if (kind == KindVhsGlitch)
    {
        float band = floor(uv.y * 28);
        float roll = Hash(float2(band, Extra.x * 17.0));
        float shift = roll < amount * 0.6 ? (Hash(float2(band, Extra.y * 13.0)) - 0.5) * 0.12 * amount : 0;
        float2 guv = float2(uv.x + shift, uv.y);
        float split = 0.008 * amount;
        float4 g = Scene(guv);
        float r = Scene(guv + float2(split, 0)).r;
        float b = Scene(guv - float2(split, 0)).b;
        float scan = 1 - 0.15 * amount * (0.5 + 0.5 * sin(uv.y / texel.y * 3.1415927));
        return float4(float3(r, g.g, b) * scan, g.a);
    }

    if (kind == KindChromaticAberration)
    {
        float2 offset = (uv - 0.5) * 0.02 * amount;
        float4 g = Scene(uv);
        float r = Scene(uv + offset).r;
        float b = Scene(uv - offset).b;
        return float4(r, g.g, b, g.a);
    }

    if (kind == KindVignette)
    {
        float4 base = Scene(uv);
        float dist = length((uv - 0.5) * float2(Aspect, 1)) / length(float2(Aspect, 1) * 0.5);
        // Louder audio widens the clear centre.
        float inner = 0.35 + 0.25 * saturate(Extra.x);
        float shade = smoothstep(inner, 1.05, dist);
        return float4(base.rgb * (1 - amount * shade), base.a);
    }

    if (kind == KindMirror)
    {
        // The left half is reflected onto the right.
        float2 muv = float2(uv.x > 0.5 ? 1 - uv.x : uv.x, uv.y);
        return amount > 0 ? Scene(muv) : Scene(uv);
    }

    return Scene(uv);
}
