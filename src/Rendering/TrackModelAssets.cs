/*
 * Loads orbital track meshes, materials, textures and shaders from an asset bundle embedded in the
 * assembly, and caches them. Initialize reads a JSON manifest of nine meshes and turns each into a
 * TrackModelTemplate that holds copied geometry plus longitudinal data per triangle and per
 * vertex; it then destroys the source meshes. Other assets are loaded by name on first request and
 * kept in a shared cache. Dispose clears both caches and unloads the bundle together with
 * everything loaded from it.
 */
namespace ProjectOrbitalRing.Rendering;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Holds the geometry of one track segment at one detail level, with z treated as the longitudinal
/// axis.
/// </summary>
internal sealed class TrackModelTemplate
{
    internal readonly Vector3[] Vertices;
    internal readonly Vector3[] Normals;
    internal readonly Vector2[] Coordinates;
    internal readonly int[][] Indices;
    internal readonly Vector2[][] TriangleLongitudinalBounds;
    internal readonly int[] VertexSections;
    internal readonly int SectionCount;
    internal readonly float ReferenceArcLength;
    internal readonly float ReferenceCoordinateSpan;
    internal readonly Vector2 LongitudinalBounds;
    internal readonly float CrossSectionRadius;

    /// <summary>
    /// The mesh arrays are copied out here, which lets Initialize destroy the mesh afterwards.
    /// </summary>
    internal TrackModelTemplate(Mesh mesh, float arcLength, float longitudeSpan)
    {
        Vertices = mesh.vertices;
        Normals = mesh.normals;
        Coordinates = mesh.uv;
        Indices = new int[mesh.subMeshCount][];
        TriangleLongitudinalBounds = new Vector2[Indices.Length][];
        for (int s = 0; s < Indices.Length; s++)
        {
            var indices = mesh.GetTriangles(s);
            Indices[s] = indices;
            // Each triangle stores its min and max z; for example, corners at z 1, 4 and 2 give
            // (1, 4).
            var bounds = new Vector2[indices.Length / 3];
            for (int i = 0; i < bounds.Length; i++)
            {
                int offset = i * 3;
                float a = Vertices[indices[offset]].z;
                float b = Vertices[indices[offset + 1]].z;
                float c = Vertices[indices[offset + 2]].z;
                bounds[i] = new Vector2(Mathf.Min(a, Mathf.Min(b, c)), Mathf.Max(a, Mathf.Max(b, c)));
            }
            TriangleLongitudinalBounds[s] = bounds;
        }
        // Each distinct exact z value becomes a section, numbered in order of first appearance.
        // For example, z values 0, 1.5, 0 and 3 give sections 0, 1, 0 and 2, with SectionCount 3.
        // Float equality is exact, so near-equal z values form separate sections.
        VertexSections = new int[Vertices.Length];
        var sections = new Dictionary<float, int>();
        for (int i = 0; i < Vertices.Length; i++)
        {
            float z = Vertices[i].z;
            if (!sections.TryGetValue(z, out int section))
            {
                section = sections.Count;
                sections.Add(z, section);
            }
            VertexSections[i] = section;
        }
        SectionCount = sections.Count;
        var meshBounds = mesh.bounds;
        LongitudinalBounds = new Vector2(meshBounds.min.z, meshBounds.max.z);
        // Derives the cross-section radius from the larger absolute x and y extents. For example,
        // x in [-3, 2] and y in [-1, 4] gives (3, 4), whose length is 5.
        CrossSectionRadius = new Vector2(Mathf.Max(Mathf.Abs(meshBounds.min.x), Mathf.Abs(meshBounds.max.x)),
            Mathf.Max(Mathf.Abs(meshBounds.min.y), Mathf.Abs(meshBounds.max.y))).magnitude;
        ReferenceArcLength = arcLength;
        // Converts the radian span to texture coordinates as a fraction of a full turn; a span of
        // π/2 gives a quarter of CoordinatePeriod.
        ReferenceCoordinateSpan = longitudeSpan / (Mathf.PI * 2f) * OrbitalTextureLayout.CoordinatePeriod;
    }
}

internal static class TrackModelAssets
{
    private const string ResourceName = "ProjectOrbitalRing.assets.models.orbital-track-models";
    private static readonly Dictionary<string, UnityEngine.Object> sharedAssets = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
    private static readonly Dictionary<int, TrackModelTemplate> models = new Dictionary<int, TrackModelTemplate>();
    private static AssetBundle bundle;

    /// <summary>
    /// Loads an asset by name on first use and caches it by name; a missing asset throws instead of
    /// returning null.
    /// </summary>
    private static T SharedAsset<T>(string name) where T : UnityEngine.Object
    {
        if (!sharedAssets.TryGetValue(name, out var asset))
        {
            asset = OpenBundle().LoadAsset<T>(name);
            if (asset == null)
                throw new InvalidDataException("The orbital resource is unavailable: " + name);
            sharedAssets.Add(name, asset);
        }
        return (T)asset;
    }

    /// <summary>
    /// Returns a new clone of the bundle material, so callers own it and may destroy it. Masters
    /// using Standard are rebound to the Standard shader found at runtime, and a missing or
    /// unsupported shader throws.
    /// </summary>
    internal static Material CreateMaterial(string name)
    {
        var master = SharedAsset<Material>(name);
        var shader = master.shader.name == "Standard" ? Shader.Find("Standard") : master.shader;
        if (shader == null || !shader.isSupported)
            throw new InvalidDataException("The orbital material shader is unavailable: " + name);
        return new Material(master) { shader = shader };
    }

    internal static Mesh Decoration(string name) => SharedAsset<Mesh>(name);

    internal static Cubemap SteelEnvironment => SharedAsset<Cubemap>("orbital-steel-environment");

    internal static Shader AirDirectionShader
    {
        get
        {
            var shader = SharedAsset<Shader>("air-rail-direction-shader");
            if (!shader.isSupported)
                throw new InvalidDataException("The air-rail direction shader is unavailable.");
            return shader;
        }
    }

    /// <summary>
    /// Initializes lazily, then looks up the key itemId * 3 + detailLevel, so detailLevel is
    /// expected in 0 to 2. For example, item 10 at level 2 is key 32, and an unknown key throws
    /// KeyNotFoundException.
    /// </summary>
    internal static TrackModelTemplate Get(int itemId, int detailLevel)
    {
        if (models.Count == 0) Initialize();
        return models[itemId * 3 + detailLevel];
    }

    internal static Texture2D GetTexture(string name)
    {
        var texture = SharedAsset<Texture2D>(name);
        // Only the working indicator texture is checked, and it must be RGBAHalf.
        if (name == "orbital-final-6516-acceleratorliner-workingindicators"
            && texture.format != TextureFormat.RGBAHalf)
        {
            throw new InvalidDataException("Accelerator working indicators require an HDR texture.");
        }
        return texture;
    }

    internal static void Initialize()
    {
        if (models.Count > 0) return;
        var loaded = OpenBundle();
        var sourceMeshes = new List<Mesh>();
        TextAsset manifestAsset = null;
        try
        {
            manifestAsset = loaded.LoadAsset<TextAsset>("segments");
            var manifest = manifestAsset == null ? null
                : JsonConvert.DeserializeObject<Manifest>(manifestAsset.text);
            if (manifest?.Segments == null || manifest.Segments.Length != 9)
                throw new InvalidDataException("The orbital track model manifest requires nine detail meshes.");
            foreach (var item in manifest.Segments)
            {
                string resourceName = "track-" + item.ItemId + "-lod" + item.Lod;
                var source = loaded.LoadAsset<Mesh>(resourceName);
                // Each mesh is recorded before validation, so the finally block destroys it even
                // when its entry is rejected.
                if (source != null) sourceMeshes.Add(source);
                if (source == null || item.ReferenceArcLength <= 0.0f
                    || item.ReferenceLongitudeSpanRadians <= 0.0f)
                    throw new InvalidDataException("Invalid orbital model resource: " + resourceName);
                var template = new TrackModelTemplate(source, item.ReferenceArcLength,
                    item.ReferenceLongitudeSpanRadians);
                models.Add(item.ItemId * 3 + item.Lod, template);
            }
        }
        catch
        {
            // Any failure, including a duplicate key from Add, empties models, so the next call
            // starts over instead of seeing a partial set.
            models.Clear();
            throw;
        }
        finally
        {
            // Templates hold copies of the mesh data, so the source meshes and manifest text are
            // destroyed whether loading succeeded or not.
            foreach (var source in sourceMeshes) UnityEngine.Object.Destroy(source);
            UnityEngine.Object.Destroy(manifestAsset);
        }
    }

    /// <summary>
    /// Reads the embedded resource fully into memory, loads the bundle from those bytes once, and
    /// reuses it afterward.
    /// </summary>
    private static AssetBundle OpenBundle()
    {
        if (bundle != null) return bundle;
        byte[] bundleBytes;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
        {
            if (stream == null) throw new InvalidDataException("The orbital track model resource is absent.");
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                bundleBytes = buffer.ToArray();
            }
        }
        bundle = AssetBundle.LoadFromMemory(bundleBytes);
        if (bundle == null)
            throw new InvalidDataException("The orbital track model bundle could not be loaded.");
        return bundle;
    }

    internal static void Dispose()
    {
        models.Clear();
        sharedAssets.Clear();
        if (bundle != null)
        {
            // Unload(true) also destroys objects loaded from the bundle, including the cached
            // textures handed out by GetTexture and the master materials.
            bundle.Unload(true);
            bundle = null;
        }
    }

    /// <summary>
    /// JSON shape of the manifest; Newtonsoft maps the properties by name, ignoring case by
    /// default.
    /// </summary>
    private sealed class Manifest
    {
        public Segment[] Segments { get; set; }
    }

    private sealed class Segment
    {
        public int ItemId { get; set; }
        public int Lod { get; set; }
        public float ReferenceArcLength { get; set; }
        public float ReferenceLongitudeSpanRadians { get; set; }
    }
}
