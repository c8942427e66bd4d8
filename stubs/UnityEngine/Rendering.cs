// Stands in for the Unity engine: rendering objects (meshes, materials, shaders, textures, cameras, lights) as value holders, and ray picking.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63, RG16 = 62, ASTC_4x4 = 48, ASTC_6x6 = 50, ETC2_RGBA8 = 47 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, RG16 = 25, R16 = 28 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public bool isSupported => true;
        public int passCount => 1;
        // Any name is found: there is nothing to compile.
        public static Shader Find(string name) { lock (known) { if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name }; return s; } }
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; } }
        public static void SetGlobalFloat(string n, float v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalFloat(int n, float v) => globals[n] = v;
        public static void SetGlobalInt(int n, int v) => globals[n] = (float)v;
        public static void SetGlobalInt(string n, int v) => globals[PropertyToID(n)] = (float)v;
        public static void SetGlobalVector(string n, Vector4 v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalVector(int n, Vector4 v) => globals[n] = v;
        public static void SetGlobalColor(string n, Color v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalColor(int n, Color v) => globals[n] = v;
        public static void SetGlobalTexture(string n, Texture v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalTexture(int n, Texture v) => globals[n] = v;
        public static void SetGlobalMatrix(int n, Matrix4x4 v) => globals[n] = v;
        public static void SetGlobalMatrix(string n, Matrix4x4 v) => globals[PropertyToID(n)] = v;
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static float GetGlobalFloat(int n) => globals.TryGetValue(n, out var v) && v is float f ? f : 0;
        public static Vector4 GetGlobalVector(int n) => globals.TryGetValue(n, out var v) && v is Vector4 f ? f : default;
        public static Vector4 GetGlobalVector(string n) => GetGlobalVector(PropertyToID(n));
        public static void EnableKeyword(string k) { }
        public static void DisableKeyword(string k) { }
        /// <summary>
        /// Keywords set on Shader are not kept, so this is always false. Unity tracks the enabled
        /// global keywords.
        /// </summary>
        public static bool IsKeywordEnabled(string k) => false;
    }

    /// <summary>Keeps the values set on it; names and ids share one store.</summary>
    public class PropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        static int Id(string n) => Shader.PropertyToID(n);
        public void SetFloat(string n, float v) => values[Id(n)] = v;
        public void SetFloat(int n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[Id(n)] = (float)v;
        public void SetInt(int n, int v) => values[n] = (float)v;
        public void SetInteger(int n, int v) => values[n] = (float)v;
        public void SetInteger(string n, int v) => values[Id(n)] = (float)v;
        public void SetColor(string n, Color v) => values[Id(n)] = v;
        public void SetColor(int n, Color v) => values[n] = v;
        public void SetVector(string n, Vector4 v) => values[Id(n)] = v;
        public void SetVector(int n, Vector4 v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[Id(n)] = v;
        public void SetTexture(int n, Texture v) => values[n] = v;
        public void SetMatrix(int n, Matrix4x4 v) => values[n] = v;
        public void SetMatrix(string n, Matrix4x4 v) => values[Id(n)] = v;
        public void SetFloatArray(int n, float[] v) => values[n] = v;
        public void SetFloatArray(string n, float[] v) => values[Id(n)] = v;
        public void SetVectorArray(int n, Vector4[] v) => values[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => values[Id(n)] = v;
        public void SetVectorArray(int n, List<Vector4> v) => values[n] = v.ToArray();
        public float GetFloat(string n) => GetFloat(Id(n));
        public float GetFloat(int n) => values.TryGetValue(n, out var v) && v is float f ? f : 0;
        public int GetInt(int n) => (int)GetFloat(n);
        public int GetInt(string n) => (int)GetFloat(n);
        public Color GetColor(string n) => GetColor(Id(n));
        public Color GetColor(int n) => values.TryGetValue(n, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Vector4 GetVector(string n) => GetVector(Id(n));
        public Vector4 GetVector(int n) => values.TryGetValue(n, out var v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(string n) => GetTexture(Id(n));
        public Texture GetTexture(int n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public Matrix4x4 GetMatrix(int n) => values.TryGetValue(n, out var v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        /// <summary>
        /// Always true, even for an id never set. Unity's MaterialPropertyBlock reports only
        /// properties set on the block. HasFloat and the other checks below do consult the store.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int n) => true;
        public bool HasFloat(int n) => values.ContainsKey(n);
        public bool HasColor(int n) => values.ContainsKey(n);
        public bool HasTexture(int n) => values.ContainsKey(n);
        public bool HasVector(int n) => values.ContainsKey(n);
    }

    public class MaterialPropertyBlock : PropertyStore
    {
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
        public void CopyFrom(MaterialPropertyBlock o) { values.Clear(); foreach (var p in o.values) values[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        readonly PropertyStore store = new PropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.store.values) store.values[p.Key] = p.Value; renderQueue = source.renderQueue; foreach (var k in source.keywords) keywords.Add(k); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public int passCount => 1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        /// <summary>
        /// Any non-null name gives pass 0. Unity returns -1 for a pass the shader lacks.
        /// </summary>
        public int FindPass(string pass) => pass == null ? -1 : 0;
        public void SetFloat(string n, float v) => store.SetFloat(n, v);
        public void SetFloat(int n, float v) => store.SetFloat(n, v);
        public void SetInt(string n, int v) => store.SetInt(n, v);
        public void SetInt(int n, int v) => store.SetInt(n, v);
        public void SetInteger(string n, int v) => store.SetInt(n, v);
        public void SetInteger(int n, int v) => store.SetInt(n, v);
        public void SetColor(string n, Color v) => store.SetColor(n, v);
        public void SetColor(int n, Color v) => store.SetColor(n, v);
        public void SetVector(string n, Vector4 v) => store.SetVector(n, v);
        public void SetVector(int n, Vector4 v) => store.SetVector(n, v);
        public void SetTexture(string n, Texture v) => store.SetTexture(n, v);
        public void SetTexture(int n, Texture v) => store.SetTexture(n, v);
        public void SetMatrix(int n, Matrix4x4 v) => store.SetMatrix(n, v);
        public void SetMatrix(string n, Matrix4x4 v) => store.SetMatrix(n, v);
        public void SetFloatArray(int n, float[] v) => store.SetFloatArray(n, v);
        public void SetFloatArray(string n, float[] v) => store.SetFloatArray(n, v);
        public void SetVectorArray(int n, Vector4[] v) => store.SetVectorArray(n, v);
        public void SetVectorArray(string n, Vector4[] v) => store.SetVectorArray(n, v);
        public float GetFloat(string n) => store.GetFloat(n);
        public float GetFloat(int n) => store.GetFloat(n);
        public int GetInt(string n) => store.GetInt(n);
        public int GetInt(int n) => store.GetInt(n);
        public Color GetColor(string n) => store.GetColor(n);
        public Color GetColor(int n) => store.GetColor(n);
        public Vector4 GetVector(string n) => store.GetVector(n);
        public Vector4 GetVector(int n) => store.GetVector(n);
        public Texture GetTexture(string n) => store.GetTexture(n);
        public Texture GetTexture(int n) => store.GetTexture(n);
        public Matrix4x4 GetMatrix(int n) => store.GetMatrix(n);
        /// <summary>
        /// These all answer true without consulting a shader. Unity's Material answers from the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int n) => true;
        public bool HasFloat(int n) => true;
        public bool HasColor(int n) => true;
        public bool HasTexture(int n) => true;
        public bool HasVector(int n) => true;
        public bool HasFloat(string n) => true;
        public bool HasColor(string n) => true;
        public bool HasTexture(string n) => true;
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public bool isReadable { get; protected set; } = true;
        public uint updateCount { get; private set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public string mipmapLimitGroup { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        { this.width = width; this.height = height; this.format = format; pixels = new Color32[Math.Max(0, width * height)]; mipmapCount = mipChain ? 1 + (int)Math.Log(Math.Max(1, Math.Max(width, height)), 2) : 1; }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear) : this(width, height, format, mipCount != 1, linear) { }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear, bool createUninitialized, bool ignoreMipmapLimit, string mipmapLimitGroupName) : this(width, height, format, mipCount != 1, linear) { mipmapLimitGroup = mipmapLimitGroupName; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear, bool createUninitialized) : this(width, height, format, mipChain, linear) { }
        static Texture2D Solid(Color32 c) { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public static Texture2D whiteTexture { get; } = Solid(new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture { get; } = Solid(new Color32(0, 0, 0, 255));
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; return Reinitialize(w, h); }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, whatever wrapMode is,
        /// where Unity repeats them for a Repeat wrap mode. On a 4-wide texture, x = 5 reads column
        /// 3 here.
        /// </summary>
        public Color GetPixel(int x, int y) => width == 0 || height == 0 ? Color.clear : (Color)pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => pixels = c.Select(x => (Color32)x).ToArray();
        /// <summary>
        /// An array of the wrong length is silently ignored and the old pixels stay. Unity reports
        /// an error instead.
        /// </summary>
        public void SetPixels32(Color32[] c) { if (c.Length == pixels.Length) pixels = (Color32[])c.Clone(); }
        public void SetPixels32(Color32[] c, int mip) { if (mip == 0) SetPixels32(c); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// The data is dropped, where Unity writes it into the texture, so GetPixels32 here still
        /// returns the earlier pixels.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mip, int offset = 0) where T : struct { }
        public void LoadRawTextureData(byte[] data) { }
        public void LoadRawTextureData(IntPtr data, int size) { }
        /// <summary>
        /// Always zeros, sized at four bytes per pixel whatever the format. Unity returns the
        /// texture's actual contents.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct => new Unity.Collections.NativeArray<T>(Math.Max(1, width * height * 4), Unity.Collections.Allocator.None);
        public byte[] GetRawTextureData() => new byte[width * height * 4];
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Nothing is read. Unity copies pixels from the active render target into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y) { }
        public void ReadPixels(Rect source, int x, int y, bool recalculateMipMaps) { }
        // Reads the size from a PNG or JPEG header; the picture itself stays blank.
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// markNonReadable is ignored here, where Unity makes the texture unreadable after loading.
        /// A width or height above 16384 is refused.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            int w = 0, h = 0;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G') { w = Big(data, 16); h = Big(data, 20); }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    var marker = data[i + 1]; var len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3) { h = (data[i + 5] << 8) | data[i + 6]; w = (data[i + 7] << 8) | data[i + 8]; break; }
                    i += 2 + len;
                }
            }
            else return false;
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
            Reinitialize(w, h);
            return true;
        }
        static int Big(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
        /// <summary>
        /// The file is always 8-bit RGBA with uncompressed deflate blocks, whatever the texture
        /// format. It comes out larger than Unity's compressed output.
        /// </summary>
        public byte[] EncodeToPNG() => Png.Encode(width, height, pixels);
    }

    static class Png
    {
        // A plain, valid PNG (stored zlib blocks) of the texture's pixels, rows bottom-up as the engine keeps them.
        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--) { raw.WriteByte(0); for (int x = 0; x < w; x++) { var c = px[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); } }
            var data = raw.ToArray();
            var z = new System.IO.MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x01);
            for (int i = 0; i < data.Length || i == 0; i += 65535)
            {
                var n = Math.Min(65535, data.Length - i); z.WriteByte((byte)(i + n >= data.Length ? 1 : 0));
                z.WriteByte((byte)n); z.WriteByte((byte)(n >> 8)); z.WriteByte((byte)~n); z.WriteByte((byte)(~n >> 8)); z.Write(data, i, n);
                if (n == 0) break;
            }
            uint a = 1, b = 0; foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            var adler = (b << 16) | a; z.WriteByte((byte)(adler >> 24)); z.WriteByte((byte)(adler >> 16)); z.WriteByte((byte)(adler >> 8)); z.WriteByte((byte)adler);
            var o = new System.IO.MemoryStream(); o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13]; Put(ihdr, 0, (uint)w); Put(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        static void Put(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var head = new byte[8]; Put(head, 0, (uint)data.Length); for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var x in head.Skip(4).Concat(data)) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var c = new byte[4]; Put(c, 0, ~crc); s.Write(c, 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) : this(width, height, depth, format) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth, RenderTextureFormat.Default) { graphicsFormat = format; }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.colorFormat) { descriptor = d; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; set; }
        public int volumeDepth { get; set; } = 1;
        public RenderTextureDescriptor descriptor { get; set; }
        public bool IsCreated() => created;
        bool created;
        public bool Create() => created = true;
        public void Release() => created = false;
        public void GenerateMips() { }
        /// <summary>
        /// Each call makes a new texture, where Unity pools temporaries and may hand back one
        /// released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat f = RenderTextureFormat.Default, RenderTextureReadWrite rw = RenderTextureReadWrite.Default, int aa = 1) => new RenderTexture(w, h, depth, f);
        public static RenderTexture GetTemporary(RenderTextureDescriptor d) => new RenderTexture(d);
        public static void ReleaseTemporary(RenderTexture t) { t?.Release(); }
    }
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int w, int h) : this(w, h, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int w, int h, RenderTextureFormat f, int depth) : this() { width = w; height = h; colorFormat = f; depthBufferBits = depth; msaaSamples = 1; volumeDepth = 1; }
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;
        /// <summary>
        /// The box is always centred on the origin and ignores pivot. Unity's sprite bounds move
        /// with the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu = 100) => new Sprite { texture = t, rect = r, pivot = pivot, pixelsPerUnit = ppu, name = t?.name ?? "" };
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public int vertexCount => verts.Length;
        /// <summary>
        /// Unity recalculates bounds when triangles are assigned, but this setter leaves bounds as
        /// they were. Only the vertices setter above recalculates them here.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = value ?? new int[0]; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public void Clear() { Clear(true); }
        /// <summary>
        /// Tangents, uv2 and colors32 survive, and keepVertexLayout is ignored. Unity's Clear
        /// empties all vertex data.
        /// </summary>
        public void Clear(bool keepVertexLayout) { verts = new Vector3[0]; tris = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        /// <summary>
        /// Only channels 0 and 1 are kept, and the Vector3 and Vector4 overloads below keep only
        /// channel 0, dropping z and w. Unity stores up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else if (channel == 1) uv2 = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; else if (channel == 1) uv2 = v; }
        public void SetUVs(int channel, List<Vector4> v) { if (channel == 0) uv = v.Select(x => (Vector2)x).ToArray(); }
        public void SetUVs(int channel, List<Vector3> v) { if (channel == 0) uv = v.Select(x => (Vector2)x).ToArray(); }
        /// <summary>
        /// The submesh index and calcBounds are ignored here, so all submeshes share one index
        /// list. Indices are not checked against vertexCount as Unity checks them.
        /// </summary>
        public void SetTriangles(int[] t, int sub) => tris = t;
        public void SetTriangles(List<int> t, int sub) => tris = t.ToArray();
        public void SetTriangles(int[] t, int sub, bool calcBounds) => tris = t;
        public void SetTriangles(List<int> t, int sub, bool calcBounds) => tris = t.ToArray();
        public void SetIndices(int[] i, MeshTopology top, int sub) => tris = i;
        public void SetIndices(List<int> i, MeshTopology top, int sub) => tris = i.ToArray();
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff { get; set; }
        public Material material
        {
            get { if (mats.Length == 0) return null; if (!instanced) { mats = mats.Select(m => m != null ? new Material(m) : null).ToArray(); instanced = true; } return mats[0]; }
            set { mats = new[] { value }; instanced = true; }
        }
        bool instanced;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }
        /// <summary>
        /// Returns the same array as sharedMaterials with no instancing, where Unity's materials
        /// getter hands back per-renderer copies.
        /// </summary>
        public Material[] materials { get => mats; set => mats = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => mats; set => mats = value ?? new Material[0]; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void SetPropertyBlock(MaterialPropertyBlock b) { block.CopyFrom(b ?? new MaterialPropertyBlock()); }
        /// <summary>
        /// The material index is ignored, so a per-material block replaces the single renderer-wide
        /// block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b, int i) => SetPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock b, int i) => b.CopyFrom(block);
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Physics.ToWorld(transform, local);
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        Mesh m;
        public Mesh sharedMesh { get => m; set => m = value; }
        public Mesh mesh { get => m ?? (m = new Mesh()); set => m = value; }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public class Camera : Behaviour
    {
        public CameraType cameraType { get; set; } = CameraType.Game;
        internal static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }
        /// <summary>
        /// Falls back to any active, enabled camera when none is tagged MainCamera, where Unity
        /// returns null in that case.
        /// </summary>
        public static Camera main => all.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) ?? all.FirstOrDefault(c => c && c.isActiveAndEnabled);
        /// <summary>
        /// Always main here. Unity gives the camera now rendering, or null outside rendering.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect => new Rect(rect.x * pixelWidthFull, rect.y * pixelHeightFull, rect.width * pixelWidthFull, rect.height * pixelHeightFull);
        int pixelWidthFull => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeightFull => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => customAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1); set => customAspect = value; }
        float? customAspect;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        Matrix4x4? customProjection;
        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => customProjection = value;
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var e = worldToCameraMatrix.MultiplyPoint(p);
            var v = projectionMatrix * new Vector4(e.x, e.y, e.z, 1);
            var w = v.w == 0 ? 1e-6f : v.w;
            return new Vector3((v.x / w + 1) / 2, (v.y / w + 1) / 2, -e.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, -1)); var far = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, 1));
            var dir = (far - near).normalized; var origin = transform.position;
            var along = Vector3.Dot(dir, transform.forward); return orthographic ? near + transform.forward * (v.z - nearClipPlane) : origin + dir * (along != 0 ? v.z / along : v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, -1)); var far = inv.MultiplyPoint(new Vector3(v.x * 2 - 1, v.y * 2 - 1, 1));
            return new Ray(near, far - near);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public Ray ScreenPointToRay(Vector2 p) => ScreenPointToRay((Vector3)p);
        public void Render() { }
        /// <summary>
        /// Only these settings are copied. Unity's CopyFrom also copies the camera's other
        /// settings, such as culling mask, depth and target texture.
        /// </summary>
        public void CopyFrom(Camera o) { fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; orthographic = o.orthographic; orthographicSize = o.orthographicSize; clearFlags = o.clearFlags; backgroundColor = o.backgroundColor; }
    }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blits do nothing here, so the destination keeps its contents. Unity draws the source
        /// into it.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dest) { }
        public static void Blit(Texture src, RenderTexture dest, Material m) { }
        public static void Blit(Texture src, RenderTexture dest, Material m, int pass) { }
        public static void Blit(Texture src, Material m) { }
        public static void ExecuteCommandBuffer(CommandBuffer b) { }
        public static void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int layer) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera c, Plane[] into) => Array.Copy(CalculateFrustumPlanes(c), into, Math.Min(6, into.Length));
        public static Plane[] CalculateFrustumPlanes(Camera c) => CalculateFrustumPlanes(c.projectionMatrix * c.worldToCameraMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            Plane P(Vector4 r) { var n = new Vector3(r.x, r.y, r.z); var l = n.magnitude; return new Plane(n / l, r.w / l); }
            Vector4 R(int i) => m.GetRow(i);
            return new[] { P(R(3) + R(0)), P(R(3) - R(0)), P(R(3) + R(1)), P(R(3) - R(1)), P(R(3) + R(2)), P(R(3) - R(2)) };
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var p in planes)
            {
                var c = b.center; var e = b.extents;
                var r = e.x * Math.Abs(p.normal.x) + e.y * Math.Abs(p.normal.y) + e.z * Math.Abs(p.normal.z);
                if (p.GetDistanceToPoint(c) < -r) return false;
            }
            return true;
        }
    }

    // Physics: colliders are their bounds; rays hit them in distance order.
    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => default;
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Physics.HitLocal(this, ray, out var d) || d > maxDistance) return false;
            // normal and textureCoord stay default here. Unity fills in the surface normal.
            hit = new RaycastHit { collider = this, distance = d, point = ray.GetPoint(d) }; return true;
        }
        internal virtual Bounds LocalBounds => default;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        public override Bounds bounds => Physics.ToWorld(transform, LocalBounds);
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
        public override Bounds bounds => Physics.ToWorld(transform, LocalBounds);
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector2 textureCoord { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// An unknown name maps to a layer from 8 to 31 by string hash rather than to -1 as in
        /// Unity. On .NET Core that hash can change between runs.
        /// </summary>
        public static int NameToLayer(string n) => n == "Default" ? 0 : n == "UI" ? 5 : n == "Ignore Raycast" ? 2 : Math.Abs(n.GetHashCode() % 24) + 8;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers { get; set; } = true;
        public static void SyncTransforms() { }
        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            var m = t.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            var mn = local.min; var mx = local.max;
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
        // The ray is tested against the collider's box in its own space, so turned boxes hit as they stand.
        internal static bool HitLocal(Collider c, Ray ray, out float distance)
        {
            distance = 0;
            if (!c.enabled || !c.gameObject.activeInHierarchy) return false;
            var inv = c.transform.worldToLocalMatrix;
            var o = inv.MultiplyPoint3x4(ray.origin); var d = inv.MultiplyVector(ray.direction);
            var len = d.magnitude; if (len < 1e-9f) return false;
            var box = c.LocalBounds;
            if (box.size == Vector3.zero) return false;
            if (!box.IntersectRay(new Ray(o, d), out var local)) return false;
            distance = (c.transform.localToWorldMatrix.MultiplyPoint3x4(o + d / len * local) - ray.origin).magnitude;
            return true;
        }
        static IEnumerable<RaycastHit> Hits(Ray ray, float max, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) continue;
                // normal is the reversed ray direction, not the surface normal Unity reports. Mesh
                // colliders are hit on their mesh bounds rather than on their triangles.
                if (HitLocal(c, ray, out var d) && d <= max) list.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = -ray.direction });
            }
            return list.OrderBy(h => h.distance);
        }
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max) => Raycast(ray, out hit, max, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Hits(ray, max, mask, q).ToList(); hit = all.FirstOrDefault(); return all.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers) => Raycast(new Ray(origin, dir), out hit, max, mask);
        public static bool Raycast(Ray ray, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers) => Raycast(ray, out _, max, mask);
        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, float.PositiveInfinity, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float max) => RaycastAll(ray, max, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Hits(ray, max, mask, q).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] into, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers)
        {
            var all = Hits(ray, max, mask, QueryTriggerInteraction.UseGlobal).ToArray(); var n = Math.Min(all.Length, into.Length); Array.Copy(all, into, n); return n;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, WebGPU = 25 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 6, AfterForwardOpaque = 7, BeforeImageEffects = 18, AfterImageEffects = 15, AfterEverything = 16 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2, CurrentActive = 1 }
    public enum GraphicsFormat { None = 0, R8_SRGB = 1, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52, B8G8R8A8_SRGB = 59, B8G8R8A8_UNorm = 55 }
    public struct ShaderTagId { public string name { get; } public ShaderTagId(string n) { name = n; } }
    public struct LocalKeyword { public string name { get; } public LocalKeyword(Shader s, string n) { name = n; } }

    public struct RenderTargetIdentifier
    {
        internal object target;
        public RenderTargetIdentifier(BuiltinRenderTextureType t) { target = t; }
        public RenderTargetIdentifier(Texture t) { target = t; }
        public RenderTargetIdentifier(int id) { target = id; }
        public RenderTargetIdentifier(string name) { target = Shader.PropertyToID(name); }
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
    }

    /// <summary>Records nothing; drawing has no target here.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mip) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
        public void ClearRenderTarget(bool depth, bool color, Color bg) { }
        public void ClearRenderTarget(bool depth, bool color, Color bg, float d) { }
        public void DrawMesh(Mesh m, Matrix4x4 t, Material mat) { }
        public void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int sub) { }
        public void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int sub, int pass) { }
        public void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int sub, int pass, MaterialPropertyBlock p) { }
        public void DrawProcedural(Matrix4x4 t, Material m, int pass, MeshTopology top, int count) { }
        public void DrawProcedural(Matrix4x4 t, Material m, int pass, MeshTopology top, int count, int instances) { }
        public void DrawProcedural(Matrix4x4 t, Material m, int pass, MeshTopology top, int count, int instances, MaterialPropertyBlock p) { }
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d) { }
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d, Material m) { }
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d, Material m, int pass) { }
        public void Blit(Texture s, RenderTargetIdentifier d) { }
        public void Blit(Texture s, RenderTargetIdentifier d, Material m) { }
        public void Blit(Texture s, RenderTargetIdentifier d, Material m, int pass) { }
        public void GenerateMips(RenderTexture rt) { }
        public void GenerateMips(RenderTargetIdentifier rt) { }
        /// <summary>
        /// These set Shader globals at once, not when the buffer is executed as in Unity.
        /// SetGlobalTexture below keeps nothing.
        /// </summary>
        public void SetGlobalFloat(int n, float v) => Shader.SetGlobalFloat(n, v);
        public void SetGlobalFloat(string n, float v) => Shader.SetGlobalFloat(n, v);
        public void SetGlobalVector(int n, Vector4 v) => Shader.SetGlobalVector(n, v);
        public void SetGlobalColor(int n, Color v) => Shader.SetGlobalColor(n, v);
        public void SetGlobalTexture(int n, RenderTargetIdentifier v) { }
        public void SetGlobalMatrix(int n, Matrix4x4 v) => Shader.SetGlobalMatrix(n, v);
        public void GetTemporaryRT(int id, int w, int h, int depth = 0, FilterMode f = FilterMode.Point, RenderTextureFormat fmt = RenderTextureFormat.Default) { }
        public void GetTemporaryRT(int id, RenderTextureDescriptor d) { }
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer b) { }
        public void Submit() { }
    }
    public static class RenderPipelineManager
    {
        /// <summary>
        /// Never raised in this stub. Unity raises it before each camera renders in a scriptable
        /// pipeline.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
    public static class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;
    }
    public static class GraphicsSettings
    {
    }
    public class RenderPipelineAsset : ScriptableObject { }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        public List<VolumeParameter> parameters => GetType().GetFields().Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).Select(f => (VolumeParameter)f.GetValue(this)).ToList();
    }
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.OfType<T>().FirstOrDefault(); return component != null; }
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent { component = components.FirstOrDefault(c => type.IsInstanceOfType(c)) as T; return component != null; }
        public T Add<T>(bool overrides = false) where T : VolumeComponent { var c = CreateInstance<T>(); components.Add(c); return c; }
        public bool Has<T>() where T : VolumeComponent => components.OfType<T>().Any();
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }
    public class Volume : MonoBehaviour
    {
        VolumeProfile own;
        public bool isGlobal = true;
        public float priority;
        public float weight = 1;
        public VolumeProfile sharedProfile;
        public VolumeProfile profile
        {
            get => own ?? (own = sharedProfile != null ? CloneOf(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>());
            set => own = value;
        }
        static VolumeProfile CloneOf(VolumeProfile p) { var c = ScriptableObject.CreateInstance<VolumeProfile>(); c.components = p.components.Select(x => (VolumeComponent)Instantiate(x)).ToList(); return c; }
    }
    public abstract class VolumeParameter { public bool overrideState; public virtual void Override(object v) { overrideState = true; } }
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T v) { overrideState = true; value = v; }
        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v, bool o = false) : base(v, o) { } }
    public class ClampedFloatParameter : FloatParameter { public float min, max; public ClampedFloatParameter(float v, float min, float max, bool o = false) : base(v, o) { this.min = min; this.max = max; } public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); } }
    /// <summary>
    /// The minimum is neither stored nor enforced, where Unity's MinFloatParameter clamps values
    /// below it.
    /// </summary>
    public class MinFloatParameter : FloatParameter { public MinFloatParameter(float v, float min, bool o = false) : base(v, o) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v, bool o = false) : base(v, o) { } public ColorParameter(Color v, bool hdr, bool showAlpha, bool showEyeDropper, bool o = false) : base(v, o) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v, bool o = false) : base(v, o) { } }

    /// <summary>Shader variants and the graphics states recorded for each; warm-up has nothing to compile.</summary>
    public class GraphicsStateCollection : Object
    {
        public struct ShaderVariant { public Shader shader; public PassIdentifier passId; public LocalKeyword[] keywords; }
        public struct GraphicsState { }
        readonly List<(ShaderVariant variant, List<GraphicsState> states)> entries = new List<(ShaderVariant, List<GraphicsState>)>();
        public GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public RuntimePlatform runtimePlatform { get; set; } = Application.platform;
        public int variantCount => entries.Count;
        public int totalGraphicsStateCount => entries.Sum(e => e.states.Count);
        public bool isTracing { get; private set; }
        public bool isWarmedUp => true;
        public int completedWarmupCount => totalGraphicsStateCount;
        public Unity.Jobs.JobHandle WarmUpProgressively(int count, Unity.Jobs.JobHandle dependency = default) => default;
        static bool Same(ShaderVariant v, Shader s, PassIdentifier p, LocalKeyword[] k) =>
            v.shader == s && v.passId.SubshaderIndex == p.SubshaderIndex && v.passId.PassIndex == p.PassIndex &&
            (v.keywords ?? new LocalKeyword[0]).Select(x => x.name).SequenceEqual((k ?? new LocalKeyword[0]).Select(x => x.name));
        List<GraphicsState> Entry(Shader s, PassIdentifier p, LocalKeyword[] k, bool make)
        {
            foreach (var e in entries) if (Same(e.variant, s, p, k)) return e.states;
            if (!make) return null;
            var list = new List<GraphicsState>();
            entries.Add((new ShaderVariant { shader = s, passId = p, keywords = k }, list));
            return list;
        }
        public void GetVariants(List<ShaderVariant> into) { into.Clear(); into.AddRange(entries.Select(e => e.variant)); }
        public bool AddVariant(Shader s, PassIdentifier p, LocalKeyword[] k) { var had = Entry(s, p, k, false) != null; Entry(s, p, k, true); return !had; }
        public bool AddGraphicsStateForVariant(Shader s, PassIdentifier p, LocalKeyword[] k, GraphicsState state) { Entry(s, p, k, true).Add(state); return true; }
        public void GetGraphicsStatesForVariant(ShaderVariant v, List<GraphicsState> into) => GetGraphicsStatesForVariant(v.shader, v.passId, v.keywords, into);
        public void GetGraphicsStatesForVariant(Shader s, PassIdentifier p, LocalKeyword[] k, List<GraphicsState> into) { into.Clear(); var l = Entry(s, p, k, false); if (l != null) into.AddRange(l); }
    }
    public struct PassIdentifier { public uint SubshaderIndex { get; } public uint PassIndex { get; } public PassIdentifier(uint s, uint p) { SubshaderIndex = s; PassIndex = p; } }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode v, bool o = false) : base(v, o) { } }
    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { public DepthOfFieldModeParameter(DepthOfFieldMode v, bool o = false) : base(v, o) { } }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0, -100, 100);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0, -100, 100);
    }
    public sealed class Tonemapping : VolumeComponent { public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None); }
    public sealed class WhiteBalance : VolumeComponent { public ClampedFloatParameter temperature = new ClampedFloatParameter(0, -100, 100); public ClampedFloatParameter tint = new ClampedFloatParameter(0, -100, 100); }
    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10, 0); public MinFloatParameter gaussianEnd = new MinFloatParameter(30, 0);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1, 0.5f, 1.5f); public BoolParameter highQualitySampling = new BoolParameter(false);
        public MinFloatParameter focusDistance = new MinFloatParameter(10, 0.1f); public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1, 32); public ClampedFloatParameter focalLength = new ClampedFloatParameter(50, 1, 300);
    }
    public static class ColorUtils
    {
        /// <summary>
        /// A simplified linear shift, not Unity's conversion through CIE chromaticity into LMS
        /// space, so results differ except at zero. Temperature 0 and tint 0 give (1, 1, 1) here.
        /// </summary>
        public static Vector3 ColorBalanceToLMSCoeffs(float temperature, float tint)
        {
            var t1 = temperature / 65f; var t2 = tint / 65f;
            var x = 0.31271f - t1 * (t1 < 0 ? 0.1f : 0.05f); var y = 0.33f + t2 * 0.05f;
            return new Vector3(1 + (0.31271f - x), 1, 1 + (y - 0.33f));
        }
    }
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c) => c.GetComponent<UniversalAdditionalCameraData>() ?? c.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
