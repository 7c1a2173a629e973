// Stand-in for the game's belt and path rendering batches and their config (Assembly-CSharp): a batch
// keeps its anchors, states and material; drawing is the engine's stand-in call, which shows nothing.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>One point of a belt's drawn curve: position, rotation and distance along the path.</summary>
public struct BeltAnchor
{
    public Vector3 pos;
    public Quaternion rot;
    public float t;
}

/// <summary>The game's built-in meshes, materials and colours; the stand-in holds plain named ones.</summary>
public class BuiltinConfig
{
    public Mesh[] beltMesh = Named(12, index => new Mesh { name = "belt-" + index });
    public Mesh[] pathMesh = Named(2, index => new Mesh { name = "path-" + index });
    public Material[] beltMat = Named(12, index => new Material(Shader.Find("VF Shaders/Forward/Belt")) { name = "belt-" + index });
    public Material[] pathMat = Named(2, index => new Material(Shader.Find("VF Shaders/Forward/Path")) { name = "path-" + index });
    public Material previewGizmoMat = new(Shader.Find("VF Shaders/Forward/Preview Gizmo")) { name = "preview-gizmo" };
    public Color32 copyDeleteColor = new(255, 64, 64, 255);
    public Color32 copyPreselectColor = new(255, 255, 128, 255);
    public Color32 copySelectedColor = new(64, 160, 255, 255);

    static T[] Named<T>(int count, Func<int, T> create)
    {
        var items = new T[count];
        for (int i = 0; i < count; i++) items[i] = create(i);
        return items;
    }
}

public static class Configs
{
    public static BuiltinConfig builtin = new();
}

/// <summary>Belts of one model: each node is nodeWidth anchors in nodePool, with a state per node.</summary>
public class BeltRenderingBatch
{
    public int batchIndex;
    public int nodeWidth;
    public BeltAnchor[] nodePool;
    public int[] nodeStates;
    public int nodeCursor;
    public int nodeCount;
    public uint[] args = new uint[5];
    private Material beltMat;

    public BeltRenderingBatch(int index, int anchorCount)
    {
        batchIndex = index;
        nodeWidth = anchorCount;
        nodePool = new BeltAnchor[anchorCount * 16];
        nodeStates = new int[16];
        beltMat = Configs.builtin.beltMat[index];
    }

    /// <summary>Appends the anchors and returns the index of the node's first anchor.</summary>
    public int AddNodeNoRefresh(BeltAnchor[] anchors)
    {
        int first = nodeCursor;
        if (first + nodeWidth > nodePool.Length)
        {
            Array.Resize(ref nodePool, nodePool.Length * 2);
            Array.Resize(ref nodeStates, nodeStates.Length * 2);
        }
        Array.Copy(anchors, 0, nodePool, first, nodeWidth);
        nodeCursor += nodeWidth;
        nodeCount++;
        return first;
    }

    public void RemoveNode(int first)
    {
        Array.Clear(nodePool, first, nodeWidth);
        nodeStates[first / nodeWidth] = 0;
        nodeCount--;
    }

    public void SetState(int first, int state) => nodeStates[first / nodeWidth] = state;

    public void ClearStates() => Array.Clear(nodeStates, 0, nodeStates.Length);

    public void Free()
    {
        Array.Clear(nodePool, 0, nodePool.Length);
        nodeCursor = nodeCount = 0;
    }

    /// <summary>The draw arguments: the model's index count and the number of nodes.</summary>
    public void GpuAnalysis()
    {
        Mesh mesh = Configs.builtin.beltMesh[batchIndex];
        args[0] = mesh.GetIndexCount(0);
        args[1] = (uint)nodeCount;
    }

    public void Draw(Camera _cam)
    {
        if (nodeCount == 0) return;
        Graphics.DrawMeshInstancedIndirect(Configs.builtin.beltMesh[batchIndex], 0, beltMat, new Bounds(Vector3.zero, Vector3.one * 1000f),
            null, 0, null, ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

/// <summary>The caps at a path's ends: one anchor a node, drawn at the speed it was added with.</summary>
public class PathRenderingBatch
{
    public int batchIndex;
    public BeltAnchor[] nodePool = new BeltAnchor[16];
    public int[] nodeSpeeds = new int[16];
    public int nodeCursor;
    public int nodeCount;
    public uint[] args = new uint[5];
    private Material pathMat;

    public PathRenderingBatch(int index)
    {
        batchIndex = index;
        pathMat = Configs.builtin.pathMat[index];
    }

    public int AddNodeNoRefresh(BeltAnchor anchor, int speed)
    {
        if (nodeCursor == nodePool.Length)
        {
            Array.Resize(ref nodePool, nodePool.Length * 2);
            Array.Resize(ref nodeSpeeds, nodeSpeeds.Length * 2);
        }
        nodePool[nodeCursor] = anchor;
        nodeSpeeds[nodeCursor] = speed;
        nodeCount++;
        return nodeCursor++;
    }

    public int AddNode(BeltAnchor anchor, int speed)
    {
        int node = AddNodeNoRefresh(anchor, speed);
        GpuAnalysis();
        return node;
    }

    public void RemoveNode(int node)
    {
        nodePool[node] = default;
        nodeSpeeds[node] = 0;
        nodeCount--;
    }

    /// <summary>Caps keep no selection state.</summary>
    public void ClearStates() { }

    public void Free()
    {
        Array.Clear(nodePool, 0, nodePool.Length);
        nodeCursor = nodeCount = 0;
    }

    public void GpuAnalysis()
    {
        Mesh mesh = Configs.builtin.pathMesh[batchIndex];
        args[0] = mesh.GetIndexCount(0);
        args[1] = (uint)nodeCount;
    }

    public void Draw(Camera _cam)
    {
        if (nodeCount == 0) return;
        Graphics.DrawMeshInstancedIndirect(Configs.builtin.pathMesh[batchIndex], 0, pathMat, new Bounds(Vector3.zero, Vector3.one * 1000f),
            null, 0, null, ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

/// <summary>The belt-end gizmo of the hovered object: it moves at the model's belt speed.</summary>
public class ConnGizmoRenderer
{
    public PrefabDesc desc;
    public int gizmoSpeed;

    public void Update()
    {
        if (desc != null) gizmoSpeed = desc.beltSpeed;
    }
}

public class BuildTool_BlueprintCopy : BuildTool
{
    public List<BuildPreview> buildPreviews = new();
    public int previewSpeed;

    /// <summary>The previews of copied belts move at their model's belt speed.</summary>
    public void UpdatePreviewModels()
    {
        foreach (var preview in buildPreviews)
            if (preview.desc != null && preview.desc.isBelt) previewSpeed = preview.desc.beltSpeed;
    }
}
