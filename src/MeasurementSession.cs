/*
 * Holds the measurement records for one model in memory and tracks whether they differ from what
 * was last saved. AddOrUpdate either stores a new measurement or overwrites an equivalent existing
 * one in place, so the existing record keeps its Id. A record counts as equivalent when it has the
 * same kind, targets and part scope. The kind-specific finders that test this rely on part-ID
 * arrays already being normalized to sorted, distinct, non-negative values. Edits set
 * HasUnsavedChanges and the record's IsDirty until MarkSaved clears them, and RestoreStoredState
 * rebuilds the list and Id counter from persisted data.
 */
namespace StepGeomChecker;

/// <summary>
/// 3D計測の保存単位。ツールごとの計測モードには依存せず、
/// 「計測一覧」に並ぶレコード群を1つのセッションとして扱う。
/// </summary>
internal sealed class MeasurementSession
{
    /// <summary>
    /// Id given to the next newly added record. It only grows, except that it resets to 1 when the
    /// list becomes empty.
    /// </summary>
    private int _nextId = 1;

    public MeasurementSession(string modelIdentity, string modelPath, string modelName, DateTime? startedAt = null)
    {
        ModelIdentity = modelIdentity ?? "";
        ModelPath = modelPath ?? "";
        ModelName = modelName ?? "";
        // A missing start time falls back to the local current time at construction.
        StartedAt = startedAt ?? DateTime.Now;
    }

    public string ModelIdentity { get; }
    public string ModelPath { get; }
    public string ModelName { get; }
    public DateTime StartedAt { get; }
    public bool HasUnsavedChanges { get; private set; }

    /// <summary>全形状表示でもセッション側に保持する、見る/ピック対象のパートID集合。</summary>
    public int[] HideOthersPartIds { get; private set; } = Array.Empty<int>();

    public List<MeasureRecord> Records { get; } = new();

    /// <summary>
    /// Returns the stored record. In the replace case this is the matched existing one, now
    /// carrying the new data and its original Id, and the argument itself is not added to the list.
    /// Otherwise it is the argument after receiving a fresh Id. Callers should keep using the
    /// returned instance.
    /// </summary>
    public MeasureRecord AddOrUpdate(MeasureRecord record, out bool replaced)
    {
        // Normalized before matching and storing, as restored records are, since
        // HaveSamePartIdSet compares in order.
        record.ScopePartIds = NormalizePartIds(record.ScopePartIds);
        MeasureRecord? existing = FindEquivalentRecord(record);
        if (existing is not null)
        {
            replaced = true;
            ApplyRecord(existing, record);
            existing.IsDirty = true;
            HasUnsavedChanges = true;
            return existing;
        }

        replaced = false;
        // Example: after records 1 and 2 were added, _nextId is 3, so this record gets Id 3 and
        // the counter moves to 4.
        record.Id = _nextId++;
        record.IsDirty = true;
        Records.Add(record);
        HasUnsavedChanges = true;
        return record;
    }

    public void Remove(MeasureRecord record)
    {
        // List.Remove removes the first entry equal to the argument and does nothing if none is
        // found; the unsaved flag is set either way.
        Records.Remove(record);
        // Ids restart from 1 only once no record remains. Removing a middle record leaves a gap:
        // deleting 2 from 1, 2, 3 still makes the next Id 4.
        if (Records.Count == 0)
            _nextId = 1;
        HasUnsavedChanges = true;
    }

    public void Clear()
    {
        Records.Clear();
        _nextId = 1;
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Finds the stored record by Id rather than by reference, so a copy carrying the same Id also
    /// works. Memos are stored trimmed, and blank or whitespace-only input clears the memo to null.
    /// Returns true only when the stored value actually changed.
    /// </summary>
    public bool UpdateMemo(MeasureRecord record, string? memo)
    {
        if (record is null)
            return false;

        MeasureRecord? target = null;
        for (int i = 0; i < Records.Count; i++)
        {
            if (Records[i].Id != record.Id)
                continue;

            target = Records[i];
            break;
        }
        if (target is null)
            return false;

        string? normalized = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim();
        string? current = string.IsNullOrWhiteSpace(target.Memo) ? null : target.Memo!.Trim();
        // Both sides are normalized the same way before comparing. So setting " note " over
        // "note", or "" over null, counts as no change and leaves the dirty flags alone.
        if (string.Equals(current, normalized, StringComparison.Ordinal))
            return false;

        target.Memo = normalized;
        target.IsDirty = true;
        HasUnsavedChanges = true;
        return true;
    }

    /// <summary>
    /// Clears the session flag and every record's IsDirty; meant to follow a successful write of
    /// the data.
    /// </summary>
    public void MarkSaved()
    {
        HasUnsavedChanges = false;
        foreach (MeasureRecord record in Records)
            record.IsDirty = false;
    }

    /// <summary>
    /// Unlike the record edits, changing this scope does not set HasUnsavedChanges. Returns true
    /// only when the normalized set differs: {4,2,2} after {2,4} returns false.
    /// </summary>
    public bool UpdateHideOthersScope(int[]? partIds)
    {
        int[] normalized = NormalizePartIds(partIds);
        if (HaveSamePartIdSet(HideOthersPartIds, normalized))
            return false;

        HideOthersPartIds = normalized;
        return true;
    }

    /// <summary>
    /// Replaces all records with the given ones, skipping null entries. Each ScopePartIds is
    /// normalized so later HaveSamePartIdSet comparisons line up. The unsaved flag is taken from
    /// the stored value instead of being set.
    /// </summary>
    public void RestoreStoredState(IEnumerable<MeasureRecord>? records, bool hasUnsavedChanges, int nextId, int[]? hideOthersPartIds = null)
    {
        Records.Clear();
        int maxExistingId = 0;
        if (records is not null)
        {
            foreach (MeasureRecord record in records)
            {
                if (record is null)
                    continue;
                record.ScopePartIds = NormalizePartIds(record.ScopePartIds);
                Records.Add(record);
                if (record.Id > maxExistingId)
                    maxExistingId = record.Id;
            }
        }

        // The counter never falls below 1, nor below one past the largest restored Id, whatever
        // nextId says. Example: nextId 0 with records 3 and 7 gives max(max(1, 0), 8) = 8.
        _nextId = Math.Max(Math.Max(1, nextId), maxExistingId + 1);
        HideOthersPartIds = NormalizePartIds(hideOthersPartIds);
        HasUnsavedChanges = hasUnsavedChanges;
    }

    /// <summary>
    /// Kinds not listed here never match, so AddOrUpdate always appends them as new records.
    /// </summary>
    private MeasureRecord? FindEquivalentRecord(MeasureRecord record)
        => record.Kind switch
        {
            MeasurementKind.Distance => FindEquivalentDistanceRecord(record),
            MeasurementKind.EdgeLength => FindEquivalentEdgeLengthRecord(record),
            MeasurementKind.Diameter => FindEquivalentDiameterRecord(record),
            MeasurementKind.LoopDimension => FindEquivalentLoopDimensionRecord(record),
            _ => null,
        };

    /// <summary>
    /// A distance record matches when the distance kind and the part scope are equal and the
    /// targets agree in either order. Center-to-center compares the primary and secondary face-ID
    /// sets, and edge-to-edge compares the two edge polylines. When those checks fail, or for other
    /// distance kinds, the A/B face-ID pair is compared as a fallback.
    /// </summary>
    private MeasureRecord? FindEquivalentDistanceRecord(MeasureRecord record)
    {
        if (record.Distance is null)
            return null;

        int faceA = record.Distance.FaceIdA;
        int faceB = record.Distance.FaceIdB;
        MeasurementDistanceKind kind = record.Distance.DistanceKind;
        int[] primary = record.PrimaryFaceIds ?? Array.Empty<int>();
        int[] secondary = record.SecondaryFaceIds ?? Array.Empty<int>();

        for (int i = 0; i < Records.Count; i++)
        {
            MeasureRecord existing = Records[i];
            if (existing.Kind != MeasurementKind.Distance || existing.Distance is null)
                continue;
            if (existing.Distance.DistanceKind != kind)
                continue;
            if (!HaveSamePartIdSet(existing.ScopePartIds, record.ScopePartIds))
                continue;

            if (kind == MeasurementDistanceKind.CenterToCenter)
            {
                int[] existingPrimary = existing.PrimaryFaceIds ?? Array.Empty<int>();
                int[] existingSecondary = existing.SecondaryFaceIds ?? Array.Empty<int>();
                bool sameSets = HaveSameFaceSet(existingPrimary, primary) && HaveSameFaceSet(existingSecondary, secondary);
                bool swappedSets = HaveSameFaceSet(existingPrimary, secondary) && HaveSameFaceSet(existingSecondary, primary);
                if (sameSets || swappedSets)
                    return existing;
            }
            else if (kind == MeasurementDistanceKind.EdgeToEdge)
            {
                bool sameEdges = HaveSamePolyline(existing.Distance.EdgePolylineA, record.Distance.EdgePolylineA)
                    && HaveSamePolyline(existing.Distance.EdgePolylineB, record.Distance.EdgePolylineB);
                bool swappedEdges = HaveSamePolyline(existing.Distance.EdgePolylineA, record.Distance.EdgePolylineB)
                    && HaveSamePolyline(existing.Distance.EdgePolylineB, record.Distance.EdgePolylineA);
                if (sameEdges || swappedEdges)
                    return existing;
            }

            // Reached for every distance kind, including center-to-center and edge-to-edge records
            // whose set or polyline check did not match. Example: an existing pair (12, 30)
            // matches a new pair (30, 12).
            int existingA = existing.Distance.FaceIdA;
            int existingB = existing.Distance.FaceIdB;
            bool same = existingA == faceA && existingB == faceB;
            bool swapped = existingA == faceB && existingB == faceA;
            if (same || swapped)
                return existing;
        }

        return null;
    }

    /// <summary>
    /// A diameter record matches within the same part scope on the same cylinder face set or,
    /// failing that, on the same seed face. The first match in list order wins.
    /// </summary>
    private MeasureRecord? FindEquivalentDiameterRecord(MeasureRecord record)
    {
        if (record.Diameter is null)
            return null;

        int[] cylinderFaceIds = record.Diameter.CylinderFaceIds ?? Array.Empty<int>();
        int seed = record.Diameter.SeedFaceId;

        for (int i = 0; i < Records.Count; i++)
        {
            MeasureRecord existing = Records[i];
            if (existing.Kind != MeasurementKind.Diameter || existing.Diameter is null)
                continue;
            if (!HaveSamePartIdSet(existing.ScopePartIds, record.ScopePartIds))
                continue;

            if (HaveSameFaceSet(existing.Diameter.CylinderFaceIds ?? Array.Empty<int>(), cylinderFaceIds))
                return existing;
            if (existing.Diameter.SeedFaceId == seed)
                return existing;
        }

        return null;
    }

    /// <summary>
    /// Edge lengths match by polyline geometry within the default tolerance, in either direction.
    /// </summary>
    private MeasureRecord? FindEquivalentEdgeLengthRecord(MeasureRecord record)
    {
        if (record.EdgeLength is null)
            return null;

        Vector3[] polyline = record.EdgeLength.EdgePolyline ?? Array.Empty<Vector3>();

        for (int i = 0; i < Records.Count; i++)
        {
            MeasureRecord existing = Records[i];
            if (existing.Kind != MeasurementKind.EdgeLength || existing.EdgeLength is null)
                continue;
            if (!HaveSamePartIdSet(existing.ScopePartIds, record.ScopePartIds))
                continue;

            Vector3[] existingPolyline = existing.EdgeLength.EdgePolyline ?? Array.Empty<Vector3>();
            if (HaveSamePolyline(existingPolyline, polyline))
                return existing;
        }

        return null;
    }

    /// <summary>
    /// Loop dimensions match on the seed face alone, within the same part scope.
    /// </summary>
    private MeasureRecord? FindEquivalentLoopDimensionRecord(MeasureRecord record)
    {
        if (record.LoopDimension is null)
            return null;

        int seed = record.LoopDimension.SeedFaceId;

        for (int i = 0; i < Records.Count; i++)
        {
            MeasureRecord existing = Records[i];
            if (existing.Kind != MeasurementKind.LoopDimension || existing.LoopDimension is null)
                continue;
            if (!HaveSamePartIdSet(existing.ScopePartIds, record.ScopePartIds))
                continue;
            if (existing.LoopDimension.SeedFaceId == seed)
                return existing;
        }

        return null;
    }

    /// <summary>
    /// Order-insensitive comparison of face IDs. Empty arrays never match, and duplicates in a make
    /// it fail: {3,5} against {5,3} is true, while {3,3} against {3,3} is false because the set
    /// holds one value against a length of two.
    /// </summary>
    private static bool HaveSameFaceSet(int[] a, int[] b)
    {
        a ??= Array.Empty<int>();
        b ??= Array.Empty<int>();
        if (a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            return false;

        var set = new HashSet<int>(a);
        if (set.Count != a.Length)
            return false;

        for (int i = 0; i < b.Length; i++)
        {
            if (!set.Remove(b[i]))
                return false;
        }
        return set.Count == 0;
    }

    /// <summary>
    /// Element-by-element comparison, so {2,5} and {5,2} differ and inputs must come through
    /// NormalizePartIds first. Two empty or null arrays count as the same, so unscoped records
    /// match each other.
    /// </summary>
    private static bool HaveSamePartIdSet(int[] a, int[] b)
    {
        a ??= Array.Empty<int>();
        b ??= Array.Empty<int>();
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Drops negative IDs, removes duplicates and sorts ascending: {5,-1,2,5} becomes {2,5}. Null
    /// or empty input gives the shared empty array.
    /// </summary>
    private static int[] NormalizePartIds(int[]? partIds)
    {
        if (partIds is null || partIds.Length == 0)
            return Array.Empty<int>();

        return partIds
            .Where(id => id >= 0)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
    }

    /// <summary>
    /// Two polylines match when each point lies within tolerance of its counterpart, either in the
    /// same order or with b reversed, so an edge picked from the other end still matches. Squared
    /// distances are compared, so the default 0.001 gives a limit of 0.000001. Empty or
    /// different-length polylines never match.
    /// </summary>
    internal static bool HaveSamePolyline(Vector3[]? a, Vector3[]? b, float tolerance = 0.001f)
    {
        a ??= Array.Empty<Vector3>();
        b ??= Array.Empty<Vector3>();
        if (a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            return false;

        float tolSq = tolerance * tolerance;
        bool direct = true;
        for (int i = 0; i < a.Length; i++)
        {
            if (Vector3.DistanceSquared(a[i], b[i]) > tolSq)
            {
                direct = false;
                break;
            }
        }
        if (direct)
            return true;

        for (int i = 0; i < a.Length; i++)
        {
            Vector3 ra = a[i];
            Vector3 rb = b[b.Length - 1 - i];
            if (Vector3.DistanceSquared(ra, rb) > tolSq)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Copies every measurement field from source onto target but leaves target's Id and IsDirty
    /// untouched, which is how AddOrUpdate keeps the existing Id. Object-valued members such as
    /// Distance are assigned by reference, so target and source share them afterward.
    /// </summary>
    private static void ApplyRecord(MeasureRecord target, MeasureRecord source)
    {
        target.Kind = source.Kind;
        target.SummaryText = source.SummaryText ?? "";
        target.TargetText = source.TargetText ?? "";
        target.CreatedAt = source.CreatedAt;
        target.Memo = source.Memo;
        target.ScreenshotPath = source.ScreenshotPath;
        target.ScopePartIds = NormalizePartIds(source.ScopePartIds);
        target.PrimaryFaceIds = source.PrimaryFaceIds ?? Array.Empty<int>();
        target.SecondaryFaceIds = source.SecondaryFaceIds ?? Array.Empty<int>();
        target.Distance = source.Distance;
        target.EdgeLength = source.EdgeLength;
        target.Diameter = source.Diameter;
        target.HoleAnalysis = source.HoleAnalysis;
        target.CornerR = source.CornerR;
        target.Chamfer = source.Chamfer;
        target.LoopDimension = source.LoopDimension;
    }
}
