// Stand-in for the game's renderers (Assembly-CSharp): they hold their materials and data as the game does;
// drawing is the engine's, and nothing is drawn.
using UnityEngine;

public class StationComponent
{
    public int id;
    public int entityId;
}

public class PlanetTransport
{
    public PlanetData planet;
    public StationComponent[] stationPool = new StationComponent[8];
}

public class LogisticCourierRenderer
{
    public PlanetTransport transport;
    public Material[] courierMats;

    /// <summary>The courier body and effect materials, on the stock shaders.</summary>
    public LogisticCourierRenderer(PlanetTransport transport)
    {
        this.transport = transport;
        courierMats = new[]
        {
            new Material(Shader.Find("VF Shaders/Forward/Logistic Courier Instancing")),
            new Material(Shader.Find("VF Shaders/Forward/Logistic Courier Effect Instancing"))
        };
    }

    /// <summary>
    /// Draw is empty, so the courier materials built in the constructor are never used. In the
    /// game, this renderer draws the couriers with them.
    /// </summary>
    public void Draw() { }
}

public struct DroneData
{
    public Vector3 begin;
    public Vector3 end;
    public float t;
    public float maxt;
}

public class LogisticDroneRenderer
{
    public PlanetTransport transport;
    public DroneData[] dronesArr = new DroneData[0];
    public int droneCount;
    public ComputeBuffer dronesBuffer;

    public void Update() { }
}

public class InstanceLodBatch
{
    public Material[] materials;
    public int subCount;
}

public class InstanceObjectRenderer
{
    public InstanceLodBatch[] lodBatches;
}

public class GPUInstancingManager
{
    public bool renderEntity = true;
    public InstanceObjectRenderer[] objectRenderers = new InstanceObjectRenderer[0];

    public InstanceObjectRenderer GetObjectRenderer(int modelIndex) =>
        modelIndex >= 0 && modelIndex < objectRenderers.Length ? objectRenderers[modelIndex] : null;

    public void RenderSelectedModelInstancesWithCommandBuffer(int modelIndex, int[] modelIds, uint count, int lodIndex, string shaderPassName) { }
}

public class OutlineRenderer : MonoBehaviour
{
    public void OnPostRender() { }
}
