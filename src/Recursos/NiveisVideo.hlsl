// Source of NiveisVideo.ps (ps_2_0), the effect in Infra/NiveisVideo.cs: maps TV-range video
// (black 16, white 235) to full range. WPF hands the effect premultiplied colour.
sampler2D Entrada : register(s0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 cor = tex2D(Entrada, uv);
    cor.rgb = min(saturate(cor.rgb * (255.0 / 219.0) - cor.a * (16.0 / 219.0)), cor.a);
    return cor;
}
