/*
 * Two patches: a transpiler that rewrites the first three float constants 4900 in
 * BuildTool_Click.CheckBuildConditions to 25600, and a postfix that, once preloading ends, raises
 * the power point of models 68, 808 and 820 and zeroes that of 802.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic {
	public static class SatellitePowerDistributionPatch {
		// 修改卫星配电距离
		[HarmonyPatch(typeof(BuildTool_Click), nameof(BuildTool_Click.CheckBuildConditions))]
		[HarmonyTranspiler]
		public static IEnumerable<CodeInstruction> BuildTool_Click_CheckBuildConditions_Transpiler(IEnumerable<CodeInstruction> instructions) {
			var matcher = new CodeMatcher(instructions);

			// Each match starts where the previous step advanced to, so the three steps replace
			// three successive occurrences of 4900.
			matcher.MatchForward(false, new CodeMatch(OpCodes.Ldc_R4,4900f))
				.SetAndAdvance(OpCodes.Ldc_R4, 25600f);
			
			matcher.MatchForward(false, new CodeMatch(OpCodes.Ldc_R4,4900f))
				.SetAndAdvance(OpCodes.Ldc_R4, 25600f);
			
			matcher.MatchForward(false, new CodeMatch(OpCodes.Ldc_R4,4900f))
				.SetAndAdvance(OpCodes.Ldc_R4, 25600f);
			return matcher.InstructionEnumeration();
		}

		[HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
		[HarmonyPostfix]
		public static void VFPreload_InvokeOnLoadWorkEnded_Postfix() => ChangeWeiXinPowerPoint();

		/// <summary>
		/// Edits the shared model descriptors in place, so each further call adds the offsets
		/// again.
		/// </summary>
		public static void ChangeWeiXinPowerPoint()
		{
			var microTower =LDB.models.Select(68);
			var Satellite = LDB.models.Select(808);
			var Kongzhencheng = LDB.models.Select(820);
			var WeiwangTower = LDB.models.Select(802);
			
			microTower.prefabDesc.powerPoint.y+=55;
			Satellite.prefabDesc.powerPoint.y += 55;
			Kongzhencheng.prefabDesc.powerPoint.y += 20;
			WeiwangTower.prefabDesc.powerPoint = new Vector3(0, 0, 0);
		}
	}
}
