// Stand-in for the game's planet factory, cargo traffic and cargo paths (Assembly-CSharp): pools, object
// links and a byte buffer per path. The methods the patches target do the plain work they rely on.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EObjectType
{
    Entity,
    Prebuild
}

public class GalaxyData
{
    public PlanetData[] planets = new PlanetData[0];

    public PlanetData PlanetById(int planetId) => Array.Find(planets, planet => planet?.id == planetId);
}

/// <summary>One loaded game; a new one is made on each load.</summary>
public class GameData
{
}

public static class GameMain
{
    public static GameData data;
    public static bool isRunning;
    public static bool isLoading;
    public static long gameTick;
    public static PlanetData localPlanet;
    public static GalaxyData galaxy = new();
    public static Player mainPlayer;
    public static GameHistoryData history = new();
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public class GameHistoryData
{
    public float logisticCourierSpeedModified = 1f;
}

public class ItemBundle
{
}

public class Mecha
{
    public float buildArea = 80f;
}

/// <summary>The package: a count and spray points per item.</summary>
public class StorageComponent
{
    private readonly Dictionary<int, (int count, int inc)> items = new();

    public int GetItemCount(int itemId) => items.TryGetValue(itemId, out var stack) ? stack.count : 0;

    public int AddItem(int itemId, int count, int inc)
    {
        var stack = items.TryGetValue(itemId, out var held) ? held : default;
        items[itemId] = (stack.count + count, stack.inc + inc);
        return count;
    }

    /// <summary>Takes up to count of the item; count becomes what was taken, inc its share of the points.</summary>
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        var stack = items.TryGetValue(itemId, out var held) ? held : default;
        count = Math.Min(count, stack.count);
        inc = stack.count > 0 ? stack.inc * count / stack.count : 0;
        if (stack.count - count > 0) items[itemId] = (stack.count - count, stack.inc - inc);
        else items.Remove(itemId);
    }
}

public class Player
{
    public Vector3 position;
    public PlanetFactory factory;
    public int inhandItemId;
    public int inhandItemCount;
    public int inhandItemInc;
    public StorageComponent package = new();
    public Mecha mecha = new();

    public void SetHandItemId_Unsafe(int itemId) => inhandItemId = itemId;
    public void SetHandItemCount_Unsafe(int count) => inhandItemCount = count;
    public void SetHandItemInc_Unsafe(int inc) => inhandItemInc = inc;

    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0) => package.AddItem(itemId, count, inc);

    /// <summary>Takes up to count of the item from the hand, or from the package; an emptied hand holds nothing.</summary>
    public void TakeItemFromPlayer(ref int itemId, ref int count, out int inc, bool fromPackage, ItemBundle bundle)
    {
        if (fromPackage)
        {
            package.TakeTailItems(ref itemId, ref count, out inc);
            return;
        }
        if (itemId != inhandItemId) count = 0;
        count = Math.Min(count, inhandItemCount);
        inc = inhandItemCount > 0 ? inhandItemInc * count / inhandItemCount : 0;
        inhandItemCount -= count;
        inhandItemInc -= inc;
        if (inhandItemCount == 0) inhandItemId = inhandItemInc = 0;
    }
}

/// <summary>The game's loading screen: the game calls InvokeOnLoadWorkEnded once its data and its UI have loaded.</summary>
public class VFPreload
{
    public static void InvokeOnLoadWorkEnded() => UIRoot.instance.uiGame._Create();
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
}

public class PowerSystem
{
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[16];
    public int nodeCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16];
    public int genCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
}

public class PlanetFactory
{
    public PlanetData planet;
    public int planetId;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[64];
    public int prebuildCursor = 1;
    public CargoTraffic cargoTraffic;
    public PowerSystem powerSystem = new();
    public FactorySystem factorySystem;
    public PlanetTransport transport;
    public AnimData[] entityAnimPool = new AnimData[64];
    /// <summary>Object links: (object, slot) to (isOutput, other object, other slot); prebuilds have negative ids.</summary>
    private readonly Dictionary<(int, int), (bool, int, int)> conns = new();

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        planetId = planet.id;
        planet.factory = this;
        cargoTraffic = new CargoTraffic(this);
        factorySystem = new FactorySystem(planet);
        transport = new PlanetTransport { planet = planet };
    }

    /// <summary>Takes the next entity slot; a belt item (isBelt) also gets its belt component.</summary>
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        if (entityCursor == entityPool.Length) Array.Resize(ref entityPool, entityPool.Length * 2);
        if (entityCursor == entityAnimPool.Length) Array.Resize(ref entityAnimPool, entityPool.Length);
        entity.id = entityCursor++;
        entityPool[entity.id] = entity;
        CreateEntityLogicComponents(entity.id, LDB.items.Select(entity.protoId)?.prefabDesc, prebuildId);
        return entity.id;
    }

    /// <summary>A belt model (isBelt) gets its belt component at the model's speed.</summary>
    public void CreateEntityLogicComponents(int entityId, PrefabDesc desc, int prebuildId)
    {
        if (desc?.isBelt == true)
            entityPool[entityId].beltId = cargoTraffic.NewBeltComponent(entityId, Math.Max(1, desc.beltSpeed));
    }

    /// <summary>Turns the entity into another item of the same kind: a belt takes the new speed.</summary>
    public void UpgradeEntityWithComponents(int entityId, ItemProto newProto)
    {
        entityPool[entityId].protoId = (short)newProto.ID;
        int beltId = entityPool[entityId].beltId;
        if (beltId > 0) cargoTraffic.UpgradeBeltComponent(beltId, Math.Max(1, newProto.prefabDesc.beltSpeed));
    }

    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        if (prebuildCursor == prebuildPool.Length) Array.Resize(ref prebuildPool, prebuildPool.Length * 2);
        prebuild.id = prebuildCursor++;
        prebuildPool[prebuild.id] = prebuild;
        return prebuild.id;
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        conns.TryGetValue((objId, slot), out var conn);
        (isOutput, otherObjId, otherSlot) = conn;
    }

    /// <summary>Links both ends.</summary>
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        conns[(objId, slot)] = (isOutput, otherObjId, otherSlot);
        conns[(otherObjId, otherSlot)] = (!isOutput, objId, slot);
    }

    /// <summary>Links this end only.</summary>
    public void WriteObjectConnDirect(int objId, int slot, bool isOutput, int otherObjId, int otherSlot) =>
        conns[(objId, slot)] = (isOutput, otherObjId, otherSlot);

    public void ClearObjectConnDirect(int objId, int slot) => conns.Remove((objId, slot));

    public void ClearObjectConn(int objId)
    {
        for (int slot = 0; slot < 16; slot++) ClearObjectConn(objId, slot);
    }

    /// <summary>Clears the slot and the other end's slot that points back at it.</summary>
    public void ClearObjectConn(int objId, int slot)
    {
        if (!conns.TryGetValue((objId, slot), out var conn)) return;
        conns.Remove((objId, slot));
        if (conns.TryGetValue((conn.Item2, conn.Item3), out var back) && back.Item2 == objId && back.Item3 == slot)
            conns.Remove((conn.Item2, conn.Item3));
    }

    /// <summary>The remaining entity's belt drops its links to the removed entity's belt.</summary>
    public void ApplyEntityDisconnection(int otherEntityId, int removingEntityId, int otherSlotId, int removingSlotId)
    {
        int beltId = entityPool[otherEntityId].beltId, removed = entityPool[removingEntityId].beltId;
        if (beltId <= 0 || removed <= 0) return;
        var belt = cargoTraffic.beltPool[beltId];
        int Keep(int id) => id == removed ? 0 : id;
        cargoTraffic.AlterBeltConnections(beltId, Keep(belt.outputId), Keep(belt.rightInputId), Keep(belt.backInputId), Keep(belt.leftInputId), true);
    }

    /// <summary>Joins the new belt to the belts its object links name: output slots feed out, the others feed in.</summary>
    public void OnBeltBuilt(int beltEntityId)
    {
        int beltId = entityPool[beltEntityId].beltId, output = 0;
        var inputs = new List<int>();
        for (int slot = 0; slot < 4; slot++)
        {
            ReadObjectConn(beltEntityId, slot, out bool isOutput, out int other, out _);
            int otherBelt = other > 0 ? entityPool[other].beltId : 0;
            if (otherBelt == 0) continue;
            if (isOutput) output = otherBelt;
            else inputs.Add(otherBelt);
        }
        int back = inputs.Count > 0 ? inputs[0] : 0, right = inputs.Count > 1 ? inputs[1] : 0, left = inputs.Count > 2 ? inputs[2] : 0;
        if (beltId > 0) cargoTraffic.AlterBeltConnections(beltId, output, right, back, left, true);
    }

    public void PostRefreshPrebuildDisplay(int prebuildId, bool refreshPos) { }
}

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segPathId;
    public int outputId;
    public int mainInputId;
    public int rightInputId;
    public int backInputId;
    public int leftInputId;
    public int segIndex;
    public int segLength;
    public int segPivotOffset;
    public int modelBatchIndex;
    public int modelIndex;
}

public struct Cargo
{
    /// <summary>The spray mark (0 none, 1 to 3) for an average of 0 to 10 points an item.</summary>
    public static readonly int[] fastIncArrowTable = { 0, 1, 2, 2, 3, 3, 3, 3, 3, 3, 3 };

    public short item;
    public byte stack;
    public byte inc;
}

public class CargoContainer
{
    public bool tmpEnabled;
    public int tmpCargoCount;
    public Cargo[] cargoPool = new Cargo[64];
    public int cargoCursor = 1;

    public int AddCargo(short item, byte stack, byte inc)
    {
        if (cargoCursor == cargoPool.Length) Array.Resize(ref cargoPool, cargoPool.Length * 2);
        cargoPool[cargoCursor] = new Cargo { item = item, stack = stack, inc = inc };
        return cargoCursor++;
    }
}

/// <summary>The cap batch of a path end: short paths and long ones.</summary>
public enum PathCap
{
    Short,
    Long
}

public class CargoTraffic
{
    public PlanetFactory factory;
    public BeltComponent[] beltPool = new BeltComponent[64];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[16];
    public int pathCursor = 1;
    public CargoContainer container = new();
    private BeltRenderingBatch[] beltRenderingBatch;
    private PathRenderingBatch[] pathRenderingBatch;
    /// <summary>A drawn path's two end caps, each (batch index + 1) * 100000 + node.</summary>
    private readonly Dictionary<int, int[]> pathRenderers = new();

    public CargoTraffic(PlanetFactory factory)
    {
        this.factory = factory;
        CreateRenderingBatches();
    }

    /// <summary>Twelve belt batches (three speeds, four anchor counts) and two path-cap batches.</summary>
    public void CreateRenderingBatches()
    {
        beltRenderingBatch = new BeltRenderingBatch[12];
        for (int i = 0; i < 12; i++) beltRenderingBatch[i] = new BeltRenderingBatch(i, 2 + i % 4);
        pathRenderingBatch = new PathRenderingBatch[2];
        for (int i = 0; i < 2; i++) pathRenderingBatch[i] = new PathRenderingBatch(i);
    }

    public void DestroyRenderingBatches()
    {
        for (int i = 0; i < 12; i++) beltRenderingBatch[i].Free();
        for (int i = 0; i < 2; i++) pathRenderingBatch[i].Free();
        for (int beltId = 1; beltId < beltCursor; beltId++) beltPool[beltId].modelBatchIndex = 0;
        pathRenderers.Clear();
        CreateRenderingBatches();
    }

    public void Draw(Camera _cam)
    {
        for (int i = 0; i < 12; i++) beltRenderingBatch[i].Draw(_cam);
        for (int i = 0; i < 2; i++) pathRenderingBatch[i].Draw(_cam);
    }

    public void ClearStates()
    {
        for (int i = 0; i < 12; i++) beltRenderingBatch[i].ClearStates();
        for (int i = 0; i < 2; i++) pathRenderingBatch[i].ClearStates();
    }

    public void SetBeltState(int beltId, int state)
    {
        ref var belt = ref beltPool[beltId];
        if (belt.modelBatchIndex > 0) beltRenderingBatch[belt.modelBatchIndex - 1].SetState(belt.modelIndex, state);
    }

    /// <summary>A selected belt shows its speed times ten.</summary>
    public void SetBeltSelected(int beltId) => SetBeltState(beltId, beltPool[beltId].speed * 10);

    /// <summary>
    /// Puts the belt into the batch of its speed (1, 2, 5 and up) and of its anchor count (two when it
    /// faces its output, else three), with anchors from its position toward its output.
    /// </summary>
    public void AlterBeltRenderer(int beltId, EntityData[] entityPool, CargoPath path, bool isFacting)
    {
        RemoveBeltRenderer(beltId);
        ref BeltComponent belt = ref beltPool[beltId];
        int tier = belt.speed >= 5 ? 2 : belt.speed >= 2 ? 1 : 0;
        int shape = isFacting ? 0 : 1;
        Vector3 from = entityPool[belt.entityId].pos;
        Quaternion rotation = entityPool[belt.entityId].rot;
        Vector3 to = belt.outputId > 0 ? entityPool[beltPool[belt.outputId].entityId].pos : from + rotation * Vector3.forward;
        int index = tier * 4 + shape;
        belt.modelBatchIndex = index + 1;
        BeltRenderingBatch batch = beltRenderingBatch[index];
        var anchors = new BeltAnchor[batch.nodeWidth];
        for (int i = 0; i < anchors.Length; i++)
        {
            float step = i / (float)(anchors.Length - 1);
            anchors[i] = new BeltAnchor { pos = Vector3.Lerp(from, (from + to) * 0.5f, step), rot = rotation, t = belt.segIndex + step * belt.segLength };
        }
        int node = batch.AddNodeNoRefresh(anchors);
        beltPool[beltId].modelIndex = node;
    }

    public void RemoveBeltRenderer(int beltId)
    {
        ref BeltComponent belt = ref beltPool[beltId];
        if (belt.modelBatchIndex > 0) beltRenderingBatch[belt.modelBatchIndex - 1].RemoveNode(belt.modelIndex);
        belt.modelBatchIndex = 0;
        belt.modelIndex = 0;
    }

    /// <summary>Caps the path's head and tail: a path longer than 10 takes the long cap (batch 1).</summary>
    public void AlterPathRenderer(int pathId)
    {
        RemovePathRenderer(pathId);
        CargoPath path = pathPool[pathId];
        if (path == null || path.belts.Count == 0) return;
        int headIndex = (int)(path.pathLength <= 10 ? PathCap.Short : PathCap.Long);
        int tailIndex = (int)(path.pathLength <= 10 ? PathCap.Short : PathCap.Long);
        BeltComponent head = beltPool[path.belts[0]], tail = beltPool[path.belts[path.belts.Count - 1]];
        int headNode = pathRenderingBatch[headIndex].AddNode(new BeltAnchor { pos = factory.entityPool[head.entityId].pos, rot = factory.entityPool[head.entityId].rot }, head.speed);
        int tailNode = pathRenderingBatch[tailIndex].AddNode(new BeltAnchor { pos = factory.entityPool[tail.entityId].pos, rot = factory.entityPool[tail.entityId].rot, t = path.pathLength }, tail.speed);
        pathRenderers[pathId] = new[] { (headIndex + 1) * 100000 + headNode, (tailIndex + 1) * 100000 + tailNode };
    }

    public void RemovePathRenderer(int pathId)
    {
        if (!pathRenderers.TryGetValue(pathId, out var ends)) return;
        foreach (int end in ends) pathRenderingBatch[end / 100000 - 1].RemoveNode(end % 100000);
        pathRenderers.Remove(pathId);
    }

    /// <summary>Sets each drawn anchor's distance along the path from its belt's segment.</summary>
    public void RefreshPathUV(int pathId)
    {
        foreach (int beltId in pathPool[pathId].belts)
        {
            BeltComponent belt = beltPool[beltId];
            if (belt.modelBatchIndex <= 0) continue;
            BeltRenderingBatch batch = beltRenderingBatch[belt.modelBatchIndex - 1];
            for (int i = 0; i < batch.nodeWidth; i++)
                batch.nodePool[belt.modelIndex + i].t = belt.segIndex + i / (float)(batch.nodeWidth - 1) * belt.segLength;
        }
    }

    public void RemoveBeltComponent(int id)
    {
        RemoveBeltRenderer(id);
        int pathId = beltPool[id].segPathId;
        if (pathId > 0 && pathPool[pathId] != null) pathPool[pathId].RemoveRelatedBelt(id);
        beltPool[id] = default;
    }

    public int NewBeltComponent(int entityId, int speed)
    {
        if (beltCursor == beltPool.Length) Array.Resize(ref beltPool, beltPool.Length * 2);
        beltPool[beltCursor] = new BeltComponent { id = beltCursor, entityId = entityId, speed = speed };
        return beltCursor++;
    }

    public void UpgradeBeltComponent(int beltId, int speed) => beltPool[beltId].speed = speed;

    /// <summary>Sets the belt's links; the main input is the back input, else the first other one.</summary>
    public void AlterBeltConnections(int beltId, int outputId, int input0Id, int input1Id, int input2Id, bool updateRender)
    {
        ref var belt = ref beltPool[beltId];
        belt.outputId = outputId;
        belt.rightInputId = input0Id;
        belt.backInputId = input1Id;
        belt.leftInputId = input2Id;
        belt.mainInputId = input1Id != 0 ? input1Id : input0Id != 0 ? input0Id : input2Id;
        if (updateRender) AlterBeltRenderer(beltId, factory.entityPool, GetCargoPath(belt.segPathId), true);
    }

    /// <summary>A new path over the traffic's container.</summary>
    public CargoPath NewCargoPath(bool closed, int bufferLength)
    {
        if (pathCursor == pathPool.Length) Array.Resize(ref pathPool, pathPool.Length * 2);
        var path = new CargoPath { id = pathCursor, closed = closed, cargoContainer = container, buffer = new byte[bufferLength], bufferLength = bufferLength, pointPos = new Vector3[bufferLength] };
        pathPool[pathCursor++] = path;
        return path;
    }

    public CargoPath GetCargoPath(int pathId) => pathPool[pathId];

    /// <summary>The save format is the game's and is not rebuilt: the pools are kept as they are.</summary>
    public void Import(System.IO.BinaryReader r) { }
}

/// <summary>
/// A cargo takes ten bytes of the buffer: 246 247 248 249 250, its cargo id in four base-100 digits
/// (each plus one), then 255.
/// </summary>
public class CargoPath
{
    public int id;
    public bool closed;
    public CargoContainer cargoContainer;
    public List<int> belts = new();
    public int pathLength => bufferLength;
    /// <summary>The path's curve, one point per buffer index.</summary>
    public Vector3[] pointPos = new Vector3[0];
    public CargoPath outputPath;
    public byte[] buffer;
    public int bufferLength;

    public void AddRelatedBelt(int beltId) => belts.Add(beltId);

    public void RemoveRelatedBelt(int beltId) => belts.Remove(beltId);

    public void TruncBuffer(int length) => bufferLength = Math.Min(length, buffer.Length);

    public void Clear()
    {
        belts.Clear();
        Array.Clear(buffer, 0, buffer.Length);
    }

    public void Import(System.IO.BinaryReader r) { }

    /// <summary>The start of the cargo covering index, or -1.</summary>
    int CargoStart(int index)
    {
        for (int start = index; start > index - 10 && start >= 0; start--)
            if (start < bufferLength && buffer[start] == 246 && start + 9 < bufferLength && buffer[start + 9] == 255) return start;
        return -1;
    }

    int CargoIdAt(int start)
    {
        int cargoId = 0;
        for (int digit = 5; digit < 9; digit++) cargoId = cargoId * 100 + buffer[digit + start] - 1;
        return cargoId;
    }

    int Take(int start)
    {
        if (start < 0) return -1;
        int cargoId = CargoIdAt(start);
        Array.Clear(buffer, start, 10);
        return cargoId;
    }

    int FindCargo(int index, int length)
    {
        for (int i = Math.Max(0, index); i < index + length && i < bufferLength; i++)
            if (CargoStart(i) is >= 0 and var start) return start;
        return -1;
    }

    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (index < 0 || index + 10 > bufferLength) return false;
        for (int i = index; i < index + 10; i++)
            if (buffer[i] != 0) return false;
        int cargoId = cargoContainer.AddCargo((short)itemId, stack, inc);
        buffer[index] = 246; buffer[index + 1] = 247; buffer[index + 2] = 248; buffer[index + 3] = 249; buffer[index + 4] = 250;
        for (int digit = 8; digit >= 5; digit--, cargoId /= 100) buffer[index + digit] = (byte)(cargoId % 100 + 1);
        buffer[index + 9] = 255;
        return true;
    }

    /// <summary>Inserts one cargo of up to maxStack items from count, and returns how many went in.</summary>
    public int TryInsertItemWithStackIncreasement(int index, int itemId, int maxStack, ref int count, ref int inc)
    {
        int stack = Math.Min(count, maxStack), share = count > 0 ? inc * stack / count : 0;
        if (stack <= 0 || !TryInsertItem(index, itemId, (byte)stack, (byte)share)) return 0;
        count -= stack;
        inc -= share;
        return stack;
    }

    public bool HasCargoAtRear() => CargoStart(bufferLength - 1) >= 0;

    public int TestBlankAtHead()
    {
        for (int i = 0; i < 10; i++)
            if (i >= bufferLength || buffer[i] != 0) return -1;
        return 0;
    }

    public int GetCargoIdAtRear() => CargoStart(bufferLength - 1) is >= 0 and var start ? CargoIdAt(start) : -1;

    public int GetCargoIdAtIndex(int index, int length) => FindCargo(index, length) is >= 0 and var start ? CargoIdAt(start) : -1;

    public bool GetCargoAtIndex(int index, ref Cargo cargo, ref int cargoId, ref int offset)
    {
        int start = CargoStart(index);
        if (start < 0) return false;
        cargoId = CargoIdAt(start);
        cargo = cargoContainer.cargoPool[cargoId];
        offset = index - start;
        return true;
    }

    public int TryPickCargoAtEnd() => Take(CargoStart(bufferLength - 1));

    public int TryPickCargo(int index, int length) => Take(FindCargo(index, length));

    /// <summary>Takes the item in range (filter 0 takes any), or gives 0.</summary>
    public int TryPickItem(int index, int length, int filter, out byte stack, out byte inc)
    {
        stack = inc = 0;
        int start = FindCargo(index, length);
        if (start < 0) return 0;
        var cargo = cargoContainer.cargoPool[CargoIdAt(start)];
        if (filter != 0 && cargo.item != filter) return 0;
        Take(start);
        stack = cargo.stack;
        inc = cargo.inc;
        return cargo.item;
    }

    /// <summary>Takes the rear cargo when its item is one of needs; needIdx is its place there.</summary>
    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        needIdx = -1;
        stack = inc = 0;
        int start = CargoStart(bufferLength - 1);
        if (start < 0) return 0;
        var cargo = cargoContainer.cargoPool[CargoIdAt(start)];
        needIdx = Array.IndexOf(needs, (int)cargo.item);
        if (needIdx < 0) return 0;
        Take(start);
        stack = cargo.stack;
        inc = cargo.inc;
        return cargo.item;
    }

    /// <summary>Moves each cargo one byte toward the rear where the byte ahead is free.</summary>
    public void Update()
    {
        for (int start = bufferLength - 11; start >= 0; start--)
            if (buffer[start] == 246 && buffer[start + 9] == 255 && buffer[start + 10] == 0)
            {
                Array.Copy(buffer, start, buffer, start + 1, 10);
                buffer[start] = 0;
            }
    }

    /// <summary>Drawing is the engine's: nothing is drawn here.</summary>
    public void PresentCargos() { }
}
