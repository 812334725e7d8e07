/*
 * Checks Bake.Terrain, which converts a terrain into a grid mesh. Heights come from the heightmap
 * scaled by the terrain size, and colours come from the splat layers weighted by the alphamaps.
 * The tests cover grid layout, flat sampling and alpha modes on one cell, mipmap and blur on
 * single-level textures, raycast occlusion on a non-square grid, and a terrain conversion that
 * follows a mesh conversion. Each test builds its terrain with Scene.Terrain and reads vertices,
 * colours and bake.info.
 */
using System.Linq;
using UnityEngine;
using VacuumShaders.MeshMaterializer;
using Xunit;
using static VacuumShaders.MeshMaterializer.MMGenerator;

public class TerrainConversionTests
{
    /// <summary>
    /// Blue's alpha of 0.25 is what the alpha-mode test reads back.
    /// </summary>
    static readonly Color Red = Color.red, Blue = new Color(0, 0, 1, 0.25f);

    [Fact]
    public void TerrainBecomesAGridWhoseHeightsAndColoursFollowTheHeightmapAndAlphamaps()
    {
        Color grass = new Color(0.2f, 0.6f, 0.1f), rock = Color.gray;
        // Heights are indexed [z, x] in the range 0 to 1. With size (100, 20, 100) and 3 × 3
        // vertices, vertex (u, v) lands at (50u, 20 × height, 50v), so heights[1, 2] = 0.75
        // becomes y 15.
        float[,] heights = { { 0, 0.5f, 1 }, { 0.25f, 0.5f, 0.75f }, { 1, 1, 1 } };
        // Grass on the left half, rock on the right
        Terrain terrain = Scene.Terrain(new Vector3(100, 20, 100), heights, new float[,,] { { { 1, 0 }, { 0, 1 } }, { { 1, 0 }, { 0, 1 } } },
            new SplatPrototype { texture = Scene.Solid(grass) }, new SplatPrototype { texture = Scene.Solid(rock) });
        // Away from the origin; the vertices stay in the terrain's own space
        terrain.transform.position = new Vector3(1000, 0, -500);
        // Smooth shares vertices between cells: 3 × 3 = 9 vertices, and 2 × 2 cells × 2 triangles
        // × 3 = 24 indices.
        Bake bake = new Bake { surface = { surfaceType = MMData_SurfaceInfo.SURFACE_TYPE.Smooth }, grid = { vertexCountHorizontal = 3, vertexCountVertical = 3 }, splat = { isEnabled = true } };

        Mesh mesh = bake.Terrain(terrain);

        Assert.Equal(new[] { CONVERTION_INFO.Ok }, bake.info);
        Assert.Equal(9, mesh.vertexCount);
        Assert.Equal(24, mesh.triangles.Length);
        for (int v = 0; v < 3; v++)
            for (int u = 0; u < 3; u++)
            {
                Vector3 p = mesh.vertices[v * 3 + u];
                Assert.Equal((u * 50f, heights[v, u] * 20, v * 50f), (p.x, p.y, p.z));
                // Only column u = 0 reads the grass layer; the other two columns read rock.
                Scene.Equal(u == 0 ? grass : rock, mesh.colors[v * 3 + u]);
            }
    }

    // One cell, two triangles: (0, 2, 3) then (1, 0, 3). The left column is red, the right blue,
    // and both triangles' centroids read the blue column.
    static Mesh FlatCell(Bake bake)
    {
        // Grid vertices 0 and 2 form the red left column and 1 and 3 the blue right one. A zero
        // heightmap keeps the cell flat.
        Terrain terrain = Scene.Terrain(Vector3.one, new float[2, 2], new float[,,] { { { 1, 0 }, { 0, 1 } }, { { 1, 0 }, { 0, 1 } } },
            new SplatPrototype { texture = Scene.Solid(Red) }, new SplatPrototype { texture = Scene.Solid(Blue) });
        bake.splat.isEnabled = true;
        return bake.Terrain(terrain);
    }

    /// <summary>
    /// The first triangle (0, 2, 3) is red, red, blue and the second (1, 0, 3) is blue, red, blue.
    /// Smooth keeps vertex 0 red and grid vertex 1 blue, and FlatHard reads the blue centroids.
    /// FlatSmooth averages the corners to 2/3 and 1/3, and FlatSmoother adds the centroid as a
    /// fourth sample, giving 2/4 and 1/4.
    /// </summary>
    [Theory]
    [InlineData(MMData_TerrainTexture.SAMPLING_TYPE.Smooth, 1f, 0f)]
    [InlineData(MMData_TerrainTexture.SAMPLING_TYPE.FlatHard, 0f, 0f)]
    [InlineData(MMData_TerrainTexture.SAMPLING_TYPE.FlatSmooth, 2 / 3f, 1 / 3f)]
    [InlineData(MMData_TerrainTexture.SAMPLING_TYPE.FlatSmoother, 0.5f, 0.25f)]
    public void FlatTerrainSamplesCornersCentroidOrBoth(MMData_TerrainTexture.SAMPLING_TYPE sampling, float firstRed, float secondRed)
    {
        Mesh mesh = FlatCell(new Bake { splat = { samplingType = sampling } });

        Assert.Equal(6, mesh.vertexCount);
        Assert.Equal(firstRed, mesh.colors[0].r, 4);
        Assert.Equal(secondRed, mesh.colors[3].r, 4);
    }

    [Theory]
    [InlineData(MMData_TerrainTexture.ALPHA.TextureAlpha, 0.25f)]
    [InlineData(MMData_TerrainTexture.ALPHA.TextureAlphaInvert, 0.75f)]
    [InlineData(MMData_TerrainTexture.ALPHA.One, 1f)]
    [InlineData(MMData_TerrainTexture.ALPHA.Zero, 0f)]
    public void TerrainAlphaModeSetsTheBlendedAlpha(MMData_TerrainTexture.ALPHA alpha, float expected)
    {
        // FlatHard gives every vertex the blue centroid with alpha 0.25, which the alpha mode then
        // keeps, inverts or replaces.
        Mesh mesh = FlatCell(new Bake { splat = { samplingType = MMData_TerrainTexture.SAMPLING_TYPE.FlatHard, alpha = alpha } });

        Assert.All(mesh.colors, c => Assert.Equal(expected, c.a, 4));
    }

    [Fact]
    public void MipmapAndBlurWorkOnCopiesOfSingleLevelSplatAndLightmapTextures()
    {
        Texture2D splat = Scene.SingleLevel(), lightmap = Scene.SingleLevel();
        // LightmapSettings is global; the finally block empties it for later tests.
        LightmapSettings.lightmaps = new[] { new LightmapData { lightmapFar = lightmap } };
        try
        {
            Terrain terrain = Scene.Terrain(Vector3.one, new float[2, 2], new float[1, 1, 1], new SplatPrototype { texture = splat });
            terrain.lightmapIndex = 0;
            Bake bake = new Bake { splat = { isEnabled = true, useMipmap = true, useBlur = true }, lightmap = { isEnabled = true, useMipmap = true, useBlur = true } };

            Assert.NotNull(bake.Terrain(terrain));

            Assert.Contains(CONVERTION_INFO.Lightmap_Has_No_Mipmaps, bake.info);
            Scene.Intact(splat, lightmap);
        }
        finally
        {
            LightmapSettings.lightmaps = new LightmapData[0];
        }
    }

    // A 5 x 3 grid, 25 apart along x, flat but for a slope from x = 75 up to x = 100; within
    // range 40 the slope occludes the column at x = 50 and not those at x = 0 and 25
    static Mesh SlopedGrid(MMData_AmbientOcclusion.SAVE_CHANNEL saveChannel, float power)
    {
        // Only the last column has height 1, which the size of 100 turns into y 100, so the slope
        // climbs 100 over the 25 units from x = 75.
        float[,] heights = new float[5, 5];
        for (int z = 0; z < 5; z++) heights[z, 4] = 1;
        Terrain terrain = Scene.Terrain(new Vector3(100, 100, 100), heights, new float[1, 1, 0]);
        Bake bake = new Bake
        {
            surface = { surfaceType = MMData_SurfaceInfo.SURFACE_TYPE.Smooth },
            grid = { vertexCountHorizontal = 5, vertexCountVertical = 3 },
            ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast, range = 40, intensity = 8, saveChannel = saveChannel, power = power },
        };
        return bake.Terrain(terrain);
    }

    [Fact]
    public void EachVertexOfANonSquareGridReadsItsOwnOcclusion()
    {
        Mesh mesh = SlopedGrid(MMData_AmbientOcclusion.SAVE_CHANNEL.RGB_Override, 1);

        // Colour index v × 5 + u uses the horizontal count as the row width. Columns 0 and 1 stay
        // unoccluded and column 2 darkens in every row.
        for (int v = 0; v < 3; v++)
        {
            Assert.Equal(1f, mesh.colors[v * 5].r);
            Assert.Equal(1f, mesh.colors[v * 5 + 1].r);
            Assert.InRange(mesh.colors[v * 5 + 2].r, 0f, 0.99f);
        }
    }

    [Fact]
    public void TerrainOcclusionIsEncodedOnceInTheChosenChannel()
    {
        Mesh once = SlopedGrid(MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha, 1);
        Mesh squared = SlopedGrid(MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha, 2);

        // Vertex 2 is the x = 50 column of the first row; saving to Alpha leaves its RGB at 1.
        Color foot = once.colors[2];
        Assert.Equal((1f, 1f, 1f), (foot.r, foot.g, foot.b));
        Assert.InRange(foot.a, 0.01f, 0.99f);
        Assert.Equal(1f, once.colors[0].a);
        // Power 2 must square the power-1 value exactly once; for example, 0.6 becomes 0.36.
        Assert.Equal(foot.a * foot.a, squared.colors[2].a, 4);
    }

    [Fact]
    public void TerrainConvertsAfterAMeshThatUsedASecondTexture()
    {
        // The conversions share the generator's static state. A mesh conversion with a second
        // texture runs first, and the default terrain conversion after it must still return a
        // mesh.
        new Bake { texture = { isEnabled = true, texture_1_Name = "_MainTex", texture_2_Name = "_Detail" } }
            .Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material(("_MainTex", Scene.Solid(Color.red)), ("_Detail", Scene.Solid(Color.gray)))));

        Assert.NotNull(new Bake().Terrain(Scene.Terrain(Vector3.one, new float[2, 2], new float[1, 1, 0])));
    }
}
