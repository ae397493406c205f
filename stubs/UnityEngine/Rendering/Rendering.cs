// Stand-in for the Unity engine (module Rendering): materials, shaders, textures, meshes and renderers hold the values set; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class PropertyBag
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal T Get<T>(int id, T fallback = default) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        internal void Set(int id, object v) => m_Values[id] = v;
    }

    public class Material : Object
    {
        internal PropertyBag m_Props = new PropertyBag();
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex"), s_Color = Shader.PropertyToID("_Color");
        public Material(Shader shader) { this.shader = shader; m_Name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; m_Name = source.m_Name; CopyPropertiesFromMaterial(source); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_MainTex); set => SetTextureOffset(s_MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(s_MainTex); set => SetTextureScale(s_MainTex, value); }
        public bool HasProperty(string name) => m_Props.m_Values.ContainsKey(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Props.Get(nameID, Color.white);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) { Vector4 st = ST(nameID); m_Props.Set(STId(nameID), new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { Vector4 st = ST(nameID); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { Vector4 st = ST(nameID); m_Props.Set(STId(nameID), new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { Vector4 st = ST(nameID); return new Vector2(st.x, st.y); }
        static int STId(int nameID) => Shader.PropertyToID(Shader.IDToName(nameID) + "_ST");
        Vector4 ST(int nameID) => m_Props.Get(STId(nameID), new Vector4(1f, 1f, 0f, 0f));
        internal void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.m_Props.m_Values) m_Props.Set(kv.Key, kv.Value); }
        internal override void EngineCloned(Object source) { m_Props = new PropertyBag(); CopyPropertiesFromMaterial((Material)source); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyBag m_Props = new PropertyBag();
        public void Clear() => m_Props.m_Values.Clear();
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public Vector4 GetVector(int nameID) => m_Props.Get<Vector4>(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name ?? "", out int id)) { id = s_Names.Count; s_Ids[name ?? ""] = id; s_Names.Add(name ?? ""); }
            return id;
        }
        internal static string IDToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "";
        public static Shader Find(string name)
        {
            // Any name yields a shader, made on first request and reused afterwards, while Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!s_Shaders.TryGetValue(name, out Shader s) || s == null) s_Shaders[name] = s = new Shader { m_Name = name };
            return s;
        }
        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        internal byte[] m_Encoded;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored, so no mip levels exist, unlike Unity, where it decides whether the
        /// texture has them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_Width = width; m_Height = height; format = textureFormat; m_Pixels = new Color[Math.Max(0, width * height)]; }
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c; return t; }
        static Texture2D s_Black;
        public static Texture2D blackTexture => s_Black != null ? s_Black : s_Black = Filled(new Color(0, 0, 0, 0));
        /// <summary>
        /// Coordinates are always clamped to the edge pixels here, whatever wrapMode says; Unity
        /// repeats or clamps them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? default : m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        /// <summary>
        /// Does nothing, while Unity uploads the changed pixels to the GPU; here the pixel array is
        /// the only copy.
        /// </summary>
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // No rendered pixels are read: every pixel in the rectangle gets the active render
            // texture's clear color, or black when none is active, while Unity copies what was
            // rendered.
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, rt == null ? Color.black : rt.m_Clear);
        }
        public bool LoadImage(byte[] data)
        {
            // Only the width and height are read from a PNG or JPEG header; the pixels are not
            // decoded and are left at default colors, and the texture format stays as it was,
            // while Unity decodes the image.
            if (data == null || data.Length < 24) return false;
            m_Encoded = data;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                m_Width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                m_Height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 8 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3) { m_Height = (data[i + 5] << 8) | data[i + 6]; m_Width = (data[i + 7] << 8) | data[i + 8]; break; }
                    i += 2 + len;
                }
            }
            else return false;
            m_Pixels = new Color[m_Width * m_Height];
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Color m_Clear = Color.black;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; this.depth = depth; }
        public int depth { get; set; }
        /// <summary>
        /// Every call makes a new texture and ignores the format, while Unity hands out pooled
        /// textures that match the request.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public sealed class Mesh : Object
    {
        readonly Dictionary<int, int[]> m_Sub = new Dictionary<int, int[]>();
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public int[] triangles { get => GetTriangles(0); set { m_Sub.Clear(); m_Sub[0] = value; } }
        public int[] GetTriangles(int submesh) => m_Sub.TryGetValue(submesh, out int[] t) ? t : new int[0];
        public void SetTriangles(int[] triangles, int submesh) => m_Sub[submesh] = triangles;
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; m_Sub.Clear(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { if (sharedMesh != null && !m_Owned) { sharedMesh = Instantiate(sharedMesh); m_Owned = true; } else if (sharedMesh == null) { sharedMesh = new Mesh(); m_Owned = true; } return sharedMesh; } set { sharedMesh = value; m_Owned = true; } }
        bool m_Owned;
    }

    public class Renderer : Component
    {
        Material[] m_Shared = new Material[0];
        bool m_Owned;
        readonly Dictionary<int, PropertyBag> m_Blocks = new Dictionary<int, PropertyBag>();
        public bool enabled { get; set; } = true;
        internal override bool EngineEnabled => enabled;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public Material sharedMaterial { get => m_Shared.Length > 0 ? m_Shared[0] : null; set { m_Shared = new[] { value }; m_Owned = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Shared.Clone(); set { m_Shared = (Material[])value.Clone(); m_Owned = false; } }
        public Material material { get { Own(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Own(); return sharedMaterials; } set => sharedMaterials = value; }
        void Own()
        {
            if (m_Owned) return;
            m_Owned = true;
            if (m_Shared.Length == 0) m_Shared = new[] { new Material(Shader.Find("Standard")) };
            for (int i = 0; i < m_Shared.Length; i++) if (m_Shared[i] != null) { m_Shared[i] = new Material(m_Shared[i]); m_Shared[i].m_Name += " (Instance)"; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { properties.Clear(); if (m_Blocks.TryGetValue(materialIndex, out PropertyBag b)) foreach (var kv in b.m_Values) properties.m_Props.Set(kv.Key, kv.Value); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { var b = m_Blocks[materialIndex] = new PropertyBag(); if (properties != null) foreach (var kv in properties.m_Props.m_Values) b.Set(kv.Key, kv.Value); }
        internal override void EngineCloned(Object source) { m_Shared = (Material[])m_Shared.Clone(); }
    }
    public class MeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Light : Behaviour
    {
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static bool softParticles { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public struct SortingLayer
    {
        static readonly List<string> s_Layers = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added here as a new layer, while Unity never creates sorting layers
        /// at runtime.
        /// </summary>
        public static int NameToID(string name) { int i = s_Layers.IndexOf(name ?? ""); if (i < 0) { s_Layers.Add(name); i = s_Layers.Count - 1; } return i; }
        public static string IDToName(int id) => id >= 0 && id < s_Layers.Count ? s_Layers[id] : "<unknown layer>";
        public static int GetLayerValueFromName(string name) => NameToID(name);
    }

    public sealed class TextMesh : Component
    {
        public Color color { get; set; } = Color.white;
    }
}
