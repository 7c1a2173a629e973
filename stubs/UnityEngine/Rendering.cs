// Stand-in for the engine's rendering types (UnityEngine): meshes keep their data, materials keep
// their properties; nothing is drawn. Only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only the vertices, normals, uv and triangles of each instance are combined, and
    /// mergeSubMeshes is ignored, so the result always has one submesh; Unity with mergeSubMeshes
    /// false keeps one submesh per instance.
    /// </summary>
    public class Mesh : Object
    {
        private readonly List<int[]> subMeshes = new() { Array.Empty<int>() };
        private Vector3[] points = Array.Empty<Vector3>();
        /// <summary>Setting the vertices or the triangles recomputes the bounds, as the engine does.</summary>
        public Vector3[] vertices { get => points; set { points = value; RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>()); subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public int[] triangles { get => subMeshes.SelectMany(t => t).ToArray(); set { subMeshCount = 1; subMeshes[0] = value; RecalculateBounds(); } }
        public int[] GetTriangles(int submesh) => subMeshes[submesh];
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        /// <summary>
        /// The channel argument is ignored and every call writes uv, unlike Unity, which fills the
        /// UV set of the channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t.ToList(), submesh);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        /// <summary>
        /// Both recalculations are empty in this stub and leave normals and tangents as they were,
        /// unlike Unity, which computes them from the triangles.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateNormals() { }
        public void UploadMeshData(bool markNoLongerReadable) => isReadable = !markNoLongerReadable;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
            foreach (var c in combine)
            {
                int offset = v.Count;
                v.AddRange(c.mesh.vertices.Select(p => useMatrices ? c.transform.MultiplyPoint3x4(p) : p));
                n.AddRange(c.mesh.normals.Select(p => useMatrices ? c.transform.MultiplyVector(p) : p));
                u.AddRange(c.mesh.uv);
                t.AddRange(c.mesh.GetTriangles(c.subMeshIndex).Select(i => i + offset));
            }
            vertices = v.ToArray(); normals = n.ToArray(); uv = u.ToArray(); triangles = t.ToArray();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new();
        /// <summary>The engine's shaders are not rebuilt: any name gives a plain shader of that name, with no passes.</summary>
        public static Shader Find(string name) => new() { name = name };
        public bool isSupported { get; set; } = true;
        public string[] passNames { get; set; } = new string[0];
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new();
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { shader = source.shader; properties = new(source.properties); renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => properties.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => properties[id] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => properties[id] = value;
        public Color GetColor(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var v) ? (Color)v : default;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => properties[id] = value;
        public float GetFloat(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => properties[Shader.PropertyToID(name)] = value;
        public void SetInt(int id, int value) => properties[id] = value;
        public int FindPass(string passName) => shader == null ? -1 : Array.IndexOf(shader.passNames, passName);
        /// <summary>
        /// Keywords and override tags are not recorded here, unlike Unity, where they change the
        /// material's shader variant and tags.
        /// </summary>
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> properties = new();
        public void Clear() => properties.Clear();
        public void SetColor(int id, Color value) => properties[id] = value;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => properties[id] = value;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => properties[id] = value;
        public void SetBuffer(int id, ComputeBuffer value) => properties[id] = value;
        public void SetTexture(int id, Texture value) => properties[id] = value;
        public Color GetColor(int id) => properties.TryGetValue(id, out var v) ? (Color)v : default;
        public float GetFloat(int id) => properties.TryGetValue(id, out var v) ? (float)v : 0f;
    }

    public class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        /// <summary>
        /// Data given to the buffer is not kept in this stub, unlike Unity, which copies it to the
        /// GPU buffer.
        /// </summary>
        public void SetData(Array data) { }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) { }
        public void Release() { }
        public void Dispose() { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }

    public class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public TextureFormat format { get; set; } = TextureFormat.RGBA32;

        /// <summary>Reads a PNG's size from its header; the pixels are the renderer's and are not kept.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted, unlike Unity, whose LoadImage also reads JPG data, which
            // this stub rejects with false.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
        public static Texture2D blackTexture { get; } = new() { name = "black" };
        public static Texture2D whiteTexture { get; } = new() { name = "white" };
    }

    public class Cubemap : Texture
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, name = texture.name };
    }

    /// <summary>
    /// The engine's bundle format is not read: a loaded bundle gives a blank placeholder of the art asked
    /// for (an empty mesh, a 1×1 HDR texture, a material on the Standard shader, a plain shader) and no other asset.
    /// </summary>
    public class AssetBundle : Object
    {
        /// <summary>
        /// Any bytes that are not null give a bundle, unlike Unity, which gives null for data it
        /// cannot read as a bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object
        {
            Object asset = typeof(T) == typeof(Mesh) ? new Mesh() : typeof(T) == typeof(Texture2D) ? new Texture2D(1, 1) { format = TextureFormat.RGBAHalf }
                : typeof(T) == typeof(Cubemap) ? new Cubemap() : typeof(T) == typeof(Material) ? new Material(Shader.Find("Standard"))
                : typeof(T) == typeof(Shader) ? Shader.Find(name) : null;
            if (asset != null) asset.name = name;
            return (T)asset;
        }
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class Resources
    {
        /// <summary>
        /// Every path gives null in this stub, unlike Unity, which returns an asset found under a
        /// Resources folder.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    }

    public static class Graphics
    {
        public static int DrawCalls;
        /// <summary>
        /// Nothing is drawn: each call only adds one to DrawCalls.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null) => DrawCalls++;
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true) => DrawCalls++;
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) => DrawCalls++;
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera, LightProbeUsage lightProbeUsage) => DrawCalls++;
    }

    public enum ShadowQuality { Disable, HardOnly, All }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum LightProbeUsage { Off, BlendProbes }
}
