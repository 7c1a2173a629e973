using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ProjectOrbitalRing.Compatibility;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Rendering;
using ProjectOrbitalRing.Utils;
using NebulaAPI;

namespace ProjectOrbitalRing
{
    [BepInPlugin(MODGUID, MODNAME, VERSION)]
    public class ProjectOrbitalRing : BaseUnityPlugin
    {
        public const string MODGUID = "org.ProjectOrbitalRing";
        public const string MODNAME = "ProjectOrbitalRing";
        public const string VERSION = "0.1.0";

        public static ManualLogSource logger;

        /// <summary>The version of the save or packet being imported; the running version otherwise.</summary>
        public static int importVersion = VersionNumber();

        internal static Harmony harmony;

        /// <summary>VERSION as one number, major * 10000 + minor * 100 + patch, e.g. 0.1.0 gives 100.</summary>
        public static int VersionNumber()
        {
            var version = new Version(VERSION);
            return version.Major * 10000 + version.Minor * 100 + version.Build;
        }

        public void Awake()
        {
            logger = Logger;
            RemodelSettings.Configure(Config);
            StructuralTrackPolicy.Configure(Config);
            NebulaModAPI.RegisterPackets(Assembly.GetExecutingAssembly());
            MultiplayerSync.Initialize();
            harmony = new Harmony(MODGUID);
            // Patch classes carry [HarmonyPatch] on the class or only on their methods; both are patched.
            foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
                if (type.IsDefined(typeof(HarmonyPatch), false) ||
                    AccessTools.GetDeclaredMethods(type).Any(method => method.IsDefined(typeof(HarmonyPatch), false)))
                {
                    harmony.CreateClassProcessor(type).Patch();
                    PatchEveryTarget(type);
                }
            // The courier shaders come with the plug-in's assets; once those are loaded, Shader.Find finds them.
            LogisticCourierHeightFix.SetShaders(Shader.Find("ProjectOrbitalRing/Logistic Courier Instancing"),
                Shader.Find("ProjectOrbitalRing/Logistic Courier Effect Instancing"));
            BlueprintTweaks.Awake();
            FastTravelEnabler.Awake();
            // Without the track models (art that may be absent) the track renderer stays idle.
            try { OrbitalTrackVisuals.Register(); }
            catch (InvalidDataException e) { LogWarning(e.Message); }
        }

        /// <summary>
        /// A patch method may name several targets; Lib.Harmony merges them into the last one, so the
        /// others are patched here, each once.
        /// </summary>
        private static void PatchEveryTarget(Type type)
        {
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                var targets = method.GetCustomAttributes(typeof(HarmonyPatch), false).Cast<HarmonyPatch>()
                    .Select(patch => patch.info).Where(info => info.declaringType != null && info.methodName != null).ToList();
                if (targets.Count < 2) continue;
                foreach (var info in targets)
                {
                    var original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    var patches = Harmony.GetPatchInfo(original);
                    if (patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Any(patch => patch.PatchMethod == method))
                        continue;
                    var patchMethod = new HarmonyMethod(method);
                    harmony.Patch(original,
                        prefix: method.IsDefined(typeof(HarmonyPrefix), false) ? patchMethod : null,
                        postfix: method.IsDefined(typeof(HarmonyPostfix), false) ? patchMethod : null,
                        transpiler: method.IsDefined(typeof(HarmonyTranspiler), false) ? patchMethod : null);
                }
            }
        }

        public void Update()
        {
            StructuralTrackConstruction.Update();
            OrbitalTrackVisuals.Update();
            MultiplayerSync.Update();
        }

        public void OnDestroy()
        {
            OrbitalTrackVisuals.Dispose();
            MultiplayerSync.Shutdown();
        }

        public static void LogInfo(object data) => logger?.LogInfo(data);

        public static void LogWarning(object data) => logger?.LogWarning(data);

        public static void LogError(object data) => logger?.LogError(data);
    }
}
