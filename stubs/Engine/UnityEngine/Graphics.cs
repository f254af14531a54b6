// Stand-in for the engine's graphics assets: textures (pixels held in memory), sprites, materials
// (properties held in dictionaries), shaders, meshes, fonts, text assets, asset bundles, Graphics/GL.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62, ETC2_RGBA8 = 47, ASTC_4x4 = 48 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, RG16 = 25 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [Flags] public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public bool isReadable { get; internal set; } = true;
        public bool ignoreMipmapLimit { get; set; }
    }

    /// <summary>A texture holding its pixels (row 0 at the bottom, as the engine does) and, after LoadImage, the encoded bytes.</summary>
    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        byte[] encoded;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, false) { }

        public static Texture2D blackTexture => Filled(Color.black);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }

        public bool Resize(int w, int h) { width = Math.Max(0, w); height = Math.Max(0, h); pixels = new Color32[width * height]; return true; }
        public bool Resize(int w, int h, TextureFormat f, bool mip) { format = f; return Resize(w, h); }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge. Unity clamps or repeats them
        /// according to wrapMode, and the default here is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : (Color)pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void Apply() { }
        /// <summary>
        /// Only the flag changes. The pixel getters and setters still work afterwards, where Unity
        /// throws on reading a texture that is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>Nothing is rendered: the pixels read are left as they were.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

        /// <summary>Keeps the bytes and takes the image's size from its PNG/JPEG header (2 x 2 if unknown); pixels are blank.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            var size = ImageConversion.ReadSize(data);
            Resize(size.x, size.y);
            encoded = data;
            if (markNonReadable) isReadable = false;
            return ImageConversion.IsImage(data);
        }
        /// <summary>
        /// Gives back the bytes passed to LoadImage unchanged, even JPEG bytes. Without them it
        /// gives a header-only PNG of the current size, so pixels set with SetPixel or SetPixels
        /// never appear in the output, unlike Unity, which encodes the pixels.
        /// </summary>
        public byte[] EncodeToPNG() => encoded ?? ImageConversion.BlankPng(width, height);
    }

    public static partial class ImageConversion
    {
        /// <summary>The stand-in has no JPEG encoder: the picture's PNG bytes stand in.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => tex.EncodeToPNG();
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) => tex.LoadImage(data, markNonReadable);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();

        internal static bool IsImage(byte[] d) => d != null && d.Length > 8 && ((d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G') || (d[0] == 0xFF && d[1] == 0xD8));

        /// <summary>The image size from a PNG, JPEG or GIF header; (2, 2) when it can't be read.</summary>
        internal static Vector2Int ReadSize(byte[] d)
        {
            try
            {
                if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
                    return new Vector2Int(BE(d, 16, 4), BE(d, 20, 4));
                if (d.Length > 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
                    return new Vector2Int(d[6] | d[7] << 8, d[8] | d[9] << 8);
                if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
                {
                    int i = 2;
                    while (i + 9 < d.Length)
                    {
                        if (d[i] != 0xFF) { i++; continue; }
                        int marker = d[i + 1];
                        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                            return new Vector2Int(BE(d, i + 7, 2), BE(d, i + 5, 2));
                        if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                        i += 2 + BE(d, i + 2, 2);
                    }
                }
            }
            catch (IndexOutOfRangeException) { }
            return new Vector2Int(2, 2);
        }
        static int BE(byte[] d, int at, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[at + k]; return v; }

        /// <summary>A PNG header claiming the given size (enough for size readers; the pixel data is not encoded).</summary>
        internal static byte[] BlankPng(int w, int h)
        {
            var b = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
            for (int k = 0; k < 4; k++) { b[16 + k] = (byte)(w >> (24 - 8 * k)); b[20 + k] = (byte)(h >> (24 - 8 * k)); }
            b[24] = 8; b[25] = 6;
            return b;
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureMemoryless memorylessMode { get; set; }
        bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing. Unity reuses released
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        /// <summary>
        /// Always the full unit square in the same order, whatever rect is. Unity derives the UVs
        /// from the sprite's rectangle within its texture.
        /// </summary>
        public Vector2[] uv => new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) };
        public bool packed => false;

        /// <summary>pivot is given normalised (0..1) as in the engine; the sprite keeps it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name };
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        /// <summary>
        /// Gives a new shader for any name, never null. Unity gives null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; } }
        public bool isSupported => true;
        public static void SetGlobalFloat(string name, float v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalVector(string name, Vector4 v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalColor(string name, Color v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalColor(int id, Color v) => globals[id] = v;
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void Clear() => values.Clear();
        public void SetFloat(string name, float v) => values[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetColor(string name, Color v) => values[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetVector(string name, Vector4 v) => values[Shader.PropertyToID(name)] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetTexture(string name, Texture v) => values[Shader.PropertyToID(name)] = v;
        public void SetTexture(int id, Texture v) => values[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public Color GetColor(int id) => Get(id, default(Color));
        public Vector4 GetVector(int id) => Get(id, default(Vector4));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
    }

    public partial class Material : Object
    {
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int colorId = Shader.PropertyToID("_Color"), texId = Shader.PropertyToID("_MainTex");
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.props.values) props.values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Color color { get => GetColor(colorId); set => SetColor(colorId, value); }
        public Texture mainTexture { get => GetTexture(texId); set => SetTexture(texId, value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }
        /// <summary>
        /// True for every name and id. Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetFloat(string name, float v) => props.SetFloat(name, v);
        public void SetFloat(int id, float v) => props.SetFloat(id, v);
        public void SetColor(string name, Color v) => props.SetColor(name, v);
        public void SetColor(int id, Color v) => props.SetColor(id, v);
        public void SetVector(string name, Vector4 v) => props.SetVector(name, v);
        public void SetVector(int id, Vector4 v) => props.SetVector(id, v);
        public void SetTexture(string name, Texture v) => props.SetTexture(name, v);
        public void SetTexture(int id, Texture v) => props.SetTexture(id, v);
        public float GetFloat(string name) => props.GetFloat(name);
        public float GetFloat(int id) => props.GetFloat(id);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => props.values.ContainsKey(id) ? props.GetColor(id) : Color.white;
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => props.GetVector(id);
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => props.GetTexture(id);
    }

    public sealed partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public partial class Font : Object { }

    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    /// <summary>No bundles ship here: loads give null.</summary>
    public partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundle LoadFromFile(string path, uint crc) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
        public bool Contains(string name) => false;
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    /// <summary>Blits and GL calls draw nothing.</summary>
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static partial class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }

    public static partial class ColorUtility
    {
        static string Hex(float v) => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        public static string ToHtmlStringRGBA(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
        static readonly Dictionary<string, Color> named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = Color.red, ["cyan"] = Color.cyan, ["blue"] = Color.blue, ["darkblue"] = new Color(0, 0, 0.627f), ["lightblue"] = new Color(0.678f, 0.847f, 0.902f),
            ["purple"] = new Color(0.502f, 0, 0.502f), ["yellow"] = Color.yellow, ["lime"] = Color.green, ["fuchsia"] = Color.magenta, ["magenta"] = Color.magenta,
            ["white"] = Color.white, ["silver"] = new Color(0.753f, 0.753f, 0.753f), ["grey"] = new Color(0.502f, 0.502f, 0.502f), ["gray"] = new Color(0.502f, 0.502f, 0.502f),
            ["black"] = Color.black, ["orange"] = new Color(1, 0.647f, 0), ["brown"] = new Color(0.647f, 0.165f, 0.165f), ["maroon"] = new Color(0.502f, 0, 0),
            ["green"] = new Color(0, 0.502f, 0), ["olive"] = new Color(0.502f, 0.502f, 0), ["navy"] = new Color(0, 0, 0.502f), ["teal"] = new Color(0, 0.502f, 0.502f),
            ["aqua"] = Color.cyan, ["clear"] = Color.clear,
        };
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#') return named.TryGetValue(s, out color);
            var h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = v << 8 | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
