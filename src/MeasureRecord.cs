using System;
using System.Numerics;

namespace StepGeomChecker;

/// <summary>
/// What a measurement record measured; the record's matching detail is the one filled.
/// </summary>
internal enum MeasurementKind
{
    Distance,
    EdgeLength,
    Diameter,
    HoleAnalysis,
    CornerR,
    Chamfer,
    LoopDimension
}

/// <summary>
/// How a distance was taken: face to face, between two circle centres, or between two edges.
/// </summary>
internal enum MeasurementDistanceKind
{
    Straight,
    CenterToCenter,
    EdgeToEdge
}

/// <summary>
/// One recorded measurement of a model; stored in the model's measurement session JSON.
/// </summary>
internal sealed class MeasureRecord
{
    public int Id { get; set; }
    public MeasurementKind Kind { get; set; }
    public string SummaryText { get; set; } = "";
    public string TargetText { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? Memo { get; set; }
    public string? ScreenshotPath { get; set; }
    public int[] ScopePartIds { get; set; } = Array.Empty<int>();
    public int[] PrimaryFaceIds { get; set; } = Array.Empty<int>();
    public int[] SecondaryFaceIds { get; set; } = Array.Empty<int>();
    public DistanceDetail? Distance { get; set; }
    public EdgeLengthDetail? EdgeLength { get; set; }
    public DiameterDetail? Diameter { get; set; }
    public HoleAnalysisDetail? HoleAnalysis { get; set; }
    public CornerRDetail? CornerR { get; set; }
    public ChamferDetail? Chamfer { get; set; }
    public LoopDimensionDetail? LoopDimension { get; set; }

    /// <summary>
    /// True while the record has changes that the session file does not hold yet.
    /// </summary>
    public bool IsDirty { get; set; }
}

internal sealed class DistanceDetail
{
    public MeasurementDistanceKind DistanceKind { get; set; }
    public int FaceIdA { get; set; }
    public int FaceIdB { get; set; }
    public float DistanceMm { get; set; }
    public Vector3 PointA { get; set; }
    public Vector3 PointB { get; set; }
    public bool HasNormalDistance { get; set; }
    public float NormalDistanceMm { get; set; }
    public Vector3 NormalPointA { get; set; }
    public Vector3 NormalPointB { get; set; }
    public Vector3[]? EdgePolylineA { get; set; }
    public Vector3[]? EdgePolylineB { get; set; }
}

internal sealed class EdgeLengthDetail
{
    public float LengthMm { get; set; }
    public Vector3[]? EdgePolyline { get; set; }
}

internal sealed class DiameterDetail
{
    public int SeedFaceId { get; set; }
    public int[] CylinderFaceIds { get; set; } = Array.Empty<int>();
    public float RadiusMm { get; set; }
    public float DiameterMm { get; set; }
    public Vector3 AxisPoint { get; set; }
    public Vector3 AxisDir { get; set; }
    public bool HasOverlayAnchorPoint { get; set; }
    public Vector3 OverlayAnchorPoint { get; set; }
}

internal sealed class CornerRDetail
{
    public int SeedFaceId { get; set; }
    public int[] FaceIds { get; set; } = Array.Empty<int>();
    public float RadiusMm { get; set; }
    public Vector3 AxisPoint { get; set; }
    public Vector3 AxisDir { get; set; }
    public bool HasOverlayAnchorPoint { get; set; }
    public Vector3 OverlayAnchorPoint { get; set; }
}

internal sealed class LoopDimensionDetail
{
    public int SeedFaceId { get; set; }
    public Vector3[]? OuterLoopPolyline { get; set; }
    public float PerimeterMm { get; set; }
    public float AreaMm2 { get; set; }
}

/// <summary>
/// Kept with a record of kind HoleAnalysis; the program fills none of its members yet.
/// </summary>
internal sealed class HoleAnalysisDetail
{
}

/// <summary>
/// Kept with a record of kind Chamfer; the program fills none of its members yet.
/// </summary>
internal sealed class ChamferDetail
{
}
