using System;

namespace StepGeomChecker
{
    /// <summary>
    /// Holds vertex data, indices and optional per-triangle ids. The arrays are shared with
    /// callers, not copied.
    /// </summary>
    public sealed class SharedMesh : ISharedMesh
    {
        public float[] Verts { get; }

        public int[] Indices { get; }

        public int[] TriFaceIds { get; }

        public int[] TriPartIds { get; }

        /// <summary>
        /// Ids count as present only when there is exactly one per triangle. A mismatched array is
        /// kept but reported as absent.
        /// </summary>
        public bool HasFaceIds =>
            TriFaceIds != null && TriFaceIds.Length == Indices.Length / 3;

        public bool HasPartIds =>
            TriPartIds != null && TriPartIds.Length == Indices.Length / 3;

        public SharedMesh(
            float[] verts,
            int[] indices,
            int[] triFaceIds = null,
            int[] triPartIds = null)
        {
            // Null arrays become empty ones, so Verts and Indices are never null.
            Verts   = verts   ?? Array.Empty<float>();
            Indices = indices ?? Array.Empty<int>();
            TriFaceIds = triFaceIds;
            TriPartIds = triPartIds;
        }

        /// <summary>
        /// Convenience when you don't need ID arrays.
        /// </summary>
        public static SharedMesh From(float[] verts, int[] indices, int[] triFaceIds = null, int[] triPartIds = null)
            => new(verts, indices, triFaceIds, triPartIds);

        /// <summary>
        /// Return a new mesh with the same topology but replaced vertex data (e.g. flipped normals).
        /// Does NOT copy Verts; caller constructs new array and passes it in.
        /// </summary>
        public SharedMesh WithVerts(float[] verts)
            => new(verts ?? Array.Empty<float>(), Indices, TriFaceIds, TriPartIds);

        /// <summary>
        /// Optional helper if you really need a detached copy.
        /// </summary>
        public float[] CopyVerts()
        {
            var src = Verts;
            // The shared empty array is returned for an empty mesh, so no new allocation is made.
            if (src.Length == 0) return Array.Empty<float>();

            var copy = new float[src.Length];
            Array.Copy(src, copy, src.Length);
            return copy;
        }
    }
}
