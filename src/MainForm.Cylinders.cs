/*
 * Finds the cylindrical surface a picked mesh face belongs to, returning the face ids that share
 * its axis along with the radius, an axis point and a direction.
 * TryGetCoaxialCylinderFacesDetailed first asks TryGetCoaxialCylinderFacesFromNative about the
 * seed face. If that fails, it queries other faces in the seed's part, nearest first, and scores
 * each result. If nothing fits, it fits a cylinder to the seed face's triangles: an axis from the
 * normals, then a least-squares circle in the plane across that axis. Every mesh routine reads the
 * shared _meshParts arrays, in which the triangles at index i have three vertex indices starting
 * at 3*i and one face id and part id each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Averages the face's triangle normals, weighted by area, to get a plane normal, and uses the
    /// mean of the face's distinct vertices as the plane point. flatnessRatio is the largest
    /// distance of a vertex from that plane divided by the diagonal of the vertices' bounding box.
    /// For example, a 0.1 deviation on a face with a 10-unit diagonal gives 0.01.
    /// </summary>
    private bool TryEstimateFaceRepresentativePlane(int faceId, out Vector3 normal, out Vector3 centroid, out float flatnessRatio, out float faceDiag)
    {
        normal = Vector3.Zero;
        centroid = Vector3.Zero;
        // On failure the ratio stays at float.MaxValue, so a caller comparing it with a threshold
        // will read the face as not flat.
        flatnessRatio = float.MaxValue;
        faceDiag = 0f;
        if (_meshParts is null) return false;

        var m = _meshParts;
        float[] verts = m.Verts!;
        int[] indices = m.Indices!;
        int[] triFaceIds = m.TriFaceIds!;
        // The null-forgiving operators above do not check anything, so the arrays are tested here.
        if (verts is null || indices is null || triFaceIds is null) return false;
        if (indices.Length < 3 || verts.Length < 9) return false;

        int triCount = indices.Length / 3;
        // triFaceIds is indexed once per triangle, so a shorter array would overrun.
        if (triFaceIds.Length < triCount) return false;

        bool hasAny = false;
        Vector3 refN = Vector3.Zero;
        Vector3 normalSum = Vector3.Zero;
        float areaSum = 0f;
        HashSet<int> used = new();
        List<Vector3> pts = new(64);

        for (int i = 0; i < triCount; i++)
        {
            if (triFaceIds[i] != faceId) continue;
            int baseIdx = i * 3;
            if (!TryGetMeshVertex(verts, indices[baseIdx], out Vector3 a))
                continue;
            if (!TryGetMeshVertex(verts, indices[baseIdx + 1], out Vector3 b))
                continue;
            if (!TryGetMeshVertex(verts, indices[baseIdx + 2], out Vector3 c))
                continue;

            // The cross product's length is twice the triangle's area. Triangles with almost no
            // area give no usable normal and are skipped.
            Vector3 fn = Vector3.Cross(b - a, c - a);
            float twiceArea = fn.Length();
            if (twiceArea <= 1e-8f)
                continue;
            fn /= twiceArea;

            // Each normal is flipped to point the same way as the first kept triangle, so faces
            // with mixed winding do not cancel each other in the sum.
            if (!hasAny)
            {
                hasAny = true;
                refN = fn;
            }
            else if (Vector3.Dot(fn, refN) < 0f)
            {
                fn = -fn;
            }

            // The weight is twice the true area, but only relative weights matter for the
            // normalized sum.
            float area = twiceArea;
            normalSum += fn * area;
            areaSum += area;
            // Vertices are deduplicated by index, so a vertex shared by several triangles counts
            // once in the centroid. Copies at the same position with different indices still count
            // separately.
            if (used.Add(indices[baseIdx])) pts.Add(a);
            if (used.Add(indices[baseIdx + 1])) pts.Add(b);
            if (used.Add(indices[baseIdx + 2])) pts.Add(c);
        }

        if (!hasAny || areaSum <= 1e-8f || pts.Count < 3)
            return false;

        float sumLen = normalSum.Length();
        if (sumLen <= 1e-8f)
            return false;
        normal = normalSum / sumLen;

        centroid = Vector3.Zero;
        for (int i = 0; i < pts.Count; i++)
            centroid += pts[i];
        centroid /= pts.Count;

        Vector3 ptMin = pts[0];
        Vector3 ptMax = pts[0];
        float maxPlaneDist = 0f;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            ptMin = Vector3.Min(ptMin, p);
            ptMax = Vector3.Max(ptMax, p);
            // This is the unsigned distance from the plane through the centroid with the averaged
            // normal.
            float d = MathF.Abs(Vector3.Dot(p - centroid, normal));
            if (d > maxPlaneDist)
                maxPlaneDist = d;
        }

        faceDiag = (ptMax - ptMin).Length();
        // A face with an almost zero extent is reported as perfectly flat, which also avoids
        // dividing by zero.
        if (faceDiag <= 1e-6f)
        {
            flatnessRatio = 0f;
            return true;
        }

        flatnessRatio = maxPlaneDist / faceDiag;
        return true;
    }

    /// <summary>
    /// Casting to uint makes a negative index wrap to a huge value, so one comparison rejects both
    /// negative and too-large indices.
    /// </summary>
    private static bool TryGetMeshVertex(float[] verts, int vertexIndex, out Vector3 point)
    {
        point = Vector3.Zero;
        if (verts is null) return false;
        int count = verts.Length / 3;
        if ((uint)vertexIndex >= (uint)count) return false;
        int b = vertexIndex * 3;
        point = new Vector3(verts[b], verts[b + 1], verts[b + 2]);
        return true;
    }

    /// <summary>
    /// Same search as the detailed version, with the axis outputs discarded.
    /// </summary>
    private bool TryGetCoaxialCylinderFaces(int seedFaceId, int seedTriIndex, Vector3 seedHitW, out int[] faceIds, out float radius)
    {
        return TryGetCoaxialCylinderFacesDetailed(seedFaceId, seedTriIndex, seedHitW, out faceIds, out radius, out _, out _);
    }

    /// <summary>
    /// On any failure the outputs stay empty, radius 0, and axis along UnitX. The method does
    /// nothing while _nativeBusy is set or no _shape is loaded.
    /// </summary>
    private bool TryGetCoaxialCylinderFacesDetailed(int seedFaceId, int seedTriIndex, Vector3 seedHitW, out int[] faceIds, out float radius, out Vector3 axisPoint, out Vector3 axisDir)
    {
        faceIds = Array.Empty<int>();
        radius = 0f;
        axisPoint = Vector3.Zero;
        axisDir = Vector3.UnitX;
        if (_shape is null || _nativeBusy) return false;
        int seedPartId = ResolveSeedPartId(seedFaceId, seedTriIndex);

        // When the seed face itself gives a native result, that result is kept. A mesh-based
        // expansion replaces the face list only if it finds more faces.
        if (TryGetCoaxialCylinderFacesFromNative(seedFaceId, out int[] nativeFaceIds, out float nativeRadius, out Vector3 nativeAxisPoint, out Vector3 nativeAxisDir))
        {
            faceIds = nativeFaceIds;
            radius = nativeRadius;
            axisPoint = nativeAxisPoint;
            axisDir = nativeAxisDir;
            if (TryExpandCoaxialFacesByMesh(seedFaceId, seedPartId, nativeAxisPoint, nativeAxisDir, nativeRadius, nativeFaceIds, out int[] meshExpandedNative)
                && meshExpandedNative.Length > nativeFaceIds.Length)
            {
                faceIds = meshExpandedNative;
                Log($"[Measure] coaxial-fallback seed={seedFaceId} native={nativeFaceIds.Length} expanded={meshExpandedNative.Length}");
            }
            return true;
        }

        // Up to 192 other faces from the seed's part are tried as probes, with faces touching the
        // clicked triangle listed first.
        int[] probeCandidates = CollectCoaxialProbeCandidates(seedFaceId, seedTriIndex, seedPartId, 192);
        // With no other faces to probe, the cylinder comes from the seed face's mesh alone.
        if (probeCandidates.Length == 0)
        {
            if (TryEstimateCylinderByMesh(seedFaceId, seedPartId, out Vector3 estCenter, out Vector3 estAxis, out float estR))
            {
                // The estimated cylinder is kept only if the seed face itself lies on it; see
                // IsFaceCylinderLikeByMesh.
                if (!IsFaceCylinderLikeByMesh(seedFaceId, seedPartId, estCenter, estAxis, estR))
                {
                    Log($"[Measure] coaxial-mesh rejected: seed={seedFaceId} (seed face not cylindrical)");
                    return false;
                }
                int[] singleFaceSet;
                // If expansion fails, the result is the seed face alone, with the mesh-estimated
                // axis and radius.
                if (TryExpandCoaxialFacesByMesh(seedFaceId, seedPartId, estCenter, estAxis, estR, new[] { seedFaceId }, out int[] meshExpandedFaces))
                    singleFaceSet = meshExpandedFaces;
                else
                    singleFaceSet = new[] { seedFaceId };

                faceIds = singleFaceSet;
                radius = estR;
                axisPoint = estCenter;
                axisDir = estAxis;
                Log($"[Measure] coaxial-mesh seed={seedFaceId} faces={faceIds.Length} r={radius:0.###}");
                return true;
            }
            return false;
        }

        bool bestFound = false;
        bool bestSeedAccepted = false;
        int bestProbeFace = -1;
        int[] bestFaceIds = Array.Empty<int>();
        float bestRadius = 0f;
        Vector3 bestAxisPoint = Vector3.Zero;
        Vector3 bestAxisDir = Vector3.UnitX;
        float bestScore = float.MaxValue;

        for (int i = 0; i < probeCandidates.Length; i++)
        {
            int probeFace = probeCandidates[i];
            if (!TryGetCoaxialCylinderFacesFromNative(probeFace, out int[] candFaces, out float candRadius, out Vector3 candAxisPoint, out Vector3 candAxisDir))
            {
                continue;
            }
            // radiusDiff measures how far the clicked point lies from the candidate's cylinder
            // surface.
            float axisDist = DistanceToAxis(seedHitW, candAxisPoint, candAxisDir);
            float radiusDiff = MathF.Abs(axisDist - candRadius);
            bool containsSeed = candFaces.Contains(seedFaceId);
            // Lower scores are better. A candidate that leaves out the seed gets +1000, each unit
            // of radius mismatch adds 10, and each face subtracts 0.01, up to 256 faces. Example:
            // a candidate with the seed, 0.02 mismatch and 10 faces scores 0 + 0.2 - 0.1 = 0.1.
            float score = (containsSeed ? 0f : 1000f) + radiusDiff * 10f - MathF.Min(candFaces.Length, 256) * 0.01f;
            // The strict comparison keeps the earlier candidate on ties, which favors faces
            // adjacent to the clicked triangle.
            if (!bestFound || score < bestScore)
            {
                bestFound = true;
                bestScore = score;
                bestSeedAccepted = containsSeed;
                bestProbeFace = probeFace;
                bestFaceIds = candFaces;
                bestRadius = candRadius;
                bestAxisPoint = candAxisPoint;
                bestAxisDir = candAxisDir;
            }
        }
        // A winner that does not contain the seed face is not trusted, so the code falls back to
        // the same mesh-only estimate used when there are no probes.
        if (!bestFound || !bestSeedAccepted)
        {
            if (TryEstimateCylinderByMesh(seedFaceId, seedPartId, out Vector3 estCenter, out Vector3 estAxis, out float estR))
            {
                if (!IsFaceCylinderLikeByMesh(seedFaceId, seedPartId, estCenter, estAxis, estR))
                {
                    Log($"[Measure] coaxial-mesh rejected: seed={seedFaceId} (seed face not cylindrical)");
                    return false;
                }
                int[] singleFaceSet;
                if (TryExpandCoaxialFacesByMesh(seedFaceId, seedPartId, estCenter, estAxis, estR, new[] { seedFaceId }, out int[] meshExpandedFaces))
                    singleFaceSet = meshExpandedFaces;
                else
                    singleFaceSet = new[] { seedFaceId };

                faceIds = singleFaceSet;
                radius = estR;
                axisPoint = estCenter;
                axisDir = estAxis;
                Log($"[Measure] coaxial-mesh seed={seedFaceId} faces={faceIds.Length} r={radius:0.###}");
                return true;
            }
            return false;
        }

        // Even a native set containing the seed is rejected if the seed's own triangles do not sit
        // on that radius and axis.
        if (!IsFaceCylinderLikeByMesh(seedFaceId, seedPartId, bestAxisPoint, bestAxisDir, bestRadius))
        {
            Log($"[Measure] coaxial-probe rejected: seed={seedFaceId} via={bestProbeFace} (seed face not cylindrical)");
            return false;
        }

        faceIds = bestFaceIds;
        radius = bestRadius;
        axisPoint = bestAxisPoint;
        axisDir = bestAxisDir;
        if (TryExpandCoaxialFacesByMesh(seedFaceId, seedPartId, bestAxisPoint, bestAxisDir, bestRadius, bestFaceIds, out int[] meshExpanded)
            && meshExpanded.Length > bestFaceIds.Length)
        {
            faceIds = meshExpanded;
            Log($"[Measure] coaxial-probe seed={seedFaceId} via={bestProbeFace} native={bestFaceIds.Length} expanded={meshExpanded.Length}");
        }
        else
        {
            Log($"[Measure] coaxial-probe seed={seedFaceId} via={bestProbeFace} native={bestFaceIds.Length}");
        }

        // A set of one face after the native and mesh passes gets one more try with a mesh-fitted
        // axis. That axis and radius replace the native ones only if they collect more faces.
        if (faceIds.Length <= 1 && TryEstimateCylinderByMesh(seedFaceId, seedPartId, out Vector3 axisPointEst, out Vector3 axisDirEst, out float radiusEst))
        {
            if (TryExpandCoaxialFacesByMesh(seedFaceId, seedPartId, axisPointEst, axisDirEst, radiusEst, faceIds, out int[] expanded)
                && expanded.Length > faceIds.Length)
            {
                faceIds = expanded;
                radius = radiusEst;
                axisPoint = axisPointEst;
                axisDir = axisDirEst;
                Log($"[Measure] coaxial-mesh seed={seedFaceId} expanded={expanded.Length} r={radius:0.###}");
            }
        }
        return true;
    }

    /// <summary>
    /// Rejects faces that share a cylindrical axis but are not part of the cylindrical surface patch.
    /// </summary>
    private bool IsFaceCylinderLikeByMesh(int faceId, int seedPartIdHint, Vector3 axisPoint, Vector3 axisDir, float targetRadius)
    {
        // Projects each vertex of the face onto the axis and records the ranges of axial position
        // t and radial distance r. The face passes if the middle of the r range matches the
        // target, the r range is narrow, and the t range is long enough. A flat ring across the
        // axis therefore fails, because its axial span is near zero and its radial range is wide.
        if (_meshParts is null) return false;
        var m = _meshParts;
        float[] verts = m.Verts!;
        int[] indices = m.Indices!;
        int[] triFaceIds = m.TriFaceIds!;
        int[] triPartIds = m.TriPartIds!;
        if (verts is null || indices is null || triFaceIds is null || triPartIds is null) return false;
        if (indices.Length < 3 || verts.Length < 9) return false;
        int triCount = indices.Length / 3;
        // Unlike the plane estimate, this requires both per-triangle arrays to match the triangle
        // count exactly.
        if (triFaceIds.Length != triCount || triPartIds.Length != triCount) return false;

        Vector3 axisN = axisDir;
        float axisLenSq = axisN.LengthSquared();
        if (axisLenSq < 1e-12f) return false;
        // TryProjectRadius needs a unit axis, so the axis is normalized here once.
        axisN /= MathF.Sqrt(axisLenSq);

        // The part is found from the hint first, then from _faceToPart, then from the first
        // triangle of the face that has a valid part id.
        int partId = seedPartIdHint;
        if (partId < 0)
        {
            if (_faceToPart is not null && _faceToPart.TryGetValue(faceId, out int mapped))
                partId = mapped;
        }
        if (partId < 0)
        {
            for (int i = 0; i < triCount; i++)
            {
                if (triFaceIds[i] == faceId && triPartIds[i] >= 0) { partId = triPartIds[i]; break; }
            }
        }
        if (partId < 0) return false;

        float minT = 0f;
        float maxT = 0f;
        float minR = 0f;
        float maxR = 0f;
        bool inited = false;

        // This local function updates the four ranges captured above. The first point initializes
        // them all.
        void Update(float t, float r)
        {
            if (!inited)
            {
                inited = true;
                minT = maxT = t;
                minR = maxR = r;
                return;
            }
            if (t < minT) minT = t;
            if (t > maxT) maxT = t;
            if (r < minR) minR = r;
            if (r > maxR) maxR = r;
        }

        for (int i = 0; i < triCount; i++)
        {
            // Only triangles of this face in the chosen part count, so the same face id in another
            // part is ignored.
            if (triPartIds[i] != partId) continue;
            if (triFaceIds[i] != faceId) continue;
            int baseIdx = i * 3;
            int i0 = indices[baseIdx];
            int i1 = indices[baseIdx + 1];
            int i2 = indices[baseIdx + 2];
            if (!TryProjectRadius(verts, i0, axisPoint, axisN, out float t0, out float r0)) continue;
            if (!TryProjectRadius(verts, i1, axisPoint, axisN, out float t1, out float r1)) continue;
            if (!TryProjectRadius(verts, i2, axisPoint, axisN, out float t2, out float r2)) continue;
            Update(t0, r0);
            Update(t1, r1);
            Update(t2, r2);
        }

        if (!inited) return false;

        // estRadius is the middle of the radial range, not a fitted radius.
        float estRadius = (minR + maxR) * 0.5f;
        // A target radius of zero or less means "use the face's own estimate", which makes the
        // radius check pass trivially.
        float target = targetRadius > 1e-6f ? targetRadius : estRadius;
        if (target <= 1e-6f) return false;

        float radialThickness = MathF.Max(0f, maxR - minR);
        float axialSpan = MathF.Max(0f, maxT - minT);
        // The tolerances scale with the target and are clamped. With target 10: radiusTol 0.1,
        // radialTol 0.05, axialMin 0.1. With target 100: 0.5, 0.35, 1. With target 2: 0.08, 0.05,
        // 0.02.
        float radiusTol = MathF.Max(MathF.Min(target * 0.01f, 0.5f), 0.08f);
        float radialTol = MathF.Max(MathF.Min(target * 0.005f, 0.35f), 0.05f);
        float axialMin = MathF.Max(target * 0.01f, 0.01f);

        if (MathF.Abs(estRadius - target) > radiusTol) return false;
        if (radialThickness > radialTol) return false;
        if (axialSpan < axialMin) return false;

        return true;
    }

    /// <summary>
    /// Measures how much of the circle around the axis the vertices of the given faces cover, as 2π
    /// minus the widest angular gap. Vertices at 0, π/2 and π leave a wrap-around gap of π, so the
    /// coverage is π.
    /// </summary>
    private bool TryEstimateCylinderCoverageByMesh(int[] faceIds, Vector3 axisPoint, Vector3 axisDir, out float coverageRad)
    {
        coverageRad = 0f;
        if (_meshParts is null || faceIds is null || faceIds.Length == 0) return false;
        var m = _meshParts;
        float[] verts = m.Verts!;
        int[] indices = m.Indices!;
        int[] triFaceIds = m.TriFaceIds!;
        if (verts is null || indices is null || triFaceIds is null) return false;
        if (indices.Length < 3 || verts.Length < 9) return false;

        int triCount = indices.Length / 3;
        if (triFaceIds.Length != triCount) return false;

        Vector3 axisN = axisDir;
        float axisLen = axisN.Length();
        if (axisLen <= 1e-8f) return false;
        axisN /= axisLen;

        // The helper vector is UnitZ unless the axis is within about 26° of Z. That keeps the
        // cross product far from zero when building the perpendicular basis u, v.
        Vector3 u = Vector3.Cross(MathF.Abs(axisN.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX, axisN);
        float uLen = u.Length();
        if (uLen <= 1e-8f) return false;
        u /= uLen;
        Vector3 v = Vector3.Cross(axisN, u);
        float vLen = v.Length();
        if (vLen <= 1e-8f) return false;
        v /= vLen;

        // Triangles are selected only by face id, with no part filter.
        var faceSet = new HashSet<int>(faceIds);
        var used = new HashSet<int>();
        var angles = new List<double>(128);
        for (int i = 0; i < triCount; i++)
        {
            if (!faceSet.Contains(triFaceIds[i])) continue;
            int baseIdx = i * 3;
            for (int k = 0; k < 3; k++)
            {
                int idx = indices[baseIdx + k];
                if (!used.Add(idx)) continue;
                if (!TryGetMeshVertex(verts, idx, out Vector3 p)) continue;
                Vector3 d = p - axisPoint;
                float lx = Vector3.Dot(d, u);
                float ly = Vector3.Dot(d, v);
                // Points lying on the axis have no defined angle and are skipped.
                if (MathF.Abs(lx) <= 1e-6f && MathF.Abs(ly) <= 1e-6f) continue;
                angles.Add(Math.Atan2(ly, lx));
            }
        }

        // At least six distinct vertices are needed before a coverage value is trusted.
        if (angles.Count < 6) return false;
        angles.Sort();
        double maxGap = 0d;
        for (int i = 0; i < angles.Count; i++)
        {
            double cur = angles[i];
            // The last gap wraps from the largest angle back to the smallest plus 2π.
            double next = (i + 1 < angles.Count) ? angles[i + 1] : (angles[0] + Math.PI * 2.0);
            double gap = next - cur;
            if (gap > maxGap) maxGap = gap;
        }
        coverageRad = (float)(Math.PI * 2.0 - maxGap);
        // If every vertex sits at one angle, the gap is 2π and the coverage is 0, which is
        // reported as failure.
        return coverageRad > 0f;
    }

    /// <summary>
    /// Fits a cylinder to one face's triangles in one part. The axis comes from
    /// TryEstimateAxisFromNormals. The vertices are projected into the u, v plane across the axis
    /// and fitted with an algebraic circle x²+y²+a·x+b·y+c=0. The fit is rejected if it covers too
    /// small an arc or fits poorly.
    /// </summary>
    private bool TryEstimateCylinderByMesh(int seedFaceId, int seedPartIdHint, out Vector3 axisPoint, out Vector3 axisDir, out float radius)
    {
        axisPoint = Vector3.Zero;
        axisDir = Vector3.UnitX;
        radius = 0f;
        if (_meshParts is null) return false;

        var m = _meshParts;
        float[] verts = m.Verts!;
        int[] indices = m.Indices!;
        int[] triFaceIds = m.TriFaceIds!;
        int[] triPartIds = m.TriPartIds!;
        if (verts is null || indices is null || triFaceIds is null || triPartIds is null) return false;
        if (indices.Length < 3 || verts.Length < 9) return false;

        int triCount = indices.Length / 3;
        if (triFaceIds.Length != triCount || triPartIds.Length != triCount) return false;

        // Unlike the other lookups, this one does not consult _faceToPart; it scans the triangles
        // directly.
        int seedPartId = seedPartIdHint;
        if (seedPartId < 0)
        {
            for (int i = 0; i < triCount; i++)
            {
                if (triFaceIds[i] == seedFaceId && triPartIds[i] >= 0) { seedPartId = triPartIds[i]; break; }
            }
        }
        if (seedPartId < 0) return false;

        var seedVertSet = new HashSet<int>();
        var seedVerts = new List<Vector3>(192);
        var seedNormals = new List<Vector3>(128);
        for (int i = 0; i < triCount; i++)
        {
            if (triPartIds[i] != seedPartId || triFaceIds[i] != seedFaceId) continue;
            int baseIdx = i * 3;
            int i0 = indices[baseIdx];
            int i1 = indices[baseIdx + 1];
            int i2 = indices[baseIdx + 2];
            if (!TryGetMeshVertex(verts, i0, out Vector3 v0)) continue;
            if (!TryGetMeshVertex(verts, i1, out Vector3 v1)) continue;
            if (!TryGetMeshVertex(verts, i2, out Vector3 v2)) continue;
            if (seedVertSet.Add(i0)) seedVerts.Add(v0);
            if (seedVertSet.Add(i1)) seedVerts.Add(v1);
            if (seedVertSet.Add(i2)) seedVerts.Add(v2);
            Vector3 e0 = v1 - v0;
            Vector3 e1 = v2 - v0;
            Vector3 n = Vector3.Cross(e0, e1);
            float nLen = n.Length();
            if (nLen > 1e-8f)
                seedNormals.Add(n / nLen);
        }
        // Small faces are rejected. At least 8 distinct vertices and 6 usable normals are
        // required.
        if (seedVerts.Count < 8 || seedNormals.Count < 6) return false;
        if (!TryEstimateAxisFromNormals(seedNormals, out axisDir)) return false;

        Vector3 u = Vector3.Cross(MathF.Abs(axisDir.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX, axisDir);
        float uLen = u.Length();
        if (uLen < 1e-8f) return false;
        u /= uLen;
        Vector3 v = Vector3.Cross(axisDir, u);
        float vLen = v.Length();
        if (vLen < 1e-8f) return false;
        v /= vLen;

        int pointCount = seedVerts.Count;
        // These sums form the least-squares normal equations for (a, b, c) in a·x + b·y + c =
        // -(x²+y²). The right-hand sums carry the negated r².
        double sxx = 0d, sxy = 0d, sx1 = 0d;
        double syy = 0d, sy1 = 0d, s11 = 0d;
        double bx = 0d, by = 0d, b1 = 0d;
        double tSum = 0d;
        var localX = new double[pointCount];
        var localY = new double[pointCount];
        for (int i = 0; i < pointCount; i++)
        {
            Vector3 p = seedVerts[i];
            double x = Vector3.Dot(p, u);
            double y = Vector3.Dot(p, v);
            double r2 = x * x + y * y;
            localX[i] = x;
            localY[i] = y;
            sxx += x * x;
            sxy += x * y;
            sx1 += x;
            syy += y * y;
            sy1 += y;
            s11 += 1.0;
            bx += -x * r2;
            by += -y * r2;
            b1 += -r2;
            // The mean axial coordinate places the returned axis point at the average height of
            // the vertices along the axis.
            tSum += Vector3.Dot(p, axisDir);
        }
        tSum /= pointCount;

        if (!TrySolve3x3(
            sxx, sxy, sx1,
            sxy, syy, sy1,
            sx1, sy1, s11,
            bx, by, b1,
            out double aCoef, out double bCoef, out double cCoef))
        {
            return false;
        }

        // Completing the square gives the center and radius. For example, a=-4, b=-6, c=9 gives a
        // center of (2, 3) and r² = 4+9-9 = 4, so r = 2.
        double cx = -0.5 * aCoef;
        double cy = -0.5 * bCoef;
        double r2center = cx * cx + cy * cy - cCoef;
        if (r2center <= 1e-10d) return false;
        double r = Math.Sqrt(r2center);
        if (r <= 1e-6d) return false;

        double sse = 0d;
        var thetas = new List<double>(pointCount);
        for (int i = 0; i < pointCount; i++)
        {
            double dx = localX[i] - cx;
            double dy = localY[i] - cy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            double err = dist - r;
            sse += err * err;
            thetas.Add(Math.Atan2(dy, dx));
        }

        // Angular coverage guard: reject tiny arcs/planar-only fits.
        thetas.Sort();
        double maxGap = 0d;
        for (int i = 0; i < thetas.Count; i++)
        {
            double cur = thetas[i];
            double next = (i + 1 < thetas.Count) ? thetas[i + 1] : (thetas[0] + Math.PI * 2.0);
            double gap = next - cur;
            if (gap > maxGap) maxGap = gap;
        }
        double coverage = Math.PI * 2.0 - maxGap;
        // The arc must span at least 1.2 rad, about 69°. Otherwise a nearly flat strip could fit
        // almost any large circle.
        if (coverage < 1.2d) return false;

        double rmse = Math.Sqrt(sse / pointCount);
        // The RMS radial error may be up to 15% of the radius, but never less than 0.05. For r=10
        // that allows 1.5; for r=0.2 it allows 0.05.
        double relErr = r * 0.15;
        double tol = Math.Max(relErr, 0.05);
        if (rmse > tol) return false;

        // The 2D center is lifted back into 3D along u and v and shifted to the mean height on the
        // axis.
        axisPoint = (float)cx * u + (float)cy * v + (float)tSum * axisDir;
        radius = (float)r;
        return true;
    }

    /// <summary>
    /// A cylinder's surface normals are all perpendicular to its axis, so the cross product of any
    /// two non-parallel normals points along the axis. The code averages such cross products over a
    /// sample of normals, refines the result so it is as perpendicular to all normals as possible,
    /// and accepts it only if most normals end up nearly perpendicular to it.
    /// </summary>
    private static bool TryEstimateAxisFromNormals(List<Vector3> normals, out Vector3 axisDir)
    {
        axisDir = Vector3.UnitX;
        if (normals is null || normals.Count < 4) return false;

        int sampleCount = Math.Min(normals.Count, 64);
        // The sample is evenly strided. With 200 normals, step = 3 and indices 0, 3, … 189 give
        // the 64 samples.
        int step = Math.Max(1, normals.Count / sampleCount);
        var sampled = new List<Vector3>(sampleCount);
        for (int i = 0; i < normals.Count && sampled.Count < sampleCount; i += step)
            sampled.Add(normals[i]);
        if (sampled.Count < 4) return false;

        Vector3 accum = Vector3.Zero;
        int accCount = 0;
        for (int i = 0; i < sampled.Count; i++)
        {
            for (int j = i + 1; j < sampled.Count; j++)
            {
                Vector3 a = Vector3.Cross(sampled[i], sampled[j]);
                float al = a.Length();
                // Nearly parallel pairs give a tiny, unreliable cross product and are skipped.
                if (al < 1e-4f) continue;
                a /= al;
                // The cross products' signs depend on pair order, so each one is flipped to agree
                // with the running sum before it is added.
                if (accum.LengthSquared() > 1e-8f && Vector3.Dot(a, accum) < 0f)
                    a = -a;
                accum += a;
                accCount++;
            }
        }
        // At least four non-parallel pairs must contribute.
        if (accCount < 4) return false;

        float accLen = accum.Length();
        if (accLen < 1e-6f) return false;
        Vector3 candidate = accum / accLen;

        // Iterative refinement toward a common perpendicular for axis-aligned normal set.
        for (int iter = 0; iter < 8; iter++)
        {
            Vector3 grad = Vector3.Zero;
            for (int i = 0; i < normals.Count; i++)
            {
                // This is gradient descent on the sum of (n·a)² over all normals, not just the
                // sample. The gradient is proportional to Σ(n·a)n, and the step is scaled by
                // 0.35/N.
                float dp = Vector3.Dot(normals[i], candidate);
                grad += dp * normals[i];
            }

            float gradLen = grad.Length();
            if (gradLen < 1e-7f) break;
            candidate -= (0.35f / normals.Count) * grad;
            float candLen = candidate.Length();
            if (candLen < 1e-8f) return false;
            candidate /= candLen;
        }

        int score = 0;
        for (int i = 0; i < normals.Count; i++)
        {
            // A dot product below 0.45 means the normal makes an angle of more than about 63° with
            // the candidate axis.
            if (MathF.Abs(Vector3.Dot(normals[i], candidate)) < 0.45f)
                score++;
        }
        // At least 55% of the normals, and at least four, must pass that test.
        if (score < Math.Max(4, (int)(normals.Count * 0.55f))) return false;

        axisDir = candidate;
        return true;
    }

    /// <summary>
    /// Solves the 3×3 system by Cramer's rule, replacing one column at a time with b. It fails when
    /// the determinant's absolute value is below 1e-12. That threshold is absolute, so it does not
    /// scale with the magnitude of the inputs.
    /// </summary>
    private static bool TrySolve3x3(
        double a00, double a01, double a02,
        double a10, double a11, double a12,
        double a20, double a21, double a22,
        double b0, double b1, double b2,
        out double x0, out double x1, out double x2)
    {
        x0 = x1 = x2 = 0d;
        double det =
            a00 * (a11 * a22 - a12 * a21) -
            a01 * (a10 * a22 - a12 * a20) +
            a02 * (a10 * a21 - a11 * a20);
        if (Math.Abs(det) < 1e-12) return false;

        double det0 =
            b0 * (a11 * a22 - a12 * a21) -
            a01 * (b1 * a22 - a12 * b2) +
            a02 * (b1 * a21 - a11 * b2);
        double det1 =
            a00 * (b1 * a22 - a12 * b2) -
            b0 * (a10 * a22 - a12 * a20) +
            a02 * (a10 * b2 - b1 * a20);
        double det2 =
            a00 * (a11 * b2 - b1 * a21) -
            a01 * (a10 * b2 - b1 * a20) +
            b0 * (a10 * a21 - a11 * a20);

        x0 = det0 / det;
        x1 = det1 / det;
        x2 = det2 / det;
        return true;
    }

    /// <summary>
    /// For a unit axis n, |d × n| is the perpendicular distance from p to the axis line. A zero
    /// axis returns float.MaxValue, which gives a probe candidate a huge score.
    /// </summary>
    private static float DistanceToAxis(Vector3 p, Vector3 axisPoint, Vector3 axisDir)
    {
        Vector3 n = axisDir;
        float nn = n.LengthSquared();
        if (nn < 1e-12f) return float.MaxValue;
        n /= MathF.Sqrt(nn);
        Vector3 d = p - axisPoint;
        return Vector3.Cross(d, n).Length();
    }

    /// <summary>
    /// The part is taken from the clicked triangle, then from _faceToPart, then from the first
    /// triangle of the face. It returns -1 when none applies or when anything throws; callers treat
    /// -1 as "any part".
    /// </summary>
    private int ResolveSeedPartId(int seedFaceId, int seedTriIndex)
    {
        if (_meshParts is null) return -1;
        try
        {
            int[]? triPartIds = _meshParts.TriPartIds;
            int[]? triFaceIds = _meshParts.TriFaceIds;
            if (triPartIds is null || triFaceIds is null) return -1;

            if ((uint)seedTriIndex < (uint)triPartIds.Length)
            {
                int partId = triPartIds[seedTriIndex];
                if (partId >= 0) return partId;
            }

            if (_faceToPart is not null && _faceToPart.TryGetValue(seedFaceId, out int mapped))
                return mapped;

            int triCount = Math.Min(triPartIds.Length, triFaceIds.Length);
            for (int i = 0; i < triCount; i++)
            {
                if (triFaceIds[i] == seedFaceId && triPartIds[i] >= 0)
                    return triPartIds[i];
            }
        }
        catch
        {
            return -1;
        }
        return -1;
    }

    /// <summary>
    /// Lists other face ids in the seed's part to use as probes. The first pass takes faces with a
    /// triangle that shares a vertex index with the clicked triangle. The second pass appends the
    /// remaining faces in triangle order. Negative ids and the seed face are excluded, and each id
    /// appears once.
    /// </summary>
    private int[] CollectCoaxialProbeCandidates(int seedFaceId, int seedTriIndex, int seedPartId, int maxCandidates)
    {
        bool InSeedPart(int partId) => seedPartId < 0 || partId == seedPartId;
        if (_meshParts is null) return Array.Empty<int>();
        var m = _meshParts;
        int[] indices = m.Indices!;
        int[] triFaceIds = m.TriFaceIds!;
        int[] triPartIds = m.TriPartIds!;
        if (indices is null || triFaceIds is null || triPartIds is null) return Array.Empty<int>();

        // Using the shortest array keeps every index below within bounds.
        int triCount = Math.Min(indices.Length / 3, Math.Min(triFaceIds.Length, triPartIds.Length));
        if (triCount <= 0) return Array.Empty<int>();

        int seedV0 = -1;
        int seedV1 = -1;
        int seedV2 = -1;
        if ((uint)seedTriIndex < (uint)triCount)
        {
            int baseIdx = seedTriIndex * 3;
            seedV0 = indices[baseIdx];
            seedV1 = indices[baseIdx + 1];
            seedV2 = indices[baseIdx + 2];
        }

        var list = new List<int>(Math.Min(maxCandidates, 192));
        var seenFaceIds = new HashSet<int>();

        // First pass: prioritize faces connected to the clicked triangle (vertex-adjacent).
        if (seedV0 >= 0 && seedV1 >= 0 && seedV2 >= 0)
        {
            for (int i = 0; i < triCount; i++)
            {
                // When the part is unknown (-1), InSeedPart accepts every part.
                if (!InSeedPart(triPartIds[i])) continue;
                int faceId = triFaceIds[i];
                if (faceId < 0 || faceId == seedFaceId) continue;
                int baseIdx = i * 3;
                int v0 = indices[baseIdx];
                int v1 = indices[baseIdx + 1];
                int v2 = indices[baseIdx + 2];
                // Adjacency is by vertex index only. Triangles that touch at the same position
                // through different indices are not counted as adjacent.
                bool sharesSeedVertex =
                    v0 == seedV0 || v0 == seedV1 || v0 == seedV2 ||
                    v1 == seedV0 || v1 == seedV1 || v1 == seedV2 ||
                    v2 == seedV0 || v2 == seedV1 || v2 == seedV2;
                if (!sharesSeedVertex) continue;
                if (!seenFaceIds.Add(faceId)) continue;
                list.Add(faceId);
                if (list.Count >= maxCandidates) return list.ToArray();
            }
        }

        for (int i = 0; i < triCount; i++)
        {
            if (!InSeedPart(triPartIds[i])) continue;
            int faceId = triFaceIds[i];
            if (faceId < 0 || faceId == seedFaceId) continue;
            if (!seenFaceIds.Add(faceId)) continue;
            list.Add(faceId);
            if (list.Count >= maxCandidates) break;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Same range tracking as the local Update in IsFaceCylinderLikeByMesh, applied to a
    /// FaceAxisAccum passed by ref so the caller's copy is updated.
    /// </summary>
    private static void UpdateAccum(ref FaceAxisAccum acc, float t, float r)
    {
        if (!acc.Inited)
        {
            acc.Inited = true;
            acc.MinT = acc.MaxT = t;
            acc.MinR = acc.MaxR = r;
            return;
        }
        if (t < acc.MinT) acc.MinT = t;
        if (t > acc.MaxT) acc.MaxT = t;
        if (r < acc.MinR) acc.MinR = r;
        if (r > acc.MaxR) acc.MaxR = r;
    }

    /// <summary>
    /// True when the intervals [a0,a1] and [b0,b1] overlap or are less than tol apart; each
    /// interval assumes start ≤ end. Example: [0,1] and [1.05,2] with tol 0.1 overlap.
    /// </summary>
    private static bool RangeOverlaps(float a0, float a1, float b0, float b1, float tol)
    {
        return !(a1 < b0 - tol || b1 < a0 - tol);
    }

    /// <summary>
    /// Returns a vertex's coordinate along the axis and its distance from it. axisDirN must be unit
    /// length, or both values scale with its length. verts is not null-checked here.
    /// </summary>
    private static bool TryProjectRadius(float[] verts, int vtxIndex, Vector3 axisPoint, Vector3 axisDirN, out float projT, out float radius)
    {
        projT = 0f;
        radius = 0f;
        int count = verts.Length / 3;
        if ((uint)vtxIndex >= (uint)count) return false;
        int b = vtxIndex * 3;
        Vector3 p = new(verts[b], verts[b + 1], verts[b + 2]);
        Vector3 d = p - axisPoint;
        projT = Vector3.Dot(d, axisDirN);
        radius = Vector3.Cross(d, axisDirN).Length();
        return true;
    }
}
