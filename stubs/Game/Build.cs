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
    public EBuildCondition condition;
}

public abstract class BuildTool
{
    public PlanetFactory factory;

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

public class UIBeltWindow
{
    public CargoTraffic traffic;
    public int _beltId;
    public bool active;

    public int beltId => _beltId;

    public void _Open()
    {
        active = true;
        _OnOpen();
    }

    public void _OnOpen() { }

    public void _Close() => active = false;
}

public class UIGame
{
    public int inspectBeltId;
    public UIBeltWindow beltWindow = new();

    /// <summary>Inspecting a belt entity opens the belt window on it.</summary>
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        var factory = GameMain.localPlanet?.factory;
        inspectBeltId = objType == EObjectType.Entity && objId > 0 && factory != null ? factory.entityPool[objId].beltId : 0;
        if (inspectBeltId <= 0) return;
        beltWindow.traffic = factory.cargoTraffic;
        beltWindow._beltId = inspectBeltId;
        beltWindow._Open();
    }
}
