// Stands in for the game engine's API (UnityEngine), which these machines lack: terrains with a
// heightmap, alphamaps and splat layers, and the scene's lightmaps. Only the members that the
// library, the example and the tests call.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);

        // The heightmap interpolated under a world position, times the terrain's height.
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 local = worldPosition - transform.position;
            float[,] h = terrainData.heights;
            int res = h.GetLength(0);
            float x = Mathf.Clamp01(local.x / terrainData.size.x) * (res - 1);
            float z = Mathf.Clamp01(local.z / terrainData.size.z) * (res - 1);
            int x0 = (int)x, z0 = (int)z, x1 = Mathf.Clamp(x0 + 1, 0, res - 1), z1 = Mathf.Clamp(z0 + 1, 0, res - 1);
            float near = Mathf.Lerp(h[z0, x0], h[z0, x1], x - x0);
            float far = Mathf.Lerp(h[z1, x0], h[z1, x1], x - x0);
            return Mathf.Lerp(near, far, z - z0) * terrainData.size.y;
        }
    }

    public class TerrainData : Object
    {
        internal float[,] heights = new float[1, 1];
        float[,,] alphamaps = new float[1, 1, 0];
        SplatPrototype[] prototypes = new SplatPrototype[0];

        public Vector3 size { get; set; }

        // Heights run from 0 to 1, indexed [y, x].
        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Any size is taken here, unlike Unity, which clamps the resolution and rounds it to a
            // power of two plus one.
            set => heights = new float[value, value];
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + y, xBase + x] = values[y, x];
        }

        // Setting the layers resets the alphamaps, one weight a layer.
        public SplatPrototype[] splatPrototypes
        {
            get => prototypes;
            set
            {
                prototypes = value;
                alphamaps = new float[alphamapHeight, alphamapWidth, value.Length];
            }
        }

        public int alphamapResolution
        {
            get => alphamapWidth;
            set => alphamaps = new float[value, value, prototypes.Length];
        }

        public int alphamapWidth => alphamaps.GetLength(1);
        public int alphamapHeight => alphamaps.GetLength(0);

        // Weights indexed [y, x, layer].
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            float[,,] block = new float[height, width, prototypes.Length];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < prototypes.Length; l++)
                        block[j, i, l] = alphamaps[y + j, x + i, l];
            return block;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < map.GetLength(2); l++)
                        alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        // One texture per four layers, their weights in r, g, b and a.
        public Texture2D[] alphamapTextures
        {
            // Builds new textures from the weights on each read, unlike Unity, which returns the
            // terrain's own stored control textures, so editing one of these changes nothing.
            get
            {
                Texture2D[] textures = new Texture2D[(prototypes.Length + 3) / 4];
                for (int t = 0; t < textures.Length; t++)
                {
                    Color[] pixels = new Color[alphamapWidth * alphamapHeight];
                    for (int y = 0; y < alphamapHeight; y++)
                        for (int x = 0; x < alphamapWidth; x++)
                        {
                            float[] w = new float[4];
                            for (int c = 0; c < 4 && t * 4 + c < prototypes.Length; c++) w[c] = alphamaps[y, x, t * 4 + c];
                            pixels[y * alphamapWidth + x] = new Color(w[0], w[1], w[2], w[3]);
                        }
                    textures[t] = new Texture2D(alphamapWidth, alphamapHeight, TextureFormat.ARGB32, false);
                    textures[t].SetPixels(pixels);
                    textures[t].Apply();
                }
                return textures;
            }
        }
    }

    public class SplatPrototype
    {
        public Texture2D texture;
        public Texture2D normalMap;
        public Vector2 tileSize = new Vector2(15, 15);
        public Vector2 tileOffset;
    }

    public class LightmapData
    {
        public Texture2D lightmapFar;
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }
}
