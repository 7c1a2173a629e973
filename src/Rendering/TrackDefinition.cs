/*
 * Holds the fixed look (light colour, tube radius, centre height) of the three orbital track
 * items, and hands out a definition only while that item's remodel setting is on.
 */
using UnityEngine;

namespace ProjectOrbitalRing.Rendering
{
internal sealed class TrackDefinition
{
    internal const int OrbitalTransportId = 6515;
    internal const int OrbitalInteriorTransportId = 6516;
    internal const int OrbitalPhotoncatapultId = 6517;

    /// <summary>
    /// Arguments are item id, light colour, tube radius and centre height; WallRadius is 0.66 of
    /// the radius, so 2.0 gives 1.32 here.
    /// </summary>
    private static readonly TrackDefinition structure = new TrackDefinition(OrbitalTransportId, new Color(1.0f, 0.6f, 0.08f), 2.0f, 1.08f);
    private static readonly TrackDefinition power = new TrackDefinition(OrbitalPhotoncatapultId, new Color(0.1f, 1.0f, 0.28f), 1.35f, 0.98f);
    private static readonly TrackDefinition accelerator = new TrackDefinition(OrbitalInteriorTransportId, new Color(0.58f, 0.24f, 0.88f), 1.65f, 1.28f);
    internal const float IsolatedHalfLength = 0.7f;
    internal int ItemId { get; }
    internal Color LightColor { get; }
    internal float Radius { get; }
    internal float CenterHeight { get; }
    internal bool HasGlassWall => ItemId == OrbitalInteriorTransportId;
    internal float WallRadius => Radius * 0.66f;

    private TrackDefinition(int itemId, Color lightColor, float radius, float centerHeight)
    {
        ItemId = itemId;
        LightColor = lightColor;
        Radius = radius;
        CenterHeight = centerHeight;
    }

    /// <summary>
    /// Callers get null both for unknown ids and for items whose setting is off, and must check for
    /// it.
    /// </summary>
    internal static TrackDefinition Get(int itemId)
    {
        switch (itemId)
        {
            case OrbitalTransportId: return RemodelSettings.Structure ? structure : null;
            case OrbitalPhotoncatapultId: return RemodelSettings.Power ? power : null;
            case OrbitalInteriorTransportId: return RemodelSettings.Accelerator ? accelerator : null;
            default: return null;
        }
    }
}
}
