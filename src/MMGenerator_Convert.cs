using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.MeshMaterializer
{
    public static partial class MMGenerator
    {
        /// <summary>
        /// Converts the mesh of a MeshRenderer or SkinnedMeshRenderer into a flat mesh with the surface baked into vertex colors
        /// </summary>
        /// <param name="_renderer">Renderer of the mesh</param>
        /// <param name="_surfaceInfo">Surface settings</param>
        /// <param name="_meshTextureAndColor">Texture, tint and vertex color settings</param>
        /// <param name="_meshDisplace">Displace settings</param>
        /// <param name="_indirectLighting">Indirect lighting settings</param>
        /// <param name="_ambientOcclusion">Ambient Occlusion settings</param>
        /// <param name="_lightmap">Lightmap settings</param>
        /// <param name="_optimize">Optimize settings</param>
        /// <param name="_callback">Progress function, or null</param>
        /// <param name="_buildInfo">Conversion info codes</param>
        /// <param name="_buildInfoFull">Conversion messages</param>
        /// <returns>
        /// Generated mesh, or null if the renderer can not be converted
        /// </returns>
        public static Mesh ConvertMesh(Renderer _renderer, MMData_SurfaceInfo _surfaceInfo, MMData_MeshTextureAndColor _meshTextureAndColor, MMData_MeshDisplace _meshDisplace, MMData_IndirectLighting _indirectLighting, MMData_AmbientOcclusion _ambientOcclusion, MMData_Lightmap _lightmap, MMData_Optimize _optimize, ProgressFunction _callback, out List<CONVERTION_INFO> _buildInfo, out List<string> _buildInfoFull)
        {
            renderer = _renderer;
            mmSurfaceInfo = _surfaceInfo;
            mmMeshMainTexture = _meshTextureAndColor;
            mmMeshDisplace = _meshDisplace;
            mmIndirectLighting = _indirectLighting;
            mmAmbientOcclusion = _ambientOcclusion;
            mmLightmap = _lightmap;
            mmOptimize = _optimize;
            callback = _callback;

            CONVERTION_INFO info = CheckForMeshErrors();

            // GenerateFlat() ends with Cleanup(), which clears both lists
            _buildInfo = buildInfo;
            _buildInfoFull = buildInfoFull;

            if (info != CONVERTION_INFO.Ok)
            {
                Cleanup();
                return null;
            }

            return GenerateFlat(ref origMesh);
        }

        /// <summary>
        /// Converts a Terrain into a mesh with the surface baked into vertex colors
        /// </summary>
        /// <param name="_terrain">Terrain to convert</param>
        /// <param name="_surfaceInfo">Surface settings</param>
        /// <param name="_terrainToMesh">Terrain grid settings</param>
        /// <param name="_terrainTexture">Terrain texture settings</param>
        /// <param name="_indirectLighting">Indirect lighting settings</param>
        /// <param name="_ambientOcclusion">Ambient Occlusion settings</param>
        /// <param name="_lightmap">Lightmap settings</param>
        /// <param name="_optimize">Optimize settings</param>
        /// <param name="_callback">Progress function, or null</param>
        /// <param name="_buildInfo">Conversion info codes</param>
        /// <param name="_buildInfoFull">Conversion messages</param>
        /// <returns>
        /// Generated mesh, or null if the terrain can not be converted
        /// </returns>
        public static Mesh ConvertTerrain(Terrain _terrain, MMData_SurfaceInfo _surfaceInfo, MMData_TerrainToMesh _terrainToMesh, MMData_TerrainTexture _terrainTexture, MMData_IndirectLighting _indirectLighting, MMData_AmbientOcclusion _ambientOcclusion, MMData_Lightmap _lightmap, MMData_Optimize _optimize, ProgressFunction _callback, out List<CONVERTION_INFO> _buildInfo, out List<string> _buildInfoFull)
        {
            terrain = _terrain;
            mmSurfaceInfo = _surfaceInfo;
            mmTerrainToMesh = _terrainToMesh;
            mmTerrainTexture = _terrainTexture;
            mmIndirectLighting = _indirectLighting;
            mmAmbientOcclusion = _ambientOcclusion;
            mmLightmap = _lightmap;
            mmOptimize = _optimize;
            callback = _callback;

            Mesh mesh = null;
            if (CheckForTerrainErrors() == CONVERTION_INFO.Ok)
            {
                // The AO raycast adds its collider here; Cleanup() destroys it
                terrainOriginalTransform = new GameObject("terrainOriginalTransform").transform;
                terrainOriginalTransform.position = terrain.transform.position;
                terrainOriginalTransform.rotation = terrain.transform.rotation;
                terrainOriginalTransform.localScale = terrain.transform.localScale;

                mesh = GenerateTerrain();
            }

            _buildInfo = buildInfo;
            _buildInfoFull = buildInfoFull;

            Cleanup();
            return mesh;
        }
    }
}
