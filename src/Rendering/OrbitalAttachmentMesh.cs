/*
 * Collects hand-built triangle geometry in index-aligned position, normal, UV and index lists, and
 * separately queues prebuilt decoration meshes with placement matrices. Every shape method ends in
 * Quad or Triangle, which append vertices and choose the winding so each face points along the
 * normal it was given. A nonzero detail level marks the instance as distant: sides and segments
 * drop, beveled boxes become plain boxes, and part names get a different suffix. Build runs after
 * all shapes are added and returns one mesh, merging in the queued parts when there are any.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ProjectOrbitalRing.Rendering;

/// <summary>A small surface-generation helper for track decoration.</summary>
internal sealed class OrbitalAttachmentMesh
{
    /// <summary>
    /// These three streams stay index-aligned: each Quad adds four entries to every one of them,
    /// and each Triangle adds three.
    /// </summary>
    private readonly List<Vector3> positions = new();
    private readonly List<Vector3> normals = new();
    private readonly List<Vector2> coordinates = new();
    private readonly List<int> triangles = new();

    /// <summary>
    /// Queued parts are not expanded into the lists above; they are merged only in Build.
    /// </summary>
    private readonly List<CombineInstance> parts = new();
    private readonly int detailLevel;
    /// <summary>
    /// Parts' indices are not stored here, so their triangle total is kept apart, e.g. a
    /// 12-triangle box plus a 40-triangle part gives a TriangleCount of 52.
    /// </summary>
    private int partTriangles;

    internal OrbitalAttachmentMesh(int detailLevel = 0) => this.detailLevel = detailLevel;
    internal int TriangleCount => triangles.Count / 3 + partTriangles;
    internal bool IsDistant => detailLevel > 0;

    /// <summary>
    /// side, up and forward become the first three matrix columns as given, so their lengths scale
    /// the part. Only submesh 0 counts toward the triangle total.
    /// </summary>
    internal void AddPart(string name, Vector3 center, Vector3 side, Vector3 up, Vector3 forward)
    {
        var transform = new Matrix4x4(side, up, forward, new Vector4(center.x, center.y, center.z, 1f));
        var mesh = TrackModelAssets.Decoration(name);
        parts.Add(new CombineInstance { mesh = mesh, transform = transform });
        partTriangles += (int)mesh.GetIndexCount(0) / 3;
    }

    /// <summary>
    /// Emits six quads, 24 vertices and 12 triangles, from half-extent vectors, so non-unit axes
    /// stretch the box. For each axis and sign the face centre is center plus or minus that
    /// half-axis, spanned by the other two; e.g. axis 0 with sign +1 is the face at center + side *
    /// size.x / 2.
    /// </summary>
    internal void Box(Vector3 center, Vector3 side, Vector3 up, Vector3 forward, Vector3 size)
    {
        var axes = new[] { side * size.x * 0.5f, up * size.y * 0.5f, forward * size.z * 0.5f };
        for (var axis = 0; axis < 3; axis++)
        {
            var b = axes[(axis + 1) % 3];
            var c = axes[(axis + 2) % 3];
            foreach (var sign in new[] { -1f, 1f })
            {
                var normal = axes[axis].normalized * sign;
                var face = center + axes[axis] * sign;
                Quad(face - b - c, face + b - c, face + b + c, face - b + c, normal);
            }
        }
    }

    /// <summary>
    /// Extrudes an octagon, a rectangle with its corners cut by bevel, along forward: eight side
    /// quads and sixteen centre-fanned cap triangles. Distant meshes use the plain box.
    /// </summary>
    internal void BeveledBox(Vector3 center, Vector3 side, Vector3 up, Vector3 forward, Vector3 size, float bevel)
    {
        if (IsDistant) { Box(center, side, up, forward, size); return; }

        var x = size.x * 0.5f;
        var y = size.y * 0.5f;
        // The bevel is capped at the smaller half-extent, e.g. size 1 x 0.4 with bevel 0.5 uses
        // 0.2.
        bevel = Mathf.Min(bevel, Mathf.Min(x, y));
        // Points run counter-clockwise in (side, up) coordinates, starting on the bottom edge.
        var profile = new[]
        {
            new Vector2(-x + bevel, -y), new Vector2(x - bevel, -y), new Vector2(x, -y + bevel),
            new Vector2(x, y - bevel), new Vector2(x - bevel, y), new Vector2(-x + bevel, y),
            new Vector2(-x, y - bevel), new Vector2(-x, -y + bevel)
        };
        var depth = forward * size.z * 0.5f;
        for (var index = 0; index < profile.Length; index++)
        {
            var first = profile[index];
            var second = profile[(index + 1) % profile.Length];
            var a = center + side * first.x + up * first.y;
            var b = center + side * second.x + up * second.y;
            var edge = second - first;
            // A quarter turn of the 2D edge gives the outward normal of a counter-clockwise
            // profile; e.g. the bottom edge, pointing along +side, yields -up.
            var normal = (side * edge.y - up * edge.x).normalized;
            Quad(a - depth, b - depth, b + depth, a + depth, normal);
            Triangle(center - depth, a - depth, b - depth, -forward);
            Triangle(center + depth, a + depth, b + depth, forward);
        }
    }

    /// <summary>
    /// across and up are rebuilt so up is exactly perpendicular to axis; axis itself is not
    /// normalised, and only its column is scaled by lengthScale. A name N at detail level 1
    /// requests N-lod1.
    /// </summary>
    internal void AddAxialPart(string name, Vector3 center, Vector3 axis, Vector3 up, float lengthScale = 1f)
    {
        var across = Vector3.Cross(up, axis).normalized;
        up = Vector3.Cross(axis, across).normalized;
        AddPart(name + "-lod" + detailLevel, center, across, up, axis * lengthScale);
    }

    /// <summary>
    /// The part sits at the midpoint and is stretched by the point distance, so a part one unit
    /// long along its axis reaches both ends. The reference switches to right when |axis.y| is at
    /// least 0.9, which keeps the cross product away from zero.
    /// </summary>
    internal void AddRod(string name, Vector3 first, Vector3 last)
    {
        var axis = (last - first).normalized;
        var up = Vector3.Cross(axis, Mathf.Abs(axis.y) < .9f ? Vector3.up : Vector3.right).normalized;
        AddAxialPart(name, (first + last) * .5f, axis, up, Vector3.Distance(first, last));
    }

    /// <summary>
    /// side and up are rebuilt from normal and the beam direction, so up stays as close to normal
    /// as the beam allows.
    /// </summary>
    internal void BeveledBeam(Vector3 first, Vector3 last, Vector3 normal, float width, float height, float bevel)
    {
        var axis = (last - first).normalized;
        var side = Vector3.Cross(normal, axis).normalized;
        var up = Vector3.Cross(axis, side).normalized;
        BeveledBox((first + last) * .5f, side, up, axis,
            new(width, height, Vector3.Distance(first, last)), bevel);
    }

    /// <summary>
    /// Open cylinder with no caps, 48 sides or 16 when distant. Normals point toward the axis, and
    /// Quad winds each face to match, so the surface faces inward with smooth shading.
    /// </summary>
    internal void TubeLining(Vector3 center, Vector3 axis, Vector3 up, float radius, float length)
    {
        var across = Vector3.Cross(up, axis).normalized;
        up = Vector3.Cross(axis, across).normalized;
        var along = axis * length * 0.5f;
        var sides = IsDistant ? 16 : 48;
        for (var index = 0; index < sides; index++)
        {
            var firstAngle = index * Mathf.PI * 2f / sides;
            var secondAngle = (index + 1) * Mathf.PI * 2f / sides;
            var firstNormal = across * Mathf.Cos(firstAngle) + up * Mathf.Sin(firstAngle);
            var secondNormal = across * Mathf.Cos(secondAngle) + up * Mathf.Sin(secondAngle);
            Quad(center + firstNormal * radius - along, center + secondNormal * radius - along,
                center + secondNormal * radius + along, center + firstNormal * radius + along,
                -firstNormal, -secondNormal, -secondNormal, -firstNormal);
        }
    }

    /// <summary>
    /// Paths with fewer than two points produce nothing. The first normal is referenceUp crossed
    /// with the first tangent. Each later normal is the previous one projected onto the new
    /// tangent's plane, which stops the ring from twisting from one point to the next.
    /// </summary>
    internal void Sweep(IReadOnlyList<Vector3> path, Vector3 referenceUp, float radius)
    {
        var sides = IsDistant ? 6 : 16;
        if (path.Count < 2) return;
        // Distant paths resample to 9 points, keeping both ends; e.g. 17 points keep indices 0, 2,
        // 4, ..., 16.
        if (IsDistant && path.Count > 9)
        {
            var reduced = new Vector3[9];
            for (var index = 0; index < reduced.Length; index++)
            {
                var source = Mathf.RoundToInt(index * (path.Count - 1f) / (reduced.Length - 1));
                reduced[index] = path[source];
            }
            path = reduced;
        }
        var tangents = new Vector3[path.Count];
        var normals = new Vector3[path.Count];
        var binormals = new Vector3[path.Count];
        for (var index = 0; index < path.Count; index++)
        {
            // Central difference of the neighbours, one-sided at the ends; e.g. index 0 uses
            // path[1] - path[0].
            tangents[index] = (path[Mathf.Min(index + 1, path.Count - 1)]
                - path[Mathf.Max(0, index - 1)]).normalized;
            var normal = index == 0
                ? Vector3.Cross(referenceUp, tangents[index])
                : Vector3.ProjectOnPlane(normals[index - 1], tangents[index]);
            // A referenceUp parallel to the tangent, or a 90-degree turn that makes the carried
            // normal parallel to the new tangent, leaves a near-zero vector, so a world axis is
            // used instead.
            if (normal.sqrMagnitude < .000001f)
                normal = Vector3.Cross(Mathf.Abs(tangents[index].y) < .9f ? Vector3.up : Vector3.right,
                    tangents[index]);
            normals[index] = normal.normalized;
            binormals[index] = Vector3.Cross(tangents[index], normals[index]).normalized;
        }
        // Per-vertex radial normals shade the tube smoothly, and each ring uses its own point's
        // frame, so neighbouring segments share ring positions.
        for (var step = 0; step < path.Count - 1; step++)
        {
            for (var side = 0; side < sides; side++)
            {
                var firstAngle = side * Mathf.PI * 2f / sides;
                var secondAngle = (side + 1) * Mathf.PI * 2f / sides;
                var firstA = normals[step] * Mathf.Cos(firstAngle) + binormals[step] * Mathf.Sin(firstAngle);
                var secondA = normals[step] * Mathf.Cos(secondAngle) + binormals[step] * Mathf.Sin(secondAngle);
                var secondB = normals[step + 1] * Mathf.Cos(secondAngle) + binormals[step + 1] * Mathf.Sin(secondAngle);
                var firstB = normals[step + 1] * Mathf.Cos(firstAngle) + binormals[step + 1] * Mathf.Sin(firstAngle);
                Quad(path[step] + firstA * radius, path[step] + secondA * radius,
                    path[step + 1] + secondB * radius, path[step + 1] + firstB * radius,
                    firstA, secondA, secondB, firstB);
            }
        }
        int[] ends = { 0, path.Count - 1 };
        foreach (var end in ends)
        {
            // The start cap faces back along the path and the end cap faces forward.
            var facing = tangents[end] * (end == 0 ? -1 : 1);
            for (var side = 0; side < sides; side++)
            {
                var firstAngle = side * Mathf.PI * 2f / sides;
                var secondAngle = (side + 1) * Mathf.PI * 2f / sides;
                var firstNormal = normals[end] * Mathf.Cos(firstAngle) + binormals[end] * Mathf.Sin(firstAngle);
                var secondNormal = normals[end] * Mathf.Cos(secondAngle) + binormals[end] * Mathf.Sin(secondAngle);
                Triangle(path[end], path[end] + firstNormal * radius, path[end]
                    + secondNormal * radius, facing);
            }
        }
    }

    /// <summary>
    /// Ring sector between the two radii, height thick along axis and halfAngle radians either side
    /// of forward. Each segment emits outer and inner walls with radial normals, plus a flat top
    /// and bottom. The first and last segments also get end walls. When distant, segments become a
    /// third, clamped to 6..12: 16 becomes 6 and 48 becomes 12.
    /// </summary>
    internal void ArcBand(Vector3 center, Vector3 axis, Vector3 forward, float innerRadius,
        float outerRadius, float height, float halfAngle, int segments = 16)
    {
        if (IsDistant) segments = Mathf.Clamp(segments / 3, 6, 12);
        var across = Vector3.Cross(axis, forward).normalized;
        forward = Vector3.Cross(across, axis).normalized;
        var low = center - axis * (height * .5f);
        var high = center + axis * (height * .5f);
        for (var index = 0; index < segments; index++)
        {
            var start = Mathf.Lerp(-halfAngle, halfAngle, index / (float)segments);
            var end = Mathf.Lerp(-halfAngle, halfAngle, (index + 1) / (float)segments);
            var first = forward * Mathf.Cos(start) + across * Mathf.Sin(start);
            var second = forward * Mathf.Cos(end) + across * Mathf.Sin(end);
            Quad(low + first * outerRadius, low + second * outerRadius, high + second * outerRadius,
                high + first * outerRadius, first, second, second, first);
            Quad(low + first * innerRadius, low + second * innerRadius, high + second * innerRadius,
                high + first * innerRadius, -first, -second, -second, -first);
            Quad(high + first * innerRadius, high + second * innerRadius, high + second * outerRadius,
                high + first * outerRadius, axis);
            Quad(low + first * innerRadius, low + second * innerRadius, low + second * outerRadius,
                low + first * outerRadius, -axis);
            if (index == 0)
            {
                // The end-wall normals are the arc direction turned a quarter turn away from the
                // sector: backward around the arc at -halfAngle, and forward at +halfAngle.
                var normal = forward * Mathf.Sin(start) - across * Mathf.Cos(start);
                Quad(low + first * innerRadius, low + first * outerRadius, high + first * outerRadius,
                    high + first * innerRadius, normal);
            }
            if (index == segments - 1)
            {
                var normal = -forward * Mathf.Sin(end) + across * Mathf.Cos(end);
                Quad(low + second * innerRadius, low + second * outerRadius, high + second * outerRadius,
                    high + second * innerRadius, normal);
            }
        }
    }

    /// <summary>
    /// Vertices are never shared, so each flat normal stays flat.
    /// </summary>
    private void Triangle(Vector3 first, Vector3 second, Vector3 third, Vector3 normal)
    {
        var index = positions.Count;
        positions.Add(first); positions.Add(second); positions.Add(third);
        normals.Add(normal); normals.Add(normal); normals.Add(normal);
        coordinates.Add(Vector2.zero); coordinates.Add(Vector2.right); coordinates.Add(Vector2.up);
        // The winding flips when the vertex order's geometric normal opposes the given normal, so
        // callers may pass corners in either order.
        Face(index, index + 1, index + 2, Vector3.Dot(Vector3.Cross(second - first, third - first), normal) < 0f);
    }

    private void Quad(Vector3 first, Vector3 second, Vector3 third, Vector3 fourth, Vector3 normal)
        => Quad(first, second, third, fourth, normal, normal, normal, normal);

    private void Quad(Vector3 first, Vector3 second, Vector3 third, Vector3 fourth,
        Vector3 firstNormal, Vector3 secondNormal, Vector3 thirdNormal, Vector3 fourthNormal)
    {
        var index = positions.Count;
        positions.Add(first); positions.Add(second); positions.Add(third); positions.Add(fourth);
        normals.Add(firstNormal); normals.Add(secondNormal); normals.Add(thirdNormal); normals.Add(fourthNormal);
        // One texture unit spans four world units, so textures tile; e.g. a 2 x 8 quad gets UVs up
        // to (0.5, 2).
        var uWidth = Vector3.Distance(first, second) / 4f;
        var vWidth = Vector3.Distance(second, third) / 4f;
        coordinates.Add(Vector2.zero); coordinates.Add(new(uWidth, 0));
        coordinates.Add(new(uWidth, vWidth)); coordinates.Add(new(0, vWidth));
        var cross = Vector3.Cross(second - first, third - first);
        // Both triangles share one winding decision, made from the first three corners and
        // normals, so the corners must be coplanar and in order around the quad.
        var average = firstNormal + secondNormal + thirdNormal;
        var reverse = Vector3.Dot(cross, average) < 0f;
        Face(index, index + 1, index + 2, reverse);
        Face(index, index + 2, index + 3, reverse);
    }

    private void Face(int first, int second, int third, bool reverse)
    {
        // Reversing swaps the last two indices, e.g. (0, 1, 2) becomes (0, 2, 1).
        triangles.Add(first); triangles.Add(reverse ? third : second); triangles.Add(reverse ? second : third);
    }

    /// <summary>
    /// With only parts, they are combined using their matrices. With only generated geometry, that
    /// mesh is returned. With both, the parts are combined with the generated mesh at identity.
    /// Tangents are computed when asked or whenever parts exist.
    /// </summary>
    internal Mesh Build(bool tangentSpace = false)
    {
        if (positions.Count == 0 && parts.Count > 0)
            return OrbitalMeshBuffers.Combine("OrbitalRing.Attachment", parts.ToArray(), true, true);
        var generated = OrbitalMeshBuffers.Build("OrbitalRing.Attachment",
            positions, normals, coordinates, new[] { triangles },
            tangentSpace: tangentSpace || parts.Count > 0);
        if (parts.Count == 0) return generated;
        // The intermediate mesh is destroyed even if combining throws; the combined mesh holds its
        // own copy of the data.
        try
        {
            var combine = new CombineInstance[parts.Count + 1];
            parts.CopyTo(combine);
            combine[parts.Count] = new CombineInstance { mesh = generated, transform = Matrix4x4.identity };
            return OrbitalMeshBuffers.Combine("OrbitalRing.Attachment", combine);
        }
        finally { Object.Destroy(generated); }
    }
}
