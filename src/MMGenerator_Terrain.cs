/*
 * Builds a Unity mesh from a terrain by sampling its heights on a regular grid, and can bake
 * vertex colours from splat textures, a lightmap, indirect lighting and ambient occlusion.
 * GenerateTerrain builds vertices, UVs and triangles, then derives normals and tangents. It
 * computes one colour array per enabled source and, for a flat surface, expands each array to one
 * colour per triangle corner before CopyMeshAsFlat; GetShaderColor then merges the arrays.
 * Occlusion is read back from the class-level terrainAmbientOcclussionTexture, which the
 * single-mesh helper must fill first. GetSampledTexture and GetSampledColor apply sampling modes
 * to one triangle, and TryProceduralMaterial copies a procedural texture into a readable
 * Texture2D.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VacuumShaders.MeshMaterializer
{
	public static partial class MMGenerator
	{

		/// <summary>
		/// Generates the mesh for a terrain, sampling its height with terrain.SampleHeight().
		/// </summary>
		private static Mesh GenerateTerrain()
		{
			// Filled by GenerateTangents through an out parameter, and only when tangents are
			// kept.
			Vector4[] terrainTangents;

			TerrainData terrainData = terrain.terrainData;
			// Cell counts are one less than vertex counts, because n vertices along an edge bound
			// n - 1 cells.
			int resolutionV = mmTerrainToMesh.vertexCountVertical - 1;
			int resolutionU = mmTerrainToMesh.vertexCountHorizontal - 1;
			// u runs along x and v along z. For example, 5 horizontal vertices on a terrain 100 wide
			// give 4 cells, so u_step is 25.
			float u_step = terrainData.size.x / resolutionU;
			float v_step = terrainData.size.z / resolutionV;
			int vVertexCount = resolutionV + 1;
			int uVertexCount = resolutionU + 1;


			// Each channel is kept unless optimization is on and its own flag is off. The flags
			// are applied only at the end, after colours are baked, so normals and UVs stay
			// available to the baking steps.
			bool saveUV = true;
			if (mmOptimize.isEnabled && !mmOptimize.saveUV) saveUV = false;
			
			bool saveUV2 = true;
			if (mmOptimize.isEnabled && !mmOptimize.saveUV2) saveUV2 = false;
			
			bool saveNormal = true;
			if (mmOptimize.isEnabled && !mmOptimize.saveNormal) saveNormal = false;
			
			bool saveTangent = true;
			if (mmOptimize.isEnabled && !mmOptimize.saveTangent) saveTangent = false;
			
			bool saveColor = true;
			if (mmOptimize.isEnabled && !mmOptimize.saveColor) saveColor = false;


			// The grid is row-major with uVertexCount vertices per row, so vertex (u, v) is at index v *
			// uVertexCount + u. Each cell becomes two triangles, which is 6 indices.
			Vector3[] vertices = new Vector3[uVertexCount * vVertexCount];
			// For example, a 4 by 4 cell grid has 25 vertices and needs 4 * 4 * 6 = 96 triangle
			// indices.
			int[] tris = new int[resolutionV * resolutionU * 6];

			Vector2[] uv = new Vector2[uVertexCount * vVertexCount];
			// Every write below uses the pre-increment ++index, so the counter starts at -1 and
			// the first write lands at 0. The same pattern is used for every array filled in this
			// method.
			int index = -1;
			for (int v = 0; v < vVertexCount; v++)
			{
				for (int u = 0; u < uVertexCount; u++)
				{
					//x,z - vertex position in shader space
					Vector3 pos = new Vector3(u * u_step, 0, v * v_step);

					// SampleHeight takes a world position, so the terrain's position is added
					// here. The height it returns is relative to the terrain, so pos stays in
					// terrain-local space.
					pos.y = terrain.SampleHeight(pos + terrain.transform.position);
					vertices[++index] = pos;
					// UV is the position divided by the terrain size. For example, u = 2 of 4
					// cells on a terrain 100 wide gives x = 50 and uv.x = 0.5.
					uv[index] = new Vector2(
						Mathf.Clamp01(pos.x / terrainData.size.x),
						Mathf.Clamp01(pos.z / terrainData.size.z));
				}
			}
			int v0 = 0;
			int v1 = 0;
			index = -1;
			for (int v = 0; v < resolutionV; v++)
			{
				// v0 is the first vertex of the current row and v1 the first vertex of the row
				// above it.
				v0 = v * uVertexCount;
				// v1 starts at 0 and grows before it is first used, so it always equals (v + 1) *
				// uVertexCount, the start of the next row.
				v1 += uVertexCount;
				for (int u = 0; u < resolutionU; u++)
				{
					// Both triangles of a cell share the diagonal from v0 + u to v1 + u + 1. With
					// uVertexCount 5 and u = v = 0, the two triangles are (0, 5, 6) and (1, 0, 6).
					tris[++index] = v0 + u;
					tris[++index] = v1 + u;
					tris[++index] = v1 + u + 1;

					tris[++index] = v0 + u + 1;
					tris[++index] = v0 + u;
					tris[++index] = v1 + u + 1;
				}
			}

			Mesh _currentMesh = new Mesh();
			_currentMesh.name = CorrectName(terrain.gameObject.name);
			// HideAndDontSave keeps the mesh out of the hierarchy and out of scene saving and
			// unloading, so whoever receives it is responsible for destroying it.
			_currentMesh.hideFlags = HideFlags.HideAndDontSave;
			
			_currentMesh.vertices = vertices;
			_currentMesh.triangles = tris;
			_currentMesh.uv = uv;
			_currentMesh.uv2 = uv;


			// Normals are recalculated on the shared-vertex grid, so they are smooth across cells.
			// GenerateTangents reads both normals and UVs, so both must already be set on the mesh
			// before it runs.
			_currentMesh.RecalculateBounds();
			_currentMesh.RecalculateNormals();	
			if(saveTangent)
			{
				GenerateTangents(_currentMesh.vertices, _currentMesh.triangles, _currentMesh.normals, _currentMesh.uv, out terrainTangents);
				_currentMesh.tangents = terrainTangents;
			}


			#region Color
			if(saveColor)
			{
				// c_TerrainTexture is always allocated per grid vertex, while c_Lightmap is given
				// zero length when lightmaps are off and is never read in that case.
				Color[] c_TerrainTexture = new Color[uVertexCount * vVertexCount];
				Color[] c_Lightmap = new Color[mmLightmap.isEnabled ? uVertexCount * vVertexCount : 0];
				Color[] c_IndirectLighting = null;
				Color[] c_AmbientOcclussion = null;
	
	
	
				if(mmIndirectLighting.isEnabled)
				{
					// Without a normal for every vertex, indirect lighting is switched off on the
					// shared settings. This also keeps the flat expansion and the combine step
					// from reading the null c_IndirectLighting array.
					if(_currentMesh.normals == null || _currentMesh.normals.Length != _currentMesh.vertexCount)
					{
						mmIndirectLighting.isEnabled = false;
					}	
					else
					{
						c_IndirectLighting = GenerateIndirectLighting(_currentMesh.vertices, _currentMesh.normals, terrain.transform, mmIndirectLighting);
					}
				}
				
				if(mmAmbientOcclusion.isEnabled)
				{
					// This call must come first: it fills terrainAmbientOcclussionTexture with one
					// texel per grid vertex, and the loop below reads from that texture.
					GenerateTerrainAmbientOcclusionTexture_ForSingleMesh(_currentMesh);
					
					c_AmbientOcclussion = new Color[_currentMesh.vertexCount];
					
					for(int v = 0; v < c_AmbientOcclussion.Length; v++)
					{
						// Reads the red channel at the texel that matches the vertex UV and raises
						// it to power. With 5 texels across and uv.x 0.5, the loop reads column 2.
						float AO = Mathf.Pow(terrainAmbientOcclussionTexture.GetPixel((int)(uv[v].x * terrainAmbientOcclussionTexture.width), (int)(uv[v].y * terrainAmbientOcclussionTexture.height)).r,mmAmbientOcclusion.power);
      
						Color dirtColor = aoDirtTextureCanBeBaked ? mmAmbientOcclusion.dirtTexture.GetPixelBilinear(uv[v].x * mmAmbientOcclusion.dirtTextureUVScale, uv[v].y * mmAmbientOcclusion.dirtTextureUVScale) : Color.white;
       
						if(aoDirtTextureCanBeBaked && mmAmbientOcclusion.dirtTextureMaskWithAlpha)
						{
							// Dirt alpha scales how much occlusion shows. For example, AO 0.4 with
							// alpha 0.5 gives 1 - 0.6 * 0.5 = 0.7.
							AO = 1 - ((1 - AO) * dirtColor.a);
						}

						// RGB_Override writes the occlusion into the colour with alpha 1. Every
						// other channel keeps RGB white and puts the occlusion value into alpha.
						if(mmAmbientOcclusion.saveChannel == MMData_AmbientOcclusion.SAVE_CHANNEL.RGB_Override)		
						{
							if(aoDirtTextureCanBeBaked)
							{
								// The result is white at AO 1 and shadowColor times dirt at AO 0,
								// blending linearly in between.
								c_AmbientOcclussion[v] = Color.Lerp(mmAmbientOcclusion.shadowColor * dirtColor * (1f-AO), Color.white, AO);	
							}
							else
							{
								c_AmbientOcclussion[v] = Color.Lerp(mmAmbientOcclusion.shadowColor * (1f-AO), Color.white, AO);	
							}


							c_AmbientOcclussion[v].a = 1;
						}
						else
						{
							if(aoDirtTextureCanBeBaked)
							{
								// The greyscale of the shadow-to-white blend becomes the alpha, so
								// the dirt tint affects only how strong the occlusion is.
								c_AmbientOcclussion[v] = new Color(1,1,1, Color.Lerp(dirtColor * mmAmbientOcclusion.shadowColor, Color.white, AO).grayscale);	
							}
							else
							{
								c_AmbientOcclussion[v] = new Color(1,1,1, AO);	
							}

						}
					}
				}
	
	
	
	
	
				if(mmTerrainTexture.isEnabled)
				{
					index = -1;
					for (int v = 0; v < vVertexCount; v++)
					{
						for (int u = 0; u < uVertexCount; u++)
						{
							// Scaling by 0.999 pulls a UV of 1 slightly inward, and the index is
							// clamped as well. For example, with alphamapWidth 512 and uv 1,
							// 511.49 rounds to 511.
							Vector2 tUV = uv[++index] * 0.999f;

							int AX = Mathf.Clamp(Mathf.RoundToInt(tUV.x * terrainData.alphamapWidth), 0, terrainData.alphamapWidth - 1);
							int AY = Mathf.Clamp(Mathf.RoundToInt(tUV.y * terrainData.alphamapHeight), 0, terrainData.alphamapHeight - 1);

							// Reads a single alphamap texel. The returned array has shape [1, 1,
							// layers], and this is one call per vertex.
							float[,,] alphamapData = terrainData.GetAlphamaps(AX, AY, 1, 1); 

							Color samplerColor = Color.clear;
						
							// splatmaps, splatmapSize and splatmapOffset are parallel arrays
							// indexed by layer, and each index must exist in the alphamap's layer
							// dimension. Each layer is tiled by terrain size over tile size: a
							// terrain 100 wide with a tile 10 wide repeats the layer 10 times.
							for(int i = 0; i < splatmaps.Length; i++)
							{
								float weight = alphamapData[0,0,i];

								Vector2 texUV = new Vector2(tUV.x, tUV.y);
								texUV.x *= (terrainData.size.x / splatmapSize[i].x);
								texUV.y *= (terrainData.size.z / splatmapSize[i].y);

								// The offset is converted into tile units, so an offset equal to
								// the tile size shifts the layer by one whole repeat.
								texUV.x += splatmapOffset[i].x / splatmapSize[i].x;
								texUV.y += splatmapOffset[i].y / splatmapSize[i].y;
									
								samplerColor += splatmaps[i].GetPixelBilinear(texUV.x, texUV.y) * weight;
							}							

							// TextureAlphaInvert flips the blended alpha, while One and Zero force
							// it. Any other mode keeps the weighted alpha of the layers.
							if(mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.TextureAlphaInvert)
							{
								samplerColor.a = 1-samplerColor.a;
							}
							else if (mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.One)
							{
								samplerColor.a = 1;
							}
							else if (mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.Zero)
							{
								samplerColor.a = 0;
							}

							c_TerrainTexture[index] = samplerColor;
						}
					}
				}
	
	
	
				// Lightmap
				if(mmLightmap.isEnabled)
				{
					for (int i = 0; i < vertices.Length; i++)
					{
						// x and y of lightMapTextureOffset scale the UV and z and w shift it.
						// DecodeLightmap turns the raw texel into a colour.
						Color lightmap = lightMapTexture.GetPixelBilinear(lightMapTextureOffset.x * uv[i].x + lightMapTextureOffset.z, lightMapTextureOffset.y *  uv[i].y + lightMapTextureOffset.w);

						c_Lightmap[i] = DecodeLightmap(lightmap);
					}
				}
	
	
				// Mesh.triangles and Mesh.uv return copies on each access, so they are read once
				// here and reused by the loops below.
				int[] _triangles = _currentMesh.triangles;
				Vector2[] _uv = _currentMesh.uv;
				
				// In flat mode each colour layer is rewritten so that the colour of corner k of
				// triangle t sits at index 3t + k. After CopyMeshAsFlat, the combine step reads
				// these arrays using the new mesh's vertex indices, so the layer order and the
				// flat mesh's vertex order have to agree.
				if(mmSurfaceInfo.surfaceType == MMData_SurfaceInfo.SURFACE_TYPE.Flat)
				{
					#region TerrainTexture
					if(mmTerrainTexture.isEnabled)
					{
	
						Color[] centroidColors = null;
						
						if(mmTerrainTexture.samplingType == MMData_TerrainTexture.SAMPLING_TYPE.FlatHard || mmTerrainTexture.samplingType == MMData_TerrainTexture.SAMPLING_TYPE.FlatSmoother)
						{
							// Only FlatHard and FlatSmoother read centroidColors, so it stays null for the
							// other modes.
							centroidColors = new Color[_currentMesh.triangles.Length / 3];
						
		
							index = -1;
							for(int i = 0; i < _triangles.Length; i+=3)
							{
								int i1 = _triangles[i];
								int i2 = _triangles[i + 1];
								int i3 = _triangles[i + 2];
		
								
									// The triangle's centroid UV is the average of its three
									// corner UVs, scaled inward in the same way as the per-vertex
									// samples.
									Vector2 tUV = _uv[i1] * 0.999f + _uv[i2] * 0.999f + _uv[i3] * 0.999f;
								tUV /= 3;
							
								
									int AX = Mathf.Clamp(Mathf.RoundToInt(tUV.x * terrainData.alphamapWidth), 0, terrainData.alphamapWidth - 1);
								int AY = Mathf.Clamp(Mathf.RoundToInt(tUV.y * terrainData.alphamapHeight), 0, terrainData.alphamapHeight - 1);
								
								float[,,] alphamapData = terrainData.GetAlphamaps(AX, AY, 1, 1); 
								
								Color samplerColor = Color.clear;
							
								for(int s = 0; s < splatmaps.Length; s++)
								{
									float weight = alphamapData[0,0,s];
		
									Vector2 texUV = new Vector2(tUV.x, tUV.y);
									texUV.x *= (terrainData.size.x / splatmapSize[s].x);
									texUV.y *= (terrainData.size.z / splatmapSize[s].y);
		
									texUV.x += splatmapOffset[s].x / splatmapSize[s].x;
									texUV.y += splatmapOffset[s].y / splatmapSize[s].y;
									
									samplerColor += splatmaps[s].GetPixelBilinear(texUV.x, texUV.y) * weight;
								}							
		
								if(mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.TextureAlphaInvert)
								{
									samplerColor.a = 1-samplerColor.a;
								}
								else if (mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.One)
								{
									samplerColor.a = 1;
								}
								else if (mmTerrainTexture.alpha == MMData_TerrainTexture.ALPHA.Zero)
								{
									samplerColor.a = 0;
								}
		
								centroidColors[++index] = samplerColor;
							}
						}
						
						
						
						
						
	
	
	
	
						// One entry per triangle index, which is one colour per triangle corner.
						Color[] c_tempColors0 = new Color[_currentMesh.triangles.Length];
						
						index = -1;
	
						for (int i = 0; i < _triangles.Length; i += 3)
						{
							int i1 = _triangles[i];
							int i2 = _triangles[i + 1];
							int i3 = _triangles[i + 2];
							
							Color color0 = Color.white;
							Color color1 = Color.white;
							Color color2 = Color.white;
							
							// Smooth keeps each corner's own vertex colour. FlatHard uses the
							// centroid sample, FlatSmooth averages the three corners, and
							// FlatSmoother averages the three corners plus the centroid, so it
							// divides by 4. Any other mode leaves all three corners white.
							switch (mmTerrainTexture.samplingType)
							{
							case MMData_TerrainTexture.SAMPLING_TYPE.Smooth:
								color0 = c_TerrainTexture[i1];
								color1 = c_TerrainTexture[i2];
								color2 = c_TerrainTexture[i3];		
								break;
							case MMData_TerrainTexture.SAMPLING_TYPE.FlatHard:
	
								// Every triangle takes 3 indices, so i / 3 is the triangle number
								// that centroidColors is indexed by.
								Color fhColor = centroidColors[i/3];
								color2 = fhColor;
								color1 = fhColor;
								color0 = fhColor;
								
								break;
							case MMData_TerrainTexture.SAMPLING_TYPE.FlatSmooth:
	
								Color fsColor = (c_TerrainTexture[i1] + c_TerrainTexture[i2] + c_TerrainTexture[i3])/3;
								color2 = fsColor;
								color1 = fsColor;
								color0 = fsColor;
								
								break;
							case MMData_TerrainTexture.SAMPLING_TYPE.FlatSmoother:
	
								Color fssColor = (c_TerrainTexture[i1] + c_TerrainTexture[i2] + c_TerrainTexture[i3] + centroidColors[i/3])/4;
								color2 = fssColor;
								color1 = fssColor;
								color0 = fssColor;
								
								break;
							}
							
							c_tempColors0[++index] = color0;
							c_tempColors0[++index] = color1;
							c_tempColors0[++index] = color2;
						}
					
						// From here on, c_TerrainTexture holds one colour per triangle corner rather than one
						// per grid vertex.
						c_TerrainTexture = c_tempColors0;
					}
	
					#endregion
					
					#region Lightmap			
					if(mmLightmap.isEnabled)
					{
	
						Color[] centroidColors = null;
						
						// centroidColors is filled only for FlatHard and FlatSmoother, the two modes that
						// read it.
						if(mmLightmap.samplingType == MMData_Lightmap.SAMPLING_TYPE.FlatHard || mmLightmap.samplingType == MMData_Lightmap.SAMPLING_TYPE.FlatSmoother)
						{
							centroidColors = new Color[_currentMesh.triangles.Length / 3];
							
		
							index = -1;
							
							for(int i = 0; i < _triangles.Length; i+=3)
							{
								int i1 = _triangles[i];
								int i2 = _triangles[i + 1];
								int i3 = _triangles[i + 2];
		
								// The lightmap transform is applied to each corner before
								// averaging, so the centroid is taken in lightmap space.
								Vector2 uv0 = new Vector2(lightMapTextureOffset.x * _uv[i1].x + lightMapTextureOffset.z, lightMapTextureOffset.y *  _uv[i1].y + lightMapTextureOffset.w);
								Vector2 uv1 = new Vector2(lightMapTextureOffset.x * _uv[i2].x + lightMapTextureOffset.z, lightMapTextureOffset.y *  _uv[i2].y + lightMapTextureOffset.w);
								Vector2 uv2 = new Vector2(lightMapTextureOffset.x * _uv[i3].x + lightMapTextureOffset.z, lightMapTextureOffset.y *  _uv[i3].y + lightMapTextureOffset.w);
								
								// The centroid of the three transformed corners is sampled
								// bilinearly.
								Color lightmap = lightMapTexture.GetPixelBilinear((uv0.x + uv1.x + uv2.x) / 3f, (uv0.y + uv1.y + uv2.y) / 3f);
								
								centroidColors[++index] = DecodeLightmap(lightmap);
							}
						}
						
						
						
						
						
						
						
						
						Color[] c_tempColors1 = new Color[_currentMesh.triangles.Length];
						
						index = -1;
						
						for (int i = 0; i < _triangles.Length; i += 3)
						{
							int i1 = _triangles[i];
							int i2 = _triangles[i + 1];
							int i3 = _triangles[i + 2];	
							
							Color color0 = Color.white;
							Color color1 = Color.white;
							Color color2 = Color.white;
							
							switch (mmLightmap.samplingType)
							{
							case MMData_Lightmap.SAMPLING_TYPE.Smooth:
								color0 = c_Lightmap[i1];
								color1 = c_Lightmap[i2];
								color2 = c_Lightmap[i3];		
								break;
							case MMData_Lightmap.SAMPLING_TYPE.FlatHard:
								Color fhColor = centroidColors[i/3];
								color2 = fhColor;
								color1 = fhColor;
								color0 = fhColor;
								
								break;
							case MMData_Lightmap.SAMPLING_TYPE.FlatSmooth:
								
								Color fsColor = (c_Lightmap[i1] + c_Lightmap[i2] + c_Lightmap[i3])/3;
								color2 = fsColor;
								color1 = fsColor;
								color0 = fsColor;
								
								break;
							case MMData_Lightmap.SAMPLING_TYPE.FlatSmoother:
								
								Color fssColor = (c_Lightmap[i1] + c_Lightmap[i2] + c_Lightmap[i3] + centroidColors[i/3])/4;
								color2 = fssColor;
								color1 = fssColor;
								color0 = fssColor;
								
								break;
							}
							
							c_tempColors1[++index] = color0;
							c_tempColors1[++index] = color1;
							c_tempColors1[++index] = color2;
						}
						
						c_Lightmap = c_tempColors1;
					}
					#endregion
					
					#region Indirect Lighting		
					if(mmIndirectLighting.isEnabled)
					{
						// Indirect lighting has only Smooth and Flat. Flat gives every corner the
						// mean of the three vertex colours.
						Color[] c_tempColors2 = new Color[_currentMesh.triangles.Length];
		
						index = -1;
						
						for(int i = 0; i < _triangles.Length; i+=3)
						{
							int i1 = _triangles[i];
							int i2 = _triangles[i + 1];
							int i3 = _triangles[i + 2];	
							
							Color color0 = Color.white;
							Color color1 = Color.white;
							Color color2 = Color.white;
							
							switch (mmIndirectLighting.samplingType)
							{
							case MMData_IndirectLighting.SAMPLING_TYPE.Smooth:
								color0 = c_IndirectLighting[i1];
								color1 = c_IndirectLighting[i2];
								color2 = c_IndirectLighting[i3];		
								break;
							case MMData_IndirectLighting.SAMPLING_TYPE.Flat:
								Color fColor = (c_IndirectLighting[i1] + c_IndirectLighting[i2] + c_IndirectLighting[i3])/3;
								color2 = fColor;
								color1 = fColor;
								color0 = fColor;
								
								break;
							}
							
							c_tempColors2[++index] = color0;
							c_tempColors2[++index] = color1;
							c_tempColors2[++index] = color2;
						}
						
						c_IndirectLighting = c_tempColors2;
					}
					#endregion
		
					#region Ambien Occlussion	
					if(mmAmbientOcclusion.isEnabled)
					{
						// Ambient occlusion follows the same Smooth or Flat rule as indirect
						// lighting, working on the colours already baked above.
						Color[] c_tempColors3 = new Color[_currentMesh.triangles.Length];
						
						index = -1;
						
						for (int i = 0; i < _triangles.Length; i += 3)
						{
							int i1 = _triangles[i];
							int i2 = _triangles[i + 1];
							int i3 = _triangles[i + 2];
							
							Color color0 = Color.white;
							Color color1 = Color.white;
							Color color2 = Color.white;
							
							switch (mmAmbientOcclusion.samplingType)
							{
							case MMData_AmbientOcclusion.SAMPLING_TYPE.Smooth:
								color0 = c_AmbientOcclussion[i1];
								color1 = c_AmbientOcclussion[i2];
								color2 = c_AmbientOcclussion[i3];		
								break;
							case MMData_AmbientOcclusion.SAMPLING_TYPE.Flat:
								Color fColor = (c_AmbientOcclussion[i1] + c_AmbientOcclussion[i2] + c_AmbientOcclussion[i3])/3;
								color2 = fColor;
								color1 = fColor;
								color0 = fColor;
								
								break;
							}
							
							c_tempColors3[++index] = color0;
							c_tempColors3[++index] = color1;
							c_tempColors3[++index] = color2;
						}
					
						c_AmbientOcclussion = c_tempColors3;
					}
					#endregion
					
					// CopyMeshAsFlat returns a new mesh, so the name is saved first and applied
					// again afterwards.
					string meshName = _currentMesh.name;
					_currentMesh = CopyMeshAsFlat(ref _currentMesh);
					_currentMesh.name = CorrectName(meshName);
				}

				#region Combine
				// The length follows the current mesh. That is the grid vertex count for smooth
				// output and the triangle-corner count after CopyMeshAsFlat.
				Color[] c = new Color[_currentMesh.vertexCount];
	
				
				
				// With no source enabled, every vertex gets defaultColor. Otherwise a disabled
				// layer passes white to GetShaderColor.
				if(!mmTerrainTexture.isEnabled && !mmAmbientOcclusion.isEnabled && !mmIndirectLighting.isEnabled && !mmLightmap.isEnabled)
				{
					for (int t = 0; t < _currentMesh.vertexCount; t++)
					{
						c[t] = mmSurfaceInfo.defaultColor;
					}	
				}
				else
				{
					for(int t = 0; t < _currentMesh.vertexCount; t++)
					{
						Color tl = mmTerrainTexture.isEnabled ? c_TerrainTexture[t] : Color.white;
						Color ao = mmAmbientOcclusion.isEnabled ? c_AmbientOcclussion[t] : Color.white;
						Color il = mmIndirectLighting.isEnabled ? c_IndirectLighting[t] : Color.white;
						Color lm = mmLightmap.isEnabled ? c_Lightmap[t] : Color.white;
	
	
						c[t] = GetShaderColor(ref tl, ref lm, ref il, ref ao);
					}
				}
			
				
				// The baked colours are treated as gamma values and converted with Color.linear
				// when the project renders in linear space.
				if(QualitySettings.activeColorSpace == ColorSpace.Linear)
				{
					for(int i = 0; i < c.Length; i++)
					{
						c[i] = c[i].linear;
					}
				}
				
				_currentMesh.colors = c;
				#endregion
				
			}
			#endregion

			#region Optimizations
			// Stripping assigns empty arrays. Because this runs last, normals and UVs were still
			// present for tangents and colour baking.
			if(!saveUV)
			{
				_currentMesh.uv = new Vector2[0];
			}

			if(!saveUV2)
			{
				_currentMesh.uv2 = new Vector2[0];
			}

			if(!saveNormal)
			{
				_currentMesh.normals = new Vector3[0];
			}
			
			if(!saveTangent)
			{
				_currentMesh.tangents = new Vector4[0];
			}
			
			if(!saveColor)
			{
				_currentMesh.colors = new Color[0];
			}
			#endregion
			return _currentMesh;
		}
				
		/// <summary>
		/// Bakes occlusion for the whole terrain mesh into terrainAmbientOcclussionTexture, one
		/// texel per grid vertex, and blurs it when blur is enabled and supported.
		/// </summary>
		private static void GenerateTerrainAmbientOcclusionTexture_ForSingleMesh(Mesh _mesh)
		{
			// The texture holds the plain occlusion value: GenerateTerrain applies power, dirt, shadow colour and channel.
			var given = (mmAmbientOcclusion.power, mmAmbientOcclusion.saveChannel, mmAmbientOcclusion.shadowColor, mmAmbientOcclusion.useDirtTexture);
			(mmAmbientOcclusion.power, mmAmbientOcclusion.saveChannel, mmAmbientOcclusion.shadowColor, mmAmbientOcclusion.useDirtTexture) = (1, MMData_AmbientOcclusion.SAVE_CHANNEL.RGB_Override, Color.black, false);
			// The tuple assignment on the next line restores the caller's settings right after
			// this call, so the neutral values only affect this bake.
			Color[] tColors = GenerateMeshAmbientOcclusion(_mesh, terrainOriginalTransform, mmAmbientOcclusion);
			(mmAmbientOcclusion.power, mmAmbientOcclusion.saveChannel, mmAmbientOcclusion.shadowColor, mmAmbientOcclusion.useDirtTexture) = given;
			
			
			
			if(terrainAmbientOcclussionTexture != null)
			{
				// The texture is reused if it already exists and is resized to the grid vertex
				// counts. It is created only when missing.
				terrainAmbientOcclussionTexture.Resize(mmTerrainToMesh.vertexCountHorizontal, mmTerrainToMesh.vertexCountVertical, TextureFormat.ARGB32, false);
			}
			else
			{
				terrainAmbientOcclussionTexture = new Texture2D(mmTerrainToMesh.vertexCountHorizontal,mmTerrainToMesh.vertexCountVertical, TextureFormat.ARGB32, false);
			}
			
			terrainAmbientOcclussionTexture.wrapMode = TextureWrapMode.Clamp;
			
			// SetPixels needs exactly width * height colours. tColors must therefore hold one
			// colour per grid vertex in the same row-major order, so texel (u, v) matches vertex
			// (u, v).
			terrainAmbientOcclussionTexture.SetPixels(tColors);
			terrainAmbientOcclussionTexture.Apply();

			
			// Blur
			if(mmAmbientOcclusion.useBlur)
			{
				// If render textures or the blur shader are unavailable, blur is switched off on
				// the shared settings and the method returns early. The texture then stays
				// unblurred but already applied.
				if(!SystemInfo.supportsRenderTextures)
				{
					mmAmbientOcclusion.useBlur = false;
					
					return;
				}
				
				// Check shader
				if(Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
				{
					mmAmbientOcclusion.useBlur = false;
					
					return;
				}
				
				
				BlurTexture(terrainAmbientOcclussionTexture, mmAmbientOcclusion.blurAmount, mmAmbientOcclusion.blurDownSample, ref terrainAmbientOcclussionTexture);
				terrainAmbientOcclussionTexture.wrapMode = TextureWrapMode.Clamp;
			}
		}
		   
		/// <summary>
		/// Bakes occlusion for a grid of chunk meshes into one texture that is
		/// vertexCountHorizontal * chunkCountHorizontal texels wide and vertexCountVertical *
		/// chunkCountVertical tall.
		/// </summary>
		private static void GenerateTerrainAmbientOcclusionTexture_ForChunkGrid(Mesh[] _meshes)
		{
			// Disable progress bar
			ProgressFunction callbackBackup = callback;
			// callback is cleared so that nested calls see no callback, while this method reports
			// per-chunk progress through the saved copy. It is restored at the end.
			callback = null;

			if(terrainAmbientOcclussionTexture != null)
			{
				terrainAmbientOcclussionTexture.Resize(mmTerrainToMesh.vertexCountHorizontal * mmTerrainToMesh.chunkCountHorizontal, mmTerrainToMesh.vertexCountVertical * mmTerrainToMesh.chunkCountVertical, TextureFormat.ARGB32, false);
			}
			else
			{
				terrainAmbientOcclussionTexture = new Texture2D(mmTerrainToMesh.vertexCountHorizontal * mmTerrainToMesh.chunkCountHorizontal, mmTerrainToMesh.vertexCountVertical * mmTerrainToMesh.chunkCountVertical, TextureFormat.ARGB32, false);
			}
			
			terrainAmbientOcclussionTexture.wrapMode = TextureWrapMode.Clamp;


			List<Color[]> colors = new List<Color[]>();
			
			for(int c = 0; c < _meshes.Length; c++)
			{
				callbackBackup("Generating Ambient Occlusion [chunk " + c + " of " + _meshes.Length + "] ",  (float)c / _meshes.Length);
				
				colors.Add(GenerateMeshAmbientOcclusion(_meshes[c], terrainOriginalTransform, mmAmbientOcclusion));
			}
			
			int ii = -1;
            
			// Chunks are consumed with the vertical index j changing fastest, so _meshes must be
			// ordered column by column to match.
			for(int i = 0; i < mmTerrainToMesh.chunkCountHorizontal; i++)
			{
				for(int j = 0; j < mmTerrainToMesh.chunkCountVertical; j++)
				{
					// Each chunk's colours include a one-texel border, and GetPixels(1, 1, ...)
					// drops it. For example, 5 by 5 chunk vertices give 7 * 7 = 49 colours, and
					// the inner 5 by 5 is copied to (5i, 5j).
					Texture2D tempTexture = new Texture2D(mmTerrainToMesh.vertexCountHorizontal + 2, mmTerrainToMesh.vertexCountVertical + 2, TextureFormat.ARGB32, false);
					tempTexture.SetPixels(colors[++ii]);
					tempTexture.Apply();
					
					terrainAmbientOcclussionTexture.SetPixels(mmTerrainToMesh.vertexCountHorizontal * i, mmTerrainToMesh.vertexCountVertical * j, mmTerrainToMesh.vertexCountHorizontal, mmTerrainToMesh.vertexCountVertical, tempTexture.GetPixels(1, 1, mmTerrainToMesh.vertexCountHorizontal, mmTerrainToMesh.vertexCountVertical));
					// The temporary texture is destroyed on every iteration, so only one exists at
					// a time.
					Object.DestroyImmediate(tempTexture);
				}
			}
			
			// Apply uploads all chunk blocks at once, after every block has been written.
			terrainAmbientOcclussionTexture.Apply();
			
			
			
			
			// Blur
			if(mmAmbientOcclusion.useBlur)
			{
				if(!SystemInfo.supportsRenderTextures)
				{
					mmAmbientOcclusion.useBlur = false;
				}
				else if(Shader.Find("Hidden/VacuumShaders/Mesh Materializer/Blur") == null)
				{
					mmAmbientOcclusion.useBlur = false;
				}
				else
				{
					// BlurTexture may replace the texture through the ref argument, so the wrap
					// mode is set again afterwards.
					BlurTexture(terrainAmbientOcclussionTexture, mmAmbientOcclusion.blurAmount, mmAmbientOcclusion.blurDownSample, ref terrainAmbientOcclussionTexture);
            
					terrainAmbientOcclussionTexture.wrapMode = TextureWrapMode.Clamp;
				}
			}

			// Restore progress bar
			callback = callbackBackup;
		}
	
		/// <summary>
		/// Samples a texture or texture atlas (as a splatmap in this context).
		/// </summary>
		/// <param name="_samplingType">number corresponding to the MMData_TerrainTexture.SAMPLING_TYPE enum</param>
		/// <param name="_texture">the (splatmap) texture to sample.</param>
		/// <param name="_uv1">first uv texture coordinate</param>
		/// <param name="_uv2">second uv texture coordinate</param>
		/// <param name="_uv3">third uv texture coordinate</param>
		/// <param name="_color1">first output corresponding to _uv1</param>
		/// <param name="_color2">second output corresponding to _uv2</param>
		/// <param name="_color3">third output corresponding to _uv3</param>
		static void GetSampledTexture(int _samplingType, Texture2D _texture, Vector2 _uv1, Vector2 _uv2, Vector2 _uv3, out Color _color1, out Color _color2, out Color _color3)
		{		
			// Any value other than 1 to 3 falls through to Smooth.
			switch (_samplingType)	
			{
			default:
			case 0: // Smooth	

				//Perform a smooth piecewise sampling of the texture using the provided uv coords
				_color1 = _texture.GetPixelBilinear(_uv1.x, _uv1.y);
				_color2 = _texture.GetPixelBilinear(_uv2.x, _uv2.y);
				_color3 = _texture.GetPixelBilinear(_uv3.x, _uv3.y);
				
				break;
			case 1: // FlatHard


				//Sample at the centroid of the uv coordinates and return that color for all three outputs
				Vector2 tUV0 = (_uv1+_uv2+_uv3)/3.0f;
			
				_color1 = _texture.GetPixelBilinear(tUV0.x, tUV0.y);
				_color2 = _color1;
				_color3 = _color1;
			
				break;
			case 2: // FlatSmooth

				//Sample at the three uv coordinates and average the results
				

				Color color = _texture.GetPixelBilinear(_uv1.x, _uv1.y);
				color += _texture.GetPixelBilinear(_uv2.x, _uv2.y);
				color += _texture.GetPixelBilinear(_uv3.x, _uv3.y);
				// Averaging three bilinear samples: corners sampled as 0.2, 0.5 and 0.8 give 0.5
				// on all three outputs.
				color /= 3.0f;

		
				_color1 = color;
				_color2 = color;
				_color3 = color;
				
				break;
			case 3: // FlatSmoother

				//Sample at the centroid and at the three uv coordinates, and average all four results
				

				Vector2 tUV = (_uv1+_uv2+_uv3)/3.0f;
				Color color2 = _texture.GetPixelBilinear(tUV.x, tUV.y);
				color2 += _texture.GetPixelBilinear(_uv1.x, _uv1.y);
				color2 += _texture.GetPixelBilinear(_uv2.x, _uv2.y);
				color2 += _texture.GetPixelBilinear(_uv3.x, _uv3.y);
				// Four samples are summed here, so the total is divided by 4.
				color2 /= 4.0f;
				
				_color1 = color2;
				_color2 = color2;
				_color3 = color2;
				
				break;
			}
		}

		/// <summary>
		/// Like GetSampledTexture() above, but works on colors: 1 averages them, any other value keeps them as they are.
		/// </summary>
		static void GetSampledColor(int _samplingType, Color _c1, Color _c2, Color _c3, out Color _color1, out Color _color2, out Color _color3)
		{
			
			// Any value other than 1 keeps the three colours as they are.
			switch (_samplingType)	
			{
			default:
			case 0:
				_color1 = _c1;
				_color2 = _c2;
				_color3 = _c3;
			
				break;
			case 1:
			
				Color tColor = (_c1+_c2+_c3)/3;
				_color1 = tColor;
				_color2 = tColor;
				_color3 = tColor;
			
				break;
	
			}
		}

		/// <summary>
		/// Copies the texture generated for a procedural material property into a plain, readable
		/// Texture2D and records the copy in proceduralTextures.
		/// </summary>
		static void TryProceduralMaterial(Material _mat, string _textureProperty, ref Texture2D _texture)
		{
			// Reset first, so the caller gets null whenever no texture is produced on any of the
			// early returns.
			_texture = null;
			
			// Procedural
			if (!ProceduralMaterial.isSupported || _mat == null || string.IsNullOrEmpty(_textureProperty) || !_mat.HasProperty(_textureProperty))
				return;
			
			ProceduralTexture proceduralTex = null;
			ProceduralMaterial proceduralMat = _mat as ProceduralMaterial;
			if (proceduralMat == null)
				return;
			
			// The material must be made readable and its textures rebuilt before GetPixels32 can
			// read them.
			proceduralMat.isReadable = true;
			proceduralMat.RebuildTexturesImmediately();
			try
			{
				// The generated texture is looked up by the name of the texture bound to the
				// property. Any exception here leaves proceduralTex null, so the method ends
				// without a copy.
				proceduralTex = proceduralMat.GetGeneratedTexture(_mat.GetTexture(_textureProperty).name);
			}
			catch
			{}
			
			if (proceduralTex != null)
			{
				// The copy has the procedural texture's size and default format, and its pixels
				// are uploaded with Apply.
				_texture = new Texture2D(proceduralTex.width, proceduralTex.height);
				_texture.SetPixels32(proceduralTex.GetPixels32(0, 0, proceduralTex.width, proceduralTex.height));
				_texture.Apply();
				
				// The list is created lazily on first use and keeps every copy made here.
				if(proceduralTextures == null)
				{
					proceduralTextures = new List<Texture2D>();
				}
				
				proceduralTextures.Add(_texture);
			}
		}
    }
}
