// Stand-in for the game's build tools and the belt windows (Assembly-CSharp). Placement and drawing are
// the game's and are not rebuilt: the host fills the previews; the checks and prebuilds do the plain work.
using System.Collections.Generic;
using UnityEngine;

public enum EBuildCondition
{
    Ok,
    OutOfDistance,
    Replicate
}

public class BuildPreview
{
    public ItemProto item;
    public PrefabDesc desc;
    public int objId;
    public int coverObjId;
    public BuildPreview input;
    public BuildPreview output;
    public int inputObjId;
    public int outputObjId;
    public int inputToSlot;
    public int inputFromSlot;
    public int outputToSlot;
    public int outputFromSlot;
    public int inputOffset;
    public int outputOffset;
    public float tilt;
    public Vector3 lpos;
    public Quaternion lrot = Quaternion.identity;
    public Quaternion lrot2 = Quaternion.identity;
    public Vector3 lpos2;
    public bool isConnNode;
    public bool needModel;
    public EBuildCondition condition;
}

public class BuildModel
{
    public string cursorText = "";
    public int cursorState;
}

/// <summary>The planet's build grid: a box of cells around a centre, here in whole world units.</summary>
public class PlanetGrid
{
    public Vector4 GratboxByCenterSize(Vector3 center, int size) =>
        new(center.x - size / 2f, center.z - size / 2f, center.x + size / 2f, center.z + size / 2f);

    public bool IsPointInGratbox(Vector3 point, Vector4 gratbox) =>
        point.x >= gratbox.x && point.z >= gratbox.y && point.x <= gratbox.z && point.z <= gratbox.w;
}

public class PlanetAuxData
{
    public PlanetGrid activeGrid = new();
}

public class PlayerAction_Build
{
    public BuildModel model = new();
    public PlanetAuxData planetAux = new();
}

/// <summary>A raycast hit: an entity or a prebuild.</summary>
public struct RCHCPU
{
    public EObjectType objType;
    public int objId;
}

public class RaycastLogic
{
    public RCHCPU[] castAll = new RCHCPU[8];
    public int castAllCount;
}

public class CommandState
{
    public RaycastLogic raycast = new();
}

public class PlayerController
{
    public CommandState cmd = new();
}

public abstract class BuildTool
{
    public PlanetFactory factory;
    public Player player;
    public PlayerAction_Build actionBuild = new();
    public PlayerController controller = new();
    /// <summary>The objects the box cursor overlaps, left by the tool's last DeterminePreviews.</summary>
    public static int[] _overlappedIds = new int[64];
    public static int _overlappedCount;

    public ItemProto GetItemProto(int objId) =>
        LDB.items.Select(objId > 0 ? factory.entityPool[objId].protoId : factory.prebuildPool[-objId].protoId);

    public PrefabDesc GetPrefabDesc(int objId) => GetItemProto(objId)?.prefabDesc;

    public Pose GetObjectPose(int objId) => objId > 0
        ? new Pose(factory.entityPool[objId].pos, factory.entityPool[objId].rot)
        : new Pose(factory.prebuildPool[-objId].pos, factory.prebuildPool[-objId].rot);

    /// <summary>The entities under the cursor: the first raycast hit, or those the box overlaps.</summary>
    protected void PreviewCursorTargets(List<BuildPreview> previews, int cursorType)
    {
        previews.Clear();
        var raycast = controller.cmd.raycast;
        var count = cursorType == 1 ? _overlappedCount : System.Math.Min(1, raycast.castAllCount);
        for (int i = 0; i < count; i++)
        {
            int objId = cursorType == 1 ? _overlappedIds[i] : raycast.castAll[i].objId;
            if (objId > 0) previews.Add(new BuildPreview { item = GetItemProto(objId), desc = GetPrefabDesc(objId), objId = objId });
        }
    }

    /// <summary>Every preview must be Ok.</summary>
    protected static bool AllOk(IEnumerable<BuildPreview> previews, int count)
    {
        foreach (var preview in previews)
            if (count-- > 0 && preview != null && preview.condition != EBuildCondition.Ok) return false;
        return true;
    }

    /// <summary>Each Ok preview becomes a prebuild at its place.</summary>
    protected void AddPrebuilds(IEnumerable<BuildPreview> previews, int count)
    {
        foreach (var preview in previews)
            if (count-- > 0 && preview?.item != null && preview.condition == EBuildCondition.Ok)
                preview.objId = -factory.AddPrebuildDataWithComponents(new PrebuildData
                    { protoId = (short)preview.item.ID, pos = preview.lpos, rot = preview.lrot, rot2 = preview.lrot2, tilt = preview.tilt });
    }
}

public class BuildTool_Path : BuildTool
{
    public ItemProto handItem;
    public int startObjectId;
    public int castObjectId;
    public List<BuildPreview> buildPreviews = new();

    public void DeterminePreviews() { }

    public bool CheckBuildConditions() => AllOk(buildPreviews, buildPreviews.Count);

    public void CreatePrebuilds() => AddPrebuilds(buildPreviews, buildPreviews.Count);

    public int gizmoSpeed;

    /// <summary>The direction gizmos along the path move at the belt model's speed.</summary>
    public void UpdateGizmos()
    {
        foreach (var preview in buildPreviews)
            if (preview.desc != null && preview.desc.isBelt) gizmoSpeed = preview.desc.beltSpeed;
    }
}

/// <summary>The dismantle tool: confirm removes the entities of its previews.</summary>
public class BuildTool_Dismantle : BuildTool
{
    public bool filterFacility;
    public int cursorType;
    public int cursorSize = 3;
    public bool castGround = true;
    public Vector3 castGroundPos;
    public List<BuildPreview> buildPreviews = new();
    public List<int> dismantled = new();

    public void DeterminePreviews()
    {
        PreviewCursorTargets(buildPreviews, cursorType);
        actionBuild.model.cursorText = buildPreviews.Count > 0 ? "Dismantle" : "";
    }

    public void DismantleAction()
    {
        if (!VFInput._buildConfirm.onDown && !VFInput._buildConfirm.pressing) return;
        foreach (var preview in buildPreviews) dismantled.Add(preview.objId);
        buildPreviews.Clear();
    }
}

/// <summary>The upgrade tool: only belts are upgraded here, by upgradeLevel grades.</summary>
public class BuildTool_Upgrade : BuildTool
{
    public int upgradeLevel;
    public int cursorType;
    public int cursorSize = 3;
    public bool castGround = true;
    public Vector3 castGroundPos;
    public List<BuildPreview> buildPreviews = new();
    public List<int> upgraded = new();

    public void DeterminePreviews()
    {
        PreviewCursorTargets(buildPreviews, cursorType);
        buildPreviews.RemoveAll(preview => preview.desc?.isBelt != true);
        actionBuild.model.cursorText = buildPreviews.Count > 0 ? "Upgrade" : "";
    }

    public void UpgradeAction()
    {
        if (!VFInput._buildConfirm.onDown && !VFInput._buildConfirm.pressing) return;
        foreach (var preview in buildPreviews) upgraded.Add(preview.objId);
    }
}

public class BuildTool_Click : BuildTool
{
    public List<BuildPreview> buildPreviews = new();

    /// <summary>
    /// A power node must reach another one: a built node, another node preview, or the player, within
    /// 70 (4900 squared); one that reaches none is out of distance.
    /// </summary>
    public bool CheckBuildConditions()
    {
        foreach (var preview in buildPreviews)
        {
            if (preview.desc?.isPowerNode != true) continue;
            bool reached = false;
            var nodes = factory.powerSystem.nodePool;
            for (int i = 1; i < factory.powerSystem.nodeCursor; i++)
                reached |= nodes[i].id == i && (factory.entityPool[nodes[i].entityId].pos - preview.lpos).sqrMagnitude <= 4900f;
            foreach (var other in buildPreviews)
                reached |= other != preview && other.desc?.isPowerNode == true && (other.lpos - preview.lpos).sqrMagnitude <= 4900f;
            reached |= GameMain.mainPlayer != null && (GameMain.mainPlayer.position - preview.lpos).sqrMagnitude <= 4900f;
            if (!reached) preview.condition = EBuildCondition.OutOfDistance;
        }
        return AllOk(buildPreviews, buildPreviews.Count);
    }
}

public class BuildTool_BlueprintPaste : BuildTool
{
    public BuildPreview[] bpPool = new BuildPreview[0];
    public int bpCursor;

    public void DeterminePreviews() { }

    public bool CheckBuildConditions() => AllOk(bpPool, bpCursor);

    public void CreatePrebuilds() => AddPrebuilds(bpPool, bpCursor);
}
