using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    internal static partial class StructuralTrackConstruction
    {
        /// <summary>
        /// Reads one track object's links. A linked track of the same band is a peer: ahead in longitude
        /// it is Next, behind it Previous; a second peer on one side, or one at the same longitude, makes
        /// the node not Assignable. Every other link is an external port. Canonical means the links
        /// already are what normalization writes: Next out of slot 0 into its slot 1, Previous into slot 1
        /// from its slot 0, nothing else, the belt joined the same way and the rotation from position.
        /// Unvisited peers are appended to nodes when the lists are given.
        /// </summary>
        static Node ReadNode(PlanetFactory factory, int objectId, List<Node> nodes, HashSet<int> visited)
        {
            var node = new Node { ObjectId = objectId, BeltId = BeltId(factory, objectId), Assignable = true };
            var canonical = true;
            for (var slot = 0; slot < 16; ++slot)
            {
                factory.ReadObjectConn(objectId, slot, out _, out var peer, out _);
                if (peer == 0) continue;
                if (peer == objectId || !StructuralTrackPolicy.IsTrackObject(factory, peer) ||
                    !StructuralTrackPolicy.CanConnect(factory, objectId, peer, out var position, out var peerPosition, out _))
                {
                    node.ExternalPorts |= 1 << slot;
                    continue;
                }
                if (!TryGetDirection(position, peerPosition, out var forward)) node.Assignable = false;
                else if (forward) node.Assignable &= Assign(ref node.Next, peer);
                else node.Assignable &= Assign(ref node.Previous, peer);
                canonical &= slot < 2;
                if (nodes != null && visited.Add(peer)) nodes.Add(new Node { ObjectId = peer });
            }
            node.Canonical = canonical && node.Assignable && node.ExternalPorts == 0 &&
                             PortIs(factory, objectId, 0, true, node.Next, 1) && PortIs(factory, objectId, 1, false, node.Previous, 0) &&
                             (objectId < 0 || NativePortsMatch(factory, node)) && Aligned(factory, objectId);
            return node;
        }

        static bool Assign(ref int side, int peer)
        {
            if (side != 0 && side != peer) return false;
            side = peer;
            return true;
        }

        static bool PortIs(PlanetFactory factory, int objectId, int slot, bool isOutput, int peer, int peerSlot)
        {
            factory.ReadObjectConn(objectId, slot, out var output, out var other, out var otherSlot);
            return other == peer && (peer == 0 || output == isOutput && otherSlot == peerSlot);
        }

        static bool Aligned(PlanetFactory factory, int objectId)
        {
            var rotation = objectId > 0 ? factory.entityPool[objectId].rot : factory.prebuildPool[-objectId].rot;
            return Quaternion.Angle(rotation, PosTool.TrackRotation(Position(factory, objectId), Quaternion.identity, Vector3.zero)) < 0.01f;
        }
    }
}
