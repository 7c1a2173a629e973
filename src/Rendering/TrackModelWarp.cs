/*
 * Bends a track model template along a sampled track path and writes one copy of the model into a
 * TrackMesh for each whole phase cycle. Append does the work as an enumerator that yields null
 * between batches of triangles. For each cycle it clears the Path's frame cache, then maps every
 * triangle of every surface, and clips in model Z those triangles that cross the ends of the phase
 * range. Path turns a vertex's Z into a phase, finds the two samples around it by binary search
 * and builds an orthonormal frame, cached per model section, in which the vertex's X, Y and normal
 * are placed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering
{
    internal static class TrackModelWarp
    {
        /// <summary>
        /// A template vertex in model space: Z is the distance along the track and X/Y are the
        /// cross-section offsets.
        /// </summary>
        private struct ModelVertex
        {
            internal Vector3 Position;
            internal Vector3 Normal;
            internal Vector2 Coordinate;
            /// <summary>
            /// Index into Path's frame cache. Template vertices carry their own section; vertices
            /// created by clipping get SectionCount or SectionCount + 1.
            /// </summary>
            internal int Section;

            /// <summary>
            /// Section is not interpolated and stays 0; Clip assigns it after the call.
            /// </summary>
            internal static ModelVertex Lerp(ModelVertex first, ModelVertex second, float fraction)
            {
                return new ModelVertex
                {
                    Position = Vector3.LerpUnclamped(first.Position, second.Position, fraction),
                    Normal = Vector3.LerpUnclamped(first.Normal, second.Normal, fraction),
                    Coordinate = Vector2.LerpUnclamped(first.Coordinate, second.Coordinate, fraction)
                };
            }
        }

        /// <summary>
        /// The local basis at one point of the path. Tangent points towards increasing phase, and
        /// Up and Side are kept at right angles to it.
        /// </summary>
        private readonly struct WarpFrame
        {
            internal readonly Vector3 Center;
            internal readonly Vector3 Tangent;
            internal readonly Vector3 Up;
            internal readonly Vector3 Side;
            /// <summary>
            /// Inverse of the ratio of real sample spacing to model length, used to scale the
            /// normal's Z component.
            /// </summary>
            internal readonly float InverseLongitudinalScale;

            internal WarpFrame(Vector3 center, Vector3 tangent, Vector3 up, Vector3 side,
                               float inverseLongitudinalScale)
            {
                Center = center;
                Tangent = tangent;
                Up = up;
                Side = side;
                InverseLongitudinalScale = inverseLongitudinalScale;
            }
        }

        /// <summary>
        /// Maps model vertices onto frames interpolated from the track samples, caching one frame
        /// per model section and cycle.
        /// </summary>
        private sealed class Path
        {
            private readonly IList<TrackSample> samples;
            private readonly bool reversed;
            private readonly float textureScale;
            private readonly WarpFrame[] frames;
            /// <summary>
            /// Marks which entries of frames are valid for the current cycle; BeginCycle resets it.
            /// </summary>
            private readonly bool[] frameReady;
            /// <summary>
            /// Always ascending after construction, because a descending array is reversed in
            /// place. The caller's array is the same object, so the caller sees the reversal too.
            /// </summary>
            internal readonly float[] Phases;

            internal Path(IList<TrackSample> samples, float[] phases, float textureScale,
                          int sectionCount)
            {
                this.samples = samples;
                this.textureScale = textureScale;
                // Two slots beyond the template's sections hold the frames for vertices cut at the
                // minimum and maximum clip planes.
                frames = new WarpFrame[sectionCount + 2];
                frameReady = new bool[frames.Length];
                Phases = phases;
                // Reversal is judged only by comparing the first and last phases; sample lookups
                // then mirror their indices to match.
                reversed = phases[phases.Length - 1] < phases[0];
                if (reversed) Array.Reverse(phases);
            }

            /// <summary>
            /// Must be called before each cycle, because a section's frame depends on the cycle
            /// number.
            /// </summary>
            internal void BeginCycle()
            {
                Array.Clear(frameReady, 0, frameReady.Length);
            }

            internal int Add(TrackMesh target, ModelVertex vertex, float cycle,
                             float referenceLength, float referenceCoordinateSpan,
                             bool localCoordinates)
            {
                // The first vertex seen in a section decides that section's frame from its Z, and
                // every later vertex of the section reuses it, so the result assumes a section's
                // vertices share one Z.
                int frameIndex = vertex.Section;
                if (!frameReady[frameIndex])
                {
                    frames[frameIndex] = CreateFrame(vertex.Position.z, cycle, referenceLength);
                    frameReady[frameIndex] = true;
                }
                ref WarpFrame frame = ref frames[frameIndex];
                Vector3 normal = frame.Side * vertex.Normal.x + frame.Up * vertex.Normal.y;
                // The normal's Z is divided by the stretch factor. For example, a track stretched
                // to twice the model length halves the tangent part, so the normal leans less
                // along the track before it is renormalized.
                Vector3 tangent = frame.Tangent * (vertex.Normal.z * frame.InverseLongitudinalScale);
                normal = (normal + tangent).normalized;

                Vector2 coordinate = vertex.Coordinate;
                if (!localCoordinates)
                {
                    // Shifting by the cycle keeps the texture running on across copies. For
                    // example, y 0.5 with span 1, cycle 3 and scale 2 gives 7.
                    float longitudinalCoordinate = coordinate.y / referenceCoordinateSpan + cycle;
                    coordinate.y = longitudinalCoordinate * textureScale;
                }
                // The vertex's Z is not added here; it has already been used to choose the frame's
                // position along the track.
                Vector3 position = frame.Center + frame.Side * vertex.Position.x +
                                   frame.Up * vertex.Position.y;
                return target.AddVertex(position, normal, coordinate);
            }

            /// <summary>
            /// Converts a model Z into a path phase, interpolates between the two bracketing
            /// samples and rebuilds an orthonormal frame.
            /// </summary>
            private WarpFrame CreateFrame(float modelLength, float cycle,
                                          float referenceLength)
            {
                // For example, Z 5 with reference length 20 in cycle 2 gives phase 2.25.
                float phase = cycle + modelLength / referenceLength;
                int lower = 0;
                int upper = Phases.Length - 1;
                // Keeps the invariant Phases[lower] <= phase < Phases[upper] where possible. A
                // phase below the first entry leaves lower at 0, and the fraction is clamped to 0
                // below.
                while (upper - lower > 1)
                {
                    int middle = (lower + upper) / 2;
                    if (Phases[middle] <= phase) lower = middle;
                    else upper = middle;
                }
                float span = Phases[upper] - Phases[lower];
                // Zero-length intervals, from duplicate phases, take the lower sample directly
                // instead of dividing by a near-zero span.
                float fraction = span > 1e-7f ?
                    Mathf.Clamp01((phase - Phases[lower]) / span) : 0f;
                TrackSample first = samples[reversed ? samples.Count - 1 - lower : lower];
                TrackSample second = samples[reversed ? samples.Count - 1 - upper : upper];

                Vector3 center = Vector3.Lerp(first.Position, second.Position, fraction);
                Vector3 tangent = Vector3.Lerp(first.Tangent, second.Tangent, fraction).normalized;
                // Opposing sample tangents can cancel out under interpolation. The chord between
                // the samples then gives the direction, and it already points towards increasing
                // phase.
                if (tangent.sqrMagnitude < 0.5f)
                    tangent = (second.Position - first.Position).normalized;
                else if (reversed) tangent = -tangent;
                Vector3 up = Vector3.Lerp(first.Up, second.Up, fraction).normalized;
                // Side is rebuilt from up and tangent, and up is then recomputed from them, so the
                // three axes are at right angles even when the sample ups are not perpendicular to
                // the tangent.
                Vector3 side = Vector3.Cross(up, tangent).normalized;
                up = Vector3.Cross(tangent, side).normalized;
                float longitudinalScale = 1f;
                if (span > 1e-7f)
                {
                    float chord = Vector3.Distance(first.Position, second.Position);
                    // The model length this phase interval should cover. For example, span 0.1 and
                    // reference length 20 expect 2; a chord of 4 gives scale 2 and an inverse of
                    // 0.5.
                    float expected = span * referenceLength;
                    longitudinalScale = chord / expected;
                }
                // The floor of 0.0001 keeps the inverse finite when two samples coincide.
                return new WarpFrame(center, tangent, up, side,
                    1f / Mathf.Max(0.0001f, longitudinalScale));
            }
        }

        /// <summary>
        /// How many triangles Append maps before it yields null, which limits the work done per
        /// step.
        /// </summary>
        private const int TrianglesPerBuildStep = 256;

        /// <summary>
        /// Appends one rendering model mapped onto the path frames, once per whole cycle.  Triangles
        /// reaching past the path's ends are clipped in the model's Z direction.
        /// </summary>
        internal static IEnumerable<object> Append(TrackMesh target, int itemId, int detailLevel,
                                                   IList<TrackSample> samples, float[] phases,
                                                   float textureScale)
        {
            var model = TrackModelAssets.Get(itemId, detailLevel);
            var path = new Path(samples, phases, textureScale, model.SectionCount);

            // A path with no phase extent produces no geometry.
            float spanPhase = path.Phases[path.Phases.Length - 1] - path.Phases[0];
            if (spanPhase < 1e-7f) yield break;

            int[] mapping = new int[model.Vertices.Length];
            var polygon = new ModelVertex[6];
            var clipped = new ModelVertex[6];

            // Covers every integer cycle that overlaps the phase range. For example, phases 0.3 to
            // 2.6 give cycles 0, 1 and 2.
            for (int cycle = Mathf.FloorToInt(path.Phases[0]);
                 cycle <= Mathf.CeilToInt(path.Phases[path.Phases.Length - 1]) - 1; cycle++)
            {
                path.BeginCycle();
                // The part of the model, in Z units, that lies inside the path for this cycle.
                // With phases 0.3 to 2.6 and length 10, cycle 0 keeps 3 to 26 and cycle 2 keeps
                // -17 to 6.
                float minimumLength = (path.Phases[0] - cycle) * model.ReferenceArcLength;
                float maximumLength = (path.Phases[path.Phases.Length - 1] - cycle) *
                                      model.ReferenceArcLength;
                // Clipping is needed only when the cycle's range fails to cover the model's full Z
                // bounds; middle cycles skip all per-triangle tests.
                bool clip = minimumLength > model.LongitudinalBounds.x ||
                            maximumLength < model.LongitudinalBounds.y;
                for (int surface = 0; surface < model.Indices.Length; surface++)
                {
                    int[] indices = model.Indices[surface];
                    Vector2[] bounds = model.TriangleLongitudinalBounds[surface];
                    if (bounds.Length == 0) continue;
                    // The vertex cache is reset per surface, so vertices are shared only within
                    // one surface.
                    Array.Clear(mapping, 0, mapping.Length);
                    // These surfaces of this item keep the template's texture coordinates instead
                    // of being stretched along the track.
                    bool localCoordinates = itemId == TrackDefinition.OrbitalInteriorTransportId && (surface == 1 || surface == 4);

                    int triangleCount = bounds.Length;
                    for (int triangle = 0; triangle < triangleCount; triangle++)
                    {
                        // The check for triangle > 0 stops a yield before the first triangle.
                        if (triangle > 0 && triangle % TrianglesPerBuildStep == 0)
                            yield return null;
                        int offset = triangle * 3;
                        if (clip)
                        {
                            Vector2 extent = bounds[triangle];
                            // The triangle lies wholly outside the kept Z range.
                            if (extent.y < minimumLength || extent.x > maximumLength) continue;
                            // The triangle crosses a clip plane, so it is clipped to a polygon and
                            // added without the shared vertex cache.
                            if (extent.x < minimumLength || extent.y > maximumLength)
                            {
                                ClipTriangle(indices[offset], indices[offset + 1],
                                    indices[offset + 2], model, target, cycle,
                                    minimumLength, maximumLength, surface, localCoordinates,
                                    polygon, clipped, path);
                                continue;
                            }
                        }
                        target.Triangle(surface,
                            Vertex(indices[offset], model, target, cycle, localCoordinates, mapping, path),
                            Vertex(indices[offset + 1], model, target, cycle, localCoordinates, mapping, path),
                            Vertex(indices[offset + 2], model, target, cycle, localCoordinates, mapping, path));
                    }
                    // Also yields after each surface.
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Clips one triangle against both Z planes and fans the resulting polygon into triangles.
        /// </summary>
        private static void ClipTriangle(int first, int second, int third,
                                         TrackModelTemplate model, TrackMesh target, int cycle,
                                         float minimumLength, float maximumLength,
                                         int surface, bool localCoordinates,
                                         ModelVertex[] polygon, ModelVertex[] clipped, Path path)
        {
            polygon[0] = SourceVertex(first, model);
            polygon[1] = SourceVertex(second, model);
            polygon[2] = SourceVertex(third, model);
            // Each pass can add one vertex, so 3 vertices grow to at most 5, which fits the
            // six-element buffers. The two passes swap the buffers, so the result ends up in
            // polygon.
            int count = Clip(polygon, 3, clipped, minimumLength, model.SectionCount, true);
            count = Clip(clipped, count, polygon, maximumLength, model.SectionCount + 1, false);
            // Fewer than three vertices means the triangle vanished at the cut.
            if (count < 3) return;

            int mappedFirst = MapVertex(polygon[0], model, target, cycle, localCoordinates, path);
            int mappedSecond = MapVertex(polygon[1], model, target, cycle, localCoordinates, path);
            for (int i = 2; i < count; i++)
            {
                int mappedThird = MapVertex(polygon[i], model, target, cycle, localCoordinates, path);
                // The degeneracy test uses model-space positions; slivers with near-zero area are
                // not emitted, although their vertices have already been added.
                Vector3 normal = Vector3.Cross(polygon[i - 1].Position - polygon[0].Position,
                                               polygon[i].Position - polygon[0].Position);
                if (normal.sqrMagnitude > 1e-16f)
                    target.Triangle(surface, mappedFirst, mappedSecond, mappedThird);
                mappedSecond = mappedThird;
            }
        }

        /// <summary>
        /// One Sutherland–Hodgman pass against the plane Z = limit, keeping the side chosen by
        /// keepGreater, and returning how many vertices were written to output.
        /// </summary>
        private static int Clip(ModelVertex[] input, int count, ModelVertex[] output,
                                float limit, int section, bool keepGreater)
        {
            if (count == 0) return 0;
            int outputCount = 0;
            ModelVertex previous = input[count - 1];
            // Starting from the last vertex closes the loop, so the edge from the last vertex back
            // to the first is also tested.
            bool previousInside = keepGreater ?
                previous.Position.z >= limit : previous.Position.z <= limit;
            for (int index = 0; index < count; index++)
            {
                ModelVertex current = input[index];
                bool inside = keepGreater ? current.Position.z >= limit : current.Position.z <= limit;
                if (previousInside != inside)
                {
                    // The denominator is never zero here, because the two vertices lie on opposite
                    // sides of the limit.
                    float fraction = (limit - previous.Position.z) / (current.Position.z - previous.Position.z);
                    ModelVertex edge = ModelVertex.Lerp(previous, current, fraction);
                    // Z is set exactly to the limit so that rounding cannot push the cut vertex
                    // slightly outside the kept range.
                    edge.Position.z = limit;
                    edge.Section = section;
                    output[outputCount++] = edge;
                }
                if (inside) output[outputCount++] = current;
                previous = current;
                previousInside = inside;
            }
            return outputCount;
        }

        /// <summary>
        /// Adds a template vertex once per surface and returns its mesh index on later calls.
        /// </summary>
        private static int Vertex(int index, TrackModelTemplate model, TrackMesh target, int cycle,
                                  bool localCoordinates, int[] mapping, Path path)
        {
            // Entries store the index plus one, so 0 means not yet added and index 0 is still
            // usable.
            if (mapping[index] == 0)
                mapping[index] = MapVertex(SourceVertex(index, model), model, target, cycle,
                                           localCoordinates, path) + 1;
            return mapping[index] - 1;
        }

        private static int MapVertex(ModelVertex vertex, TrackModelTemplate model,
                                     TrackMesh target, int cycle, bool localCoordinates, Path path)
        {
            return path.Add(target, vertex, cycle, model.ReferenceArcLength,
                            model.ReferenceCoordinateSpan, localCoordinates);
        }

        /// <summary>
        /// Copies a template vertex out of the model's parallel arrays.
        /// </summary>
        private static ModelVertex SourceVertex(int index, TrackModelTemplate model)
        {
            return new ModelVertex
            {
                Position = model.Vertices[index],
                Normal = model.Normals[index],
                Coordinate = model.Coordinates[index],
                Section = model.VertexSections[index]
            };
        }
    }
}
