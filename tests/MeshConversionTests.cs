/*
 * Checks that converting a mesh renderer through Bake.Mesh turns textures, tints and vertex
 * colours into per-vertex colours of a new mesh. Each test fills a Bake's texture settings, builds
 * a renderer with Scene and converts it. It then reads mesh.colors, the reported bake.info and any
 * settings the conversion rewrote. TwoTextures and Sample hold the shared setups. Bake's surface
 * type is Flat, so each triangle gets its own three vertices.
 */
using System;
using System.Linq;
using UnityEngine;
using VacuumShaders.MeshMaterializer;
using Xunit;
using static VacuumShaders.MeshMaterializer.MMGenerator;

public class MeshConversionTests
{
    /// <summary>
    /// Main's alpha 0.6 and Second's alpha 0.25 are the weights behind the alpha-driven blend and
    /// alpha-mode expectations below.
    /// </summary>
    static readonly Color Main = new Color(0.4f, 0.2f, 0.8f, 0.6f);
    static readonly Color Second = new Color(0.75f, 0.5f, 0.25f, 0.25f);

    // One quad, one sub-mesh, a main and a second texture; vertex alpha 0.3.
    static Mesh TwoTextures(Bake bake)
    {
        Mesh quad = Scene.Quad(false);
        // White vertex colours leave RGB alone, so only the 0.3 alpha reaches the VertexColorAlpha
        // blends and the VertexAlpha modes.
        quad.colors = Enumerable.Repeat(new Color(1, 1, 1, 0.3f), 4).ToArray();
        bake.texture.isEnabled = true;
        bake.texture.texture_1_Name = "_MainTex";
        bake.texture.texture_2_Name = "_Detail";
        return bake.Mesh(Scene.Renderer(quad, Scene.Material(("_MainTex", Scene.Solid(Main)), ("_Detail", Scene.Solid(Second)))));
    }

    // One triangle whose corners read the main texture at the given UVs.
    static Mesh Sample(Bake bake, Texture2D texture, params Vector2[] uv)
    {
        Mesh triangle = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.one }, uv = uv, triangles = new[] { 0, 1, 2 } };
        bake.texture.isEnabled = true;
        bake.texture.texture_1_Name = "_MainTex";
        return bake.Mesh(Scene.Renderer(triangle, Scene.Material(("_MainTex", texture))));
    }

    [Fact]
    public void TexturedTintedMeshBecomesFlatMeshColouredByTextureTimesTint()
    {
        MeshRenderer renderer = Scene.Renderer(Scene.Quad(),
            Scene.Material(("_MainTex", Scene.Solid(new Color(0.8f, 0.6f, 0.4f))), ("_Color", new Color(0.5f, 1, 0.25f))),
            Scene.Material(("_MainTex", Scene.Solid(new Color(0.2f, 0.4f, 1))), ("_Color", new Color(1, 0.5f, 0.5f))));
        // The flat surface splits the two-sub-mesh quad into 3 vertices per triangle, hence 6
        // vertices and sub-mesh index lists 0-2 and 3-5.
        Bake bake = new Bake { texture = { isEnabled = true, colorName = "_Color", texture_1_Name = "_MainTex" } };

        Mesh mesh = bake.Mesh(renderer);

        Assert.Equal(new[] { CONVERTION_INFO.Ok }, bake.info);
        Assert.Equal(6, mesh.vertexCount);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.GetTriangles(0));
        Assert.Equal(new[] { 3, 4, 5 }, mesh.GetTriangles(1));
        for (int i = 0; i < 3; i++)
        {
            // Texture times tint per channel: (0.8, 0.6, 0.4) × (0.5, 1, 0.25) = (0.4, 0.6, 0.1),
            // and (0.2, 0.4, 1) × (1, 0.5, 0.5) = (0.2, 0.2, 0.5).
            Scene.Equal(new Color(0.4f, 0.6f, 0.1f, 1), mesh.colors[i]);
            Scene.Equal(new Color(0.2f, 0.2f, 0.5f, 1), mesh.colors[i + 3]);
        }
    }

    /// <summary>
    /// With Main (0.4, 0.2, 0.8) and Second (0.75, 0.5, 0.25), Add and Multiply work per channel
    /// without clamping (0.4 + 0.75 = 1.15), and Detail doubles the product (0.4 × 0.75 × 2 = 0.6).
    /// The other rows move Main toward Second by a weight: Decal and SecondTextureAlpha by 0.25,
    /// MainTextureAlpha by 1 − 0.6 = 0.4 (0.4 + 0.4 × 0.35 = 0.54), VertexColorAlpha by 0.3, and
    /// each invert by one minus its weight.
    /// </summary>
    [Theory]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.Add, 1.15f, 0.7f, 1.05f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.Multiply, 0.3f, 0.1f, 0.2f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.Decal, 0.4875f, 0.275f, 0.6625f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.Detail, 0.6f, 0.2f, 0.4f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.MainTextureAlpha, 0.54f, 0.32f, 0.58f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.MainTextureAlphaInvert, 0.61f, 0.38f, 0.47f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.SecondTextureAlpha, 0.4875f, 0.275f, 0.6625f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.SecondTextureAlphaInvert, 0.6625f, 0.425f, 0.3875f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.VertexColorAlpha, 0.505f, 0.29f, 0.635f)]
    [InlineData(MMData_MeshTextureAndColor.BLEND_TYPE.VertexColorAlphaInvert, 0.645f, 0.41f, 0.415f)]
    public void SecondTextureBlendsIntoTheMainTexture(MMData_MeshTextureAndColor.BLEND_TYPE blend, float r, float g, float b)
    {
        Mesh mesh = TwoTextures(new Bake { texture = { texture_2_blendType = blend } });

        foreach (Color c in mesh.colors)
            Scene.Equal(new Color(r, g, b, 1), c);
    }

    /// <summary>
    /// The blended values trace as 0.15 + 0.25 = 0.4 for BlendAdd and 0.15 × 0.25 = 0.0375 for
    /// BlendMultiply. BlendDecal moves 0.6 a quarter of the way toward 0.25, giving 0.5125.
    /// </summary>
    [Theory]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.One, 1f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.Zero, 0f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.MainTextureAlpha, 0.6f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.MainTextureAlphaInvert, 0.4f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.SeconTextureAlpha, 0.25f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.SeconTextureAlphaInvert, 0.75f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.BlendAdd, 0.4f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.BlendMultiply, 0.0375f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.BlendDecal, 0.5125f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.VertexAlpha, 0.3f)]
    [InlineData(MMData_MeshTextureAndColor.ALPHA.VertexAlphaInvert, 0.7f)]
    public void AlphaModeDecidesTheAlphaAfterTheBlend(MMData_MeshTextureAndColor.ALPHA alpha, float expected)
    {
        // Multiply blends the alphas to 0.6 * 0.25 = 0.15 first
        Mesh mesh = TwoTextures(new Bake { texture = { alpha = alpha, texture_2_blendType = MMData_MeshTextureAndColor.BLEND_TYPE.Multiply } });

        foreach (Color c in mesh.colors)
            Assert.Equal(expected, c.a, 4);
    }

    [Fact]
    public void VertexColourIsBakedWithAlphaOneAndWithoutColoursIsSwitchedOff()
    {
        Mesh quad = Scene.Quad(false);
        quad.colors = new[] { new Color(1, 0, 0, 0.5f), new Color(0, 1, 0, 0.5f), new Color(0, 0, 1, 0.5f), new Color(1, 1, 1, 0.5f) };

        // Colours 0 to 2 belong to the first triangle, quad vertices 0, 1 and 2 (red, green,
        // blue). The first bake keeps each corner's colour, while FlatHard gives all three their
        // average, 1/3 per channel.
        Mesh smooth = new Bake { texture = { isEnabled = true, includeVertexColor = true } }.Mesh(Scene.Renderer(quad, Scene.Material()));
        Mesh flat = new Bake { texture = { isEnabled = true, includeVertexColor = true, samplingType = MMData_MeshTextureAndColor.SAMPLING_TYPE.FlatHard } }.Mesh(Scene.Renderer(quad, Scene.Material()));

        Scene.Equal(new Color(1, 0, 0, 1), smooth.colors[0]);
        Scene.Equal(new Color(0, 1, 0, 1), smooth.colors[1]);
        Scene.Equal(new Color(0, 0, 1, 1), smooth.colors[2]);
        Scene.Equal(new Color(1 / 3f, 1 / 3f, 1 / 3f, 1), flat.colors[1]);

        // A quad without colours makes the conversion report Invalid_Vertex_Color and rewrite the
        // settings object it was given: includeVertexColor is cleared and VertexAlpha falls back
        // to ALPHA.One.
        Bake none = new Bake { texture = { isEnabled = true, includeVertexColor = true, alpha = MMData_MeshTextureAndColor.ALPHA.VertexAlpha } };
        none.Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material()));
        Assert.Contains(CONVERTION_INFO.Invalid_Vertex_Color, none.info);
        Assert.False(none.texture.includeVertexColor);
        Assert.Equal(MMData_MeshTextureAndColor.ALPHA.One, none.texture.alpha);
    }

    /// <summary>
    /// The ramp's texel centres sit at u 0.25 and 0.75. Corners at u 0, 0 and 0.9 read 0, 0 and 1
    /// (Smooth). The centroid at u 0.3 reads (0.3 − 0.25) / 0.5 = 0.1 (FlatHard). FlatSmooth gives
    /// each corner the corner average 1/3, and FlatSmoother averages the corners with the centroid:
    /// (0 + 0 + 1 + 0.1) / 4 = 0.275.
    /// </summary>
    [Theory]
    [InlineData(MMData_MeshTextureAndColor.SAMPLING_TYPE.Smooth, 0f, 0f, 1f)]
    [InlineData(MMData_MeshTextureAndColor.SAMPLING_TYPE.FlatHard, 0.1f, 0.1f, 0.1f)]
    [InlineData(MMData_MeshTextureAndColor.SAMPLING_TYPE.FlatSmooth, 1 / 3f, 1 / 3f, 1 / 3f)]
    [InlineData(MMData_MeshTextureAndColor.SAMPLING_TYPE.FlatSmoother, 0.275f, 0.275f, 0.275f)]
    public void SamplingTypeSamplesCornersCentroidOrBoth(MMData_MeshTextureAndColor.SAMPLING_TYPE sampling, float r0, float r1, float r2)
    {
        // Red rises from 0 at u = 0.25 to 1 at u = 0.75 and is clamped beyond
        Texture2D ramp = Scene.Texture(2, 1, Color.black, Color.red);
        ramp.wrapMode = TextureWrapMode.Clamp;

        Mesh mesh = Sample(new Bake { texture = { samplingType = sampling } }, ramp, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0.9f, 0.5f));

        Assert.Equal(new[] { r0, r1, r2 }, mesh.colors.Select(c => c.r), new Tolerance());
    }

    [Fact]
    public void MipmapLevelIsChosenFromTheBiasBetweenTheSecondAndTheLastLevel()
    {
        // Red is i / 7 in column i; near the left edge each level reads its first texel
        Color[] gradient = Enumerable.Range(0, 8).Select(i => new Color(i / 7f, 0, 0, 1)).ToArray();
        Vector2 edge = new Vector2(0.05f, 0.5f);
        Func<float, float> red = bias =>
            Sample(new Bake { texture = { texture_1_useMipmap = true, texture_1_mipmapBias = bias } }, Scene.Texture(8, 1, gradient), edge, edge, edge).colors[0].r;

        // Level 1 has four texels, and its first averages columns 0 and 1, giving 0.5 / 7, so bias
        // 0 picks the second level. Bias 0.6 lands on level 2, whose first texel averages columns
        // 0 to 3: 1.5 / 7.
        Assert.Equal(0.5f / 7, red(0), 4);
        Assert.Equal(1.5f / 7, red(0.6f), 4);

        // Built with mipChain false, this texture has one level, so asking for mipmaps is reported
        // as Mesh_Texture_1_Has_No_Mipmaps.
        Texture2D noMips = new Texture2D(8, 1, TextureFormat.ARGB32, false);
        noMips.SetPixels(gradient);
        noMips.Apply();
        Bake bake = new Bake { texture = { texture_1_useMipmap = true } };
        Sample(bake, noMips, edge, edge, edge);
        Assert.Contains(CONVERTION_INFO.Mesh_Texture_1_Has_No_Mipmaps, bake.info);
    }

    [Fact]
    public void MipmapAndBlurWorkOnCopiesOfSingleLevelTextures()
    {
        Texture2D main = Scene.SingleLevel(), second = Scene.SingleLevel(), displace = Scene.SingleLevel(), lightmap = Scene.SingleLevel();
        // LightmapSettings is global engine state; the finally block empties it again so later
        // conversions see no lightmap.
        LightmapSettings.lightmaps = new[] { new LightmapData { lightmapFar = lightmap } };
        try
        {
            Mesh quad = Scene.Quad(false);
            quad.uv2 = quad.uv;
            MeshRenderer renderer = Scene.Renderer(quad, Scene.Material(("_MainTex", main), ("_Detail", second), ("_Disp", displace)));
            renderer.lightmapIndex = 0;
            Bake bake = new Bake
            {
                texture = { isEnabled = true, texture_1_Name = "_MainTex", texture_1_useMipmap = true, texture_1_useBlur = true, texture_2_Name = "_Detail", texture_2_useMipmap = true, texture_2_useBlur = true },
                displace = { isEnabled = true, textureName = "_Disp", useMipmap = true, useBlur = true },
                lightmap = { isEnabled = true, useMipmap = true, useBlur = true },
            };

            // Every texture here has one level and asks for mipmap and blur. The conversion must
            // still return a mesh, report the lightmap's missing mips and leave all four inputs at
            // 8 × 1.
            Assert.NotNull(bake.Mesh(renderer));

            Assert.Contains(CONVERTION_INFO.Lightmap_Has_No_Mipmaps, bake.info);
            Scene.Intact(main, second, displace, lightmap);
        }
        finally
        {
            LightmapSettings.lightmaps = new LightmapData[0];
        }
    }
}

class Tolerance : System.Collections.Generic.IEqualityComparer<float>
{
    public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
    /// <summary>
    /// A constant hash sends every comparison through Equals, because values within tolerance could
    /// otherwise hash differently.
    /// </summary>
    public int GetHashCode(float f) => 0;
}
