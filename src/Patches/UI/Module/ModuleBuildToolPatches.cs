/*
 * Extends the game's dismantle and upgrade tools so that, while the build-menu module checkbox is
 * on, they also act on modules fitted in assemblers. Each DeterminePreviews postfix clears and
 * refills a shared static list (DismantleTargets or UpgradeTargets) from the cursor or box
 * selection, then adds a line to the cursor text. The matching action prefix reads that same list
 * when confirm fires: dismantle empties each module, while upgrade swaps it for the table's target
 * item taken from the player's inventory. Both prefixes return true, so the game's own action
 * still runs afterwards. Previews must therefore be determined before the action reads the lists.
 */
using HarmonyLib;
using NebulaAPI;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.UI.Module
{
    internal static class ModuleBuildToolPatches
    {
        /// <summary>
        /// Filled by the dismantle preview postfix each frame, then consumed and cleared by the
        /// dismantle action prefix.
        /// </summary>
        private static readonly List<int> DismantleTargets = new List<int>();
        private static readonly List<int> UpgradeTargets = new List<int>();
        /// <summary>
        /// Holds the entities already swapped during one held confirm press. UpgradeTargets is
        /// rebuilt every frame, so without this set a held key in box mode would swap the same
        /// assembler again on each frame. It is emptied only when confirm is not pressed.
        /// </summary>
        private static readonly HashSet<int> ProcessedUpgradeTargets = new HashSet<int>();

        private static bool IsModuleChecked => UIBuildMenuGroupPatch.IsModuleChecked;

        [HarmonyPatch(typeof(BuildTool_Dismantle), "DeterminePreviews")]
        [HarmonyPostfix]
        public static void BuildTool_Dismantle_DeterminePreviews_Postfix(BuildTool_Dismantle __instance)
        {
            // Cleared before any early return so stale targets from an earlier frame never reach
            // the action prefix.
            DismantleTargets.Clear();

            if (!IsModuleChecked || __instance.filterFacility)
            {
                return;
            }

            if (VFInput.onGUI || !VFInput.inScreen)
            {
                return;
            }

            // A level delta of 0 means any assembler with a fitted module qualifies, with no
            // upgrade-table or inventory check.
            CollectModuleTargets(__instance, __instance.cursorType, __instance.cursorSize, __instance.castGround, __instance.castGroundPos, 0, DismantleTargets);
            if (DismantleTargets.Count == 0)
            {
                return;
            }

            // Captured before AddDismantlePreviews grows the list. A non-zero count means the game
            // already wrote its own cursor text, so the module line is appended instead of
            // replacing it.
            var existingPreviewCount = __instance.buildPreviews.Count;
            AddDismantlePreviews(__instance, DismantleTargets);
            // FormatCount adds a suffix only for two or more targets, e.g. 3 targets gives " (3)".
            var text = TranslateUtils.TranslateFromJson("\u62c6\u9664\u63d2\u4ef6") + FormatCount(DismantleTargets.Count);
            if (existingPreviewCount > 0)
            {
                __instance.actionBuild.model.cursorText += "\r\n" + text;
            }
            else
            {
                __instance.actionBuild.model.cursorText = text;
            }
            __instance.actionBuild.model.cursorState = 0;
        }

        [HarmonyPatch(typeof(BuildTool_Dismantle), "DismantleAction")]
        [HarmonyPrefix]
        public static bool BuildTool_Dismantle_DismantleAction_Prefix(BuildTool_Dismantle __instance)
        {
            // A single cursor (type 0) acts only on the frame the key goes down; the box cursor
            // (type 1) acts on every frame it is held.
            var canAct = (VFInput._buildConfirm.onDown && __instance.cursorType == 0)
                || (VFInput._buildConfirm.pressing && __instance.cursorType == 1);
            if (!canAct || !IsModuleChecked || __instance.filterFacility || DismantleTargets.Count == 0)
            {
                return true;
            }

            foreach (var objId in DismantleTargets)
            {
                // Targets that no longer resolve to an assembler with a fitted module are skipped
                // silently.
                if (!TryGetAssemblerModule(__instance, objId, out var factorySystem, out var assemblerId, out _))
                {
                    continue;
                }

                if (NebulaModAPI.IsMultiplayerActive)
                    MultiplayerTransfers.Remove(factorySystem, assemblerId, GameMain.mainPlayer, false);
                else
                    AssemblerModulePatches.SetEmpty(factorySystem, assemblerId, true, null);
            }

            // Removes every preview whose objId is a module target, including any the game added
            // itself for the same object, before the game's dismantle runs after this prefix.
            __instance.buildPreviews.RemoveAll(preview => DismantleTargets.Contains(preview.objId));
            DismantleTargets.Clear();
            return true;
        }

        /// <summary>
        /// Builds one preview per target at the object's current pose, with both endpoints set to
        /// that pose and condition Ok. Ids without an item proto or prefab desc are skipped. A
        /// model is requested only when the first LOD mesh exists.
        /// </summary>
        private static void AddDismantlePreviews(BuildTool_Dismantle tool, List<int> targets)
        {
            foreach (var objId in targets)
            {
                var item = tool.GetItemProto(objId);
                var desc = tool.GetPrefabDesc(objId);
                if (item == null || desc == null)
                {
                    continue;
                }

                var pose = tool.GetObjectPose(objId);
                var preview = new BuildPreview
                {
                    item = item,
                    desc = desc,
                    lpos = pose.position,
                    lrot = pose.rotation,
                    lpos2 = pose.position,
                    lrot2 = pose.rotation,
                    objId = objId,
                    isConnNode = false,
                    needModel = desc.lodCount > 0 && desc.lodMeshes[0] != null,
                    condition = EBuildCondition.Ok
                };
                tool.buildPreviews.Add(preview);
            }
        }

        [HarmonyPatch(typeof(BuildTool_Upgrade), "DeterminePreviews")]
        [HarmonyPostfix]
        public static void BuildTool_Upgrade_DeterminePreviews_Postfix(BuildTool_Upgrade __instance)
        {
            UpgradeTargets.Clear();

            // The sign of upgradeLevel selects upgrade or downgrade; 0 means neither, so there is
            // nothing to look up.
            if (!IsModuleChecked || __instance.upgradeLevel == 0)
            {
                return;
            }

            if (VFInput.onGUI || !VFInput.inScreen)
            {
                return;
            }

            CollectModuleTargets(__instance, __instance.cursorType, __instance.cursorSize, __instance.castGround, __instance.castGroundPos, __instance.upgradeLevel, UpgradeTargets);
            if (UpgradeTargets.Count == 0)
            {
                return;
            }

            // Unlike dismantle, no previews are added here, so buildPreviews.Count reflects only
            // the game's own previews.
            var text = TranslateUtils.TranslateFromJson(__instance.upgradeLevel > 0 ? "\u5347\u7ea7\u63d2\u4ef6" : "\u964d\u7ea7\u63d2\u4ef6") + FormatCount(UpgradeTargets.Count);
            if (__instance.buildPreviews.Count > 0)
            {
                __instance.actionBuild.model.cursorText += "\r\n" + text;
            }
            else
            {
                __instance.actionBuild.model.cursorText = text;
            }
            __instance.actionBuild.model.cursorState = 0;
        }

        [HarmonyPatch(typeof(BuildTool_Upgrade), "UpgradeAction")]
        [HarmonyPrefix]
        public static bool BuildTool_Upgrade_UpgradeAction_Prefix(BuildTool_Upgrade __instance)
        {
            // Releasing confirm resets the processed set, so the next press can swap the same
            // assemblers again.
            if (!VFInput._buildConfirm.pressing)
            {
                ProcessedUpgradeTargets.Clear();
                return true;
            }

            if (!IsModuleChecked || __instance.upgradeLevel == 0)
            {
                return true;
            }

            var canAct = (VFInput._buildConfirm.onDown && __instance.cursorType == 0)
                || (VFInput._buildConfirm.pressing && __instance.cursorType == 1);
            if (!canAct || UpgradeTargets.Count == 0)
            {
                return true;
            }

            foreach (var objId in UpgradeTargets)
            {
                // HashSet.Add returns false for an id already handled during this press.
                if (!ProcessedUpgradeTargets.Add(objId))
                {
                    continue;
                }

                if (!TryGetAssemblerModule(__instance, objId, out var factorySystem, out var assemblerId, out var data))
                {
                    continue;
                }

                TrySwapModule(factorySystem, assemblerId, __instance.upgradeLevel, data);
            }

            return true;
        }

        /// <summary>
        /// Only single-item modules are swapped. In multiplayer the swap is handed to
        /// MultiplayerTransfers and the local inventory is left alone. Otherwise one target item is
        /// taken from the tail of the package, the module data is rewritten with it, and the old
        /// module goes back to the player with a pickup popup.
        /// </summary>
        private static void TrySwapModule(FactorySystem factorySystem, int assemblerId, int levelDelta, AssemblerModuleData data)
        {
            if (data == null || data.ItemId == 0 || data.ItemCount != 1)
            {
                return;
            }

            if (!ModuleUpgradeTable.TryGetTarget(data.ItemId, levelDelta, out var targetItemId))
            {
                return;
            }

            var player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }

            if (NebulaModAPI.IsMultiplayerActive)
            {
                MultiplayerTransfers.SwapModule(factorySystem, assemblerId, player, levelDelta);
                return;
            }

            var takeItemId = targetItemId;
            var takeCount = 1;
            // TakeTailItems lowers takeCount to the number actually taken, so 0 means none was
            // available and the module stays untouched.
            player.package.TakeTailItems(ref takeItemId, ref takeCount, out var takenInc, false);
            if (takeCount < 1)
            {
                return;
            }

            var oldItemId = data.ItemId;
            var oldItemCount = data.ItemCount;
            var oldItemInc = data.ItemInc;
            // A NeedCount of zero or less is carried over as 1; e.g. 0 becomes 1.
            var oldNeedCount = data.NeedCount > 0 ? data.NeedCount : 1;
            AssemblerModulePatches.SetAssemblerModuleData(factorySystem, assemblerId, new AssemblerModuleData
            {
                ItemId = takeItemId,
                ItemCount = 1,
                ItemInc = takenInc,
                NeedCount = oldNeedCount
            });

            var added = player.TryAddItemToPackage(oldItemId, oldItemCount, oldItemInc, true);
            UIItemup.Up(oldItemId, added);
        }

        /// <summary>
        /// Box mode (cursor type 1) filters the tool's overlapped ids by grid box, build range and
        /// candidacy. Single mode uses the raycast hits and yields at most one target.
        /// </summary>
        private static void CollectModuleTargets(BuildTool tool, int cursorType, int cursorSize, bool castGround, Vector3 castGroundPos, int levelDelta, List<int> targets)
        {
            if (tool == null)
            {
                return;
            }

            if (cursorType == 1)
            {
                if (!castGround || tool.actionBuild == null || tool.actionBuild.planetAux == null)
                {
                    return;
                }

                var grid = tool.actionBuild.planetAux.activeGrid;
                if (grid == null)
                {
                    return;
                }

                var gratboxRect = grid.GratboxByCenterSize(castGroundPos, cursorSize);
                // Reads the static overlap buffer that the tool's own DeterminePreviews left for
                // this frame, since this runs as its postfix.
                for (var i = 0; i < BuildTool._overlappedCount; i++)
                {
                    var id = BuildTool._overlappedIds[i];
                    if (id <= 0)
                    {
                        continue;
                    }

                    var pose = tool.GetObjectPose(id);
                    if (!grid.IsPointInGratbox(pose.position, gratboxRect)
                        || !IsInBuildRange(tool, pose.position)
                        || !IsModuleCandidate(tool, id, levelDelta, out _, out _))
                    {
                        continue;
                    }

                    targets.Add(id);
                }

                return;
            }

            if (tool.controller == null)
            {
                return;
            }

            var raycast = tool.controller.cmd.raycast;
            if (raycast?.castAll == null)
            {
                return;
            }

            // The loop returns at the first entity or prebuild hit. Prebuild ids are negated, e.g.
            // 5 becomes -5, so a prebuild, or any hit outside build range, ends the search with no
            // target.
            for (var i = 0; i < raycast.castAllCount; i++)
            {
                var hit = raycast.castAll[i];
                if (hit.objType != EObjectType.Entity && hit.objType != EObjectType.Prebuild)
                {
                    continue;
                }

                var objId = hit.objType == EObjectType.Entity ? hit.objId : -hit.objId;
                if (objId <= 0 || !IsInBuildRange(tool, tool.GetObjectPose(objId).position))
                {
                    return;
                }

                if (IsModuleCandidate(tool, objId, levelDelta, out _, out _))
                {
                    targets.Add(objId);
                }

                return;
            }
        }

        /// <summary>
        /// Dismantle (delta 0) accepts any assembler with a module. Upgrade and downgrade also need
        /// a table mapping and at least one of the target item in the player's package.
        /// </summary>
        private static bool IsModuleCandidate(BuildTool tool, int entityId, int levelDelta, out FactorySystem factorySystem, out int assemblerId)
        {
            if (!TryGetAssemblerModule(tool, entityId, out factorySystem, out assemblerId, out var data))
            {
                return false;
            }

            if (levelDelta == 0)
            {
                return true;
            }

            if (!ModuleUpgradeTable.TryGetTarget(data.ItemId, levelDelta, out var targetItemId))
            {
                return false;
            }

            var player = GameMain.mainPlayer;
            return player != null && player.package != null && player.package.GetItemCount(targetItemId) > 0;
        }

        /// <summary>
        /// Checks that the entity id is in range and its slot is live, that its assembler id is in
        /// range and live, and that module data exists with a non-zero item id and count. On any
        /// failure the outputs keep their defaults.
        /// </summary>
        private static bool TryGetAssemblerModule(BuildTool tool, int entityId, out FactorySystem factorySystem, out int assemblerId, out AssemblerModuleData data)
        {
            factorySystem = null;
            assemblerId = 0;
            data = null;

            var factory = tool?.factory;
            var system = factory?.factorySystem;
            if (system == null || entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return false;
            }

            var entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.assemblerId <= 0 || entity.assemblerId >= system.assemblerPool.Length)
            {
                return false;
            }

            if (system.assemblerPool[entity.assemblerId].id != entity.assemblerId)
            {
                return false;
            }

            if (!AssemblerModulePatches.TryGetAssemblerModuleData(system, entity.assemblerId, out data)
                || data == null
                || data.ItemId == 0
                || data.ItemCount == 0)
            {
                return false;
            }

            factorySystem = system;
            assemblerId = entity.assemblerId;
            return true;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root; e.g. a build area of 80 allows a
        /// squared distance up to 6400.
        /// </summary>
        private static bool IsInBuildRange(BuildTool tool, Vector3 position)
        {
            var player = tool?.player;
            if (player == null)
            {
                return false;
            }

            var buildArea = player.mecha.buildArea;
            return (position - player.position).sqrMagnitude <= buildArea * buildArea;
        }

        private static string FormatCount(int count)
        {
            return count > 1 ? " (" + count + ")" : "";
        }
    }
}
