/*
 * Makes vein instances draw their hover outline when their materials lack the outline mask pass.
 * When the game draws selected instances with that pass, the prefix finds the chosen LOD batch and
 * swaps the shader of each material lacking the pass to a vanilla vein shader. Metal or stone is
 * picked from the shader's name. Each swap is recorded in two parallel lists, and the
 * OutlineRenderer.OnPostRender patches put the original shaders back. So every swap must be
 * followed by an OnPostRender before the materials render normally again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.AddVein
{
    /// <summary>
    /// Fixes mine hover screen highlight for static vein replacement instances.
    /// </summary>
    internal static class VeinHighlightFix
    {
        /// <summary>
        /// Only render calls for this pass trigger swaps, and a material that already has this pass
        /// is left alone.
        /// </summary>
        private const string MaskPassName = "OUTLINE_VEIN_HIGHLIGHT_MASK";

        /// <summary>Temporarily swap the instance material's shader to a vanilla vein shader when it lacks the mask pass.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GPUInstancingManager), "RenderSelectedModelInstancesWithCommandBuffer")]
        public static void RenderSelectedModelInstancesWithCommandBuffer_Prefix(
            GPUInstancingManager __instance,
            int modelIndex,
            int[] modelIds,
            uint count,
            int lodIndex,
            string shaderPassName)
        {
            if (shaderPassName != MaskPassName) return;
            if (__instance == null || modelIds == null || count == 0) return;

            var renderer = __instance.GetObjectRenderer(modelIndex);
            if (renderer == null || renderer.lodBatches == null || renderer.lodBatches.Length == 0) return;

            // An index of -1 selects the last batch; with three batches it becomes 2.
            if (lodIndex == -1) lodIndex = renderer.lodBatches.Length - 1;
            if (lodIndex < 0 || lodIndex >= renderer.lodBatches.Length) return;

            var batch = renderer.lodBatches[lodIndex];
            if (batch == null || batch.materials == null) return;

            // Capped by both counts so neither is overrun; subCount 4 with three materials checks
            // three.
            int max = Mathf.Min(batch.subCount, batch.materials.Length);
            for (int i = 0; i < max; i++)
            {
                var mat = batch.materials[i];
                if (mat == null || mat.shader == null) continue;
                if (mat.FindPass(MaskPassName) >= 0) continue;

                var replacement = PickVanillaShader(mat.shader.name);
                if (replacement == null) continue;

                // Both lists are appended together, so index i in each describes the same swap;
                // RestoreAll depends on that pairing.
                swappedMaterials.Add(mat);
                originalShaders.Add(mat.shader);
                mat.shader = replacement;

                // Only the first swap is logged.
                if (!logged)
                {
                    logged = true;
                    Debug.Log("[ProjectOrbitalRing] 矿物高亮：临时使用原版矿脉 shader 绘制高亮遮罩");
                }
            }
        }

        /// <summary>Restore after Camera.Render draws the outline tex to screen.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(OutlineRenderer), "OnPostRender")]
        public static void OutlineRenderer_OnPostRender_Prefix()
        {
            RestoreAll();
        }

        /// <summary>
        /// Restoring in both prefix and postfix is harmless, because a second call finds the lists
        /// empty and returns at once.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(OutlineRenderer), "OnPostRender")]
        public static void OutlineRenderer_OnPostRender_Postfix()
        {
            RestoreAll();
        }

        private static readonly List<Material> swappedMaterials = new List<Material>();
        private static readonly List<Shader> originalShaders = new List<Shader>();
        /// <summary>
        /// Filled by the first successful Shader.Find; a failed lookup stays null and is retried on
        /// later calls.
        /// </summary>
        private static Shader vanillaStoneShader;
        private static Shader vanillaMetalShader;
        private static bool logged;
        /// <summary>
        /// Shared by both shader lookups, so only the first missing shader of either kind is warned
        /// about.
        /// </summary>
        private static bool warned;

        private static void RestoreAll()
        {
            if (swappedMaterials.Count == 0) return;
            for (int i = 0; i < swappedMaterials.Count; i++)
            {
                var mat = swappedMaterials[i];
                // A destroyed material is skipped, but Clear still drops its entry.
                if (mat != null) mat.shader = originalShaders[i];
            }

            swappedMaterials.Clear();
            originalShaders.Clear();
        }

        private static Shader PickVanillaShader(string shaderName)
        {
            // Any name containing "Metal" in any case, such as "MyVeinMETAL", picks the metal
            // shader; every other name, null included, falls through to stone.
            if (shaderName != null && shaderName.IndexOf("Metal", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (vanillaMetalShader == null)
                    vanillaMetalShader = Shader.Find("VF Shaders/Forward/PBR Standard Vein Metal");
                if (vanillaMetalShader == null && !warned)
                {
                    warned = true;
                    Debug.LogWarning("[ProjectOrbitalRing] 找不到原版 VF Shaders/Forward/PBR Standard Vein Metal，矿物高亮兜底失效");
                }

                // May be null, in which case the caller leaves the material unswapped.
                return vanillaMetalShader;
            }

            if (vanillaStoneShader == null)
                vanillaStoneShader = Shader.Find("VF Shaders/Forward/PBR Standard Vein Stone");
            if (vanillaStoneShader == null && !warned)
            {
                warned = true;
                Debug.LogWarning("[ProjectOrbitalRing] 找不到原版 VF Shaders/Forward/PBR Standard Vein Stone，矿物高亮兜底失效");
            }

            return vanillaStoneShader;
        }
    }
}
