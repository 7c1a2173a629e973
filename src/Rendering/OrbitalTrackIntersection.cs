/*
 * Measures how a tower entity's model lies relative to a track frame. TryMeasure moves every model
 * vertex into the frame of across, up and along around center. It clips each triangle to a
 * 16-sided prism around the along axis and keeps the lowest and highest along-coordinates that
 * survive. TowerSurface keeps the model's first LOD mesh and casts outward rays from the tower's
 * vertical axis to find the farthest surface hit, memoising each query. Both need a CPU-readable
 * mesh.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ProjectOrbitalRing.Rendering;

/// <summary>Measures a built-in tower's interval over the affixed track rail that clears its actual geometry.</summary>
internal static class OrbitalTrackIntersection
{
    /// <summary>
    /// Unit normals every 22.5 degrees; keeping points within envelopeRadius of each one gives a
    /// 16-gon that circumscribes a circle of that radius.
    /// </summary>
    private static Vector2[] CreateClipNormals()
    {
        var normals = new Vector2[16];
        for (var index = 0; index < normals.Length; index++)
        {
            var angle = index * Mathf.PI * 2f / normals.Length;
            normals[index] = new(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return normals;
    }

    private static readonly Vector2[] clipNormals = CreateClipNormals();

    internal static bool TryMeasure(EntityData entity, Vector3 center, Vector3 along, Vector3 across,
        Vector3 up, float envelopeRadius, out Vector2 interval)
    {
        // The interval starts inverted, so the first surviving point sets both ends; if nothing
        // survives it stays inverted and the method returns false.
        interval = new(float.PositiveInfinity, float.NegativeInfinity);
        var mesh = LDB.models.Select(entity.modelIndex)?.prefabDesc?.lodMeshes?[0];
        if (mesh == null || !mesh.isReadable) return false;
        var vertices = mesh.vertices;
        for (var index = 0; index < vertices.Length; index++)
        {
            // Model to world through the entity's rotation and position, then into frame
            // coordinates: x across, y up, z along. The vertex array returned by mesh.vertices is
            // overwritten in place.
            var relative = entity.pos + entity.rot * vertices[index] - center;
            vertices[index] = new(Vector3.Dot(relative, across),
                Vector3.Dot(relative, up), Vector3.Dot(relative, along));
        }
        var polygon = new List<Vector3>(20);
        var scrap = new List<Vector3>(20);
        var triangles = mesh.triangles;
        for (var triangle = 0; triangle < triangles.Length; triangle += 3)
        {
            var a = vertices[triangles[triangle]];
            var b = vertices[triangles[triangle + 1]];
            var c = vertices[triangles[triangle + 2]];
            var lowX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
            var highX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            var lowY = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
            var highY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            // Triangles whose bounding square misses the envelope are skipped before clipping.
            if (lowX > envelopeRadius || highX < -envelopeRadius || lowY > envelopeRadius
                || highY < -envelopeRadius) continue;

            polygon.Clear(); polygon.Add(a); polygon.Add(b); polygon.Add(c);
            // Sutherland-Hodgman clipping, one half-plane at a time; it stops once the polygon is
            // empty.
            for (var side = 0; side < clipNormals.Length && polygon.Count > 0; side++)
            {
                var normal = clipNormals[side];
                scrap.Clear();
                var previous = polygon[polygon.Count - 1];
                // Depth is positive inside; e.g. with normal (1, 0) and radius 2, a point at x = 3
                // has depth -1.
                var previousDepth = envelopeRadius - normal.x * previous.x - normal.y * previous.y;
                foreach (var current in polygon)
                {
                    var currentDepth = envelopeRadius - normal.x * current.x - normal.y * current.y;
                    // A sign change inserts the crossing at previousDepth / (previousDepth -
                    // currentDepth), e.g. depths 1 and -3 give 0.25 of the way from previous. The
                    // along coordinate is interpolated too.
                    if (currentDepth >= 0 != previousDepth >= 0)
                        scrap.Add(Vector3.LerpUnclamped(previous, current,
                            previousDepth / (previousDepth - currentDepth)));
                    if (currentDepth >= 0) scrap.Add(current);
                    previous = current; previousDepth = currentDepth;
                }
                (polygon, scrap) = (scrap, polygon);
            }

            foreach (var point in polygon)
            {
                interval.x = Mathf.Min(interval.x, point.z);
                interval.y = Mathf.Max(interval.y, point.z);
            }
        }
        return interval.x <= interval.y;
    }

    /// <summary>
    /// Rays are moved into model space with the inverse rotation, so the mesh vertices never need
    /// transforming.
    /// </summary>
    internal sealed class TowerSurface
    {
        private readonly Quaternion inverse;
        private readonly Vector3 towerUp;
        private readonly Vector3[] vertices;
        private readonly int[] triangles;
        /// <summary>
        /// Keys are exact float values, so only repeat queries that are bit-identical hit the
        /// cache.
        /// </summary>
        private readonly Dictionary<(float, Vector3, Vector3), float> radii = new();

        internal TowerSurface(EntityData entity)
        {
            inverse = Quaternion.Inverse(entity.rot);
            // The tower's up is the direction from the world origin to its position.
            towerUp = entity.pos.normalized;
            var mesh = LDB.models.Select(entity.modelIndex)?.prefabDesc?.lodMeshes?[0];
            if (mesh != null && mesh.isReadable)
            {
                vertices = mesh.vertices;
                triangles = mesh.GetTriangles(0);
            }
        }

        /// <summary>
        /// Casts a ray from the point height along towerUp from the entity, moved by lateralOffset,
        /// in direction outward. It tests both faces of every triangle in submesh 0 with
        /// Möller-Trumbore and returns the farthest hit in (0, 6]. With no readable mesh or no hit
        /// it returns 3.65.
        /// </summary>
        internal float Radius(float height, Vector3 outward, Vector3 lateralOffset = default)
        {
            if (vertices == null || triangles == null) return 3.65f;
            var key = (height, outward, lateralOffset);
            if (radii.TryGetValue(key, out var cached)) return cached;
            // Only rotation is undone, because the entity position is the model-space origin.
            var origin = inverse * (towerUp * height + lateralOffset);
            var ray = (inverse * outward).normalized;
            var output = 0f;
            for (var triangle = 0; triangle < triangles.Length; triangle += 3)
            {
                var vertex0 = vertices[triangles[triangle]];
                var edge1 = vertices[triangles[triangle + 1]] - vertex0;
                var edge2 = vertices[triangles[triangle + 2]] - vertex0;
                var pvector = Vector3.Cross(ray, edge2);
                var determinant = Vector3.Dot(edge1, pvector);
                // A near-zero determinant means the ray is parallel to the triangle's plane.
                if (Mathf.Abs(determinant) < .000001f) continue;
                var inverseDeterminant = 1 / determinant;
                var tvector = origin - vertex0;
                var u = Vector3.Dot(tvector, pvector) * inverseDeterminant;
                // u and v are barycentric coordinates; if either falls outside the triangle, it is
                // skipped.
                if (u < 0 || u > 1) continue;
                var qvector = Vector3.Cross(tvector, edge1);
                var v = Vector3.Dot(ray, qvector) * inverseDeterminant;
                if (v < 0 || u + v > 1) continue;
                var distance = Vector3.Dot(edge2, qvector) * inverseDeterminant;
                // The largest distance is kept rather than the nearest, so the outermost surface
                // crossing wins, and hits behind the origin are ignored.
                if (distance > output && distance <= 6) output = distance;
            }
            // Misses are cached too, with the fallback value.
            output = output > 0 ? output : 3.65f;
            radii.Add(key, output);
            return output;
        }
    }
}
