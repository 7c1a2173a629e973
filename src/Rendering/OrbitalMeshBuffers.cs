/*
 * Wraps Unity mesh creation so that a half-built mesh is destroyed before an exception propagates.
 * Build fills a new mesh from vertex streams and one index list per submesh. Combine merges meshes
 * or transformed instances into a single mesh.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ProjectOrbitalRing.Rendering;

internal static class OrbitalMeshBuffers
{
    internal static Mesh Build(string name, List<Vector3> positions, List<Vector3> normals,
        List<Vector2> coordinates, IReadOnlyList<List<int>> surfaces, List<Color> colors = null,
        bool tangentSpace = false, List<Vector4> tangents = null, bool whiteVertices = false)
    {
        // 16-bit indices address at most 65536 vertices, so e.g. 70000 positions switch to 32-bit.
        var mesh = new Mesh
        {
            name = name,
            indexFormat = positions.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
        };
        try
        {
            mesh.SetVertices(positions); mesh.SetNormals(normals);
            mesh.SetUVs(0, coordinates);
            if (colors != null) mesh.SetColors(colors);
            else if (whiteVertices)
            {
                var white = new Color32[positions.Count];
                for (var index = 0; index < white.Length; index++)
                    white[index] = new Color32(255, 255, 255, 255);
                mesh.colors32 = white;
            }
            mesh.subMeshCount = surfaces.Count;
            // Each list becomes one submesh in order; bounds are computed once afterwards because
            // SetTriangles is told to skip it.
            for (var surface = 0; surface < surfaces.Count; surface++) mesh.SetTriangles(surfaces[surface], surface, false);
            mesh.RecalculateBounds();
            // Explicit tangents win; recalculating them uses the normals and UVs set above.
            if (tangents != null) mesh.SetTangents(tangents);
            else if (tangentSpace) mesh.RecalculateTangents();
            return mesh;
        }
        catch { Object.Destroy(mesh); throw; }
    }

    /// <summary>
    /// The matrices are left at their default and ignored, so the meshes are merged in their own
    /// space.
    /// </summary>
    internal static Mesh Combine(string name, IEnumerable<Mesh> meshes)
        => Combine(name, meshes.Select(mesh => new CombineInstance { mesh = mesh }).ToArray(), true, false);

    internal static Mesh Combine(string name, CombineInstance[] parts, bool mergeSurfaces = true,
        bool useMatrices = true)
    {
        // Always 32-bit, since the merged vertex count is not checked.
        var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        try { mesh.CombineMeshes(parts, mergeSurfaces, useMatrices); return mesh; }
        catch { Object.Destroy(mesh); throw; }
    }
}
