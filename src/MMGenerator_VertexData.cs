/*
 * Bakes per-vertex data for a mesh: it moves vertices along their normals by a texture value,
 * rebuilds tangents, and computes indirect-lighting and ambient-occlusion colors. These methods
 * are static members of a partial class. They read settings from fields set elsewhere in the
 * class, such as the displace settings, the per-submesh flags, the displace texture tables, the
 * progress callback and halfVector. Indirect lighting picks one of three sources: a flat sky
 * color, cubemap faces sampled along each normal, or a camera rendered from every vertex. Ambient
 * occlusion takes raw values from an occlusion render or from raycasts against a temporary
 * MeshCollider, then turns them into vertex colors.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VacuumShaders.MeshMaterializer
{	
	public static partial class MMGenerator
	{
		/// <summary>
		/// Fills _displaceValues only when the save type includes color. Otherwise it becomes an
		/// empty array. _maxDisplaceValue is only ever raised and never reset, so the caller's
		/// starting value acts as a floor.
		/// </summary>
		static void GenerateDisplace(Mesh _mesh, ref float[] _displaceValues, ref float _maxDisplaceValue)
		{
			Vector3[] vertices = _mesh.vertices;

			bool recalculateNormals = false;
			// Normals are needed to push vertices outward. If the mesh has none, they are built
			// here and cleared again near the end, so the mesh is left without normals as it came
			// in.
			if(_mesh.normals == null || _mesh.normals.Length != _mesh.vertexCount)
			{
				_mesh.RecalculateNormals();
				recalculateNormals = true;
			}

			Vector3[] normals = _mesh.normals;
			Vector2[] uv = _mesh.uv;
			
			Vector3[] newVertices = new Vector3[_mesh.vertexCount];
			_displaceValues = new float[0];

			if(mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.SaveToColor || mmMeshDisplace.saveType ==  MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
			{
				_displaceValues = new float[_mesh.vertexCount];	
			}

			for(int s = 0; s < _mesh.subMeshCount; s++)
			{
				// The index list repeats shared vertices, so a vertex may be visited more than
				// once. Each visit writes the same result, because the value depends only on that
				// vertex's uv. If a vertex is used by both a displaced and a non-displaced
				// submesh, the submesh visited last decides its position.
				foreach(int index in _mesh.GetTriangles(s))
				{
					if(perSubMeshData[s].displace)
					{
						// The submesh's texture id picks the texture, scale and offset. The uv is
						// scaled per axis and then offset before sampling.
						Vector2 texCoord = Vector2.Scale(displaceTextures_Scale[displaceTexturesIDs[s]], uv[index]) + displaceTextures_Offset[displaceTexturesIDs[s]];
						Color col = displaceTextures[displaceTexturesIDs[s]].GetPixelBilinear(texCoord.x, texCoord.y);
						
						float displaceValue = 0;
						switch(mmMeshDisplace.readFrom)
						{
							case MMData_MeshDisplace.READ_FROM.R:
								displaceValue = col.r;
							break;
							
							case MMData_MeshDisplace.READ_FROM.G:
								displaceValue = col.g;
							break;
							
							case MMData_MeshDisplace.READ_FROM.B:
								displaceValue = col.b;
							break;
							
							case MMData_MeshDisplace.READ_FROM.A:
								displaceValue = col.a;
							break;
							
							case MMData_MeshDisplace.READ_FROM.Grayscale:
								displaceValue = col.grayscale;
							break;
						}
						
						// Shapes the sampled channel and scales it to a distance. For example, a
						// channel of 0.5 with power 2 and strength 0.1 gives 0.25 * 0.1 = 0.025
						// units along the normal.
						displaceValue = Mathf.Pow(displaceValue, mmMeshDisplace.power) * mmMeshDisplace.strength;

						if(mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertex || mmMeshDisplace.saveType ==  MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
						{
							newVertices[index] = vertices[index] + normals[index] * displaceValue;
						}

						if(mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.SaveToColor || mmMeshDisplace.saveType ==  MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
						{
							_displaceValues[index] = displaceValue;

							if(displaceValue > _maxDisplaceValue) _maxDisplaceValue = displaceValue;
						}
					}
					else
					{
						newVertices[index] = vertices[index];
					}
				}
			}

			// Positions are written back only for save types that include displacement. The
			// SaveToColor-only type leaves the geometry unchanged.
			if(mmMeshDisplace.saveType == MMData_MeshDisplace.SAVE_TYPE.DisplaceVertex || mmMeshDisplace.saveType ==  MMData_MeshDisplace.SAVE_TYPE.DisplaceVertexAndSaveToColor)
			{
				_mesh.vertices = newVertices;
			}

			if(mmMeshDisplace.recalculateNormals)
			{
				_mesh.RecalculateNormals();
			}

			if(mmMeshDisplace.recalculateTangents)
			{
				int[] triangles = _mesh.triangles;
				 
				Vector4[] outTangents;
				// Tangents use the displaced vertices and the normals the mesh now has.
				GenerateTangents(_mesh.vertices, triangles, _mesh.normals, uv, out outTangents);
				_mesh.tangents = outTangents;
			}

			// Clearing happens after the tangent step, so tangents have already used the temporary
			// normals.
			if(recalculateNormals)
			{
				_mesh.normals = null;
			}

			_mesh.RecalculateBounds();
		}

		/// <summary>
		/// Standard per-triangle tangent accumulation. Each triangle adds its s-direction (tan1)
		/// and t-direction (tan2) to its three vertices. Each vertex then has its tangent made
		/// perpendicular to its normal, and w stores the handedness as +1 or -1.
		/// </summary>
		static void GenerateTangents(Vector3[] _vertices, int[] _triangles, Vector3[] _normals, Vector2[] _texcoords, out Vector4[] _tangents)
		{
			int numVertices = _vertices.Length;
			int numTriangles = _triangles.Length / 3;
			
			_tangents = new Vector4[numVertices];
			
			Vector3[] tan1 = new Vector3[numVertices];
			Vector3[] tan2 = new Vector3[numVertices];
			   
			int tri = 0;
			for (int i = 0; i < numTriangles; i++)
			{
				int i1 = _triangles[tri];
				int i2 = _triangles[tri + 1];
				int i3 = _triangles[tri + 2];
				
				Vector3 v1 = _vertices[i1];
				Vector3 v2 = _vertices[i2];
				Vector3 v3 = _vertices[i3];
				
				Vector2 w1 = _texcoords[i1];
				Vector2 w2 = _texcoords[i2];
				Vector2 w3 = _texcoords[i3];
				
				float x1 = v2.x - v1.x;
				float x2 = v3.x - v1.x;
				float y1 = v2.y - v1.y;
				float y2 = v3.y - v1.y;
				float z1 = v2.z - v1.z;
				float z2 = v3.z - v1.z;
				
				float s1 = w2.x - w1.x;
				float s2 = w3.x - w1.x;
				float t1 = w2.y - w1.y;
				float t2 = w3.y - w1.y;
				
				float r = 0;
				// If the triangle's uv determinant is zero (collapsed UVs), r stays 0. Its sdir
				// and tdir are then zero vectors and it adds nothing.
				if(s1 * t2 - s2 * t1 != 0) r = 1.0f / (s1 * t2 - s2 * t1);
				
				// For example, with edges x1=1 and x2=0 (y and z zero) and uv edges s1=1, t1=0,
				// s2=0, t2=1, the determinant is 1. This gives sdir=(1,0,0) and tdir=(0,0,0).
				Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
				Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);
				
				tan1[i1] += sdir;
				tan1[i2] += sdir;
				tan1[i3] += sdir;
				
				tan2[i1] += tdir;
				tan2[i2] += tdir;
				tan2[i3] += tdir;
				
				tri += 3;
			}
			
			for (int i = 0; i < numVertices; i++)
			{
				Vector3 n = _normals[i];
			
				Vector3 t = tan1[i];
			
				// Gram-Schmidt orthogonalize
				Vector3.OrthoNormalize(ref n, ref t);
				// OrthoNormalize also normalizes n, and the handedness test below uses that unit
				// n.
				tan1[i] = t;
				
				_tangents[i].x = tan1[i].x;
				_tangents[i].y = tan1[i].y;
				_tangents[i].z = tan1[i].z;
				
				// Calculate handedness
				_tangents[i].w = (Vector3.Dot(Vector3.Cross(n, tan1[i]), tan2[i]) < 0.0f) ? -1.0f : 1.0f;
			}
		}
				
		/// <summary>
		/// Returns null after logging if the positions, normals or transform are missing, or if the
		/// two arrays differ in length. Otherwise it returns one color per vertex.
		/// </summary>
		static Color[] GenerateIndirectLighting(Vector3[] _vertices, Vector3[] _normals, Transform _transform, MMData_IndirectLighting _indirectLighting)
		{
			if(_vertices == null || _vertices.Length == 0 || _normals == null || _normals.Length != _vertices.Length || _transform == null)
			{
				Debug.LogError("Error GenerateIndirectLighting()\n");
				return null;
			}

			// When the feature is off, missing, or set to SceneSkybox on a device without render
			// textures, every vertex gets white.
			if(_indirectLighting == null || _indirectLighting.isEnabled == false || (_indirectLighting.solver == MMData_IndirectLighting.SOLVER.SceneSkybox && SystemInfo.supportsRenderTextures == false))
			{
				if(_indirectLighting != null && _indirectLighting.solver == MMData_IndirectLighting.SOLVER.SceneSkybox && SystemInfo.supportsRenderTextures == false)
				{
					Debug.LogWarning("Target device does not support RenderTextures. Indirect Lighting can not be calculated.\n");
				}

				Color[] output = new Color[_vertices.Length];
				for(int i = 0; i < _vertices.Length; i++)
				{
					output[i] = Color.white;
				}
				return output;
			}

			// A CubeMap solver with no cubemap assigned falls back to the flat sky color, like the
			// SkyColor solver.
			if(_indirectLighting.solver == MMData_IndirectLighting.SOLVER.SkyColor || (_indirectLighting.solver == MMData_IndirectLighting.SOLVER.CubeMap && _indirectLighting.cubeMap == null))
			{
				Color[] output = new Color[_vertices.Length];
				for(int i = 0; i < _vertices.Length; i++)
				{
					output[i] = _indirectLighting.skyColor;
				}
				return output;
			}

			if(_indirectLighting.solver == MMData_IndirectLighting.SOLVER.CubeMap)
			{
				return GenerateIndirectLighting_CubeMap(_vertices, _normals, _transform, _indirectLighting);
			}
			else if(_indirectLighting.solver == MMData_IndirectLighting.SOLVER.SceneSkybox)
			{
				return GenerateIndirectLighting_SceneSkybox(_vertices, _normals, _transform, _indirectLighting);
			}

			// Reached only for a solver value that none of the branches above handle.
			return null;
		}

		/// <summary>
		/// Copies each cubemap face into its own clamped Texture2D so it can be sampled bilinearly.
		/// It then looks up every world-space normal through GetFace and destroys the six textures
		/// before returning.
		/// </summary>
		static Color[] GenerateIndirectLighting_CubeMap(Vector3[] _vertices, Vector3[] _normals, Transform _transform, MMData_IndirectLighting _indirectLighting)
		{
			Texture2D targetTexRightFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			Texture2D targetTexLeftFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			Texture2D targetTexTopFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			Texture2D targetTexBottomFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			Texture2D targetTexFrontFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			Texture2D targetTexBackFace = new Texture2D(_indirectLighting.cubeMap.width,_indirectLighting.cubeMap.height,TextureFormat.RGB24,true);
			
			targetTexRightFace.wrapMode = TextureWrapMode.Clamp;
			targetTexLeftFace.wrapMode = TextureWrapMode.Clamp;
			targetTexTopFace.wrapMode = TextureWrapMode.Clamp;
			targetTexBottomFace.wrapMode = TextureWrapMode.Clamp;
			targetTexFrontFace.wrapMode = TextureWrapMode.Clamp;
			targetTexBackFace.wrapMode = TextureWrapMode.Clamp;
			
			// Each face's pixels go into the top level of a texture created with mipmaps, and
			// Apply uploads them.
			targetTexRightFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.PositiveX));
			targetTexRightFace.Apply();
			
			targetTexLeftFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.NegativeX));
			targetTexLeftFace.Apply();
			
			targetTexTopFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.PositiveY));
			targetTexTopFace.Apply();
			
			targetTexBottomFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.NegativeY));
			targetTexBottomFace.Apply();
			
			targetTexFrontFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.PositiveZ));
			targetTexFrontFace.Apply();
			
			targetTexBackFace.SetPixels(_indirectLighting.cubeMap.GetPixels(CubemapFace.NegativeZ));
			targetTexBackFace.Apply();
			
			targetTexRightFace.hideFlags = HideFlags.HideAndDontSave;
			targetTexLeftFace.hideFlags = HideFlags.HideAndDontSave;
			targetTexTopFace.hideFlags = HideFlags.HideAndDontSave;
			targetTexBottomFace.hideFlags = HideFlags.HideAndDontSave;
			targetTexFrontFace.hideFlags = HideFlags.HideAndDontSave;
			targetTexBackFace.hideFlags = HideFlags.HideAndDontSave;
			
			Color[] output = new Color[_vertices.Length];
			for(int i = 0; i < _vertices.Length; i++)
			{
				// The normal is taken to world space so that rotating the object changes which
				// part of the cubemap lights each vertex.
				Vector3 vn = _transform.TransformDirection(_normals[i]).normalized;
				
				CubemapFace cubeMapFace;
				Vector2 uv;
				
				GetFace(vn, out cubeMapFace, out uv); 
				
				Color cm;
				switch(cubeMapFace)
				{
					case CubemapFace.PositiveX:
						cm = targetTexRightFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					case CubemapFace.NegativeX:
						cm = targetTexLeftFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					case CubemapFace.PositiveY:
						cm = targetTexTopFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					case CubemapFace.NegativeY:
						cm = targetTexBottomFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					case CubemapFace.PositiveZ:
						cm = targetTexFrontFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					case CubemapFace.NegativeZ:
						cm = targetTexBackFace.GetPixelBilinear(uv.x, uv.y);
					break;
					
					default:
						cm = Color.white;
					break;
				}
				
				// Stretches the sample around mid-gray by contrast, then tints it by sky color and
				// intensity. For example, a channel of 0.7 with contrast 2 gives (0.7-0.5)*2+0.5 =
				// 0.9, then multiplied by skyColor and intensity. Alpha is forced to 1.
				output[i] = _indirectLighting.skyColor * ((cm - Color.gray) * _indirectLighting.contrast + Color.gray) * _indirectLighting.intensity;
				output[i].a = 1;
			}
			
			Texture2D.DestroyImmediate(targetTexRightFace);
			Texture2D.DestroyImmediate(targetTexLeftFace);
			Texture2D.DestroyImmediate(targetTexTopFace);
			Texture2D.DestroyImmediate(targetTexBottomFace);
			Texture2D.DestroyImmediate(targetTexFrontFace);
			Texture2D.DestroyImmediate(targetTexBackFace);

			return output;
		}

		/// <summary>
		/// Renders a small square view from every vertex, facing along its world normal, and takes
		/// the color that the OcclusionRenderCamera component leaves in vertexAOValue. It stores
		/// the camera object in the shared occlusionGO field and destroys it at the end.
		/// </summary>
		static Color[] GenerateIndirectLighting_SceneSkybox(Vector3[] _vertices, Vector3[] _normals, Transform _transform, MMData_IndirectLighting _indirectLighting)
		{
			// Fixes the global random seed before this pass and sets it back to 1 after, so random
			// use during rendering repeats the same way on each bake.
			Random.seed = 1;

			occlusionGO = new GameObject("occlusionGO");
			
			Camera occlusionCam = occlusionGO.AddComponent<Camera>();
			// A disabled camera renders only when Render is called explicitly below.
			occlusionCam.enabled = false;
			
			Internal.OcclusionRenderCamera occlusionRenderCamera = occlusionCam.gameObject.AddComponent<Internal.OcclusionRenderCamera>();
			
			occlusionCam.clearFlags = CameraClearFlags.SolidColor;
			occlusionCam.backgroundColor = Color.white;
			// A culling mask of 0 keeps every scene layer out of the camera's draw list.
			occlusionCam.cullingMask = 0;
			occlusionCam.fieldOfView = 75;
			occlusionCam.nearClipPlane = 0.01f;
			occlusionCam.farClipPlane = 1000;
			occlusionCam.renderingPath = RenderingPath.Forward;
			occlusionCam.aspect = 1;

			RenderTexture renderTexture = new RenderTexture(128, 128, 16 ,RenderTextureFormat.ARGB32);

			// The active render texture is saved here and restored after the loop, so other
			// rendering is left pointing where it was.
			RenderTexture renderTextureBackup = RenderTexture.active;
			RenderTexture.active = renderTexture;
			occlusionCam.targetTexture = renderTexture;
			occlusionCam.pixelRect = new Rect(0, 0, RenderTexture.active.width, RenderTexture.active.height);

			Color[] result = new Color[_vertices.Length];
			for(int i = 0; i < _vertices.Length; i++)
			{
				if(callback != null)
				{
					// Progress is reported every 100 vertices as a fraction from 0 up to just
					// under 1.
					if(i % 100 == 0)
					{
						callback("Generating Indirect Lighting ", (float)i / _vertices.Length);
					}
				}

				Vector3 pointInWorld = _transform.TransformPoint(_vertices[i]);
				Vector3 normalInWorld = _transform.TransformDirection(_normals[i]).normalized;
				
				occlusionGO.transform.position = pointInWorld;
				occlusionGO.transform.LookAt(pointInWorld + normalInWorld);
				
				occlusionRenderCamera.isRendering = true;
				
				occlusionCam.Render();

				// Spins until the component clears isRendering. Nothing else in this loop changes
				// that flag, so the loop depends on the component to end it.
				do
				{
					// Waiting for frame render
				}
				while(occlusionRenderCamera.isRendering);

				result[i] = occlusionRenderCamera.vertexAOValue;
			}

			RenderTexture.active = null;
			occlusionCam.targetTexture = null;

			renderTexture.Release();
			UnityEngine.Object.DestroyImmediate(renderTexture);
			renderTexture = null;
			RenderTexture.active = renderTextureBackup;

			GameObject.DestroyImmediate(occlusionGO);

			Random.seed = 1;

			return result;
		}

		/// <summary>
		/// Picks the cubemap face for the largest component of the normal. Ties go to x, then y. It
		/// projects the other two components by dividing by that largest magnitude, halves the
		/// result, shifts it by halfVector, and flips axes per face to match that face's pixel
		/// orientation.
		/// </summary>
		static void GetFace(Vector3 _normalWorldSpace, out CubemapFace _face, out Vector2 _uv)
		{
			if(Mathf.Abs(_normalWorldSpace.x) >= Mathf.Abs(_normalWorldSpace.y) && Mathf.Abs(_normalWorldSpace.x) >= Mathf.Abs(_normalWorldSpace.z))
			{
				_uv = new Vector2(_normalWorldSpace.z, _normalWorldSpace.y);
				_uv = _uv / Mathf.Abs(_normalWorldSpace.x);
				_uv = _uv * 0.5f + halfVector;
				
				if(_normalWorldSpace.x > 0)
				{
					_face = CubemapFace.PositiveX;
					_uv.x = 1 - _uv.x;
					_uv.y = 1 - _uv.y;
				}
				else
				{
					_face = CubemapFace.NegativeX;
					_uv.y = 1 - _uv.y;
				}
	
				return;
			}				
			else if(Mathf.Abs(_normalWorldSpace.y) >= Mathf.Abs(_normalWorldSpace.x) && Mathf.Abs(_normalWorldSpace.y) >= Mathf.Abs(_normalWorldSpace.z))
			{
				// For example, a normal of (0.2, -0.9, 0.3) has y as its largest magnitude. It
				// gives (0.2, 0.3)/0.9 ≈ (0.222, 0.333), which halved is (0.111, 0.167) before
				// halfVector is added. Because y is negative, the face is NegativeY and v is
				// flipped.
				_uv = new Vector2(_normalWorldSpace.x, _normalWorldSpace.z);
				_uv = _uv / Mathf.Abs(_normalWorldSpace.y);
				_uv = _uv * 0.5f + halfVector;
				
				if(_normalWorldSpace.y > 0)
				{
					_face = CubemapFace.PositiveY;
				}
				else
				{
					_face = CubemapFace.NegativeY;
					_uv.y = 1 - _uv.y;
				}
				return;
			}
			else
			{
				_uv = new Vector2(_normalWorldSpace.x, _normalWorldSpace.y);
				_uv = _uv / Mathf.Abs(_normalWorldSpace.z);
				_uv = _uv * 0.5f + halfVector;
				
				if(_normalWorldSpace.z > 0)
				{
					_face = CubemapFace.PositiveZ;
					_uv.y = 1 - _uv.y;
				}
				else
				{
					_face = CubemapFace.NegativeZ;
					_uv.x = 1 - _uv.x;
					_uv.y = 1 - _uv.y;
				}

				return;
			}
		}

		/// <summary>
		/// Always returns one color per vertex. When the settings are missing or disabled, every
		/// color is white.
		/// </summary>
		static Color[] GenerateMeshAmbientOcclusion(Mesh _mesh, Transform _transform, MMData_AmbientOcclusion _mmAmbientOcclusion)
		{
			float[] aoValues = new float [_mesh.vertexCount];

			Color[] colors = new Color[_mesh.vertexCount];

			Vector2[] texcoords = _mesh.uv;

			bool enableDirtTexture = false;
			if(_mmAmbientOcclusion != null && _mmAmbientOcclusion.useDirtTexture)
			{
				// Whether the dirt texture can be used is decided by TextureCanBeBaked before any
				// solver runs.
				enableDirtTexture = TextureCanBeBaked(_mmAmbientOcclusion.dirtTexture, _mesh);
			}

			if(_mmAmbientOcclusion == null || _mmAmbientOcclusion.isEnabled == false)
			{
				Debug.LogWarning("_mmAmbientOcclusion == null || _mmAmbientOcclusion.isEnabled == false.\n");

				for(int i = 0; i < _mesh.vertexCount; i++)
				{
					aoValues[i] = 1;
				}
			}
			else
			{				
				if(_mmAmbientOcclusion.solver == MMData_AmbientOcclusion.SOLVER.OcclusionRender)
				{
					if(SystemInfo.supportsRenderTextures == true)
					{
						aoValues = GenerateMeshAO_OcclusionRender(_mesh, _transform, _mmAmbientOcclusion);
					}
					else
					{
						Debug.LogWarning("Target device does not support RenderTextures. Calculating Ambient Occlusion using Raycast solver.\n");

						// The fallback overwrites the caller's settings object. Because solver is
						// now Raycast, the conversion loop below uses the raycast formula for
						// these values.
						_mmAmbientOcclusion.solver = MMData_AmbientOcclusion.SOLVER.Raycast;
						_mmAmbientOcclusion.rayCount = 64;
						_mmAmbientOcclusion.range = 1;
						_mmAmbientOcclusion.useSmooth = false;

						aoValues = GenerateMeshAO_RayCast(_mesh, _transform, _mmAmbientOcclusion);
					}
				}
				else
				{
					aoValues = GenerateMeshAO_RayCast(_mesh, _transform, _mmAmbientOcclusion);
				}
			}

			for(int i = 0; i < _mesh.vertexCount; i++)
			{
				if(_mmAmbientOcclusion == null)
				{
					colors[i] = Color.white;
					continue;
				}

				if(_mmAmbientOcclusion.solver == MMData_AmbientOcclusion.SOLVER.OcclusionRender && SystemInfo.supportsRenderTextures == true)
				{
					// Occlusion-render values behave like brightness: darkness is scaled by
					// intensity. For example, 0.8 with intensity 2 gives 1 - (0.2*2) = 0.6.
					aoValues[i] = 1 - Mathf.Clamp01((1 - aoValues[i]) * _mmAmbientOcclusion.intensity);
				}
				else
				{
					// Raycast values are summed hit weights, so dividing by the ray count gives
					// the average occlusion. For example, a total of 16 over 64 rays at intensity
					// 1 gives 1 - 0.25 = 0.75.
					aoValues[i] = Mathf.Clamp01(1 - (aoValues[i] * _mmAmbientOcclusion.intensity / _mmAmbientOcclusion.rayCount));
				}

				aoValues[i] = Mathf.Pow(aoValues[i], _mmAmbientOcclusion.power);

				Color dirtTextureColor = enableDirtTexture ? _mmAmbientOcclusion.dirtTexture.GetPixelBilinear(texcoords[i].x * _mmAmbientOcclusion.dirtTextureUVScale, texcoords[i].y * _mmAmbientOcclusion.dirtTextureUVScale) : Color.white;
				if(enableDirtTexture && _mmAmbientOcclusion.dirtTextureMaskWithAlpha)
				{
					// The dirt alpha scales how dark the result is: an alpha of 0 removes the
					// occlusion at that vertex.
					aoValues[i] = 1 - ((1 - aoValues[i]) * dirtTextureColor.a);
				}

				// RGB_Override blends from shadow color to white in RGB with alpha fixed at 1. The
				// other channel mode keeps RGB white and puts the occlusion, or the grayscale of
				// the dirt-tinted blend, into alpha.
				if(_mmAmbientOcclusion.saveChannel == MMData_AmbientOcclusion.SAVE_CHANNEL.RGB_Override)
				{
					if(enableDirtTexture)
					{
						colors[i] = Color.Lerp(_mmAmbientOcclusion.shadowColor * dirtTextureColor * (1 - aoValues[i]), Color.white, aoValues[i]);
					}
					else
					{
						colors[i] = Color.Lerp(_mmAmbientOcclusion.shadowColor * (1 - aoValues[i]), Color.white, aoValues[i]);
					}
					colors[i].a = 1;
				}
				else
				{
					if(enableDirtTexture)
					{
						colors[i] = new Color(1, 1, 1, Color.Lerp(dirtTextureColor * _mmAmbientOcclusion.shadowColor, Color.white, aoValues[i]).grayscale);
					}
					else
					{
						colors[i] = new Color(1, 1, 1, aoValues[i]);
					}
				}
			}
			return colors;
		}

		/// <summary>
		/// Clamps the ray count to at least 1 and the range to at least the minimum. It then casts
		/// rays from every vertex against a MeshCollider added for the duration of the call. Each
		/// returned value is the sum over rays of (1 - distance/range) for hits beyond the minimum
		/// range.
		/// </summary>
		static float[] GenerateMeshAO_RayCast(Mesh _mesh, Transform _transform, MMData_AmbientOcclusion _mmAmbientOcclusion)
		{
			if(_mmAmbientOcclusion.rayCount < 1)
			{
				_mmAmbientOcclusion.rayCount = 1;
			}
			if(_mmAmbientOcclusion.range <  MMData_AmbientOcclusion.GetMinRange())
			{
				_mmAmbientOcclusion.range = MMData_AmbientOcclusion.GetMinRange();
			}
			
			Random.seed = 1;
			
			Vector3[] vertices = _mesh.vertices;

			bool recalculateNormals = false;
			if(_mesh.normals == null || _mesh.normals.Length != _mesh.vertexCount)
			{
				_mesh.RecalculateNormals();
				recalculateNormals = true;
			}


			Vector3[] normals = _mesh.normals;
			
			MeshCollider meshCollider = _transform.gameObject.AddComponent<MeshCollider>();
			meshCollider.sharedMesh = _mesh;
			
			float[] aoOutputValues = new float[_mesh.vertexCount];
			
			for(int i = 0; i < _mesh.vertexCount; i++)
			{
				if(callback != null && i % 100 == 0)
				{
					callback("Generating Ambient Occlusion ", (float)i / _mesh.vertexCount);
				}

				
				Vector3 localNormal = normals[i];
				Vector3 pointInWorld = _transform.TransformPoint(vertices[i]);
				// Transforming the point vertex+normal and subtracting the transformed vertex
				// gives the world-space normal, including any scale on the transform.
				Vector3 localNormalTR = _transform.TransformPoint(vertices[i] + localNormal);
				
				Vector3 normalDirection = (localNormalTR - pointInWorld).normalized;
				
				float totalHit = 0;
				for(int k = 0; k < _mmAmbientOcclusion.rayCount; k++)
				{
					// Each Euler angle is drawn from -90 to 90 degrees and applied to the up
					// vector. The result is then turned so that up maps onto the vertex normal.
					float rx = Random.Range(0f, 180f) - 90f;
					float ry = Random.Range(0f, 180f) - 90f;
					float rz = Random.Range(0f, 180f) - 90f;
					
					Vector3 rayDirection = Quaternion.Euler(rx, ry, rz) * Vector3.up;
					Quaternion quaternionFromTo = Quaternion.FromToRotation(Vector3.up, normalDirection);
					
					Vector3 rayTransformedDirection = quaternionFromTo * rayDirection;
					
					Vector3 reflectedRay = Vector3.Reflect(rayTransformedDirection, normalDirection);
					
					rayTransformedDirection *= _mmAmbientOcclusion.range / rayTransformedDirection.magnitude;
					
					RaycastHit hit;
					// The origin is moved 0.1 units against the reflected ray. Hits closer than
					// the minimum range are ignored, and nearer hits add more weight: a hit at
					// half the range adds 0.5.
					if(meshCollider.Raycast(new Ray(pointInWorld - reflectedRay * .1f, rayTransformedDirection), out hit, _mmAmbientOcclusion.range) && hit.distance > MMData_AmbientOcclusion.GetMinRange())
					{
						totalHit += Mathf.Clamp01(1 - hit.distance / _mmAmbientOcclusion.range);
						
					}
				}
				
				aoOutputValues[i] = totalHit;
			}

			GameObject.DestroyImmediate(meshCollider);

			// The temporary normals are cleared only after the loop and the collider are finished
			// with them.
			if(recalculateNormals)
			{
				_mesh.normals = null;
			}

			// Brute-force smoothing that compares every pair of vertices in local space. Each
			// group average is written back to all of its members, so later vertices average
			// values that earlier ones have already smoothed, and the result depends on vertex
			// order.
			if(_mmAmbientOcclusion.useSmooth)
			{
				for(int i = 0; i < _mesh.vertexCount; i++)
				{
					if(callback != null)
					{
						if(i % 100 == 0)
						{
							callback("Generating Ambient Occlusion ", (float)i / _mesh.vertexCount);
						}
					}

					List<int> pointsToSmooth = new List<int>();
					
					pointsToSmooth.Add(i);
					
					for(int j = 0; j < _mesh.vertexCount; j++)
					{
						if(i != j)
						{
							if(Vector3.Distance(vertices[i], vertices[j]) <= _mmAmbientOcclusion.smoothRadius)
							{
								pointsToSmooth.Add(j);
							}
						}
					}
					
					// A vertex with no neighbors inside smoothRadius keeps its own value.
					if(pointsToSmooth.Count > 1)
					{
						float averageAO = 0;
						
						for(int j = 0; j < pointsToSmooth.Count; j++)
						{
							averageAO = averageAO + aoOutputValues[pointsToSmooth[j]];
						}
						
						averageAO /= pointsToSmooth.Count;
						
						for(int j = 0; j < pointsToSmooth.Count; j++)
						{
							aoOutputValues[pointsToSmooth[j]] = averageAO;
						}
					}
				}
			}

			Random.seed = 1;

			return aoOutputValues;
		}
	}
}
