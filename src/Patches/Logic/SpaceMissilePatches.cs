using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ProjectOrbitalRing.Patches.Logic;

/// <summary>
/// Enlarges and lengthens the hit effects of GeneralMissile explosions for specific
/// missile models, both for the planet (ground) hit and the space (orbit) hit.
///
/// Planet hit: vanilla size 1.8f / duration 50  ->  813: 5.5f / 100, 818: 3.5f / 75
/// Space hit:  vanilla size 6f / duration 50    ->  planet size x3.3333335f, same durations
/// </summary>
public static class SpaceMissilePatches {
	private const float ApocalypseHitEffectSize = 5.5f;
	private const float NukeHitEffectSize = 3.5f;

	private const int ApocalypseHitEffectDuration = 100;
	private const int NukeHitEffectDuration = 75;

	private const float VanillaPlanetHitEffectSize = 1.8f;
	private const float VanillaSpaceHitEffectSize = 6f;
	private const int VanillaHitEffectDuration = 50;

	private const float SpaceToPlanetSizeRatio = 3.3333335f;

	// how many size/duration assignments the transpiler is expected to have replaced,
	// logged on mismatch so a breaking game update is noticed rather than silent
	private const int ExpectedSizeReplacedCount = 7;
	private const int ExpectedDurationReplacedCount = 7;

	[HarmonyPatch(typeof(DefenseSystem), nameof(DefenseSystem.UpdateOtherGlobalTargets))]
	[HarmonyTranspiler]
	public static IEnumerable<CodeInstruction> DefenseSystem_UpdateOtherGlobalTargets_Transpiler(
		IEnumerable<CodeInstruction> instructions) {
		var matcher = new CodeMatcher(instructions);
		matcher.MatchForward(false,
			new CodeMatch(OpCodes.Ldloc_0),
			new CodeMatch(OpCodes.Ldnull));
		// Nop replaces the matched pair and the two instructions after it, leaving the instruction
		// count unchanged.
		matcher.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop));

		matcher.MatchForward(false,
			new CodeMatch(OpCodes.Ldloc_3),
			new CodeMatch(OpCodes.Ldloc_S),
			new CodeMatch(OpCodes.Ldelem_Ref));
		// Advance(1) keeps ldloc.3; the six instructions from ldloc.s onward become Nop.
		matcher.Advance(1)
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop))
			.SetInstructionAndAdvance(new CodeInstruction(OpCodes.Nop));

		return matcher.InstructionEnumeration();
	}

	public static float GetPlanetHitEffectSize(int modelIndex) {
		// Any other model index falls back to vanilla values, so other missiles keep their
		// original effects.
		return modelIndex switch {
			813 //Apocalypse
				=> ApocalypseHitEffectSize,
			818 //Nuke
				=> NukeHitEffectSize,
			_ => VanillaPlanetHitEffectSize
		};
	}

	public static float GetSpaceHitEffectSize(int modelIndex) {
		// E.g. 5.5 × 3.3333335 ≈ 18.33; vanilla 1.8 × 3.3333335 ≈ 6, matching the vanilla space
		// size.
		return GetPlanetHitEffectSize(modelIndex) * SpaceToPlanetSizeRatio;
	}

	public static int GetHitEffectDuration(int modelIndex) {
		return modelIndex switch {
			813 //Apocalypse
				=> ApocalypseHitEffectDuration,
			818 //Nuke
				=> NukeHitEffectDuration,
			_ => VanillaHitEffectDuration
		};
	}

	private static bool IsParticleFieldStore(CodeInstruction instruction, string fieldName) {
		// Only a stfld into ParticleData's field with that name counts; an operand that is not a
		// FieldInfo is rejected.
		if (instruction.opcode != OpCodes.Stfld || !(instruction.operand is FieldInfo field)) return false;
		return field.DeclaringType == typeof(ParticleData) && field.Name == fieldName;
	}

	[HarmonyPatch(typeof(GeneralMissile), nameof(GeneralMissile.TickSkillLogic))]
	[HarmonyTranspiler]
	public static IEnumerable<CodeInstruction> GeneralMissile_TickSkillLogic_Transpiler(
		IEnumerable<CodeInstruction> instructions) {
		var list = new List<CodeInstruction>(instructions);
		// effect sizing and duration key off the missile's modelIndex
		var modelIndexField = AccessTools.Field(typeof(GeneralMissile), nameof(GeneralMissile.modelIndex));
		var planetSizeMethod = AccessTools.Method(typeof(SpaceMissilePatches), nameof(GetPlanetHitEffectSize));
		var spaceSizeMethod = AccessTools.Method(typeof(SpaceMissilePatches), nameof(GetSpaceHitEffectSize));
		var durationMethod = AccessTools.Method(typeof(SpaceMissilePatches), nameof(GetHitEffectDuration));

		// collect first: editing the list while scanning would shift already-recorded indices
		var sites = new List<(int pushIndex, MethodInfo method, bool isSize)>();
		var sizeValues = new List<string>();
		for (var i = 1; i < list.Count; i++) {
			if (IsParticleFieldStore(list[i], "size")) {
				var push = list[i - 1];
				// Only a constant pushed directly before the store is recognised; computed values
				// stay untouched.
				if (push.opcode != OpCodes.Ldc_R4) continue;
				var value = (float)push.operand;
				// Exact equality holds because the operand is the literal constant taken from the
				// IL.
				if (value == VanillaPlanetHitEffectSize) {
					sites.Add((i - 1, planetSizeMethod, true));
					sizeValues.Add(value.ToString("0.###"));
				} else if (value == VanillaSpaceHitEffectSize) {
					sites.Add((i - 1, spaceSizeMethod, true));
					sizeValues.Add(value.ToString("0.###"));
				}
			} else if (IsParticleFieldStore(list[i], "duration")) {
				var push = list[i - 1];
				// 50 may be encoded as ldc.i4.s or ldc.i4; Convert.ToInt32 reads either operand
				// type.
				if (push.opcode != OpCodes.Ldc_I4_S && push.opcode != OpCodes.Ldc_I4) continue;
				if (Convert.ToInt32(push.operand) != VanillaHitEffectDuration) continue;
				sites.Add((i - 1, durationMethod, false));
			}
		}
		// modify back to front so earlier insertion points stay valid
		sites.Sort((a, b) => b.pushIndex.CompareTo(a.pushIndex));

		var sizeCount = 0;
		var durationCount = 0;
		foreach (var (pushIndex, method, isSize) in sites) {
			// Labels and blocks move to ldarg.0, so jumps and exception regions aimed at the
			// constant still start there.
			var push = list[pushIndex];
			// replace "push <const 1.8f / 6f / 50>" with "ldarg.0; ldfld modelIndex; call X(modelIndex)"
			// so the hit effects use the missile model's sizing / duration
			list[pushIndex] = new CodeInstruction(OpCodes.Ldarg_0) {
				labels = push.labels,
				blocks = push.blocks
			};
			// The three instructions leave one value on the stack, the same as the single constant
			// push they replace.
			list.Insert(pushIndex + 1, new CodeInstruction(OpCodes.Ldfld, modelIndexField));
			list.Insert(pushIndex + 2, new CodeInstruction(OpCodes.Call, method));
			if (isSize) sizeCount++;
			else durationCount++;
		}
		var summary = $"[MissileExplosion] GeneralMissile.TickSkillLogic 替换点: 尺寸 {sizeCount} 处（原常量 {string.Join(", ", sizeValues)}）、" +
					  $"时长 {durationCount} 处";
		// Any other count is only logged as a warning; the edited list is still returned.
		if (sizeCount == ExpectedSizeReplacedCount && durationCount == ExpectedDurationReplacedCount) {
			ProjectOrbitalRing.LogInfo(summary);
		} else {
			ProjectOrbitalRing.LogWarning(summary +
				$"，预期 尺寸 {ExpectedSizeReplacedCount} / 时长 {ExpectedDurationReplacedCount}，" +
				$"放大或延时可能不完整，请把该函数的反编译 IL 提供给作者核对");
		}
		return list;
	}
}
