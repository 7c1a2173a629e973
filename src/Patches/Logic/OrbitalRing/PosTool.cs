using System;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    /// <summary>
    /// Ring geometry. A station ring runs around the planet at a fixed latitude with two track bands:
    /// band 1 (inside, nearer the equator) and band 2 (outside). With a lower station ring, ring 0 lies
    /// north and ring 1 south, their bands 8 and 12 angle units from the equator; without one, the single
    /// ring straddles the equator, band 1 three units north and band 2 three units south. The low tracks
    /// (accelerator 6516, power 6517) run one level below the structure track 6515.
    /// </summary>
    internal static class PosTool
    {
        /// <summary>A position within this many angle units of a band's latitude lies in it.</summary>
        const float BandHalfWidth = 2f;

        internal sealed class OrbitalRingLayout
        {
            /// <summary>Degrees of one grid unit: 1.25 along the surface.</summary>
            internal readonly double AngleUnit;
            /// <summary>Station slots per ring, one per 100 along the equator, at least four.</summary>
            internal readonly int StationCapacity;
            /// <summary>Planets of radius 200 and more carry a second, southern station ring.</summary>
            internal readonly bool HasLowerStationRing;

            internal OrbitalRingLayout(float radius)
            {
                AngleUnit = 1.25 / radius * 180.0 / Math.PI;
                StationCapacity = Math.Max(4, (int)(2.0 * Math.PI * radius / 100.0));
                HasLowerStationRing = radius >= 200f;
            }

            internal int StationRingCount => HasLowerStationRing ? 2 : 1;

            /// <summary>Longitude of a station slot, degrees from +X toward +Z, evenly spaced.</summary>
            internal double GetStationAngle(int index) => index * 360.0 / StationCapacity;

            /// <summary>Each elevator anchor serves a pair of slots and stands at the first of them.</summary>
            internal int MapElevatorAnchorToStationIndex(int anchor) => anchor * 2;

            /// <summary>Signed latitude of a band, in angle units.</summary>
            internal double BandLatitude(int ring, int band) =>
                HasLowerStationRing ? (band == 1 ? 8 : 12) * (ring == 0 ? 1 : -1) : band == 1 ? 3 : -3;
        }

        internal static OrbitalRingLayout GetLayout(PlanetData planet) => new OrbitalRingLayout(GetSurfaceRadius(planet));

        internal static float GetSurfaceRadius(PlanetData planet) => planet.radius;

        /// <summary>The band (1 or 2) and ring a position lies in; (-1, -1) outside every band.</summary>
        internal static (int CoordinateIndex, int RingIndex) CalculateRingPosMark(Vector3 position, OrbitalRingLayout layout)
        {
            if (position.sqrMagnitude <= 0f) return (-1, -1);
            double latitude = Math.Asin(Mathf.Clamp(position.y / position.magnitude, -1f, 1f)) * 180.0 / Math.PI / layout.AngleUnit;
            for (int ring = 0; ring < layout.StationRingCount; ring++)
                for (int band = 1; band <= 2; band++)
                    if (Math.Abs(latitude - layout.BandLatitude(ring, band)) <= BandHalfWidth) return (band, ring);
            return (-1, -1);
        }

        /// <summary>
        /// The orbital track items: coordinateIndex is the band a low track serves (0 for either), band
        /// the height level (1 for the structure track, 0 for the low tracks).
        /// </summary>
        internal static bool TryGetTrackPlacement(int itemId, out int coordinateIndex, out int band)
        {
            (coordinateIndex, band) = itemId switch
            {
                6515 => (0, 1),
                6516 => (1, 0),
                6517 => (2, 0),
                _ => (-1, -1)
            };
            return band >= 0;
        }

        /// <summary>
        /// Rotation of a track: up from the planet centre, heading along the longitude (eastward, or the
        /// way forward points when it is given). At a pole, where no heading exists, rotation is kept.
        /// </summary>
        internal static Quaternion TrackRotation(Vector3 position, Quaternion rotation, Vector3 forward)
        {
            var east = new Vector3(position.z, 0f, -position.x);
            if (east.sqrMagnitude < 1E-10f) return rotation;
            if (Vector3.Dot(forward, east) < 0f) east = -east;
            return Quaternion.LookRotation(east.normalized, position.normalized);
        }

        /// <summary>Moves a position onto the band's latitude, on its own hemisphere's ring, keeping longitude and height.</summary>
        internal static Vector3 BeltShouldBeAdsorb(Vector3 position, Vector3 offset, int band, OrbitalRingLayout layout)
        {
            int ring = layout.HasLowerStationRing && position.y < 0f ? 1 : 0;
            double latitude = layout.BandLatitude(ring, band) * layout.AngleUnit * Math.PI / 180.0;
            double longitude = Math.Atan2(position.z, position.x);
            float radius = position.magnitude;
            return new Vector3((float)(Math.Cos(latitude) * Math.Cos(longitude)), (float)Math.Sin(latitude),
                (float)(Math.Cos(latitude) * Math.Sin(longitude))) * radius + offset;
        }

        /// <summary>The share of inc that goes with amount of count items; both are reduced by what is taken.</summary>
        internal static int split_inc(ref int count, ref int inc, int amount)
        {
            if (count <= 0 || amount <= 0) return 0;
            amount = Math.Min(amount, count);
            int share = (int)((long)inc * amount / count);
            count -= amount;
            inc -= share;
            return share;
        }
    }
}
