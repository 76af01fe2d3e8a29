namespace StepGeomChecker;

/// <summary>
/// What a weight entry is set on: one part, or a sub-assembly (group) of parts.
/// </summary>
internal enum PartWeightTargetKind
{
    Part,
    Group
}

/// <summary>
/// How a weight is found: typed in by the user, or a catalogue material's density times the
/// part's volume.
/// </summary>
internal enum PartWeightMode
{
    Manual,
    AutoMaterial
}
