// The aurora field on the GPU: GpuFieldRenderer draws one full-surface triangle with no vertex
// buffer, and this pixel shader runs the same maths as the CPU fallback, Controls/AuroraField.cs
// (non-preview), so both paths show the same picture. The constant buffer is GpuFieldParams.
// Proportion, Swirl, Opacity and the dark flag are passed but, as on the CPU path, unused.

cbuffer FieldParams : register(b0)
{
    float2 Resolution;
    float Time;
    float Pad;
    float4 C0, C1, C2, C3, C4, C5, C6;  // palette; missing slots repeat the last colour
    float4 P0;                          // Proportion, Softness, Distortion, Swirl
    float4 P1;                          // ShapeScale, Detail, Vignette, Opacity
    float4 P2;                          // shape style 0..8, seed, Contrast, dark
};

static const float PI = 3.14159265;

// Three vertices 0..2 make a triangle that covers the whole viewport.
float4 VSMain(uint id : SV_VertexID) : SV_Position
{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}

float Sq(float x) { return x * x; }
float Wave(float x) { return 0.5 + 0.5 * cos(x); }

float Abyss(float u, float v, float t)
{
    float dx = u + 0.08, dy = (v - 0.02) * 1.04;
    float r = sqrt(dx * dx + dy * dy) + 0.018;
    float phi = atan2(dy, dx);
    float phase = phi * 3.0 + log(r + 0.25) * 5.0 + t * 0.45 + P0.z * 1.2 * sin(r * 8.0 - phi * 2.0 + t * 0.4);
    float chromatic = pow(Wave(phase), 2.6);
    float shell = exp(-Sq((r - 0.55) / 0.42));
    float core = exp(-Sq(r / 0.40));
    float rings = pow(0.5 + 0.5 * sin(r * 26.0 - t * 0.9 + phi * 4.0), 6);
    return 0.10 + 0.32 * chromatic * shell + 0.14 * core + 0.05 * rings;
}

float Steel(float u, float v, float t)
{
    float a = -0.22;
    float wu = u * cos(a) + v * sin(a);
    float wv = -u * sin(a) + v * cos(a);
    float bands = Wave(wu * (2.2 + 2.0 * P1.x) + 0.55 * sin(wv * 2.2 - t * 0.3));
    float micro = pow(Wave(wu * (38.0 + 22.0 * P1.y) + 0.8 * sin(wv * 3.0 + t * 0.2)), 6);
    float seam = exp(-Sq((wv - 0.1 * sin(wu * 2.4 + t * 0.15)) / 0.055));
    float life = Wave(wu * 1.2 + 0.6 * sin(wv * 1.4 + t * 0.1));
    return 0.055 + 0.30 * bands + 0.10 * micro + 0.075 * seam + 0.060 * life;
}

float Ember(float u, float v, float t)
{
    float phase = v * (4.0 + 3.0 * P1.x) + 0.52 * sin(u * 2.4 + t * 0.8) + 0.24 * sin(u * 5.1 - t * 0.45);
    float heat = pow(Wave(phase * 2.0 + 0.8 * sin(u * 3.2 + t * 0.3)), 3);
    float core = exp(-Sq((u - 0.12 * sin(v * 2 + t * 0.3)) / 0.42)) * exp(-Sq((v - 0.20) / 0.76));
    float sparks = pow(0.5 + 0.5 * sin(u * 10.0 + v * 2.0 - t * 1.1), 14) * 0.060;
    float scarlet = pow(0.5 + 0.5 * sin(u * 6.0 + v * 3.0 - t * 0.9), 10) * 0.04;
    return 0.10 + 0.30 * heat + 0.18 * core + sparks + scarlet;
}

float Redshift(float u, float v, float t)
{
    float a = 0.72;
    float wu = u * cos(a) + v * sin(a);
    float curve = 0.55 * sin(wu * 2.6 - t * 0.5) + 0.18 * sin(u * 4 + t * 0.2);
    float ghost = pow(Wave(wu * (12.0 + 5.0 * P1.y) + curve), 8);
    float scarlet = pow(Wave(wu * 7.0 + 1.2 + curve * 0.5), 16) * 0.18;
    float cast = Wave(wu * 1.5 + 0.4 * sin(u * 3 - t * 0.25));
    return 0.10 + 0.34 * ghost + scarlet + 0.10 * cast;
}

float Ribbon(float u, float v, float t)
{
    float px = u * (2.6 + 2.6 * P1.x);
    float py = v * (1.8 + 2.0 * P1.y);
    float noise = Wave(px + 0.95 * sin(py + t * 0.8) + 0.35 * sin(py * 3 - t * 0.4));
    float fold = Wave(px * 1.9 - 0.72 * sin(py * 2.2 - t * 0.6) + 1.7);
    float cast = Wave(px * 0.55 - py * 1.1 + 0.8);
    float fil = pow(0.5 + 0.5 * sin(py * 9.0 + px * 2.0 + t * 1.2), 16) * 0.08;
    return 0.10 + 0.24 * noise * noise + 0.14 * fold * fold * fold + 0.10 * cast + fil;
}

float Jade(float u, float v, float t)
{
    float px = u * (3.2 + 2.0 * P1.x) + 0.42 * sin(v * 3 + t * 0.45);
    float py = v * (3.2 + 2.0 * P1.y) + 0.42 * sin(u * 2.6 - t * 0.35);
    float stream = pow(Wave(px * 1.15 + py * 0.72 + 0.8), 6);
    float pool = pow(Wave(px * 2.1 - py * 1.32 + 2.1), 9);
    float light = 0.5 + 0.5 * sin(u * 2.2 + v * 1.7 + 0.6);
    float vein = pow(Wave(px * 3.4 + py * 2.2 + 0.3), 18) * 0.10;
    float gold = pow(Wave(px * 0.7 + py * 0.4 + 1.2), 3) * 0.08;
    float v01 = 0.09 + 0.24 * light + 0.18 * stream + 0.10 * pool + vein + gold;
    // A light first colour (every channel above 180 of 255) compresses the field towards the middle.
    if (all(C0.rgb * 255 > 180)) v01 = 0.18 + 0.52 * v01;
    return v01;
}

float GoldCurtain(float u, float v, float t)
{
    float phase = u * (3.4 + 2.4 * P1.x) + 0.52 * sin(v * 2.3 + t * 0.4);
    float shafts = pow(Wave(phase * 1.55 + 0.35 * sin(v * 1.8 - t * 0.2)), 2.2);
    float fila = pow(Wave(phase * (5.0 + 3.0 * P1.y) + 0.6), 6);
    float depth = Wave(v * 1.35 + 0.3 * sin(u * 3 - t * 0.2));
    float motes = pow(Wave(phase * 2.4 + v * 2.0 + 0.9), 12) * 0.06;
    return 0.08 + 0.30 * shafts + 0.10 * fila + 0.08 * depth + motes;
}

float RoseLattice(float u, float v, float t)
{
    float su = (u + v) * (2.8 + 2.0 * P1.x);
    float sv = (u - v) * (2.8 + 2.0 * P1.y);
    float w = sin(sv + t * 0.4);
    float chromatic = pow(Wave(su + 0.55 * w), 8) * 0.5 + pow(Wave(sv + 0.55 * sin(su - t * 0.3)), 8) * 0.5;
    float cast = Wave(u * 1.4 - v * 1.2 + 0.4 * sin(u * 2 + t * 0.2));
    float facet = pow(Wave(su * 0.7 + sv * 0.7 + 0.8), 3) * 0.08;
    return 0.08 + 0.24 * chromatic + 0.10 * cast + facet;
}

float Monolith(float u, float v, float t)
{
    float r = sqrt(u * u + v * v) + 0.02;
    float a = atan2(v, u);
    // 6 to 10 whole sectors for ShapeScale 0..1.
    float bands = 6.0 + floor(P1.x * 4.0);
    float angular = Wave(floor((a + PI) / (PI * 2) * bands) * 1.7 + r * (3 + 2 * P1.y) + 0.45 * sin(r * 5 - t * 0.3));
    float sharp = pow(Wave(a * bands + 0.4 * sin(r * 7 - t * 0.4)), 12);
    float life = 0.5 + 0.5 * sin(a * 3 - r * 2.2 + t * 0.2);
    float cast = 0.5 + 0.5 * sin(u * 2.4 + v * 1.3 + t * 0.15);
    return 0.10 + 0.22 * angular + 0.14 * life + 0.10 * sharp + 0.06 * cast;
}

float Evaluate(float u, float v, float time)
{
    // Only the seed's low 16 bits count, mapped onto 0..2π.
    float seed = time * 0.42 + ((uint)P2.y & 0xffff) / 65535.0 * PI * 2;
    float driftT = time * 0.62;
    float breathe = 1 + 0.034 * sin(driftT * 0.55);
    u = u * breathe * 2.8 + 0.28 * sin(driftT);
    v = v * breathe * 2.8 + 0.19 * cos(driftT * 0.83);
    switch ((int)P2.x)
    {
        case 0: return Abyss(u, v, seed);
        case 1: return Steel(u, v, seed);
        case 2: return Ember(u, v, seed);
        case 3: return Redshift(u, v, seed);
        case 5: return Jade(u, v, seed);
        case 6: return GoldCurtain(u, v, seed);
        case 7: return RoseLattice(u, v, seed);
        case 8: return Monolith(u, v, seed);
        default: return Ribbon(u, v, seed);
    }
}

float4 PSMain(float4 pos : SV_Position) : SV_Target
{
    float3 pal[7] = { C0.rgb, C1.rgb, C2.rgb, C3.rgb, C4.rgb, C5.rgb, C6.rgb };
    // The palette's real length: the slot after the last change of colour.
    int n = 1;
    [unroll] for (int k = 1; k < 7; k++) if (any(pal[k] != pal[k - 1])) n = k + 1;

    // SV_Position holds pixel centres, so this samples exactly as the CPU loop does.
    float2 g = pos.xy / Resolution;
    float f = Evaluate((g.x - 0.5) * 7.1 * 1.267605633802817, (g.y - 0.5) * 7.1, Time);
    // Contrast 0 darkens midtones (exponent 1.15), contrast 1 lifts them (0.60).
    f = pow(saturate(f), 1.15 - 0.55 * saturate(P2.z));
    if (P1.z > 0)
        f *= 1 - P1.z * smoothstep(0.25, 0.88, length(g - 0.5) * 1.35);

    float3 color = pal[0];
    if (n > 1)
    {
        // The ramp: the squeezed field picks a palette segment, blended by Softness.
        float x = clamp(0.10 + 0.52 * (0.5 + (saturate(f) - 0.5) * 0.45), 0, 0.999999) * (n - 1);
        int i = (int)x;
        float blend = 0.22 + 0.62 * saturate(P0.y);
        float3 ramp = lerp(pal[i], pal[min(i + 1, n - 1)], smoothstep(0.5 - blend * 0.5, 0.5 + blend * 0.5, x - i));
        color = lerp(lerp(pal[0], pal[1], 0.5), ramp, 0.5);
        color = lerp(color, pal[n - 1], pow(saturate(f), 4) * 0.35);
    }
    // The same brightness pulse of up to ±3.2% for every pixel of a frame.
    color = saturate(color * (1 + 0.032 * sin(Time * 0.62 * 0.47)));
    return float4(color, 1);
}
