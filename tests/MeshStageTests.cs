/*
 * Checks the conversion stages after texturing: displacement along normals, saving displacement to
 * colour, linear colour space, lightmap reading, indirect sky and cube-map lighting, ambient
 * occlusion, sub-mesh merging and channel stripping. Each test converts a small renderer through
 * Bake.Mesh and inspects vertices, tangents, colours, bake.info and the settings the conversion
 * rewrote. Tests that change global engine state, namely colour space and lightmaps, restore it in
 * finally blocks. WithNormals, Floor and FloorAndWall build the inputs, and FloorAO picks floor
 * colours by position.
 */
using System.Linq;
using UnityEngine;
using VacuumShaders.MeshMaterializer;
using Xunit;
using static VacuumShaders.MeshMaterializer.MMGenerator;

public class MeshStageTests
{
    /// <summary>
    /// Sets one normal on every vertex and returns the same mesh, so the call can sit inside a
    /// renderer build.
    /// </summary>
    static Mesh WithNormals(Mesh mesh, Vector3 normal)
    {
        mesh.normals = Enumerable.Repeat(normal, mesh.vertexCount).ToArray();
        return mesh;
    }

    [Fact]
    public void DisplaceVertexMovesVerticesAlongTheNormal()
    {
        Bake bake = new Bake { displace = { isEnabled = true, textureName = "_Disp", power = 2, strength = 0.1f } };

        // Forward normals make the displacement show up only in z; gray reads 0.5 in every
        // channel.
        Mesh mesh = bake.Mesh(Scene.Renderer(WithNormals(Scene.Quad(false), Vector3.forward), Scene.Material(("_Disp", Scene.Solid(Color.gray)))));

        // 0.5 to the power 2, times 0.1
        Assert.All(mesh.vertices, v => Assert.Equal(0.025f, v.z, 5));

        // A ramp lifts the right edge by 1: the tangents follow the tilted surface
        Texture2D ramp = Scene.Texture(2, 1, Color.black, Color.red);
        // Clamp keeps the left edge at black (height 0) and the right edge at red (height 1)
        // instead of blending them across the wrap.
        ramp.wrapMode = TextureWrapMode.Clamp;
        Bake tilted = new Bake { displace = { isEnabled = true, textureName = "_Disp", readFrom = MMData_MeshDisplace.READ_FROM.R, recalculateNormals = true, recalculateTangents = true } };
        Mesh slope = tilted.Mesh(Scene.Renderer(WithNormals(Scene.Quad(false), Vector3.forward), Scene.Material(("_Disp", ramp))));
        // A rise of 1 over the quad's width of 1 tilts the surface 45 degrees, so each normalised
        // tangent has z = 1/√2 ≈ 0.7071.
        Assert.All(slope.tangents, t => Assert.Equal(0.7071f, t.z, 3));
    }

    [Theory]
    [InlineData(MMData_MeshDisplace.SAVE_CHANNEL.RGB, 0.5f, 1f)]
    [InlineData(MMData_MeshDisplace.SAVE_CHANNEL.Alpha, 1f, 0.5f)]
    public void SaveToColorIsNormalisedByTheLargestDisplacement(MMData_MeshDisplace.SAVE_CHANNEL channel, float rgb, float alpha)
    {
        // Displacements 0.3 and 0.6 from the two sub-materials are divided by the largest, 0.6, so
        // 0.3 becomes 0.5 and 0.6 becomes 1. The chosen channel gets that value and the other
        // stays 1.
        Bake bake = new Bake { displace = { isEnabled = true, textureName = "_Disp", saveType = MMData_MeshDisplace.SAVE_TYPE.SaveToColor, saveChannel = channel } };

        Mesh mesh = bake.Mesh(Scene.Renderer(Scene.Quad(),
            Scene.Material(("_Disp", Scene.Solid(new Color(0.3f, 0, 0)))), Scene.Material(("_Disp", Scene.Solid(new Color(0.6f, 0, 0))))));

        // Flat vertex 1 is quad vertex 1, used by the first sub-mesh only; 5 is vertex 3, by the second only
        Scene.Equal(new Color(rgb, rgb, rgb, alpha), mesh.colors[1]);
        Scene.Equal(Color.white, mesh.colors[5]);
    }

    [Fact]
    public void LinearColourSpaceConvertsRgbAndKeepsAlpha()
    {
        // This setting is global; the finally block restores Gamma for later tests.
        QualitySettings.activeColorSpace = ColorSpace.Linear;
        try
        {
            Bake bake = new Bake { texture = { isEnabled = true, texture_1_Name = "_MainTex", alpha = MMData_MeshTextureAndColor.ALPHA.MainTextureAlpha } };
            Mesh mesh = bake.Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material(("_MainTex", Scene.Solid(new Color(0.5f, 0.5f, 0.5f, 0.5f))))));

            // 0.5 in sRGB becomes about 0.214 in linear space by the sRGB curve ((0.5 + 0.055) /
            // 1.055)^2.4, while the alpha of 0.5 passes through unchanged.
            Scene.Equal(new Color(0.214f, 0.214f, 0.214f, 0.5f), mesh.colors[0]);
        }
        finally
        {
            QualitySettings.activeColorSpace = ColorSpace.Gamma;
        }
    }

    /// <summary>
    /// The texel (0.8, 0.4, 0.2) scaled by 1.5 gives (1.2, 0.6, 0.3). With the Alpha channel, RGB
    /// stays 1 and the stored value matches 0.299 × 1.2 + 0.587 × 0.6 + 0.114 × 0.3 = 0.7452.
    /// </summary>
    [Theory]
    [InlineData(MMData_Lightmap.SAVE_CHANNEL.RGB, false, 1.2f, 0.6f, 0.3f, 1f)]
    [InlineData(MMData_Lightmap.SAVE_CHANNEL.Alpha, false, 1f, 1f, 1f, 0.7452f)]
    [InlineData(MMData_Lightmap.SAVE_CHANNEL.RGB, true, 1.2f, 0.6f, 0.3f, 1f)]
    public void LightmapIsReadThroughScaleAndOffsetAndDecoded(MMData_Lightmap.SAVE_CHANNEL channel, bool fromUV1, float r, float g, float b, float a)
    {
        // Scale and offset move u 0.5 to 0.75, the centre of the second texel
        LightmapSettings.lightmaps = new[] { new LightmapData { lightmapFar = Scene.Texture(2, 1, new Color(0.2f, 0.2f, 0.2f, 1), new Color(0.8f, 0.4f, 0.2f, 0.5f)) } };
        try
        {
            Mesh quad = Scene.Quad(false);
            Vector2[] middle = Enumerable.Repeat(new Vector2(0.5f, 0.5f), 4).ToArray();
            // Only the channel being read gets coordinates. With fromUV1 the mesh has no uv2 at
            // all, and the conversion must still report only Ok.
            if (fromUV1) quad.uv = middle; else quad.uv2 = middle;
            MeshRenderer renderer = Scene.Renderer(quad, Scene.Material());
            renderer.lightmapIndex = 0;
            // u' = 0.5 × 0.5 + 0.5 = 0.75; the y scale of 1 and offset of 0 keep v at 0.5.
            renderer.lightmapScaleOffset = new Vector4(0.5f, 1, 0.5f, 0);
            // Alpha 0.5 times HDR 3 scales the texel by 1.5
            Bake bake = new Bake { lightmap = { isEnabled = true, saveChannel = channel, readLightmapUsingUV1 = fromUV1, lightmapHDR = 3 } };

            Mesh mesh = bake.Mesh(renderer);

            Assert.Equal(new[] { CONVERTION_INFO.Ok }, bake.info);
            Scene.Equal(new Color(r, g, b, a), mesh.colors[0]);
        }
        finally
        {
            LightmapSettings.lightmaps = new LightmapData[0];
        }
    }

    [Fact]
    public void LightmapWithoutUV2IsSwitchedOffUnlessUV1IsAllowed()
    {
        // Quad(false) sets uv but no uv2, and readLightmapUsingUV1 is left as constructed.
        Bake bake = new Bake { lightmap = { isEnabled = true } };

        Mesh mesh = bake.Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material()));

        Assert.Contains(CONVERTION_INFO.Mesh_uv2_Has_Problems, bake.info);
        // The conversion switches the stage off in the caller's settings object, so the colour
        // comes out white.
        Assert.False(bake.lightmap.isEnabled);
        Scene.Equal(Color.white, mesh.colors[0]);
    }

    // A quad in the xz plane, facing up
    static MeshRenderer Floor()
    {
        Mesh floor = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, 0) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        return Scene.Renderer(WithNormals(floor, Vector3.up), Scene.Material());
    }

    [Fact]
    public void SkyColorIsAddedToTheLightStrengthAndIsTheFallbackForAMissingCubeMap()
    {
        // Adding lightStrength 0.5 to each channel of (0.5, 0.25, 1, 1) gives (1, 0.75, 1.5, 1.5),
        // alpha included and without clamping.
        Bake sky = new Bake { indirect = { isEnabled = true, skyColor = new Color(0.5f, 0.25f, 1), lightStrength = 0.5f } };
        Bake noCube = new Bake { indirect = { isEnabled = true, solver = MMData_IndirectLighting.SOLVER.CubeMap, skyColor = new Color(0.5f, 0.25f, 1) } };

        Scene.Equal(new Color(1, 0.75f, 1.5f, 1.5f), sky.Mesh(Floor()).colors[0]);
        Scene.Equal(new Color(0.5f, 0.25f, 1, 1), noCube.Mesh(Floor()).colors[0]);
        // A CubeMap solver without a cube map reports Invalid_Cubemap, rewrites the solver to
        // SolidColor and bakes the sky colour itself.
        Assert.Contains(CONVERTION_INFO.Invalid_Cubemap, noCube.info);
        Assert.Equal(MMData_IndirectLighting.SOLVER.SolidColor, noCube.indirect.solver);
    }

    [Fact]
    public void CubeMapFaceIsChosenByTheWorldNormalAndContrastPivotsOnGray()
    {
        // Faces are filled in CubemapFace order, PositiveX = 0 through NegativeZ = 5, with 16
        // texels for each 4 × 4 face; the mip chain is built so useMipMps has levels to read.
        Cubemap cube = new Cubemap(4, TextureFormat.ARGB32, true);
        float[] faces = { 0.1f, 0.2f, 0.7f, 0.4f, 0.5f, 0.6f };
        for (int f = 0; f < 6; f++)
            cube.SetPixels(Enumerable.Repeat(new Color(faces[f], faces[f], faces[f], 1), 16).ToArray(), (CubemapFace)f);
        cube.Apply();
        // Contrast 2 about 0.5 gives 0.5 + 2 × (0.7 − 0.5) = 0.9 and 0.5 + 2 × (0.2 − 0.5) = −0.1,
        // which is not clamped to 0.
        Bake bake = new Bake { indirect = { isEnabled = true, solver = MMData_IndirectLighting.SOLVER.CubeMap, cubeMap = cube, contrast = 2, useMipMps = true } };
        MeshRenderer turned = Floor();
        turned.transform.rotation = Quaternion.Euler(0, 0, 90);

        // Up reads PositiveY, 0.7; turned a quarter about z the normal points along -x, NegativeX, 0.2
        Scene.Equal(new Color(0.9f, 0.9f, 0.9f, 1), bake.Mesh(Floor()).colors[0]);
        Scene.Equal(new Color(-0.1f, -0.1f, -0.1f, 1), bake.Mesh(turned).colors[0]);
        // The second conversion read the cube map's mip copy again; the settings keep the cube map
        Assert.Same(cube, bake.indirect.cubeMap);

        // Per-vertex indirect light stays per vertex when the occlusion is sampled flat
        MeshRenderer mixed = Floor();
        // Setting sharedMesh.normals changes the mesh the filter holds. Vertex 2 faces −x, so it
        // reads NegativeX, which contrast maps to −0.1.
        mixed.GetComponent<MeshFilter>().sharedMesh.normals = new[] { Vector3.up, Vector3.up, -Vector3.right, Vector3.up };
        Bake flatAO = new Bake { indirect = { isEnabled = true, solver = MMData_IndirectLighting.SOLVER.CubeMap, cubeMap = cube, contrast = 2 }, ao = { isEnabled = true, samplingType = MMData_AmbientOcclusion.SAMPLING_TYPE.Flat } };
        Assert.Equal(new[] { 0.9f, 0.9f, -0.1f }, flatAO.Mesh(mixed).colors.Take(3).Select(c => c.r), new Tolerance());
    }

    // A floor from x = 0 to 2 facing up and a wall at x = 2.5 facing it; the wall occludes the
    // floor's far edge within range 1 and not its near edge.
    static MeshRenderer FloorAndWall()
    {
        Mesh mesh = new Mesh
        {
            vertices = new[]
            {
                new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(2, 0, 1), new Vector3(2, 0, 0),
                new Vector3(2.5f, 0, 0), new Vector3(2.5f, 3, 0), new Vector3(2.5f, 3, 1), new Vector3(2.5f, 0, 1),
            },
            triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6 },
        };
        // Floor vertices face up and wall vertices face −x, toward the floor.
        mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up, -Vector3.right, -Vector3.right, -Vector3.right, -Vector3.right };
        mesh.uv = new Vector2[8];
        return Scene.Renderer(mesh, Scene.Material());
    }

    /// <summary>
    /// Positions are matched exactly, so this relies on output vertices keeping the input's 0 and
    /// 2. The flat surface duplicates corners, so several colours come back per position.
    /// </summary>
    static float[] FloorAO(Mesh mesh, float x, System.Func<Color, float> channel) =>
        Enumerable.Range(0, mesh.vertexCount).Where(i => mesh.vertices[i].y == 0 && mesh.vertices[i].x == x).Select(i => channel(mesh.colors[i])).ToArray();

    [Fact]
    public void RaycastOcclusionDarkensOnlyVerticesNearTheWall()
    {
        Bake alpha = new Bake { ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast, saveChannel = MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha } };
        Bake rgb = new Bake { ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast } };

        Mesh inAlpha = alpha.Mesh(FloorAndWall());
        Mesh inRgb = rgb.Mesh(FloorAndWall());
        // Near the world origin the same rays find the same wall
        MeshRenderer moved = FloorAndWall();
        // Moving by −2.5 puts the wall at world x = 0. The far edge must keep the same occlusion,
        // so the result cannot depend on where the object sits.
        moved.transform.position = new Vector3(-2.5f, 0, 0);
        Mesh atOrigin = new Bake { ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast, saveChannel = MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha } }.Mesh(moved);

        Assert.All(FloorAO(inAlpha, 0, c => c.a), ao => Assert.Equal(1f, ao));
        Assert.All(FloorAO(inAlpha, 2, c => c.a), ao => Assert.InRange(ao, 0.05f, 0.99f));
        Assert.Equal(FloorAO(inAlpha, 2, c => c.a), FloorAO(atOrigin, 2, c => c.a), new Tolerance());
        Assert.All(inAlpha.colors, c => Assert.Equal(1f, c.r));
        // With a black shadow colour RGB_Override stores the same value in RGB
        Assert.Equal(FloorAO(inAlpha, 2, c => c.a), FloorAO(inRgb, 2, c => c.r), new Tolerance());
    }

    [Fact]
    public void SmoothingAveragesNeighboursAndDirtAlphaMasksOcclusion()
    {
        // Radius 10 spans the whole 2.5 × 3 × 1 object, so every vertex ends at one shared value.
        // That value stays below 1 because the far floor edge is occluded.
        Bake smooth = new Bake { ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast, saveChannel = MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha, useSmooth = true, smoothRadius = 10 } };
        // A fully transparent dirt texture with alpha masking cancels the occlusion everywhere,
        // leaving alpha 1.
        Bake dirt = new Bake { ao = { isEnabled = true, solver = MMData_AmbientOcclusion.SOLVER.Raycast, saveChannel = MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha, useDirtTexture = true, dirtTexture = Scene.Solid(Color.clear), dirtTextureMaskWithAlpha = true } };

        float[] smoothed = smooth.Mesh(FloorAndWall()).colors.Select(c => c.a).ToArray();
        Mesh masked = dirt.Mesh(FloorAndWall());

        Assert.All(smoothed, ao => Assert.Equal(smoothed[0], ao, 5));
        Assert.InRange(smoothed[0], 0.5f, 0.999f);
        Assert.All(masked.colors, c => Assert.Equal(1f, c.a, 5));
    }

    [Fact]
    public void OcclusionRenderReadsTheCameraImageThroughTheOcclusionCamera()
    {
        // The stand-in camera draws only its white background: nothing is occluded
        Bake bake = new Bake { ao = { isEnabled = true, saveChannel = MMData_AmbientOcclusion.SAVE_CHANNEL.Alpha } };

        Mesh mesh = bake.Mesh(FloorAndWall());

        Assert.Equal(new[] { CONVERTION_INFO.Ok }, bake.info);
        // The bake sets no solver; after the conversion the settings name OcclusionRender.
        Assert.Equal(MMData_AmbientOcclusion.SOLVER.OcclusionRender, bake.ao.solver);
        Assert.All(mesh.colors, c => Scene.Equal(Color.white, c));
    }

    [Fact]
    public void OneSubMaterialMergesSubMeshesAndOptimizeStripsChannels()
    {
        Material textured = Scene.Material(("_MainTex", Scene.Solid(Color.gray)));
        // forceOneSubMaterial joins both sub-meshes into one index list 0 to 5. With only
        // saveColor, optimize drops uv but keeps the gray texture colour.
        Bake merged = new Bake { surface = { forceOneSubMaterial = true }, texture = { isEnabled = true, texture_1_Name = "_MainTex" }, optimize = { isEnabled = true, saveColor = true } };
        // With only saveUV, optimize keeps uv and both sub-meshes but drops colours, and the
        // conversion turns the texture stage off in these settings.
        Bake colourless = new Bake { texture = { isEnabled = true, texture_1_Name = "_MainTex" }, optimize = { isEnabled = true, saveUV = true } };

        Mesh one = merged.Mesh(Scene.Renderer(Scene.Quad(), textured, textured));
        Mesh bare = colourless.Mesh(Scene.Renderer(Scene.Quad(), textured, textured));

        Assert.Equal(1, one.subMeshCount);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, one.triangles);
        Assert.Empty(one.uv);
        Scene.Equal(Color.gray, one.colors[5]);
        Assert.Equal(2, bare.subMeshCount);
        Assert.Equal(6, bare.uv.Length);
        Assert.Empty(bare.colors);
        Assert.False(colourless.texture.isEnabled);
    }
}
