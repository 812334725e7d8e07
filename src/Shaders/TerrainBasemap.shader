// Builds a terrain basemap (ExtractTerrainBasemap). _MainTex is the running sum. Pass 0 adds the
// diffuse splat, pass 1 the normal splat, each tiled by _V_T2M_Splat_uvScale (xy scale, zw
// offset) and weighted by channel _V_T2M_ChannelIndex of _V_T2M_Control. Pass 2 turns the summed
// normals into the output normal map.
Shader "Hidden/VacuumShaders/Terrain To Mesh/Basemap"
{
    Properties
    {
        _MainTex ("Sum", 2D) = "black" {}
        _V_T2M_Control ("Control", 2D) = "black" {}
        _V_T2M_ChannelIndex ("Channel Index", Int) = 0
        _V_T2M_Splat_D ("Diffuse", 2D) = "black" {}
        _V_T2M_Splat_N ("Normal", 2D) = "bump" {}
        _V_T2M_Splat_uvScale ("UV Scale", Vector) = (1, 1, 0, 0)
    }

    CGINCLUDE
    #include "UnityCG.cginc"

    sampler2D _MainTex;
    sampler2D _V_T2M_Control;
    int _V_T2M_ChannelIndex;
    sampler2D _V_T2M_Splat_D;
    sampler2D _V_T2M_Splat_N;
    float4 _V_T2M_Splat_uvScale;

    float weight(float2 uv)
    {
        float4 mask = float4(_V_T2M_ChannelIndex == 0, _V_T2M_ChannelIndex == 1, _V_T2M_ChannelIndex == 2, _V_T2M_ChannelIndex == 3);
        return dot(tex2D(_V_T2M_Control, uv), mask);
    }

    float2 splatUV(float2 uv) { return uv * _V_T2M_Splat_uvScale.xy + _V_T2M_Splat_uvScale.zw; }

    fixed4 fragDiffuse(v2f_img i) : SV_Target
    {
        return tex2D(_MainTex, i.uv) + tex2D(_V_T2M_Splat_D, splatUV(i.uv)) * weight(i.uv);
    }

    fixed4 fragNormal(v2f_img i) : SV_Target
    {
        return tex2D(_MainTex, i.uv) + tex2D(_V_T2M_Splat_N, splatUV(i.uv)) * weight(i.uv);
    }

    fixed4 fragOutput(v2f_img i) : SV_Target
    {
        float3 n = normalize(tex2D(_MainTex, i.uv).rgb * 2 - 1);
        return fixed4(n * 0.5 + 0.5, 1);
    }
    ENDCG

    SubShader
    {
        ZTest Always Cull Off ZWrite Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment fragDiffuse
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment fragNormal
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment fragOutput
            ENDCG
        }
    }
}
