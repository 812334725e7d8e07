/*
 * Checks that Bake's mesh and terrain entry points report each invalid input with both a
 * CONVERTION_INFO code and a readable message. Where nothing can be baked they return null, and
 * where only one feature must be dropped they still return a result. Each case builds its own Bake
 * through nested object initialisers, so its info and messages hold only that case's reports. The
 * shared Reported helper asserts the code and the message text together. Unreadable textures are
 * made by calling Apply with makeNoLongerReadable, after which the stub texture throws on any
 * read.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static VacuumShaders.MeshMaterializer.MMGenerator;

public class CheckTests
{
    /// <summary>
    /// Passes only if the bake recorded the code and at least one of its messages contains the
    /// text. The match is on a substring, so the text may be just a fragment of a longer message
    /// that also names the object.
    /// </summary>
    static void Reported(Bake bake, CONVERTION_INFO code, string message)
    {
        Assert.Contains(code, bake.info);
        Assert.Contains(bake.messages, m => m.Contains(message));
    }

    [Fact]
    public void MeshChecksReportEachMistakeAndBakeWhatTheyCan()
    {
        Bake nullRenderer = new Bake();
        Assert.Null(nullRenderer.Mesh(null));
        Reported(nullRenderer, CONVERTION_INFO.Renderer_Is_Not_Valid, "Renderer is null.");

        Mesh noUV = Scene.Quad(false);
        noUV.uv = null;
        Bake uv = new Bake { texture = { isEnabled = true, texture_1_Name = "_MainTex" } };
        // NotNull: a mesh without UV still bakes, and only the main texture is left out.
        Assert.NotNull(uv.Mesh(Scene.Renderer(noUV, Scene.Material(("_MainTex", Scene.Solid(Color.red))))));
        Reported(uv, CONVERTION_INFO.Mesh_Has_No_UV, "has no UV. Main texture will not be baked.");

        Bake noMaterial = new Bake { texture = { isEnabled = true, colorName = "_Color" } };
        noMaterial.Mesh(Scene.Renderer(Scene.Quad(false)));
        Reported(noMaterial, CONVERTION_INFO.Material_Is_Null, "materials[0] is null. Tint color will not be baked.");

        // A face that bakes nothing takes the default colour
        Bake noProperty = new Bake { surface = { defaultColor = Color.red }, texture = { isEnabled = true, colorName = "_Tint" } };
        Mesh plain = noProperty.Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material(("_Color", Color.gray))));
        Reported(noProperty, CONVERTION_INFO.Material_Has_No_Variable_Color, "has no color parameter with name \"_Tint\"");
        Scene.Equal(Color.red, plain.colors[0]);

        Texture2D locked = Scene.Solid(Color.red);
        // Apply(false, true) leaves the texture unreadable, so the bake's read of it must be
        // caught and reported rather than thrown out of Mesh.
        locked.Apply(false, true);
        Bake unreadable = new Bake { texture = { isEnabled = true, texture_1_Name = "_MainTex" } };
        unreadable.Mesh(Scene.Renderer(Scene.Quad(false), Scene.Material(("_MainTex", locked))));
        Reported(unreadable, CONVERTION_INFO.Mesh_Texture_1_Is_Not_Readable, "texture parameter (_MainTex) is not readable");

        Mesh withUV2 = Scene.Quad(false);
        withUV2.uv2 = withUV2.uv;
        Bake unlit = new Bake { lightmap = { isEnabled = true } };
        unlit.Mesh(Scene.Renderer(withUV2, Scene.Material()));
        Reported(unlit, CONVERTION_INFO.Invalid_Lightmap_Index, "is not lightmapped");
        // A failed lightmap check also switches lightmap baking off on that bake, not just in its
        // report.
        Assert.False(unlit.lightmap.isEnabled);

        // 21667 triangles flatten to 65001 vertices
        Mesh big = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.one } };
        // One triangle is repeated, so the source has only three vertices and only the flattened
        // count passes the limit: 21667 × 3 = 65001 > 65000, while 21666 × 3 = 64998 would fit.
        big.triangles = Enumerable.Repeat(new[] { 0, 1, 2 }, 21667).SelectMany(t => t).ToArray();
        Bake tooMany = new Bake();
        Assert.Null(tooMany.Mesh(Scene.Renderer(big, Scene.Material())));
        Reported(tooMany, CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded, "its vertex count will be more than 65,000");
    }

    [Fact]
    public void TerrainChecksReportEachMistakeAndBakeWhatTheyCan()
    {
        // A 2 x 2 heightmap with alphamaps of no layers, shared by the checks after the null case.
        Terrain terrain = Scene.Terrain(Vector3.one, new float[2, 2], new float[1, 1, 0]);

        Bake nullTerrain = new Bake();
        Assert.Null(nullTerrain.Terrain(null));
        Reported(nullTerrain, CONVERTION_INFO.Terrain_Is_Not_Valid, "Terrain is null");

        Bake inactive = new Bake { grid = { isEnabled = false } };
        Assert.Null(inactive.Terrain(terrain));
        Reported(inactive, CONVERTION_INFO.TerrainToMesh_Is_Not_Active, "Terrain To Mesh converter is not active");

        // 200 x 200 vertices flatten to 237606
        Bake tooMany = new Bake { grid = { vertexCountHorizontal = 200, vertexCountVertical = 200 } };
        Assert.Null(tooMany.Terrain(terrain));
        Reported(tooMany, CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded, "will be more than 65,000");

        Bake noLayers = new Bake { splat = { isEnabled = true }, lightmap = { isEnabled = true } };
        // Both problems come from one bake and the terrain is still built. The missing layers also
        // switch splat baking off.
        Assert.NotNull(noLayers.Terrain(terrain));
        Reported(noLayers, CONVERTION_INFO.Terrain_Has_No_Textures, "has no splat textures");
        Reported(noLayers, CONVERTION_INFO.Terrain_Invalid_Lightmap_Index, "(Terrain) is not lightmapped");
        Assert.False(noLayers.splat.isEnabled);

        Texture2D locked = Scene.Solid(Color.red);
        locked.Apply(false, true);
        Bake unreadable = new Bake { splat = { isEnabled = true } };
        // A new terrain with one layer, so the splat check gets as far as reading the locked
        // texture.
        unreadable.Terrain(Scene.Terrain(Vector3.one, new float[2, 2], new float[1, 1, 1], new SplatPrototype { texture = locked }));
        Reported(unreadable, CONVERTION_INFO.Terrain_Splatmap_Is_Not_Readable, "is not readable");
    }
}
