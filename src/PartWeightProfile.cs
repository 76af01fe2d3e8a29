/*
 * Holds the weight settings for one model. Each entry targets either a part by PartId or a group
 * by GroupKey and records an automatic material weight or a manual weight. The profile keeps its
 * entries sorted by CompareEntries after every insert, replace and restore. Lookups and removals
 * scan the list, matching the target kind plus the part id or the group key (ignoring case).
 * Removal keeps the existing order, so it needs no re-sort.
 */
namespace StepGeomChecker;

internal sealed class PartWeightEntry
{
    /// <summary>
    /// TargetKind decides which key identifies the entry: PartId for parts and GroupKey for groups.
    /// </summary>
    public PartWeightTargetKind TargetKind { get; set; } = PartWeightTargetKind.Part;
    public int PartId { get; set; }
    public string PartName { get; set; } = string.Empty;
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public PartWeightMode Mode { get; set; } = PartWeightMode.AutoMaterial;
    public string MaterialName { get; set; } = string.Empty;
    public double SpecificGravity { get; set; }
    public double ManualWeightKg { get; set; }
    public DateTime UpdatedAt { get; set; }
}

internal sealed class PartWeightProfile
{
    private readonly List<PartWeightEntry> _entries = new();

    public PartWeightProfile(string modelIdentity, string modelPath, string modelName)
    {
        ModelIdentity = modelIdentity ?? string.Empty;
        ModelPath = modelPath ?? string.Empty;
        ModelName = modelName ?? string.Empty;
    }

    public string ModelIdentity { get; }
    public string ModelPath { get; }
    public string ModelName { get; }
    public IReadOnlyList<PartWeightEntry> Entries => _entries;

    /// <summary>
    /// Returns the first part entry with this id, or null if there is none.
    /// </summary>
    public PartWeightEntry? FindEntry(int partId)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].TargetKind == PartWeightTargetKind.Part &&
                _entries[i].PartId == partId)
            {
                return _entries[i];
            }
        }
        return null;
    }

    /// <summary>
    /// A blank key always returns null; otherwise it returns the first group entry whose key
    /// matches, ignoring case.
    /// </summary>
    public PartWeightEntry? FindGroupEntry(string groupKey)
    {
        if (string.IsNullOrWhiteSpace(groupKey))
            return null;

        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].TargetKind == PartWeightTargetKind.Group &&
                string.Equals(_entries[i].GroupKey, groupKey, StringComparison.OrdinalIgnoreCase))
            {
                return _entries[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Replaces the first entry with the same target, or appends the entry if none matches, then
    /// re-sorts in both cases. A null entry is ignored.
    /// </summary>
    public void UpsertEntry(PartWeightEntry entry)
    {
        if (entry == null)
            return;

        // Keeps a timestamp the caller already set; only an unset (default) value gets the current
        // local time.
        entry.UpdatedAt = entry.UpdatedAt == default ? DateTime.Now : entry.UpdatedAt;

        for (int i = 0; i < _entries.Count; i++)
        {
            bool sameTarget =
                entry.TargetKind == PartWeightTargetKind.Group
                    ? _entries[i].TargetKind == PartWeightTargetKind.Group &&
                      string.Equals(_entries[i].GroupKey, entry.GroupKey, StringComparison.OrdinalIgnoreCase)
                    : _entries[i].TargetKind == PartWeightTargetKind.Part &&
                      _entries[i].PartId == entry.PartId;

            if (!sameTarget)
                continue;

            _entries[i] = entry;
            _entries.Sort(CompareEntries);
            return;
        }

        _entries.Add(entry);
        _entries.Sort(CompareEntries);
    }

    public bool RemoveEntry(int partId)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].TargetKind == PartWeightTargetKind.Part &&
                _entries[i].PartId == partId)
            {
                _entries.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    public bool RemoveGroupEntry(string groupKey)
    {
        if (string.IsNullOrWhiteSpace(groupKey))
            return false;

        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].TargetKind == PartWeightTargetKind.Group &&
                string.Equals(_entries[i].GroupKey, groupKey, StringComparison.OrdinalIgnoreCase))
            {
                _entries.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces all entries at once. It skips null entries, non-group entries with a negative
    /// PartId, and group entries with a blank key.
    /// </summary>
    public void RestoreEntries(IEnumerable<PartWeightEntry>? entries)
    {
        _entries.Clear();
        if (entries == null)
            return;

        foreach (PartWeightEntry? entry in entries)
        {
            if (entry == null)
                continue;
            if (entry.TargetKind != PartWeightTargetKind.Group && entry.PartId < 0)
                continue;
            if (entry.TargetKind == PartWeightTargetKind.Group && string.IsNullOrWhiteSpace(entry.GroupKey))
                continue;
            _entries.Add(entry);
        }
        _entries.Sort(CompareEntries);
    }

    /// <summary>
    /// Sorts by TargetKind value first. Groups are then ordered by GroupName ignoring case, and
    /// other entries by PartId. A null entry sorts before any non-null one.
    /// </summary>
    private static int CompareEntries(PartWeightEntry? a, PartWeightEntry? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a == null)
            return -1;
        if (b == null)
            return 1;

        int compareKind = a.TargetKind.CompareTo(b.TargetKind);
        if (compareKind != 0)
            return compareKind;

        if (a.TargetKind == PartWeightTargetKind.Group)
            return StringComparer.OrdinalIgnoreCase.Compare(a.GroupName, b.GroupName);

        return a.PartId.CompareTo(b.PartId);
    }
}
