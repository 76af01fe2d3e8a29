/*
 * Distance helpers that measure between picked edges and faces of a triangulated shape. Edge
 * polylines are compared segment by segment, and each pair gets the closest points between two
 * segments. Faces are compared in three ways: by the offset between fitted parallel planes, by
 * sample points whose projection lands inside the other face's triangles, or by rays cast along
 * sampled face normals into the native shape. Mesh queries read the shared `_meshParts` buffers,
 * which hold three indices per triangle and one face id per triangle. Rays use `_shape` and return
 * nothing while `_nativeBusy` is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Numerics;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds two unit axes that are perpendicular to the normal and to each other. Returns false
    /// with zero axes when the normal is near zero length or no usable axis can be formed.
    /// </summary>
    private static bool TryBuildPlaneBasis(Vector3 planeNormal, out Vector3 axisU, out Vector3 axisV)
    {
        axisU = Vector3.Zero;
        axisV = Vector3.Zero;

        float normalLen = planeNormal.Length();
        if (normalLen <= 1e-8f)
            return false;

        Vector3 normal = planeNormal / normalLen;
        // Crossing with a vector almost parallel to the normal would give a near-zero axis, so Z
        // is swapped for Y once |normal.Z| reaches 0.9. For example, normal (0,0,1) uses UnitY,
        // and Cross(UnitY, UnitZ) gives U = (1,0,0).
        Vector3 helper = MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY;
        axisU = Vector3.Cross(helper, normal);
        if (axisU.LengthSquared() <= 1e-8f)
        {
            // Last fallback when the first cross product collapses. X cannot also be parallel to a
            // normal that was already rejected for its Z or Y choice, except in degenerate float
            // cases.
            helper = Vector3.UnitX;
            axisU = Vector3.Cross(helper, normal);
            if (axisU.LengthSquared() <= 1e-8f)
                return false;
        }

        axisU = Vector3.Normalize(axisU);
        // The normal and U are unit length and orthogonal, so their cross product is already near
        // unit length. Normalizing it only removes rounding error.
        axisV = Vector3.Normalize(Vector3.Cross(normal, axisU));
        return axisV.LengthSquared() > 1e-8f;
    }

    /// <summary>
    /// Removes duplicate vertices and near-collinear middle vertices from a loop and returns it
    /// closed, with the last point equal to the first. Input with fewer than 4 points is returned
    /// unchanged, and null comes back as an empty array.
    /// </summary>
    private static Vector3[] SimplifyPlanarLoop(Vector3[] loopPoints, Vector3 planeNormal)
    {
        if (loopPoints == null || loopPoints.Length < 4)
            return loopPoints ?? Array.Empty<Vector3>();

        // If the normal cannot give a basis, the loop is returned as given and is not closed.
        if (!TryBuildPlaneBasis(planeNormal, out var axisU, out var axisV))
            return loopPoints;

        var pts = new List<Vector3>(loopPoints);
        // Closing the loop first means the final segment back to the start is tested too. Index 0
        // and the last index are never removed, so the seam point always stays.
        if (Vector3.DistanceSquared(pts[0], pts[^1]) > 1e-8f)
            pts.Add(pts[0]);

        bool changed;
        // Each removal shifts the indices, so the scan stops at the first removal and starts again
        // from the beginning.
        do
        {
            changed = false;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var prev = pts[i - 1];
                var curr = pts[i];
                var next = pts[i + 1];

                var incoming = curr - prev;
                var outgoing = next - curr;
                float inLen = incoming.Length();
                float outLen = outgoing.Length();
                // A zero-length neighbouring segment means the vertex duplicates a neighbour and
                // carries no shape.
                if (inLen <= 1e-6f || outLen <= 1e-6f)
                {
                    pts.RemoveAt(i);
                    changed = true;
                    break;
                }

                incoming /= inLen;
                outgoing /= outLen;
                // Taking the absolute value makes a vertex where the path doubles back also count
                // as collinear. A dot of 0.9995 allows a turn of about 1.8 degrees.
                float dot = Math.Abs(Vector3.Dot(incoming, outgoing));
                bool collinear = dot >= 0.9995f;

                // The chord check keeps a doubled-back spike: its tip lies far from the prev–next
                // segment even though the directions are parallel. Only vertices that sit on the
                // chord within ClipMarginRatio are dropped.
                float segErr = MathF.Sqrt(DistancePointToSegmentSquared(curr, prev, next));
                if (collinear && segErr <= ClipMarginRatio)
                {
                    pts.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        while (changed && pts.Count >= 4);

        // Closes the loop again in case the input was open and no closing point was added or kept.
        if (pts.Count >= 2 && Vector3.DistanceSquared(pts[0], pts[^1]) > 1e-8f)
            pts.Add(pts[0]);

        return pts.ToArray();
    }

    /// <summary>
    /// Brute-force closest approach between two polylines: every segment of A is paired with every
    /// segment of B, which costs (|A|-1)·(|B|-1) segment tests. Because the comparison is strict, a
    /// tie keeps the first pair found.
    /// </summary>
    private bool TryMeasureEdgeDistance(
        Vector3[] edgePolylineA,
        Vector3[] edgePolylineB,
        out float distanceMm,
        out Vector3 pointA,
        out Vector3 pointB)
    {
        distanceMm = 0f;
        pointA = Vector3.Zero;
        pointB = Vector3.Zero;

        if (edgePolylineA == null || edgePolylineA.Length < 2 ||
            edgePolylineB == null || edgePolylineB.Length < 2)
            return false;

        bool found = false;
        float bestDistance = float.MaxValue;
        var bestA = Vector3.Zero;
        var bestB = Vector3.Zero;

        for (int ia = 1; ia < edgePolylineA.Length; ia++)
        {
            var a0 = edgePolylineA[ia - 1];
            var a1 = edgePolylineA[ia];
            for (int ib = 1; ib < edgePolylineB.Length; ib++)
            {
                var b0 = edgePolylineB[ib - 1];
                var b1 = edgePolylineB[ib];

                if (!TryMeasureStraightEdgeDistance(a0, a1, b0, b1, out var dist, out var pa, out var pb))
                    continue;

                if (!found || dist < bestDistance)
                {
                    found = true;
                    bestDistance = dist;
                    bestA = pa;
                    bestB = pb;
                }
            }
        }

        if (!found)
            return false;

        distanceMm = bestDistance;
        pointA = bestA;
        pointB = bestB;
        return true;
    }

    /// <summary>
    /// Finds the closest points on segments A(s) = startA + s·d1 and B(t) = startB + t·d2, with s
    /// and t kept in [0,1]. Each segment that is shorter than 1e-4 is treated as a point.
    /// </summary>
    private bool TryMeasureStraightEdgeDistance(
        Vector3 edgeStartA,
        Vector3 edgeEndA,
        Vector3 edgeStartB,
        Vector3 edgeEndB,
        out float distanceMm,
        out Vector3 pointA,
        out Vector3 pointB)
    {
        distanceMm = 0f;
        pointA = Vector3.Zero;
        pointB = Vector3.Zero;

        var d1 = edgeEndA - edgeStartA;
        var d2 = edgeEndB - edgeStartB;
        var r = edgeStartA - edgeStartB;

        float a = Vector3.Dot(d1, d1);
        float e = Vector3.Dot(d2, d2);
        float f = Vector3.Dot(d2, r);

        // Both segments are points, so the answer is simply their distance.
        if (a <= 1e-8f && e <= 1e-8f)
        {
            pointA = edgeStartA;
            pointB = edgeStartB;
            distanceMm = Vector3.Distance(pointA, pointB);
            return true;
        }

        float s, t;
        // A is a point: project startA onto segment B. Since r = startA − startB, t =
        // (d2·r)/|d2|².
        if (a <= 1e-8f)
        {
            s = 0f;
            t = Math.Clamp(f / e, 0f, 1f);
        }
        else
        {
            float c = Vector3.Dot(d1, r);
            // B is a point: project startB onto segment A, so s = −(d1·r)/|d1|².
            if (e <= 1e-8f)
            {
                t = 0f;
                s = Math.Clamp(-c / a, 0f, 1f);
            }
            else
            {
                float b = Vector3.Dot(d1, d2);
                // The denominator |d1|²|d2|² − (d1·d2)² is zero for parallel segments. In that
                // case s = 0 is chosen and t is then fitted to it.
                float denom = a * e - b * b;
                if (MathF.Abs(denom) > 1e-8f)
                    s = Math.Clamp((b * f - c * e) / denom, 0f, 1f);
                else
                    s = 0f;

                // t is the best parameter on B for the current s. If it falls outside [0,1], t is
                // clamped and s is solved again for that endpoint. Example: A from (0,0,0) to
                // (2,0,0) and B from (1,1,0) to (1,3,0) give s = 0.5 and t = −0.5. t is clamped to
                // 0 and s stays 0.5, so the points are (1,0,0) and (1,1,0) at distance 1.
                t = (b * s + f) / e;
                if (t < 0f)
                {
                    t = 0f;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Math.Clamp((b - c) / a, 0f, 1f);
                }
            }
        }

        pointA = edgeStartA + d1 * s;
        pointB = edgeStartB + d2 * t;
        distanceMm = Vector3.Distance(pointA, pointB);
        return true;
    }

    /// <summary>
    /// Squared screen-space distance, in client pixels, from a point to a polyline after projecting
    /// each vertex. A segment is skipped if either endpoint fails to project. Returns
    /// float.MaxValue when no segment projects or the inputs are unusable.
    /// </summary>
    private float DistancePointToPolylineSquared(MeshViewDirectX dx, PointF point, Vector3[] polyline)
    {
        if (dx == null || polyline == null || polyline.Length < 2)
            return float.MaxValue;

        float best = float.MaxValue;
        for (int i = 1; i < polyline.Length; i++)
        {
            if (!dx.TryProjectWorldToClient(polyline[i - 1], out var a))
                continue;
            if (!dx.TryProjectWorldToClient(polyline[i], out var b))
                continue;

            float d2 = DistancePointToSegmentSquared(point, a, b);
            if (d2 < best)
                best = d2;
        }

        return best;
    }

    /// <summary>
    /// The projection parameter is clamped so the nearest point stays on the segment. A segment
    /// with squared length up to 1e-12 is measured as its start point.
    /// </summary>
    private static float DistancePointToSegmentSquared(Vector3 point, Vector3 segA, Vector3 segB)
    {
        var seg = segB - segA;
        float segLenSq = seg.LengthSquared();
        if (segLenSq <= 1e-12f)
            return Vector3.DistanceSquared(point, segA);

        float t = Vector3.Dot(point - segA, seg) / segLenSq;
        t = Math.Clamp(t, 0f, 1f);
        var proj = segA + seg * t;
        return Vector3.DistanceSquared(point, proj);
    }

    /// <summary>
    /// The 2D version of the segment distance above, for client coordinates. It uses a looser 1e-8
    /// threshold for degenerate segments.
    /// </summary>
    private static float DistancePointToSegmentSquared(PointF point, PointF segA, PointF segB)
    {
        float vx = segB.X - segA.X;
        float vy = segB.Y - segA.Y;
        float segLenSq = vx * vx + vy * vy;
        if (segLenSq <= 1e-8f)
        {
            float dx0 = point.X - segA.X;
            float dy0 = point.Y - segA.Y;
            return dx0 * dx0 + dy0 * dy0;
        }

        float t = ((point.X - segA.X) * vx + (point.Y - segA.Y) * vy) / segLenSq;
        t = Math.Clamp(t, 0f, 1f);
        float projX = segA.X + vx * t;
        float projY = segA.Y + vy * t;
        float dx = point.X - projX;
        float dy = point.Y - projY;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Offers the gap between two parallel planar faces as an alternative to the straight edge
    /// distance. All five tests must pass: both faces nearly flat, nearly parallel, offset above a
    /// size-based minimum, not much longer than the straight distance, and different from it by
    /// more than distinctTolerance.
    /// </summary>
    private bool TryEstimateParallelPlaneOffsetDistance(
        int faceIdA,
        int faceIdB,
        float straightDistanceMm,
        Vector3 straightPointA,
        float distinctTolerance,
        out float normalDistanceMm,
        out Vector3 normalPointA,
        out Vector3 normalPointB)
    {
        normalDistanceMm = 0f;
        normalPointA = Vector3.Zero;
        normalPointB = Vector3.Zero;

        if (!TryEstimateFaceRepresentativePlane(faceIdA, out var normalA, out var centroidA, out float planarErrorA, out float spreadA))
            return false;
        if (!TryEstimateFaceRepresentativePlane(faceIdB, out var normalB, out var centroidB, out float planarErrorB, out float spreadB))
            return false;

        bool bothPlanar = planarErrorA <= 0.0015f && planarErrorB <= 0.0015f;
        // Either orientation is accepted. An absolute dot of 0.985 allows roughly 10 degrees
        // between the normals.
        bool parallel = MathF.Abs(Vector3.Dot(normalA, normalB)) >= 0.985f;
        float forwardOffset = MathF.Abs(Vector3.Dot(centroidB - centroidA, normalA));
        float reverseOffset = MathF.Abs(Vector3.Dot(centroidA - centroidB, normalB));
        // The offset is averaged from each centroid along each face's own normal, so the result
        // does not depend on which face is A when the normals differ slightly.
        float planeOffset = (forwardOffset + reverseOffset) * 0.5f;
        // The minimum offset grows with the larger face spread scaled by ClipMinMargin and never
        // drops below ClipMarginRatio. This rejects coplanar faces with tiny fitted offsets.
        float planeOffsetThreshold = MathF.Max(MathF.Max(spreadA, spreadB) * ClipMinMargin, ClipMarginRatio);
        bool meaningfulOffset = planeOffset > planeOffsetThreshold;
        // The plane offset may exceed the straight distance by at most the larger of 3% and
        // ClipMarginRatio. For example, a straight distance of 10 allows up to 10 + max(0.3,
        // ClipMarginRatio).
        bool comparableToStraight = planeOffset > 0f && planeOffset <= straightDistanceMm + MathF.Max(straightDistanceMm * 0.03f, ClipMarginRatio);
        // An offset that matches the straight distance within tolerance would add no new
        // measurement.
        bool measurablyDifferent = MathF.Abs(straightDistanceMm - planeOffset) > distinctTolerance;

        if (!(bothPlanar && parallel && meaningfulOffset && comparableToStraight && measurablyDifferent))
            return false;

        // Points the normal from A toward B so that the end point lands on B's side.
        var shortNormal = normalA;
        if (Vector3.Dot(centroidB - centroidA, shortNormal) < 0f)
            shortNormal = -shortNormal;

        // Projects the straight-measure point onto A's fitted plane and steps the offset along the
        // normal from there. This keeps the drawn segment next to the original measurement.
        var start = straightPointA - Vector3.Dot(straightPointA - centroidA, shortNormal) * shortNormal;
        var end = start + shortNormal * planeOffset;
        normalDistanceMm = planeOffset;
        normalPointA = start;
        normalPointB = end;
        return true;
    }

    /// <summary>
    /// Measures between two parallel planar faces from the user's pick points. The flatness limit
    /// here is looser (0.003) and there is no comparison with a straight distance. Success needs a
    /// sample point on one face whose perpendicular foot lands inside the other face's triangles.
    /// </summary>
    private bool TryMeasureParallelPlanarFaceDistanceFromPickPoints(
        int faceIdA,
        int faceIdB,
        Vector3 pickPointA,
        Vector3 pickPointB,
        out float distanceMm,
        out Vector3 pointA,
        out Vector3 pointB)
    {
        distanceMm = 0f;
        pointA = Vector3.Zero;
        pointB = Vector3.Zero;

        if (!TryEstimateFaceRepresentativePlane(faceIdA, out var normalA, out var centroidA, out float planarErrorA, out float spreadA))
            return false;
        if (!TryEstimateFaceRepresentativePlane(faceIdB, out var normalB, out var centroidB, out float planarErrorB, out float spreadB))
            return false;

        bool bothPlanar = planarErrorA <= 0.003f && planarErrorB <= 0.003f;
        bool parallel = MathF.Abs(Vector3.Dot(normalA, normalB)) >= 0.985f;
        if (!(bothPlanar && parallel))
            return false;

        float forwardOffset = MathF.Abs(Vector3.Dot(centroidB - centroidA, normalA));
        float reverseOffset = MathF.Abs(Vector3.Dot(centroidA - centroidB, normalB));
        float offset = (forwardOffset + reverseOffset) * 0.5f;
        float meaningfulOffsetThreshold = MathF.Max(MathF.Max(spreadA, spreadB) * ClipMinMargin, ClipMarginRatio);
        if (!(offset > meaningfulOffsetThreshold))
            return false;

        var fullPlaneNormal = normalA;
        if (Vector3.Dot(centroidB - centroidA, fullPlaneNormal) < 0f)
            fullPlaneNormal = -fullPlaneNormal;

        // Containment tolerances scale with the larger face spread, with floors of 0.05 off the
        // plane and 0.08 from an edge.
        float containPlaneTolerance = MathF.Max(MathF.Max(spreadA, spreadB) * 0.002f, 0.05f);
        float containEdgeTolerance = MathF.Max(MathF.Max(spreadA, spreadB) * 0.003f, 0.08f);

        // Face A's samples are tried first, in the order the collector returns them, so the pick
        // point wins whenever its foot lies inside face B. The first accepted sample is returned.
        var sampleA = CollectPlanarDistanceSamplePoints(faceIdA, pickPointA, centroidA, 12);
        for (int sampleIndex = 0; sampleIndex < sampleA.Length; sampleIndex++)
        {
            var sample = sampleA[sampleIndex];
            // The foot lies on B's fitted plane. The reported distance is the averaged plane
            // offset, which can differ slightly from the returned segment's length when the sample
            // sits off A's plane.
            var start = ProjectPointToPlane(sample, centroidB, fullPlaneNormal);
            if (!IsPointInsideFaceMesh(faceIdA, sample, containPlaneTolerance, containEdgeTolerance))
                continue;
            if (!IsPointInsideFaceMesh(faceIdB, start, containPlaneTolerance, containEdgeTolerance))
                continue;

            distanceMm = offset;
            pointA = sample;
            pointB = start;
            return true;
        }

        // Fallback from face B's side. Here the sample lands in pointB and its foot on A's plane
        // in pointA, so the outputs stay ordered A then B.
        var sampleB = CollectPlanarDistanceSamplePoints(faceIdB, pickPointB, centroidB, 12);
        for (int sampleIndex = 0; sampleIndex < sampleB.Length; sampleIndex++)
        {
            var sample = sampleB[sampleIndex];
            var end = ProjectPointToPlane(sample, centroidA, fullPlaneNormal);
            if (!IsPointInsideFaceMesh(faceIdB, sample, containPlaneTolerance, containEdgeTolerance))
                continue;
            if (!IsPointInsideFaceMesh(faceIdA, end, containPlaneTolerance, containEdgeTolerance))
                continue;

            distanceMm = offset;
            pointB = sample;
            pointA = end;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds candidate points on a face in priority order: the preferred point, the centroid,
    /// their midpoint, then up to extraSampleCount triangle samples near the preferred point.
    /// Points within 1e-3 of one already added are skipped.
    /// </summary>
    private Vector3[] CollectPlanarDistanceSamplePoints(
        int faceId,
        Vector3 preferredPoint,
        Vector3 centroid,
        int extraSampleCount)
    {
        var points = new List<Vector3>(3 + Math.Max(extraSampleCount, 0));

        void AddPoint(Vector3 point)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (Vector3.DistanceSquared(points[i], point) <= 1e-6f)
                    return;
            }

            points.Add(point);
        }

        AddPoint(preferredPoint);
        AddPoint(centroid);
        AddPoint((preferredPoint + centroid) * 0.5f);
        if (extraSampleCount > 0)
        {
            foreach (var sample in CollectFaceNormalSampleCandidates(faceId, preferredPoint, extraSampleCount))
                AddPoint(sample.point);
        }

        return points.ToArray();
    }

    /// <summary>
    /// True when any triangle tagged with this face id contains the point within the given
    /// tolerances. Triangles whose vertices cannot be read are skipped, and missing or short mesh
    /// buffers give false.
    /// </summary>
    private bool IsPointInsideFaceMesh(int faceId, Vector3 point, float planeTolerance, float edgeTolerance)
    {
        if (_meshParts == null)
            return false;

        var mp = _meshParts;
        var verts = mp.Verts;
        var indices = mp.Indices;
        var triFaceIds = mp.TriFaceIds;
        if (verts == null || indices == null || triFaceIds == null)
            return false;

        int triCount = indices.Length / 3;
        // Face ids are stored per triangle, so there must be at least indices.Length / 3 of them.
        if (triFaceIds.Length < triCount)
            return false;

        for (int triIndex = 0; triIndex < triCount; triIndex++)
        {
            if (triFaceIds[triIndex] != faceId)
                continue;

            int baseIndex = triIndex * 3;
            if (!TryGetMeshVertex(verts, indices[baseIndex], out var a) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 1], out var b) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 2], out var c))
            {
                continue;
            }

            if (IsPointInsideTriangleMesh(a, b, c, point, planeTolerance, edgeTolerance))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tests a point against one triangle in three steps: its perpendicular distance to the
    /// triangle's plane, then its barycentric coordinates with a small slack, then its distance to
    /// the nearest edge. Degenerate triangles give false.
    /// </summary>
    private bool IsPointInsideTriangleMesh(
        Vector3 a,
        Vector3 b,
        Vector3 c,
        Vector3 point,
        float planeTolerance,
        float edgeTolerance)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = point - a;
        var normal = Vector3.Cross(ab, ac);
        float normalLenSq = normal.LengthSquared();
        if (normalLenSq <= 1e-10f)
            return false;

        // The absolute dot of ap with the unnormalized normal, divided by the normal's length,
        // gives the perpendicular distance in world units.
        float planeDistance = MathF.Abs(Vector3.Dot(ap, normal)) / MathF.Sqrt(normalLenSq);
        if (planeDistance > planeTolerance)
            return false;

        float dot00 = Vector3.Dot(ab, ab);
        float dot01 = Vector3.Dot(ab, ac);
        float dot11 = Vector3.Dot(ac, ac);
        float dot20 = Vector3.Dot(ap, ab);
        float dot21 = Vector3.Dot(ap, ac);
        float denom = dot00 * dot11 - dot01 * dot01;
        if (MathF.Abs(denom) <= 1e-10f)
            return false;

        // Solves ap = u·ab + v·ac. Example: a = (0,0,0), b = (1,0,0), c = (0,1,0), p =
        // (0.25,0.25,0) gives u = 0.25, v = 0.25, w = 0.5, so the point is inside.
        float u = (dot11 * dot20 - dot01 * dot21) / denom;
        float v = (dot00 * dot21 - dot01 * dot20) / denom;
        float w = 1f - u - v;
        // This slack is in barycentric units, so the distance it allows scales with the triangle's
        // size.
        const float eps = 0.0025f;
        if (w >= -eps && u >= -eps && v >= -eps)
            return true;

        // The edge fallback uses the absolute edgeTolerance. It accepts points just outside the
        // triangle, such as points on a shared edge between two triangles of the face.
        float edgeToleranceSq = edgeTolerance * edgeTolerance;
        float edgeDistSq = MathF.Min(
            DistancePointToSegmentSquared(point, a, b),
            MathF.Min(
                DistancePointToSegmentSquared(point, b, c),
                DistancePointToSegmentSquared(point, c, a)));
        return edgeDistSq <= edgeToleranceSq;
    }

    /// <summary>
    /// Casts rays along sampled normals from face A toward B and from face B toward A. It keeps the
    /// shortest positive hit distance that differs from the straight distance by more than
    /// distinctTolerance. Sample counts come from the two budgets, and the returned endpoints are
    /// always ordered A then B.
    /// </summary>
    private bool TryEstimateFaceNormalRayDistance(
        int faceIdA,
        int faceIdB,
        float straightDistanceMm,
        Vector3 straightPointA,
        Vector3 straightPointB,
        float distinctTolerance,
        int sampleBudgetA,
        int sampleBudgetB,
        out float normalDistanceMm,
        out Vector3 normalPointA,
        out Vector3 normalPointB)
    {
        normalDistanceMm = 0f;
        normalPointA = Vector3.Zero;
        normalPointB = Vector3.Zero;

        bool found = false;
        float bestDistance = float.MaxValue;
        var bestA = Vector3.Zero;
        var bestB = Vector3.Zero;

        void ConsiderCandidate(Vector3 startPoint, Vector3 endPoint, float candidateDistance)
        {
            // Written as a negation so that NaN is rejected as well as zero and negative values.
            if (!(candidateDistance > 0f))
                return;
            if (MathF.Abs(candidateDistance - straightDistanceMm) <= distinctTolerance)
                return;

            if (!found || candidateDistance < bestDistance)
            {
                found = true;
                bestDistance = candidateDistance;
                bestA = startPoint;
                bestB = endPoint;
            }
        }

        var sampleCandidatesA = CollectFaceNormalSampleCandidates(faceIdA, straightPointA, sampleBudgetA);
        foreach (var sample in sampleCandidatesA)
        {
            if (!TryMeasureRayToTargetFace(sample.point, sample.normal, faceIdA, faceIdB, out var candidateDistance, out var hitPoint))
                continue;

            ConsiderCandidate(sample.point, hitPoint, candidateDistance);
        }

        var sampleCandidatesB = CollectFaceNormalSampleCandidates(faceIdB, straightPointB, sampleBudgetB);
        foreach (var sample in sampleCandidatesB)
        {
            if (!TryMeasureRayToTargetFace(sample.point, sample.normal, faceIdB, faceIdA, out var candidateDistance, out var hitPoint))
                continue;

            // Rays from B start on B, so the hit point goes first to keep A then B order.
            ConsiderCandidate(hitPoint, sample.point, candidateDistance);
        }

        if (!found)
            return false;

        normalDistanceMm = bestDistance;
        normalPointA = bestA;
        normalPointB = bestB;
        return true;
    }

    /// <summary>
    /// Subtracts the point's offset along the normal. This is a true orthogonal projection only
    /// when planeNormal has unit length.
    /// </summary>
    private static Vector3 ProjectPointToPlane(Vector3 point, Vector3 planePoint, Vector3 planeNormal)
    {
        return point - Vector3.Dot(point - planePoint, planeNormal) * planeNormal;
    }

    /// <summary>
    /// Chooses how many normal-ray samples each face gets from its triangle count. Counting stops
    /// at 192 because every count above 96 gives the same budget.
    /// </summary>
    private bool TryGetNormalRaySampleBudgets(
        int faceIdA,
        int faceIdB,
        out int sampleBudgetA,
        out int sampleBudgetB)
    {
        int triCountA = CountFaceTriangles(faceIdA, 192);
        int triCountB = CountFaceTriangles(faceIdB, 192);

        sampleBudgetA = GetNormalRaySampleBudgetForTriangleCount(triCountA);
        sampleBudgetB = GetNormalRaySampleBudgetForTriangleCount(triCountB);
        return true;
    }

    /// <summary>
    /// Counts entries in the per-triangle face-id array that match faceId, stopping once stopAfter
    /// is reached. A stopAfter of zero or less removes the cap.
    /// </summary>
    private int CountFaceTriangles(int faceId, int stopAfter)
    {
        if (_meshParts == null)
            return 0;

        var triFaceIds = _meshParts.TriFaceIds;
        if (triFaceIds == null || triFaceIds.Length == 0)
            return 0;

        int count = 0;
        int cap = stopAfter > 0 ? stopAfter : int.MaxValue;
        for (int i = 0; i < triFaceIds.Length; i++)
        {
            if (triFaceIds[i] != faceId)
                continue;

            count++;
            if (count >= cap)
                break;
        }

        return count;
    }

    /// <summary>
    /// Budget steps for triangle counts: up to 4 gives 8, 12 gives 12, 24 gives 16, 48 gives 20, 96
    /// gives 24, and anything above gives 28. For example, 30 triangles get 20 samples, and an
    /// empty face still gets 8.
    /// </summary>
    private static int GetNormalRaySampleBudgetForTriangleCount(int triCount)
    {
        if (triCount <= 0)
            return 8;

        if (triCount <= 4)
            return 8;

        if (triCount <= 12)
            return 12;

        if (triCount <= 24)
            return 16;

        if (triCount <= 48)
            return 20;

        if (triCount <= 96)
            return 24;

        return 28;
    }

    /// <summary>
    /// Uses the fitted plane normal when the face is flat within 0.0015. Otherwise it uses the unit
    /// normal of the triangle whose centroid is nearest nearPoint. That normal's sign follows the
    /// triangle winding and is not aligned with the plane fit.
    /// </summary>
    private bool TryEstimateFaceNormalNearPoint(int faceId, Vector3 nearPoint, out Vector3 normal)
    {
        normal = Vector3.Zero;
        if (TryEstimateFaceRepresentativePlane(faceId, out var planeNormal, out _, out float planarError, out _) && planarError <= 0.0015f)
        {
            normal = planeNormal;
            return true;
        }

        if (_meshParts == null)
            return false;

        var mp = _meshParts;
        var verts = mp.Verts;
        var indices = mp.Indices;
        var triFaceIds = mp.TriFaceIds;
        if (verts == null || indices == null || triFaceIds == null)
            return false;

        int triCount = indices.Length / 3;
        if (triFaceIds.Length < triCount)
            return false;

        bool found = false;
        float bestDist = float.MaxValue;
        for (int i = 0; i < triCount; i++)
        {
            if (triFaceIds[i] != faceId)
                continue;

            int baseIndex = i * 3;
            if (!TryGetMeshVertex(verts, indices[baseIndex], out var a) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 1], out var b) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 2], out var c))
            {
                continue;
            }

            var cross = Vector3.Cross(b - a, c - a);
            float len = cross.Length();
            if (len <= 1e-8f)
                continue;

            var n = cross / len;
            var centroid = (a + b + c) / 3f;
            float d2 = Vector3.DistanceSquared(centroid, nearPoint);
            if (!found || d2 < bestDist)
            {
                found = true;
                bestDist = d2;
                normal = n;
            }
        }

        return found;
    }

    /// <summary>
    /// Gathers point and normal pairs on a face, scored by squared distance to preferredPoint, and
    /// returns at most maxSamples of them. The nearest half of the budget is taken first and the
    /// rest is spread evenly over the farther samples, so rays cover the whole face.
    /// </summary>
    private List<(Vector3 point, Vector3 normal)> CollectFaceNormalSampleCandidates(
        int faceId,
        Vector3 preferredPoint,
        int maxSamples)
    {
        var samples = new List<(Vector3 point, Vector3 normal, float score)>(Math.Max(8, maxSamples));

        void AddSample(Vector3 point, Vector3 normal, float score)
        {
            float normalLen = normal.Length();
            if (normalLen <= 1e-8f)
                return;

            samples.Add((point, normal / normalLen, score));
        }

        // A score of −1 sorts the preferred point ahead of every triangle sample.
        if (TryEstimateFaceNormalNearPoint(faceId, preferredPoint, out var preferredNormal))
            AddSample(preferredPoint, preferredNormal, -1f);

        // Without mesh data, only the preferred sample (if one was found) is returned.
        if (_meshParts == null)
            return samples.Select(static s => (s.point, s.normal)).ToList();

        var mp = _meshParts;
        var verts = mp.Verts;
        var indices = mp.Indices;
        var triFaceIds = mp.TriFaceIds;
        if (verts == null || indices == null || triFaceIds == null)
            return samples.Select(static s => (s.point, s.normal)).ToList();

        int triCount = indices.Length / 3;
        if (triFaceIds.Length < triCount)
            return samples.Select(static s => (s.point, s.normal)).ToList();

        var baseNormal = Vector3.Zero;
        bool hasBaseNormal = false;
        if (TryEstimateFaceRepresentativePlane(faceId, out var representativeNormal, out _, out _, out _))
        {
            baseNormal = representativeNormal;
            hasBaseNormal = true;
        }

        for (int i = 0; i < triCount; i++)
        {
            if (triFaceIds[i] != faceId)
                continue;

            int baseIndex = i * 3;
            if (!TryGetMeshVertex(verts, indices[baseIndex], out var a) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 1], out var b) ||
                !TryGetMeshVertex(verts, indices[baseIndex + 2], out var c))
            {
                continue;
            }

            var cross = Vector3.Cross(b - a, c - a);
            float len = cross.Length();
            if (len <= 1e-8f)
                continue;

            var normal = cross / len;
            // Triangle normals are flipped to agree with the fitted plane normal, so every sample
            // on the face points to the same side whatever the triangle winding.
            if (hasBaseNormal && Vector3.Dot(normal, baseNormal) < 0f)
                normal = -normal;

            var centroid = (a + b + c) / 3f;
            AddSample(centroid, normal, Vector3.DistanceSquared(centroid, preferredPoint));

            // Besides the centroid, each triangle adds three interior points weighted 0.7 toward
            // one vertex. The small score increments keep the centroid and the three points in a
            // fixed order when their distances tie.
            var sampleA = a * 0.7f + b * 0.15f + c * 0.15f;
            var sampleB = a * 0.15f + b * 0.7f + c * 0.15f;
            var sampleC = a * 0.15f + b * 0.15f + c * 0.7f;
            AddSample(sampleA, normal, Vector3.DistanceSquared(sampleA, preferredPoint) + 1e-4f);
            AddSample(sampleB, normal, Vector3.DistanceSquared(sampleB, preferredPoint) + 2e-4f);
            AddSample(sampleC, normal, Vector3.DistanceSquared(sampleC, preferredPoint) + 3e-4f);
        }

        samples.Sort((a, b) => a.score.CompareTo(b.score));

        var selected = new List<(Vector3 point, Vector3 normal)>(Math.Min(samples.Count, maxSamples));
        if (samples.Count <= maxSamples)
        {
            for (int i = 0; i < samples.Count; i++)
                selected.Add((samples[i].point, samples[i].normal));
            return selected;
        }

        // Example: maxSamples 12 with 40 samples gives head 6, remaining 6, tail 34 and step ≈
        // 5.67. The cursor floors are 0, 5, 11, 17, 22, 28, which pick indices 6, 11, 17, 23, 28,
        // 34.
        int head = Math.Min(maxSamples / 2, samples.Count);
        for (int i = 0; i < head; i++)
            selected.Add((samples[i].point, samples[i].normal));

        int remainingBudget = maxSamples - selected.Count;
        int tail = samples.Count - head;
        float step = (float)tail / Math.Max(remainingBudget, 1);
        float cursor = 0;
        for (int i = 0; i < remainingBudget; i++)
        {
            int idx = head + Math.Min((int)cursor, tail - 1);
            selected.Add((samples[idx].point, samples[idx].normal));
            cursor += step;
        }

        return selected;
    }

    /// <summary>
    /// Casts a ray from a face sample along its normal, and along the reverse normal if the first
    /// direction fails. It reports the distance and hit point on the target face, or on any face
    /// other than the source when targetFaceId is negative.
    /// </summary>
    private bool TryMeasureRayToTargetFace(
        Vector3 startPoint,
        Vector3 normal,
        int sourceFaceId,
        int targetFaceId,
        out float distanceMm,
        out Vector3 hitPoint)
    {
        distanceMm = 0f;
        hitPoint = Vector3.Zero;

        // Native ray queries are skipped entirely while the shape is missing or native work is in
        // progress.
        if (_shape == null || _nativeBusy)
            return false;

        float normalLen = normal.Length();
        if (normalLen <= 1e-8f)
            return false;

        var direction = normal / normalLen;
        // The start is stepped off the surface by increasing amounts. A ray that hits its own
        // source face, misses, or hits an unrelated face is retried from the next offset.
        float[] startOffsets = { 0.05f, 0.2f, 0.8f };
        if (TryRaycast(direction, out distanceMm, out hitPoint))
            return true;

        return TryRaycast(-direction, out distanceMm, out hitPoint);

        bool TryRaycast(Vector3 rayDirection, out float rayDistance, out Vector3 rayHitPoint)
        {
            rayDistance = 0f;
            rayHitPoint = Vector3.Zero;
            if (!StepBridgeNative.TryGetBBox(_shape, out var bboxMin, out var bboxMax))
                return false;

            float bboxDiag = Vector3.Distance(bboxMin, bboxMax);
            // The ray range is twice the shape's bounding-box diagonal, and at least 64, so any
            // face of the shape is in reach.
            float maxRayDistance = MathF.Max(bboxDiag * 2f, 64f);

            foreach (float startOffset in startOffsets)
            {
                var rayStart = startPoint + rayDirection * startOffset;
                // The remaining range is shortened by the offset but is always at least offset +
                // 1.
                float remaining = MathF.Max(maxRayDistance - startOffset, startOffset + 1.0f);

                if (!StepBridgeNative.TryRaycastFirstFaceWithStart(_shape, rayStart, rayDirection, remaining, out var hitFaceId, out rayDistance, out rayHitPoint))
                    continue;

                if (hitFaceId == sourceFaceId)
                    continue;

                // A hit on a third face falls through to the next offset rather than ending the
                // search.
                if (hitFaceId == targetFaceId || targetFaceId < 0)
                {
                    // The native distance runs from the offset start; the result runs from the
                    // sample point, as the returned endpoints do.
                    rayDistance += startOffset;
                    return true;
                }
            }

            return false;
        }
    }
}
