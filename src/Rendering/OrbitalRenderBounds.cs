/*
 * Culls bounds for one camera at a time, caching the frustum planes and either the camera position
 * or the view direction for the last prepared camera. A box must first pass the frustum test. The
 * planet is then treated as a sphere at the world origin, and boxes whose centre it hides are
 * rejected. The distant-track variant also needs at least one of the eight corners to be unhidden.
 * Passing a different camera re-prepares this shared state.
 */
using UnityEngine;
namespace ProjectOrbitalRing.Rendering;

/// <summary>Tests whether an orbital-ring object's bounds intersect the camera frustum and are not hidden behind the planet.</summary>
internal static class OrbitalRenderBounds
{
    private static readonly Plane[] planes = new Plane[6];
    private static Camera preparedCamera;
    private static bool orthographic;
    private static Vector3 cameraDirection;
    private static Vector3 cameraPosition;

    internal static void Prepare(Camera camera)
    {
        preparedCamera = camera;
        // A null camera keeps the old planes, but TestBounds returns false for null before they
        // are read.
        if (camera == null) return;
        GeometryUtility.CalculateFrustumPlanes(camera, planes);
        orthographic = camera.orthographic;
        if (orthographic) cameraDirection = camera.transform.forward;
        else cameraPosition = camera.transform.position;
    }

    internal static bool IsVisible(Camera camera, Bounds bounds, float planetRadius)
        => TestBounds(camera, bounds, planetRadius, false);

    internal static bool IsDistantTrackVisible(Camera camera, Bounds bounds, float planetRadius)
        => TestBounds(camera, bounds, planetRadius, true);

    private static bool TestBounds(Camera camera, Bounds bounds, float planetRadius, bool testCorners)
    {
        if (camera == null) return false;
        if (preparedCamera != camera) Prepare(camera);
        if (!GeometryUtility.TestPlanesAABB(planes, bounds)) return false;
        var radiusSquared = planetRadius * planetRadius;
        // With no planet, or with the camera inside the planet for the distant-track test, the box
        // counts as visible once it passes the frustum test.
        if (planetRadius <= 0 || testCorners && !orthographic && cameraPosition.sqrMagnitude <= radiusSquared)
            return true;
        var boundsRadius = bounds.extents.magnitude;
        // The centre is tested against the planet shrunk by the box's bounding radius; e.g. a
        // radius-200 planet and a radius-5 box test against 195.
        var conservativeRadius = planetRadius - boundsRadius;
        if (conservativeRadius > 0 && IsOccluded(bounds.center, boundsRadius, conservativeRadius * conservativeRadius)) return false;
        if (!testCorners) return true;
        var low = bounds.min; var high = bounds.max;
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner pick min or max for x, y and z, covering all eight
            // corners.
            var point = new Vector3((corner & 1) == 0 ? low.x : high.x,
                (corner & 2) == 0 ? low.y : high.y, (corner & 4) == 0 ? low.z : high.z);
            if (!IsOccluded(point, 0, radiusSquared)) return true;
        }
        return false;
    }

    /// <summary>
    /// In perspective, a point is hidden when the camera-to-point segment's closest approach to the
    /// origin lies strictly between its ends and inside the radius. In orthographic, the point must
    /// lie beyond the origin by more than objectRadius along the view direction and within the
    /// radius of the view axis through the origin.
    /// </summary>
    private static bool IsOccluded(Vector3 center, float objectRadius, float radiusSquared)
    {
        if (orthographic)
        {
            var along = Vector3.Dot(center, cameraDirection);
            return along > objectRadius && (center - cameraDirection * along).sqrMagnitude < radiusSquared;
        }

        var delta = center - cameraPosition;
        var lengthSquared = delta.sqrMagnitude;
        // A point at the camera is never hidden, which also avoids dividing by a near-zero length.
        if (lengthSquared < 0.0001f) return false;
        var parameter = -Vector3.Dot(cameraPosition, delta) / lengthSquared;
        return parameter > 0 && parameter < 1
            && (cameraPosition + delta * parameter).sqrMagnitude < radiusSquared;
    }
}
