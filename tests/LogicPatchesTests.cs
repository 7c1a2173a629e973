/*
 * Tests the plugin's changes to game behaviour against the test doubles: texture loading,
 * power-node reach, missile hit effects and defense targets, courier and drone rendering on small
 * planets, and the vein outline shader swap. Each test builds only the game objects the changed
 * method reads, calls that method, and checks the resulting state. The constructor runs before
 * every test and makes sure the plugin exists and that the main player stands at one fixed
 * position.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class LogicPatchesTests
    {
        public LogicPatchesTests()
        {
            // The read is only for its side effect. xUnit creates a new instance of the class for
            // each test, so the plugin is created before any test body runs.
            _ = PluginHost.Plugin;
            GameMain.mainPlayer = new Player { position = new Vector3(0, -500, 0) };
        }

        [Fact]
        public void TexpackPathsAreServedFromTheEmbeddedImages()
        {
            // Both the Texture2D and the Sprite overloads resolve a name under Assets/texpack to a
            // 1×1 image here. An unknown name, or the same name under another folder, gives null.
            var texture = (Texture2D)Resources.Load("Assets/texpack/OrbitalPhotoncatapult", typeof(Texture2D));
            Assert.Equal((1, 1), (texture.width, texture.height));
            Assert.Equal(1, Resources.Load<Sprite>("Assets/texpack/OrbitalPhotoncatapult").rect.width);
            Assert.Null(Resources.Load("Assets/texpack/NoSuchImage", typeof(Texture2D)));
            Assert.Null(Resources.Load("Icons/OrbitalPhotoncatapult", typeof(Texture2D)));
        }

        [Fact]
        public void SatellitePowerNodesReachFurther()
        {
            // Node slot 1 holds one power node at the origin. A nodeCursor of 2 marks the pool as
            // used up to slot 1, and slot 0 is left empty.
            var factory = new PlanetFactory(new PlanetData { id = 30 });
            int node = factory.AddEntityDataWithComponents(new EntityData { pos = Vector3.zero }, 0);
            factory.powerSystem.nodePool[1] = new PowerNodeComponent { id = 1, entityId = node };
            factory.powerSystem.nodeCursor = 2;
            // A new click tool is built on every call, so a preview from one distance never
            // carries over into the next. The single power-node preview lies on the x axis at the
            // given distance from the existing node.
            bool Allowed(float distance)
            {
                var tool = new BuildTool_Click { factory = factory };
                tool.buildPreviews.Add(new BuildPreview { desc = new PrefabDesc { isPowerNode = true }, lpos = new Vector3(distance, 0, 0) });
                return tool.CheckBuildConditions();
            }
            // The reach limit for this planet lies between 150 and 170.
            Assert.True(Allowed(150f));
            Assert.False(Allowed(170f));

            // All four protos start with powerPoint (1, 2, 3). The load-end hook must rewrite
            // them: y becomes 57, 57, 22 and 0 in table order, and model 802 also gets x = 0.
            LDB.models.dataArray = new[] { 68, 808, 820, 802 }.Select(id => new ModelProto { ID = id, prefabDesc = new PrefabDesc { powerPoint = new Vector3(1, 2, 3) } }).ToArray();
            VFPreload.InvokeOnLoadWorkEnded();
            Assert.Equal(new[] { 57f, 57f, 22f, 0f }, LDB.models.dataArray.Select(model => model.prefabDesc.powerPoint.y));
            Assert.Equal(0f, LDB.models.Select(802).prefabDesc.powerPoint.x);
        }

        [Fact]
        public void HeavyMissilesExplodeBiggerAndLonger()
        {
            (float Size, int Duration) Hit(int model, bool space)
            {
                // One tick at this target must produce hit effects. The check below requires every
                // effect to have the same size, so the first effect stands for all of them.
                var missile = new GeneralMissile { modelIndex = model, target = new Vector3(0, 0, 5), targetInSpace = space };
                missile.TickSkillLogic();
                Assert.All(missile.effects, effect => Assert.Equal(missile.effects[0].size, effect.size));
                return (missile.effects[0].size, missile.effects[0].duration);
            }
            // On the ground, model 813 expects 5.5 and 100, model 818 expects 3.5 and 75, and
            // model 7 expects 1.8 and 50. In space the size grows by 10/3 for both models tested
            // there: 5.5 × 10/3 ≈ 18.333334 and 1.8 × 10/3 = 6, compared to 4 decimal places.
            Assert.Equal((5.5f, 100), Hit(813, false));
            Assert.Equal((3.5f, 75), Hit(818, false));
            Assert.Equal(18.333334f, Hit(813, true).Size, 4);
            Assert.Equal((1.8f, 50), Hit(7, false));
            Assert.Equal(6f, Hit(7, true).Size, 4);

            // Slot 0 is null and is skipped. Unit 1 has no ground base, and unit 2's base is on
            // planet 5 rather than the system's planet 1. Both units must end up in
            // otherGlobalTargets, in pool order, within the cursor of 3.
            var defense = new DefenseSystem { planetId = 1, enemyCursor = 3, enemyPool = new[] { null, new EnemyUnit { id = 1 }, new EnemyUnit { id = 2, ground = new EnemyBase { planetId = 5 } } } };
            defense.UpdateOtherGlobalTargets();
            Assert.Equal(new[] { 1, 2 }, defense.otherGlobalTargets);
        }

        [Fact]
        public void CouriersAndDronesFollowTheRealSurfaceOffStandardPlanets()
        {
            // A real radius of 120 marks a non-standard planet, and 200 serves as the standard
            // case below.
            var small = new PlanetTransport { planet = new PlanetData { realRadius = 120 } };
            var couriers = new LogisticCourierRenderer(small);
            GameMain.history.logisticCourierSpeedModified = 3f;
            couriers.Draw();
            // On the small planet, both courier materials must use the plugin's instancing
            // shaders. The effect material must carry the planet radius, a hover height of 1.13
            // and the speed modifier set above.
            Assert.Equal("ProjectOrbitalRing/Logistic Courier Instancing", couriers.courierMats[0].shader.name);
            Assert.Equal("ProjectOrbitalRing/Logistic Courier Effect Instancing", couriers.courierMats[1].shader.name);
            Assert.Equal((120f, 1.13f, 3f), (couriers.courierMats[1].GetFloat("_PlanetRadius"), couriers.courierMats[1].GetFloat("_HoverHeight"), couriers.courierMats[1].GetFloat("_CourierSpeed")));
            var standard = new LogisticCourierRenderer(new PlanetTransport { planet = new PlanetData { realRadius = 200 } });
            standard.Draw();
            // On the radius-200 planet the courier material has no _PlanetRadius property.
            Assert.False(standard.courierMats[0].HasProperty("_PlanetRadius"));

            // The landing drone has already passed its end time (t 5 > maxt 4), while the flying
            // drone is halfway.
            var landing = new DroneData { begin = new Vector3(0, 200, 0), end = new Vector3(200, 0, 0), t = 5f, maxt = 4f };
            var flying = new DroneData { begin = new Vector3(0, 200, 0), end = new Vector3(200, 0, 0), t = 2f, maxt = 4f };
            var drones = new LogisticDroneRenderer { transport = small, droneCount = 2, dronesArr = new[] { landing, flying } };
            drones.Update();
            // Update must clamp the landing drone's t to maxt and pull its end below the radius of
            // 200. The flying drone keeps its t and its end at 200.
            Assert.Equal((4f, 2f), (drones.dronesArr[0].t, drones.dronesArr[1].t));
            Assert.True(drones.dronesArr[0].end.magnitude < 200f);
            Assert.Equal(200f, drones.dronesArr[1].end.magnitude, 3);
        }

        [Fact]
        public void VeinOutlinesBorrowTheVanillaShaderForOneFrame()
        {
            var stone = new Material(new Shader { name = "Orbital Vein" });
            // Only the second material's shader has the outline pass.
            var outlined = new Material(new Shader { name = "Orbital Vein Metal", passNames = new[] { "OUTLINE_VEIN_HIGHLIGHT_MASK" } });
            var batch = new InstanceLodBatch { materials = new[] { stone, outlined }, subCount = 2 };
            var instancing = new GPUInstancingManager { objectRenderers = new[] { new InstanceObjectRenderer { lodBatches = new[] { batch } } } };
            // A pass name other than the outline pass leaves the shaders alone.
            instancing.RenderSelectedModelInstancesWithCommandBuffer(0, new[] { 1 }, 1, 0, "SELECTION");
            Assert.Equal("Orbital Vein", stone.shader.name);
            // With the outline pass, the material whose shader lacks that pass switches to the
            // vanilla vein stone shader. The material that already has the pass keeps its own
            // shader.
            instancing.RenderSelectedModelInstancesWithCommandBuffer(0, new[] { 1 }, 1, -1, "OUTLINE_VEIN_HIGHLIGHT_MASK");
            Assert.Equal(("VF Shaders/Forward/PBR Standard Vein Stone", "Orbital Vein Metal"), (stone.shader.name, outlined.shader.name));
            // The post-render step must restore the borrowed shader, so the swap lasts a single
            // frame.
            new OutlineRenderer().OnPostRender();
            Assert.Equal("Orbital Vein", stone.shader.name);
        }
    }
}
