// Stand-in for the game's factory types (Assembly-CSharp): plain fields, and the methods the patches target.
public enum EMinerType
{
    /// <summary>
    /// Mostly plain data shapes for factory entities, prefabs, colliders and protos.
    /// NewMinerComponent hands out miner ids from 1 and doubles the pool when the cursor reaches
    /// its end. The proto sets' Select scans for a matching ID and gives null when none matches.
    /// </summary>
    None,
    Water,
    Vein,
    Oil
}

public class PrefabDesc
{
    public EMinerType minerType;
    public int minerPeriod;
    public int modelIndex;
    public bool isBelt;
    public int beltSpeed;
    public bool isPowerNode;
    public UnityEngine.Vector3 powerPoint;
    public UnityEngine.Mesh[] lodMeshes;
    public int lodCount;
    public UnityEngine.GameObject prefab;
}

public struct MinerComponent
{
    public int id;
    public int entityId;
    public EMinerType type;
    public int period;
}

public class PlanetData
{
    public int id;
    public int waterItemId;
    public float radius = 200f;
    public float realRadius = 200f;
    public PlanetFactory factory;
    public PlanetPhysics physics;
    public bool factoryLoaded;
    public FactoryModel factoryModel;
}

/// <summary>The planet's colliders in chunks; a change marks them for the physics engine.</summary>
public class PlanetPhysics
{
    public ColliderContainer[] colChunks;
    public bool colliderDirty;

    public void SetPlanetPhysicsColliderDirty() => colliderDirty = true;
}

public class ColliderContainer
{
    public ColliderData[] colliderPool;
}

public struct ColliderData
{
    public UnityEngine.Vector3 pos;
    public UnityEngine.Quaternion q;
}

/// <summary>The planet's factory drawing: entities are drawn through the instancing manager.</summary>
public class FactoryModel
{
    public bool disableFactoryEntities;
    public GPUInstancingManager gpuiManager;
}

public enum ERecipeType
{
    None,
    Smelt,
    Chemical,
    Refine,
    Assemble
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int recipeId;
    public ERecipeType recipeType;
    public int speed;
}

public struct AnimData
{
    public float time;
    public float prepare_length;
    public float working_length;
    public uint state;
    public float power;
}

public class FactorySystem
{
    public PlanetData planet;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public int minerCursor = 1;

    public FactorySystem(PlanetData planet) => this.planet = planet;

    /// <summary>Takes the next pool slot and sets the period from the prefab.</summary>
    public int NewMinerComponent(int entityId, PrefabDesc desc)
    {
        if (minerCursor == minerPool.Length) System.Array.Resize(ref minerPool, minerPool.Length * 2);
        int id = minerCursor++;
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, period = desc.minerPeriod };
        return id;
    }
}

public struct EntityData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public UnityEngine.Vector3 pos;
    public UnityEngine.Quaternion rot;
    public float tilt;
    public int beltId;
    public int stationId;
    public int assemblerId;
    public int colliderId;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public UnityEngine.Vector3 pos;
    public UnityEngine.Quaternion rot;
    public UnityEngine.Quaternion rot2;
    public float tilt;
}

public class ModelProto
{
    public int ID;
    public PrefabDesc prefabDesc;
}

public class ItemProto
{
    public int ID;
    public string name;
    public UnityEngine.Sprite iconSprite;
    public PrefabDesc prefabDesc;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];

    public ItemProto Select(int id) => System.Array.Find(dataArray, item => item?.ID == id);
}

public class ModelProtoSet
{
    public ModelProto[] dataArray = new ModelProto[0];

    public ModelProto Select(int id)
    {
        foreach (var model in dataArray)
            if (model != null && model.ID == id) return model;
        return null;
    }
}

/// <summary>The game's proto database; the stand-in starts empty and the host fills it.</summary>
public static class LDB
{
    public static ModelProtoSet models = new();
    public static ItemProtoSet items = new();
}
