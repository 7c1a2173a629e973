/*
 * Packet and handler for a recipe set on one assembler. The recipe id must be 0 or a known recipe,
 * the assembler must exist and its entity must have one specific proto id. The handler then sets
 * the recipe, calls SyncRecipes, and on the host relays the packet to the other peers.
 */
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
            // RecipeId 0 is accepted without a lookup; only positive ids must exist.
            if (packet == null || packet.RecipeId < 0 ||
                (packet.RecipeId > 0 && LDB.recipes.Select(packet.RecipeId) == null) ||
                !MultiplayerTransfers.TryGetAssembler(
                    packet.PlanetId, packet.AssemblerId, out var factory))
                return;
            var factoryData = factory.factory;
            int entityId = factory.assemblerPool[packet.AssemblerId].entityId;
            // Only assemblers whose entity has this proto id are changed.
            if (factoryData.entityPool[entityId].protoId != 6254) return;
            factory.assemblerPool[packet.AssemblerId].SetRecipe(
                packet.RecipeId, factoryData.entitySignPool);
            SyncFarmAssemblerRecipes.SyncRecipes(factoryData, packet.AssemblerId, false, false);
            // Relay only acts on the host.
            MultiplayerSync.Relay(packet, connection);
        }
    }
}
