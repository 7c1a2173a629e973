namespace ProjectOrbitalRing.Rendering;

/// <summary>
/// A drawn track surface; the value indexes the material set of OrbitalTrackAppearance.GetMaterials
/// (the glass wall at 0, its inner copy at 1, fittings 2, core 3, detail 4).
/// </summary>
internal enum TrackSurfaceRole
{
    Wall,
    InnerWall,
    Fittings,
    Core,
    Detail
}
