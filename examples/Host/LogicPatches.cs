// The logic jobs: textures, satellite power range, missiles, couriers and drones, vein highlight. The host
// runs them once before the plug-in's Awake (the game alone) and once after.
using System;
using System.Linq;
using UnityEngine;

static class LogicPatches
{
    /// <summary>
    /// A null asset prints as the engine's own Load; any other asset prints as its type name and
    /// asset name.
    /// </summary>
    static string Describe(UnityEngine.Object asset) => asset == null ? "null (the engine's own Load)" : $"{asset.GetType().Name} '{asset.name}'";

    internal static void Run(string when)
    {
        Console.WriteLine($"-- logic patches, {when}");
        // The same OrbitalTransport path is loaded once as a Texture2D and once as a Sprite; a
        // path in the same folder that holds no asset is the miss case.
        Console.WriteLine($"texture Assets/texpack/OrbitalTransport: {Describe(Resources.Load("Assets/texpack/OrbitalTransport", typeof(Texture2D)))}; " +
                          $"sprite: {Describe(Resources.Load("Assets/texpack/OrbitalTransport", typeof(Sprite)))}; " +
                          $"Assets/texpack/Missing: {Describe(Resources.Load("Assets/texpack/Missing", typeof(Texture2D)))}");

        // The player stands at (0, -200, 0), opposite the only power node at (0, 200, 0). The
        // satellite preview at (120, 200, 0) is 120 from that node, and node slot 1 with cursor 2
        // is the only node in range of the pool.
        GameMain.mainPlayer = new Player { position = new Vector3(0, -200, 0) };
        var planet = new PlanetData { id = 3 };
        var factory = new PlanetFactory(planet);
        int node = factory.AddEntityDataWithComponents(new EntityData { pos = new Vector3(0, 200, 0) }, 0);
        factory.powerSystem.nodePool[1] = new PowerNodeComponent { id = 1, entityId = node };
        factory.powerSystem.nodeCursor = 2;
        var click = new BuildTool_Click { factory = factory };
        var satellite = new BuildPreview { desc = new PrefabDesc { isPowerNode = true }, lpos = new Vector3(120, 200, 0) };
        click.buildPreviews.Add(satellite);
        Console.WriteLine($"satellite node 120 from the nearest node: build allowed {click.CheckBuildConditions()} ({satellite.condition})");

        // Four models share the same powerPoint (0, 10, 1). The print after the load-ended
        // callbacks shows each model's value by id, so a change made on load is visible.
        LDB.models.dataArray = new[] { 68, 808, 820, 802 }.Select(id => new ModelProto { ID = id, prefabDesc = new PrefabDesc { powerPoint = new Vector3(0, 10, 1) } }).ToArray();
        VFPreload.InvokeOnLoadWorkEnded();
        Console.WriteLine("power points after loading: " + string.Join(", ", LDB.models.dataArray.Select(model => $"{model.ID} {model.prefabDesc.powerPoint}")));

        // Three models, each fired at a planet target and a space target 25 units along z. The
        // loop ticks until TickSkillLogic returns true and then reads the first effect, so each
        // hit must leave at least one effect.
        foreach (var model in new[] { 813, 818, 100 })
            foreach (var space in new[] { false, true })
            {
                var missile = new GeneralMissile { modelIndex = model, pos = Vector3.zero, target = new Vector3(0, 0, 25), targetInSpace = space };
                while (!missile.TickSkillLogic()) { }
                Console.WriteLine($"missile model {model} {(space ? "space" : "planet")} hit: {missile.effects.Count} effects, size {missile.effects[0].size:0.##}, duration {missile.effects[0].duration}");
            }
        // enemyPool slot 0 is null and enemyCursor 4 covers slots 1 to 3: a ground unit on this
        // planet (3), a unit with no ground base, and a ground unit on planet 9.
        var defense = new DefenseSystem { planetId = 3, enemyCursor = 4, enemyPool = new[]
        {
            null, new EnemyUnit { id = 1, ground = new EnemyBase { planetId = 3 } }, new EnemyUnit { id = 2 }, new EnemyUnit { id = 3, ground = new EnemyBase { planetId = 9 } }
        } };
        defense.UpdateOtherGlobalTargets();
        Console.WriteLine($"missile targets (1 on this planet, 2 in space, 3 on another planet): {string.Join(", ", defense.otherGlobalTargets)}");

        // The couriers and a drone are set up on planets of radius 100 and 200, so their material
        // floats and the drone's begin height can be compared between the two.
        foreach (var radius in new[] { 100f, 200f })
        {
            var transport = new PlanetTransport { planet = new PlanetData { realRadius = radius } };
            var couriers = new LogisticCourierRenderer(transport);
            couriers.Draw();
            var body = couriers.courierMats[0];
            Console.WriteLine($"couriers on radius {radius}: shader '{body.shader.name}', _PlanetRadius {body.GetFloat("_PlanetRadius")}, " +
                              $"_HoverHeight {body.GetFloat("_HoverHeight")}, _CourierSpeed {body.GetFloat("_CourierSpeed")}");
            // The drone begins at height 200 with t −0.75 of a maxt of 4. The print shows the
            // begin point's height and t after one Update.
            var drones = new LogisticDroneRenderer { transport = transport, droneCount = 1, dronesArr = new[] { new DroneData { begin = new Vector3(0, 200, 0), end = new Vector3(0, 0, 200), t = -0.75f, maxt = 4f } } };
            drones.Update();
            Console.WriteLine($"drone taking off on radius {radius}: begin height {drones.dronesArr[0].begin.magnitude:0.##}, t {drones.dronesArr[0].t}");
        }

        // The vein material's shader name is printed after the selected-instance draw with the
        // vein highlight keyword, and again after the outline's post-render, to show any shader
        // swap and whether it is undone.
        var vein = new Material(new Shader { name = "Orbital Vein Metal" });
        // One renderer with one LOD batch of one sub-mesh, holding only the vein material.
        var instancing = new GPUInstancingManager { objectRenderers = new[] { new InstanceObjectRenderer { lodBatches = new[] { new InstanceLodBatch { materials = new[] { vein }, subCount = 1 } } } } };
        instancing.RenderSelectedModelInstancesWithCommandBuffer(0, new[] { 1 }, 1, -1, "OUTLINE_VEIN_HIGHLIGHT_MASK");
        Console.WriteLine($"vein outline drawn with '{vein.shader.name}'");
        new OutlineRenderer().OnPostRender();
        Console.WriteLine($"vein shader after the outline: '{vein.shader.name}'");
    }
}
