using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace StepGeomChecker;

/// <summary>
/// The lines and point markers that show a measurement in the view, in world coordinates.
/// </summary>
internal sealed class MeasurementOverlayData
{
    public List<Line3D> Lines { get; } = new();
    public List<PointMarker3D> Points { get; } = new();
}

internal sealed class Line3D
{
    public Vector3 Start { get; set; }
    public Vector3 End { get; set; }
    public Color Color { get; set; }
    public float Thickness { get; set; } = 2f;
    public string? LabelText { get; set; }
}

internal sealed class PointMarker3D
{
    public Vector3 Position { get; set; }
    public Color FillColor { get; set; }
    public Color StrokeColor { get; set; }
    public float RadiusPixels { get; set; } = 5f;
    public float StrokeWidth { get; set; } = 1.5f;
}
