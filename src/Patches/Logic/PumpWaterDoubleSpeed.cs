/*
 * After each miner is created, sets its type from the prefab and halves the period of water miners
 * on planets with water item 1000.
 */
using HarmonyLib;

namespace ProjectOrbitalRing.Patches.Logic;

internal class PumpWaterDoubleSpeed {
	[HarmonyPatch(typeof(FactorySystem), nameof(FactorySystem.NewMinerComponent))]
	[HarmonyPostfix]
	public static void NewMinerComponent_Patch(FactorySystem __instance, int entityId, PrefabDesc desc, int __result) {
		__instance.minerPool[__result].type = desc.minerType;
		if (desc.minerType == EMinerType.Water) {
			if (__instance.planet.waterItemId == 1000)//海水
			{
				// The int cast truncates, so a period of 101 becomes 50.
				__instance.minerPool[__result].period = (int) (__instance.minerPool[__result].period * 0.5f);//采集速度
			}
		}
	}
}
