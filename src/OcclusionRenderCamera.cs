using UnityEngine;

namespace VacuumShaders.MeshMaterializer.Internal
{
    /// <summary>
    /// Sits on the occlusion camera. After the camera renders it averages the rendered pixels into vertexAOValue and clears isRendering, which the generator waits on.
    /// </summary>
    public class OcclusionRenderCamera : MonoBehaviour
    {
        public bool isRendering;
        public Color vertexAOValue;

        void OnPostRender()
        {
            RenderTexture target = GetComponent<Camera>().targetTexture;

            // ReadPixels reads the active render texture, which the generator binds to the target
            Texture2D readback = new Texture2D(target.width, target.height, TextureFormat.ARGB32, false);
            readback.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);

            Color[] pixels = readback.GetPixels();
            Color sum = Color.clear;
            for (int i = 0; i < pixels.Length; i++)
                sum += pixels[i];
            vertexAOValue = sum / pixels.Length;

            Object.DestroyImmediate(readback);
            isRendering = false;
        }
    }
}
