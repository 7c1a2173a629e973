/*
 * Supplies a MaterialPropertyBlock that overrides Unity's reflection probe uniforms, so track
 * steel reflects the bundle's environment cubemap instead of scene probes. SteelLighting builds
 * one shared block lazily through Apply, and Dispose drops it so the next call rebuilds it.
 */
namespace ProjectOrbitalRing.Rendering;

using UnityEngine;
using UnityEngine.Rendering;

internal static class TrackLighting
{
    private static readonly int reflectionCube0 = Shader.PropertyToID("unity_SpecCube0");
    private static readonly int reflectionCube1 = Shader.PropertyToID("unity_SpecCube1");
    private static readonly int reflectionCube0Hdr = Shader.PropertyToID("unity_SpecCube0_HDR");
    private static readonly int reflectionCube1Hdr = Shader.PropertyToID("unity_SpecCube1_HDR");
    private static readonly int reflectionBoxMin = Shader.PropertyToID("unity_SpecCube0_BoxMin");
    private static readonly int reflectionProbe0 = Shader.PropertyToID("unity_SpecCube0_ProbePosition");
    private static readonly int reflectionProbe1 = Shader.PropertyToID("unity_SpecCube1_ProbePosition");
    private static MaterialPropertyBlock steelLighting;

    internal static MaterialPropertyBlock SteelLighting()
    {
        if (steelLighting == null)
        {
            var block = new MaterialPropertyBlock();
            Apply(block);
            steelLighting = block;
        }

        return steelLighting;
    }

    /// <summary>
    /// Both probe slots get the same cubemap with HDR decode factors (1, 1, 0, 0). A BoxMin w of 1
    /// gives probe 0 full blend weight, and zero probe positions leave box projection off.
    /// </summary>
    internal static void Apply(MaterialPropertyBlock properties)
    {
        var environment = TrackModelAssets.SteelEnvironment;
        properties.SetTexture(reflectionCube0, environment);
        properties.SetTexture(reflectionCube1, environment);
        properties.SetVector(reflectionCube0Hdr, new Vector4(1.0f, 1.0f, 0.0f, 0.0f));
        properties.SetVector(reflectionCube1Hdr, new Vector4(1.0f, 1.0f, 0.0f, 0.0f));
        properties.SetVector(reflectionBoxMin, new Vector4(0.0f, 0.0f, 0.0f, 1.0f));
        properties.SetVector(reflectionProbe0, Vector4.zero);
        properties.SetVector(reflectionProbe1, Vector4.zero);
    }

    /// <summary>
    /// Only the reference is dropped; nothing is destroyed here.
    /// </summary>
    internal static void Dispose() => steelLighting = null;
}
