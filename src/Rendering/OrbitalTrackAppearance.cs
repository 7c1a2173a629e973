/*
 * Builds and caches the material sets used to draw orbital track models, one set per item id.
 * Fitting, detail and core materials are cloned from bundle materials through TrackModelAssets.
 * Glass-wall tracks instead get a generated transparent glass pair and an additive particle beam
 * in place of the core. Beam and accelerator indicator textures are kept in static properties for
 * other rendering code. Clear destroys every cached material, so the next GetMaterials call
 * rebuilds from scratch.
 */
namespace ProjectOrbitalRing.Rendering;

using System;
using System.Collections.Generic;
using UnityEngine;

internal static class OrbitalTrackAppearance
{
    internal const float StructureLightIntensity = 1.6f;
    private static readonly Dictionary<int, Material[]> materialSets = new Dictionary<int, Material[]>();
    internal static Texture2D StandbyBeamTexture { get; private set; }
    internal static Texture2D WorkingBeamTexture { get; private set; }
    internal static Texture2D AcceleratorStandbyEmission { get; private set; }
    internal static Texture2D AcceleratorWorkingEmission { get; private set; }

    /// <summary>
    /// Returns the cached set when present. Otherwise it fills slots 2 and 4 from bundle materials,
    /// and slot 3 with either a core material or, for glass-wall tracks, the particle beam. Slots 0
    /// and 1 hold glass only for glass-wall tracks and stay null otherwise.
    /// </summary>
    internal static Material[] GetMaterials(TrackDefinition definition)
    {
        if (materialSets.TryGetValue(definition.ItemId, out var materials)) return materials;
        materials = new Material[5];
        string prefix = "track-" + definition.ItemId + "-";
        try
        {
            materials[2] = TrackModelAssets.CreateMaterial(prefix + "Fittings");
            materials[4] = TrackModelAssets.CreateMaterial(prefix + "Detail");
            materials[3] = definition.HasGlassWall ? CreateParticleBeam() : TrackModelAssets.CreateMaterial(prefix + "Core");
            if (definition.HasGlassWall)
            {
                var glass = CreateGlassWall();
                materials[0] = glass;
                // The copy uses queue 2999, one step before the 3000 that slot 0 gets, so it draws
                // before the main glass.
                materials[1] = new Material(glass) { renderQueue = 2999 };
                // These statics hold a single texture pair for all glass-wall tracks and are
                // rewritten whenever such a set is built.
                AcceleratorStandbyEmission = TrackModelAssets.GetTexture("orbital-final-6516-acceleratorliner-indicators");
                AcceleratorWorkingEmission = TrackModelAssets.GetTexture("orbital-final-6516-acceleratorliner-workingindicators");
            }
            materialSets.Add(definition.ItemId, materials);
            return materials;
        }
        catch
        {
            // Partly built materials are destroyed and the exception is rethrown; nothing was
            // cached, so a later call retries.
            DestroyMaterials(materials);
            throw;
        }
    }

    private static Material CreateGlassWall()
    {
        Material material = null;
        try
        {
            var standard = Shader.Find("Standard");
            var tank = TankGlassMaterial();
            // Falls back to the specular Standard shader and then plain Standard; the HasProperty
            // guards below skip settings a fallback lacks.
            var shader = Shader.Find("VF Shaders/Forward/PBR Standard Glass")
                         ?? Shader.Find("Standard (Specular setup)") ?? standard;
            material = new Material(shader) { name = "OrbitalRing.GlassWall" };
            material.color = new Color(0.88f, 0.94f, 0.98f, 0.16f);
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            Transparent(material);
            var specular = new Color(0.07f, 0.08f, 0.09f);
            material.SetColor("_SpecularColor", specular);
            material.SetColor("_SpecColor", specular);
            material.SetFloat("_Glossiness", 0.62f);
            material.SetFloat("_SmoothMultiplier", 0.72f);
            if (material.HasProperty("_RimColor"))
            {
                // Rim colour comes from the tank glass material when one is found, else from a
                // fixed default, with alpha forced to 0.3 either way.
                var rim = tank?.GetColor("_RimColor") ?? new Color(0.604f, 0.846f, 0.859f);
                rim.a = 0.3f;
                material.SetColor("_RimColor", rim);
            }
            if (material.HasProperty("_MetallicMultiplier")) material.SetFloat("_MetallicMultiplier", 0f);
            if (material.HasProperty("_MS_Tex")) material.SetTexture("_MS_Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.02f);
            return material;
        }
        catch
        {
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }

    /// <summary>
    /// Returns the first shared material on the item 2106 prefab, inactive children included, whose
    /// shader name contains the tank shader name. It returns null if the item, prefab or match is
    /// missing, and its caller only reads the rim colour.
    /// </summary>
    private static Material TankGlassMaterial()
    {
        var prefab = LDB.items.Select(2106)?.prefabDesc?.prefab;
        if (prefab == null) return null;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null && material.shader.name.Contains("PBR Standard Tank")) return material;
            }
        }
        return null;
    }

    /// <summary>
    /// Sets up premultiplied-alpha blending: source One, destination OneMinusSrcAlpha and no depth
    /// writes. That part applies only to shaders with _Mode, while the Transparent tag and queue
    /// 3000 are set for every shader.
    /// </summary>
    private static void Transparent(Material material)
    {
        material.SetOverrideTag("RenderType", "Transparent");
        if (material.HasProperty("_Mode"))
        {
            material.SetFloat("_Mode", 3f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        }
        material.renderQueue = 3000;
    }

    /// <summary>
    /// Throws when neither particle shader name resolves or the shader is unsupported. Both beam
    /// textures are loaded and the material starts on the standby one; queue 3005 draws it after
    /// the glass.
    /// </summary>
    private static Material CreateParticleBeam()
    {
        var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
        if (shader == null || !shader.isSupported)
            throw new InvalidOperationException("The additive particle shader is unavailable.");
        var material = new Material(shader) { name = "OrbitalRing.Particle.Beam", renderQueue = 3005 };
        try
        {
            StandbyBeamTexture = TrackModelAssets.GetTexture("orbital-final-6516-particle-beam");
            WorkingBeamTexture = TrackModelAssets.GetTexture("orbital-final-6516-particle-beamworking");
            material.SetTexture("_MainTex", StandbyBeamTexture);
            material.SetColor("_TintColor", Color.white);
            material.DisableKeyword("SOFTPARTICLES_ON");
            return material;
        }
        catch
        {
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }

    private static void DestroyMaterials(Material[] materials)
    {
        foreach (var material in materials) UnityEngine.Object.Destroy(material);
    }

    /// <summary>
    /// Textures are only dereferenced, not destroyed, since they belong to the shared asset cache
    /// in TrackModelAssets.
    /// </summary>
    internal static void Clear()
    {
        foreach (var materials in materialSets.Values) DestroyMaterials(materials);
        materialSets.Clear();
        AcceleratorStandbyEmission = null;
        AcceleratorWorkingEmission = null;
        StandbyBeamTexture = null;
        WorkingBeamTexture = null;
    }
}
