/*
 * Measures and picks faces of the loaded shape. It works in two ways: native calls on `_shape`,
 * and reconstruction from the triangle mesh in `_meshParts`. Native calls give up when
 * `_nativeBusy` is set, and they run under `_nativeLock`. For the mesh path, the face's triangle
 * edges are collected, and those that appear in only one triangle become boundary segments. Those
 * segments are then grouped in one of two ways. Edge picking chains them into straight runs, open
 * curves or closed loops, and scores each against the cursor. Loop measurement walks them into
 * closed loops, and the loop with the largest projected area is taken as the outer boundary. The
 * remaining methods compute axis-to-axis circle-center distances and turn results into measurement
 * records whose scope follows hide-others mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using System.Windows.Forms;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Adds a loop-dimension record for the seed face. The summary text comes from
    /// `BuildLoopDimensionSummaryText`. A null polyline is stored as an empty array, so readers of
    /// the record never see null.
    /// </summary>
    private void RecordLoopMeasurement(int seedFaceId, Vector3[] outerLoopPolyline, float perimeterMm, float areaMm2)
    {
        // The record's part scope is the hide-others target set only while that mode is active;
        // otherwise, or when the target set is null, it is an empty array.
        var scopePartIds = _isHideOthersActive
            ? _hideOthersTargetPartIds ?? Array.Empty<int>()
            : Array.Empty<int>();
        AddMeasurementRecord(new MeasureRecord
        {
            Kind = MeasurementKind.LoopDimension,
            SummaryText = BuildLoopDimensionSummaryText(perimeterMm, areaMm2),
            TargetText = $"face {seedFaceId}",
            CreatedAt = DateTime.Now,
            ScopePartIds = scopePartIds,
            PrimaryFaceIds = new[] { seedFaceId },
            LoopDimension = new LoopDimensionDetail
            {
                SeedFaceId = seedFaceId,
                OuterLoopPolyline = outerLoopPolyline ?? Array.Empty<Vector3>(),
                PerimeterMm = perimeterMm,
                AreaMm2 = areaMm2
            }
        });
    }
    /// <summary>
    /// Adds a corner-radius record. A null or empty `faceIds` falls back to just the seed face, for
    /// both `PrimaryFaceIds` and `FaceIds`. `HasOverlayAnchorPoint` tells readers whether
    /// `OverlayAnchorPoint` is real, because `Vector3.Zero` is stored when no anchor was given. The
    /// summary keeps up to three decimals, so 2.12345 becomes "R 2.123 mm" and 2.5 becomes "R 2.5
    /// mm".
    /// </summary>
    private void RecordCornerRMeasurement(int seedFaceId, int[] faceIds, float radiusMm, Vector3 axisPoint, Vector3 axisDir, Vector3? overlayAnchorPoint = null)
    {
        var scopePartIds = _isHideOthersActive
            ? _hideOthersTargetPartIds ?? Array.Empty<int>()
            : Array.Empty<int>();
        AddMeasurementRecord(new MeasureRecord
        {
            Kind = MeasurementKind.CornerR,
            SummaryText = $"R {radiusMm:0.###} mm",
            TargetText = $"face {seedFaceId}",
            CreatedAt = DateTime.Now,
            ScopePartIds = scopePartIds,
            PrimaryFaceIds = faceIds == null || faceIds.Length == 0 ? new[] { seedFaceId } : faceIds,
            CornerR = new CornerRDetail
            {
                SeedFaceId = seedFaceId,
                FaceIds = faceIds == null || faceIds.Length == 0 ? new[] { seedFaceId } : faceIds,
                AxisPoint = axisPoint,
                AxisDir = axisDir,
                RadiusMm = radiusMm,
                HasOverlayAnchorPoint = overlayAnchorPoint.HasValue,
                OverlayAnchorPoint = overlayAnchorPoint ?? Vector3.Zero
            }
        });
    }

    /// <summary>
    /// Casts a world-space ray at the native B-rep shape and reports the first face hit. On any
    /// failure it returns false with `faceId` -1, a default hit point and distance 0. A nonzero
    /// `Ret` or a negative face id counts as no hit.
    /// </summary>
    private bool TryBRepPick(Vector3 originW, Vector3 dirW, out int faceId, out Vector3 hitW, out float dist)
    {
        faceId = -1;
        hitW = default;
        dist = 0f;
        if (_shape == null) return false;
        if (_nativeBusy) return false;
        // `Monitor.TryEnter` does not wait: if another thread holds the native lock, the pick
        // simply reports no hit. The other native calls in this class use `Monitor.Enter` and wait
        // for the lock.
        if (!Monitor.TryEnter(_nativeLock)) return false;
        try
        {
            var res = StepBridgeNative.PickRay(_shape, originW, dirW);
            if (res.Ret != 0) return false;
            if (res.Info.FaceId < 0) return false;
            faceId = res.Info.FaceId;
            hitW = res.Info.HitWorld;
            dist = res.Info.Distance;
            return true;
        }
        finally
        {
            Monitor.Exit(_nativeLock);
        }
    }

    /// <summary>
    /// Asks native code for the minimum distance between two faces, plus the nearest point on each.
    /// This call waits for `_nativeLock` rather than failing when the lock is held. On failure all
    /// out values stay zero.
    /// </summary>
    private bool TryMeasureFaceDistance(int faceIdA, int faceIdB, out float dist, out Vector3 pointA, out Vector3 pointB)
    {
        dist = 0f;
        pointA = Vector3.Zero;
        pointB = Vector3.Zero;
        if (_shape == null) return false;
        if (_nativeBusy) return false;
        Monitor.Enter(_nativeLock);
        try
        {
            var res = StepBridgeNative.MeasureFaceDistance(_shape, faceIdA, faceIdB);
            if (res.Ret != 0)
                return false;
            dist = res.MinDist;
            pointA = res.PointA;
            pointB = res.PointB;
            return true;
        }
        finally
        {
            Monitor.Exit(_nativeLock);
        }
    }

    /// <summary>
    /// Estimates a distance along the face normals, as opposed to the straight minimum distance. A
    /// parallel-plane offset is tried first. Only if that fails are normal rays sampled, with
    /// per-face sample budgets from `TryGetNormalRaySampleBudgets`.
    /// </summary>
    private bool TryEstimateAdditionalNormalDistance(
        int faceIdA,
        int faceIdB,
        float straightDistanceMm,
        Vector3 straightPointA,
        Vector3 straightPointB,
        out float normalDistanceMm,
        out Vector3 normalPointA,
        out Vector3 normalPointB)
    {
        normalDistanceMm = 0f;
        normalPointA = Vector3.Zero;
        normalPointB = Vector3.Zero;

        // The ray search limit is 1% of the straight distance, but never below `ClipMarginRatio`.
        // For example, a 250 mm straight distance gives 2.5 unless `ClipMarginRatio` is larger.
        float normalRayMaxDistanceMm = MathF.Max(straightDistanceMm * 0.01f, ClipMarginRatio);
        if (TryEstimateParallelPlaneOffsetDistance(
            faceIdA,
            faceIdB,
            straightDistanceMm,
            straightPointA,
            normalRayMaxDistanceMm,
            out normalDistanceMm,
            out normalPointA,
            out normalPointB))
        {
            return true;
        }

        TryGetNormalRaySampleBudgets(faceIdA, faceIdB, out int sourceSampleBudget, out int targetSampleBudget);
        return TryEstimateFaceNormalRayDistance(
            faceIdA,
            faceIdB,
            straightDistanceMm,
            straightPointA,
            straightPointB,
            normalRayMaxDistanceMm,
            sourceSampleBudget,
            targetSampleBudget,
            out normalDistanceMm,
            out normalPointA,
            out normalPointB);
    }

    /// <summary>
    /// Finds the closest points between two infinite axis lines and returns their distance. For
    /// example, an X axis through the origin and a Y axis through (0,0,5) give centers (0,0,0) and
    /// (0,0,5), distance 5. Either direction shorter than 1e-8 fails before anything else is
    /// computed.
    /// </summary>
    private bool TryMeasureCircleCenterDistance(
        Vector3 axisPointA,
        Vector3 axisDirA,
        Vector3 pickPointA,
        Vector3 axisPointB,
        Vector3 axisDirB,
        Vector3 pickPointB,
        out float distanceMm,
        out Vector3 centerPointA,
        out Vector3 centerPointB)
    {
        distanceMm = 0f;
        centerPointA = Vector3.Zero;
        centerPointB = Vector3.Zero;

        Vector3 dirA = axisDirA;
        float dirALength = dirA.Length();
        if (dirALength <= 1e-8f) return false;
        dirA /= dirALength;

        Vector3 dirB = axisDirB;
        float dirBLength = dirB.Length();
        if (dirBLength <= 1e-8f) return false;
        dirB /= dirBLength;

        // Flipping B to point the same way as A keeps `a` non-negative. It also lets the pick
        // parameter along B be averaged with the one along A in the parallel branch.
        if (Vector3.Dot(dirA, dirB) < 0f)
            dirB = -dirB;

        // `delta`, `a`, `d` and `e` are the dot products of the standard two-line closest-point
        // solution for unit directions. `denom` (1 - cos²) goes to zero as the axes become
        // parallel.
        Vector3 delta = axisPointA - axisPointB;
        float a = Vector3.Dot(dirA, dirB);
        float d = Vector3.Dot(dirA, delta);
        float e = Vector3.Dot(dirB, delta);
        float denom = 1f - (a * a);

        // `denom` at or below 1e-4 means the axes are within about 0.57 degrees of parallel. Here
        // the closest points are not unique, so the average of the two picks' axial parameters
        // fixes a point on axis A, and that point is dropped perpendicularly onto axis B. Each
        // parameter is measured from its own axis point.
        if (MathF.Abs(denom) <= 1e-4f)
        {
            float tA = Vector3.Dot(pickPointA - axisPointA, dirA);
            float tB = Vector3.Dot(pickPointB - axisPointB, dirB);
            float common = (tA + tB) * 0.5f;
            centerPointA = axisPointA + (dirA * common);
            centerPointB = ClosestPointOnInfiniteLine(axisPointB, dirB, centerPointA);
        }
        else
        {
            // Setting both partial derivatives of the squared gap to zero gives tA = (a·e −
            // d)/denom and tB = (e − a·d)/denom.
            float tA = ((a * e) - d) / denom;
            float tB = (e - (a * d)) / denom;
            centerPointA = axisPointA + (dirA * tA);
            centerPointB = axisPointB + (dirB * tB);
        }

        distanceMm = Vector3.Distance(centerPointA, centerPointB);
        return true;
    }

    /// <summary>
    /// Projects `point` onto the line. The formula assumes `lineDir` has unit length, which holds
    /// for the normalized `dirB` passed in.
    /// </summary>
    private static Vector3 ClosestPointOnInfiniteLine(Vector3 linePoint, Vector3 lineDir, Vector3 point)
    {
        return linePoint + (Vector3.Dot(point - linePoint, lineDir) * lineDir);
    }

    /// <summary>
    /// Resolves a mesh pick into one boundary edge of the picked face. The hit point is projected
    /// to client pixels, and each boundary candidate is scored by the squared distance from the
    /// cursor. `faceIds` always holds only the picked face.
    /// </summary>
    private bool TryResolveEdgePick(
        MeshPickInfo pick,
        bool allowSnap,
        out int faceId,
        out int[] faceIds,
        out Vector3[] edgePolyline)
    {
        faceId = -1;
        faceIds = Array.Empty<int>();
        edgePolyline = Array.Empty<Vector3>();
        if (pick.FaceId < 0) return false;
        if (_meshParts == null) return false;
        // Projection to client coordinates needs the DirectX view; with any other view control the
        // pick fails.
        if (_meshView?.ViewControl is not MeshViewDirectX meshView) return false;
        if (!meshView.TryProjectWorldToClient(pick.HitWorld, out PointF cursorPx))
            return false;

        List<BoundaryEdgeCandidate> candidates = BuildBoundaryEdgeCandidates(pick.FaceId);
        if (candidates.Count == 0) return false;

        float bestScore = float.MaxValue;
        Vector3[] bestPolyline = Array.Empty<Vector3>();
        float snapBestScore = float.MaxValue;
        Vector3[] snapPolyline = Array.Empty<Vector3>();

        for (int i = 0; i < candidates.Count; i++)
        {
            float distSq = DistancePointToPolylineSquared(meshView, cursorPx, candidates[i].Points);
            // Straight edges must lie within 20 px, curved ones within 32 px. The normal score
            // divides by the threshold squared, so a curved edge at 16 px (0.25) beats a straight
            // edge at 12 px (0.36).
            float normalThreshold = candidates[i].IsStraight ? 20f : 32f;
            float normalThresholdSq = normalThreshold * normalThreshold;
            if (distSq > normalThresholdSq)
            {
                // Candidates outside the normal band enter the wider snap band (48 px straight, 72
                // px curved) only when snapping is allowed. Snap candidates are ranked by raw
                // squared distance.
                if (!allowSnap)
                    continue;
                float snapThreshold = candidates[i].IsStraight ? 48f : 72f;
                float snapThresholdSq = snapThreshold * snapThreshold;
                if (distSq > snapThresholdSq)
                    continue;
                if (distSq < snapBestScore)
                {
                    snapBestScore = distSq;
                    snapPolyline = candidates[i].Points;
                }
                continue;
            }

            float score = distSq / normalThresholdSq;
            if (score < bestScore)
            {
                bestScore = score;
                bestPolyline = candidates[i].Points;
            }
        }

        // A snap candidate is used only when no candidate fell inside its normal threshold.
        if (bestScore == float.MaxValue)
        {
            if (snapBestScore == float.MaxValue)
                return false;
            bestPolyline = snapPolyline;
        }

        faceId = pick.FaceId;
        faceIds = new[] { pick.FaceId };
        edgePolyline = bestPolyline;
        return true;
    }

    /// <summary>
    /// Groups a face's boundary segments into edge candidates that the cursor can select. Each
    /// unvisited segment seeds a chain that grows at both ends through the most collinear next
    /// segment. The chain is then classified as a closed loop, a straight run or a curved open
    /// chain, and rejected chains are skipped.
    /// </summary>
    private List<BoundaryEdgeCandidate> BuildBoundaryEdgeCandidates(int faceId)
    {
        List<BoundaryEdgeCandidate> candidates = new();
        List<StraightBoundarySegment> boundarySegments = BuildFaceBoundarySegments(faceId);
        if (boundarySegments.Count == 0)
            return candidates;

        // Adjacency from each canonical vertex id to its incident segment indices, plus each
        // vertex's position, used while growing chains.
        Dictionary<int, List<int>> vertexToSegments = new(boundarySegments.Count * 2);
        Dictionary<int, Vector3> vertexPoints = new(boundarySegments.Count * 2);
        void AddVertexSegment(int vertexId, int segmentIndex, Vector3 point)
        {
            if (!vertexToSegments.TryGetValue(vertexId, out List<int>? incidentSegments))
            {
                incidentSegments = new List<int>(4);
                vertexToSegments[vertexId] = incidentSegments;
            }

            incidentSegments.Add(segmentIndex);
            vertexPoints[vertexId] = point;
        }

        for (int i = 0; i < boundarySegments.Count; i++)
        {
            AddVertexSegment(boundarySegments[i].VertexA, i, boundarySegments[i].PointA);
            AddVertexSegment(boundarySegments[i].VertexB, i, boundarySegments[i].PointB);
        }

        // Closed loops and curved open chains are offered as edge candidates only on planar faces.
        // The flatness limit of 0.0015 (largest distance from the plane over the face diagonal)
        // effectively requires an exact plane, not a gently curved surface.
        bool isPlanarEdge = TryEstimateFaceRepresentativePlane(
            faceId,
            out Vector3 _,
            out Vector3 _,
            out float flatnessRatio,
            out float _)
            && flatnessRatio <= 0.0015f;

        // Each segment is marked once it joins a chain, so every segment belongs to at most one
        // candidate.
        bool[] visited = new bool[boundarySegments.Count];

        for (int seedSegmentIndex = 0; seedSegmentIndex < boundarySegments.Count; seedSegmentIndex++)
        {
            if (visited[seedSegmentIndex])
                continue;

            visited[seedSegmentIndex] = true;
            List<int> chainVertices = new(8)
            {
                boundarySegments[seedSegmentIndex].VertexA,
                boundarySegments[seedSegmentIndex].VertexB
            };

            // Grows the chain from one end until no unvisited incident segment is aligned enough
            // with the current end direction. The winner is the segment with the largest absolute
            // cosine against that direction.
            void ExtendChain(bool atHead)
            {
                while (true)
                {
                    if (chainVertices.Count < 2)
                        return;

                    int tailVertexId = atHead ? chainVertices[0] : chainVertices[chainVertices.Count - 1];
                    int previousVertexId = atHead ? chainVertices[1] : chainVertices[chainVertices.Count - 2];
                    if (!vertexPoints.TryGetValue(tailVertexId, out Vector3 tailPoint) ||
                        !vertexPoints.TryGetValue(previousVertexId, out Vector3 previousPoint))
                    {
                        return;
                    }

                    Vector3 currentDir = Vector3.Normalize(tailPoint - previousPoint);
                    if (!vertexToSegments.TryGetValue(tailVertexId, out List<int>? incidentSegments))
                        return;

                    int bestSegmentIndex = -1;
                    int bestNextVertexId = -1;
                    // The alignment must exceed 0.93, about a 21.6 degree bend. Because the
                    // absolute cosine is used, a segment folding back along the chain also counts
                    // as aligned.
                    float bestAlignment = 0.93f;
                    for (int i = 0; i < incidentSegments.Count; i++)
                    {
                        int candidateSegmentIndex = incidentSegments[i];
                        if (visited[candidateSegmentIndex])
                            continue;

                        StraightBoundarySegment candidate = boundarySegments[candidateSegmentIndex];
                        int candidateVertexId =
                            candidate.VertexA == tailVertexId ? candidate.VertexB :
                            candidate.VertexB == tailVertexId ? candidate.VertexA :
                            -1;
                        // Stepping straight back to the previous vertex is excluded, so the chain
                        // cannot reverse over the segment it just added.
                        if (candidateVertexId < 0 || candidateVertexId == previousVertexId)
                            continue;
                        if (!vertexPoints.TryGetValue(candidateVertexId, out Vector3 candidateVertexPoint))
                            continue;

                        Vector3 candidateDir = candidateVertexPoint - tailPoint;
                        float candidateLength = candidateDir.Length();
                        if (candidateLength <= 1e-8f)
                            continue;

                        candidateDir /= candidateLength;
                        float alignment = MathF.Abs(Vector3.Dot(currentDir, candidateDir));
                        if (alignment <= bestAlignment)
                            continue;

                        bestAlignment = alignment;
                        bestSegmentIndex = candidateSegmentIndex;
                        bestNextVertexId = candidateVertexId;
                    }

                    if (bestSegmentIndex < 0)
                        return;

                    visited[bestSegmentIndex] = true;
                    if (atHead)
                        chainVertices.Insert(0, bestNextVertexId);
                    else
                        chainVertices.Add(bestNextVertexId);
                }
            }

            // The tail is extended first, then the head; the seed segment is already visited, so
            // both directions start from it.
            ExtendChain(atHead: false);
            ExtendChain(atHead: true);

            if (chainVertices.Count < 2)
                continue;

            List<Vector3> chainPoints = new(chainVertices.Count);
            bool missingVertex = false;
            for (int i = 0; i < chainVertices.Count; i++)
            {
                if (!vertexPoints.TryGetValue(chainVertices[i], out Vector3 chainPoint))
                {
                    missingVertex = true;
                    break;
                }

                chainPoints.Add(chainPoint);
            }
            if (missingVertex)
                continue;

            float chainLength = 0f;
            for (int i = 1; i < chainPoints.Count; i++)
                chainLength += Vector3.Distance(chainPoints[i - 1], chainPoints[i]);
            if (chainLength <= 1e-6f)
                continue;

            Vector3 start = chainPoints[0];
            Vector3 end = chainPoints[chainPoints.Count - 1];
            float closureDistance = Vector3.Distance(start, end);
            // A chain counts as closed when its ends are within `ClipMarginRatio` of its length,
            // but never closer than 0.5.
            float closureThreshold = MathF.Max(chainLength * ClipMarginRatio, 0.5f);

            // Closed loops need at least four vertices and are kept only on planar faces. When the
            // chain already ends on its start vertex the gap is zero and no duplicate point is
            // appended.
            if (chainPoints.Count >= 4 && closureDistance <= closureThreshold)
            {
                if (!isPlanarEdge)
                    continue;

                if (closureDistance > 1e-8f)
                {
                    chainPoints.Add(start);
                    chainLength += closureDistance;
                }

                candidates.Add(new BoundaryEdgeCandidate(chainPoints.ToArray(), isStraight: false));
                continue;
            }

            // Open chains whose ends are 0.25 or closer are dropped as too short to pick.
            float chordDistance = closureDistance;
            if (chordDistance <= 0.25f)
                continue;

            // On non-planar faces a chain of one segment is dropped.
            if (!isPlanarEdge && chainPoints.Count <= 2)
                continue;

            float maxDeviation = 0f;
            for (int i = 0; i < chainPoints.Count; i++)
            {
                float deviation = MathF.Sqrt(DistancePointToSegmentSquared(chainPoints[i], start, end));
                if (deviation > maxDeviation)
                    maxDeviation = deviation;
            }

            // Straight means every point lies within max(1% of the chord, 0.05) of the end-to-end
            // segment and the chord is at least 98.5% of the path length. For example, chord 10
            // and length 10.1 give ratio 0.990 and a deviation limit of 0.1.
            float straightThreshold = MathF.Max(chordDistance * 0.01f, 0.05f);
            float chordRatio = chordDistance / chainLength;
            bool isStraight = maxDeviation <= straightThreshold && chordRatio >= 0.985f;
            // A curved candidate needs at least three points and a planar face; otherwise it is
            // dropped.
            if (!isStraight && chainPoints.Count < 3)
                continue;
            if (!isStraight && !isPlanarEdge)
                continue;

            candidates.Add(new BoundaryEdgeCandidate(chainPoints.ToArray(), isStraight));
        }

        return candidates;
    }

    /// <summary>
    /// Picks the face's outer boundary loop from the mesh loops and measures its perimeter. The
    /// polyline always comes from the mesh. The perimeter comes from the native exact measurement
    /// when that succeeds with a positive value, and from the mesh otherwise.
    /// </summary>
    private bool TryGetFaceOuterBoundaryLoop(int faceId, out Vector3[] outerLoopPolyline, out float perimeterMm)
    {
        outerLoopPolyline = Array.Empty<Vector3>();
        perimeterMm = 0f;

        List<BoundaryLoopCandidate> loops = BuildFaceBoundaryLoops(faceId);
        if (loops.Count == 0)
            return false;

        // The largest projected area wins, with a 1e-4 tolerance. Near-ties go to the longer
        // perimeter. On non-planar faces every area is 0, so the longest loop is chosen.
        int bestIndex = 0;
        float bestProjectedArea = loops[0].ProjectedAreaAbs;
        float bestPerimeter = loops[0].Perimeter;
        for (int i = 1; i < loops.Count; i++)
        {
            float candidateArea = loops[i].ProjectedAreaAbs;
            float candidatePerimeter = loops[i].Perimeter;
            if (candidateArea > bestProjectedArea + 1e-4f ||
                (MathF.Abs(candidateArea - bestProjectedArea) <= 1e-4f && candidatePerimeter > bestPerimeter))
            {
                bestIndex = i;
                bestProjectedArea = candidateArea;
                bestPerimeter = candidatePerimeter;
            }
        }

        outerLoopPolyline = loops[bestIndex].Points;
        float meshPerimeter = loops[bestIndex].Perimeter;
        perimeterMm = meshPerimeter;
        if (TryMeasureFaceOuterPerimeterExact(faceId, out float exactPerimeter, out string debugText)
            && exactPerimeter > 0f)
        {
            perimeterMm = exactPerimeter;
            if (!string.IsNullOrWhiteSpace(debugText))
                Log($"[LoopDebug] face={faceId} {debugText}");
        }

        Log($"[Loop] face={faceId} loops={loops.Count} mesh={meshPerimeter:0.###} exact={perimeterMm:0.###}");

        // Success needs at least two polyline points and a positive perimeter.
        return outerLoopPolyline.Length >= 2 && perimeterMm > 0f;
    }

    /// <summary>
    /// Sums the areas of the mesh triangles tagged with `faceId`, so on curved faces the result
    /// follows the tessellation. For example, (0,0,0), (2,0,0), (0,3,0) has a cross-product length
    /// of 6 and contributes 3. Triangles with unreadable vertices or area up to 1e-12 are skipped,
    /// and a face with no usable triangle fails.
    /// </summary>
    private bool TryMeasureFaceAreaMesh(int faceId, out float areaMm2)
    {
        areaMm2 = 0f;
        if (_meshParts == null)
            return false;

        StepBridgeNative.MeshParts parts = _meshParts;
        float[]? verts = parts.Verts;
        int[]? indices = parts.Indices;
        int[]? triFaceIds = parts.TriFaceIds;
        if (verts == null || indices == null || triFaceIds == null)
            return false;

        int triangleCount = indices.Length / 3;
        // Only the first `triangleCount` entries of `triFaceIds` are read, so a longer array is
        // accepted here.
        if (triFaceIds.Length < triangleCount)
            return false;

        double totalArea = 0d;
        bool found = false;
        for (int tri = 0; tri < triangleCount; tri++)
        {
            if (triFaceIds[tri] != faceId)
                continue;

            int triBase = tri * 3;
            if (!TryGetMeshVertex(verts, indices[triBase], out Vector3 a) ||
                !TryGetMeshVertex(verts, indices[triBase + 1], out Vector3 b) ||
                !TryGetMeshVertex(verts, indices[triBase + 2], out Vector3 c))
            {
                continue;
            }

            Vector3 cross = Vector3.Cross(b - a, c - a);
            double area = cross.Length() * 0.5d;
            if (area <= 1e-12d)
                continue;

            totalArea += area;
            found = true;
        }

        if (!found || totalArea <= 0d)
            return false;

        areaMm2 = (float)totalArea;
        return true;
    }

    /// <summary>
    /// Asks native code for the exact outer perimeter of a face. `debugText` is filled even when
    /// the measurement fails.
    /// </summary>
    private bool TryMeasureFaceOuterPerimeterExact(int faceId, out float perimeterMm, out string debugText)
    {
        perimeterMm = 0f;
        debugText = string.Empty;
        if (_shape == null)
            return false;
        if (_nativeBusy)
            return false;

        Monitor.Enter(_nativeLock);
        try
        {
            var res = StepBridgeNative.MeasureFaceOuterPerimeter(_shape, faceId);
            debugText = res.DebugText ?? string.Empty;
            // `!(PerimeterMm > 0f)` rejects zero, negative and NaN results alike.
            if (res.Ret != 0 || !(res.PerimeterMm > 0f))
                return false;
            perimeterMm = res.PerimeterMm;
            return true;
        }
        finally
        {
            Monitor.Exit(_nativeLock);
        }
    }

    /// <summary>
    /// Builds the closed boundary loops of a face from its mesh boundary segments. From each
    /// unvisited seed segment it walks from vertex to vertex until it returns to the seed's first
    /// vertex. It splits that walk into simple loops, and records each loop with its perimeter and
    /// projected area.
    /// </summary>
    private List<BoundaryLoopCandidate> BuildFaceBoundaryLoops(int faceId)
    {
        List<BoundaryLoopCandidate> loops = new();
        List<StraightBoundarySegment> boundarySegments = BuildFaceBoundarySegments(faceId);
        if (boundarySegments.Count == 0)
            return loops;

        Dictionary<int, List<int>> vertexToSegments = new(boundarySegments.Count * 2);
        Dictionary<int, Vector3> vertexPoints = new(boundarySegments.Count * 2);
        void AddVertexSegment(int vertexId, int segmentIndex, Vector3 point)
        {
            if (!vertexToSegments.TryGetValue(vertexId, out List<int>? incidentSegments))
            {
                incidentSegments = new List<int>(2);
                vertexToSegments[vertexId] = incidentSegments;
            }

            incidentSegments.Add(segmentIndex);
            vertexPoints[vertexId] = point;
        }

        for (int i = 0; i < boundarySegments.Count; i++)
        {
            AddVertexSegment(boundarySegments[i].VertexA, i, boundarySegments[i].PointA);
            AddVertexSegment(boundarySegments[i].VertexB, i, boundarySegments[i].PointB);
        }

        // A face counts as planar whenever a representative plane is estimated; unlike
        // edge-candidate building, `flatnessRatio` is not checked here.
        bool isPlanarFace = TryEstimateFaceRepresentativePlane(
            faceId,
            out Vector3 planeNormalWorld,
            out Vector3 _,
            out float flatnessRatio,
            out float _);

        bool[] visited = new bool[boundarySegments.Count];
        for (int seedIndex = 0; seedIndex < boundarySegments.Count; seedIndex++)
        {
            if (visited[seedIndex])
                continue;

            visited[seedIndex] = true;
            List<int> vertexWalk = new(8)
            {
                boundarySegments[seedIndex].VertexA,
                boundarySegments[seedIndex].VertexB
            };

            int startVertexId = boundarySegments[seedIndex].VertexA;
            int previousVertexId = boundarySegments[seedIndex].VertexB;
            int previousSegmentIndex = seedIndex;
            bool closed = false;

            // The walk is capped at the segment count plus two steps, so it always stops.
            for (int step = 0; step < boundarySegments.Count + 2; step++)
            {
                if (previousVertexId == startVertexId)
                {
                    closed = true;
                    break;
                }

                if (!vertexToSegments.TryGetValue(previousVertexId, out List<int>? incidentSegments))
                    break;

                int nextSegmentIndex = -1;
                int nextVertexId = -1;
                // At a vertex with several unvisited segments, the first one in the incidence list
                // is taken. The walk can therefore pass a vertex twice, which the split into
                // simple loops handles.
                for (int i = 0; i < incidentSegments.Count; i++)
                {
                    int candidateSegmentIndex = incidentSegments[i];
                    if (candidateSegmentIndex == previousSegmentIndex || visited[candidateSegmentIndex])
                        continue;

                    StraightBoundarySegment segment = boundarySegments[candidateSegmentIndex];
                    if (segment.VertexA == previousVertexId)
                    {
                        nextVertexId = segment.VertexB;
                    }
                    else if (segment.VertexB == previousVertexId)
                    {
                        nextVertexId = segment.VertexA;
                    }
                    else
                    {
                        continue;
                    }

                    nextSegmentIndex = candidateSegmentIndex;
                    break;
                }

                if (nextSegmentIndex < 0)
                    break;

                visited[nextSegmentIndex] = true;
                vertexWalk.Add(nextVertexId);
                previousSegmentIndex = nextSegmentIndex;
                previousVertexId = nextVertexId;
            }

            // Open walks are dropped; a closed walk needs at least four ids, meaning three
            // segments with the start repeated.
            if (!closed || vertexWalk.Count < 4)
                continue;

            foreach (int[] simpleLoopVertices in SplitBoundaryWalkIntoSimpleLoops(vertexWalk))
            {
                Vector3[] simpleLoopPoints = new Vector3[simpleLoopVertices.Length];
                bool missingVertex = false;
                for (int i = 0; i < simpleLoopVertices.Length; i++)
                {
                    if (!vertexPoints.TryGetValue(simpleLoopVertices[i], out simpleLoopPoints[i]))
                    {
                        missingVertex = true;
                        break;
                    }
                }
                if (missingVertex)
                    continue;

                if (isPlanarFace)
                    simpleLoopPoints = SimplifyPlanarLoop(simpleLoopPoints, planeNormalWorld);

                // A simple loop needs at least four points after optional planar simplification,
                // first point repeated at the end.
                if (simpleLoopPoints.Length < 4)
                    continue;

                float perimeter = 0f;
                for (int i = 1; i < simpleLoopPoints.Length; i++)
                    perimeter += Vector3.Distance(simpleLoopPoints[i - 1], simpleLoopPoints[i]);
                if (perimeter <= 1e-6f)
                    continue;

                // Projected area is computed only on planar faces; otherwise it is 0, and the
                // outer-loop choice then falls back to perimeter.
                float projectedAreaAbs = isPlanarFace
                    ? ComputeProjectedLoopAreaAbs(simpleLoopPoints, planeNormalWorld)
                    : 0f;
                loops.Add(new BoundaryLoopCandidate(simpleLoopPoints, perimeter, projectedAreaAbs));
            }
        }

        return loops;
    }

    /// <summary>
    /// Splits a closed walk at each revisited vertex into loops that each start and end on the same
    /// vertex. For example, [1,2,3,4,2,5,6,1] yields [2,3,4,2] and then [1,2,5,6,1]. Repeats that
    /// span fewer than four ids, such as A,B,A, yield nothing but are still collapsed.
    /// </summary>
    private static IEnumerable<int[]> SplitBoundaryWalkIntoSimpleLoops(List<int> vertexWalk)
    {
        if (vertexWalk == null || vertexWalk.Count < 4)
            yield break;

        List<int> current = new(vertexWalk.Count);
        Dictionary<int, int> lastIndex = new(vertexWalk.Count);
        for (int i = 0; i < vertexWalk.Count; i++)
        {
            int vertexId = vertexWalk[i];
            current.Add(vertexId);

            if (lastIndex.TryGetValue(vertexId, out int firstIndex))
            {
                int segmentLength = current.Count - firstIndex;
                if (segmentLength >= 4)
                {
                    int[] simpleLoop = current.GetRange(firstIndex, segmentLength).ToArray();
                    if (simpleLoop[0] == simpleLoop[simpleLoop.Length - 1])
                        yield return simpleLoop;
                }

                // After a repeat, the ids after the earlier occurrence are cut off and the index
                // map is rebuilt. The walk then continues as if the inner loop had never been
                // taken.
                current.RemoveRange(firstIndex + 1, current.Count - firstIndex - 1);
                lastIndex.Clear();
                for (int j = 0; j < current.Count; j++)
                    lastIndex[current[j]] = j;
                continue;
            }

            lastIndex[vertexId] = current.Count - 1;
        }
    }

    /// <summary>
    /// Finds the boundary edges of one face in the mesh. Vertices are first snapped to a grid of
    /// `ClipMinMargin`, so duplicated seam vertices share one canonical id. Each triangle edge is
    /// then counted under an order-independent key, and edges used by exactly one of the face's
    /// triangles become segments. The tag array must match the triangle count exactly, or no
    /// segments are returned.
    /// </summary>
    private List<StraightBoundarySegment> BuildFaceBoundarySegments(int faceId)
    {
        // Packs the smaller id into the high 32 bits and the larger into the low bits, so (5,3)
        // and (3,5) both give (3<<32)|5.
        static ulong EdgeKey(int vertexA, int vertexB)
        {
            int low = vertexA < vertexB ? vertexA : vertexB;
            int high = vertexA < vertexB ? vertexB : vertexA;
            return ((ulong)(uint)low << 32) | (uint)high;
        }

        List<StraightBoundarySegment> boundarySegments = new();
        if (_meshParts == null) return boundarySegments;

        StepBridgeNative.MeshParts parts = _meshParts;
        float[]? verts = parts.Verts;
        int[]? indices = parts.Indices;
        int[]? triFaceIds = parts.TriFaceIds;
        if (verts == null || indices == null || triFaceIds == null) return boundarySegments;
        int triCount = indices.Length / 3;
        if (triFaceIds.Length != triCount) return boundarySegments;

        Dictionary<ulong, (int Count, int VertexA, int VertexB)> counts = new(128);
        Dictionary<int, int> vertexToCanonical = new(256);
        List<Vector3> canonicalPoints = new(256);
        Dictionary<(int X, int Y, int Z), int> quantizedToCanonical = new(256);

        void AddBoundaryEdge(int viA, int viB)
        {
            int canonicalA = GetCanonicalVertexId(viA);
            int canonicalB = GetCanonicalVertexId(viB);
            // Edges whose ends fall in the same grid cell, or that have an unreadable vertex, are
            // ignored.
            if (canonicalA < 0 || canonicalB < 0 || canonicalA == canonicalB)
                return;

            ulong key = EdgeKey(canonicalA, canonicalB);
            if (counts.TryGetValue(key, out var info))
            {
                // The count grows, but the vertex order first seen for the edge is kept.
                counts[key] = (info.Count + 1, info.VertexA, info.VertexB);
            }
            else
            {
                counts[key] = (1, canonicalA, canonicalB);
            }
        }

        int GetCanonicalVertexId(int vertexIndex)
        {
            if (vertexToCanonical.TryGetValue(vertexIndex, out int existingId))
                return existingId;

            // Vertex indices that cannot be read map to -1.
            if (!TryGetMeshVertex(verts, vertexIndex, out Vector3 point))
                return -1;

            (int X, int Y, int Z) key =
                ((int)MathF.Round(point.X / ClipMinMargin),
                 (int)MathF.Round(point.Y / ClipMinMargin),
                 (int)MathF.Round(point.Z / ClipMinMargin));
            // The first vertex to land in a grid cell sets that cell's canonical position; later
            // vertices in the cell reuse it. Points closer than the grid step can still round into
            // neighboring cells and stay separate.
            if (!quantizedToCanonical.TryGetValue(key, out int canonicalId))
            {
                canonicalId = canonicalPoints.Count;
                canonicalPoints.Add(point);
                quantizedToCanonical[key] = canonicalId;
            }

            vertexToCanonical[vertexIndex] = canonicalId;
            return canonicalId;
        }

        for (int tri = 0; tri < triCount; tri++)
        {
            if (triFaceIds[tri] != faceId) continue;
            int baseIdx = tri * 3;
            AddBoundaryEdge(indices[baseIdx], indices[baseIdx + 1]);
            AddBoundaryEdge(indices[baseIdx + 1], indices[baseIdx + 2]);
            AddBoundaryEdge(indices[baseIdx + 2], indices[baseIdx]);
        }

        foreach (var kv in counts)
        {
            // Interior edges are shared by two triangles, so only a count of exactly one marks a
            // boundary; counts of three or more are excluded too.
            if (kv.Value.Count != 1) continue;
            if ((uint)kv.Value.VertexA >= (uint)canonicalPoints.Count || (uint)kv.Value.VertexB >= (uint)canonicalPoints.Count)
                continue;
            Vector3 a = canonicalPoints[kv.Value.VertexA];
            Vector3 b = canonicalPoints[kv.Value.VertexB];
            if (Vector3.DistanceSquared(a, b) <= 1e-8f) continue;
            boundarySegments.Add(new StraightBoundarySegment(kv.Value.VertexA, kv.Value.VertexB, a, b));
        }

        return boundarySegments;
    }

    /// <summary>
    /// Returns the absolute area of a loop projected onto the plane with the given normal. It
    /// applies the shoelace formula in the basis from `TryBuildPlaneBasis`. Coordinates are taken
    /// relative to the first point and summed in double.
    /// </summary>
    private static float ComputeProjectedLoopAreaAbs(Vector3[] loopPoints, Vector3 planeNormal)
    {
        // Closed loops repeat their first point, so fewer than four points cannot enclose area.
        if (loopPoints == null || loopPoints.Length < 4)
            return 0f;
        if (!TryBuildPlaneBasis(planeNormal, out Vector3 axisU, out Vector3 axisV))
            return 0f;

        Vector3 origin = loopPoints[0];
        int count = loopPoints.Length;
        // A closing point equal to the first is dropped, so the wraparound index `(i + 1) % count`
        // does not count that edge twice. With unit perpendicular axes, the square
        // (0,0),(2,0),(2,2),(0,2),(0,0) uses four points and gives 4.
        if (Vector3.DistanceSquared(loopPoints[0], loopPoints[loopPoints.Length - 1]) <= 1e-8f)
            count--;
        if (count < 3)
            return 0f;

        double area2 = 0d;
        for (int i = 0; i < count; i++)
        {
            Vector3 p = loopPoints[i] - origin;
            Vector3 q = loopPoints[(i + 1) % count] - origin;
            double pu = Vector3.Dot(p, axisU);
            double pv = Vector3.Dot(p, axisV);
            double qu = Vector3.Dot(q, axisU);
            double qv = Vector3.Dot(q, axisV);
            area2 += (pu * qv) - (qu * pv);
        }

        return (float)Math.Abs(area2 * 0.5);
    }
}
