using System;
using System.Collections.Generic;

using UnityEngine;


#if UNITY_EDITOR
using UnityEditor;
#endif

#if UNITY_5_3_OR_NEWER
using UnityEngine.SceneManagement;
#endif

#pragma warning disable 219, 162, 429

namespace VacuumShaders.MeshMaterializer
{
    /// <summary>
    /// Interface between Mesh Materializer
    /// </summary>
    public static partial class MMGenerator
    {
        /// <summary>
        /// Checks terrain conversion settings for errors and disables features that can not be baked. All messages are collected in build info
        /// </summary>
        /// <returns>Terrain Conversion Info</returns>
        static CONVERTION_INFO CheckForTerrainErrors()
        {    
            buildInfo = new List<CONVERTION_INFO>();
            buildInfoFull = new List<string>();

            if (mmTerrainToMesh == null || !mmTerrainToMesh.isEnabled)
            {
                buildInfo.Add(CONVERTION_INFO.TerrainToMesh_Is_Not_Active);
                buildInfoFull.Add("Terrain To Mesh converter is not active");
                return CONVERTION_INFO.TerrainToMesh_Is_Not_Active; 
            }           

            if (terrain == null)
            {
                buildInfo.Add(CONVERTION_INFO.Terrain_Is_Not_Valid);
                buildInfoFull.Add("Terrain is null");
                return CONVERTION_INFO.Terrain_Is_Not_Valid;
            }


            int vertexCount;
            if (mmSurfaceInfo.surfaceType == MMData_SurfaceInfo.SURFACE_TYPE.Flat)
            {
                vertexCount = mmTerrainToMesh.GetVertexCountPerChunk(mmSurfaceInfo.surfaceType);

                if (vertexCount > maxVertexCount)
                {
                    buildInfo.Add(CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded);
                    buildInfoFull.Add("(" + terrain.name + ") mesh can not be flattened bacause generated mesh vertex count will be more than 65,000");
                    return CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded;
                }
            }


           //terrain texture
          
            if (mmTerrainTexture.isEnabled)
            { 
                if (terrain.terrainData.splatPrototypes.Length == 0) //there are no terrain textures to bake
                {
                    buildInfo.Add(CONVERTION_INFO.Terrain_Has_No_Textures);
                    buildInfoFull.Add("(" + terrain.name + ") has no splat textures. Terrain texture will not be baked.");
                    mmTerrainTexture.isEnabled = false;
                }
            }

            if (mmTerrainTexture.isEnabled)
            {
                for (int i = 0; i < terrain.terrainData.splatPrototypes.Length; i++)
                {
                    if (terrain.terrainData.splatPrototypes[i].texture == null)
                    {
                        buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Null);
                        buildInfoFull.Add("(" + terrain.name + ") splat texture [" + i + "] is null. Terrain texture will not be baked.");
                        mmTerrainTexture.isEnabled = false;
                        break;
                    }
                    else
                    {
                        if (!IsTextureReadable(terrain.terrainData.splatPrototypes[i].texture))
                        {
                            buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Not_Readable);
                            buildInfoFull.Add("(" + terrain.name + ") splat texture (" + terrain.terrainData.splatPrototypes[i].texture.name + ") is not readable. Terrain texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                            mmTerrainTexture.isEnabled = false;
                            break;
                        }

                        try
                        {
                            terrain.terrainData.splatPrototypes[i].texture.GetPixel(0, 0);
                        }
                        catch
                        {
                            buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Not_Readable);
                            buildInfoFull.Add("(" + terrain.name + ") splat texture (" + terrain.terrainData.splatPrototypes[i].texture.name + ") is not readalbe. Terrain texture will not be baked.");
                            mmTerrainTexture.isEnabled = false;
                            break;
                        }
                    }
                }
            }




            if (mmTerrainTexture.isEnabled)
            {
                splatmaps = new Texture2D[terrain.terrainData.splatPrototypes.Length];
                splatmapSize = new Vector2[terrain.terrainData.splatPrototypes.Length];
                splatmapOffset = new Vector2[terrain.terrainData.splatPrototypes.Length];

                for (int i = 0; i < splatmaps.Length; i++)
                {
                    splatmaps[i] = terrain.terrainData.splatPrototypes[i].texture;
                    splatmaps[i].wrapMode = TextureWrapMode.Repeat;

                    splatmapSize[i] = terrain.terrainData.splatPrototypes[i].tileSize;
                    splatmapOffset[i] = terrain.terrainData.splatPrototypes[i].tileOffset;                  
                }

                for (int i = 0; i < splatmaps.Length; i++)
                {
                    if (mmTerrainTexture.useMipmap)
                    {
                        if (splatmaps[i].mipmapCount == 1)
                        {
                            buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Has_No_Mipmaps);
                            buildInfoFull.Add("(" + terrain.name + ") splat texture (" + terrain.terrainData.splatPrototypes[i].texture.name + ") has no mipmaps. Terrain texture will be baked without mipmaps.");
                            splatmaps[i] = UnityEngine.Object.Instantiate(splatmaps[i]);
                        }
                        else
                        {
                            int mipmapLevel = (int)Mathf.Lerp(1f, splatmaps[i].mipmapCount - 1, mmTerrainTexture.mipmapBias);
                            splatmaps[i] = GetTextureByMipmap(splatmaps[i], mipmapLevel);
                        }
                    }


                    if (mmTerrainTexture.useBlur)
                    {
                        if (SystemInfo.supportsRenderTextures == false)
                        {
                            buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                            buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                            mmTerrainTexture.useBlur = false;
                        }
                        else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                            buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Mesh Materializer/Blur' is missing. Blur will be disabled");
                            mmTerrainTexture.useBlur = false;
                        }

                    }

                    if (mmTerrainTexture.useBlur)
                    {
                        Texture2D blurRes = null;
                        BlurTexture(splatmaps[i], mmTerrainTexture.blurAmount, mmTerrainTexture.blurDownSample, ref blurRes);

                        if (!mmTerrainTexture.useMipmap)
                        {
                            splatmaps[i] = new Texture2D(blurRes.width, blurRes.height);
                        }
                        else
                        {
                            splatmaps[i].Resize(blurRes.width, blurRes.height);
                        }
                        splatmaps[i].SetPixels(blurRes.GetPixels());
                        splatmaps[i].Apply();
                        splatmaps[i].wrapMode = TextureWrapMode.Clamp;
                        UnityEngine.Object.DestroyImmediate(blurRes);
                    }
                }
            }

            //calculate indirect lighting
          

            if (mmIndirectLighting.isEnabled)
            { 
                if (mmIndirectLighting.solver == MMData_IndirectLighting.SOLVER.SceneSkybox)
                {
                    if (SystemInfo.supportsRenderTextures == false)
                    {
                        buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                        buildInfoFull.Add("Indirect Lighting solver 'SceneSkybox' requires RenderTexture support.\nIndirect Lighting will not be calculated.");
                        mmIndirectLighting.isEnabled = false;
                    }
                }
                else
                if (mmIndirectLighting.solver == MMData_IndirectLighting.SOLVER.CubeMap)
                {
                    if (mmIndirectLighting.cubeMap == null)
                    {
                        buildInfo.Add(CONVERTION_INFO.Invalid_Cubemap);
                        buildInfoFull.Add("IBL cube map is null. IBL will not be baked.");
                        mmIndirectLighting.solver = MMData_IndirectLighting.SOLVER.SolidColor;
                    }
                    else
                    {
                        if (IsTextureReadable(mmIndirectLighting.cubeMap))
                        {
                            try
                            {
                                mmIndirectLighting.cubeMap.GetPixels(CubemapFace.NegativeX);
                            }
                            catch
                            {
                                buildInfo.Add(CONVERTION_INFO.Cubemap_Is_Not_Readable);
                                buildInfoFull.Add("IBL cube map (" + mmIndirectLighting.cubeMap.name + ") texture is not readable. IBL will not be baked.");
                                mmIndirectLighting.isEnabled = false;
                            }
                        }
                        else
                        {
                            buildInfo.Add(CONVERTION_INFO.Cubemap_Is_Not_Readable);
                            buildInfoFull.Add("IBL cube map (" + mmIndirectLighting.cubeMap.name + ") texture is not readable. IBL will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                            mmIndirectLighting.solver = MMData_IndirectLighting.SOLVER.SolidColor;
                        }      
                    }
                }
            }


            //Ambient Occlusion
            if (mmAmbientOcclusion.isEnabled)
            {
                if (mmAmbientOcclusion.solver == MMData_AmbientOcclusion.SOLVER.OcclusionRender)
                {
                    {
                        //render textures not supported
                        if (SystemInfo.supportsRenderTextures == false)
                        {
                            buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                            buildInfoFull.Add("Ambient Occlusion solver 'Occlusion Render' requires RenderTexture support.\nAmbient Occlusion will be calculated using 'Raycast' solver.");
                            mmAmbientOcclusion.solver = MMData_AmbientOcclusion.SOLVER.Raycast;
                            mmAmbientOcclusion.rayCount = 64;
                            mmAmbientOcclusion.range = 1f;
                              

                        }
                        else if (Shader.Find("Hidden/VacuumShaders/Per-Vertex Ambient Occlusion") == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Missing_Ambient_Occlusion_Shader);
                            buildInfoFull.Add("Ambient Occlusion solver 'Occlusion Render' requires 'Hidden/VacuumShaders/Per-Vertex Ambient Occlusion' shader.\nAmbient Occlusion will be calculated using 'Raycast' solver.");
                            mmAmbientOcclusion.solver = MMData_AmbientOcclusion.SOLVER.Raycast;
                            mmAmbientOcclusion.rayCount = 64;
                            mmAmbientOcclusion.range = 1f;
                        }    
                    }
                }


                //dirt texture
                {
                    aoDirtTextureCanBeBaked = mmAmbientOcclusion.useDirtTexture;


                    if (aoDirtTextureCanBeBaked)
                    {
                        if (mmAmbientOcclusion.dirtTexture == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Dirt_Texture_Is_Null);
                            buildInfoFull.Add("AO DirtTexture is null. AO DirtTexture will not be baked.");
                            aoDirtTextureCanBeBaked = false;
                        }
                    }

                    if (aoDirtTextureCanBeBaked)
                    {

                        if (!IsTextureReadable(mmAmbientOcclusion.dirtTexture))
                        {
                            buildInfo.Add(CONVERTION_INFO.Dirt_Texture_Is_Not_Readable);
                            buildInfoFull.Add("AO DirtTexture (" + mmAmbientOcclusion.dirtTexture.name + ") is not readable. AO DirtTexture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                            aoDirtTextureCanBeBaked = false;
                        }



                        if (aoDirtTextureCanBeBaked)
                        {
                            try
                            {
                                mmAmbientOcclusion.dirtTexture.GetPixelBilinear(0, 0);
                            }
                            catch
                            {
                                buildInfo.Add(CONVERTION_INFO.Dirt_Texture_Is_Not_Readable);
                                buildInfoFull.Add("AO DirtTexture (" + mmAmbientOcclusion.dirtTexture.name + ") is not readable. AO DirtTexture will not be baked.");
                                aoDirtTextureCanBeBaked = false;
                            }
                        }

                        if (aoDirtTextureCanBeBaked)
                        {
                            if (mmAmbientOcclusion.dirtTextureUVScale != 1f && mmAmbientOcclusion.dirtTexture.wrapMode == TextureWrapMode.Clamp)
                            {
                                buildInfoFull.Add("AO DirtTexture (" + mmAmbientOcclusion.dirtTexture.name + ") WrapMode == Clamp, uv scale will have wrong effect.");
                            }
                        }
                    }                

                }

                if (mmAmbientOcclusion.exportResults && mmAmbientOcclusion.useBlur)
                {
                    if (SystemInfo.supportsRenderTextures == false)
                    {
                        buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                        buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                        mmAmbientOcclusion.useBlur = false;
                    }
                    else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                    {
                        buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                        buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Mesh Materializer/Blur' is missing. Blur will be disabled");
                        mmAmbientOcclusion.useBlur = false;
                    }
                }
            }

            //lightmap
           

            if (mmLightmap.isEnabled)
            {
              

                lightMapTextureOffset = terrain.lightmapScaleOffset;
                
                LightmapData lightMapData = null;
                try
                {
                    lightMapData = LightmapSettings.lightmaps[terrain.lightmapIndex];
                }
                catch
                {
                    buildInfo.Add(CONVERTION_INFO.Terrain_Invalid_Lightmap_Index);
                    buildInfoFull.Add("(" + terrain.name + ") is not lightmapped. Lightmap will not be baked.");
                    mmLightmap.isEnabled = false;
                }
                
                if (mmLightmap.isEnabled)
                if (lightMapData.lightmapFar == null)
                {
                    buildInfo.Add(CONVERTION_INFO.Lightmap_Texture_Is_Null);
                    buildInfoFull.Add("(" + terrain.name + ") lightmap texture is null. Lightmap will not be baked.");
                    mmLightmap.isEnabled = false;
                }


                if (mmLightmap.isEnabled)
                {
                    if (IsTextureReadable(lightMapData.lightmapFar))
                    {
                        try
                        {
                            lightMapData.lightmapFar.GetPixel(0, 0);
                        }
                        catch
                        {
                            buildInfo.Add(CONVERTION_INFO.Terrain_Lightmap_Is_Not_Readable);
                            buildInfoFull.Add("(" + terrain.name + ") lightmap texture is not readable. Lightmap will not be baked.");
                            mmLightmap.isEnabled = false;
                        }
                    }
                    else
                    {
                        buildInfo.Add(CONVERTION_INFO.Terrain_Lightmap_Is_Not_Readable);
                        buildInfoFull.Add("(" + terrain.name + ") lightmap texture is not readable. Lightmap will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                        mmLightmap.isEnabled = false;
                    }
                }


                if (mmLightmap.isEnabled)
                {
                    if (lightMapData != null)
                    {
                        if (lightMapData.lightmapFar != null)
                        {
                            lightMapTexture = lightMapData.lightmapFar;


                            if (mmLightmap.useMipmap)
                            {
                                if (lightMapTexture.mipmapCount == 1)
                                {
                                    buildInfo.Add(CONVERTION_INFO.Lightmap_Has_No_Mipmaps);
                                    buildInfoFull.Add("(" + terrain.name + ") lightmap texture has no mipmaps. Lightmap will be baked without mipmaps.");
                                    lightMapTexture = UnityEngine.Object.Instantiate(lightMapTexture);
                                }
                                else
                                {
                                    int mipmapLevel = (int)Mathf.Lerp(1f, lightMapTexture.mipmapCount - 1, mmLightmap.mipmapBias);

                                    lightMapTexture = GetTextureByMipmap(lightMapTexture, mipmapLevel);
                                    lightMapTexture.wrapMode = TextureWrapMode.Clamp;
                                }
                            }


                            if (mmLightmap.useBlur)
                            {
                                if (SystemInfo.supportsRenderTextures == false)
                                {
                                    buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                    buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                                    mmLightmap.useBlur = false;
                                }
                                else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                                {
                                    buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                    buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Mesh Materializer/Blur' is missing. Blur will be disabled");
                                    mmLightmap.useBlur = false;
                                }


                            }


                            if (mmLightmap.useBlur)
                            {
                                Texture2D blurRes = null;

                                BlurTexture(lightMapTexture, mmLightmap.blurAmount, mmLightmap.blurDownSample, ref blurRes);

                                if (!mmLightmap.useMipmap)
                                {
                                    lightMapTexture = new Texture2D(blurRes.width, blurRes.height);
                                }
                                else
                                {
                                    lightMapTexture.Resize(blurRes.width, blurRes.height);
                                }
                                lightMapTexture.SetPixels(blurRes.GetPixels());
                                lightMapTexture.Apply();
                                lightMapTexture.wrapMode = TextureWrapMode.Clamp;


                                UnityEngine.Object.DestroyImmediate(blurRes);

                            }
                        }
                    }
                    else
                    {
                        mmLightmap.isEnabled = false;
                    }
                }
            }

          


            if (buildInfo.Count == 0)
            {
                buildInfo.Add(CONVERTION_INFO.Ok);
            }

            if (buildInfoFull.Count == 0)
            {
                buildInfoFull.Add("(" + terrain.name + ") successful conversation");
            }

            return CONVERTION_INFO.Ok;
        }



        static void Cleanup()
        {
            callback = null;

            renderer = null;
            terrain = null;
            origMesh = null;

            

            if (mainTextures != null)
            {
                for (int i = mainTextures.Length - 1; i >= 0; i--)
                { 
                    if (mmMeshMainTexture != null && mmMeshMainTexture.isEnabled)
                    {
                        if (mmMeshMainTexture.texture_1_useMipmap || mmMeshMainTexture.texture_1_useBlur)
                        {
                            UnityEngine.Object.DestroyImmediate(mainTextures[i], true);
                        }
                        else
                        {
                            mainTextures[i] = null;
                        }
                    }
                    else
                    {
                        mainTextures[i] = null;
                    }
                }
            }

            if (secondTextures != null)
            {
                for (int i = secondTextures.Length - 1; i >= 0; i--)
                {                    
                    if (mmMeshMainTexture != null && !string.IsNullOrEmpty(mmMeshMainTexture.texture_2_Name))
                    {
                        if (mmMeshMainTexture.texture_2_useMipmap || mmMeshMainTexture.texture_2_useBlur)
                        {
                            UnityEngine.Object.DestroyImmediate(secondTextures[i], true);
                        }
                        else
                        {
                            secondTextures[i] = null;
                        }
                    }
                    else
                    {
                        secondTextures[i] = null;
                    }
                }
            }
            
                       

            if (displaceTextures != null)
            {
                for (int i = displaceTextures.Length - 1; i >= 0; i--)
                {
                    if (mmMeshDisplace != null && mmMeshDisplace.isEnabled )
                    {
                        if (mmMeshDisplace.useMipmap || mmMeshDisplace.useBlur)
                        {
                            UnityEngine.Object.DestroyImmediate(displaceTextures[i], true);
                        }
                        else
                        {
                            displaceTextures[i] = null;
                        }
                    }
                    else
                    {
                        displaceTextures[i] = null;
                    }
                }
            }

            

            tintColors = null;

            if (lightMapTexture != null)
            {
               
                if (mmLightmap != null && mmLightmap.isEnabled)
                {
                    if (mmLightmap.useMipmap || mmLightmap.useBlur)
                    {
                        UnityEngine.Object.DestroyImmediate(lightMapTexture, true);
                    }
                    else
                    {
                        lightMapTexture = null;
                    }
                }
                else
                {
                    lightMapTexture = null;
                }
            }  
            
            perSubMeshData = null;
           



            if (splatmaps != null)
            {
                for (int i = splatmaps.Length - 1; i >= 0; i-- )
                {                    
                    if (mmTerrainTexture != null && mmTerrainTexture.isEnabled)
                    {                       
                        if (mmTerrainTexture.useMipmap || mmTerrainTexture.useBlur)
                        {
                            UnityEngine.Object.DestroyImmediate(splatmaps[i]);
                        }
                        else
                        {
                            splatmaps[i] = null;
                        }
                    }
                    else
                    {
                       splatmaps[i] = null;                        
                    }
                    
                }
               
            }
            
            splatmapSize = null;
            splatmapOffset = null;


            if (proceduralTextures != null && proceduralTextures.Count > 0)
            {
                for (int i = proceduralTextures.Count - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(proceduralTextures[i]);
                }

                proceduralTextures = null;
            }
           


            if (indirectLightingMipmapCube != null)
            {
                UnityEngine.Object.DestroyImmediate(indirectLightingMipmapCube);
                mmIndirectLighting.cubeMap = indirectLightingOriginalCube;
            }

          
                       
            if (terrainAmbientOcclussionTexture != null )
            {
                if (mmAmbientOcclusion == null || !mmAmbientOcclusion.isEnabled || !mmAmbientOcclusion.exportResults)
                {
                    UnityEngine.Object.DestroyImmediate(terrainAmbientOcclussionTexture);
                    terrainAmbientOcclussionTexture = null;
                }
            }



            if (terrainOriginalTransform != null)
            {
                UnityEngine.Object.DestroyImmediate(terrainOriginalTransform.gameObject);
            }

             if (occlusionGO != null)
             {
                 UnityEngine.Object.DestroyImmediate(occlusionGO);
             }

            //convertion info
            buildInfo = null;
            buildInfoFull = null;

            //Componenets
            mmSurfaceInfo = null;
            mmTerrainToMesh = null;
            mmMeshMainTexture = null;
            mmTerrainTexture = null;
            mmIndirectLighting = null;
            mmLightmap = null;
            mmAmbientOcclusion = null;
            mmMeshDisplace = null;   
            mmOptimize = null;



        }

    }
}
