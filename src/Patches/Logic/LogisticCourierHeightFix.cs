/*
 * Moves logistic couriers and drones to heights that fit planets whose real radius differs from
 * 200. For couriers, a constructor postfix swaps the renderer's materials onto shaders supplied
 * through SetShaders and gives them the planet radius and a hover height. A Draw prefix then
 * refreshes those values, plus courier speed, on swapped materials only. For drones, an Update
 * postfix rescales the dock endpoints of drones in a dock phase, clamps their t back into the
 * flight range, and reuploads the array to the GPU buffer.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic
{
    internal static class LogisticCourierHeightFix
    {
        private const float VanillaPlanetRadius = 200f;

        private const float CourierHoverHeight = 1.13f;

        private const string CourierShaderName = "VF Shaders/Forward/Logistic Courier Instancing";
        private const string CourierEffectShaderName = "VF Shaders/Forward/Logistic Courier Effect Instancing";
        private static Shader courierShader;
        private static Shader courierEffectShader;

        /// <summary>
        /// Must run before any courier renderer is built; renderers built earlier keep the stock
        /// shaders, because the swap happens only in the constructor postfix.
        /// </summary>
        public static void SetShaders(Shader body, Shader effect)
        {
            courierShader = body;
            courierEffectShader = effect;
        }

        private static bool IsOurShader(Shader shader)
        {
            // Identifies materials swapped by the constructor postfix, so the Draw prefix leaves
            // stock materials alone.
            return shader != null && (shader == courierShader || shader == courierEffectShader);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(LogisticCourierRenderer), MethodType.Constructor, new Type[] { typeof(PlanetTransport) })]
        public static void LogisticCourierRenderer_Ctor_Postfix(LogisticCourierRenderer __instance)
        {
            if (DSPGame.IsMenuDemo) return;

            PlanetTransport transport = __instance.transport;
            if (transport == null || transport.planet == null) return;

            float realRadius = transport.planet.realRadius;
            // Planets within 1 unit of radius 200 keep the stock materials, so the Draw prefix
            // finds nothing to update for them.
            if (Mathf.Abs(realRadius - VanillaPlanetRadius) < 1f) return;

            if (courierShader == null)
            {
                ProjectOrbitalRing.LogError("[ProjectOrbitalRing] 配送机替换 shader 未加载，高度修正未生效");
                return;
            }

            Material[] mats = __instance.courierMats;
            if (mats == null) return;

            int replaced = 0;
            foreach (Material m in mats)
            {
                if (m == null || m.shader == null) continue;
                string name = m.shader.name;
                if (name == CourierShaderName)
                {
                    m.shader = courierShader;
                    m.SetFloat("_PlanetRadius", realRadius);
                    m.SetFloat("_HoverHeight", CourierHoverHeight);
                    replaced++;
                }
                else if (name == CourierEffectShaderName && courierEffectShader != null)
                {
                    m.shader = courierEffectShader;
                    m.SetFloat("_PlanetRadius", realRadius);
                    m.SetFloat("_HoverHeight", CourierHoverHeight);
                    replaced++;
                }
            }

            if (replaced == 0)
            {
                ProjectOrbitalRing.LogError("[ProjectOrbitalRing] 配送机材质里没有找到 " + CourierShaderName);
            }
        }

        // 每帧重设 _PlanetRadius、_HoverHeight 与 _CourierSpeed。
        [HarmonyPrefix, HarmonyPatch(typeof(LogisticCourierRenderer), "Draw")]
        public static void LogisticCourierRenderer_Draw_Prefix(LogisticCourierRenderer __instance)
        {
            Material[] mats = __instance.courierMats;
            if (mats == null) return;

            PlanetTransport transport = __instance.transport;
            if (transport == null || transport.planet == null) return;

            float realRadius = transport.planet.realRadius;
            float speed = GameMain.history.logisticCourierSpeedModified;

            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Only materials the constructor swapped get these values.
                if (m == null || !IsOurShader(m.shader)) continue;
                m.SetFloat("_PlanetRadius", realRadius);
                m.SetFloat("_HoverHeight", CourierHoverHeight);
                m.SetFloat("_CourierSpeed", speed);
            }
        }
    }

    internal static class LogisticDroneDockFix
    {
        private const float VanillaPlanetRadius = 200f;

        private const float DockPhaseDuration = 1.5f;

        private const float DockDriftAtEnd = 0.7348469f;

        private const float ArcHeight = 8f;

        [HarmonyPostfix, HarmonyPatch(typeof(LogisticDroneRenderer), "Update")]
        public static void LogisticDroneRenderer_Update_Postfix(LogisticDroneRenderer __instance)
        {
            if (DSPGame.IsMenuDemo || GameMain.mainPlayer == null) return;

            PlanetTransport transport = __instance.transport;
            if (transport == null) return;

            PlanetData planet = transport.planet;
            if (planet == null) return;

            float planetRadius = planet.realRadius;
            if (Mathf.Abs(planetRadius - VanillaPlanetRadius) < 0.01f) return;

            DroneData[] drones = __instance.dronesArr;
            int droneCount = __instance.droneCount;
            // A count above the array length would index past the end, so the whole pass is
            // skipped.
            if (drones == null || droneCount <= 0 || droneCount > drones.Length) return;

            bool dirty = false;
            for (int i = 0; i < droneCount; i++)
            {
                DroneData drone = drones[i];

                float maxt = drone.maxt;
                if (maxt <= 0f) continue;

                // A negative t marks the departure dock phase; progress = 1 + t/1.5 runs from 0 at
                // t = -1.5 to 1 at t = 0.
                if (drone.t < 0f)
                {
                    if (!TryFixDockRadius(ref drone.begin, planetRadius, 1f + drone.t / DockPhaseDuration)) continue;
                    drone.t = 0f;
                }
                else if (drone.t > maxt)
                {
                    if (!TryFixDockRadius(ref drone.end, planetRadius, 1f - (drone.t - maxt) / DockPhaseDuration)) continue;
                    drone.t = maxt;
                }
                else
                {
                    continue;
                }

                // The edited copy, with its rescaled dock and clamped t, replaces the array entry.
                // Drones already in flight were skipped above.
                drones[i] = drone;
                dirty = true;
            }

            if (dirty && __instance.dronesBuffer != null)
            {
                // Only the first droneCount entries are uploaded, and only when at least one drone
                // changed.
                __instance.dronesBuffer.SetData(drones, 0, 0, droneCount);
            }
        }

        private static bool TryFixDockRadius(ref Vector3 dock, float planetRadius, float progress)
        {
            float vanillaRadius = dock.magnitude;
            // Rejects docks at or inside ArcHeight, which covers the zero vector, so the division
            // below is safe.
            if (vanillaRadius <= ArcHeight || vanillaRadius <= 0.0001f) return false;

            float vanillaFlightRadius = vanillaRadius + ArcHeight;
            float targetFlightRadius = vanillaFlightRadius - DockDriftAtEnd * (vanillaRadius - planetRadius);
            float clampedProgress = Mathf.Clamp01(progress);
            // At progress 1 the smoothstep weight is 1 and the radius stays unchanged. At progress
            // 0 it becomes R - 0.7348469*(R - planetRadius); for R = 210 and planetRadius = 200
            // that gives about 202.65.
            float targetRadius = Mathf.Lerp(
                targetFlightRadius,
                vanillaFlightRadius,
                Mathf.SmoothStep(0f, 1f, clampedProgress)
            ) - ArcHeight;
            if (targetRadius < 0f) targetRadius = 0f;

            // Scaling keeps the dock's direction and changes only its distance from the planet
            // centre.
            dock = dock * (targetRadius / vanillaRadius);
            return true;
        }
    }
}
