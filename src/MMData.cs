using UnityEngine;

namespace VacuumShaders.MeshMaterializer
{
    /// <summary>
    /// Surface settings shared by mesh and terrain conversion
    /// </summary>
    public class MMData_SurfaceInfo
    {
        public enum SURFACE_TYPE { Smooth, Flat }

        public SURFACE_TYPE surfaceType;
        // Colour of faces that bake nothing
        public Color defaultColor = Color.white;
        public bool forceOneSubMaterial;
    }

    /// <summary>
    /// Terrain grid settings: vertices along x (horizontal) and z (vertical) per chunk
    /// </summary>
    public class MMData_TerrainToMesh
    {
        public bool isEnabled;
        public int vertexCountHorizontal = 33;
        public int vertexCountVertical = 33;
        public int chunkCountHorizontal = 1;
        public int chunkCountVertical = 1;

        // A smooth grid shares its vertices; a flat one gives each triangle three of its own.
        public int GetVertexCountPerChunk(MMData_SurfaceInfo.SURFACE_TYPE _surfaceType)
        {
            if (_surfaceType == MMData_SurfaceInfo.SURFACE_TYPE.Flat)
                return GetTriangleCountPerChunk() * 3;

            return vertexCountHorizontal * vertexCountVertical;
        }

        // Two triangles per grid cell
        public int GetTriangleCountPerChunk()
        {
            return (vertexCountHorizontal - 1) * (vertexCountVertical - 1) * 2;
        }
    }

    /// <summary>
    /// Mesh texture, tint and vertex colour settings
    /// </summary>
    public class MMData_MeshTextureAndColor
    {
        public enum SAMPLING_TYPE { Smooth, FlatHard, FlatSmooth, FlatSmoother }
        public enum ALPHA { One, Zero, MainTextureAlpha, MainTextureAlphaInvert, SeconTextureAlpha, SeconTextureAlphaInvert, BlendAdd, BlendMultiply, BlendDecal, VertexAlpha, VertexAlphaInvert }
        public enum BLEND_TYPE { Add, Multiply, Decal, Detail, MainTextureAlpha, MainTextureAlphaInvert, SecondTextureAlpha, SecondTextureAlphaInvert, VertexColorAlpha, VertexColorAlphaInvert }

        public bool isEnabled;
        public SAMPLING_TYPE samplingType;
        public ALPHA alpha;
        public string colorName;
        public bool includeVertexColor;

        public string texture_1_Name;
        public bool texture_1_useMipmap;
        public float texture_1_mipmapBias;
        public bool texture_1_useBlur;
        public int texture_1_blurAmount;
        public int texture_1_blurDownSample;

        public string texture_2_Name;
        public bool texture_2_useMipmap;
        public float texture_2_mipmapBias;
        public bool texture_2_useBlur;
        public int texture_2_blurAmount;
        public int texture_2_blurDownSample;
        public BLEND_TYPE texture_2_blendType;
    }

    /// <summary>
    /// Terrain splat texture settings
    /// </summary>
    public class MMData_TerrainTexture
    {
        public enum SAMPLING_TYPE { Smooth, FlatHard, FlatSmooth, FlatSmoother }
        // TextureAlpha keeps the blended texture alpha
        public enum ALPHA { TextureAlpha, TextureAlphaInvert, One, Zero }

        public bool isEnabled;
        public SAMPLING_TYPE samplingType;
        public ALPHA alpha;
        public bool useMipmap;
        public float mipmapBias;
        public bool useBlur;
        public int blurAmount;
        public int blurDownSample;
    }

    /// <summary>
    /// Indirect lighting settings
    /// </summary>
    public class MMData_IndirectLighting
    {
        // SolidColor is what the checks fall back to when the cube map can not be used; it bakes the sky colour.
        public enum SOLVER { SkyColor, CubeMap, SceneSkybox, SolidColor = SkyColor }
        // TakeEveryValueSeparately is the mesh path's name for per-vertex (Smooth) sampling.
        public enum SAMPLING_TYPE { Smooth, Flat, TakeEveryValueSeparately = Smooth }

        public bool isEnabled;
        public SOLVER solver;
        public SAMPLING_TYPE samplingType;
        public Cubemap cubeMap;
        public Color skyColor = Color.white;
        public float contrast = 1;
        public float intensity = 1;
        public float lightStrength;
        public bool useMipMps;
        public float mipmapBias;
    }

    /// <summary>
    /// Lightmap settings
    /// </summary>
    public class MMData_Lightmap
    {
        public enum SAMPLING_TYPE { Smooth, FlatHard, FlatSmooth, FlatSmoother }
        public enum SAVE_CHANNEL { RGB, Alpha }

        public bool isEnabled;
        public SAMPLING_TYPE samplingType;
        public SAVE_CHANNEL saveChannel;
        public bool readLightmapUsingUV1;
        public bool useMipmap;
        public float mipmapBias;
        public bool useBlur;
        public int blurAmount;
        public int blurDownSample;
        public float gamma = 1;
        public float lightmapHDR = 1;
        public float intensity = 1;
        public bool grayscale;
    }

    /// <summary>
    /// Ambient occlusion settings
    /// </summary>
    public class MMData_AmbientOcclusion
    {
        public enum SOLVER { OcclusionRender, Raycast }
        public enum SAMPLING_TYPE { Smooth, Flat }
        public enum SAVE_CHANNEL { RGB_Override, Alpha }

        public bool isEnabled;
        public SOLVER solver;
        public SAMPLING_TYPE samplingType;
        public SAVE_CHANNEL saveChannel;
        public int rayCount = 64;
        public float range = 1;
        public float intensity = 1;
        public float power = 1;
        // Black leaves the occlusion value itself in RGB
        public Color shadowColor = Color.black;
        public bool useSmooth;
        public float smoothRadius;
        public LayerMask layerMask = ~0;
        public float occlusionDistance = 1;
        public bool useDirtTexture;
        public Texture2D dirtTexture;
        public float dirtTextureUVScale = 1;
        public bool dirtTextureMaskWithAlpha;
        public bool useBlur;
        public int blurAmount;
        public int blurDownSample;
        public bool exportResults;

        // The smallest range; raycast hits nearer than it are ignored.
        public static float GetMinRange()
        {
            return 0.01f;
        }
    }

    /// <summary>
    /// Mesh displace settings
    /// </summary>
    public class MMData_MeshDisplace
    {
        public enum SAVE_TYPE { DisplaceVertex, SaveToColor, DisplaceVertexAndSaveToColor }
        public enum SAVE_CHANNEL { RGB, Alpha }
        public enum READ_FROM { R, G, B, A, Grayscale }

        public bool isEnabled;
        public SAVE_TYPE saveType;
        public SAVE_CHANNEL saveChannel;
        public READ_FROM readFrom;
        public string textureName;
        public float power = 1;
        public float strength = 1;
        public bool recalculateNormals;
        public bool recalculateTangents;
        public bool useMipmap;
        public float mipmapBias;
        public bool useBlur;
        public int blurAmount;
        public int blurDownSample;
    }

    /// <summary>
    /// Which mesh channels are kept when enabled
    /// </summary>
    public class MMData_Optimize
    {
        public bool isEnabled;
        public bool saveUV;
        public bool saveUV2;
        public bool saveNormal;
        public bool saveTangent;
        public bool saveColor;
        public bool saveSkin;
    }
}
