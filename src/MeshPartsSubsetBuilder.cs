/*
 * Extracts a smaller mesh that holds only the triangles of the selected parts from a part-tagged
 * triangle mesh. It keeps only the vertices those triangles reference and renumbers them in
 * first-use order. The MeshParts overload drops part IDs outside 0..PartCount-1, then tries three
 * strategies in turn: per-part index ranges, then a face-to-part dictionary applied to
 * per-triangle face IDs, then per-triangle part IDs. Each strategy builds its own lists and remap
 * dictionary, so no state is shared between calls. Null or empty input yields an empty mesh.
 */
using System;
using System.Collections.Generic;

namespace StepGeomChecker;

internal static class MeshPartsSubsetBuilder
{
    public static SharedMesh Build(StepBridgeNative.MeshParts meshParts, float[]? vertsOverride, IReadOnlyCollection<int> selectedPartIds, IReadOnlyDictionary<int, int>? faceToPartMap = null)
    {
        if (meshParts is null || selectedPartIds is null)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        // A caller-supplied vertex array replaces the mesh's own positions but is indexed by the
        // same Indices, so it must keep the same vertex order.
        float[] sourceVerts = vertsOverride ?? meshParts.Verts ?? Array.Empty<float>();
        if (sourceVerts.Length == 0 || meshParts.Indices is null || meshParts.Indices.Length < 3)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        // The set removes duplicate part IDs, so no part's triangles are emitted twice.
        var selected = new HashSet<int>();
        foreach (int partId in selectedPartIds)
        {
            if (partId >= 0 && partId < meshParts.PartCount)
                selected.Add(partId);
        }

        if (selected.Count == 0)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        // A range result is returned even when every selected range is empty, so the later
        // strategies run only when this one returns false.
        if (TryBuildFromRanges(meshParts, sourceVerts, selected, out SharedMesh rangeMesh))
            return rangeMesh;

        if (TryBuildFromFaceMap(meshParts, sourceVerts, selected, faceToPartMap, out SharedMesh faceMapMesh))
            return faceMapMesh;

        return Build(sourceVerts, meshParts.Indices, meshParts.TriPartIds, meshParts.TriFaceIds, selected);
    }

    /// <summary>
    /// Keeps each triangle whose triPartIds entry is in the selection. Negative IDs are dropped,
    /// but there is no upper bound check because membership alone decides.
    /// </summary>
    public static SharedMesh Build(float[] verts, int[] indices, int[] triPartIds, int[] triFaceIds, IReadOnlyCollection<int> selectedPartIds)
    {
        if (verts is null || indices is null || triPartIds is null || selectedPartIds is null)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        if (verts.Length < 3 || indices.Length < 3 || triPartIds.Length == 0 || selectedPartIds.Count == 0)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        var selected = new HashSet<int>();
        foreach (int partId in selectedPartIds)
        {
            if (partId >= 0)
                selected.Add(partId);
        }

        if (selected.Count == 0)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        // Surplus entries in either array are ignored. For example, 10 indices and 5 part IDs give
        // 3 triangles, and the tenth index is never read.
        int triCount = Math.Min(indices.Length / 3, triPartIds.Length);
        // Face IDs are carried over only when there is exactly one per triangle. Otherwise the
        // output's face ID array is empty while part IDs are still filled.
        bool hasTriFaceIds = triFaceIds != null && triFaceIds.Length == triCount;

        var dstVerts = new List<float>();
        var dstIndices = new List<int>();
        var dstTriFaceIds = hasTriFaceIds ? new List<int>() : null;
        var dstTriPartIds = new List<int>();

        var remap = new Dictionary<int, int>();

        // Copies a source vertex the first time it is seen and reuses its new index after that.
        // For example, a triangle (7, 2, 7) becomes (0, 1, 0), with floats 21..23 copied first and
        // then 6..8.
        int MapVertex(int srcVertexIndex)
        {
            if (remap.TryGetValue(srcVertexIndex, out int mapped))
                return mapped;

            mapped = dstVerts.Count / 3;
            int src = srcVertexIndex * 3;
            dstVerts.Add(verts[src]);
            dstVerts.Add(verts[src + 1]);
            dstVerts.Add(verts[src + 2]);
            remap[srcVertexIndex] = mapped;
            return mapped;
        }

        int vertexCount = verts.Length / 3;
        for (int tri = 0; tri < triCount; tri++)
        {
            if (!selected.Contains(triPartIds[tri]))
                continue;

            int i0 = indices[tri * 3];
            int i1 = indices[tri * 3 + 1];
            int i2 = indices[tri * 3 + 2];
            // The unsigned cast also rejects negative indices. In this fallback a triangle with a
            // bad index is skipped rather than failing the whole build.
            if ((uint)i0 >= (uint)vertexCount || (uint)i1 >= (uint)vertexCount || (uint)i2 >= (uint)vertexCount)
                continue;

            dstIndices.Add(MapVertex(i0));
            dstIndices.Add(MapVertex(i1));
            dstIndices.Add(MapVertex(i2));
            dstTriPartIds.Add(triPartIds[tri]);

            if (dstTriFaceIds != null)
                dstTriFaceIds.Add(triFaceIds![tri]);
        }

        return SharedMesh.From(
            dstVerts.ToArray(),
            dstIndices.ToArray(),
            dstTriFaceIds?.ToArray() ?? Array.Empty<int>(),
            dstTriPartIds.ToArray());
    }

    /// <summary>
    /// Uses the per-part ranges of Indices (IndexStart, IndexCount) to copy each selected part's
    /// block directly. Returning false on any inconsistency lets the caller fall back to a slower
    /// strategy.
    /// </summary>
    private static bool TryBuildFromRanges(StepBridgeNative.MeshParts meshParts, float[] sourceVerts, HashSet<int> selectedPartIds, out SharedMesh mesh)
    {
        mesh = SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        StepBridgeNative.PartRange[]? ranges = meshParts.Parts;
        int[]? indices = meshParts.Indices;
        int[]? triFaceIds = meshParts.TriFaceIds;
        if (ranges is null || ranges.Length == 0 || indices is null || indices.Length < 3)
            return false;

        int vertexCount = sourceVerts.Length / 3;
        int triCount = indices.Length / 3;
        bool hasTriFaceIds = triFaceIds != null && triFaceIds.Length == triCount;

        var dstVerts = new List<float>();
        var dstIndices = new List<int>();
        var dstTriFaceIds = hasTriFaceIds ? new List<int>() : null;
        var dstTriPartIds = new List<int>();
        var remap = new Dictionary<int, int>();

        int MapVertex(int srcVertexIndex)
        {
            if (remap.TryGetValue(srcVertexIndex, out int mapped))
                return mapped;

            mapped = dstVerts.Count / 3;
            int src = srcVertexIndex * 3;
            dstVerts.Add(sourceVerts[src]);
            dstVerts.Add(sourceVerts[src + 1]);
            dstVerts.Add(sourceVerts[src + 2]);
            remap[srcVertexIndex] = mapped;
            return mapped;
        }

        // Parts are emitted in the HashSet's enumeration order, not in source order.
        foreach (int partId in selectedPartIds)
        {
            // A part ID can be valid against PartCount but still have no entry in Parts. That case
            // abandons the range strategy.
            if ((uint)partId >= (uint)ranges.Length)
                return false;

            StepBridgeNative.PartRange range = ranges[partId];
            if (range.IndexCount <= 0)
                continue;

            // Every range must lie inside Indices. One bad range discards the work already done
            // for other parts.
            if (range.IndexStart < 0 || range.IndexCount < 0 || range.IndexStart + range.IndexCount > indices.Length)
                return false;

            int triStart = range.IndexStart / 3;
            int subTriCount = range.IndexCount / 3;
            // Range face IDs line up with triangles only when the range starts on a triangle
            // boundary, so that IndexStart / 3 is exact.
            bool canCopyRangeFaceIds = hasTriFaceIds &&
                                       (range.IndexStart % 3) == 0 &&
                                       triStart + subTriCount <= triFaceIds!.Length;

            for (int i = range.IndexStart; i < range.IndexStart + range.IndexCount; i++)
            {
                int src = indices[i];
                // One out-of-range vertex index rejects the whole range build, unlike the
                // per-triangle fallback, which just skips that triangle.
                if ((uint)src >= (uint)vertexCount)
                    return false;

                dstIndices.Add(MapVertex(src));
            }

            // Each copied triangle is tagged with the range's part ID, since ranges carry no
            // per-triangle part data.
            for (int i = 0; i < subTriCount; i++)
                dstTriPartIds.Add(partId);

            if (dstTriFaceIds is not null)
            {
                // Once face IDs are being collected, a range that cannot supply them would
                // misalign the arrays, so the build is abandoned.
                if (!canCopyRangeFaceIds)
                    return false;

                for (int tri = triStart; tri < triStart + subTriCount; tri++)
                    dstTriFaceIds.Add(triFaceIds![tri]);
            }
        }

        mesh = SharedMesh.From(
            dstVerts.ToArray(),
            dstIndices.ToArray(),
            dstTriFaceIds?.ToArray() ?? Array.Empty<int>(),
            dstTriPartIds.ToArray());

        return true;
    }

    /// <summary>
    /// Assigns each triangle to a part through its face ID and the supplied map. Triangles whose
    /// face ID is missing from the map, or whose part is not selected, are left out.
    /// </summary>
    private static bool TryBuildFromFaceMap(StepBridgeNative.MeshParts meshParts, float[] sourceVerts, HashSet<int> selectedPartIds, IReadOnlyDictionary<int, int>? faceToPartMap, out SharedMesh mesh)
    {
        mesh = SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>(), null);

        int[]? indices = meshParts.Indices;
        int[]? triFaceIds = meshParts.TriFaceIds;
        if (indices is null || triFaceIds is null || faceToPartMap is null)
            return false;

        int triCount = indices.Length / 3;
        // The face ID array must have exactly one entry per triangle, or the per-triangle lookup
        // below would be misaligned.
        if (triCount <= 0 || triFaceIds.Length != triCount)
            return false;

        int vertexCount = sourceVerts.Length / 3;
        var dstVerts = new List<float>();
        var dstIndices = new List<int>();
        var dstTriFaceIds = new List<int>();
        var dstTriPartIds = new List<int>();
        var remap = new Dictionary<int, int>();

        int MapVertex(int srcVertexIndex)
        {
            if (remap.TryGetValue(srcVertexIndex, out int mapped))
                return mapped;

            mapped = dstVerts.Count / 3;
            int src = srcVertexIndex * 3;
            dstVerts.Add(sourceVerts[src]);
            dstVerts.Add(sourceVerts[src + 1]);
            dstVerts.Add(sourceVerts[src + 2]);
            remap[srcVertexIndex] = mapped;
            return mapped;
        }

        bool hasSelectedTriangles = false;
        for (int tri = 0; tri < triCount; tri++)
        {
            int faceId = triFaceIds[tri];
            if (!faceToPartMap.TryGetValue(faceId, out int partId) || !selectedPartIds.Contains(partId))
                continue;

            int i0 = indices[tri * 3];
            int i1 = indices[tri * 3 + 1];
            int i2 = indices[tri * 3 + 2];
            // Any bad index in a selected triangle fails this strategy so that the per-triangle
            // fallback can run.
            if ((uint)i0 >= (uint)vertexCount || (uint)i1 >= (uint)vertexCount || (uint)i2 >= (uint)vertexCount)
                return false;

            dstIndices.Add(MapVertex(i0));
            dstIndices.Add(MapVertex(i1));
            dstIndices.Add(MapVertex(i2));
            dstTriFaceIds.Add(faceId);
            dstTriPartIds.Add(partId);
            hasSelectedTriangles = true;
        }

        // If no triangle maps to a selected part, this returns false instead of an empty mesh, so
        // the per-triangle part IDs get a chance.
        if (!hasSelectedTriangles)
            return false;

        mesh = SharedMesh.From(
            dstVerts.ToArray(),
            dstIndices.ToArray(),
            dstTriFaceIds.ToArray(),
            dstTriPartIds.ToArray());
        return true;
    }
}
