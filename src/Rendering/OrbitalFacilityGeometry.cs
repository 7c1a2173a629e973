/*
 * Provides the geometry shared by facilities: indicator seats, named multi-surface assemblies, and
 * support arms from the track to the facility model. Every part passes through AddAssembly or the
 * mesh methods on an OrbitalAttachmentMesh[] detail level indexed by
 * OrbitalFacilityAttachments.Surface. SeatLongitudes picks where the seats go around a facility
 * slot. Support then uses those longitudes to root an arm at each seat and reach up to the nearest
 * model vertex.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering;

// Shared geometry for facility seats, assemblies and support arms.
internal static class OrbitalFacilityGeometry
{
    internal enum SeatState { Unavailable, Vacant, Connected }

    // Accepts the front centre, local across direction, local up, and ring tangent.
    internal static void Seat(OrbitalAttachmentMesh[] surfaces, Vector3 center,
        Vector3 across, Vector3 up, Vector3 along, SeatState state)
    {
        // Vacant falls through to ServiceLight.
        var light = state switch
        {
            SeatState.Unavailable => OrbitalFacilityAttachments.Surface.UnavailableLight,
            SeatState.Connected => OrbitalFacilityAttachments.Surface.ConnectedLight,
            _ => OrbitalFacilityAttachments.Surface.ServiceLight
        };
        // The enum name becomes part of the prototype, so the names are e.g. "seat-Vacant" and
        // "seat-Connected".
        AddAssembly(surfaces, "seat-" + state, center, across, up, along,
            OrbitalFacilityAttachments.Surface.Armor,
            OrbitalFacilityAttachments.Surface.Recess,
            OrbitalFacilityAttachments.Surface.Metal,
            light);
    }

    /// <summary>
    /// The surface enum value is both the array index and part of the prototype name, so surfaces
    /// must cover every value passed.
    /// </summary>
    internal static void AddAssembly(OrbitalAttachmentMesh[] surfaces, string name,
        Vector3 center, Vector3 across, Vector3 up, Vector3 along,
        params OrbitalFacilityAttachments.Surface[] parts)
    {
        // Each listed surface receives the part authored for its detail level.
        foreach (var part in parts)
        {
            var mesh = surfaces[(int)part];
            // Distant meshes get lod1 parts and near meshes lod0; for example, Armor on a distant
            // mesh looks up "power-end-lod1-surface" followed by that surface's number.
            var level = mesh.IsDistant ? 1 : 0;
            mesh.AddPart($"{name}-lod{level}-surface{(int)part}", center, across, up, along);
        }
    }

    internal static Vector2 SeatLongitudes(PlanetFactory factory, int slot)
    {
        return SeatLongitudes(factory.planet, slot);
    }

    internal static Vector2 SeatLongitudes(PlanetData planet, int slot)
    {
        var longitude = OrbitalTextureLayout.FacilityLongitude(planet, slot);
        var center = OrbitalTextureLayout.TrackCenterOnPlanet(
            planet, 0, 1, longitude, TrackDefinition.OrbitalTransportId);
        var radius = new Vector2(center.x, center.z).magnitude;
        // Returns the lower-side longitude in x and the upper-side longitude in y; a side whose
        // first step is already too far stays at the facility longitude.
        var longitudes = new Vector2(longitude, longitude);
        // Step outwards in tenths of a slot while the seat stays within 14.8 m of the facility.
        for (var side = 0; side < 2; side++)
        {
            var direction = side == 0 ? -1f : 1f;
            for (var distance = 1; distance <= 4; distance++)
            {
                var candidateSlot = slot + direction * distance / 10f;
                var candidate = OrbitalTextureLayout.FacilityLongitude(planet, candidateSlot);
                // DeltaAngle wraps the difference into −180 to 180 degrees so seam crossings still
                // measure the short way; the angle times the track radius gives the arc length.
                var degrees = Mathf.DeltaAngle(
                    longitude * Mathf.Rad2Deg, candidate * Mathf.Rad2Deg);
                var separation = Mathf.Abs(degrees) * Mathf.Deg2Rad * radius;
                // Stops at the first step that is too far. For example, with 4 m per tenth, steps
                // at 4, 8 and 12 m are kept and 16 m stops it, giving 0.3 of a slot.
                if (separation > 14.8f) break;
                longitudes[side] = candidate;
            }
        }
        return longitudes;
    }

    // Support arms run from each seat longitude up to the nearest vertex of the facility model.
    internal static IEnumerable<object> Support(
        OrbitalAttachmentMesh[][] levels, PlanetFactory factory,
        int ring, float longitude, EntityData entity, int tracks, Vector2 seatLongitudes)
    {
        var up = entity.pos.normalized;
        // Along is the horizontal tangent at the entity, derived from world up rather than from
        // the track.
        var along = Vector3.Cross(up, Vector3.up).normalized;
        var across = Vector3.Cross(along, up).normalized;
        var model = LDB.models.Select(entity.modelIndex);
        var mesh = model?.prefabDesc?.lodMeshes?[0];
        // Vertices can only be read from a readable mesh, so an unreadable or missing LOD 0 mesh
        // yields no arms.
        if (mesh == null || !mesh.isReadable) yield break;
        var vertices = mesh.vertices;
        for (var band = 1; band <= 2; band++)
        {
            // Tracks is a bitmask: bit 1 selects band 1 and bit 2 selects band 2.
            if ((tracks & band) == 0) continue;
            var bandCenter = OrbitalTextureLayout.TrackCenter(
                factory, ring, band, longitude, TrackDefinition.OrbitalTransportId);
            var lateral = Vector3.Dot(bandCenter - entity.pos, across);
            foreach (var sign in new[] { -1f, 1f })
            {
                var footCenter = OrbitalTextureLayout.TrackCenter(
                    factory, ring, band, sign < 0f ? seatLongitudes.x : seatLongitudes.y, TrackDefinition.OrbitalTransportId);
                var foot = footCenter + footCenter.normalized * 1.32f;
                // The arm aims 30.8 m up and 13.2 m to the seat's side, at the band's lateral
                // offset; the actual root snaps to the model vertex nearest that point.
                var target = entity.pos + up * 30.8f + along * (sign * 13.2f) + across * lateral;
                var root = ClosestVertex(vertices, entity, target);
                var outwardSide = across * (lateral >= 0f ? 1f : -1f);
                var firstLight = Vector3.Lerp(foot, root, 0.38f) + outwardSide * 0.27f;
                var lastLight = Vector3.Lerp(foot, root, 0.65f) + outwardSide * 0.27f;
                foreach (var surfaces in levels)
                {
                    var armor = surfaces[(int)OrbitalFacilityAttachments.Surface.Armor];
                    var recess = surfaces[(int)OrbitalFacilityAttachments.Surface.Recess];
                    recess.BeveledBeam(foot, root, across, 0.44f, 0.48f, 0.08f);
                    // Two lighter carriers bound the channel, and a pad joins the arm to the body.
                    armor.BeveledBeam(foot + across * 0.17f, root + across * 0.17f,
                        across, 0.27f, 0.15f, 0.04f);
                    armor.BeveledBeam(foot - across * 0.17f, root - across * 0.17f,
                        across, 0.27f, 0.15f, 0.04f);
                    armor.BeveledBox(root - up * 0.08f, across, up, along,
                        new Vector3(0.95f, 0.2f, 0.76f), 0.08f);
                    surfaces[(int)OrbitalFacilityAttachments.Surface.Metal]
                        .AddAxialPart("support-hinge", foot, across, up, 1f);
                    surfaces[(int)OrbitalFacilityAttachments.Surface.ConnectedLight]
                        .AddRod("support-light", firstLight, lastLight);
                }
                // Yields once per arm, after all detail levels of that arm are filled.
                yield return null;
            }
        }
    }

    /// <summary>
    /// Works in model space by undoing the entity rotation and offset, then transforms the chosen
    /// vertex back to world space; strict comparison keeps the first vertex on ties, and an empty
    /// array returns entity.pos.
    /// </summary>
    static Vector3 ClosestVertex(Vector3[] vertices, EntityData entity, Vector3 target)
    {
        var local = Quaternion.Inverse(entity.rot) * (target - entity.pos);
        var distance = float.PositiveInfinity; var result = Vector3.zero;
        foreach (var vertex in vertices)
        {
            var span = (vertex - local).sqrMagnitude;
            if (span >= distance) continue;
            distance = span; result = vertex;
        }
        return entity.pos + entity.rot * result;
    }
}
