/*
 * Builds the housing geometry for the accelerator and power bays that sit on a ring track beside a
 * tower entity. It also adds the collider's port saddle and transfer tubes when the entity is the
 * collider tower. Each public entry first calls TryFrame to measure the entity against the track
 * and produce a BayFrame. A BayFrame is a local basis (centre, track direction, radial up, side
 * facing away from the tower) plus the span length. The housing builders place every part through
 * that frame, once per detail level. MountingDepth and TransferCurve are the shared helpers that
 * seat fixtures on the tower and bend cables and tubes between bay and tower.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering;

// Housings for accelerator, collider and power bays along the ring tracks.
internal static class OrbitalFacilityBays
{
    /// <summary>
    /// Yields null once after each detail level is filled, so a caller can advance one level per
    /// step; if the frame cannot be measured it yields nothing at all.
    /// </summary>
    internal static IEnumerable<object> Beam(OrbitalAttachmentMesh[][] levels, PlanetFactory factory,
        int ring, float longitude, EntityData entity)
    {
        // Uses band 1 with a 1.4 m envelope; a failed measurement ends the iterator before any
        // surface is touched.
        if (!TryFrame(factory, ring, band: 1, longitude, TrackDefinition.OrbitalInteriorTransportId, entity, 1.4f, out var frame))
            yield break;
        // Collider ports only exist on the collider tower.
        var tower = entity.protoId == 6265 ? new OrbitalTrackIntersection.TowerSurface(entity) : null;
        foreach (var surfaces in levels)
        {
            AcceleratorHousing(surfaces, frame);
            if (tower != null)
            {
                ColliderPortSaddle(surfaces, tower, frame);
                ColliderTransfer(surfaces, tower, frame);
            }
            yield return null;
        }
    }

    /// <summary>
    /// Fills one detail level: an armoured shell and a 1.16 m lining along the whole span, a seam,
    /// a cap at each end and two light strips.
    /// </summary>
    static void AcceleratorHousing(OrbitalAttachmentMesh[] surfaces, BayFrame frame)
    {
        var armor = surfaces[(int)OrbitalFacilityAttachments.Surface.Armor];
        var recess = surfaces[(int)OrbitalFacilityAttachments.Surface.Recess];
        var light = surfaces[(int)OrbitalFacilityAttachments.Surface.BeamLight];
        armor.AddAxialPart("accelerator-shell", frame.Center, frame.Along, frame.Up, frame.Length);
        armor.TubeLining(frame.Center, frame.Along, frame.Up, 1.16f, frame.Length);
        recess.AddAxialPart("accelerator-seam", frame.Center, frame.Along, frame.Up, 1f);
        // Runs once per end; multiplying by end mirrors the cap position and flips its along axis
        // so both caps face away from the centre.
        foreach (var end in new[] { -1f, 1f })
        {
            // Pulls each cap in by 0.11 m so it sits just inside the measured span.
            var position = frame.Point(0f, 0f, end * (frame.Length * 0.5f - 0.11f));
            OrbitalFacilityGeometry.AddAssembly(surfaces, "accelerator-end",
                position, frame.Outward, frame.Up, frame.Along * end,
                OrbitalFacilityAttachments.Surface.Armor,
                OrbitalFacilityAttachments.Surface.Recess,
                OrbitalFacilityAttachments.Surface.Metal);
            // Here end picks the height (±0.4 m), not the end, so the result is two strips, one
            // above and one below, each running from -0.43 to +0.43 of the length.
            var openingInner = frame.Point(1.2f, end * 0.4f, -frame.Length * 0.43f);
            var openingOuter = frame.Point(1.2f, end * 0.4f, frame.Length * 0.43f);
            light.AddRod("accelerator-light", openingInner, openingOuter);
        }
    }

    /// <summary>
    /// Same per-level yielding as Beam, but on band 2 with a tighter 0.95 m envelope; the tower
    /// surface is always built because every power bay feeds cables into its tower.
    /// </summary>
    internal static IEnumerable<object> Power(OrbitalAttachmentMesh[][] levels,
        PlanetFactory factory, int ring, float longitude, EntityData entity)
    {
        if (!TryFrame(factory, ring, band: 2, longitude,
                TrackDefinition.OrbitalPhotoncatapultId, entity, 0.95f, out var frame))
            yield break;
        var tower = new OrbitalTrackIntersection.TowerSurface(entity);
        foreach (var surfaces in levels)
        {
            PowerHousing(surfaces, frame, tower);
            yield return null;
        }
    }

    static void PowerHousing(OrbitalAttachmentMesh[] surfaces, BayFrame frame,
        OrbitalTrackIntersection.TowerSurface tower)
    {
        var armor = surfaces[(int)OrbitalFacilityAttachments.Surface.Armor];
        var structure = surfaces[(int)OrbitalFacilityAttachments.Surface.Metal];
        var recess = surfaces[(int)OrbitalFacilityAttachments.Surface.Recess];
        var bushing = surfaces[(int)OrbitalFacilityAttachments.Surface.Ceramic];
        var cable = surfaces[(int)OrbitalFacilityAttachments.Surface.Conductor];
        var panel = surfaces[(int)OrbitalFacilityAttachments.Surface.PowerPanel];
        var light = surfaces[(int)OrbitalFacilityAttachments.Surface.PowerLight];
        // The recess box is the full-length backing; the two armour boxes cover it at 92% length,
        // leaving the recess visible as a gap between them.
        recess.BeveledBox(frame.Center, frame.Outward, frame.Up, frame.Along,
            new Vector3(1.8f, 1.15f, frame.Length), 0.18f);
        armor.BeveledBox(frame.Point(-0.02f, 0.35f, 0f), frame.Outward, frame.Up, frame.Along,
            new Vector3(1.64f, 0.5f, frame.Length * 0.92f), 0.15f);
        armor.BeveledBox(frame.Point(-0.02f, -0.4f, 0f), frame.Outward, frame.Up, frame.Along,
            new Vector3(1.58f, 0.38f, frame.Length * 0.92f), 0.12f);
        foreach (var side in new[] { -1f, 1f })
        {
            structure.BeveledBox(frame.Point(0.9f, side * 0.37f, 0f), frame.Outward, frame.Up, frame.Along,
                new Vector3(0.045f, 0.07f, frame.Length * 0.8f), 0.02f);
            // Power end caps are inset by 0.08 m and flipped per side, the same scheme as the
            // accelerator caps.
            var end = frame.Point(0f, 0f, side * (frame.Length * 0.5f - 0.08f));
            OrbitalFacilityGeometry.AddAssembly(surfaces, "power-end", end,
                frame.Outward, frame.Up, frame.Along * side,
                OrbitalFacilityAttachments.Surface.Armor,
                OrbitalFacilityAttachments.Surface.Metal,
                OrbitalFacilityAttachments.Surface.Ceramic,
                OrbitalFacilityAttachments.Surface.Conductor);
        }
        // Outward is ±Cross(Along, Up) depending on which side the tower is; a negative dot means
        // a mirrored basis, so the reflected panel variant is used to keep the panel from
        // appearing inverted.
        var mirrorPointsInward = Vector3.Dot(
            Vector3.Cross(frame.Along, frame.Up), frame.Outward) < 0f;
        panel.AddPart(mirrorPointsInward ? "power-panel-reflected" : "power-panel",
            frame.Point(0.934f, 0f, 0f), frame.Along * (frame.Length * 0.9f),
            frame.Up * 0.74f, frame.Outward);
        foreach (var side in new[] { -1f, 1f })
        {
            var statusCenter = frame.Point(0.95f, 0.18f, side * frame.Length * 0.46f);
            // Status assemblies use the horizontal direction Cross(Up, Outward) as their across
            // axis and face outward, one near each end at 0.46 of the length.
            OrbitalFacilityGeometry.AddAssembly(surfaces, "power-status",
                statusCenter, Vector3.Cross(frame.Up, frame.Outward).normalized,
                frame.Up, frame.Outward,
                OrbitalFacilityAttachments.Surface.Metal,
                OrbitalFacilityAttachments.Surface.PowerLight);
        }
        var station = frame.Station;
        var stationNormal = station.normalized;
        var stationTangent = Vector3.ProjectOnPlane(frame.Outward, stationNormal).normalized;
        // The gantry height is the bay centre's height above the tower position, measured along
        // the tower's radial direction, plus 3.25 m; the band wraps 20 degrees of the tower at
        // that height.
        var gantryHeight = Vector3.Dot(frame.Center - frame.Station, stationNormal) + 3.25f;
        var gantryRadius = tower.Radius(gantryHeight, stationTangent);
        armor.ArcBand(frame.Station + stationNormal * gantryHeight,
            stationNormal, stationTangent, gantryRadius - 0.05f, gantryRadius + 0.2f,
            0.58f, 20f * Mathf.Deg2Rad, 12);
        // Three cables sit at -0.51, 0 and +0.51 m along the track (0.3645 × 1.4).
        foreach (var lateral in new[] { -0.3645f, 0f, 0.3645f })
        {
            var offset = frame.Along * (lateral * 1.4f);
            // Each terminal is pushed out to whichever is farther, the tower surface at its offset
            // or the band's outer edge, so it neither sinks into the tower nor sits inside the
            // band.
            var depth = MountingDepth(tower, gantryHeight, stationTangent, offset, gantryRadius + 0.2f);
            var fixtureCenter = frame.Station + stationNormal * gantryHeight + offset +
                stationTangent * depth;
            var contact = frame.Point(0.65f, 0.64f, lateral * 1.4f);

            // A cable runs from the housing contact to a terminal fixed on the tower.
            var points = TransferCurve(contact,
                contact + stationNormal * 0.65f + stationTangent * 0.25f,
                fixtureCenter + stationTangent * 0.6f, fixtureCenter);
            cable.Sweep(points, frame.Along, 0.055f);
            // Points 3 and 5 straddle point 4 (t = 4/24), so their difference is the cable
            // direction where the bushing sits.
            var axis = (points[5] - points[3]).normalized;
            bushing.AddAxialPart("power-bushing", points[4], axis, frame.Along, 1f);
            armor.BeveledBox(fixtureCenter - stationTangent * 0.03f, frame.Along, stationNormal,
                stationTangent, new Vector3(0.35f, 0.42f, 0.24f), 0.06f);
            structure.AddAxialPart("power-contact", contact, stationNormal, frame.Along, 1f);
            light.AddAxialPart("power-terminal-light",
                fixtureCenter + stationTangent * 0.115f, stationTangent, stationNormal, 1f);
        }
    }

    // A saddle band around the tower carrying the collider ports.
    static void ColliderPortSaddle(OrbitalAttachmentMesh[] surfaces,
        OrbitalTrackIntersection.TowerSurface tower, BayFrame frame)
    {
        var station = frame.Station.normalized;
        var outward = Vector3.ProjectOnPlane(frame.Outward, station).normalized;
        // The 2.8 m rise matches portHeight in ColliderTransfer, so the ports land on this saddle.
        var height = Vector3.Dot(frame.Center - frame.Station, station) + 2.8f;
        var radius = tower.Radius(height, outward);
        var center = frame.Station + station * height;
        var armor = surfaces[(int)OrbitalFacilityAttachments.Surface.Armor];
        var recess = surfaces[(int)OrbitalFacilityAttachments.Surface.Recess];
        const float arc = 55f * Mathf.Deg2Rad;
        // The armour band runs from 0.08 m inside to 0.2 m outside the tower surface; radius + 0.2
        // is the saddle radius that ColliderTransfer mounts against.
        armor.ArcBand(center, station, outward, radius - 0.08f, radius + 0.2f,
            0.86f, arc, 16);
        foreach (var side in new[] { -1f, 1f })
        {
            // The two grooves sit 0.28 m above and below the band's centre and span 0.18 to 0.22 m
            // out, straddling the armour's outer face.
            recess.ArcBand(center + station * (side * 0.28f), station, outward,
                radius + 0.18f, radius + 0.22f, 0.07f, arc, 16);
        }
    }

    // The ports, their housings on the bay, and a transfer tube between them.
    static void ColliderTransfer(OrbitalAttachmentMesh[] surfaces,
        OrbitalTrackIntersection.TowerSurface tower, BayFrame frame)
    {
        var armor = surfaces[(int)OrbitalFacilityAttachments.Surface.Armor];
        var recess = surfaces[(int)OrbitalFacilityAttachments.Surface.Recess];
        var metal = surfaces[(int)OrbitalFacilityAttachments.Surface.Metal];
        var lights = new[]
        {
            surfaces[(int)OrbitalFacilityAttachments.Surface.BeamGuide0],
            surfaces[(int)OrbitalFacilityAttachments.Surface.BeamGuide1],
            surfaces[(int)OrbitalFacilityAttachments.Surface.BeamGuide2]
        };
        var station = frame.Station.normalized;
        var outward = Vector3.ProjectOnPlane(frame.Outward, station).normalized;
        var bayHeight = Vector3.Dot(frame.Center - frame.Station, station);
        var portHeight = bayHeight + 2.8f;
        // This is the saddle's outer radius, the surface the ports are seated on.
        var portSaddleRadius = tower.Radius(portHeight, outward) + 0.2f;
        foreach (var aft in new[] { true, false })
        {
            // The aft pass (+1) builds the injection port and the other pass (-1) builds the
            // extraction port, mirrored 0.85 m along the track.
            var side = aft ? 1f : -1f;

            var lateral = frame.Along * (side * 0.85f);
            var depth = MountingDepth(tower, portHeight, outward, lateral, portSaddleRadius);
            var position = frame.Station + station * portHeight + lateral + outward * depth;
            var prototype = aft ? "collider-injection-port" : "collider-extraction-port";
            OrbitalFacilityGeometry.AddAssembly(surfaces, prototype, position,
                frame.Along, station, outward,
                OrbitalFacilityAttachments.Surface.Armor,
                OrbitalFacilityAttachments.Surface.Recess,
                OrbitalFacilityAttachments.Surface.Metal);

            var neck = position + outward * 0.72f;
            // Caps how far each housing sits from the bay centre, e.g. with a 10 m span, min(3.2,
            // 3.8) = 3.2 m; with a 6 m span, 2.28 m.
            var maximumSpan = Mathf.Min(3.2f, frame.Length * 0.38f);
            var housingCenter = frame.Point(1.04f, 0.92f, side * maximumSpan);
            // The housing sits on the upper outer corner, so its normal points diagonally between
            // Outward and Up in the 1.04 : 0.92 ratio.
            var obliqueNormal = (frame.Outward * 1.04f + frame.Up * 0.92f).normalized;
            var obliqueAcross = Vector3.Cross(obliqueNormal, frame.Along).normalized;
            // Sinking the 0.37 m-deep box by 0.19 m along the normal brings its outer face to
            // about housingCenter.
            armor.BeveledBox(housingCenter - obliqueNormal * 0.19f,
                frame.Along, obliqueAcross, obliqueNormal,
                new Vector3(1.12f, 0.54f, 0.37f), 0.065f);
            recess.AddAxialPart("collider-neck", housingCenter, frame.Along, frame.Up, 1f);
            // Offsetting by side × 0.24 moves the flange toward the bay centre on both sides.
            metal.AddAxialPart("collider-flange", housingCenter - frame.Along * (side * 0.24f),
                frame.Along, frame.Up, 1f);

            // For a 3.2 m span, min(2.048, 1.85) = 1.85 m, the distance the tube runs parallel to
            // the track before bending.
            var elbow = Mathf.Min(maximumSpan * 0.64f, 1.85f);
            // The aft tube is ordered neck to housing and the other is ordered housing to neck.
            // The controls leave the neck straight outward and enter the housing from the centre
            // side, so both tubes keep the same shape while their sample order is reversed.
            var first = aft ? neck : housingCenter;
            var firstControl = aft ? neck + outward * 1.5f : housingCenter + frame.Along * elbow;
            var lastControl = aft ? housingCenter - frame.Along * elbow : neck + outward * 1.5f;
            var last = aft ? housingCenter : neck;
            var points = TransferCurve(first, firstControl, lastControl, last);
            armor.Sweep(points, station, 0.15f);
            for (var marker = 0; marker < 4; marker++)
            {
                // Markers sit on samples 2, 8, 14 and 20; neighbours index ± 1 stay inside the 25
                // samples, giving a central-difference axis.
                var index = 2 + marker * 6;
                var axis = (points[index + 1] - points[index - 1]).normalized;
                // Each marker has a metal ring and a light cycling through the three colours.
                metal.AddAxialPart("collider-marker-metal", points[index], axis, station, 1f);
                // Four markers over three colours give guides 0, 1, 2, 0 in sample order.
                lights[marker % 3].AddAxialPart("collider-marker-light", points[index], axis, station, 1f);
            }
        }
    }

    /// <summary>
    /// Returns how far out along outward a fixture at lateralOffset must sit. For a 3 m saddle and
    /// a 0.85 m offset, the circle term is √(9 − 0.7225) ≈ 2.88, and the result is that or the
    /// tower radius + 0.2, whichever is larger.
    /// </summary>
    static float MountingDepth(OrbitalTrackIntersection.TowerSurface tower, float height,
        Vector3 outward, Vector3 lateralOffset, float saddleRadius)
    {
        var stand = tower.Radius(height, outward, lateralOffset) + 0.2f;
        // The clamp gives zero when the offset exceeds the saddle radius, which leaves the tower
        // clearance in charge.
        var plateRadius = Mathf.Sqrt(
            Mathf.Max(0f, saddleRadius * saddleRadius - lateralOffset.sqrMagnitude));
        return Mathf.Max(stand, plateRadius);
    }

    /// <summary>
    /// Samples a cubic Bézier curve at 25 evenly spaced t values. The curve starts exactly at first
    /// and ends exactly at last, leaving each end toward its neighbouring control point.
    /// </summary>
    static Vector3[] TransferCurve(Vector3 first, Vector3 firstControl,
        Vector3 lastControl, Vector3 last)
    {
        var points = new Vector3[25];
        for (var i = 0; i < points.Length; i++)
        {
            var t = i / (float)(points.Length - 1);
            var inverse = 1f - t;
            points[i] = first * (inverse * inverse * inverse) +
                firstControl * (3f * inverse * inverse * t) +
                lastControl * (3f * inverse * t * t) +
                last * (t * t * t);
        }
        return points;
    }

    /// <summary>
    /// Fields are set once in the constructor; Point expresses offsets in this basis, so housing
    /// code never works in world axes directly.
    /// </summary>
    readonly struct BayFrame
    {
        internal readonly Vector3 Center, Along, Up, Outward, Station;
        internal readonly float Length;

        internal BayFrame(Vector3 first, Vector3 last, Vector3 station)
        {
            Center = (first + last) * 0.5f;
            Along = (last - first).normalized;
            // Up is radial from the planet centre through the span midpoint.
            Up = Center.normalized;
            var across = Vector3.Cross(Along, Up).normalized;
            // Outward takes whichever side of the track faces away from the station; when the
            // station lies exactly on the track line, the dot is zero and +across is used.
            Outward = Vector3.Dot(Center - station, across) >= 0f ? across : -across;
            Station = station;
            Length = Vector3.Distance(first, last);
        }

        /// <summary>
        /// Arguments are metres along Outward, Up and Along from the span centre.
        /// </summary>
        internal Vector3 Point(float outward, float height, float along = 0f)
        {
            return Center + Outward * outward + Up * height + Along * along;
        }
    }

    /// <summary>
    /// Returns false with a default frame when TryMeasure rejects the entity, and the callers then
    /// build nothing.
    /// </summary>
    static bool TryFrame(PlanetFactory factory, int ring, int band, float longitude,
        int itemId, EntityData entity, float envelopeRadius, out BayFrame frame)
    {
        var center = OrbitalTextureLayout.TrackCenter(factory, ring, band, longitude, itemId);
        var up = center.normalized;
        // A provisional basis at the slot longitude is used only for measuring; the final frame is
        // rebuilt from the padded endpoints.
        var across = Vector3.Cross(Vector3.up, up).normalized;
        var along = Vector3.Cross(across, up).normalized;
        if (!OrbitalTrackIntersection.TryMeasure(entity, center, across, along, up,
                envelopeRadius, out var extent))
        {
            frame = default;
            return false;
        }
        // The extent is in metres, so dividing by the distance from the polar axis turns it into
        // radians of longitude. For example, an extent of (−3, 3) on a 200 m radius gives
        // endpoints at −0.017 and +0.017 rad after the 0.4 m padding.
        var radius = new Vector2(center.x, center.z).magnitude;
        var first = OrbitalTextureLayout.TrackCenter(factory, ring, band,
            longitude + (extent.x - 0.4f) / radius, itemId);
        var last = OrbitalTextureLayout.TrackCenter(factory, ring, band,
            longitude + (extent.y + 0.4f) / radius, itemId);
        frame = new BayFrame(first, last, entity.pos);
        return true;
    }
}
