/*
 * Gives belts whose entity has one particular proto id a monorail look by drawing them through
 * extra rendering batches. When CargoTraffic assigns a belt or a path end to a native batch,
 * transpilers send the qualifying ones to batches appended lazily to the traffic's arrays, with
 * the start offsets kept per traffic in a weak table. Other patches make the batch loops cover the
 * grown arrays and swap in the rail mesh and camera when those batches draw. Further patches force
 * a fixed render speed for rail ends, selection state and build previews. AirBeltMesh supplies the
 * cloned materials, the direction material and the named meshes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering;

[HarmonyPatch]
internal static class AirBeltAppearance
{
    /// <summary>
    /// Length of the native belt array, which the traffic's loops use as a constant bound;
    /// IterateAllBatches searches for this value to replace it.
    /// </summary>
    private const int NativeBeltBatchCount = 12;
    /// <summary>
    /// Native path endpoint batch count, also the number of AirRailEnd batches appended and of
    /// endpoint selections patched in AlterPathRenderer.
    /// </summary>
    private const int NativePathBatchCount = 2;
    /// <summary>
    /// Native belt indices 8 to 11 are the only ones rerouted; they map onto appended batches 0 to
    /// 3.
    /// </summary>
    private const int FastBeltBatchStart = 8;
    private const int AirBeltBatchCount = 4;
    /// <summary>
    /// Speed passed instead of the native belt speed wherever rails are given nodes, previewed or
    /// selected.
    /// </summary>
    private const int NativeRenderSpeed = 5;

    /// <summary>
    /// Keeps the native template index as its own index, so index-based lookups still resolve, but
    /// carries a beam mesh sized by the template's node width and a recoloured material clone.
    /// </summary>
    private sealed class AirRailBody : BeltRenderingBatch, IAirRailBatch
    {
        public Mesh RailMesh { get; }

        internal AirRailBody(int index, int anchorCount) : base(index, anchorCount)
        {
            RailMesh = AirBeltMesh.Beam(anchorCount);
            // Assigned through the field accessor after the base constructor has run, so this is
            // the material the batch keeps.
            beltMaterial(this) = AirBeltMesh.BeamMaterial(Configs.builtin.beltMat[index]);
        }
    }

    /// <summary>
    /// Endpoint batch for rail ends; index 0 or 1 picks the native path material to clone and the
    /// cap mesh.
    /// </summary>
    private sealed class AirRailEnd : PathRenderingBatch, IAirRailBatch
    {
        public Mesh RailMesh { get; }

        internal AirRailEnd(int index) : base(index)
        {
            RailMesh = AirBeltMesh.Cap(index);
            pathMaterial(this) = AirBeltMesh.CapMaterial(Configs.builtin.pathMat[index]);
        }
    }

    /// <summary>
    /// Lets RailMesh and RailCamera recognise both rail batch kinds, although one derives from the
    /// belt batch and the other from the path batch.
    /// </summary>
    private interface IAirRailBatch
    {
        Mesh RailMesh { get; }
    }

    /// <summary>
    /// Offsets of the appended batches in one traffic's belt and path arrays; -1 means none
    /// appended yet.
    /// </summary>
    private sealed class AirBeltBatches
    {
        internal int BeltStart = -1;
        internal int PathStart = -1;
    }

    /// <summary>
    /// Keyed weakly by traffic, so an entry does not keep its CargoTraffic alive; GetOrCreateValue
    /// yields a fresh pair of -1 offsets on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<CargoTraffic, AirBeltBatches> airBatches =
        new ConditionalWeakTable<CargoTraffic, AirBeltBatches>();
    /// <summary>
    /// Returned by ref, which lets Array.Resize replace the traffic's private arrays in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<CargoTraffic, BeltRenderingBatch[]> beltBatches =
        AccessTools.FieldRefAccess<CargoTraffic, BeltRenderingBatch[]>("beltRenderingBatch");
    private static readonly AccessTools.FieldRef<CargoTraffic, PathRenderingBatch[]> pathBatches =
        AccessTools.FieldRefAccess<CargoTraffic, PathRenderingBatch[]>("pathRenderingBatch");
    private static readonly AccessTools.FieldRef<BeltRenderingBatch, Material> beltMaterial =
        AccessTools.FieldRefAccess<BeltRenderingBatch, Material>("beltMat");
    private static readonly AccessTools.FieldRef<PathRenderingBatch, Material> pathMaterial =
        AccessTools.FieldRefAccess<PathRenderingBatch, Material>("pathMat");

    /// <summary>
    /// When the setting is off Harmony applies none of this class's patches.
    /// </summary>
    [HarmonyPrepare]
    private static bool Enabled() => RemodelSettings.AirRail;

    /// <summary>
    /// True only for a live belt slot whose entity slot is live and has proto id 6235; a null
    /// traffic, an out-of-range or stale id, or a disabled setting gives false.
    /// </summary>
    internal static bool IsAirBelt(CargoTraffic traffic, int beltId)
    {
        if (!RemodelSettings.AirRail ||
            traffic?.beltPool == null ||
            beltId <= 0 ||
            beltId >= traffic.beltPool.Length ||
            traffic.beltPool[beltId].id != beltId) return false;
        int entityId = traffic.beltPool[beltId].entityId;
        return entityId > 0 &&
               entityId < traffic.factory.entityPool.Length &&
               traffic.factory.entityPool[entityId].id == entityId &&
               traffic.factory.entityPool[entityId].protoId == 6235;
    }

    /// <summary>
    /// Only native indices 8 to 11 of an air belt move; everything else returns unchanged. The
    /// first move for a traffic grows its belt array once by four AirRailBody batches built from
    /// the fast templates. Example: native 10 on a 12-entry array sets BeltStart to 12, grows the
    /// array to 16 and returns 12 + 10 - 8 = 14.
    /// </summary>
    private static int BeltBatchIndex(int nativeIndex, CargoTraffic traffic, int beltId)
    {
        if (nativeIndex < FastBeltBatchStart || nativeIndex >= NativeBeltBatchCount ||
            !IsAirBelt(traffic, beltId)) return nativeIndex;

        AirBeltBatches batches = airBatches.GetOrCreateValue(traffic);
        if (batches.BeltStart < 0)
        {
            ref BeltRenderingBatch[] targets = ref beltBatches(traffic);
            batches.BeltStart = targets.Length;
            // Resize keeps the existing entries, so native indices stay valid, and the ref makes
            // the traffic hold the new array.
            Array.Resize(ref targets, batches.BeltStart + AirBeltBatchCount);
            for (int i = 0; i < AirBeltBatchCount; i++)
            {
                int templateIndex = FastBeltBatchStart + i;
                targets[batches.BeltStart + i] = new AirRailBody(
                    templateIndex,
                    targets[templateIndex].nodeWidth);
            }
        }
        return batches.BeltStart + nativeIndex - FastBeltBatchStart;
    }

    /// <summary>
    /// In AlterBeltRenderer the native index sits in a local just before modelBatchIndex is stored
    /// as that index plus one. The patch passes it through BeltBatchIndex with the traffic and the
    /// belt id (arguments 0 and 1). Dup then writes the result back to the same local and leaves a
    /// copy on the stack, so the local and the stored modelBatchIndex both use the routed index.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterBeltRenderer))]
    private static IEnumerable<CodeInstruction> RouteBeltBatch(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo batchIndex = AccessTools.Field(typeof(BeltComponent), nameof(BeltComponent.modelBatchIndex));
        CodeMatcher matcher = new CodeMatcher(instructions);
        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Ldloc_S),
            new CodeMatch(OpCodes.Ldc_I4_1),
            new CodeMatch(OpCodes.Add),
            new CodeMatch(instruction => instruction.StoresField(batchIndex)));
        // Patching fails when the pattern is absent, rather than leaving the method silently
        // unrouted.
        matcher.ThrowIfInvalid("Native belt batch selection is unavailable.");

        CodeInstruction index = matcher.Instruction;
        // Insertion goes before the +1 constant, and its labels move to the first inserted
        // instruction, so a branch into that point also runs the routing.
        matcher.Advance(1);
        matcher.Insert(
            new CodeInstruction(OpCodes.Ldarg_0).WithLabels(matcher.Instruction.ExtractLabels()),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(AirBeltAppearance), nameof(BeltBatchIndex)),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Stloc_S, index.operand));
        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Finds the belt forming the requested end and reports whether it is an air belt. The list end
    /// expected for that side is checked first, then the opposite end, then the interior, so the
    /// list's order doesn't matter. With one belt, both checks hit the same belt and the loop is
    /// empty. An empty path or one without a matching belt gives false.
    /// </summary>
    private static bool IsAirPathEnd(CargoTraffic traffic, CargoPath path, bool head)
    {
        int count = path.belts.Count;
        if (count == 0) return false;

        int lastIndex = count - 1;
        int expectedBelt = path.belts[head ? 0 : lastIndex];
        if (IsPathEnd(traffic.beltPool[expectedBelt], path.pathLength, head))
            return IsAirBelt(traffic, expectedBelt);

        int oppositeBelt = path.belts[head ? lastIndex : 0];
        if (IsPathEnd(traffic.beltPool[oppositeBelt], path.pathLength, head))
            return IsAirBelt(traffic, oppositeBelt);

        for (int i = 1; i < lastIndex; i++)
        {
            int beltId = path.belts[i];
            if (IsPathEnd(traffic.beltPool[beltId], path.pathLength, head))
                return IsAirBelt(traffic, beltId);
        }
        return false;
    }

    /// <summary>
    /// Example: a belt with segIndex 40 and segLength 10 is the tail of a path of length 50.
    /// </summary>
    private static bool IsPathEnd(BeltComponent belt, int pathLength, bool head)
    {
        return head ? belt.segIndex == 0
            : belt.segIndex + belt.segLength == pathLength;
    }

    /// <summary>
    /// Same scheme as BeltBatchIndex for endpoint batches 0 and 1, with two AirRailEnd batches
    /// appended on first need. Example: on a 2-entry array, native 1 sets PathStart to 2, grows the
    /// array to 4 and returns 3.
    /// </summary>
    private static int PathBatchIndex(int nativeIndex, CargoTraffic traffic, CargoPath path, bool head)
    {
        if (nativeIndex < 0 || nativeIndex >= NativePathBatchCount ||
            !IsAirPathEnd(traffic, path, head)) return nativeIndex;

        AirBeltBatches batches = airBatches.GetOrCreateValue(traffic);
        if (batches.PathStart < 0)
        {
            ref PathRenderingBatch[] targets = ref pathBatches(traffic);
            batches.PathStart = targets.Length;
            Array.Resize(ref targets, batches.PathStart + NativePathBatchCount);
            for (int i = 0; i < NativePathBatchCount; i++)
                targets[batches.PathStart + i] = new AirRailEnd(i);
        }
        return batches.PathStart + nativeIndex;
    }

    /// <summary>
    /// AlterPathRenderer picks each endpoint's native batch as a 1-or-0 result of comparing
    /// pathLength with 10 and stores it in a local. The first such selection is treated as the head
    /// and the second as the tail. Each result goes through PathBatchIndex just before the store,
    /// and the head result is also copied into a new local. Afterwards, the next (index + 1) *
    /// constant expression reads that routed head index.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterPathRenderer))]
    private static IEnumerable<CodeInstruction> RoutePathBatches(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        MethodInfo pathLength = AccessTools.PropertyGetter(typeof(CargoPath), nameof(CargoPath.pathLength));
        MethodInfo batchIndex = AccessTools.Method(typeof(AirBeltAppearance), nameof(PathBatchIndex));
        LocalBuilder routedHead = generator.DeclareLocal(typeof(int));

        CodeMatcher matcher = new CodeMatcher(instructions);
        for (int i = 0; i < NativePathBatchCount; i++)
        {
            matcher.MatchForward(true,
                new CodeMatch(instruction => instruction.IsLdloc()),
                new CodeMatch(instruction => instruction.Calls(pathLength)),
                new CodeMatch(instruction => instruction.LoadsConstant(10L)),
                new CodeMatch(instruction => instruction.opcode == OpCodes.Ble ||
                                             instruction.opcode == OpCodes.Ble_S),
                new CodeMatch(instruction => instruction.LoadsConstant(1L)),
                new CodeMatch(instruction => instruction.opcode == OpCodes.Br ||
                                             instruction.opcode == OpCodes.Br_S),
                new CodeMatch(instruction => instruction.LoadsConstant(0L)),
                new CodeMatch(instruction => instruction.IsStloc()));
            matcher.ThrowIfInvalid("Native path endpoint batch selection is unavailable.");

            bool head = i == 0;
            // Despite its name, this is the load that feeds the pathLength getter, so its copy
            // supplies the path argument.
            CodeInstruction traffic = matcher.InstructionAt(-7);
            matcher.InsertAndAdvance(
                new CodeInstruction(OpCodes.Ldarg_0).WithLabels(matcher.Instruction.ExtractLabels()),
                new CodeInstruction(traffic.opcode, traffic.operand),
                new CodeInstruction(head ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Call, batchIndex));
            if (head)
            {
                matcher.InsertAndAdvance(
                    new CodeInstruction(OpCodes.Dup),
                    new CodeInstruction(OpCodes.Stloc, routedHead));
            }
            // Step past the store so the next search finds the tail selection.
            matcher.Advance(1);
        }

        matcher.MatchForward(false,
            new CodeMatch(instruction => instruction.IsLdloc()),
            new CodeMatch(instruction => instruction.LoadsConstant(1L)),
            new CodeMatch(OpCodes.Add),
            new CodeMatch(OpCodes.Ldc_I4),
            new CodeMatch(OpCodes.Mul));
        matcher.ThrowIfInvalid("Native path endpoint link is unavailable.");
        // Only the local load changes; the +1 and the multiplication now apply to the routed head
        // index.
        matcher.Set(OpCodes.Ldloc, routedHead);

        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Nodes added to rail end batches always use speed 5, whatever the caller passed.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PathRenderingBatch), nameof(PathRenderingBatch.AddNode))]
    [HarmonyPatch(typeof(PathRenderingBatch), nameof(PathRenderingBatch.AddNodeNoRefresh))]
    private static void UseRailEndSpeed(PathRenderingBatch __instance, ref int speed)
    {
        if (__instance is AirRailEnd) speed = NativeRenderSpeed;
    }

    /// <summary>
    /// batch is the patched method's this, typed object so one helper serves both batch kinds;
    /// non-rail batches keep the native mesh.
    /// </summary>
    private static Mesh RailMesh(Mesh nativeMesh, object batch) =>
        batch is IAirRailBatch rail ? rail.RailMesh : nativeMesh;

    /// <summary>
    /// Rail batches draw with the Draw method's first argument as camera instead of the native
    /// null.
    /// </summary>
    private static Camera RailCamera(Camera nativeCamera, object batch, Camera camera) =>
        batch is IAirRailBatch ? camera : nativeCamera;

    /// <summary>
    /// Rail batches reuse native indices, so the first builtin mesh array [batchIndex] lookup would
    /// fetch the native mesh; RailMesh(mesh, this) now follows it. In Draw, the null camera given
    /// to DrawMeshInstancedIndirect also goes through RailCamera.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.Draw))]
    [HarmonyPatch(typeof(PathRenderingBatch), nameof(PathRenderingBatch.Draw))]
    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.GpuAnalysis))]
    [HarmonyPatch(typeof(PathRenderingBatch), nameof(PathRenderingBatch.GpuAnalysis))]
    private static IEnumerable<CodeInstruction> UseRailMesh(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        bool belt = original.DeclaringType == typeof(BeltRenderingBatch);
        FieldInfo meshes = AccessTools.Field(typeof(BuiltinConfig), belt ? nameof(BuiltinConfig.beltMesh) : nameof(BuiltinConfig.pathMesh));
        FieldInfo batchIndex = AccessTools.Field(original.DeclaringType, "batchIndex");

        CodeMatcher matcher = new CodeMatcher(instructions);
        matcher.MatchForward(true,
            new CodeMatch(instruction => instruction.LoadsField(meshes)),
            new CodeMatch(OpCodes.Ldarg_0),
            new CodeMatch(instruction => instruction.LoadsField(batchIndex)),
            new CodeMatch(OpCodes.Ldelem_Ref));
        matcher.ThrowIfInvalid("Native belt mesh lookup is unavailable.");
        // Insert after the element load, leaving the mesh as the first argument and this as the
        // second.
        matcher.Advance(1)
            .Insert(
                new CodeInstruction(OpCodes.Ldarg_0),
                CodeInstruction.Call(typeof(AirBeltAppearance), nameof(RailMesh)));

        // nameof yields "Draw", so the camera change applies to the Draw of both batch types but
        // not to GpuAnalysis.
        if (original.Name == nameof(BeltRenderingBatch.Draw))
        {
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldnull),
                new CodeMatch(OpCodes.Ldc_I4_1),
                new CodeMatch(instruction => instruction.operand is MethodInfo method &&
                    method.DeclaringType == typeof(Graphics) &&
                    method.Name == nameof(Graphics.DrawMeshInstancedIndirect)));
            matcher.ThrowIfInvalid("Native belt draw camera is unavailable.");
            // Inserted after the null, so RailCamera receives null, this and argument 1, and its
            // result replaces the null ahead of the constant 1.
            matcher.Advance(1)
                .Insert(
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    CodeInstruction.Call(typeof(AirBeltAppearance), nameof(RailCamera)));
        }

        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// The traffic's batch loops run to the constants 12 and 2. Each bound becomes the current
    /// length of the matching array, so appended batches are drawn, cleared and destroyed with the
    /// native ones. The belt bound is searched first, then the path bound after it.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.Draw))]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.ClearStates))]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.DestroyRenderingBatches))]
    private static IEnumerable<CodeInstruction> IterateAllBatches(IEnumerable<CodeInstruction> instructions)
    {
        CodeMatcher matcher = new CodeMatcher(instructions);
        for (int i = 0; i < 2; i++)
        {
            bool belt = i == 0;
            int nativeCount = belt ? NativeBeltBatchCount : NativePathBatchCount;
            FieldInfo instances = AccessTools.Field(
                typeof(CargoTraffic),
                belt ? "beltRenderingBatch" : "pathRenderingBatch");
            matcher.MatchForward(false,
                new CodeMatch(instruction => instruction.LoadsConstant(nativeCount)),
                new CodeMatch(instruction => instruction.opcode == OpCodes.Blt ||
                                             instruction.opcode == OpCodes.Blt_S));
            matcher.ThrowIfInvalid("Native belt batch loop bound is unavailable.");
            // Set keeps the constant's labels while turning it into a load of this; ldfld, ldlen
            // and conv.i4 then push the array length for the comparison.
            matcher.Set(OpCodes.Ldarg_0, null)
                .Advance(1)
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldfld, instances),
                                  new CodeInstruction(OpCodes.Ldlen),
                                  new CodeInstruction(OpCodes.Conv_I4));
        }
        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Drops the stored offsets before destruction, so the next rerouting for this traffic appends
    /// fresh rail batches to whatever arrays it then holds.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.DestroyRenderingBatches))]
    private static void ForgetBatchIndices(CargoTraffic __instance) => airBatches.Remove(__instance);

    /// <summary>
    /// While the setting is on, a desc with model index 829 renders at speed 5; any other keeps
    /// beltSpeed.
    /// </summary>
    private static int RenderSpeed(PrefabDesc desc) =>
        RemodelSettings.AirRail && desc.modelIndex == 829
            ? NativeRenderSpeed
            : desc.beltSpeed;

    /// <summary>
    /// Every beltSpeed field load in these preview methods becomes a RenderSpeed call. Both take
    /// the PrefabDesc from the stack and leave an int, so the stack stays balanced and labels stay
    /// on the same instruction.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ConnGizmoRenderer), nameof(ConnGizmoRenderer.Update))]
    [HarmonyPatch(typeof(BuildTool_Path), nameof(BuildTool_Path.UpdateGizmos))]
    [HarmonyPatch(typeof(BuildTool_BlueprintCopy), nameof(BuildTool_BlueprintCopy.UpdatePreviewModels))]
    private static IEnumerable<CodeInstruction> RenderPreviewSpeed(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo speedField = AccessTools.Field(typeof(PrefabDesc), nameof(PrefabDesc.beltSpeed));
        MethodInfo renderSpeed = AccessTools.Method(typeof(AirBeltAppearance), nameof(RenderSpeed));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(speedField))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = renderSpeed;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Air belts get state speed 5 and false is returned, so the native selection is skipped; other
    /// belts proceed normally.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.SetBeltSelected))]
    private static bool SelectAirBelt(CargoTraffic __instance, int beltId)
    {
        if (!IsAirBelt(__instance, beltId)) return true;

        __instance.SetBeltState(beltId, NativeRenderSpeed);
        return false;
    }
}

/// <summary>
/// Beam and cap materials are fresh clones of the native belt and path materials with their colours
/// and textures replaced, so the sources stay unchanged.
/// </summary>
internal static class AirBeltMesh
{
    internal const float BeamHalfWidth = 0.11f;
    internal const float BeamBottom = -0.15f;
    internal const float BeamTop = 0f;
    internal const float BeamOffset = 0.04f;
    internal const float WireSide = 0f;
    internal const float WireHeight = 0.58f;
    internal const float WireHalfWidth = 0.008f;

    private static readonly Color steel = new Color(0.68f, 0.72f, 0.76f);
    /// <summary>
    /// Eight-point profile mirrored about x = 0, running across the top, down the right side, along
    /// the bottom and up the left.
    /// </summary>
    internal static readonly Vector2[] BeamSection =
    {
        new Vector2(-BeamHalfWidth, BeamTop),
        new Vector2(BeamHalfWidth, BeamTop),
        new Vector2(0.065f, -0.055f),
        new Vector2(0.065f, -0.115f),
        new Vector2(0.100f, BeamBottom),
        new Vector2(-0.100f, BeamBottom),
        new Vector2(-0.065f, -0.115f),
        new Vector2(-0.065f, -0.055f)
    };
    /// <summary>
    /// A blue channel above 1 makes this an HDR colour.
    /// </summary>
    internal static readonly Color DirectionColor = new Color(0.16f, 0.64f, 1.4f, 1f);
    /// <summary>
    /// Created lazily and shared until ReleaseDirectionMaterial.
    /// </summary>
    private static Material directionMaterial;

    /// <summary>
    /// Sets a white tint, 35% white emission, the air-PoweredRail- textures and a zero _UVSpeed.
    /// </summary>
    internal static Material BeamMaterial(Material source)
    {
        Material material = new Material(source);
        material.name = "Air belt monorail";
        material.SetColor("_Color", Color.white);
        material.SetColor("_EmissionColor", Color.white * 0.35f);
        material.SetTexture("_MainTex", Texture("palette"));
        material.SetTexture("_NormalTex", Texture("flatNormal"));
        material.SetTexture("_MSTex", Texture("surfaceProperties"));
        material.SetTexture("_EmissionTex", Texture("emission"));
        material.SetTexture("_ClipTex", Texture2D.whiteTexture);
        material.SetFloat("_UVSpeed", 0f);
        return material;
    }

    /// <summary>
    /// Every colour slot is tinted steel, with a plain white albedo and black emission texture.
    /// </summary>
    internal static Material CapMaterial(Material source)
    {
        Material material = new Material(source);
        material.name = "Air belt monorail end";
        material.SetColor("_Color", steel);
        material.SetColor("_Color1", steel);
        material.SetColor("_Color2", steel);
        material.SetColor("_Color3", steel);
        material.SetTexture("_MainTex", Texture2D.whiteTexture);
        material.SetTexture("_NormalTex", Texture("flatNormal"));
        material.SetTexture("_MSTex", Texture("surfaceProperties"));
        material.SetTexture("_EmissionTex", Texture2D.blackTexture);
        material.SetTexture("_ClipTex", Texture2D.whiteTexture);
        return material;
    }

    internal static Material DirectionMaterial
    {
        get
        {
            EnsureDirectionMaterial();
            return directionMaterial;
        }
    }

    private static void EnsureDirectionMaterial()
    {
        // Unity's bool conversion is false for both null and destroyed materials, so a destroyed
        // one is rebuilt on the next access.
        if (directionMaterial)
            return;

        Shader shader = TrackModelAssets.AirDirectionShader;
        Texture2D texture = TrackModelAssets.GetTexture("air-direction");
        // Queue 3005 places it after the default transparent queue of 3000.
        directionMaterial = new Material(shader) {
            name = "AirBelt.Direction",
            mainTexture = texture,
            renderQueue = 3005
        };
    }

    /// <summary>
    /// The next DirectionMaterial access creates a new material.
    /// </summary>
    internal static void ReleaseDirectionMaterial()
    {
        UnityEngine.Object.Destroy(directionMaterial);
        directionMaterial = null;
    }

    /// <summary>
    /// Example: Texture("palette") requests "air-PoweredRail-palette".
    /// </summary>
    private static Texture2D Texture(string channel) =>
        TrackModelAssets.GetTexture("air-PoweredRail-" + channel);

    /// <summary>
    /// The anchor count comes from the template batch's node width, so each width needs its own
    /// named beam mesh.
    /// </summary>
    internal static Mesh Beam(int anchorCount) =>
        TrackModelAssets.Decoration("air-PoweredRail-beam-" + anchorCount);

    /// <summary>
    /// index is 0 or 1, as given by AirRailEnd.
    /// </summary>
    internal static Mesh Cap(int index) =>
        TrackModelAssets.Decoration("air-PoweredRail-cap-" + index);
}
