// Does the engine's part for one run: builds a textured, tinted mesh and a painted terrain,
// converts both and prints what came out.
using System;
using System.Collections.Generic;
using UnityEngine;
using VacuumShaders.MeshMaterializer;

static class Program
{
    /// <summary>
    /// SetPixels fills the texture row by row from the bottom, so a sits at (0,0) and (1,1) and b
    /// at the other two corners, a 2 x 2 checker.
    /// </summary>
    static Texture2D MakeTexture(Color a, Color b)
    {
        Texture2D texture = new Texture2D(2, 2) { name = "checker" };
        texture.SetPixels(new[] { a, b, b, a });
        texture.Apply();
        return texture;
    }

    static Material MakeMaterial(Texture2D texture, Color tint)
    {
        Material material = new Material(Shader.Find("Standard"));
        // These property names must match texture_1_Name and colorName given at the mesh
        // conversion below, since the converter finds the texture and tint by those names.
        material.SetTexture("_MainTex", texture);
        material.SetColor("_Color", tint);
        return material;
    }

    static void Print(string title, Mesh mesh, List<MMGenerator.CONVERTION_INFO> info, List<string> messages)
    {
        Console.WriteLine(title + ": " + string.Join(", ", info));
        messages.ForEach(m => Console.WriteLine("  " + m));
        // Each read of colors hands out a fresh copy, so the array is read once here rather than
        // inside the loop.
        Color[] colors = mesh.colors;
        Console.WriteLine("  " + mesh.vertexCount + " vertices, " + mesh.triangles.Length / 3 + " triangles");
        // Prints at most six vertices. The flat quad has two triangles of three vertices each, so
        // all six are shown; a mesh with no colours prints none.
        for (int i = 0; i < Math.Min(6, colors.Length); i++)
            Console.WriteLine($"  vertex {i} {mesh.vertices[i].x:0.##},{mesh.vertices[i].y:0.##},{mesh.vertices[i].z:0.##} colour {colors[i].r:0.###} {colors[i].g:0.###} {colors[i].b:0.###} {colors[i].a:0.###}");
    }

    static void Main()
    {
        // A quad whose two triangles are two sub-meshes with their own materials
        GameObject quad = new GameObject("Quad");
        Mesh mesh = new Mesh { name = "Quad" };
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        // The sub-mesh count must be raised before the second SetTriangles call, because
        // SetTriangles rejects a sub-mesh index of subMeshCount or more.
        mesh.subMeshCount = 2;
        mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        mesh.SetTriangles(new[] { 0, 2, 3 }, 1);
        quad.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
        // Materials pair with sub-meshes by index. Triangle 0,1,2 gets the white and gray checker
        // tinted (1, 0.5, 0.5); triangle 0,2,3 gets the red and white checker tinted (0.5, 1, 1).
        renderer.sharedMaterials = new[]
        {
            MakeMaterial(MakeTexture(Color.white, Color.gray), new Color(1, 0.5f, 0.5f)),
            MakeMaterial(MakeTexture(Color.red, Color.white), new Color(0.5f, 1, 1)),
        };

        MMData_MeshTextureAndColor textureAndColor = new MMData_MeshTextureAndColor { isEnabled = true, colorName = "_Color", texture_1_Name = "_MainTex" };
        // Every other effect is passed with isEnabled left false, so only texture and tint are
        // baked. Per its doc comment, ConvertMesh returns null when the renderer fails its checks.
        Mesh flat = MMGenerator.ConvertMesh(renderer, new MMData_SurfaceInfo { surfaceType = MMData_SurfaceInfo.SURFACE_TYPE.Flat }, textureAndColor,
            new MMData_MeshDisplace(), new MMData_IndirectLighting(), new MMData_AmbientOcclusion(), new MMData_Lightmap(), new MMData_Optimize(),
            null, out List<MMGenerator.CONVERTION_INFO> meshInfo, out List<string> meshMessages);
        Print("Mesh", flat, meshInfo, meshMessages);

        // A 100 x 100 terrain rising along x, painted grass on the left and rock on the right
        GameObject hill = new GameObject("Hill");
        Terrain terrain = hill.AddComponent<Terrain>();
        // heightmapResolution 3 matches the 3 x 3 height array below. Heights run from 0 to 1 and
        // are scaled by size.y, so 0.5 stands for 10 units and 1 for 20.
        terrain.terrainData = new TerrainData { size = new Vector3(100, 20, 100), heightmapResolution = 3 };
        // The first index is the row along z and the second the column along x. Every row reads 0,
        // 0.5, 1, so the ground rises from 0 to 20 across x and is level along z.
        terrain.terrainData.SetHeights(0, 0, new float[,] { { 0, 0.5f, 1 }, { 0, 0.5f, 1 }, { 0, 0.5f, 1 } });
        terrain.terrainData.splatPrototypes = new[]
        {
            new SplatPrototype { texture = MakeTexture(new Color(0.2f, 0.6f, 0.1f), new Color(0.3f, 0.7f, 0.2f)), tileSize = new Vector2(10, 10) },
            new SplatPrototype { texture = MakeTexture(Color.gray, new Color(0.4f, 0.4f, 0.4f)), tileSize = new Vector2(25, 25), tileOffset = new Vector2(5, 0) },
        };
        terrain.terrainData.alphamapResolution = 2;
        // The array is indexed [row, column, layer]. In both rows column 0 is all layer 0 (grass)
        // and column 1 all layer 1 (rock), which puts grass on the left and rock on the right.
        terrain.terrainData.SetAlphamaps(0, 0, new float[,,] { { { 1, 0 }, { 0, 1 } }, { { 1, 0 }, { 0, 1 } } });

        // With a 3 x 3 grid, GetTriangleCountPerChunk gives (3-1)*(3-1)*2 = 8 triangles. The
        // default surface type is Smooth, so GetVertexCountPerChunk gives 3*3 = 9 shared vertices.
        Mesh terrainMesh = MMGenerator.ConvertTerrain(terrain, new MMData_SurfaceInfo(), new MMData_TerrainToMesh { isEnabled = true, vertexCountHorizontal = 3, vertexCountVertical = 3 },
            new MMData_TerrainTexture { isEnabled = true }, new MMData_IndirectLighting(), new MMData_AmbientOcclusion(), new MMData_Lightmap(), new MMData_Optimize(),
            null, out List<MMGenerator.CONVERTION_INFO> terrainInfo, out List<string> terrainMessages);
        Print("Terrain", terrainMesh, terrainInfo, terrainMessages);

        // The returned count bounds the loop below, so it reads only entries that exist in the out
        // arrays.
        int layers = MMGenerator.ExtractTerrainTexturesInfo(terrain, out Texture2D[] diffuse, out Texture2D[] normal, out Vector2[] uvScale, out Vector2[] uvOffset);
        for (int i = 0; i < layers; i++)
            Console.WriteLine($"Terrain layer {i}: tile scale {uvScale[i].x:0.##} x {uvScale[i].y:0.##}, offset {uvOffset[i].x:0.##} x {uvOffset[i].y:0.##}");
    }
}
