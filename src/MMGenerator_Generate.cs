/*
 * Checks a renderer and its mesh before conversion and prepares the textures and per-submesh flags
 * that the bake reads. CheckForMeshErrors works on class-level static state. It reads renderer and
 * the mm* settings objects and writes origMesh, perSubMeshData, the texture, scale, offset and ID
 * arrays and the lightmap fields. It also switches off or downgrades any setting it cannot honour.
 * Problems that make conversion impossible return a CONVERTION_INFO code at once; the rest are
 * recorded in buildInfo and buildInfoFull, and the method still returns Ok. Settings are changed
 * in place, so callers see the adjusted values after the call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.MeshMaterializer
{
    public static partial class MMGenerator
    {
        //Mesh check for convertion
        static CONVERTION_INFO CheckForMeshErrors()
        {
            // Both lists are recreated on each call, so codes and messages from an earlier check
            // never carry over. buildInfo holds codes and buildInfoFull holds readable messages.
            // The two are not index-aligned, because some notes are added only to buildInfoFull
            // and the final Ok and success entries are added to each list separately.
            buildInfo = new List<CONVERTION_INFO>();
            buildInfoFull = new List<string>();

            //Renderer null?
            if (renderer == null)
            {
                // A missing renderer is fatal and returns before origMesh, perSubMeshData or any
                // settings object is touched, so those keep whatever an earlier call left in them.
                buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                buildInfoFull.Add("Renderer is null.");
                return CONVERTION_INFO.Renderer_Is_Not_Valid;
            }

            //Has mesh components?
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            MeshRenderer meshRenderer = renderer.GetComponent<MeshRenderer>();
            SkinnedMeshRenderer skinnedMeshRenderer = renderer.GetComponent<SkinnedMeshRenderer>();
            // The renderer qualifies if it carries either a MeshFilter or a SkinnedMeshRenderer.
            // The MeshRenderer is required later, but only on the MeshFilter path.
            if (meshFilter == null && skinnedMeshRenderer == null)
            {
                buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                buildInfoFull.Add("(" + renderer.name + ") has no component for mesh rendering.");
                return CONVERTION_INFO.Renderer_Is_Not_Valid;
            }

            //Mesh null
            if (meshFilter != null)
            {
                // When both a MeshFilter and a SkinnedMeshRenderer are present, the MeshFilter
                // wins and the skinned mesh is never read. Reading sharedMesh uses the mesh asset
                // itself and does not create a per-instance copy.
                origMesh = meshFilter.sharedMesh;

                if (origMesh == null)
                {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Is_Null);
                    buildInfoFull.Add("(" + renderer.name + ") has no mesh.");
                    return CONVERTION_INFO.Mesh_Is_Null;
                }

                // A MeshFilter alone cannot supply materials, because on this path they come from
                // the MeshRenderer. Without a MeshRenderer the check stops with
                // Renderer_Is_Not_Valid even though a mesh was found.
                if (meshRenderer == null)
                {
                    buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                    buildInfoFull.Add("(" + renderer.name + ") has no MeshRenderer component");
                    return CONVERTION_INFO.Renderer_Is_Not_Valid;
                }
            }
            else // skinnedMeshRenderer != null
            {
                // The skinned path needs no second component, since SkinnedMeshRenderer supplies
                // both the mesh and the materials.
                origMesh = skinnedMeshRenderer.sharedMesh;

                if (origMesh == null)
                {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Is_Null);
                    buildInfoFull.Add("(" + renderer.name + ") has no mesh");

                    return CONVERTION_INFO.Mesh_Is_Null;
                }
            }

            //Mesh readable ?
            if (!origMesh.isReadable)
            {
                // Every later step reads vertex data such as uv, uv2, colors, normals or
                // triangles, and Unity exposes that data only on readable meshes, so an unreadable
                // mesh ends the check here.
                buildInfo.Add(CONVERTION_INFO.Mesh_Is_Not_Readable);
                buildInfoFull.Add("(" + renderer.name + ") mesh is not readable.");
                return CONVERTION_INFO.Mesh_Is_Not_Readable;
            }

            //Vertex Count
            if (mmSurfaceInfo.surfaceType == MMData_SurfaceInfo.SURFACE_TYPE.Flat && origMesh.triangles.Length > maxVertexCount) //If Mesh is flattered
            {
                // The limit is tested against origMesh.triangles.Length, which is the number of
                // triangle indices and not the number of vertices. It applies only when the
                // surface type is Flat; other surface types pass this step whatever their size.
                buildInfo.Add(CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded);
                buildInfoFull.Add("(" + renderer.name + ") mesh can not be flattened bacause its vertex count will be more than 65,000");
                return CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded;
            }

            //Materials array
            Material[] materials = null;

            //Mesh Filter && meshRenderer
            if (meshRenderer != null)
            {
                // Materials are taken from whichever renderer component supplied the mesh. Reading
                // sharedMaterials uses the assets directly instead of creating per-renderer
                // material instances.
                materials = meshRenderer.sharedMaterials;
            }
            else if (skinnedMeshRenderer != null)
            {
                materials = skinnedMeshRenderer.sharedMaterials;
            }

            //Setup perSubMeshData
            if (materials == null)
            {
                // With no material array, nothing that is read per material can be baked. The
                // check still continues and can still return Ok at the end.
                buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                buildInfoFull.Add("(" + renderer.name + ") has no materials");

                // Turning off these five bakes keeps every later block that indexes materials or
                // perSubMeshData from running, because each such block is guarded by one of these
                // flags. perSubMeshData is not reallocated on this path.
                mmMeshMainTexture.isEnabled = false;
                mmAmbientOcclusion.isEnabled = false;
                mmMeshDisplace.isEnabled = false;
                mmIndirectLighting.isEnabled = false;
                mmLightmap.isEnabled = false;
            }
            else
            {
                //materials.Length > subMeshCount
                if (materials.Length > origMesh.subMeshCount)
                {
                    // This mismatch is only a note in buildInfoFull, so it does not stop buildInfo
                    // from ending as just Ok. For example, 3 materials on a mesh with 2 submeshes
                    // become [m0, m1], and m2 is ignored.
                    buildInfoFull.Add("(" + renderer.name + ") has more materials (" + materials.Length + ") than subsets (" + origMesh.subMeshCount + "). Shrinked material array will be used.");

                    //Shrink materials to subMeshCount
                    Material[] newMaterials = new Material[origMesh.subMeshCount];

                    // Copies the leading materials in order, so submesh i keeps the material the
                    // renderer assigned to slot i.
                    for (int i = 0; i < origMesh.subMeshCount; i++)
                        newMaterials[i] = materials[i];

                    materials = newMaterials;
                }
                //materials.Length < subMeshCount
                else if (origMesh.subMeshCount > materials.Length)
                {
                    // This is also only a note in buildInfoFull; the missing slots are filled
                    // below instead of failing the check.
                    buildInfoFull.Add("(" + renderer.name + ") has more submeshes (" + origMesh.subMeshCount + ") than shared materials (" + materials.Length + ").");

                    //Repeat last material at the end
                    Material[] newMaterials = new Material[origMesh.subMeshCount];

                    materials.CopyTo(newMaterials, 0);

                    // Example: 2 materials and 4 submeshes give [m0, m1, m1, m1]. An empty
                    // material array leaves every slot null, and the per-material checks later
                    // report each of those slots as Material_Is_Null.
                    for (int i = materials.Length; i < origMesh.subMeshCount; i++)
                        newMaterials[i] = materials.Length > 0 ? materials[materials.Length - 1] : null;

                    materials = newMaterials;
                }


                //perSubMeshData
                perSubMeshData = new PerSubMeshData[materials.Length];

                // After the adjustment above, materials.Length equals origMesh.subMeshCount. So
                // perSubMeshData, the ID arrays sized by subMeshCount and every loop over
                // materials below share one index per submesh.
                for (int i = 0; i < materials.Length; i++)
                {
                    perSubMeshData[i] = new PerSubMeshData();
                    // Each entry starts from DisableAll. The checks below then set individual
                    // flags per submesh according to whether that source could actually be read.
                    perSubMeshData[i].DisableAll();
                }
            }



            //Check each bake
            //Disable all bakes if color only optimization is enabled
            if (mmOptimize.isEnabled && !mmOptimize.saveColor)
            {
                // When optimization is on and saveColor is off, the bakes that produce color are
                // turned off before any of their checks run. The displace bake is not affected by
                // this rule.
                mmMeshMainTexture.isEnabled = mmIndirectLighting.isEnabled = mmLightmap.isEnabled = mmAmbientOcclusion.isEnabled = false;
            }


            //Main texture && materials[] null
            if (mmMeshMainTexture.isEnabled)
            {
                #region Tint Color
                // Tint colors are gathered only when a color property name is set. tintColors is
                // indexed by material, so an entry whose material is null or lacks the property
                // keeps the default Color value.
                if (!string.IsNullOrEmpty(mmMeshMainTexture.colorName))
                {
                    tintColors = new Color[materials.Length];

                    for (int i = 0; i < tintColors.Length; i++)
                    {
                        if (materials[i] == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Tint color will not be baked.");
                        }
                        else if (materials[i].HasProperty(mmMeshMainTexture.colorName))
                        {
                            // The flag and the color are set together, so tintColors[i] is
                            // meaningful only where perSubMeshData[i].tintColor is true.
                            perSubMeshData[i].tintColor = true;
                            tintColors[i] = materials[i].GetColor(mmMeshMainTexture.colorName);
                        }
                        else
                        {
                            perSubMeshData[i].tintColor = false;

                            buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Color);
                            buildInfoFull.Add("(" + renderer.name + ") material (" + materials[i].name + ") has no color parameter with name \"" + mmMeshMainTexture.colorName + "\". Tint color will not be baked");
                        }
                    }
                }
                #endregion



                //Check for general mesh Main Texture errors
                #region Main Texture


                if (!string.IsNullOrEmpty(mmMeshMainTexture.texture_1_Name))
                {
                    // UVs count as present only when there is exactly one per vertex. Clearing
                    // texture_1_Name is what switches the main texture off for the rest of the
                    // method, because every later main-texture and second-texture block tests that
                    // name.
                    if (origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount)
                    {
                        buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_UV);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV. Main texture will not be baked.");

                        mmMeshMainTexture.texture_1_Name = string.Empty;

                    }
                }



                //Check for per material Main Texture errors
                if (!string.IsNullOrEmpty(mmMeshMainTexture.texture_1_Name))
                {
                    // The three lists grow in step, one entry per material, so index i in each
                    // list belongs to materials[i]. Slots that are unusable, or that repeat an
                    // earlier texture, hold null with zero scale and offset.
                    List<Texture2D> mainTextures_list = new List<Texture2D>();
                    List<Vector2> mainTextures_list_scale = new List<Vector2>();
                    List<Vector2> mainTextures_list_offset = new List<Vector2>();

                    // mainTexturesIDs maps each submesh to the list slot that holds its texture,
                    // which lets several submeshes share one prepared texture.
                    mainTexturesIDs = new int[origMesh.subMeshCount];

                    for (int i = 0; i < materials.Length; i++)
                    {
                        // For a null material the mainTexture flag is not written, so it keeps the
                        // value DisableAll left. The placeholder entries still keep the three
                        // lists aligned with the material index.
                        if (materials[i] == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Main texture will not be baked.");

                            mainTextures_list.Add(null);
                            mainTextures_list_scale.Add(Vector2.zero);
                            mainTextures_list_offset.Add(Vector2.zero);
                        }
                        else if (!materials[i].HasProperty(mmMeshMainTexture.texture_1_Name))
                        {
                            perSubMeshData[i].mainTexture = false;

                            buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Texture);
                            buildInfoFull.Add("(" + renderer.name + ") material (" + materials[i].name + ") has no texture parameter with name \"" + mmMeshMainTexture.texture_1_Name + "\". Main texture will not be baked.");

                            mainTextures_list.Add(null);
                            mainTextures_list_scale.Add(Vector2.zero);
                            mainTextures_list_offset.Add(Vector2.zero);
                        }
                        else
                        {
                            Texture2D texture = null;

                            try
                            {
                                // The explicit cast throws when the property holds a texture that
                                // is not a Texture2D. The empty catch turns that into null, so
                                // TryProceduralMaterial gets a chance to supply the texture
                                // instead.
                                texture = (Texture2D)materials[i].GetTexture(mmMeshMainTexture.texture_1_Name);
                            }
                            catch { }


                            if (texture == null)
                            {
                                // TryProceduralMaterial fills texture through ref. It is tried
                                // only when the direct lookup gave nothing, and the null test that
                                // follows covers the case where it fails too.
                                TryProceduralMaterial(materials[i], mmMeshMainTexture.texture_1_Name, ref texture);
                            }

                            if (texture == null)
                            {
                                perSubMeshData[i].mainTexture = false;

                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Null);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_1_Name + ") is empty. Main texture will not be baked.");

                                mainTextures_list.Add(null);
                                mainTextures_list_scale.Add(Vector2.zero);
                                mainTextures_list_offset.Add(Vector2.zero);
                            }
                            else if (!IsTextureReadable(texture))
                            {
                                perSubMeshData[i].mainTexture = false;

                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Not_Readable);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_1_Name + ") is not readable. Main texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                                mainTextures_list.Add(null);
                                mainTextures_list_scale.Add(Vector2.zero);
                                mainTextures_list_offset.Add(Vector2.zero);
                            }
                            else
                            {
                                //Try to get pixel value
                                try
                                {
                                    // IsTextureReadable has already passed, yet reading can still
                                    // throw, so an actual pixel read at (0, 0) is the final test
                                    // of whether the pixels can be sampled.
                                    texture.GetPixel(0, 0);
                                }
                                catch
                                {
                                    perSubMeshData[i].mainTexture = false;

                                    buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Not_Readable);
                                    buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_1_Name + ") is not readable. Main texture will not be baked.");

                                    mainTextures_list.Add(null);
                                    mainTextures_list_scale.Add(Vector2.zero);
                                    mainTextures_list_offset.Add(Vector2.zero);
                                    // continue skips the rest of this iteration after the
                                    // placeholder has been added, so each material still
                                    // contributes exactly one entry to every list.
                                    continue;
                                }

                                perSubMeshData[i].mainTexture = true;


                                //Add texture entry
                                if (!mainTextures_list.Contains(texture))
                                {
                                    // Contains finds the same texture object, so materials that
                                    // share one texture store it once. Because every material adds
                                    // exactly one entry, a new texture lands at index i. Example:
                                    // materials using T, T and U give the list [T, null, U] and
                                    // the IDs [0, 0, 2].
                                    mainTextures_list.Add(texture);
                                    mainTextures_list_scale.Add(materials[i].GetTextureScale(mmMeshMainTexture.texture_1_Name));
                                    mainTextures_list_offset.Add(materials[i].GetTextureOffset(mmMeshMainTexture.texture_1_Name));

                                    mainTexturesIDs[i] = i;
                                }
                                else
                                {
                                    // A repeated texture points at its first slot and adds a null
                                    // placeholder, so the duplicate is never mipmapped or blurred
                                    // a second time.
                                    mainTexturesIDs[i] = mainTextures_list.IndexOf(texture);

                                    mainTextures_list.Add(null);
                                    mainTextures_list_scale.Add(Vector2.zero);
                                    mainTextures_list_offset.Add(Vector2.zero);
                                }
                            }
                        }
                    }



                    //Create Texture Mipmap && Blur
                    for (int d = 0; d < mainTextures_list.Count; d++)
                    {
                        // Null slots are skipped, so the mip and blur work below runs once per
                        // distinct texture.
                        if (mainTextures_list[d] == null)
                            continue;


                        if (mmMeshMainTexture.texture_1_useMipmap)
                        {
                            // A texture with a single level cannot be reduced. It is copied with
                            // Object.Instantiate so that the blur step below can resize and
                            // overwrite the copy instead of the material's own texture.
                            if (mainTextures_list[d].mipmapCount == 1)
                            {
                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Has_No_Mipmaps);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + d + "] texture parameter (" + mmMeshMainTexture.texture_1_Name + ") has no mipmaps. Main texture will be baked without mipmaps.");
                                mainTextures_list[d] = Object.Instantiate(mainTextures_list[d]);
                            }
                            else
                            {
                                // The bias picks a level between 1 and the last one; Mathf.Lerp
                                // clamps the bias to 0..1 and the cast truncates. Example: 10
                                // levels with bias 0.5 give Lerp(1, 9, 0.5) = 5, bias 0 gives 1
                                // and bias 1 gives 9. Level 0 is never chosen on this path.
                                int mip = (int)Mathf.Lerp(1, mainTextures_list[d].mipmapCount - 1, mmMeshMainTexture.texture_1_mipmapBias);

                                // The slot now holds what GetTextureByMipmap returns, and the
                                // material's texture stays as it was.
                                mainTextures_list[d] = GetTextureByMipmap(mainTextures_list[d], mip);
                            }
                        }


                        //Blur check
                        if (mmMeshMainTexture.texture_1_useBlur)
                        {
                            // These tests run inside the loop but clear the setting itself, so
                            // after the first failure no later texture is blurred and the message
                            // is not added again for each texture.
                            if (!SystemInfo.supportsRenderTextures)
                            {
                                buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");

                                mmMeshMainTexture.texture_1_useBlur = false;
                            }
                            else
                            if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                            {
                                buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                buildInfoFull.Add("Shader \'Hidden/VacuumShaders/Mesh Materializer/Blur\' is missing. Blur will be disabled");

                                mmMeshMainTexture.texture_1_useBlur = false;
                            }
                        }

                        //Blur
                        if (mmMeshMainTexture.texture_1_useBlur)
                        {
                            Texture2D blured_tex = null;
                            // BlurTexture returns its result through ref in a separate texture.
                            // That texture is copied into the list slot below and then destroyed.
                            BlurTexture(mainTextures_list[d], mmMeshMainTexture.texture_1_blurAmount, mmMeshMainTexture.texture_1_blurDownSample, ref blured_tex);


                            // Without mipmapping, the blurred pixels go into a new texture rather
                            // than into the texture taken from the material. With mipmapping, the
                            // list already holds a copy (the texture returned by GetTextureByMipmap,
                            // or of a texture with a single mip level), and that copy is resized.
                            if (!mmMeshMainTexture.texture_1_useMipmap)
                            {
                                mainTextures_list[d] = new Texture2D(blured_tex.width, blured_tex.height);
                            }
                            else
                            {
                                mainTextures_list[d].Resize(blured_tex.width, blured_tex.height);
                            }


                            // Apply uploads the new pixels. Clamp keeps edge lookups from wrapping
                            // to the opposite side of the texture.
                            mainTextures_list[d].SetPixels(blured_tex.GetPixels());
                            mainTextures_list[d].Apply();
                            mainTextures_list[d].wrapMode = TextureWrapMode.Clamp;

                            // DestroyImmediate frees the temporary at once instead of at the end
                            // of the frame, so repeated blurs in this loop do not pile up
                            // textures.
                            Object.DestroyImmediate(blured_tex);
                        }

                    }


                    // The arrays keep the per-material layout, placeholders included, so
                    // mainTextures[mainTexturesIDs[s]] with its matching scale and offset gives
                    // the texture for submesh s.
                    mainTextures = mainTextures_list.ToArray();
                    mainTextures_Scale = mainTextures_list_scale.ToArray();
                    mainTextures_Offset = mainTextures_list_offset.ToArray();
                }



                // If the main texture was dropped, for example because the mesh has no UVs, the
                // second texture is dropped with it. This message goes only into buildInfoFull.
                if (string.IsNullOrEmpty(mmMeshMainTexture.texture_1_Name) && !string.IsNullOrEmpty(mmMeshMainTexture.texture_2_Name))
                {
                    buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") Main texture is not valid, Second texture will not be baked.");

                    mmMeshMainTexture.texture_2_Name = string.Empty;
                }
                #endregion



                //Second Texture
                #region Second Texture
                if (!mmMeshMainTexture.isEnabled || string.IsNullOrEmpty(mmMeshMainTexture.texture_1_Name)) mmMeshMainTexture.texture_2_Name = string.Empty;


                // The second texture follows the same steps as the main one: lookup, fallback,
                // readability probe, deduplication, mip level and blur. It uses the texture_2
                // settings and its own lists.
                if (!string.IsNullOrEmpty(mmMeshMainTexture.texture_2_Name))
                {
                    List<Texture2D> secondTextures_list = new List<Texture2D>();
                    List<Vector2> secondTextures_list_scale = new List<Vector2>();
                    List<Vector2> secondTextures_list_offset = new List<Vector2>();

                    // secondTexturesIDs is separate from mainTexturesIDs, because the two
                    // deduplications can group the materials differently.
                    secondTexturesIDs = new int[origMesh.subMeshCount];


                    for (int i = 0; i < materials.Length; i++)
                    {
                        //Main texture failed than second texture will not be baked
                        if (perSubMeshData[i].mainTexture == false)
                        {
                            // The second texture is used only where the main texture was accepted.
                            // This test comes before the null-material test, so a failed main
                            // texture on a submesh forces a placeholder here whatever its material
                            // is.
                            perSubMeshData[i].secondTexture = false;

                            secondTextures_list.Add(null);
                            secondTextures_list_scale.Add(Vector2.zero);
                            secondTextures_list_offset.Add(Vector2.zero);
                        }
                        else
                        if (materials[i] == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Second texture will not be baked.");

                            secondTextures_list.Add(null);
                            secondTextures_list_scale.Add(Vector2.zero);
                            secondTextures_list_offset.Add(Vector2.zero);
                        }
                        else if (!materials[i].HasProperty(mmMeshMainTexture.texture_2_Name))
                        {
                            perSubMeshData[i].secondTexture = false;

                            buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Texture);
                            buildInfoFull.Add("(" + renderer.name + ") material (" + materials[i].name + ") has no texture parameter with name \"" + mmMeshMainTexture.texture_2_Name + "\". Second texture will not be baked.");

                            secondTextures_list.Add(null);
                            secondTextures_list_scale.Add(Vector2.zero);
                            secondTextures_list_offset.Add(Vector2.zero);
                        }
                        else
                        {
                            Texture2D texture = null;

                            try
                            {
                                // As with the main texture, a failed cast becomes null here and
                                // the procedural fallback is tried next.
                                texture = (Texture2D)materials[i].GetTexture(mmMeshMainTexture.texture_2_Name);
                            }
                            catch { }


                            if (texture == null)
                            {
                                TryProceduralMaterial(materials[i], mmMeshMainTexture.texture_2_Name, ref texture);
                            }


                            if (texture == null)
                            {

                                perSubMeshData[i].secondTexture = false;

                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Null);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_2_Name + ") is empty. Second texture will not be baked.");

                                secondTextures_list.Add(null);
                                secondTextures_list_scale.Add(Vector2.zero);
                                secondTextures_list_offset.Add(Vector2.zero);
                            }
                            else if (!IsTextureReadable(texture))
                            {
                                perSubMeshData[i].secondTexture = false;

                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Not_Readable);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_2_Name + ") is not readable. Second texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                                secondTextures_list.Add(null);
                                secondTextures_list_scale.Add(Vector2.zero);
                                secondTextures_list_offset.Add(Vector2.zero);
                            }
                            else
                            {
                                //Try to get pixel value
                                try
                                {
                                    // The actual pixel read is the last test, as for the main
                                    // texture; if it throws, the placeholder and continue below
                                    // keep the lists aligned.
                                    texture.GetPixel(0, 0);
                                }
                                catch
                                {
                                    perSubMeshData[i].secondTexture = false;

                                    buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Not_Readable);
                                    buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshMainTexture.texture_2_Name + ") is not readable. Second texture will not be baked.");

                                    secondTextures_list.Add(null);
                                    secondTextures_list_scale.Add(Vector2.zero);
                                    secondTextures_list_offset.Add(Vector2.zero);
                                    continue;
                                }

                                perSubMeshData[i].secondTexture = true;

                                //Add texture entry
                                if (!secondTextures_list.Contains(texture))
                                {
                                    // A texture new to this list lands at index i, since every
                                    // material adds one entry. Sharing a texture with the main
                                    // list has no effect here, because each list is deduplicated
                                    // on its own.
                                    secondTextures_list.Add(texture);
                                    secondTextures_list_scale.Add(materials[i].GetTextureScale(mmMeshMainTexture.texture_2_Name));
                                    secondTextures_list_offset.Add(materials[i].GetTextureOffset(mmMeshMainTexture.texture_2_Name));

                                    secondTexturesIDs[i] = i;
                                }
                                else
                                {
                                    secondTexturesIDs[i] = secondTextures_list.IndexOf(texture);

                                    secondTextures_list.Add(null);
                                    secondTextures_list_scale.Add(Vector2.zero);
                                    secondTextures_list_offset.Add(Vector2.zero);
                                }
                            }
                        }
                    }


                    //Create Texture Mipmap && Blur
                    for (int d = 0; d < secondTextures_list.Count; d++)
                    {
                        if (secondTextures_list[d] == null)
                            continue;


                        if (mmMeshMainTexture.texture_2_useMipmap)
                        {
                            if (secondTextures_list[d].mipmapCount == 1)
                            {
                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Has_No_Mipmaps);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + d + "] texture parameter (" + mmMeshMainTexture.texture_2_Name + ") has no mipmaps. Second texture will be baked without mipmaps.");
                                secondTextures_list[d] = Object.Instantiate(secondTextures_list[d]);
                            }
                            else
                            {
                                // Same mip choice as for the main texture, using
                                // texture_2_mipmapBias: for example, 6 levels with bias 0.25 give
                                // Lerp(1, 5, 0.25) = 2.
                                int mip = (int)Mathf.Lerp(1, secondTextures_list[d].mipmapCount - 1, mmMeshMainTexture.texture_2_mipmapBias);

                                secondTextures_list[d] = GetTextureByMipmap(secondTextures_list[d], mip);
                            }
                        }


                        //Blur check
                        if (mmMeshMainTexture.texture_2_useBlur)
                        {
                            // Clearing texture_2_useBlur on the first failure stops blur for every
                            // remaining slot, as it does for the main texture.
                            if (!SystemInfo.supportsRenderTextures)
                            {
                                buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");

                                mmMeshMainTexture.texture_2_useBlur = false;
                            }
                            else
                            if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                            {
                                buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                buildInfoFull.Add("Shader \'Hidden/VacuumShaders/Mesh Materializer/Blur\' is missing. Blur will be disabled");

                                mmMeshMainTexture.texture_2_useBlur = false;
                            }
                        }



                        //Blur
                        if (mmMeshMainTexture.texture_2_useBlur)
                        {
                            Texture2D blured_tex = null;
                            BlurTexture(secondTextures_list[d], mmMeshMainTexture.texture_2_blurAmount, mmMeshMainTexture.texture_2_blurDownSample, ref blured_tex);


                            // Without mipmapping the slot still refers to the material's texture,
                            // so the blurred pixels go into a new texture. With mipmapping the
                            // slot is already a copy and is resized in place.
                            if (!mmMeshMainTexture.texture_2_useMipmap)
                            {
                                secondTextures_list[d] = new Texture2D(blured_tex.width, blured_tex.height);
                            }
                            else
                            {
                                secondTextures_list[d].Resize(blured_tex.width, blured_tex.height);
                            }


                            secondTextures_list[d].SetPixels(blured_tex.GetPixels());
                            secondTextures_list[d].Apply();
                            secondTextures_list[d].wrapMode = TextureWrapMode.Clamp;

                            Object.DestroyImmediate(blured_tex);
                        }

                    }



                    // Laid out per material like the main arrays, so
                    // secondTextures[secondTexturesIDs[s]] belongs to submesh s.
                    secondTextures = secondTextures_list.ToArray();
                    secondTextures_Scale = secondTextures_list_scale.ToArray();
                    secondTextures_Offset = secondTextures_list_offset.ToArray();
                }
                #endregion



                //Mesh Vertex color
                #region Mesh Vertex color
                if (mmMeshMainTexture.includeVertexColor)
                {
                    // Vertex colors count only when there is exactly one per vertex; otherwise
                    // vertex color is switched off for the bake.
                    if (origMesh.colors == null || origMesh.colors.Length != origMesh.vertexCount)
                    {
                        buildInfo.Add(CONVERTION_INFO.Invalid_Vertex_Color);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no vertex color. Vertex color will not be baked.");

                        mmMeshMainTexture.includeVertexColor = false;

                        // Alpha modes that read vertex alpha fall back to constants, VertexAlpha
                        // to One and VertexAlphaInvert to Zero, so the alpha setting stays usable
                        // once vertex color is off.
                        if (mmMeshMainTexture.alpha == MMData_MeshTextureAndColor.ALPHA.VertexAlpha) mmMeshMainTexture.alpha = MMData_MeshTextureAndColor.ALPHA.One;
                        else if (mmMeshMainTexture.alpha == MMData_MeshTextureAndColor.ALPHA.VertexAlphaInvert) mmMeshMainTexture.alpha = MMData_MeshTextureAndColor.ALPHA.Zero;
                    }
                }
                #endregion
            }


            //IBL
            if (mmIndirectLighting.isEnabled)
            {
                // The SceneSkybox solver needs render textures; without them all indirect lighting
                // is switched off, not just this solver.
                if (mmIndirectLighting.solver == MMData_IndirectLighting.SOLVER.SceneSkybox && !SystemInfo.supportsRenderTextures)
                {
                    buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                    buildInfoFull.Add("Indirect Lighting solver \'SceneSkybox\' requires RenderTexture support.\nIndirect Lighting will not be calculated.");

                    mmIndirectLighting.isEnabled = false;
                }


                // Tested again because the line above may have just switched the bake off.
                if (mmIndirectLighting.isEnabled)
                {
                    // Missing normals are only reported here; the bake stays enabled.
                    if (origMesh.normals == null || origMesh.normals.Length != origMesh.vertexCount)
                    {
                        buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_Normals);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no normals. MeshMaterializer will try to recalculate normals for IBL backing.");
                    }

                    if (mmIndirectLighting.solver == MMData_IndirectLighting.SOLVER.CubeMap)
                    {
                        //cubeMap null
                        if (mmIndirectLighting.cubeMap == null)
                        {
                            // A missing cube map does not switch indirect lighting off. It changes
                            // the solver to SolidColor, so the bake still runs with that solver.
                            buildInfo.Add(CONVERTION_INFO.Invalid_Cubemap);
                            buildInfoFull.Add("IBL cube map is null. IBL will not be baked.");

                            //Reset baking method
                            mmIndirectLighting.solver = MMData_IndirectLighting.SOLVER.SolidColor;
                        }
                        else if (IsTextureReadable(mmIndirectLighting.cubeMap))
                        {
                            try
                            {
                                // Reading one face is the real readability test; an exception
                                // switches indirect lighting off completely instead of changing
                                // the solver.
                                mmIndirectLighting.cubeMap.GetPixels(CubemapFace.NegativeX);
                            }
                            catch
                            {
                                buildInfo.Add(CONVERTION_INFO.Cubemap_Is_Not_Readable);
                                buildInfoFull.Add("IBL cube map (" + mmIndirectLighting.cubeMap.name + ") texture is not readable. IBL will not be baked.");

                                mmIndirectLighting.isEnabled = false;
                            }



                            // A level is picked only when mipmaps are requested and more exist
                            // than the base level. Example: 8 levels with mipmapBias 1 give
                            // Lerp(1, 7, 1) = 7.
                            if (mmIndirectLighting.useMipMps && mmIndirectLighting.cubeMap.mipmapCount > 1)
                            {
                                int mip = (int)Mathf.Lerp(1, mmIndirectLighting.cubeMap.mipmapCount - 1, mmIndirectLighting.mipmapBias);

                                indirectLightingMipmapCube = GetTextureByMipmap(mmIndirectLighting.cubeMap, mip);

                                // From here on the settings object refers to the mip copy, which
                                // is also kept in indirectLightingMipmapCube, until Cleanup() gives
                                // it back the cube map kept in indirectLightingOriginalCube.
                                indirectLightingOriginalCube = mmIndirectLighting.cubeMap;
                                mmIndirectLighting.cubeMap = indirectLightingMipmapCube;
                            }
                        }
                        else
                        {
                            // An unreadable cube map is handled like a missing one: the solver
                            // becomes SolidColor and indirect lighting stays enabled.
                            buildInfo.Add(CONVERTION_INFO.Cubemap_Is_Not_Readable);
                            buildInfoFull.Add("IBL cube map (" + mmIndirectLighting.cubeMap.name + ") texture is not readable. IBL will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                            //Reset baking method
                            mmIndirectLighting.solver = MMData_IndirectLighting.SOLVER.SolidColor;
                        }
                    }
                }
            }


            //AO
            if (mmAmbientOcclusion.isEnabled)
            {
                //OcclusionRender
                if (mmAmbientOcclusion.solver == MMData_AmbientOcclusion.SOLVER.OcclusionRender)
                {
                    //Render Texture Support
                    if (!SystemInfo.supportsRenderTextures)
                    {
                        buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                        buildInfoFull.Add("Ambient Occlusion solver \'Occlusion Render\' requires RenderTexture support.\nAmbient Occlusion will be calculated using \'Raycast\' solver.");

                        // The fallback replaces the solver and also overwrites any user-set ray
                        // count and range with fixed values.
                        mmAmbientOcclusion.solver = MMData_AmbientOcclusion.SOLVER.Raycast;
                        mmAmbientOcclusion.rayCount = 64;
                        mmAmbientOcclusion.range = 1f;
                    }
                    else
                    //AO Render shader
                    if (Shader.Find("Hidden/VacuumShaders/Per-Vertex Ambient Occlusion") == null)
                    {
                        // Even with render texture support, Occlusion Render also needs this
                        // hidden shader; without it the same Raycast fallback applies.
                        buildInfo.Add(CONVERTION_INFO.Missing_Ambient_Occlusion_Shader);
                        buildInfoFull.Add("Ambient Occlusion solver \'Occlusion Render\' requires \'Hidden/VacuumShaders/Per-Vertex Ambient Occlusion\' shader.\nAmbient Occlusion will be calculated using \'Raycast\' solver.");

                        mmAmbientOcclusion.solver = MMData_AmbientOcclusion.SOLVER.Raycast;
                        mmAmbientOcclusion.rayCount = 64;
                        mmAmbientOcclusion.range = 1f;
                    }
                }


                // Missing normals are only reported for ambient occlusion; the bake continues.
                if (origMesh.normals == null || origMesh.normals.Length != origMesh.vertexCount)
                {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_Normals);
                    buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no normals. MeshMaterializer will try to recalculate normals for AO backing.");
                }


                //DirtTexture
                aoDirtTextureCanBeBaked = mmAmbientOcclusion.useDirtTexture;

                // aoDirtTextureCanBeBaked starts from the user option, and each check below can
                // only clear it. So at most one dirt-texture problem is reported, namely the first
                // one that fails.
                if (aoDirtTextureCanBeBaked)
                {
                    // The dirt texture is dropped unless the mesh has exactly one UV per vertex.
                    if (origMesh.uv == null | !(origMesh.uv.Length == origMesh.vertexCount))
                    {
                        buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_UV);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV. AO DirtTexture will not be baked.");

                        aoDirtTextureCanBeBaked = false;
                    }
                }


                if (aoDirtTextureCanBeBaked)
                {
                    if (mmAmbientOcclusion.dirtTexture == null)
                    {
                        buildInfo.Add(CONVERTION_INFO.Dirt_Texture_Is_Null);
                        buildInfoFull.Add("AO DirtTexture is null. AO DirtTexture will not be baked.");

                        // Clearing the flag skips the readability check, which would otherwise
                        // have to dereference a null texture.
                        aoDirtTextureCanBeBaked = false;
                    }
                }


                if (aoDirtTextureCanBeBaked)
                {
                    if (!IsTextureReadable(mmAmbientOcclusion.dirtTexture))
                    {
                        buildInfo.Add(CONVERTION_INFO.Dirt_Texture_Is_Not_Readable);
                        buildInfoFull.Add("AO DirtTexture (" + mmAmbientOcclusion.dirtTexture.name + ") is not readable. DirtTexture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                        aoDirtTextureCanBeBaked = false;
                    }
                }



                if (aoDirtTextureCanBeBaked)
                {
                    // A dirt UV scale other than 1 on a Clamp texture is only noted in
                    // buildInfoFull, and the dirt bake stays enabled.
                    if (mmAmbientOcclusion.dirtTextureUVScale != 1 && mmAmbientOcclusion.dirtTexture.wrapMode == TextureWrapMode.Clamp)
                    {
                        buildInfoFull.Add("AO DirtTexture (" + mmAmbientOcclusion.dirtTexture.name + ") WrapMode == Clamp, uv scale will have wrong effect.");
                    }
                }
            }


            //Lightmap
            if (mmLightmap.isEnabled)
            {
                //Check for uv2 and uv1 (not uv1 there uv1 is used for lightmaps uv too)
                if (origMesh.uv2 == null || origMesh.uv2.Length != origMesh.vertexCount)
                {
                    // Without a full UV2 set, the first UV set is accepted instead, but only when
                    // readLightmapUsingUV1 is on; in every other case the lightmap bake is
                    // switched off.
                    if (mmLightmap.readLightmapUsingUV1)
                    {
                        if (origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount)
                        {
                            buildInfo.Add(CONVERTION_INFO.Mesh_uv2_Has_Problems);
                            buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV1/UV2. Lightmap will not be baked.");

                            mmLightmap.isEnabled = false;
                        }
                    }
                    else
                    {
                        buildInfo.Add(CONVERTION_INFO.Mesh_uv2_Has_Problems);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV2. Lightmap will not be baked.");

                        mmLightmap.isEnabled = false;
                    }
                }
            }


            if (mmLightmap.isEnabled)
            {
                //Get lightmap
                LightmapData light_data = null;

                try
                {
                    // lightmapIndex indexes LightmapSettings.lightmaps. A negative or out-of-range
                    // index throws, and the catch reports the renderer as not lightmapped.
                    light_data = LightmapSettings.lightmaps[renderer.lightmapIndex];
                }
                catch
                {

                    buildInfo.Add(CONVERTION_INFO.Invalid_Lightmap_Index);
                    buildInfoFull.Add("(" + renderer.name + ") is not lightmapped. Lightmap will not be baked.");

                    mmLightmap.isEnabled = false;
                }

                // light_data is dereferenced only while the bake is still enabled, and the catch
                // above rules that out after a failed lookup, so the null test cannot fail on
                // light_data itself.
                if (mmLightmap.isEnabled && light_data.lightmapFar == null)
                {
                    buildInfo.Add(CONVERTION_INFO.Lightmap_Texture_Is_Null);
                    buildInfoFull.Add("(" + renderer.name + ") lightmap texture is null. Lightmap will not be baked.");

                    mmLightmap.isEnabled = false;
                }



                //Check a light map texture readable
                if (mmLightmap.isEnabled)
                {
                    if (IsTextureReadable(light_data.lightmapFar))
                    {
                        //Try to get pixel value
                        try
                        {
                            // The actual pixel read is the last test after IsTextureReadable; an
                            // exception switches the lightmap bake off.
                            light_data.lightmapFar.GetPixel(0, 0);
                        }
                        catch
                        {
                            buildInfo.Add(CONVERTION_INFO.Lightmap_Is_Not_Readable);
                            buildInfoFull.Add("(" + renderer.name + ") lightmap texture is not readable. Lightmap will not be baked.");

                            mmLightmap.isEnabled = false;
                        }
                    }
                    else
                    {
                        buildInfo.Add(CONVERTION_INFO.Lightmap_Is_Not_Readable);
                        buildInfoFull.Add("(" + renderer.name + ") lightmap texture is not readable. Lightmap will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                        mmLightmap.isEnabled = false;
                    }
                }




                //All are fine -> Get texture
                if (mmLightmap.isEnabled)
                {
                    // This guard holds whenever the bake is still enabled at this point. The else
                    // branch only switches the bake off again.
                    if (light_data != null && light_data.lightmapFar != null)
                    {
                        lightMapTexture = light_data.lightmapFar;
                        // lightmapScaleOffset holds the renderer's scale in x and y and its offset
                        // in z and w within the shared lightmap texture.
                        lightMapTextureOffset = renderer.lightmapScaleOffset;

                        //Check mipmaps
                        if (mmLightmap.useMipmap)
                        {
                            if (lightMapTexture.mipmapCount == 1)
                            {
                                buildInfo.Add(CONVERTION_INFO.Lightmap_Has_No_Mipmaps);
                                buildInfoFull.Add("(" + renderer.name + ") lightmap texture has no mipmaps. Lightmap will be baked without mipmaps.");
                                // A single-level lightmap is copied so that the blur step below
                                // can resize and overwrite the copy instead of the scene's
                                // lightmap asset.
                                lightMapTexture = Object.Instantiate(lightMapTexture);
                            }
                            else
                            {
                                // Same mip choice as for the material textures, using
                                // mmLightmap.mipmapBias. The chosen level is clamped below,
                                // whereas the single-level copy keeps the wrap mode of the
                                // lightmap.
                                int mip = (int)Mathf.Lerp(1, lightMapTexture.mipmapCount - 1, mmLightmap.mipmapBias);

                                lightMapTexture = GetTextureByMipmap(lightMapTexture, mip);
                                lightMapTexture.wrapMode = TextureWrapMode.Clamp;
                            }
                        }


                        //Blur Check
                        if (mmLightmap.useBlur)
                        {
                            if (!SystemInfo.supportsRenderTextures)
                            {
                                buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");

                                mmLightmap.useBlur = false;
                            }
                            else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                            {
                                buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                buildInfoFull.Add("Shader \'Hidden/VacuumShaders/Mesh Materializer/Blur\' is missing. Blur will be disabled");

                                mmLightmap.useBlur = false;
                            }
                        }




                        //Blur
                        if (mmLightmap.useBlur)
                        {
                            Texture2D blured_tex = null;
                            BlurTexture(lightMapTexture, mmLightmap.blurAmount, mmLightmap.blurDownSample, ref blured_tex);


                            // Without mipmapping lightMapTexture is still the scene's lightmap, so
                            // the blurred pixels go into a new texture. With mipmapping it is
                            // already a copy and is resized.
                            if (!mmLightmap.useMipmap)
                            {
                                lightMapTexture = new Texture2D(blured_tex.width, blured_tex.height);
                            }
                            else
                            {
                                lightMapTexture.Resize(blured_tex.width, blured_tex.height);
                            }


                            lightMapTexture.SetPixels(blured_tex.GetPixels());
                            lightMapTexture.Apply();
                            lightMapTexture.wrapMode = TextureWrapMode.Clamp;

                            Object.DestroyImmediate(blured_tex);
                        }

                    }
                    else
                    {
                        mmLightmap.isEnabled = false;
                    }
                }
                else
                {
                    // Reached when an earlier step switched the bake off; setting the flag again
                    // leaves it off.
                    mmLightmap.isEnabled = false;
                }
            }


            //Displace
            if (mmMeshDisplace.isEnabled)
            {
                // Displacement needs exactly one UV per vertex; otherwise it is switched off
                // before any texture is looked up.
                if (origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount)
                {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_UV);
                    buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV. Displace will not be baked.");

                    mmMeshDisplace.isEnabled = false;
                }
            }


            if (mmMeshDisplace.isEnabled)
            {
                // Normals matter only for the save types that move vertices. Even then they are
                // only reported, and the bake continues.
                if (mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertex || mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
                {
                    if (origMesh.normals == null || origMesh.normals.Length != origMesh.vertexCount)
                    {
                        buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_Normals);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no normals. MeshMaterializer will try to recalculate normals for displace backing.");
                    }
                }
            }


            if (mmMeshDisplace.isEnabled)
            {
                // Built like the main-texture lists: one entry per material, placeholders for
                // unusable or repeated textures, and displaceTexturesIDs mapping each submesh to
                // its slot.
                List<Texture2D> displaceTextures_list = new List<Texture2D>();
                List<Vector2> displaceTextures_list_scale = new List<Vector2>();
                List<Vector2> displaceTextures_list_offset = new List<Vector2>();

                displaceTexturesIDs = new int[origMesh.subMeshCount];


                for (int i = 0; i < materials.Length; i++)
                {
                    // A null material adds placeholders without writing
                    // perSubMeshData[i].displace, so that flag keeps its DisableAll value.
                    if (materials[i] == null)
                    {
                        buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                        buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Vertex displace will not be baked.");

                        displaceTextures_list.Add(null);
                        displaceTextures_list_scale.Add(Vector2.zero);
                        displaceTextures_list_offset.Add(Vector2.zero);
                    }
                    else if (!materials[i].HasProperty(mmMeshDisplace.textureName))
                    {
                        perSubMeshData[i].displace = false;

                        buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Texture);
                        buildInfoFull.Add("(" + renderer.name + ") material (" + materials[i].name + ") has no texture parameter with name \"" + mmMeshDisplace.textureName + "\". Vertex displace will not be baked.");

                        displaceTextures_list.Add(null);
                        displaceTextures_list_scale.Add(Vector2.zero);
                        displaceTextures_list_offset.Add(Vector2.zero);
                    }
                    else
                    {
                        Texture2D texture = null;

                        try
                        {
                            // A failed cast becomes null here, and the procedural fallback is
                            // tried next.
                            texture = (Texture2D)materials[i].GetTexture(mmMeshDisplace.textureName);
                        }
                        catch { }


                        if (texture == null)
                        {
                            TryProceduralMaterial(materials[i], mmMeshDisplace.textureName, ref texture);
                        }


                        if (texture == null)
                        {
                            perSubMeshData[i].displace = false;

                            buildInfo.Add(CONVERTION_INFO.Displace_Texture_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshDisplace.textureName + ") is empty. Vertex displace will not be baked.");

                            displaceTextures_list.Add(null);
                            displaceTextures_list_scale.Add(Vector2.zero);
                            displaceTextures_list_offset.Add(Vector2.zero);
                        }
                        else if (!IsTextureReadable(texture))
                        {
                            perSubMeshData[i].displace = false;

                            buildInfo.Add(CONVERTION_INFO.Displace_Texture_Is_Not_Readable);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshDisplace.textureName + ") is not readable. Vertex displace texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");

                            displaceTextures_list.Add(null);
                            displaceTextures_list_scale.Add(Vector2.zero);
                            displaceTextures_list_offset.Add(Vector2.zero);
                        }
                        else
                        {
                            //Try to get pixel value
                            try
                            {
                                texture.GetPixel(0, 0);
                            }
                            catch
                            {
                                perSubMeshData[i].displace = false;

                                buildInfo.Add(CONVERTION_INFO.Displace_Texture_Is_Not_Readable);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + mmMeshDisplace.textureName + ") is not readable. Vertex displace will not be baked.");

                                displaceTextures_list.Add(null);
                                displaceTextures_list_scale.Add(Vector2.zero);
                                displaceTextures_list_offset.Add(Vector2.zero);
                                // continue leaves this iteration after the placeholder, so the
                                // three lists stay aligned with the material index.
                                continue;
                            }

                            perSubMeshData[i].displace = true;

                            //Add texture entry
                            if (!displaceTextures_list.Contains(texture))
                            {
                                displaceTextures_list.Add(texture);
                                displaceTextures_list_scale.Add(materials[i].GetTextureScale(mmMeshDisplace.textureName));
                                displaceTextures_list_offset.Add(materials[i].GetTextureOffset(mmMeshDisplace.textureName));

                                // Example: materials using D, E and D give the list [D, E, null]
                                // and the IDs [0, 1, 0].
                                displaceTexturesIDs[i] = i;
                            }
                            else
                            {
                                displaceTexturesIDs[i] = displaceTextures_list.IndexOf(texture);

                                displaceTextures_list.Add(null);
                                displaceTextures_list_scale.Add(Vector2.zero);
                                displaceTextures_list_offset.Add(Vector2.zero);
                            }
                        }
                    }
                }



                //Create Texture Mipmap && Blur
                for (int d = 0; d < displaceTextures_list.Count; d++)
                {
                    if (displaceTextures_list[d] == null)
                        continue;


                    if (mmMeshDisplace.useMipmap)
                    {
                        if (displaceTextures_list[d].mipmapCount == 1)
                        {
                            buildInfo.Add(CONVERTION_INFO.Displace_Texture_Has_No_Mipmaps);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + d + "] texture parameter (" + mmMeshDisplace.textureName + ") has no mipmaps. Vertex displace will be baked without mipmaps.");
                            displaceTextures_list[d] = Object.Instantiate(displaceTextures_list[d]);
                        }
                        else
                        {
                            // Same mip choice as for the other textures, using
                            // mmMeshDisplace.mipmapBias: for example, 4 levels with bias 0.5 give
                            // Lerp(1, 3, 0.5) = 2.
                            int mip = (int)Mathf.Lerp(1, displaceTextures_list[d].mipmapCount - 1, mmMeshDisplace.mipmapBias);

                            displaceTextures_list[d] = GetTextureByMipmap(displaceTextures_list[d], mip);
                        }
                    }

                    // The first failure clears useBlur, so no later slot is blurred.
                    if (mmMeshDisplace.useBlur)
                    {
                        if (!SystemInfo.supportsRenderTextures)
                        {
                            buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                            buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");

                            mmMeshDisplace.useBlur = false;
                        }
                        else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                            buildInfoFull.Add("Shader \'Hidden/VacuumShaders/Mesh Materializer/Blur\' is missing. Blur will be disabled");

                            mmMeshDisplace.useBlur = false;
                        }
                    }


                    //Blur
                    if (mmMeshDisplace.useBlur)
                    {
                        // Repeats the same render texture and shader test. Once useBlur is false,
                        // neither this test nor the blur below runs.
                        if (!SystemInfo.supportsRenderTextures)
                        {
                            buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                            buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");

                            mmMeshDisplace.useBlur = false;
                        }
                        else if (Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
                        {
                            buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                            buildInfoFull.Add("Shader \'Hidden/VacuumShaders/Mesh Materializer/Blur\' is missing. Blur will be disabled");

                            mmMeshDisplace.useBlur = false;
                        }
                    }


                    //Blur
                    if (mmMeshDisplace.useBlur)
                    {
                        Texture2D blured_tex = null;
                        BlurTexture(displaceTextures_list[d], mmMeshDisplace.blurAmount, mmMeshDisplace.blurDownSample, ref blured_tex);


                        // Without mipmapping the slot still refers to the material's texture, so
                        // the blurred pixels go into a new texture. With mipmapping the slot is
                        // already a copy and is resized.
                        if (!mmMeshDisplace.useMipmap)
                        {
                            displaceTextures_list[d] = new Texture2D(blured_tex.width, blured_tex.height);
                        }
                        else
                        {
                            displaceTextures_list[d].Resize(blured_tex.width, blured_tex.height);
                        }


                        displaceTextures_list[d].SetPixels(blured_tex.GetPixels());
                        displaceTextures_list[d].Apply();
                        displaceTextures_list[d].wrapMode = TextureWrapMode.Clamp;

                        Object.DestroyImmediate(blured_tex);
                    }

                }



                // Per-material layout as for the other textures, so
                // displaceTextures[displaceTexturesIDs[s]] belongs to submesh s.
                displaceTextures = displaceTextures_list.ToArray();
                displaceTextures_Scale = displaceTextures_list_scale.ToArray();
                displaceTextures_Offset = displaceTextures_list_offset.ToArray();
            }




            // Ok is added only when no code was recorded. Notes that went only to buildInfoFull,
            // such as a material count mismatch, still leave buildInfo as just [Ok].
            if (buildInfo.Count == 0)
                buildInfo.Add(CONVERTION_INFO.Ok);

            // The success message is added only when nothing else was written. After a mismatch
            // note, buildInfoFull holds that note instead, while buildInfo still reads Ok.
            if (buildInfoFull.Count == 0)
                buildInfoFull.Add("(" + renderer.name + ") successful conversation");

            // Reaching this line always returns Ok, even when buildInfo holds codes such as
            // Material_Is_Null or Mesh_Has_No_UV. Callers must read buildInfo to learn which bakes
            // were dropped or downgraded.
            return CONVERTION_INFO.Ok;
        }
    }
}
