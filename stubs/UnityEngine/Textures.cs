// Stands in for the game engine's API (UnityEngine), which these machines lack: textures whose
// pixels are stored, materials, shaders, and a camera and Graphics.Blit in place of the engine's
// renderer, which is not rebuilt: a camera draws nothing but its background colour, and a blit
// copies. Only the members that the library, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum CubemapFace { PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public enum CameraClearFlags { SolidColor = 2 }

    public enum RenderingPath { Forward = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int mipmapCount { get; protected set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        // Mip levels, full size first; rows run bottom to top.
        Color[][] levels;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format is ignored and pixels are kept as float colours. Unity stores them in the
        /// format, so in Unity RGB24 reads back alpha 1 and 8-bit formats round each channel, while
        /// here they do not.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Allocate(width, height, mipChain);

        void Allocate(int w, int h, bool mipChain)
        {
            width = w;
            height = h;
            int count = 1;
            while (mipChain && (Math.Max(w, h) >> count) > 0) count++;
            mipmapCount = count;
            levels = new Color[count][];
            for (int m = 0; m < count; m++) levels[m] = new Color[LevelWidth(m) * LevelHeight(m)];
        }

        protected override Object Clone()
        {
            Texture2D copy = (Texture2D)base.Clone();
            copy.levels = Array.ConvertAll(levels, level => (Color[])level.Clone());
            return copy;
        }

        int LevelWidth(int mip) => Math.Max(1, width >> mip);
        int LevelHeight(int mip) => Math.Max(1, height >> mip);

        // Reading a texture made no longer readable throws, as in the engine.
        void CheckReadable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable.");
        }

        static int Wrap(int i, int size, TextureWrapMode mode) =>
            mode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, size - 1) : ((i % size) + size) % size;

        Color Texel(int x, int y, TextureWrapMode mode) => levels[0][Wrap(y, height, mode) * width + Wrap(x, width, mode)];

        // Texel centres sit at (i + 0.5) / size.
        internal Color Sample(float u, float v, TextureWrapMode mode)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Texel(x0, y0, mode), Texel(x0 + 1, y0, mode), fx);
            Color top = Color.Lerp(Texel(x0, y0 + 1, mode), Texel(x0 + 1, y0 + 1, mode), fx);
            return Color.Lerp(bottom, top, fy);
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return Texel(x, y, wrapMode);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            return Sample(u, v, wrapMode);
        }

        public Color[] GetPixels() => GetPixels(0);

        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            return (Color[])levels[miplevel].Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(levels[0], (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors.Length < blockWidth * blockHeight)
                throw new UnityException("SetPixels: " + colors.Length + " colours do not fill a " + blockWidth + "x" + blockHeight + " block.");
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, levels[0], (y + j) * width + x, blockWidth);
        }

        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));

        // Resizing drops the pixels, as in the engine.
        public bool Resize(int width, int height)
        {
            Allocate(width, height, mipmapCount > 1);
            return true;
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Allocate(width, height, hasMipMap);
            return true;
        }

        // Copies a block of the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // RenderTexture.active must be set here, whereas Unity reads from the screen when it
            // is null.
            Texture2D active = RenderTexture.active.pixels;
            SetPixels(destX, destY, (int)source.width, (int)source.height,
                active.GetPixels((int)source.x, (int)source.y, (int)source.width, (int)source.height));
        }

        // Builds each mip level by averaging the level above it.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            for (int m = 1; updateMipmaps && m < mipmapCount; m++)
            {
                int w = LevelWidth(m), h = LevelHeight(m), pw = LevelWidth(m - 1), ph = LevelHeight(m - 1);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Min(2 * x, pw - 1), x1 = Math.Min(2 * x + 1, pw - 1);
                        int y0 = Math.Min(2 * y, ph - 1), y1 = Math.Min(2 * y + 1, ph - 1);
                        Color[] p = levels[m - 1];
                        levels[m][y * w + x] = (p[y0 * pw + x0] + p[y0 * pw + x1] + p[y1 * pw + x0] + p[y1 * pw + x1]) / 4;
                    }
            }
            readable = !makeNoLongerReadable;
        }
    }

    public class Cubemap : Texture
    {
        readonly Texture2D[] faces = new Texture2D[6];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            for (int i = 0; i < faces.Length; i++) faces[i] = new Texture2D(width, width, format, mipChain);
            this.width = height = width;
            mipmapCount = faces[0].mipmapCount;
        }

        public Color[] GetPixels(CubemapFace face, int miplevel = 0) => faces[(int)face].GetPixels(miplevel);

        public void SetPixels(Color[] colors, CubemapFace face) => faces[(int)face].SetPixels(colors);

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            foreach (Texture2D face in faces) face.Apply(updateMipmaps, makeNoLongerReadable);
        }
    }

    public class RenderTexture : Texture
    {
        internal readonly Texture2D pixels;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            pixels = new Texture2D(width, height, TextureFormat.ARGB32, false);
        }

        /// <summary>
        /// Makes a new texture on each call, unlike Unity, which hands out pooled textures that
        /// ReleaseTemporary returns to the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) =>
            new RenderTexture(width, height, depthBuffer, RenderTextureFormat.Default);

        public static void ReleaseTemporary(RenderTexture temp) => temp.Release();

        // Frees the engine's video memory; the stand-in has none to free.
        public void Release() { }
    }

    /// <summary>
    /// Unity's Shader.Find returns null for a name it does not know.
    /// </summary>
    public class Shader : Object
    {
        // The stand-in compiles no shader, so a shader of any name is found.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// The shader is ignored, so a new material starts with no properties and HasProperty is
        /// true only for names set through this class. In Unity a material has every property its
        /// shader declares.
        /// </summary>
        public Material(Shader shader) { }

        public bool HasProperty(string name) => properties.ContainsKey(name);

        public Color GetColor(string name) => properties.TryGetValue(name, out object value) && value is Color c ? c : Color.black;
        public void SetColor(string name, Color value) => properties[name] = value;

        public Texture GetTexture(string name) => properties.TryGetValue(name, out object value) ? value as Texture : null;
        public void SetTexture(string name, Texture value) => properties[name] = value;

        public void SetInt(string name, int value) => properties[name] = value;
        public void SetVector(string name, Vector4 value) => properties[name] = value;

        // Scale and offset are kept together, as the engine's _ST vector of a texture.
        Vector4 GetST(string name) => properties.TryGetValue(name + "_ST", out object value) ? (Vector4)value : new Vector4(1, 1, 0, 0);

        public Vector2 GetTextureScale(string name) => new Vector2(GetST(name).x, GetST(name).y);
        public Vector2 GetTextureOffset(string name) => new Vector2(GetST(name).z, GetST(name).w);

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            properties[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            properties[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }
    }

    // The stand-in has no procedural texture engine, so no procedural material is ever made.
    public class ProceduralMaterial : Material
    {
        ProceduralMaterial() : base(null) { }

        public static bool isSupported => false;
        public bool isReadable { get; set; }
        public void RebuildTexturesImmediately() { }
        public ProceduralTexture GetGeneratedTexture(string textureName) => null;
    }

    public class ProceduralTexture : Texture
    {
        public Color32[] GetPixels32(int x, int y, int blockWidth, int blockHeight) =>
            throw new UnityException("Procedural textures are not supported.");
    }

    public static class Graphics
    {
        // A material pass cannot run here, so every blit copies the source into the destination
        // at the destination's size.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            Texture2D from = source as Texture2D ?? ((RenderTexture)source).pixels;
            Color[] result = new Color[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    result[y * dest.width + x] = from.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height, TextureWrapMode.Clamp);
            dest.pixels.SetPixels(result);
        }
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; }
        public float fieldOfView { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public RenderingPath renderingPath { get; set; }
        public float aspect { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect pixelRect { get; set; }

        /// <summary>
        /// Ignored here, while in Unity later renders draw objects with the replacement shader
        /// chosen by the tag.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { }

        // Nothing is drawn: the target is cleared to the background colour, then the after-render
        // message goes to the components on this object, by name, as the engine sends it.
        public void Render()
        {
            if (targetTexture != null)
            {
                Color[] clear = new Color[targetTexture.width * targetTexture.height];
                Array.Fill(clear, backgroundColor);
                targetTexture.pixels.SetPixels(clear);
            }
            foreach (Component c in gameObject.components.ToArray())
                c.GetType().GetMethod("OnPostRender", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }
}
