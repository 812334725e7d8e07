/*
 * Bakes surface data into the vertex colors of a flat-shaded copy of a mesh. The data are main and
 * second texture, tint, vertex color, lightmap, indirect lighting, ambient occlusion and
 * displacement. GenerateFlat may clone the source with CopyMeshAsOrigianl and computes per-vertex
 * data on it. It reorders that data into triangle-corner order, then unwelds the mesh with
 * CopyMeshAsFlat. CopyMeshAsFlat emits vertices in the same submesh-then-triangle order, so index
 * i of every reordered array, of vcolors and of the flat vertex list all name the same corner.
 * Settings, per-submesh flags and texture arrays come from static state shared across the partial
 * class, and GenerateFlat can switch mmLightmap.isEnabled off in that state. RemoveSubMeshes
 * optionally merges all submeshes at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.MeshMaterializer
{
    public static partial class MMGenerator
    {
        /// <summary>
        /// The returned mesh is always the new one built by CopyMeshAsFlat; _originalMesh is read
        /// for triangles and name but is not reassigned here.
        /// </summary>
        private static Mesh GenerateFlat(ref Mesh _originalMesh)
        {
            // origMesh stays null unless displacement, indirect lighting or ambient occlusion is
            // on, and every later use before flattening is guarded by the same flags.
            Mesh origMesh = null;
            // These arrays first hold one value per source vertex and are then replaced by arrays
            // with one value per triangle corner, indexed like the flat mesh.
            Color[] colIndirectLight = null, colAO = null;
            float[] displace = null;
            // displMax is the divisor used when displacement is written into colors, so a stored
            // value v becomes v / displMax.
            float displMax = 0;
            #region Prepare source mesh

            //Only if there is any other value
            //It is important to copy a mesh because of :
            //--Normals 
            //--Displace
            //Mesh asset not save these values but mesh axtracted from model will save normals if model is set that way
            //Displace need this too in order to save extra data
            if (mmMeshDisplace.isEnabled || mmIndirectLighting.isEnabled || mmAmbientOcclusion.isEnabled)
                origMesh = CopyMeshAsOrigianl(ref _originalMesh);

            #endregion

            #region //----Data from mesh displace----

            if (mmMeshDisplace.isEnabled)
            {
                // Fills displace with one value per vertex of origMesh and sets displMax.
                GenerateDisplace(origMesh, ref displace, ref displMax);

                //Make every vertex have same color value for SaveToColor
                if (mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.SaveToColor ||
                    mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
                {
                    // Reorders per corner: triangles (0,1,2) and (2,1,3) give [d0,d1,d2,d2,d1,d3],
                    // the same order in which CopyMeshAsFlat creates vertices.
                    List<float> colorValues = new List<float>();
                    // Triangles come from _originalMesh; origMesh was given the same triangle
                    // lists by CopyMeshAsOrigianl, so the indices agree with displace.
                    for (int s = 0; s < _originalMesh.subMeshCount; s++)
                    {
                        int[] trisPerSubMesh = _originalMesh.GetTriangles(s);
                        for (int v = 0; v < trisPerSubMesh.Length; v += 3)
                        {
                            colorValues.Add(displace[trisPerSubMesh[v]]);
                            colorValues.Add(displace[trisPerSubMesh[v + 1]]);
                            colorValues.Add(displace[trisPerSubMesh[v + 2]]);
                        }
                    }
                    // From here displace is indexed by flat vertex index; this happens only for
                    // the two color save types, which are the only ones that read it that way
                    // below.
                    displace = colorValues.ToArray();
                }
            }
            #endregion


            #region //Data from Indirect Lighting

            if (mmIndirectLighting.isEnabled)
            {
                // Records whether normals were created here, so they can be removed again after
                // sampling.
                bool backupNormals = false;
                //Recalculate normals 
                if (origMesh.normals == null || origMesh.normals.Length != origMesh.vertices.Length)
                {
                    backupNormals = true;
                    origMesh.RecalculateNormals();
                }

                //Extract indirect lighting
                colIndirectLight = GenerateIndirectLighting(origMesh.vertices, origMesh.normals, renderer.transform, mmIndirectLighting);

                //Remove normals 
                //Used only for indirect lighting calculation - eaving normals would only increase the mesh size
                if (backupNormals)
                    origMesh.normals = null;

                // Builds the per-corner indirect light list in the same submesh/triangle order
                // used for displace.
                List<Color> order = new List<Color>();
                for (int s = 0; s < _originalMesh.subMeshCount; s++)
                {
                    int[] trisPerSubMesh = _originalMesh.GetTriangles(s);
                    for (int f = 0; f < trisPerSubMesh.Length; f += 3)
                    {
                        // TakeEveryValueSeparately keeps each corner's own value. Any other
                        // sampling type stores the triangle average on all three corners, e.g. red
                        // (1,0,0,1) with two black (0,0,0,1) corners gives (0.333,0,0,1) three
                        // times.
                        if (mmIndirectLighting.samplingType == MMData_IndirectLighting.SAMPLING_TYPE.TakeEveryValueSeparately)
                        {
                            order.Add(colIndirectLight[trisPerSubMesh[f]]);
                            order.Add(colIndirectLight[trisPerSubMesh[f + 1]]);
                            order.Add(colIndirectLight[trisPerSubMesh[f + 2]]);
                        }
                        else
                        {
                            Color colAvg = colIndirectLight[trisPerSubMesh[f]] + colIndirectLight[trisPerSubMesh[f + 1]] + colIndirectLight[trisPerSubMesh[f + 2]];
                            colAvg /= 3f;

                            //Make same color per triangle
                            order.Add(colAvg);
                            order.Add(colAvg);
                            order.Add(colAvg);
                        }
                    }
                }
                // colIndirectLight is now indexed by flat vertex index.
                colIndirectLight = order.ToArray();
            }

            #endregion

            #region //Data from ambient occlusion

            if (mmAmbientOcclusion.isEnabled)
            {
                // Ambient occlusion is reordered per corner without averaging; its sampling type
                // is applied later per face through GetSampledColor.
                colAO = GenerateMeshAmbientOcclusion(origMesh, renderer.transform, mmAmbientOcclusion);

                List<Color> orderAO = new List<Color>();
                for (int s = 0; s < _originalMesh.subMeshCount; s++)
                {
                    int[] trisPerSubMeshAO = _originalMesh.GetTriangles(s);
                    for (int f = 0; f < trisPerSubMeshAO.Length; f += 3)
                    {
                        orderAO.Add(colAO[trisPerSubMeshAO[f]]);
                        orderAO.Add(colAO[trisPerSubMeshAO[f + 1]]);
                        orderAO.Add(colAO[trisPerSubMeshAO[f + 2]]);
                    }
                }
                colAO = orderAO.ToArray();
            }

            #endregion

            #region //Get flat mesh

            // Either way CopyMeshAsFlat builds a new mesh; reading from the copy keeps the flat
            // mesh in step with the mesh the per-vertex data were computed from.
            if (mmMeshDisplace.isEnabled || mmIndirectLighting.isEnabled || mmAmbientOcclusion.isEnabled) //If required, it will work on the older mesh
                origMesh = CopyMeshAsFlat(ref origMesh);
            else //if not, do it directly on the given mesh
                origMesh = CopyMeshAsFlat(ref _originalMesh);

            #endregion

            // The flat mesh is named from the source mesh name, since CopyMeshAsFlat leaves it
            // unnamed.
            origMesh.name = CorrectName(_originalMesh.name);

            #region //Transfer data from original mesh

            // These arrays are read from the flat mesh, so they are indexed with the flat corner
            // indices f1, f2, f3 below.
            Vector2[] uv00 = origMesh.uv;
            Vector2[] uv01 = origMesh.uv2;
            Color[] col = origMesh.colors;

            // When uv2 is missing or the wrong length, the lightmap falls back to uv only if
            // readLightmapUsingUV1 is set and uv is valid; otherwise lightmapping is switched off
            // in the shared setting, which also changes the skip test below and stays off after
            // this call.
            if (mmLightmap.isEnabled)
                if (origMesh.uv2 == null || origMesh.uv2.Length != origMesh.vertexCount)
                {
                    //If a user wants to use UV1/uv and it exists save it into uv2
                    if (mmLightmap.readLightmapUsingUV1)
                    {
                        if (origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount)
                        {
                            mmLightmap.isEnabled = false;
                        }
                        else
                        {
                            //Setting uv to uv2 will do weird stuff with the models, but we dont need them, it will save us UV shift
                            //Ohh we can simply shift texture then could simmilar results
                            uv01 = origMesh.uv;
                        }
                    }
                    else
                    {
                        mmLightmap.isEnabled = false;
                    }
                }
            #endregion


            #region //Apply Data

            // Every face adds exactly three colors in flat vertex order, so vcolors[i] belongs to
            // flat vertex i; any new branch must keep adding three per face or later indexing
            // shifts.
            List<Color> vcolors = new List<Color>();
            for (int s = 0; s < origMesh.subMeshCount; s++) //Every sub mesh
            {
                int[] trisPerSubMesh = origMesh.GetTriangles(s);
                for (int f = 0; f < trisPerSubMesh.Length; f += 3) //Every face
                {
                    // In the flat mesh each triangle owns its corners, so f1, f2, f3 are
                    // consecutive indices.
                    int f1 = trisPerSubMesh[f]; int f2 = trisPerSubMesh[f + 1]; int f3 = trisPerSubMesh[f + 2];

                    //Skip if no data is used for this surface
                    if (!perSubMeshData[s].tintColor && !perSubMeshData[s].mainTexture && !mmMeshMainTexture.includeVertexColor)
                    {
                        if (!perSubMeshData[s].displace ||
                            (perSubMeshData[s].displace &&
                            (mmMeshDisplace.saveType != MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor && mmMeshDisplace.saveType != MMData_MeshDisplace.SAVE_TYPE.SaveToColor)
                            ))
                        {
                            if (!mmAmbientOcclusion.isEnabled && !mmIndirectLighting.isEnabled && !mmLightmap.isEnabled)
                            {
                                vcolors.Add(mmSurfaceInfo.defaultColor);
                                vcolors.Add(mmSurfaceInfo.defaultColor);
                                vcolors.Add(mmSurfaceInfo.defaultColor);
                                continue; //No data is set
                            }
                        }
                    }


                    // Each term starts as white so that the multiplications below, and disabled
                    // features passed to GetShaderColor, leave the color unchanged.
                    Color[] colMainTexture = new Color[3] { Color.white, Color.white, Color.white }; //x,y,z
                    Color[] colIndirectLightSampled = new Color[3] { Color.white, Color.white, Color.white }; //x,y,z
                    Color[] colAOSampled = new Color[3] { Color.white, Color.white, Color.white }; //x,y,z
                    Color[] colLightmap = new Color[3] { Color.white, Color.white, Color.white }; //x,y,z


                    #region //Apply main texture

                    if (mmMeshMainTexture.isEnabled)
                    {
                        if (mmMeshMainTexture.includeVertexColor)
                        {
                            Color col1, col2, col3;
                            // Vertex color is sampled by the main texture sampling type, and its
                            // alpha is forced to 1 so it tints RGB only.
                            GetSampledColor((int)mmMeshMainTexture.samplingType, col[f1], col[f2], col[f3], out col1, out col2, out col3);
                            col1.a = col2.a = col3.a = 1;
                            colMainTexture[0] *= col1;
                            colMainTexture[1] *= col2;
                            colMainTexture[2] *= col3;
                        }

                        //color part 
                        if (!string.IsNullOrEmpty(mmMeshMainTexture.colorName) && perSubMeshData[s].tintColor)
                        {
                            colMainTexture[0] *= tintColors[s];
                            colMainTexture[1] *= tintColors[s];
                            colMainTexture[2] *= tintColors[s];
                        }



                        if (perSubMeshData[s].mainTexture)
                        {
                            float mainTexture_Alpha_1 = 0, mainTexture_Alpha_2 = 0, mainTexture_Alpha_3 = 0;

                            //Multiple textures
                            Vector2 uv_1 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[s]], uv00[f1]) + mainTextures_Offset[mainTexturesIDs[s]];
                            Vector2 uv_2 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[s]], uv00[f2]) + mainTextures_Offset[mainTexturesIDs[s]];
                            Vector2 uv_3 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[s]], uv00[f3]) + mainTextures_Offset[mainTexturesIDs[s]];

                            Color mainTexture_1, mainTexture_2, mainTexture_3;
                            GetSampledTexture((int)mmMeshMainTexture.samplingType, mainTextures[mainTexturesIDs[s]], uv_1, uv_2, uv_3, out mainTexture_1, out mainTexture_2, out mainTexture_3);
                            // The sampled alphas are kept before blending, because the blends
                            // below also change the .a channel.
                            mainTexture_Alpha_1 = mainTexture_1.a; mainTexture_Alpha_2 = mainTexture_2.a; mainTexture_Alpha_3 = mainTexture_3.a;



                            // With no second texture these stay clear with zero alpha, which the
                            // alpha modes below treat as absent.
                            Color secondTexture_1 = Color.clear, secondTexture_2 = Color.clear, secondTexture_3 = Color.clear;
                            float secondTexture_Alpha_1 = 0, secondTexture_Alpha_2 = 0, secondTexture_Alpha_3 = 0;

                            // The second texture is blended only when its property name is set and
                            // this submesh has one; it uses uv00 with its own scale and offset.
                            if (!string.IsNullOrEmpty(mmMeshMainTexture.texture_2_Name) && perSubMeshData[s].secondTexture) //Only if property exists inside mm.texture.properties 
                            {
                                uv_1 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[s]], uv00[f1]) + secondTextures_Offset[secondTexturesIDs[s]];
                                uv_2 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[s]], uv00[f2]) + secondTextures_Offset[secondTexturesIDs[s]];
                                uv_3 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[s]], uv00[f3]) + secondTextures_Offset[secondTexturesIDs[s]];

                                GetSampledTexture((int)mmMeshMainTexture.samplingType, secondTextures[secondTexturesIDs[s]], uv_1, uv_2, uv_3, out secondTexture_1, out secondTexture_2, out secondTexture_3);
                                secondTexture_Alpha_1 = secondTexture_1.a; secondTexture_Alpha_2 = secondTexture_2.a; secondTexture_Alpha_3 = secondTexture_3.a;


                                // Color.Lerp clamps its factor to 0..1. Add can push channels
                                // above 1, while the Lerp modes pick between the two textures by
                                // the named alpha.
                                switch (mmMeshMainTexture.texture_2_blendType)
                                {
                                    case MMData_MeshTextureAndColor.BLEND_TYPE.Add:

                                        mainTexture_1 += secondTexture_1;
                                        mainTexture_2 += secondTexture_2;
                                        mainTexture_3 += secondTexture_3;
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.Multiply:
                                        mainTexture_1 *= secondTexture_1;
                                        mainTexture_2 *= secondTexture_2;
                                        mainTexture_3 *= secondTexture_3;
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.Decal:
                                        // Decal paints the second texture over the main one by its
                                        // own alpha, e.g. alpha 0.25 keeps 75% of the main color.
                                        mainTexture_1 = Color.Lerp(mainTexture_1, secondTexture_1, secondTexture_1.a);
                                        mainTexture_2 = Color.Lerp(mainTexture_2, secondTexture_2, secondTexture_2.a);
                                        mainTexture_3 = Color.Lerp(mainTexture_3, secondTexture_3, secondTexture_3.a);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.Detail:
                                        // Detail doubles the second texture, so a mid gray of 0.5
                                        // leaves the main texture unchanged and darker or lighter
                                        // values darken or brighten it.
                                        mainTexture_1 *= secondTexture_1 * 2;
                                        mainTexture_2 *= secondTexture_2 * 2;
                                        mainTexture_3 *= secondTexture_3 * 2;
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.MainTextureAlpha:
                                        // Main alpha 1 keeps the main texture and 0 shows the
                                        // second one.
                                        mainTexture_1 = Color.Lerp(secondTexture_1, mainTexture_1, mainTexture_Alpha_1);
                                        mainTexture_2 = Color.Lerp(secondTexture_2, mainTexture_2, mainTexture_Alpha_2);
                                        mainTexture_3 = Color.Lerp(secondTexture_3, mainTexture_3, mainTexture_Alpha_3);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.MainTextureAlphaInvert:
                                        // The inverse: main alpha 1 shows the second texture and 0
                                        // keeps the main one.
                                        mainTexture_1 = Color.Lerp(mainTexture_1, secondTexture_1, mainTexture_Alpha_1);
                                        mainTexture_2 = Color.Lerp(mainTexture_2, secondTexture_2, mainTexture_Alpha_2);
                                        mainTexture_3 = Color.Lerp(mainTexture_3, secondTexture_3, mainTexture_Alpha_3);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.SecondTextureAlpha:
                                        mainTexture_1 = Color.Lerp(mainTexture_1, secondTexture_1, secondTexture_Alpha_1);
                                        mainTexture_2 = Color.Lerp(mainTexture_2, secondTexture_2, secondTexture_Alpha_2);
                                        mainTexture_3 = Color.Lerp(mainTexture_3, secondTexture_3, secondTexture_Alpha_3);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.SecondTextureAlphaInvert:
                                        mainTexture_1 = Color.Lerp(secondTexture_1, mainTexture_1, secondTexture_Alpha_1);
                                        mainTexture_2 = Color.Lerp(secondTexture_2, mainTexture_2, secondTexture_Alpha_2);
                                        mainTexture_3 = Color.Lerp(secondTexture_3, mainTexture_3, secondTexture_Alpha_3);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.VertexColorAlpha:
                                        // Vertex color alpha selects the second texture, read from
                                        // the flat mesh colors at each corner.
                                        mainTexture_1 = Color.Lerp(mainTexture_1, secondTexture_1, col[f1].a);
                                        mainTexture_2 = Color.Lerp(mainTexture_2, secondTexture_2, col[f2].a);
                                        mainTexture_3 = Color.Lerp(mainTexture_3, secondTexture_3, col[f3].a);
                                        break;

                                    case MMData_MeshTextureAndColor.BLEND_TYPE.VertexColorAlphaInvert:
                                        mainTexture_1 = Color.Lerp(secondTexture_1, mainTexture_1, col[f1].a);
                                        mainTexture_2 = Color.Lerp(secondTexture_2, mainTexture_2, col[f2].a);
                                        mainTexture_3 = Color.Lerp(secondTexture_3, mainTexture_3, col[f3].a);
                                        break;
                                }
                            }


                            #region //Alpha

                            //Is second alpha 
                            bool is2ndColor = !string.IsNullOrEmpty(mmMeshMainTexture.texture_2_Name);


                            // Cases that assign use the saved pre-blend alphas. BlendAdd and
                            // BlendMultiply build on the .a left by the blend above, and
                            // BlendDecal keeps that .a when there is no second texture. Without a
                            // second texture the SeconTexture cases give 0, BlendAdd adds 0 and
                            // BlendMultiply multiplies by 1.
                            switch (mmMeshMainTexture.alpha)
                            {
                                case MMData_MeshTextureAndColor.ALPHA.One:
                                    mainTexture_3.a = mainTexture_2.a = mainTexture_1.a = 1;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.Zero:
                                    mainTexture_3.a = mainTexture_2.a = mainTexture_1.a = 0;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.MainTextureAlpha:
                                    mainTexture_1.a = mainTexture_Alpha_1;
                                    mainTexture_2.a = mainTexture_Alpha_2;
                                    mainTexture_3.a = mainTexture_Alpha_3;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.MainTextureAlphaInvert:
                                    mainTexture_1.a = 1 - mainTexture_Alpha_1;
                                    mainTexture_2.a = 1 - mainTexture_Alpha_2;
                                    mainTexture_3.a = 1 - mainTexture_Alpha_3;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.SeconTextureAlpha:
                                    mainTexture_1.a = (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_1 : 0;
                                    mainTexture_2.a = (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_2 : 0;
                                    mainTexture_3.a = (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_3 : 0;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.SeconTextureAlphaInvert:
                                    mainTexture_1.a = (is2ndColor && perSubMeshData[s].secondTexture) ? 1 - secondTexture_Alpha_1 : 0;
                                    mainTexture_2.a = (is2ndColor && perSubMeshData[s].secondTexture) ? 1 - secondTexture_Alpha_2 : 0;
                                    mainTexture_3.a = (is2ndColor && perSubMeshData[s].secondTexture) ? 1 - secondTexture_Alpha_3 : 0;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.BlendAdd:
                                    // The sum is not clamped here, e.g. 0.7 + 0.6 gives 1.3.
                                    mainTexture_1.a += (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_1 : 0;
                                    mainTexture_2.a += (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_2 : 0;
                                    mainTexture_3.a += (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_3 : 0;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.BlendMultiply:
                                    mainTexture_1.a *= (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_1 : 1;
                                    mainTexture_2.a *= (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_2 : 1;
                                    mainTexture_3.a *= (is2ndColor && perSubMeshData[s].secondTexture) ? secondTexture_Alpha_3 : 1;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.BlendDecal:
                                    if (is2ndColor && perSubMeshData[s].secondTexture)
                                    {
                                        // The second alpha serves as both target and factor, e.g.
                                        // main 0.2 and second 0.5 give 0.2 + (0.5 - 0.2) * 0.5 =
                                        // 0.35.
                                        mainTexture_1.a = Mathf.Lerp(mainTexture_Alpha_1, secondTexture_Alpha_1, secondTexture_Alpha_1);
                                        mainTexture_2.a = Mathf.Lerp(mainTexture_Alpha_2, secondTexture_Alpha_2, secondTexture_Alpha_2);
                                        mainTexture_3.a = Mathf.Lerp(mainTexture_Alpha_3, secondTexture_Alpha_3, secondTexture_Alpha_3);
                                    }
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.VertexAlpha:
                                    mainTexture_1.a = col[f1].a;
                                    mainTexture_2.a = col[f2].a;
                                    mainTexture_3.a = col[f3].a;
                                    break;
                                case MMData_MeshTextureAndColor.ALPHA.VertexAlphaInvert:
                                    mainTexture_1.a = 1 - col[f1].a;
                                    mainTexture_2.a = 1 - col[f2].a;
                                    mainTexture_3.a = 1 - col[f3].a;
                                    break;
                            }
                            #endregion


                            //Mutiply with color
                            colMainTexture[0] *= mainTexture_1;
                            colMainTexture[1] *= mainTexture_2;
                            colMainTexture[2] *= mainTexture_3;
                        }
                    }

                    #endregion

                    #region //Apply Lightmap

                    if (mmLightmap.isEnabled)
                    {
                        colLightmap[0] = Color.white;
                        colLightmap[1] = Color.white;
                        colLightmap[2] = Color.red;

                        // lightMapTextureOffset holds scale in x,y and offset in z,w, e.g.
                        // (0.5,0.5,0.25,0) maps uv (0.4,0.2) to (0.45,0.1).
                        Vector2 uv_1 = new Vector2(lightMapTextureOffset.x * uv01[f1].x + lightMapTextureOffset.z, lightMapTextureOffset.y * uv01[f1].y + lightMapTextureOffset.w);
                        Vector2 uv_2 = new Vector2(lightMapTextureOffset.x * uv01[f2].x + lightMapTextureOffset.z, lightMapTextureOffset.y * uv01[f2].y + lightMapTextureOffset.w);
                        Vector2 uv_3 = new Vector2(lightMapTextureOffset.x * uv01[f3].x + lightMapTextureOffset.z, lightMapTextureOffset.y * uv01[f3].y + lightMapTextureOffset.w);

                        Color c1, c2, c3;
                        // The three corners are sampled by the lightmap sampling type, and each
                        // result passes through DecodeLightmap, which replaces the starting values
                        // above.
                        GetSampledTexture((int)mmLightmap.samplingType, lightMapTexture, uv_1, uv_2, uv_3, out c1, out c2, out c3);
                        colLightmap[0] = DecodeLightmap(c1);
                        colLightmap[1] = DecodeLightmap(c2);
                        colLightmap[2] = DecodeLightmap(c3);
                    }

                    #endregion


                    #region //Apply indirect lighting

                    if (mmIndirectLighting.isEnabled)
                    {
                        // Sampling works on values already reordered per corner; for the averaging
                        // type they are already equal across the face.
                        GetSampledColor((int)mmIndirectLighting.samplingType, colIndirectLight[f1], colIndirectLight[f2], colIndirectLight[f3], out colIndirectLightSampled[0], out colIndirectLightSampled[1], out colIndirectLightSampled[2]);
                    }

                    #endregion

                    #region //Apply AO

                    if (mmAmbientOcclusion.isEnabled)
                    {
                        // Occlusion values are per corner and still raw, so this call alone
                        // applies the sampling type.
                        GetSampledColor((int)mmAmbientOcclusion.samplingType, colAO[f1], colAO[f2], colAO[f3], out colAOSampled[0], out colAOSampled[1], out colAOSampled[2]);
                    }
                    #endregion


                    //Save colors
                    vcolors.Add(GetShaderColor(ref colMainTexture[0], ref colLightmap[0], ref colIndirectLightSampled[0], ref colAOSampled[0]));
                    vcolors.Add(GetShaderColor(ref colMainTexture[1], ref colLightmap[1], ref colIndirectLightSampled[1], ref colAOSampled[1]));
                    vcolors.Add(GetShaderColor(ref colMainTexture[2], ref colLightmap[2], ref colIndirectLightSampled[2], ref colAOSampled[2]));
                }
            }
            #endregion

            #region //Apply displace data

            //If we save displace into one color replace faces with their average value
            if (mmMeshDisplace.isEnabled)
            {
                if (mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.SaveToColor ||
                    mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
                {
                    // Marks each flat vertex once it has been scaled, so an index reached twice is
                    // not multiplied twice.
                    int[] vertexUsedList = new int[origMesh.vertexCount];

                    for (int s = 0; s < origMesh.subMeshCount; s++)
                    {
                        int[] rawTris = origMesh.GetTriangles(s);
                        // Only submeshes flagged for displacement are scaled; other faces keep the
                        // colors built above.
                        if (perSubMeshData[s].displace)
                        {
                            for (int v = 0; v < rawTris.Length; v++)
                            {
                                int vIndex = rawTris[v];
                                if (vertexUsedList[vIndex] == 0)
                                {
                                    // Normalizes by displMax, e.g. 0.3 / 1.2 = 0.25. RGB mode
                                    // multiplies the color by (0.25,0.25,0.25,1), and the other
                                    // channel mode multiplies only alpha.
                                    float newDisplacementValue = displace[vIndex] / displMax;

                                    if (mmMeshDisplace.saveChannel == MMData_MeshDisplace.SAVE_CHANNEL.RGB)
                                        vcolors[vIndex] *= new Color(newDisplacementValue, newDisplacementValue, newDisplacementValue, 1);
                                    else
                                        vcolors[vIndex] *= new Color(1, 1, 1, newDisplacementValue);

                                    vertexUsedList[vIndex] = 1;
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            //Manage color space
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                // In linear color space every baked color is converted with Color.linear, after
                // displacement scaling, so displacement stored in RGB is converted too while alpha
                // is left as is.
                for (int i = 0; i < vcolors.Count; i++)
                    vcolors[i] = vcolors[i].linear;
            }


            // Assigning replaces any colors copied from the source mesh; the array length equals
            // the flat vertex count by the three-per-face rule above.
            origMesh.colors = vcolors.ToArray();

            // Merging runs after colors are set; it regroups triangles but does not reorder
            // vertices, so the colors stay valid.
            if (mmSurfaceInfo.forceOneSubMaterial && origMesh.subMeshCount > 1)
                RemoveSubMeshes(ref origMesh);


            // Each unchecked save option removes that channel from the result; turning off
            // saveColor discards the colors just baked.
            if (mmOptimize != null && mmOptimize.isEnabled)
            {
                if (!mmOptimize.saveUV)
                    origMesh.uv = null;

                if (!mmOptimize.saveUV2)
                    origMesh.uv2 = null;

                if (!mmOptimize.saveNormal)
                    origMesh.normals = null;

                if (!mmOptimize.saveTangent)
                    origMesh.tangents = null;

                if (!mmOptimize.saveColor)
                    origMesh.colors = null;

                if (!mmOptimize.saveSkin)
                {
                    origMesh.bindposes = null;
                    origMesh.boneWeights = null;
                }
            }
            

            // Cleanup runs only on this normal return path; an exception earlier skips it.
            Cleanup();
            return origMesh;
        }


        /// <summary>
        /// Instantiate clones the mesh, and Unity adds a clone suffix to the name, so the source
        /// name is put back. Each submesh then gets the source triangle list again by index.
        /// </summary>
        private static Mesh CopyMeshAsOrigianl(ref Mesh _origMesh)
        {
            Mesh newMesh = UnityEngine.Object.Instantiate(_origMesh);
            newMesh.name = _origMesh.name;
            for (int i = 0; i < _origMesh.subMeshCount; i++)
                newMesh.SetTriangles(_origMesh.GetTriangles(i), i);
            return newMesh;
        }

        /// <summary>
        /// Unwelds the mesh so every triangle corner gets its own vertex, e.g. a cube of 24
        /// vertices and 12 triangles becomes 36 vertices. Attributes are copied per corner and
        /// normals are replaced by one face normal.
        /// </summary>
        static Mesh CopyMeshAsFlat(ref Mesh _mesh)
        {
            Vector3[] verts = _mesh.vertices;
            Vector3[] normals = _mesh.normals;
            Vector4[] tangents = _mesh.tangents;

            // UV channels are read as Vector4 lists so all components stored in each channel are
            // kept.
            List<Vector4> uv00 = new List<Vector4>();
            _mesh.GetUVs(0, uv00);

            List<Vector4> uv01 = new List<Vector4>();
            _mesh.GetUVs(1, uv01);

            List<Vector4> uv02 = new List<Vector4>();
            _mesh.GetUVs(2, uv02);

            List<Vector4> uv03 = new List<Vector4>();
            _mesh.GetUVs(3, uv03);

            Color[] colors = _mesh.colors;


            BoneWeight[] weights = _mesh.boneWeights;

            List<Vector3> newVertices = new List<Vector3>();
            List<List<int>> newTriangles = new List<List<int>>();

            List<Vector4> newUv00 = new List<Vector4>();
            List<Vector4> newUv01 = new List<Vector4>();
            List<Vector4> newUv02 = new List<Vector4>();
            List<Vector4> newUv03 = new List<Vector4>();

            List<Vector3> newNormals = new List<Vector3>();

            List<Vector4> newTangents = new List<Vector4>();

            List<Color> newColors = new List<Color>();
            List<BoneWeight> newWeights = new List<BoneWeight>();

            bool exisitingUV00 = true;
            bool exisitingUV01 = true;
            bool exisitingUV02 = true;
            bool exisitingUV03 = true;

            bool exisitingNormals = true;
            bool exisitingTangents = true;
            bool exisitingColors = true;
            bool exisitingWeights = true;

            #region //Check for existance

            // A channel is copied only when its length equals the vertex count; any other channel
            // is left out of the new mesh entirely.
            if (_mesh.uv == null || _mesh.uv.Length != _mesh.vertexCount) exisitingUV00 = false;
            if (_mesh.uv2 == null || _mesh.uv2.Length != _mesh.vertexCount) exisitingUV01 = false;
            if (_mesh.uv3 == null || _mesh.uv3.Length != _mesh.vertexCount) exisitingUV02 = false;
            if (_mesh.uv4 == null || _mesh.uv4.Length != _mesh.vertexCount) exisitingUV03 = false;

            if (_mesh.normals == null || _mesh.normals.Length != _mesh.vertexCount) exisitingNormals = false;
            if (_mesh.tangents == null || _mesh.tangents.Length != _mesh.vertexCount) exisitingTangents = false;
            if (_mesh.colors == null || _mesh.colors.Length != _mesh.vertexCount) exisitingColors = false;
            if (_mesh.boneWeights == null || _mesh.boneWeights.Length != _mesh.vertexCount) exisitingWeights = false;

            #endregion


            //fill array with new values
            int newArrayPosition = 0;
            // newArrayPosition runs on across submeshes, e.g. a first submesh of two triangles
            // gets indices 0 to 5 and the next submesh starts at 6.
            for (int subMeshIndex = 0; subMeshIndex < _mesh.subMeshCount; subMeshIndex++)
            {
                int[] indices = _mesh.GetTriangles(subMeshIndex);

                newTriangles.Add(new List<int>());
                for (int i = 0; i < indices.Length; i += 3)
                {
                    int index1 = indices[i];
                    int index2 = indices[i + 1];
                    int index3 = indices[i + 2];

                    //point current index to new position of index that will be added
                    //tris arrays now point to new indices
                    newTriangles[newTriangles.Count - 1].Add(newArrayPosition++);
                    newTriangles[newTriangles.Count - 1].Add(newArrayPosition++);
                    newTriangles[newTriangles.Count - 1].Add(newArrayPosition++);

                    //copy the data from old arrays to the position referenced by new arrays
                    newVertices.Add(verts[index1]);
                    newVertices.Add(verts[index2]);
                    newVertices.Add(verts[index3]);



                    if (exisitingUV00)
                    {
                        newUv00.Add(uv00[index1]);
                        newUv00.Add(uv00[index2]);
                        newUv00.Add(uv00[index3]);
                    }

                    if (exisitingUV01)
                    {
                        newUv01.Add(uv01[index1]);
                        newUv01.Add(uv01[index2]);
                        newUv01.Add(uv01[index3]);
                    }

                    if (exisitingUV02)
                    {
                        newUv02.Add(uv02[index1]);
                        newUv02.Add(uv02[index2]);
                        newUv02.Add(uv02[index3]);
                    }

                    if (exisitingUV03)
                    {
                        newUv03.Add(uv03[index1]);
                        newUv03.Add(uv03[index2]);
                        newUv03.Add(uv03[index3]);
                    }


                    #region //Normals

                    // The face normal is the normalized mean of the three corner normals, e.g.
                    // (1,0,0), (0,1,0), (0,0,1) give about (0.577,0.577,0.577) on each corner,
                    // which gives the faceted shading.
                    if (exisitingNormals)
                    {
                        Vector3 avgNormal = (normals[index1] + normals[index2] + normals[index3]) / 3f;
                        avgNormal = avgNormal.normalized;

                        newNormals.Add(avgNormal);
                        newNormals.Add(avgNormal);
                        newNormals.Add(avgNormal);
                    }
                    #endregion

                    // Tangents are copied per corner as they are, not averaged like normals.
                    if (exisitingTangents)
                    {
                        newTangents.Add(tangents[index1]);
                        newTangents.Add(tangents[index2]);
                        newTangents.Add(tangents[index3]);
                    }

                    //colors for per face displace color data
                    if (exisitingColors)
                    {
                        newColors.Add(colors[index1]);
                        newColors.Add(colors[index2]);
                        newColors.Add(colors[index3]);
                    }

                    if (exisitingWeights)
                    {
                        newWeights.Add(weights[index1]);
                        newWeights.Add(weights[index2]);
                        newWeights.Add(weights[index3]);
                    }
                }
            }

            Mesh newMesh = new Mesh();
            // The submesh count is set before the triangle lists are assigned by submesh index;
            // HideAndDontSave keeps the new mesh hidden and unsaved with the scene.
            newMesh.subMeshCount = _mesh.subMeshCount;
            newMesh.hideFlags = HideFlags.HideAndDontSave;

            //Convert to new vertex array
            newMesh.vertices = newVertices.ToArray();

            //assign new triangle order
            for (int mats = 0; mats < newTriangles.Count; mats++)
            {
                // The vertex array is assigned before this loop, because Unity rejects triangle
                // indices beyond the current vertex count.
                newMesh.SetTriangles(newTriangles[mats].ToArray(), mats);
            }

            if (exisitingUV00) newMesh.SetUVs(0, newUv00);
            if (exisitingUV01) newMesh.SetUVs(1, newUv01);
            if (exisitingUV02) newMesh.SetUVs(2, newUv02);
            if (exisitingUV03) newMesh.SetUVs(3, newUv03);

            if (exisitingNormals) newMesh.normals = newNormals.ToArray();
            if (exisitingTangents) newMesh.tangents = newTangents.ToArray();
            if (exisitingColors) newMesh.colors = newColors.ToArray();
            // Bind poses are copied only together with bone weights, since the weights refer to
            // them.
            if (exisitingWeights)
            {
                newMesh.boneWeights = newWeights.ToArray();
                newMesh.bindposes = _mesh.bindposes;
            }

            return newMesh;
        }

        /// <summary>
        /// All triangle lists are gathered before the count is cut to 1, which drops the later
        /// submeshes. The combined list then becomes the single submesh, so materials past the
        /// first no longer have geometry.
        /// </summary>
        private static void RemoveSubMeshes(ref Mesh _mesh)
        {
            List<int> nonSubMeshArray = new List<int>();
            for (int i = 0; i < _mesh.subMeshCount; i++)
            {
                nonSubMeshArray.AddRange(_mesh.GetTriangles(i));
            }
            _mesh.subMeshCount = 1;
            _mesh.triangles = nonSubMeshArray.ToArray();
        }
    }
}
