using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.Farm;

namespace ProjectOrbitalRing.Utils
{
    public sealed class SyncFarmRecipes
    {
        public int PlanetId { get; set; }
        public int AssemblerId { get; set; }
        public int RecipeId { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class SyncFarmRecipesProcessor : BasePacketProcessor<SyncFarmRecipes>
    {
        public override void ProcessPacket(SyncFarmRecipes packet, INebulaConnection connection)
        {
            if (packet == null || packet.RecipeId < 0 ||
                (packet.RecipeId > 0 && LDB.recipes.Select(packet.RecipeId) == null) ||
                !MultiplayerTransfers.TryGetAssembler(
                    packet.PlanetId, packet.AssemblerId, out var factory))
                return;
            var factoryData = factory.factory;
            int entityId = factory.assemblerPool[packet.AssemblerId].entityId;
            if (factoryData.entityPool[entityId].protoId != 6254) return;
            factory.assemblerPool[packet.AssemblerId].SetRecipe(
                packet.RecipeId, factoryData.entitySignPool);
            SyncFarmAssemblerRecipes.SyncRecipes(factoryData, packet.AssemblerId, false, false);
            MultiplayerSync.Relay(packet, connection);
        }
    }
}
