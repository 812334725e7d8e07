/*
 * Tests the MMGenerator terrain and texture helpers through the Scene test helper, which builds
 * terrains from splat layers, makes solid-colour textures and captures log output. Each test
 * builds a small scene, calls the static helpers and checks textures, counts, tiling values and
 * log text.
 */
using UnityEngine;
using Xunit;
using static VacuumShaders.MeshMaterializer.MMGenerator;

public class ToolTests
{
    [Fact]
    public void SplatmapsAndTextureInfoComeFromTheTerrainLayers()
    {
        Texture2D rock = Scene.Solid(Color.gray), bumps = Scene.Solid(new Color(0.5f, 0.5f, 1));
        Terrain terrain = Scene.Terrain(new Vector3(1000, 10, 500), new float[1, 1], new float[,,] { { { 0.25f, 0.75f } } },
            new SplatPrototype { texture = rock, tileSize = new Vector2(15, 10), tileOffset = new Vector2(5, 2) },
            new SplatPrototype { normalMap = bumps, tileSize = new Vector2(0, 20) });

        Texture2D[] splatmaps = ExtractTerrainSplatmaps(terrain);
        int layers = ExtractTerrainTexturesInfo(terrain, out Texture2D[] diffuse, out Texture2D[] normal, out Vector2[] scale, out Vector2[] offset);

        // Each layer's weight lands in its own channel, so two layers fill red and green and leave
        // blue and alpha zero.
        Scene.Equal(new Color(0.25f, 0.75f, 0, 0), Assert.Single(splatmaps).GetPixel(0, 0));
        Assert.Null(ExtractTerrainSplatmaps(null));
        Assert.Equal(2, layers);
        Assert.Equal(new[] { rock, null }, diffuse);
        Assert.Equal(new[] { null, bumps }, normal);
        // Tiles across the terrain, and the offset in tiles; a zero tile size gives 0
        Assert.Equal((1000 / 15f, 50f, 5 / 15f, 0.2f), (scale[0].x, scale[0].y, offset[0].x, offset[0].y));
        // Terrain depth 500 over tile height 20 gives 25; with no offset set, both offsets stay
        // zero.
        Assert.Equal((0f, 25f, 0f, 0f), (scale[1].x, scale[1].y, offset[1].x, offset[1].y));

        Terrain bare = Scene.Terrain(Vector3.one, new float[1, 1], new float[1, 1, 1], new SplatPrototype());
        // A layer with neither texture yields a count of 0 and leaves all four arrays null.
        Assert.Equal(0, ExtractTerrainTexturesInfo(bare, out diffuse, out normal, out scale, out offset));
        Assert.True(diffuse == null && normal == null && scale == null && offset == null);
    }

    [Fact]
    public void BasemapIsMadeAtTheAskedSizeAndWarnsOfMissingLayers()
    {
        Terrain terrain = Scene.Terrain(Vector3.one, new float[1, 1], new float[,,] { { { 0.5f, 0.5f } } },
            new SplatPrototype { texture = Scene.Solid(Color.gray), normalMap = Scene.Solid(new Color(0.5f, 0.5f, 1)) },
            new SplatPrototype { texture = Scene.Solid(Color.red) });
        Texture2D diffuse = null, normal = null;

        // Width 8 is kept, and height 2 is asked for.
        string log = Scene.Log(() => ExtractTerrainBasemap(terrain, out diffuse, out normal, 8, 2));

        // The height is raised to the 4 pixel minimum
        Assert.Equal((8, 4, 8, 4), (diffuse.width, diffuse.height, normal.width, normal.height));
        Assert.Contains("Terrain 'Terrain' is missing normal texture 1", log);
        // Both layers have a diffuse texture, so only the second layer's missing normal map is
        // reported.
        Assert.DoesNotContain("missing diffuse", log);

        // With zero layers, no basemap is made and the diffuse output stays null.
        string none = Scene.Log(() => ExtractTerrainBasemap(Scene.Terrain(Vector3.one, new float[1, 1], new float[1, 1, 0]), out diffuse, out normal, 8, 8));

        Assert.Null(diffuse);
        Assert.Contains("terrain has no splatmaps", none);
    }

    [Fact]
    public void CorrectNameRemovesCharactersThatAssetNamesForbid()
    {
        // Letters, digits, spaces, hyphens, parentheses and underscores survive, while '.', '/',
        // '?', '*' and ':' are dropped.
        Assert.Equal("Rock-01 (big)_lodfbx", CorrectName("Rock-01 (big)_lod.fbx/?*:"));
    }

    [Fact]
    public void TexturesReadableUntilMadeNoLongerReadable()
    {
        Texture2D texture = Scene.Solid(Color.red);
        Cubemap cube = new Cubemap(2, TextureFormat.ARGB32, false);

        Assert.True(IsTextureReadable(texture));
        Assert.True(IsTextureReadable(cube));
        // Passing true as the second argument releases the CPU copy, which is what makes each
        // texture unreadable afterwards.
        texture.Apply(false, true);
        cube.Apply(false, true);
        Assert.False(IsTextureReadable(texture));
        Assert.False(IsTextureReadable(cube));
    }
}
