/*
 * Holds the state of the conversion in progress as static fields of MMGenerator. ConvertMesh or
 * ConvertTerrain stores the renderer or terrain and every settings object here first, then runs
 * the checks and generators, which read these fields instead of taking parameters. Because the
 * fields are static and shared, values stay until the next conversion overwrites them or Cleanup()
 * clears them. A second conversion started before the first returns would overwrite the first
 * one's inputs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.MeshMaterializer
{
    public static partial class MMGenerator
    {
        #region STATE

        // Set by a conversion's start, read by the checks and generators, cleared by Cleanup().
        static ProgressFunction callback;

        static Renderer renderer;
        static Terrain terrain;
        /// <summary>
        /// ConvertMesh does not assign this itself; it passes it by ref to GenerateFlat after
        /// CheckForMeshErrors() has returned Ok.
        /// </summary>
        static Mesh origMesh;

        static MMData_SurfaceInfo mmSurfaceInfo;
        static MMData_TerrainToMesh mmTerrainToMesh;
        static MMData_MeshTextureAndColor mmMeshMainTexture;
        static MMData_TerrainTexture mmTerrainTexture;
        static MMData_IndirectLighting mmIndirectLighting;
        static MMData_Lightmap mmLightmap;
        static MMData_AmbientOcclusion mmAmbientOcclusion;
        static MMData_MeshDisplace mmMeshDisplace;
        static MMData_Optimize mmOptimize;

        static List<CONVERTION_INFO> buildInfo;
        static List<string> buildInfoFull;

        static PerSubMeshData[] perSubMeshData;
        static Color[] tintColors;

        static Texture2D[] mainTextures;
        static Vector2[] mainTextures_Scale;
        static Vector2[] mainTextures_Offset;
        static int[] mainTexturesIDs;

        static Texture2D[] secondTextures;
        static Vector2[] secondTextures_Scale;
        static Vector2[] secondTextures_Offset;
        static int[] secondTexturesIDs;

        static Texture2D[] displaceTextures;
        static Vector2[] displaceTextures_Scale;
        static Vector2[] displaceTextures_Offset;
        static int[] displaceTexturesIDs;

        static Texture2D lightMapTexture;
        static Vector4 lightMapTextureOffset;

        static Texture2D[] splatmaps;
        static Vector2[] splatmapSize;
        static Vector2[] splatmapOffset;

        static List<Texture2D> proceduralTextures;
        static Cubemap indirectLightingMipmapCube;
        static Cubemap indirectLightingOriginalCube;
        static Texture2D terrainAmbientOcclussionTexture;
        /// <summary>
        /// ConvertTerrain creates this with the terrain's position, rotation and scale before
        /// GenerateTerrain() runs, so the generator can place things as the terrain is placed.
        /// </summary>
        static Transform terrainOriginalTransform;
        static GameObject occlusionGO;
        static bool aoDirtTextureCanBeBaked;

        // A flat mesh has three vertices per triangle, so 65000 vertices allow 21666 triangles.
        static int maxVertexCount = 65000;
        static Vector2 halfVector = new Vector2(0.5f, 0.5f);

        #endregion
    }
}
