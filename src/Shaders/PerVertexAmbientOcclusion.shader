// Replacement shader for the occlusion camera (GenerateMeshAO_OcclusionRender). The camera
// clears to white, the unoccluded value, and its far plane is the occlusion distance, so every
// surface this shader draws in front of a vertex darkens it.
Shader "Hidden/VacuumShaders/Per-Vertex Ambient Occlusion"
{
    SubShader
    {
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            float4 vert(float4 vertex : POSITION) : SV_POSITION
            {
                return UnityObjectToClipPos(vertex);
            }

            fixed4 frag() : SV_Target
            {
                return fixed4(0, 0, 0, 1);
            }
            ENDCG
        }
    }
}
