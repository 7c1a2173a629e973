/*
 * Builds one track mesh in memory. Path extrudes a sampled curve into a tube with an outer and an
 * inner shell, first dropping samples that line simplification shows add no shape, and Cap can
 * close the ends. Vertices, normals and UVs each share one list, while triangles go into
 * per-surface index lists so each surface can take its own material. AddShadowSurface copies the
 * current indices of surfaces 0 (when opaqueCore), 1 and 4 into an extra list, so it belongs after
 * all geometry and before Build hands everything to OrbitalMeshBuffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering
{
internal sealed class TrackMesh
{
    /// <summary>
    /// Index of the list AddShadowSurface appends after the five created up front.
    /// </summary>
    internal const int ShadowSurface = 5;

    /// <summary>
    /// Sides per cross-section by detail level: 32 near, 24 middle and 16 for any other level.
    /// </summary>
    private static readonly Vector2[] nearTubeSection = SampleTubeSection(32);
    private static readonly Vector2[] middleTubeSection = SampleTubeSection(24);
    private static readonly Vector2[] distantTubeSection = SampleTubeSection(16);

    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector3> normals = new List<Vector3>();
    private readonly List<Vector2> coordinates = new List<Vector2>();
    /// <summary>
    /// Only five lists exist at first, so Triangle accepts surfaces 0..4 until AddShadowSurface
    /// adds index 5.
    /// </summary>
    private readonly List<List<int>> indices = new List<List<int>>(6) { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
    private readonly float radius;
    private readonly Vector3 origin;
    private readonly int detailLevel;

    internal int VertexCount => vertices.Count;

    internal TrackMesh(float radius = 0.32f, Vector3 origin = default, int detailLevel = 0)
    {
        this.radius = radius;
        this.origin = origin;
        this.detailLevel = detailLevel;
    }

    internal int AddVertex(Vector3 position, Vector3 normal, Vector2 coordinate)
    {
        var index = vertices.Count;
        vertices.Add(position);
        normals.Add(normal);
        coordinates.Add(coordinate);
        return index;
    }

    /// <summary>
    /// The indices must name vertices already added; repeated or exactly collinear points give a
    /// zero cross product.
    /// </summary>
    internal void Triangle(int surface, int first, int second, int third)
    {
        // Keep only geometry that has real area.
        if (Vector3.Cross(vertices[second] - vertices[first], vertices[third] - vertices[first]).sqrMagnitude == 0) return;
        indices[surface].Add(first);
        indices[surface].Add(second);
        indices[surface].Add(third);
    }

    /// <summary>
    /// Extrudes a circular tube along a sampled belt, with an outer and an inner shell.
    /// </summary>
    internal void Path(IList<TrackSample> samples, float[] phases, float textureScale, bool capStart = false, bool capEnd = false)
    {
        // Fewer than two samples cannot form a segment, so nothing is added.
        if (samples.Count < 2) return;
        // Every phase is checked, not only the kept ones, so one non-finite value aborts the path
        // before any vertex is added.
        foreach (var phase in phases)
            if (float.IsNaN(phase) || float.IsInfinity(phase)) throw new InvalidOperationException("Track texture coordinates must be finite.");
        var kept = SimplifyRows(samples);
        var rows = new TubeRow[kept.Count];
        for (var row = 0; row < rows.Length; row++)
        {
            var sample = kept[row];
            // kept holds indices into the original samples, so phases is indexed the same way; v
            // is phase × textureScale.
            rows[row] = new TubeRow(samples[sample], phases[sample] * textureScale);
        }
        var tubeSection = detailLevel == 0 ? nearTubeSection : detailLevel == 1 ? middleTubeSection : distantTubeSection;
        var lastSection = tubeSection.Length - 1;
        for (var shell = 0; shell < 2; shell++)
        {
            var first = vertices.Count;
            // The inner shell sits at 92% of the radius (0.32 gives 0.2944) and gets inward
            // normals.
            var inset = radius * (shell == 0 ? 1f : 0.92f);
            for (var row = 0; row < rows.Length; row++)
            {
                var tube = rows[row];
                for (var section = 0; section <= lastSection; section++)
                {
                    var raw = tubeSection[section];
                    var outward = tube.Side * raw.x + tube.Radial * raw.y;
                    var normal = shell == 0 ? outward : -outward;
                    // u runs 0..1 around the section, and the duplicated last point gets u = 1, so
                    // the texture does not wrap back across the seam.
                    AddVertex(tube.Position + outward * inset, normal, new Vector2((float)section / lastSection, tube.Coordinate));
                }
            }

            var surface = shell == 0 ? 0 : 2;
            for (var row = 1; row < rows.Length; row++)
                for (var side = 0; side < lastSection; side++)
                {
                    // Each row holds lastSection + 1 vertices; with 16 sides that is 17, so row 2
                    // side 3 is first + 37 and its match on row 1 is first + 20.
                    var index = first + row * (lastSection + 1) + side;
                    var before = index - lastSection - 1;
                    if (shell == 0)
                    {
                        Triangle(surface, before, before + 1, index);
                        Triangle(surface, before + 1, index + 1, index);
                    }
                    else
                    {
                        // Reversed winding makes the inner faces point inward, matching their
                        // flipped normals.
                        Triangle(surface, before, index, before + 1);
                        Triangle(surface, before + 1, index, index + 1);
                    }
                }

            // Caps reuse the rim of this shell's first or last row; the start cap faces back along
            // the tangent.
            if (capStart) Cap(rows[0].Position, -rows[0].Tangent, first, lastSection, surface, shell != 0);
            if (capEnd)
            {
                var lastRow = rows.Length - 1;
                var start = first + lastRow * (lastSection + 1);
                Cap(rows[lastRow].Position, rows[lastRow].Tangent, start, lastSection, surface, shell != 0);
            }
        }
    }

    /// <summary>
    /// Returns sides + 1 points; the last, at 2π, repeats the first position so the seam can carry
    /// its own UV.
    /// </summary>
    private static Vector2[] SampleTubeSection(int sides)
    {
        var result = new Vector2[sides + 1];
        for (var side = 0; side <= sides; side++)
        {
            var angle = side * Mathf.PI * 2f / sides;
            result[side] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return result;
    }

    private List<int> SimplifyRows(IList<TrackSample> samples)
    {
        const float nearRingSimplificationThreshold = 0.002f;
        const float middleRingSimplificationThreshold = 0.012f;
        const float distantRingSimplificationThreshold = 0.05f;
        var threshold = detailLevel == 0 ? nearRingSimplificationThreshold : detailLevel == 1 ? middleRingSimplificationThreshold : distantRingSimplificationThreshold;
        var tubeCenters = new List<Vector3>(samples.Count);
        foreach (var sample in samples)
        {
            var absolutePosition = sample.Position + origin;
            // Each point moves out by the tube radius, horizontally from the vertical axis through
            // the origin, so simplification measures deviation there; if x and z are both zero,
            // the direction is zero and the point stays put.
            var horizontalDirection = new Vector3(absolutePosition.x, 0, absolutePosition.z).normalized;
            tubeCenters.Add(sample.Position + horizontalDirection * radius);
        }

        var kept = new List<int>();
        // LineUtility.Simplify runs a Ramer-Douglas-Peucker pass and returns the indices it keeps,
        // endpoints included; the 0.99 factor keeps the tolerance just under the level's
        // threshold.
        LineUtility.Simplify(tubeCenters, threshold * 0.99f, kept);
        return kept;
    }

    /// <summary>
    /// Fans from a new centre vertex over copies of the rim vertices, so the cap gets a flat normal
    /// without changing the tube's normals; each triangle's winding is chosen by testing its cross
    /// product against the facing normal.
    /// </summary>
    private void Cap(Vector3 center, Vector3 normal, int ring, int sides, int surface, bool reverse)
    {
        var index = AddVertex(center, reverse ? -normal : normal, new Vector2(0.5f, 0.5f));
        for (var side = 0; side < sides; side++)
        {
            var start = AddVertex(vertices[ring + side], reverse ? -normal : normal, coordinates[ring + side]);
            var end = AddVertex(vertices[ring + side + 1], reverse ? -normal : normal, coordinates[ring + side + 1]);
            var startCross = Vector3.Cross(vertices[start] - center, vertices[end] - center);
            if (Vector3.Dot(startCross, reverse ? -normal : normal) >= 0) Triangle(surface, index, start, end);
            else Triangle(surface, index, end, start);
        }
    }

    /// <summary>
    /// Copies the index lists as they stand now: later triangles on surfaces 0, 1 or 4 are left
    /// out, and each call appends another list.
    /// </summary>
    internal void AddShadowSurface(bool opaqueCore)
    {
        var shadowTriangles = new List<int>((opaqueCore ? indices[0].Count : 0) + indices[1].Count + indices[4].Count);
        if (opaqueCore) shadowTriangles.AddRange(indices[0]);
        shadowTriangles.AddRange(indices[1]);
        shadowTriangles.AddRange(indices[4]);
        indices.Add(shadowTriangles);
    }

    internal Mesh Build(string name) => OrbitalMeshBuffers.Build(name, vertices, normals, coordinates, indices);

    private readonly struct TubeRow
    {
        internal readonly Vector3 Position;
        internal readonly Vector3 Tangent;
        internal readonly Vector3 Side;
        internal readonly Vector3 Radial;
        internal readonly float Coordinate;

        /// <summary>
        /// Forms the section frame: Side = Up × Tangent and Radial = Tangent × Side, so section
        /// point (cos, sin) maps to Side·cos + Radial·sin; an Up parallel to the tangent leaves
        /// Side zero.
        /// </summary>
        internal TubeRow(TrackSample sample, float coordinate)
        {
            Position = sample.Position;
            Tangent = sample.Tangent.normalized;
            Side = Vector3.Cross(sample.Up, Tangent).normalized;
            Radial = Vector3.Cross(Tangent, Side).normalized;
            Coordinate = coordinate;
        }
    }
}
}
