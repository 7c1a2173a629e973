using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ProjectOrbitalRing.Compatibility;
using ProjectOrbitalRing.Rendering;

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
            harmony = new Harmony(MODGUID);
            // Patch classes carry [HarmonyPatch] on the class or only on their methods; both are patched.
            foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
                if (type.IsDefined(typeof(HarmonyPatch), false) ||
                    AccessTools.GetDeclaredMethods(type).Any(method => method.IsDefined(typeof(HarmonyPatch), false)))
                    harmony.CreateClassProcessor(type).Patch();
            BlueprintTweaks.Awake();
            FastTravelEnabler.Awake();
        }

        public void Update()
        {
        }

        public static void LogInfo(object data) => logger?.LogInfo(data);

        public static void LogWarning(object data) => logger?.LogWarning(data);

        public static void LogError(object data) => logger?.LogError(data);
    }
}
