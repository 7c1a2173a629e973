/*
 * Maps points on orbital rings to facility coordinates and back, decides which station slots are
 * open, and sizes texture repeats along a band. Station angles come from the PosTool layout and
 * are cached per planet, rebuilt when the layout's count, angle unit or lower-ring flag changes.
 * FacilityCoordinate turns a position into slot plus fraction; FacilityLongitude does the inverse.
 * FromBand gives the repeat layout for a band, and TrackCenterOnPlanet places a track point on a
 * ring.
 */
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering;

internal readonly struct OrbitalTextureLayout
{
    internal const float CoordinatePeriod = 512f;
    internal const int RepeatsPerFacility = 10;
    internal readonly int RepeatCount;
    internal readonly float RepeatLength;
    internal readonly float UvScale;

    private OrbitalTextureLayout(double circumference, int facilityCount)
    {
        // Ten repeats per facility; 12 facilities give 120 repeats and a UvScale of 120 / 512.
        // checked makes overflow throw.
        RepeatCount = checked(facilityCount * RepeatsPerFacility);
        RepeatLength = (float)(circumference / RepeatCount);
        UvScale = RepeatCount / CoordinatePeriod;
    }

    private sealed class FacilityAngles
    {
        internal readonly int Count;
        internal readonly double AngleUnit;
        internal readonly bool HasLowerStationRing;
        internal readonly double[] Degrees;

        internal FacilityAngles(PosTool.OrbitalRingLayout layout)
        {
            Count = layout.StationCapacity;
            AngleUnit = layout.AngleUnit;
            HasLowerStationRing = layout.HasLowerStationRing;
            // The extra 360 entry lets slot + 1 always index a valid upper bound.
            Degrees = new double[Count + 1];
            for (int i = 0; i < Count; i++) Degrees[i] = layout.GetStationAngle(i);
            Degrees[Count] = 360.0; // half-open by construction
        }
    }

    private static readonly ConditionalWeakTable<PlanetData, FacilityAngles>
        angles = new();

    private static FacilityAngles GetFacilityAngles(PlanetData planet)
    {
        if (planet == null) throw new ArgumentNullException(nameof(planet));
        var layout = PosTool.GetLayout(planet);
        // A cached entry is reused only while all three layout values still match.
        if (!angles.TryGetValue(planet, out var cached)
            || cached.Count != layout.StationCapacity
            || cached.AngleUnit != layout.AngleUnit
            || cached.HasLowerStationRing != layout.HasLowerStationRing)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the stale entry goes first.
            angles.Remove(planet);
            cached = new FacilityAngles(layout);
            angles.Add(planet, cached);
        }
        return cached;
    }

    // Each continuous coordinate is [slot, nextSlot); arc length is
    // proportional to its actual angle.
    internal static float FacilityCoordinate(PlanetData planet,
        Vector3 position)
    {
        var layout = GetFacilityAngles(planet);
        // Atan2 in the x-z plane gives -180 to 180 degrees, shifted below into 0 to 360.
        double degrees = Math.Atan2(position.z, position.x) * 180.0 / Math.PI;
        if (double.IsNaN(degrees))
            throw new InvalidOperationException(
                "Track longitude must be finite.");
        if (degrees < 0.0) degrees += 360.0;
        // Starts from an even-spacing guess and walks to the true slot; with 12 slots, 95 degrees
        // guesses slot 3, and if slots 3 and 4 start at 90 and 120 the result is 3 + 5/30 ≈ 3.167.
        int slot = Math.Min(layout.Count - 1,
            (int)(degrees * layout.Count / 360.0));
        while (slot > 0 && degrees < layout.Degrees[slot]) slot--;
        while (slot + 1 < layout.Count
            && degrees >= layout.Degrees[slot + 1]) slot++;
        double fraction = (degrees - layout.Degrees[slot])
            / (layout.Degrees[slot + 1] - layout.Degrees[slot]);
        return (float)(slot + fraction);
    }

    internal static float FacilityLongitude(
        PlanetData planet, float facilityCoordinate)
    {
        var layout = GetFacilityAngles(planet);
        // This wraps negative and overlarge coordinates; with 12 slots, -0.5 becomes 11.5. A tiny
        // negative coordinate rounds up to 12 in the wrap, which the modulo turns back into 0.
        float periodic = Mathf.Repeat(facilityCoordinate, layout.Count) % layout.Count;
        int slot = Mathf.FloorToInt(periodic);
        // The sentinel keeps slot + 1 valid for the last slot.
        double span = layout.Degrees[slot + 1] - layout.Degrees[slot];
        double degrees = layout.Degrees[slot] + span * (periodic - slot);
        return (float)degrees * Mathf.Deg2Rad;
    }

    internal static bool IsFacilitySlotAvailable(
        PlanetData planet, int ring, int slot)
    {
        var layout = PosTool.GetLayout(planet);
        if (ring < 0 || ring >= layout.StationRingCount
            || slot < 0 || slot >= layout.StationCapacity) return false;
        var data = OrbitalStationManager.Instance
            .GetPlanetOrbitalRingData(planet.id);
        if (data == null || ring >= data.Rings.Count) return false;
        // A ring with every station filled leaves every slot available.
        if (data.Rings[ring].IsAllFull()) return true;
        int knownSlot = slot / 2;
        // Otherwise the slot is open only if elevator anchor slot / 2 maps back to it; slot 5
        // checks anchor 2.
        return layout.MapElevatorAnchorToStationIndex(knownSlot) == slot;
    }

    internal static OrbitalTextureLayout FromBand(PlanetData planet, int itemId,
        int band, float centerHeight)
    {
        if (band is not 1 and not 2)
            throw new ArgumentOutOfRangeException(nameof(band));
        if (!PosTool.TryGetTrackPlacement(itemId, out _, out int placementBand))
            throw new ArgumentOutOfRangeException(nameof(itemId));
        var layout = PosTool.GetLayout(planet);
        // The pitch is 8 or 12 units with a lower station ring and 3 without, scaled by AngleUnit
        // into degrees; its cosine shrinks the circumference.
        double stationPitch = layout.HasLowerStationRing
            ? (band == 1 ? 8 : 12) : 3;
        double angle = stationPitch * layout.AngleUnit * Math.PI / 180.0;
        double radius = PosTool.GetSurfaceRadius(planet) + 0.2
            + placementBand * 1.3333333 + centerHeight;
        double circumference = 2.0 * Math.PI * radius * Math.Cos(angle);
        if (double.IsNaN(circumference) || double.IsInfinity(circumference)
            || circumference <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(planet));
        return new OrbitalTextureLayout(circumference, layout.StationCapacity);
    }

    /// <summary>
    /// Converts world distance into repeats; half a RepeatLength gives 0.5.
    /// </summary>
    internal float DistanceToPhase(float worldDistance)
        => worldDistance / RepeatLength;

    internal static Vector3 TrackCenter(PlanetFactory factory,
        int ring, int band, float longitude, int itemId)
    {
        return TrackCenterOnPlanet(factory.planet, ring, band,
            longitude, itemId);
    }

    internal static Vector3 TrackCenterOnPlanet(PlanetData planet,
        int ring, int band, float longitude, int itemId)
    {
        if (!PosTool.TryGetTrackPlacement(itemId, out _, out int placementBand))
            throw new ArgumentOutOfRangeException(nameof(itemId));
        float radius = PosTool.GetSurfaceRadius(planet)
            + 0.2f + placementBand * 1.3333333f;
        // Ring 0 leans to positive y, every other ring to negative y.
        float hemisphere = ring == 0 ? 1f : -1f;
        Vector3 direction = new Vector3(
            Mathf.Cos(longitude), hemisphere * 0.05f,
            Mathf.Sin(longitude)).normalized;
        Vector3 native = direction * radius;
        Vector3 adsorbed = PosTool.BeltShouldBeAdsorb(native,
            Vector3.zero, band, PosTool.GetLayout(planet));
        // The final point is pushed outward along the radial by the item's center height, or not
        // at all when it has none.
        float centerHeight =
            TrackDefinition.Get(itemId)?.CenterHeight ?? 0f;
        return adsorbed + adsorbed.normalized * centerHeight;
    }
}
