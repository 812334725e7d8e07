// Two-pass blur of _MainTex (BlurTexture): pass 0 blurs along x, pass 1 along y.
Shader "Hidden/VacuumShaders/Mesh Materializer/Blur"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
    }

    CGINCLUDE
    #include "UnityCG.cginc"

    sampler2D _MainTex;
    float4 _MainTex_TexelSize;

    fixed4 blur(float2 uv, float2 step)
    {
        return tex2D(_MainTex, uv) * 0.4
             + (tex2D(_MainTex, uv + step) + tex2D(_MainTex, uv - step)) * 0.2
             + (tex2D(_MainTex, uv + step * 2) + tex2D(_MainTex, uv - step * 2)) * 0.1;
    }

    fixed4 fragX(v2f_img i) : SV_Target { return blur(i.uv, float2(_MainTex_TexelSize.x, 0)); }
    fixed4 fragY(v2f_img i) : SV_Target { return blur(i.uv, float2(0, _MainTex_TexelSize.y)); }
    ENDCG

    SubShader
    {
        ZTest Always Cull Off ZWrite Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment fragX
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment fragY
            ENDCG
        }
    }
}
