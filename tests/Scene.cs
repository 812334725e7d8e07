using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VacuumShaders.MeshMaterializer;
using Xunit;

// The generator keeps its state in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds the small scenes the tests convert, as the engine's editor would hand them in.
static class Scene
{
    public static Texture2D Texture(int width, int height, params Color[] pixels)
    {
        Texture2D texture = new Texture2D(width, height) { name = "texture" };
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    public static Texture2D Solid(Color c) => Texture(2, 2, c, c, c, c);

    // A gray 8 x 1 texture without a mip chain.
    public static Texture2D SingleLevel()
    {
        Texture2D texture = new Texture2D(8, 1, TextureFormat.ARGB32, false) { name = "single" };
        texture.SetPixels(Enumerable.Repeat(Color.gray, 8).ToArray());
        texture.Apply();
        return texture;
    }

    // The texture is still there, at its own size.
    public static void Intact(params Texture2D[] textures) =>
        Assert.All(textures, t => Assert.True(t != null && t.width == 8 && t.height == 1));

    public static Material Material(params (string name, object value)[] properties)
    {
        Material material = new Material(Shader.Find("Standard")) { name = "material" };
        foreach ((string name, object value) in properties)
            if (value is Color c) material.SetColor(name, c);
            else material.SetTexture(name, (Texture)value);
        return material;
    }

    // A unit quad in the xy plane; its two triangles are one sub-mesh each, or both in one.
    public static Mesh Quad(bool twoSubMeshes = true)
    {
        Mesh mesh = new Mesh { name = "Quad" };
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        mesh.subMeshCount = twoSubMeshes ? 2 : 1;
        if (twoSubMeshes)
        {
            mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            mesh.SetTriangles(new[] { 0, 2, 3 }, 1);
        }
        else
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        return mesh;
    }

    public static MeshRenderer Renderer(Mesh mesh, params Material[] materials)
    {
        GameObject go = new GameObject(mesh.name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    // Heights [z, x] from 0 to 1 and alphamap weights [z, x, layer].
    public static Terrain Terrain(Vector3 size, float[,] heights, float[,,] alphamap, params SplatPrototype[] layers)
    {
        Terrain terrain = new GameObject("Terrain").AddComponent<Terrain>();
        terrain.terrainData = new TerrainData { size = size, heightmapResolution = heights.GetLength(0), splatPrototypes = layers };
        terrain.terrainData.SetHeights(0, 0, heights);
        terrain.terrainData.alphamapResolution = alphamap.GetLength(0);
        terrain.terrainData.SetAlphamaps(0, 0, alphamap);
        return terrain;
    }

    public static void Equal(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 4);
        Assert.Equal(expected.g, actual.g, 4);
        Assert.Equal(expected.b, actual.b, 4);
        Assert.Equal(expected.a, actual.a, 4);
    }

    // What the library logs while the action runs.
    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}

// One conversion's settings, as an editor window would hold them, and what it reported.
class Bake
{
    public MMData_SurfaceInfo surface = new MMData_SurfaceInfo { surfaceType = MMData_SurfaceInfo.SURFACE_TYPE.Flat };
    public MMData_MeshTextureAndColor texture = new MMData_MeshTextureAndColor();
    public MMData_MeshDisplace displace = new MMData_MeshDisplace();
    public MMData_IndirectLighting indirect = new MMData_IndirectLighting();
    public MMData_AmbientOcclusion ao = new MMData_AmbientOcclusion();
    public MMData_Lightmap lightmap = new MMData_Lightmap();
    public MMData_Optimize optimize = new MMData_Optimize();
    public MMData_TerrainToMesh grid = new MMData_TerrainToMesh { isEnabled = true, vertexCountHorizontal = 2, vertexCountVertical = 2 };
    public MMData_TerrainTexture splat = new MMData_TerrainTexture();

    public List<MMGenerator.CONVERTION_INFO> info;
    public List<string> messages;

    public Mesh Mesh(Renderer renderer) =>
        MMGenerator.ConvertMesh(renderer, surface, texture, displace, indirect, ao, lightmap, optimize, null, out info, out messages);

    public Mesh Terrain(Terrain terrain) =>
        MMGenerator.ConvertTerrain(terrain, surface, grid, splat, indirect, ao, lightmap, optimize, null, out info, out messages);
}
