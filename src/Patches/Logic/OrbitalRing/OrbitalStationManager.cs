using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    /// <summary>
    /// The ring data of each planet, read from what stands on it: the facilities at the station slots of
    /// PosTool's layout, and which track bands close around the planet. It is read again at most once a
    /// frame, and at once after a track chain changed (OrbitalConnect); each ring keeps its storage.
    /// </summary>
    internal sealed class OrbitalStationManager
    {
        internal static OrbitalStationManager Instance { get; } = new OrbitalStationManager();

        readonly Dictionary<int, PlanetOrbitalRingData> planets = new Dictionary<int, PlanetOrbitalRingData>();

        /// <summary>Null for a planet with no factory and no data kept.</summary>
        internal PlanetOrbitalRingData GetPlanetOrbitalRingData(int planetId)
        {
            planets.TryGetValue(planetId, out var data);
            var factory = GameMain.galaxy?.PlanetById(planetId)?.factory;
            if (factory == null) return data;
            if (data == null) planets[planetId] = data = new PlanetOrbitalRingData();
            if (data.Stale || data.Frame != Time.frameCount) data.Read(factory);
            return data;
        }

        internal void MarkChanged(int planetId)
        {
            if (planets.TryGetValue(planetId, out var data)) data.Stale = true;
        }
    }

    internal sealed class PlanetOrbitalRingData
    {
        internal readonly List<EquatorRing> Rings = new List<EquatorRing>();
        internal int Frame = -1;
        internal bool Stale;

        internal void Read(PlanetFactory factory)
        {
            var layout = PosTool.GetLayout(factory.planet);
            while (Rings.Count > layout.StationRingCount) Rings.RemoveAt(Rings.Count - 1);
            while (Rings.Count < layout.StationRingCount) Rings.Add(new EquatorRing());
            foreach (var ring in Rings) ring.Reset(layout.StationCapacity);
            var walked = new HashSet<int>();
            for (int entityId = 1; entityId < factory.entityCursor; entityId++)
            {
                ref var entity = ref factory.entityPool[entityId];
                if (entity.id != entityId) continue;
                if (entity.stationId > 0 || entity.assemblerId > 0) PlaceFacility(layout, entityId, entity);
                else if (entity.beltId > 0 && StructuralTrackPolicy.IsTrackItem(entity.protoId)) ReadChain(factory, layout, entityId, walked);
            }
            Frame = Time.frameCount;
            Stale = false;
        }

        /// <summary>A facility takes the slot whose seat (mid-ring latitude, slot longitude) lies within two angle units.</summary>
        void PlaceFacility(PosTool.OrbitalRingLayout layout, int entityId, EntityData entity)
        {
            var direction = entity.pos.normalized;
            for (int ring = 0; ring < Rings.Count; ring++)
            {
                double latitude = (layout.BandLatitude(ring, 1) + layout.BandLatitude(ring, 2)) / 2 * layout.AngleUnit * Math.PI / 180.0;
                for (int slot = 0; slot < layout.StationCapacity; slot++)
                {
                    double longitude = layout.GetStationAngle(slot) * Math.PI / 180.0;
                    var seat = new Vector3((float)(Math.Cos(latitude) * Math.Cos(longitude)), (float)Math.Sin(latitude), (float)(Math.Cos(latitude) * Math.Sin(longitude)));
                    if (Vector3.Angle(direction, seat) > 2 * layout.AngleUnit) continue;
                    var type = entity.stationId > 0 ? EquatorRing.StationType.Station
                        : entity.protoId == 6259 ? EquatorRing.StationType.Tianshu : EquatorRing.StationType.Assembler;
                    int objectId = type == EquatorRing.StationType.Station ? entity.stationId : type == EquatorRing.StationType.Assembler ? entity.assemblerId : entityId;
                    Rings[ring].Slots[slot] = (objectId, type, entityId);
                    return;
                }
            }
        }

        /// <summary>
        /// Follows the track's outputs through tracks of the same item; a chain that comes back to its
        /// start after turning once around the planet completes the band of each of its tracks. Each
        /// track is followed once a read: walked holds the tracks whose chains are already accounted
        /// for. A walk that joins such a track, or a loop the start is not on, completes nothing (its
        /// loop's own tracks are followed from themselves).
        /// </summary>
        void ReadChain(PlanetFactory factory, PosTool.OrbitalRingLayout layout, int start, HashSet<int> walked)
        {
            if (walked.Contains(start)) return;
            var item = factory.entityPool[start].protoId;
            var path = new List<int> { start };
            var onPath = new HashSet<int> { start };
            var turned = 0f;
            for (int current = start; ;)
            {
                int next = 0;
                for (int slot = 0; slot < 4 && next == 0; slot++)
                {
                    factory.ReadObjectConn(current, slot, out bool isOutput, out int other, out _);
                    if (isOutput && other > 0 && factory.entityPool[other].protoId == item) next = other;
                }
                if (next == 0 || walked.Contains(next)) break;
                turned += Mathf.DeltaAngle(Longitude(factory.entityPool[current].pos), Longitude(factory.entityPool[next].pos));
                if (next == start)
                {
                    if (Mathf.Abs(turned) > 180f)
                        foreach (int track in path)
                        {
                            var (band, ringIndex) = PosTool.CalculateRingPosMark(factory.entityPool[track].pos, layout);
                            if (band >= 0) Complete(Rings[ringIndex], band, item);
                        }
                    break;
                }
                if (!onPath.Add(next))
                {
                    int seen = path.IndexOf(next);
                    path.RemoveRange(seen, path.Count - seen);
                    break;
                }
                path.Add(next);
                current = next;
            }
            walked.UnionWith(path);
        }

        static float Longitude(Vector3 position) => Mathf.Atan2(position.x, position.z) * Mathf.Rad2Deg;

        static void Complete(EquatorRing ring, int band, int item)
        {
            if (item == 6516) ring.isLowInsideRingComplete = true;
            else if (item == 6517) ring.isLowOutsideRingComplete = true;
            else if (band == 1) ring.isInsideRingComplete = true;
            else ring.isOutsideRingComplete = true;
        }
    }

    internal sealed class EquatorRing
    {
        internal enum StationType
        {
            None,
            Station,
            Assembler,
            SynapticLathe,
            Tianshu,
            Maoshan
        }

        internal (int ObjectId, StationType Type, int EntityId)[] Slots = new (int, StationType, int)[0];
        internal bool isInsideRingComplete;
        internal bool isOutsideRingComplete;
        internal bool isLowInsideRingComplete;
        internal bool isLowOutsideRingComplete;
        internal readonly OrbitalRingStorage orbitalRingStorage = new OrbitalRingStorage();

        internal int Capacity => Slots.Length;

        internal void Reset(int capacity)
        {
            Slots = new (int, StationType, int)[capacity];
            isInsideRingComplete = isOutsideRingComplete = isLowInsideRingComplete = isLowOutsideRingComplete = false;
        }

        /// <summary>
        /// Slot i's facility with the one of its pair's other slot (slots 2k and 2k+1 share an elevator
        /// anchor): (partner object id, object id, type, entity id). The object id is the station id of a
        /// station, the assembler id of an assembler, and the entity id otherwise.
        /// </summary>
        internal (int, int, StationType, int) GetPair(int i)
        {
            int partner = (i ^ 1) < Slots.Length ? Slots[i ^ 1].ObjectId : 0;
            return (partner, Slots[i].ObjectId, Slots[i].Type, Slots[i].EntityId);
        }

        /// <summary>One of the structure bands closes around the planet.</summary>
        internal bool IsOneFull() => isInsideRingComplete || isOutsideRingComplete;

        /// <summary>Both structure bands close around the planet.</summary>
        internal bool IsAllFull() => isInsideRingComplete && isOutsideRingComplete;

        /// <summary>The entity of the first assembler slot that is a particle collider (6265), or 0.</summary>
        internal int FindParticleColliderEntity(PlanetFactory factory)
        {
            foreach (var slot in Slots)
                if (slot.Type == StationType.Assembler && slot.EntityId > 0 && slot.EntityId < factory.entityCursor &&
                    factory.entityPool[slot.EntityId].id == slot.EntityId && factory.entityPool[slot.EntityId].protoId == 6265)
                    return slot.EntityId;
            return 0;
        }
    }

    /// <summary>
    /// The items a complete ring holds: per item its count and spray points, the custom limits, and per
    /// station whether each of its five storage slots is shared.
    /// </summary>
    internal sealed class OrbitalRingStorage
    {
        internal readonly Dictionary<int, int[]> storageItem = new();
        internal readonly Dictionary<int, int> storageLimit = new();
        internal readonly Dictionary<int, StationStoreIsShares> storageShare = new();

        /// <summary>Items, limits and shares, each as a count and then its entries.</summary>
        internal void Export(BinaryWriter w)
        {
            lock (storageItem)
            {
                w.Write(storageItem.Count);
                foreach (var item in storageItem) { w.Write(item.Key); w.Write(item.Value[0]); w.Write(item.Value[1]); }
                w.Write(storageLimit.Count);
                foreach (var limit in storageLimit) { w.Write(limit.Key); w.Write(limit.Value); }
                w.Write(storageShare.Count);
                foreach (var share in storageShare)
                {
                    w.Write(share.Key);
                    for (int slot = 0; slot < StationStoreIsShares.SlotCount; slot++) w.Write(share.Value[slot]);
                }
            }
        }

        internal void Import(BinaryReader r)
        {
            lock (storageItem)
            {
                storageItem.Clear();
                storageLimit.Clear();
                storageShare.Clear();
                for (int n = r.ReadInt32(); n > 0; n--) storageItem[r.ReadInt32()] = new[] { r.ReadInt32(), r.ReadInt32() };
                for (int n = r.ReadInt32(); n > 0; n--) storageLimit[r.ReadInt32()] = r.ReadInt32();
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var share = storageShare[r.ReadInt32()] = new StationStoreIsShares();
                    for (int slot = 0; slot < StationStoreIsShares.SlotCount; slot++) share[slot] = r.ReadBoolean();
                }
            }
        }
    }

    /// <summary>Whether each of a station's five storage slots is shared with the ring.</summary>
    internal sealed class StationStoreIsShares
    {
        internal const int SlotCount = 5;
        private readonly bool[] shares = new bool[SlotCount];

        internal bool this[int slot]
        {
            get => shares[slot];
            set => shares[slot] = value;
        }
    }
}
