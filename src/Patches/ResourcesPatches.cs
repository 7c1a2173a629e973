/*
 * Intercepts Unity's Resources.Load for paths under the texpack prefix and serves Texture2D or
 * Sprite assets from TextureHelper before the game's own loader runs.
 */
using HarmonyLib;
using ProjectOrbitalRing.Utils;
using UnityEngine;

namespace ProjectOrbitalRing.Patches;

public static class ResourcesPatches
{
    [HarmonyPatch(typeof(Resources), nameof(Resources.Load), typeof(string), typeof(System.Type))]
    [HarmonyBefore("dsp.common-api.CommonAPI")]
    [HarmonyPrefix]
    public static bool GetAssemblyManifestResource(ref string path, System.Type systemTypeInstance, ref Object __result)
    {
        if (!path.StartsWith("Assets/texpack/")) return true;
        string name = path.Substring("Assets/texpack/".Length);
        if (systemTypeInstance == typeof(Texture2D))
        {
            __result = TextureHelper.GetTexture(name, "texture");
            // Returning false only on a hit skips the original Load and keeps __result; a null
            // lookup falls through to the normal loader.
            return __result == null;
        }

        if (systemTypeInstance == typeof(Sprite))
        {
            __result = TextureHelper.GetSprite(name);
            return __result == null;
        }

        return true;
    }
}
