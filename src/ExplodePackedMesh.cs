/*
 * Regroups a triangle mesh by per-triangle part id so that each part's vertices, indices and
 * triangles sit in one contiguous range, and then pushes parts outward to form an exploded view.
 * Build runs once: per-part builders deduplicate vertices, parts are concatenated in ascending id
 * order, and their ranges and bounds are recorded in Part entries. ApplyExplode rewrites
 * CurrentVerts from the untouched BaseVerts each time it is called. BuildPartMesh cuts one part
 * back out as a standalone mesh, reading the ranges and the packed Mesh that Build set up.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace StepGeomChecker
{
    public  sealed class ExplodePackedMesh
    {
        public SharedMesh Mesh { get; private set; }
        public float[] BaseVerts { get; private set; } = Array.Empty<float>();
        public float[] CurrentVerts { get; private set; } = Array.Empty<float>();
        public int[] TriPartIdsPacked { get; private set; } = Array.Empty<int>();
        public Part[] Parts { get; private set; } = Array.Empty<Part>();

        public Vector3 BaseBoundsMin { get; private set; }
        public Vector3 BaseBoundsMax { get; private set; }

        /// <summary>
        /// Scales the diagonal of the base bounding box and floors the result at 0.001; bounds from
        /// (0,0,0) to (3,4,0) give a diagonal of 5, so the default ratio of 0.2 yields 1.
        /// </summary>
        public float GetSuggestedExplodeDistance(float diagRatio = 0.2f)
        {
            float diag = (BaseBoundsMax - BaseBoundsMin).Length();
            return MathF.Max(diag * diagRatio, 0.001f);
        }

        /// <summary>
        /// Gathers one part's triangles, renumbering source vertex indices into a compact local
        /// list; a vertex used by several parts is copied into each of them.
        /// </summary>
        private sealed class PartBuilder
        {
            public readonly int PartId;
            public readonly List<Vector3> Verts = new();
            public readonly List<int> Indices = new();
            public readonly List<int> TriFaceIds = new();

            /// <summary>
            /// Maps a source vertex index to its local index, so a vertex shared by triangles of
            /// the same part is stored once.
            /// </summary>
            private readonly Dictionary<int, int> _map = new();

            /// <summary>
            /// Starts at the infinities so that the first vertex added sets both corners.
            /// </summary>
            public Vector3 BMin = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            public Vector3 BMax = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

            public PartBuilder(int partId)
            {
                PartId = partId;
            }

            /// <summary>
            /// Face ids are appended in triangle order, so TriFaceIds[k] belongs to the k-th triple
            /// in Indices.
            /// </summary>
            public void AddTri(SharedMesh src, int i0, int i1, int i2, int faceId)
            {
                int n0 = GetOrAdd(src, i0);
                int n1 = GetOrAdd(src, i1);
                int n2 = GetOrAdd(src, i2);

                Indices.Add(n0);
                Indices.Add(n1);
                Indices.Add(n2);

                TriFaceIds.Add(faceId);
            }

            /// <summary>
            /// Source indices 10, 4, 10 become local 0, 1, 0, and only two vertices are added; the
            /// unsigned comparison also rejects a negative orig.
            /// </summary>
            private int GetOrAdd(SharedMesh src, int orig)
            {
                if (_map.TryGetValue(orig, out int local))
                    return local;

                local = Verts.Count;
                _map.Add(orig, local);

                int v = orig * 3;
                var srcVerts = src.Verts;

                if ((uint)(v + 2) >= (uint)srcVerts.Length)
                    throw new ArgumentOutOfRangeException(nameof(orig), $"orig vertex index out of range: {orig}");

                Vector3 p = new(srcVerts[v], srcVerts[v + 1], srcVerts[v + 2]);
                Verts.Add(p);

                BMin = Vector3.Min(BMin, p);
                BMax = Vector3.Max(BMax, p);
                return local;
            }
        }

        /// <summary>
        /// triPartIds must hold exactly one part id per triangle. Source face ids are carried over
        /// only when there is exactly one per triangle; otherwise the packed mesh has none.
        /// </summary>
        public static ExplodePackedMesh Build(SharedMesh src, int[] triPartIds)
        {
            if (src is null) throw new ArgumentNullException(nameof(src));

            int triCount = src.Indices.Length / 3;
            if (triPartIds is null) throw new ArgumentNullException(nameof(triPartIds));

            if (triPartIds.Length != triCount)
                throw new ArgumentException($"triPartIds length mismatch: triPartIds={triPartIds.Length}, triCount={triCount}");

            bool hasFaceIds =
                src.TriFaceIds is not null &&
                src.TriFaceIds.Length == triCount;

            // Insertion order does not matter, because the keys are sorted before packing.
            var builders = new Dictionary<int, PartBuilder>(64);

            for (int t = 0; t < triCount; t++)
            {
                int pid = triPartIds[t];

                if (!builders.TryGetValue(pid, out var pb))
                {
                    pb = new PartBuilder(pid);
                    builders.Add(pid, pb);
                }

                int i0 = src.Indices[t * 3 + 0];
                int i1 = src.Indices[t * 3 + 1];
                int i2 = src.Indices[t * 3 + 2];

                // The -1 placeholder never reaches the output: without face ids, triFaceIdPacked
                // is null and the builders' face ids are not copied.
                int faceId = hasFaceIds ? src.TriFaceIds![t] : -1;
                pb.AddTri(src, i0, i1, i2, faceId);
            }

            // Sorting fixes the layout to ascending part id, so a position in Parts is not the
            // same as PartId.
            var ids = new List<int>(builders.Keys);
            ids.Sort();

            // The first pass only totals sizes, so that every packed array is allocated once at
            // its exact length.
            int totalVerts = 0;
            int totalIndices = 0;
            int totalTris = 0;

            foreach (var pid in ids)
            {
                var b = builders[pid];
                totalVerts += b.Verts.Count;
                totalIndices += b.Indices.Count;
                totalTris += b.Indices.Count / 3;
            }

            float[] baseVerts = new float[totalVerts * 3];
            int[] indices = new int[totalIndices];
            int[] triPartPacked = new int[totalTris];
            int[]? triFaceIdPacked = hasFaceIds ? new int[totalTris] : null;
            var parts = new Part[ids.Count];

            int vOff = 0;
            int iOff = 0;
            int tOff = 0;

            Vector3 bMin = new( float.PositiveInfinity,  float.PositiveInfinity,  float.PositiveInfinity);
            Vector3 bMax = new( float.NegativeInfinity,  float.NegativeInfinity,  float.NegativeInfinity);

            for (int p = 0; p < ids.Count; p++)
            {
                int pid = ids[p];
                var b = builders[pid];

                // Local indices are shifted by this start; if part 0 holds 4 vertices, part 1's
                // local indices 0 to 2 become 4 to 6.
                int partVertStart = vOff;
                int partIndexStart = iOff;

                // 頂点
                for (int i = 0; i < b.Verts.Count; i++)
                {
                    var v = b.Verts[i];
                    int o = (vOff + i) * 3;
                    baseVerts[o + 0] = v.X;
                    baseVerts[o + 1] = v.Y;
                    baseVerts[o + 2] = v.Z;
                }

                // index
                for (int i = 0; i < b.Indices.Count; i++)
                    indices[iOff + i] = partVertStart + b.Indices[i];

                // Every part contributes whole triangles, so this division is exact and IndexStart
                // / 3 is the part's first packed triangle.
                int partTriCount = b.Indices.Count / 3;

                // tri -> partId
                for (int t = 0; t < partTriCount; t++)
                    triPartPacked[tOff + t] = pid;

                // tri -> faceId
                if (triFaceIdPacked != null)
                {
                    for (int t = 0; t < partTriCount; t++)
                        triFaceIdPacked[tOff + t] = b.TriFaceIds[t];
                }

                // The model bounds are merged from the part bounds rather than from the individual
                // vertices.
                bMin = Vector3.Min(bMin, b.BMin);
                bMax = Vector3.Max(bMax, b.BMax);

                // These ranges are what ApplyExplode and BuildPartMesh use to address the packed
                // arrays.
                parts[p] = new Part
                {
                    PartId = pid,
                    VertexStart = partVertStart,
                    VertexCount = b.Verts.Count,
                    IndexStart = partIndexStart,
                    IndexCount = b.Indices.Count,
                    BoundsMin = b.BMin,
                    BoundsMax = b.BMax,
                    Center = (b.BMin + b.BMax) * 0.5f
                };

                vOff += b.Verts.Count;
                iOff += b.Indices.Count;
                tOff += partTriCount;
            }

            // CurrentVerts is a clone, so explode offsets never alter BaseVerts.
            var result = new ExplodePackedMesh
            {
                BaseVerts = baseVerts,
                CurrentVerts = (float[])baseVerts.Clone(),
                TriPartIdsPacked = triPartPacked,
                Parts = parts,
                BaseBoundsMin = bMin,
                BaseBoundsMax = bMax
            };

            // ★ここは「最初から元頂点で作る」(CurrentVertsはBaseVertsをコピー)
            result.Mesh = SharedMesh.From(
                result.CurrentVerts,
                indices,
                triFaceIdPacked,
                null
            );

            return result;
        }

        /// <summary>
        /// Inputs are clamped, t to [0,1] and distance to at least 0. Each part is translated
        /// rigidly along the unit direction from the model center to its own center. Positions are
        /// recomputed from BaseVerts, so calls never accumulate and t = 0 restores the original
        /// shape. For a part centered at (2,0,0) with the model center at the origin, distance 10
        /// and t 0.5 move it by (5,0,0).
        /// </summary>
        public void ApplyExplode(float explodeT, float explodeDistance)
        {
            explodeT = Math.Clamp(explodeT, 0.0f, 1.0f);
            explodeDistance = MathF.Max(explodeDistance, 0.0f);

            Vector3 modelCenter = (BaseBoundsMin + BaseBoundsMax) * 0.5f;

            for (int p = 0; p < Parts.Length; p++)
            {
                var part = Parts[p];

                Vector3 dir = part.Center - modelCenter;
                float len = dir.Length();

                // 中心近くは適当に固定軸
                if (len < 1e-6f)
                {
                    // A part centered on the model center has no direction of its own, so it gets
                    // an axis chosen by its index (X, Y, Z in turn) and still moves.
                    dir = (p % 3) switch
                    {
                        0 => Vector3.UnitX,
                        1 => Vector3.UnitY,
                        _ => Vector3.UnitZ
                    };
                }
                else
                {
                    dir /= len;
                }

                Vector3 move = dir * (explodeDistance * explodeT);

                int start = part.VertexStart;
                int end = start + part.VertexCount;

                for (int v = start; v < end; v++)
                {
                    int o = v * 3;

                    CurrentVerts[o + 0] = BaseVerts[o + 0] + move.X;
                    CurrentVerts[o + 1] = BaseVerts[o + 1] + move.Y;
                    CurrentVerts[o + 2] = BaseVerts[o + 2] + move.Z;
                }
            }
        }
        /// <summary>
        /// Copies the part's vertex range from either current or base positions and rebases its
        /// indices by subtracting VertexStart; with VertexStart 4, index 6 becomes 2. It reads
        /// Mesh, so Build must have produced this instance. Face ids are copied only when Mesh has
        /// exactly one per triangle.
        /// </summary>
        public SharedMesh BuildPartMesh(int partIndex, bool useBaseVerts = false)
        {
            if ((uint)partIndex >= (uint)Parts.Length)
                throw new ArgumentOutOfRangeException(nameof(partIndex));

            var p = Parts[partIndex];

            float[] srcVerts = useBaseVerts ? BaseVerts : CurrentVerts;

            float[] vOut = new float[p.VertexCount * 3];
            Array.Copy(srcVerts, p.VertexStart * 3, vOut, 0, vOut.Length);

            int[] iOut = new int[p.IndexCount];
            Array.Copy(Mesh.Indices, p.IndexStart, iOut, 0, p.IndexCount);
            for (int i = 0; i < iOut.Length; i++)
                iOut[i] -= p.VertexStart;

            int outTriCount = iOut.Length / 3;

            int[]? tOut = null;
            if (Mesh.TriFaceIds is not null &&
                Mesh.TriFaceIds.Length == Mesh.Indices.Length / 3)
            {
                tOut = new int[outTriCount];

                // Converts the part's index start into its first triangle, which is valid because
                // parts hold whole triangles.
                int srcTriStart = p.IndexStart / 3;
                Array.Copy(
                    Mesh.TriFaceIds,
                    srcTriStart,
                    tOut,
                    0,
                    outTriCount);
            }

            return SharedMesh.From(vOut, iOut, tOut, null);
        }

        /// <summary>
        /// Describes where one part lies in the packed arrays, along with its base-position bounds
        /// and its center, which is the midpoint of those bounds.
        /// </summary>
        public sealed class Part
        {
            public int PartId;

            public int VertexStart;
            public int VertexCount;

            public int IndexStart;
            public int IndexCount;

            public Vector3 BoundsMin;
            public Vector3 BoundsMax;
            public Vector3 Center;
        }
    }
}
