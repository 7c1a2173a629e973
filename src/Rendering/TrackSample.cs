/*
 * One sampled point on a track path: position, travel direction and up vector, stored as given
 * without normalising.
 */
using UnityEngine;

namespace ProjectOrbitalRing.Rendering
{
internal readonly struct TrackSample
{
    internal readonly Vector3 Position;
    internal readonly Vector3 Tangent;
    internal readonly Vector3 Up;

    internal TrackSample(Vector3 position, Vector3 tangent, Vector3 up)
    {
        Position = position;
        Tangent = tangent;
        Up = up;
    }
}
}
