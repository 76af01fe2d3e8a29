/*
 * Exports a measurement session as an HTML report file. Records are sorted newest first and turned
 * into display rows with localized type and value text. Each row gets overlay geometry (line
 * segments, point markers, a preferred camera target and view direction) built from the record's
 * measurement detail and, when present, the shared mesh. The mesh goes into the payload with its
 * bounding box if it has vertices, indices and per-triangle face ids. The payload is serialized to
 * camelCase JSON and passed with the session to MeasurementReportHtmlWebGl.Build, whose text is
 * written to disk. BuildViewOverlay runs the same overlay step for one record and returns line and
 * marker objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace StepGeomChecker;

/// <summary>
/// The class holds no mutable state. Every method is static and works only on its arguments, so
/// separate exports share nothing but the constant colors below.
/// </summary>
internal static class MeasurementReportExporter
{
    /// <summary>
    /// Overlay colors are kept as "#rrggbb" strings because they go into the JSON payload as text.
    /// BuildViewOverlay parses them back with ColorTranslator.FromHtml, so any new value must stay
    /// in a form that method accepts.
    /// </summary>
    private const string StraightColor = "#2f7af6";
    private const string NormalColor = "#ff8a2a";
    private const string CenterColor = "#6b5cff";
    private const string EdgeGuideColor = "#d45b5b";
    private const string DiameterColor = "#8f5bff";
    private const string CornerRColor = "#22a56f";
    private const string PerimeterColor = "#16b5d1";

    /// <summary>
    /// An explicit records list takes the place of session.Records. meshParts is optional and only
    /// adds the viewer mesh and mesh-based camera hints. The two weight strings are not read here;
    /// they are handed to the HTML builder as given.
    /// </summary>
    public static void ExportHtml(
        string outputPath,
        MeasurementSession session,
        ISharedMesh? meshParts = null,
        bool useJapanese = false,
        IReadOnlyList<MeasureRecord>? records = null,
        string? configuredWeightText = null,
        string? scopeWeightText = null)
    {
        // Both arguments are validated before any directory is created or file written, so a bad
        // call leaves the file system untouched.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path is required.", nameof(outputPath));
        }

        if (session is null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        // For a bare file name such as "report.html", GetDirectoryName returns an empty string and
        // no directory is created, so the file lands in the current working directory.
        // CreateDirectory also builds missing parent folders and does nothing if the folder
        // already exists.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The null-coalescing only falls back to session.Records when records is null. An explicit
        // empty list gives a report with no rows, not the session's records.
        var exportRecords = BuildOrderedRecords(records ?? session.Records);
        var payload = BuildPayload(session, meshParts, exportRecords, useJapanese);
        // Property names are camel-cased, so ReportRecordPayload.OverlaySegments is written as
        // "overlaySegments". The ordinal replace turns any "</" in the JSON text into "<\/". That
        // sequence would otherwise end an enclosing HTML script element. JSON readers decode "\/"
        // as "/", so the string values are unchanged.
        var payloadJson = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = false
        }).Replace("</", "<\\/", StringComparison.Ordinal);

        // The count passed is the number of payload rows, not input records. A record with a loop
        // dimension produces two rows, so three records can show a count of four.
        var html = MeasurementReportHtmlWebGl.Build(
            session,
            payload.Records.Count,
            payloadJson,
            useJapanese,
            meshParts is not null,
            configuredWeightText,
            scopeWeightText);

        // UTF8Encoding(false) writes UTF-8 without a byte order mark. WriteAllText replaces any
        // existing file at outputPath.
        File.WriteAllText(outputPath, html, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Copies into a new list so the caller's list keeps its order. Rows are sorted newest
    /// CreatedAt first, and ties go to the higher Id. Example: three records created at 10:00 (Id
    /// 4), 10:00 (Id 7) and 09:00 (Id 9) come out as 7, 4, 9. Because no two distinct rows compare
    /// equal unless both fields match, the unstable List.Sort gives a repeatable order.
    /// </summary>
    private static List<MeasureRecord> BuildOrderedRecords(IReadOnlyList<MeasureRecord> records)
    {
        var ordered = new List<MeasureRecord>(records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            ordered.Add(records[i]);
        }

        ordered.Sort((a, b) =>
        {
            var createdCompare = b.CreatedAt.CompareTo(a.CreatedAt);
            return createdCompare != 0 ? createdCompare : b.Id.CompareTo(a.Id);
        });

        return ordered;
    }

    /// <summary>
    /// Builds the whole serializable tree. Session metadata comes first, then the optional mesh,
    /// then one or two rows per record in the order given. The caller must pass the records already
    /// sorted, because row numbers follow that order.
    /// </summary>
    private static ReportPayload BuildPayload(
        MeasurementSession session,
        ISharedMesh? meshParts,
        IReadOnlyList<MeasureRecord> records,
        bool useJapanese)
    {
        // Null model name or path become empty strings so the JSON always carries strings.
        // StartedAt and ExportedAt use the same "yyyy-MM-dd HH:mm:ss" pattern. ExportedAt reads
        // the local clock at this moment, not a time from the session.
        var payload = new ReportPayload
        {
            Meta = new ReportMeta
            {
                ModelName = session.ModelName ?? string.Empty,
                ModelPath = session.ModelPath ?? string.Empty,
                StartedAt = session.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                UseJapanese = useJapanese
            },
            Mesh = BuildMeshPayload(meshParts),
            Records = new List<ReportRecordPayload>(records.Count)
        };

        // The row counter starts at 1 and is passed by reference, so numbering stays continuous
        // when a record adds an extra row. Example: a loop record followed by a distance record
        // gets rows 1 and 2 (perimeter and area), then 3.
        var nextReportRowId = 1;
        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            BuildRecordPayloads(payload.Records, record, meshParts, useJapanese, ref nextReportRowId);
        }

        return payload;
    }

    /// <summary>
    /// Returns null, so the payload has no mesh, unless there is at least one vertex, one triangle
    /// and one face id. Downstream code can then treat a missing mesh as a single case. The arrays
    /// themselves go into the payload as received. Only the bounding box is computed here.
    /// </summary>
    private static ViewerMeshPayload? BuildMeshPayload(ISharedMesh? meshParts)
    {
        if (meshParts is null ||
            meshParts.Verts is null || meshParts.Verts.Length < 3 ||
            meshParts.Indices is null || meshParts.Indices.Length < 3 ||
            meshParts.TriFaceIds is null || meshParts.TriFaceIds.Length == 0)
        {
            return null;
        }

        // The min and max corners both start at the first vertex. The loop then starts at the
        // second vertex, and i + 2 < Length ignores a trailing partial vertex. Example: with 10
        // floats, vertices at offsets 0, 3 and 6 count and the lone float at 9 is skipped.
        var boundsMin = new[]
        {
            meshParts.Verts[0],
            meshParts.Verts[1],
            meshParts.Verts[2]
        };
        var boundsMax = new[]
        {
            meshParts.Verts[0],
            meshParts.Verts[1],
            meshParts.Verts[2]
        };

        for (var i = 3; i + 2 < meshParts.Verts.Length; i += 3)
        {
            var x = meshParts.Verts[i];
            var y = meshParts.Verts[i + 1];
            var z = meshParts.Verts[i + 2];
            if (x < boundsMin[0]) boundsMin[0] = x;
            if (y < boundsMin[1]) boundsMin[1] = y;
            if (z < boundsMin[2]) boundsMin[2] = z;
            if (x > boundsMax[0]) boundsMax[0] = x;
            if (y > boundsMax[1]) boundsMax[1] = y;
            if (z > boundsMax[2]) boundsMax[2] = z;
        }

        return new ViewerMeshPayload
        {
            Vertices = meshParts.Verts,
            Indices = meshParts.Indices,
            TriFaceIds = meshParts.TriFaceIds,
            BoundsMin = boundsMin,
            BoundsMax = boundsMax
        };
    }

    /// <summary>
    /// Always adds the main row with the kind and primary value text. Loop dimensions add a second
    /// row for area that shares the same record, face ids and overlay, so selecting either row
    /// shows the same geometry.
    /// </summary>
    private static void BuildRecordPayloads(
        List<ReportRecordPayload> destination,
        MeasureRecord record,
        ISharedMesh? meshParts,
        bool useJapanese,
        ref int nextReportRowId)
    {
        destination.Add(BuildRecordPayload(
            nextReportRowId++,
            record,
            meshParts,
            useJapanese,
            GetKindText(record, useJapanese),
            GetPrimaryValueText(record, useJapanese)));

        // The area row reads "N/A" (or its Japanese text) when AreaMm2 is zero or negative.
        // Otherwise it uses up to three decimals in the current culture, so 12.34567 becomes
        // "12.346 mm^2".
        if (record.LoopDimension is not null)
        {
            destination.Add(BuildRecordPayload(
                nextReportRowId++,
                record,
                meshParts,
                useJapanese,
                useJapanese ? "面積" : "Area",
                record.LoopDimension.AreaMm2 > 0f
                    ? $"{record.LoopDimension.AreaMm2:0.###} mm^2"
                    : (useJapanese ? "未取得" : "N/A")));
        }
    }

    /// <summary>
    /// Null text fields and null face-id arrays become empty strings and empty arrays. Every row
    /// therefore serializes with the same shape. Kind is the enum name, while TypeText and
    /// ValueText are the localized display strings passed in.
    /// </summary>
    private static ReportRecordPayload BuildRecordPayload(
        int reportRowId,
        MeasureRecord record,
        ISharedMesh? meshParts,
        bool useJapanese,
        string displayTypeText,
        string displayValueText)
    {
        var payload = new ReportRecordPayload
        {
            Id = reportRowId,
            Kind = record.Kind.ToString(),
            TypeText = displayTypeText,
            ValueText = displayValueText,
            TargetText = record.TargetText ?? string.Empty,
            SummaryText = record.SummaryText ?? string.Empty,
            Memo = record.Memo ?? string.Empty,
            CreatedAt = record.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            PrimaryFaceIds = record.PrimaryFaceIds ?? Array.Empty<int>(),
            SecondaryFaceIds = record.SecondaryFaceIds ?? Array.Empty<int>(),
            OverlaySegments = new List<ReportOverlaySegmentPayload>(),
            OverlayMarkers = new List<ReportOverlayMarkerPayload>()
        };

        // The overlay is filled after construction. That is why PreferredViewDir and
        // PreferredTarget are settable while the other fields are init-only.
        PopulateOverlayPayload(payload, record, meshParts, useJapanese);
        return payload;
    }

    /// <summary>
    /// The record's detail objects are checked in a fixed order: Distance, EdgeLength, Diameter,
    /// CornerR, LoopDimension. Only the first non-null one is drawn and each branch returns. A
    /// record whose kind has no matching detail gets empty overlay lists and no camera hints.
    /// </summary>
    private static void PopulateOverlayPayload(
        ReportRecordPayload payload,
        MeasureRecord record,
        ISharedMesh? meshParts,
        bool useJapanese)
    {
        if (record.Distance is not null)
        {
            PopulateDistanceOverlay(payload, record, record.Distance, meshParts, useJapanese);
            return;
        }

        if (record.EdgeLength is not null)
        {
            PopulateEdgeLengthOverlay(payload, record, record.EdgeLength, meshParts, useJapanese);
            return;
        }

        // Diameter anchors on the cylinder faces when it has them, else on the primary faces. The
        // detail's own anchor point is used only when HasOverlayAnchorPoint is set; otherwise null
        // makes the anchor come from the mesh or the axis.
        if (record.Diameter is not null)
        {
            PopulateCircularOverlay(
                payload,
                record.PrimaryFaceIds,
                record.Diameter.CylinderFaceIds,
                record.Diameter.AxisPoint,
                record.Diameter.AxisDir,
                record.Diameter.RadiusMm,
                BuildDiameterOverlayLabel(record.Diameter.DiameterMm, useJapanese),
                DiameterColor,
                meshParts,
                true,
                record.Diameter.HasOverlayAnchorPoint ? record.Diameter.OverlayAnchorPoint : null);
            return;
        }

        // Corner R takes the same circular path, but its label shows the radius, not a diameter,
        // and it uses its own color.
        if (record.CornerR is not null)
        {
            PopulateCircularOverlay(
                payload,
                record.PrimaryFaceIds,
                record.CornerR.FaceIds,
                record.CornerR.AxisPoint,
                record.CornerR.AxisDir,
                record.CornerR.RadiusMm,
                BuildCornerROverlayLabel(record.CornerR.RadiusMm, useJapanese),
                CornerRColor,
                meshParts,
                true,
                record.CornerR.HasOverlayAnchorPoint ? record.CornerR.OverlayAnchorPoint : null);
            return;
        }

        // Loop dimension comes last in the order, so a record that also carries any of the earlier
        // details is drawn as that detail instead.
        if (record.LoopDimension is not null)
        {
            PopulateLoopOverlay(payload, record, record.LoopDimension, meshParts, useJapanese);
        }
    }

    /// <summary>
    /// The overlay the report draws for a record, as the view draws it: each polyline split into
    /// segments, the label kept on the first segment of its line, markers in pixels.
    /// </summary>
    internal static MeasurementOverlayData BuildViewOverlay(MeasureRecord record, ISharedMesh? meshParts, bool useJapanese)
    {
        // A blank payload is used only as a container. The populate step fills just its overlay
        // lists and camera hints, and only the lists are read below, so the view draws exactly the
        // geometry the report stores.
        var payload = new ReportRecordPayload();
        PopulateOverlayPayload(payload, record, meshParts, useJapanese);
        var overlay = new MeasurementOverlayData();
        foreach (var segment in payload.OverlaySegments)
        {
            // Each flat xyz triple becomes the end of one line whose start is the previous triple.
            // Example: a segment of 4 points (12 floats) gives i = 3, 6, 9 and so three lines,
            // p0-p1, p1-p2 and p2-p3. A two-point segment gives one line.
            for (var i = 3; i + 2 < segment.Points.Length; i += 3)
            {
                overlay.Lines.Add(new Line3D
                {
                    Start = new Vector3(segment.Points[i - 3], segment.Points[i - 2], segment.Points[i - 1]),
                    End = new Vector3(segment.Points[i], segment.Points[i + 1], segment.Points[i + 2]),
                    Color = ColorTranslator.FromHtml(segment.Color),
                    Thickness = segment.Thickness,
                    LabelText = i == 3 && segment.LabelText.Length > 0 ? segment.LabelText : null
                });
            }
        }

        // Marker position arrays come from CreateMarker and always hold three floats. Radius is
        // passed through unchanged as the pixel radius.
        foreach (var marker in payload.OverlayMarkers)
        {
            overlay.Points.Add(new PointMarker3D
            {
                Position = new Vector3(marker.Position[0], marker.Position[1], marker.Position[2]),
                FillColor = ColorTranslator.FromHtml(marker.FillColor),
                StrokeColor = ColorTranslator.FromHtml(marker.StrokeColor),
                RadiusPixels = marker.Radius
            });
        }

        return overlay;
    }

    /// <summary>
    /// Four cases are drawn: center-to-center, edge-to-edge, straight with a normal distance, and a
    /// plain straight distance. Each adds its labeled segment and two endpoint markers. Each also
    /// aims the camera at the midpoint and looks along a view direction based on the faces of both
    /// selections.
    /// </summary>
    private static void PopulateDistanceOverlay(
        ReportRecordPayload payload,
        MeasureRecord record,
        DistanceDetail detail,
        ISharedMesh? meshParts,
        bool useJapanese)
    {
        // Primary and secondary faces are merged without duplicates so the averaged face normal
        // covers both sides of the measurement.
        var allFaceIds = CombineFaceIds(record.PrimaryFaceIds, record.SecondaryFaceIds);
        // Center distances draw only the straight line between the two centers, in the center
        // color, with a slightly thicker 2.6 stroke.
        if (detail.DistanceKind == MeasurementDistanceKind.CenterToCenter)
        {
            payload.OverlaySegments.Add(CreateSegment(
                detail.PointA,
                detail.PointB,
                CenterColor,
                2.6f,
                BuildCenterDistanceOverlayLabel(detail.DistanceMm, useJapanese)));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointA, CenterColor, 4.5f));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointB, CenterColor, 4.5f));
            payload.PreferredViewDir = ToFloatArray(EstimateDistanceViewDirection(meshParts, allFaceIds, detail.PointA, detail.PointB));
            payload.PreferredTarget = ToFloatArray((detail.PointA + detail.PointB) * 0.5f);
            return;
        }

        // The two edge polylines are added before the connecting segment, so the labeled distance
        // line comes later in the list than its guides. Either polyline is skipped if it has fewer
        // than two points.
        if (detail.DistanceKind == MeasurementDistanceKind.EdgeToEdge)
        {
            AddPolylineSegment(payload.OverlaySegments, detail.EdgePolylineA, EdgeGuideColor, 2.1f);
            AddPolylineSegment(payload.OverlaySegments, detail.EdgePolylineB, EdgeGuideColor, 2.1f);
            payload.OverlaySegments.Add(CreateSegment(
                detail.PointA,
                detail.PointB,
                StraightColor,
                2.5f,
                BuildEdgeDistanceOverlayLabel(detail.DistanceMm, useJapanese)));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointA, StraightColor, 4.5f));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointB, StraightColor, 4.5f));
            payload.PreferredViewDir = ToFloatArray(EstimateDistanceViewDirection(meshParts, allFaceIds, detail.PointA, detail.PointB));
            payload.PreferredTarget = ToFloatArray((detail.PointA + detail.PointB) * 0.5f);
            return;
        }

        // This draws two segments. The straight one uses PointA and PointB with DistanceMm, and
        // the normal one uses NormalPointA and NormalPointB with NormalDistanceMm.
        if (detail.HasNormalDistance)
        {
            // The straight pair and the normal pair each get their own color, label and two
            // markers, so four markers go into this record.
            payload.OverlaySegments.Add(CreateSegment(
                detail.PointA,
                detail.PointB,
                StraightColor,
                2.55f,
                BuildStraightDistanceOverlayLabel(detail.DistanceMm, useJapanese)));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointA, StraightColor, 4.5f));
            payload.OverlayMarkers.Add(CreateMarker(detail.PointB, StraightColor, 4.5f));

            payload.OverlaySegments.Add(CreateSegment(
                detail.NormalPointA,
                detail.NormalPointB,
                NormalColor,
                2.55f,
                BuildNormalDistanceOverlayLabel(detail.NormalDistanceMm, useJapanese)));
            payload.OverlayMarkers.Add(CreateMarker(detail.NormalPointA, NormalColor, 4.5f));
            payload.OverlayMarkers.Add(CreateMarker(detail.NormalPointB, NormalColor, 4.5f));

            payload.PreferredViewDir = ToFloatArray(EstimateDistanceViewDirection(meshParts, allFaceIds, detail.PointA, detail.PointB));
            // The camera target is the mean of all four endpoints so both segments stay framed.
            // The view direction is still derived from the straight pair only.
            payload.PreferredTarget = ToFloatArray((detail.PointA + detail.PointB + detail.NormalPointA + detail.NormalPointB) * 0.25f);
            return;
        }

        // Reached for any distance kind other than center or edge when HasNormalDistance is false.
        // Only the straight segment and its two markers are drawn.
        payload.OverlaySegments.Add(CreateSegment(
            detail.PointA,
            detail.PointB,
            StraightColor,
            2.55f,
            BuildStraightDistanceOverlayLabel(detail.DistanceMm, useJapanese)));
        payload.OverlayMarkers.Add(CreateMarker(detail.PointA, StraightColor, 4.5f));
        payload.OverlayMarkers.Add(CreateMarker(detail.PointB, StraightColor, 4.5f));
        payload.PreferredViewDir = ToFloatArray(EstimateDistanceViewDirection(meshParts, allFaceIds, detail.PointA, detail.PointB));
        payload.PreferredTarget = ToFloatArray((detail.PointA + detail.PointB) * 0.5f);
    }

    /// <summary>
    /// Draws the full edge polyline, then a labeled chord from its first to its last point. With
    /// fewer than two points nothing is added and no camera hints are set.
    /// </summary>
    private static void PopulateEdgeLengthOverlay(
        ReportRecordPayload payload,
        MeasureRecord record,
        EdgeLengthDetail detail,
        ISharedMesh? meshParts,
        bool useJapanese)
    {
        AddPolylineSegment(payload.OverlaySegments, detail.EdgePolyline, EdgeGuideColor, 2.2f);
        // The chord carries the label at its end point. The camera target is the chord midpoint,
        // and only the primary faces are used for the view direction.
        if (detail.EdgePolyline is { Length: >= 2 })
        {
            var start = detail.EdgePolyline[0];
            var end = detail.EdgePolyline[^1];
            payload.OverlaySegments.Add(CreateSegment(
                start,
                end,
                EdgeGuideColor,
                2.25f,
                BuildEdgeLengthOverlayLabel(detail.LengthMm, useJapanese),
                labelAtEnd: true));
            payload.PreferredTarget = ToFloatArray((start + end) * 0.5f);
            payload.PreferredViewDir = ToFloatArray(EstimateDistanceViewDirection(meshParts, record.PrimaryFaceIds, start, end));
        }
    }

    /// <summary>
    /// Anchor point and radial direction are resolved, then a labeled leader line is drawn from the
    /// anchor outward. The camera target is the anchor, and the view looks mainly down the axis.
    /// </summary>
    private static void PopulateCircularOverlay(
        ReportRecordPayload payload,
        int[]? primaryFaceIds,
        int[]? faceIds,
        Vector3 axisPoint,
        Vector3 axisDir,
        float radiusMm,
        string labelText,
        string color,
        ISharedMesh? meshParts,
        bool preferAxisView,
        Vector3? preferredAnchorPoint = null)
    {
        // The record's own circular face ids win, then the primary face ids, else an empty array.
        // The empty array makes the mesh estimate fail and fall back.
        var effectiveFaceIds =
            faceIds is { Length: > 0 } ? faceIds :
            primaryFaceIds is { Length: > 0 } ? primaryFaceIds : Array.Empty<int>();
        // Anchor resolution tries three sources in turn. First the stored anchor point, if it lies
        // off the axis. Then a vertex picked from the mesh faces. Finally the axis point itself
        // with an X radial direction. Each Try method sets both out values even when it fails.
        if (!TryResolveCircularMeasurementAnchorFromPreferredPoint(
                preferredAnchorPoint,
                axisPoint,
                axisDir,
                out var anchorPoint,
                out var radialDir) &&
            !TryEstimateCircularMeasurementAnchor(
                meshParts,
                effectiveFaceIds,
                axisPoint,
                axisDir,
                radiusMm,
                out anchorPoint,
                out radialDir))
        {
            // In the fallback the leader starts on the axis. It points along +X no matter how the
            // axis is oriented.
            anchorPoint = axisPoint;
            radialDir = Vector3.UnitX;
        }

        // The leader is 90% of the radius but at least 10 mm, and it tilts 18% of its length along
        // the axis. Example: radius 20 gives length 18, so the end is 18 out radially and 3.24
        // along the axis. Radius 5 gives 4.5, which is raised to 10.
        var axisNormal = NormalizeOrFallback(axisDir, Vector3.UnitZ);
        var leaderLength = MathF.Max(radiusMm * 0.9f, 10f);
        var leaderEnd = anchorPoint + radialDir * leaderLength + axisNormal * (leaderLength * 0.18f);

        payload.OverlaySegments.Add(CreateSegment(
            anchorPoint,
            leaderEnd,
            color,
            2.2f,
            labelText,
            labelAtEnd: true));
        payload.OverlayMarkers.Add(CreateMarker(anchorPoint, color, 4.4f));
        payload.PreferredTarget = ToFloatArray(anchorPoint);

        // With the axis view the direction is the axis plus 0.34 of the radial direction. Example:
        // axis (0,0,1) and radial (1,0,0) give (0.34,0,1), normalized to about (0.322,0,0.947).
        var preferredViewDir = preferAxisView
            ? NormalizeOrFallback(axisNormal + radialDir * 0.34f, axisNormal)
            : NormalizeOrFallback(radialDir + axisNormal * 0.28f, radialDir);
        payload.PreferredViewDir = ToFloatArray(preferredViewDir);
    }

    /// <summary>
    /// Succeeds only when a stored point exists and lies off the axis line. The point becomes the
    /// anchor and the direction from the axis to it becomes the radial direction. On failure the
    /// out values are the axis point and +X.
    /// </summary>
    private static bool TryResolveCircularMeasurementAnchorFromPreferredPoint(
        Vector3? preferredAnchorPoint,
        Vector3 axisPoint,
        Vector3 axisDir,
        out Vector3 anchorPoint,
        out Vector3 radialDir)
    {
        anchorPoint = axisPoint;
        radialDir = Vector3.UnitX;
        if (preferredAnchorPoint is null)
        {
            return false;
        }

        var axisNormal = NormalizeOrFallback(axisDir, Vector3.UnitZ);
        var preferred = preferredAnchorPoint.Value;
        // The point is projected onto the axis line. Example: axis through the origin along Z and
        // point (3,4,7) give the projection (0,0,7), the planar offset (3,4,0) and radial
        // (0.6,0.8,0).
        var projected = axisPoint + Vector3.Dot(preferred - axisPoint, axisNormal) * axisNormal;
        var planar = preferred - projected;
        // A point within about 1e-4 of the axis (squared 1e-8) has no usable radial direction, so
        // the mesh estimate is tried instead.
        if (planar.LengthSquared() <= 1e-8f)
        {
            return false;
        }

        anchorPoint = preferred;
        radialDir = Vector3.Normalize(planar);
        return true;
    }

    /// <summary>
    /// Draws the outer loop and then, if a leader can be placed, a labeled leader with one marker
    /// at its start. The camera target is the leader start. The view direction is the averaged
    /// primary face normal. Either hint stays unset when its step fails.
    /// </summary>
    private static void PopulateLoopOverlay(
        ReportRecordPayload payload,
        MeasureRecord record,
        LoopDimensionDetail detail,
        ISharedMesh? meshParts,
        bool useJapanese)
    {
        AddPolylineSegment(payload.OverlaySegments, detail.OuterLoopPolyline, PerimeterColor, 2.3f);
        // The leader label combines perimeter and, if positive, area. So the loop row and its area
        // row show the same text on screen.
        if (TryEstimateLoopMeasurementLeader(detail.OuterLoopPolyline, detail.PerimeterMm, out var leaderStart, out var leaderEnd))
        {
            payload.OverlaySegments.Add(CreateSegment(
                leaderStart,
                leaderEnd,
                PerimeterColor,
                2.05f,
                BuildLoopDimensionOverlayLabel(detail.PerimeterMm, detail.AreaMm2, useJapanese),
                labelAtEnd: true));
            payload.OverlayMarkers.Add(CreateMarker(leaderStart, PerimeterColor, 4f));
            payload.PreferredTarget = ToFloatArray(leaderStart);
        }

        if (TryGetAverageFaceNormal(meshParts, record.PrimaryFaceIds, out var normal))
        {
            payload.PreferredViewDir = ToFloatArray(normal);
        }
    }

    /// <summary>
    /// Polylines with fewer than two points are dropped, since nothing can be drawn from them.
    /// Guide polylines never carry a label.
    /// </summary>
    private static void AddPolylineSegment(List<ReportOverlaySegmentPayload> segments, Vector3[]? polyline, string color, float thickness)
    {
        if (polyline is not { Length: >= 2 })
        {
            return;
        }

        segments.Add(new ReportOverlaySegmentPayload
        {
            Points = ToFloatArray(polyline),
            Color = color,
            Thickness = thickness,
            LabelText = string.Empty,
            LabelAtEnd = false
        });
    }

    /// <summary>
    /// Always stores exactly two points (six floats). A null label becomes an empty string, and
    /// labelAtEnd marks that the label belongs at the end point rather than elsewhere on the line.
    /// </summary>
    private static ReportOverlaySegmentPayload CreateSegment(
        Vector3 start,
        Vector3 end,
        string color,
        float thickness,
        string labelText,
        bool labelAtEnd = false)
    {
        return new ReportOverlaySegmentPayload
        {
            Points = new[]
            {
                start.X, start.Y, start.Z,
                end.X, end.Y, end.Z
            },
            Color = color,
            Thickness = thickness,
            LabelText = labelText ?? string.Empty,
            LabelAtEnd = labelAtEnd
        };
    }

    /// <summary>
    /// Markers are white-filled with the category color as outline.
    /// </summary>
    private static ReportOverlayMarkerPayload CreateMarker(Vector3 position, string color, float radius = 4.5f)
    {
        return new ReportOverlayMarkerPayload
        {
            Position = new[] { position.X, position.Y, position.Z },
            Radius = radius,
            StrokeColor = color,
            FillColor = "#ffffff"
        };
    }

    private static float[] ToFloatArray(Vector3 value)
    {
        return new[] { value.X, value.Y, value.Z };
    }

    /// <summary>
    /// Flattens points into consecutive x, y, z floats, so n points give 3n floats. Null or empty
    /// input gives an empty array, which keeps the JSON field an array.
    /// </summary>
    private static float[] ToFloatArray(Vector3[]? values)
    {
        if (values is null || values.Length == 0) return Array.Empty<float>();

        var result = new float[values.Length * 3];
        for (var i = 0; i < values.Length; i++)
        {
            var offset = i * 3;
            result[offset] = values[i].X;
            result[offset + 1] = values[i].Y;
            result[offset + 2] = values[i].Z;
        }

        return result;
    }

    /// <summary>
    /// Merges both lists while keeping first-seen order and dropping repeats. Example: [3,5] and
    /// [5,7] give [3,5,7]. Either list may be null.
    /// </summary>
    private static int[] CombineFaceIds(int[]? primaryFaceIds, int[]? secondaryFaceIds)
    {
        var result = new List<int>();
        var seen = new HashSet<int>();
        AddFaceIds(result, seen, primaryFaceIds);
        AddFaceIds(result, seen, secondaryFaceIds);
        return result.ToArray();
    }

    /// <summary>
    /// HashSet.Add returns false for an id already present. That single call both checks for and
    /// records the duplicate.
    /// </summary>
    private static void AddFaceIds(List<int> result, HashSet<int> seen, int[]? source)
    {
        if (source is null) return;
        for (var i = 0; i < source.Length; i++)
        {
            if (!seen.Add(source[i])) continue;
            result.Add(source[i]);
        }
    }

    /// <summary>
    /// Guesses an anchor on the circular surface from mesh vertices. It gathers every distinct
    /// vertex of the triangles on the given faces and measures each one's perpendicular offset from
    /// the axis. Then it either picks the vertex that best matches the mean outward direction or,
    /// when those directions cancel, the vertex whose distance from the axis is closest to the
    /// radius.
    /// </summary>
    private static bool TryEstimateCircularMeasurementAnchor(
        ISharedMesh? meshParts,
        int[]? faceIds,
        Vector3 axisPoint,
        Vector3 axisDir,
        float radiusMm,
        out Vector3 anchorPoint,
        out Vector3 radialDir)
    {
        anchorPoint = axisPoint;
        radialDir = Vector3.UnitX;

        if (meshParts is null || faceIds is null || faceIds.Length == 0)
        {
            return false;
        }

        var verts = meshParts.Verts;
        var indices = meshParts.Indices;
        var triFaceIds = meshParts.TriFaceIds;
        if (verts is null || indices is null || triFaceIds is null)
        {
            return false;
        }

        // Face ids are looked up per triangle. A face-id array whose length differs from the
        // triangle count can't be matched up, so the estimate is abandoned rather than reading
        // past either array.
        var triangleCount = indices.Length / 3;
        if (triFaceIds.Length != triangleCount)
        {
            return false;
        }

        var axisNormal = NormalizeOrFallback(axisDir, Vector3.UnitZ);
        var faceSet = new HashSet<int>(faceIds);
        var seenVertices = new HashSet<int>();
        var candidates = new List<(Vector3 Point, Vector3 RadialDir, float RadialMm)>();
        var radialSum = Vector3.Zero;

        for (var tri = 0; tri < triangleCount; tri++)
        {
            if (!faceSet.Contains(triFaceIds[tri]))
            {
                continue;
            }

            var triOffset = tri * 3;
            for (var corner = 0; corner < 3; corner++)
            {
                var vertexIndex = indices[triOffset + corner];
                // A vertex shared by several triangles is counted once. Otherwise it would weigh
                // more in the direction sum.
                if (!seenVertices.Add(vertexIndex))
                {
                    continue;
                }

                // Indices that point outside the vertex array are skipped rather than failing the
                // whole estimate.
                if (!TryGetMeshVertex(verts, vertexIndex, out var point))
                {
                    continue;
                }

                var axisProjected = axisPoint + Vector3.Dot(point - axisPoint, axisNormal) * axisNormal;
                var radialVector = point - axisProjected;
                var radialLengthSq = radialVector.LengthSquared();
                // Vertices on the axis itself give no direction and would divide by zero, so they
                // are skipped.
                if (radialLengthSq <= 1e-8f)
                {
                    continue;
                }

                var radialLength = MathF.Sqrt(radialLengthSq);
                var radial = radialVector / radialLength;
                radialSum += radial;
                candidates.Add((point, radial, radialLength));
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // When the vertices cover only part of the circle, their unit directions add up to a clear
        // mean direction. The score favors alignment with it and subtracts 0.01 per mm of radius
        // mismatch. Example: radius 5, candidate at 5.3 mm with alignment 0.95 scores 0.947,
        // beating one at 8 mm with alignment 0.97, which scores 0.94.
        if (radialSum.LengthSquared() > 1e-8f)
        {
            radialDir = Vector3.Normalize(radialSum);
            var bestIndex = 0;
            var bestScore = float.NegativeInfinity;
            for (var i = 0; i < candidates.Count; i++)
            {
                var alignment = Vector3.Dot(candidates[i].RadialDir, radialDir);
                var radiusPenalty = MathF.Abs(candidates[i].RadialMm - MathF.Max(radiusMm, 0.1f)) * 0.01f;
                var score = alignment - radiusPenalty;
                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                bestIndex = i;
            }

            // In this branch the radial direction returned is the mean direction, not the chosen
            // vertex's own direction.
            anchorPoint = candidates[bestIndex].Point;
            return true;
        }

        // If the directions cancel, as on a full evenly sampled cylinder, no direction is
        // preferred. The first vertex whose axis distance is closest to the radius wins, and its
        // own radial direction is used. The radius is floored at 0.1 mm here and in the score
        // above.
        var closestIndex = 0;
        var smallestDelta = float.MaxValue;
        for (var i = 0; i < candidates.Count; i++)
        {
            var delta = MathF.Abs(candidates[i].RadialMm - MathF.Max(radiusMm, 0.1f));
            if (delta >= smallestDelta)
            {
                continue;
            }

            smallestDelta = delta;
            closestIndex = i;
        }

        anchorPoint = candidates[closestIndex].Point;
        radialDir = candidates[closestIndex].RadialDir;
        return true;
    }

    /// <summary>
    /// Places a perimeter leader on the loop vertex farthest from the vertex centroid, pointing
    /// further outward. Fails for fewer than two distinct points or when that vertex sits on the
    /// centroid.
    /// </summary>
    private static bool TryEstimateLoopMeasurementLeader(
        Vector3[]? loopPolyline,
        float perimeterMm,
        out Vector3 leaderStart,
        out Vector3 leaderEnd)
    {
        leaderStart = Vector3.Zero;
        leaderEnd = Vector3.Zero;
        if (loopPolyline is not { Length: >= 2 })
        {
            return false;
        }

        var count = loopPolyline.Length;
        // A closed loop that repeats its first point at the end would count that point twice in
        // the centroid. Dropping it keeps the average fair. Two points that are both the same
        // point leave one, and the method fails.
        if (Vector3.DistanceSquared(loopPolyline[0], loopPolyline[^1]) <= 1e-8f)
        {
            count--;
        }

        if (count < 2)
        {
            return false;
        }

        // This is the mean of the vertices, not the area centroid, so densely sampled stretches
        // pull it toward them.
        var center = Vector3.Zero;
        for (var i = 0; i < count; i++)
        {
            center += loopPolyline[i];
        }

        center /= count;

        // Starting below zero makes the first point always taken. The strict comparison keeps the
        // earliest point among equally far ones.
        var bestDistanceSq = -1f;
        Vector3 farthest = loopPolyline[0];
        for (var i = 0; i < count; i++)
        {
            var distanceSq = Vector3.DistanceSquared(center, loopPolyline[i]);
            if (distanceSq <= bestDistanceSq)
            {
                continue;
            }

            bestDistanceSq = distanceSq;
            farthest = loopPolyline[i];
        }

        var direction = farthest - center;
        if (direction.LengthSquared() <= 1e-8f)
        {
            return false;
        }

        direction = Vector3.Normalize(direction);
        // Length is 6% of the perimeter with a 10 mm floor. Example: perimeter 400 gives 24 mm,
        // and perimeter 120 gives 7.2, which is raised to 10.
        var length = MathF.Max(perimeterMm * 0.06f, 10f);
        leaderStart = farthest;
        leaderEnd = farthest + direction * length;
        return true;
    }

    /// <summary>
    /// Averages the unit normals of all valid triangles on the given faces. Each normal is flipped
    /// to agree with the first one found, so mixed winding doesn't cancel out. Fails on missing
    /// mesh data, a face-id count that doesn't match the triangles, or a sum near zero.
    /// </summary>
    private static bool TryGetAverageFaceNormal(ISharedMesh? meshParts, int[]? faceIds, out Vector3 normal)
    {
        normal = Vector3.Zero;
        if (meshParts is null || faceIds is null || faceIds.Length == 0)
        {
            return false;
        }

        var verts = meshParts.Verts;
        var indices = meshParts.Indices;
        var triFaceIds = meshParts.TriFaceIds;
        if (verts is null || indices is null || triFaceIds is null)
        {
            return false;
        }

        var triangleCount = indices.Length / 3;
        if (triFaceIds.Length != triangleCount)
        {
            return false;
        }

        var faceSet = new HashSet<int>(faceIds);
        var accumulated = Vector3.Zero;
        var haveReference = false;
        var reference = Vector3.Zero;

        for (var tri = 0; tri < triangleCount; tri++)
        {
            if (!faceSet.Contains(triFaceIds[tri]))
            {
                continue;
            }

            var baseIndex = tri * 3;
            var i0 = indices[baseIndex];
            var i1 = indices[baseIndex + 1];
            var i2 = indices[baseIndex + 2];
            if (!TryGetMeshVertex(verts, i0, out var a) ||
                !TryGetMeshVertex(verts, i1, out var b) ||
                !TryGetMeshVertex(verts, i2, out var c))
            {
                continue;
            }

            // The cross product of two edges gives the triangle normal, whose sign depends on
            // vertex order. Triangles with squared length under 1e-10 are degenerate and skipped.
            var triNormal = Vector3.Cross(b - a, c - a);
            if (triNormal.LengthSquared() <= 1e-10f)
            {
                continue;
            }

            triNormal = Vector3.Normalize(triNormal);
            // The first valid triangle's normal sets the reference sign. Later normals that point
            // more than 90 degrees away from it are negated before being added.
            if (!haveReference)
            {
                reference = triNormal;
                haveReference = true;
            }
            else if (Vector3.Dot(reference, triNormal) < 0f)
            {
                triNormal = -triNormal;
            }

            accumulated += triNormal;
        }

        // Even after flipping, the sum can cancel on a surface that curves all the way round, such
        // as a full cylinder. Then there is no single facing direction and the caller keeps its
        // own default.
        if (accumulated.LengthSquared() <= 1e-10f)
        {
            return false;
        }

        normal = Vector3.Normalize(accumulated);
        return true;
    }

    /// <summary>
    /// Looks mostly along the averaged face normal, tilted sideways relative to the measured
    /// segment. Without usable faces it looks along any direction perpendicular to the segment.
    /// </summary>
    private static Vector3 EstimateDistanceViewDirection(ISharedMesh? meshParts, int[]? faceIds, Vector3 start, Vector3 end)
    {
        var axis = NormalizeOrFallback(end - start, Vector3.UnitX);
        if (TryGetAverageFaceNormal(meshParts, faceIds, out var faceNormal))
        {
            // The side vector is perpendicular to both the normal and the segment. Example: normal
            // (0,0,1) and segment along X give side (0,1,0) and a blend of (0,0.36,0.82), about
            // (0,0.402,0.916) once normalized. If the segment runs along the normal, the side
            // vector vanishes and the plain normal is used.
            var side = Vector3.Cross(faceNormal, axis);
            if (side.LengthSquared() > 1e-8f)
            {
                side = Vector3.Normalize(side);
                return NormalizeOrFallback(faceNormal * 0.82f + side * 0.36f, faceNormal);
            }

            return faceNormal;
        }

        return GetPerpendicularVector(axis);
    }

    /// <summary>
    /// Crosses with Y unless the value is mostly along Y, then with X, so the product is not near
    /// zero. Example: (0,1,0) uses X and gives (0,0,-1). A zero input ends in the +Z fallback.
    /// </summary>
    private static Vector3 GetPerpendicularVector(Vector3 value)
    {
        var reference = MathF.Abs(value.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        var cross = Vector3.Cross(value, reference);
        if (cross.LengthSquared() <= 1e-8f)
        {
            cross = Vector3.Cross(value, Vector3.UnitZ);
        }

        return NormalizeOrFallback(cross, Vector3.UnitZ);
    }

    /// <summary>
    /// The threshold is a squared length, so vectors shorter than about 1e-5 use the fallback
    /// instead of producing NaN from a divide by near zero.
    /// </summary>
    private static Vector3 NormalizeOrFallback(Vector3 value, Vector3 fallback)
    {
        return value.LengthSquared() > 1e-10f ? Vector3.Normalize(value) : fallback;
    }

    /// <summary>
    /// Reads vertex n from the flat x, y, z array at offset 3n.
    /// </summary>
    private static bool TryGetMeshVertex(float[] verts, int vertexIndex, out Vector3 point)
    {
        var offset = vertexIndex * 3;
        // The unsigned cast makes a negative offset look huge, so one comparison rejects both
        // negative and too-large indices. Example: index -1 gives offset -3 and -1 + 2 as uint,
        // which fails. Index 3 needs at least 12 floats.
        if ((uint)(offset + 2) >= (uint)verts.Length)
        {
            point = Vector3.Zero;
            return false;
        }

        point = new Vector3(verts[offset], verts[offset + 1], verts[offset + 2]);
        return true;
    }

    /// <summary>
    /// The distance kind decides first, whatever record.Kind says. A straight distance reads
    /// "Straight / Normal" only when it has a normal distance. Other kinds map by record.Kind, and
    /// unmapped kinds show the raw enum name.
    /// </summary>
    internal static string GetKindText(MeasureRecord record, bool useJapanese)
    {
        if (record.Distance is not null)
        {
            return record.Distance.DistanceKind switch
            {
                MeasurementDistanceKind.CenterToCenter => useJapanese ? "中心間" : "Center Distance",
                MeasurementDistanceKind.EdgeToEdge => useJapanese ? "エッジ間" : "Edge Distance",
                _ when record.Distance.HasNormalDistance => useJapanese ? "直線 / 法線" : "Straight / Normal",
                _ => useJapanese ? "直線距離" : "Straight Distance"
            };
        }

        return record.Kind switch
        {
            MeasurementKind.EdgeLength => useJapanese ? "エッジ長さ" : "Edge Length",
            MeasurementKind.Diameter => useJapanese ? "直径" : "Diameter",
            MeasurementKind.HoleAnalysis => useJapanese ? "穴解析" : "Hole",
            MeasurementKind.CornerR => useJapanese ? "角R" : "Corner R",
            MeasurementKind.Chamfer => useJapanese ? "C面" : "Chamfer",
            MeasurementKind.LoopDimension => useJapanese ? "外周" : "Perimeter",
            _ => record.Kind.ToString()
        };
    }

    /// <summary>
    /// Picks the main number by the same detail precedence as the overlay, except Diameter is
    /// checked before EdgeLength. Plain distances with a normal show both values, so 12.5 and 10
    /// read "12.5 / 10 mm". A record with none of these details shows its summary text.
    /// </summary>
    private static string GetPrimaryValueText(MeasureRecord record, bool useJapanese)
    {
        if (record.Distance is not null)
        {
            return record.Distance.HasNormalDistance
                && record.Distance.DistanceKind != MeasurementDistanceKind.CenterToCenter
                && record.Distance.DistanceKind != MeasurementDistanceKind.EdgeToEdge
                ? $"{record.Distance.DistanceMm:0.###} / {record.Distance.NormalDistanceMm:0.###} mm"
                : $"{record.Distance.DistanceMm:0.###} mm";
        }

        if (record.Diameter is not null) return $"{record.Diameter.DiameterMm:0.###} mm";
        if (record.EdgeLength is not null) return $"{record.EdgeLength.LengthMm:0.###} mm";
        if (record.CornerR is not null) return $"{record.CornerR.RadiusMm:0.###} mm";
        if (record.LoopDimension is not null) return $"{record.LoopDimension.PerimeterMm:0.###} mm";
        return record.SummaryText ?? string.Empty;
    }

    /// <summary>
    /// These label builders format with up to three decimals and no unit, so 2.5 gives "Straight
    /// 2.5" and 1.23456 gives "Straight 1.235".
    /// </summary>
    private static string BuildStraightDistanceOverlayLabel(float valueMm, bool useJapanese)
    {
        return useJapanese ? $"直線 {valueMm:0.###}" : $"Straight {valueMm:0.###}";
    }

    private static string BuildNormalDistanceOverlayLabel(float valueMm, bool useJapanese)
    {
        return useJapanese ? $"法線 {valueMm:0.###}" : $"Normal {valueMm:0.###}";
    }

    private static string BuildCenterDistanceOverlayLabel(float valueMm, bool useJapanese)
    {
        return useJapanese ? $"中心 {valueMm:0.###}" : $"Center {valueMm:0.###}";
    }

    private static string BuildEdgeDistanceOverlayLabel(float valueMm, bool useJapanese)
    {
        return useJapanese ? $"エッジ {valueMm:0.###}" : $"Edge {valueMm:0.###}";
    }

    private static string BuildEdgeLengthOverlayLabel(float valueMm, bool useJapanese)
    {
        return useJapanese ? $"長さ {valueMm:0.###}" : $"Length {valueMm:0.###}";
    }

    private static string BuildDiameterOverlayLabel(float diameterMm, bool useJapanese)
    {
        return useJapanese ? $"直径 {diameterMm:0.###}" : $"D {diameterMm:0.###}";
    }

    private static string BuildCornerROverlayLabel(float radiusMm, bool useJapanese)
    {
        return useJapanese ? $"角R {radiusMm:0.###}" : $"R {radiusMm:0.###}";
    }

    /// <summary>
    /// Area is appended only when positive. Example: perimeter 123.4567 and area 0 give "Perim
    /// 123.457", while area 950 gives "Perim 123.457 / Area 950 mm^2".
    /// </summary>
    private static string BuildLoopDimensionOverlayLabel(float perimeterMm, float areaMm2, bool useJapanese)
    {
        var areaText = areaMm2 > 0f
            ? (useJapanese ? $" / 面積 {areaMm2:0.###} mm^2" : $" / Area {areaMm2:0.###} mm^2")
            : string.Empty;
        return useJapanese ? $"外周 {perimeterMm:0.###}{areaText}" : $"Perim {perimeterMm:0.###}{areaText}";
    }

    private static string BuildInteractiveHtml(MeasurementSession session, int recordCount, string payloadJson, bool useJapanese, bool hasViewerMesh)
    {
        var title = useJapanese ? $"計測結果 - {session.ModelName}" : $"Measurement Report - {session.ModelName}";
        var viewerHeading = useJapanese ? "疑似3Dビュー" : "Pseudo 3D Viewer";
        var viewerHint = useJapanese ? "ドラッグ: 回転 / ホイール: ズーム / 結果クリック: ハイライト + 自動ズーム" : "Drag: orbit / Wheel: zoom / Click result: highlight + auto zoom";
        var viewerUnavailableHint = useJapanese ? "ビュー用メッシュがないため、結果一覧のみを表示します。" : "Viewer mesh is unavailable. Showing only the results list.";
        var clickHint = useJapanese ? "結果をクリックすると関連faceをハイライトし、overlayと自動ズームを表示します。" : "Click a result to highlight related faces, show overlays, and auto-zoom.";
        var noMemoText = useJapanese ? "メモなし" : "No memo";
        var noSelectionText = useJapanese ? "結果を選択してください。" : "Select a result.";
        var noRecordsText = useJapanese ? "計測結果はありません。" : "No measurement results.";
        var resetText = useJapanese ? "全体表示" : "Reset View";
        var metaModelText = useJapanese ? "モデル" : "Model";
        var metaSourceText = useJapanese ? "ソース" : "Source";
        var metaStartedText = useJapanese ? "開始" : "Started";
        var metaExportedText = useJapanese ? "出力" : "Exported";
        var metaCountText = useJapanese ? "件数" : "Count";
        var resultsHeading = useJapanese ? "計測結果" : "Results";
        var selectedResultHeading = useJapanese ? "選択結果" : "Selected Result";
        var typeText = useJapanese ? "種別" : "Type";
        var valueText = useJapanese ? "値" : "Value";
        var targetText = useJapanese ? "対象" : "Target";
        var memoText = useJapanese ? "メモ" : "Memo";
        var timeText = useJapanese ? "時刻" : "Time";
        var chipStraightText = useJapanese ? "直線" : "Straight";
        var chipNormalText = useJapanese ? "法線" : "Normal";
        var chipDiameterText = useJapanese ? "直径" : "Diameter";
        var chipCornerRText = useJapanese ? "角R" : "Corner R";
        var chipPerimeterText = useJapanese ? "外周" : "Perimeter";

        return $$$$"""
<!doctype html>
<html lang="{{{{(useJapanese ? "ja" : "en")}}}}">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{{{H(title)}}}}</title>
<style>
:root{--bg:#eef4f9;--panel:#ffffff;--panel2:#f8fbfe;--text:#20303c;--muted:#6a7f91;--line:#d8e5ef;--shadow:0 22px 55px rgba(30,54,77,.09);--shadow2:0 10px 24px rgba(30,54,77,.08)}
*{box-sizing:border-box}
body{margin:0;font-family:'Segoe UI',sans-serif;color:var(--text);background:radial-gradient(circle at top left,rgba(84,167,255,.08),transparent 36%),linear-gradient(180deg,#f8fbfe 0%,var(--bg) 100%)}
.page{max-width:1640px;margin:0 auto;padding:24px}.top{display:grid;grid-template-columns:1.22fr 1fr;gap:18px;margin-bottom:18px}.content{display:grid;grid-template-columns:minmax(560px,1fr) 470px;gap:18px}
.card{background:var(--panel);border:1px solid var(--line);box-shadow:var(--shadow)}.hero{padding:22px 24px}.hero h1{margin:0 0 10px 0;font-size:30px;letter-spacing:.01em}.hint{margin:0;color:var(--muted);font-size:13px;line-height:1.55}
.meta{padding:22px 24px}.meta dl{display:grid;grid-template-columns:96px 1fr;gap:8px 12px;margin:0}.meta dt{color:var(--muted);font-weight:600}.meta dd{margin:0;word-break:break-word}
.viewer{padding:18px}.viewer-head{display:flex;justify-content:space-between;gap:14px;align-items:flex-start;margin-bottom:12px}.viewer-head h2{margin:0 0 6px 0;font-size:21px}.viewer-tools{display:flex;gap:8px;align-items:center}
.btn{appearance:none;border:1px solid #9bc7ee;background:linear-gradient(180deg,#fff 0%,#f7fbff 100%);color:#225d88;padding:9px 14px;font:inherit;cursor:pointer;box-shadow:var(--shadow2)}.btn:hover{background:linear-gradient(180deg,#fff 0%,#edf7ff 100%)}
.chip-row{display:flex;flex-wrap:wrap;gap:8px;margin-bottom:12px}.chip{display:inline-flex;align-items:center;gap:7px;padding:6px 10px;border:1px solid var(--line);background:#fff;color:#3e5366;font-size:12px;line-height:1}.chip-dot{width:10px;height:10px;border-radius:999px;display:inline-block}
.stage{position:relative;border:1px solid #22313f;background:linear-gradient(180deg,#303944 0%,#1f2630 100%);min-height:540px;overflow:hidden}
#viewer-canvas{display:block;width:100%;height:min(72vh,860px);min-height:540px;background:radial-gradient(circle at top,rgba(255,255,255,.06),transparent 35%),linear-gradient(180deg,#303944 0%,#1f2630 100%);cursor:grab}
#viewer-canvas.dragging{cursor:grabbing}
.overlay{position:absolute;left:16px;top:16px;max-width:min(470px,calc(100% - 32px));padding:11px 13px;background:rgba(248,251,253,.95);border:1px solid rgba(211,226,238,.97);box-shadow:0 10px 22px rgba(18,33,47,.16);font-size:13px;line-height:1.5;color:#304454}.overlay strong{display:block;margin-bottom:5px}
.results{padding:18px}.results h2{margin:0 0 8px 0;font-size:21px}.table-wrap{border:1px solid var(--line);background:var(--panel2);overflow:auto;max-height:52vh}
table{width:100%;border-collapse:collapse;table-layout:fixed;font-size:14px}thead th{position:sticky;top:0;z-index:2;background:#eef6fc;color:#47687f;text-align:left;padding:10px;border-bottom:1px solid var(--line)}tbody tr{cursor:pointer;background:#fff}tbody tr:nth-child(even){background:#fbfdff}tbody tr:hover{background:#eef7ff}tbody tr.active{background:linear-gradient(90deg,#dff0ff 0%,#eef8ff 100%)}td{padding:9px 10px;border-bottom:1px solid #e5eef5;vertical-align:top;word-break:break-word}
.col-no{width:58px}.col-type{width:152px}.col-value{width:136px}.col-time{width:156px}.detail{margin-top:14px;border:1px solid var(--line);background:#fff;padding:15px}.detail h3{margin:0 0 10px 0;font-size:18px}.detail-grid{display:grid;grid-template-columns:76px 1fr;gap:8px 10px;font-size:14px}.label{color:var(--muted);font-weight:600}.empty{padding:24px 12px;text-align:center;color:var(--muted)}
@media (max-width:1180px){.top,.content{grid-template-columns:1fr}.stage{min-height:440px}#viewer-canvas{height:62vh;min-height:440px}}
</style>
</head>
<body>
<div class="page">
  <div class="top">
    <section class="card hero"><h1>{{{{H(title)}}}}</h1><p class="hint">{{{{H(hasViewerMesh ? viewerHint : viewerUnavailableHint)}}}}</p></section>
    <section class="card meta"><dl>
      <dt>{{{{H(metaModelText)}}}}</dt><dd>{{{{H(session.ModelName)}}}}</dd>
      <dt>{{{{H(metaSourceText)}}}}</dt><dd>{{{{H(session.ModelPath)}}}}</dd>
      <dt>{{{{H(metaStartedText)}}}}</dt><dd>{{{{H(session.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"))}}}}</dd>
      <dt>{{{{H(metaExportedText)}}}}</dt><dd>{{{{H(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))}}}}</dd>
      <dt>{{{{H(metaCountText)}}}}</dt><dd>{{{{recordCount}}}}</dd>
    </dl></section>
  </div>
  <div class="content">
    <section class="card viewer">
      <div class="viewer-head"><div><h2>{{{{H(viewerHeading)}}}}</h2><p class="hint">{{{{H(hasViewerMesh ? viewerHint : viewerUnavailableHint)}}}}</p></div><div class="viewer-tools"><button class="btn" id="reset-view" type="button">{{{{H(resetText)}}}}</button></div></div>
      <div class="chip-row">
        <span class="chip"><span class="chip-dot" style="background:{{{{StraightColor}}}}"></span>{{{{H(chipStraightText)}}}}</span>
        <span class="chip"><span class="chip-dot" style="background:{{{{NormalColor}}}}"></span>{{{{H(chipNormalText)}}}}</span>
        <span class="chip"><span class="chip-dot" style="background:{{{{DiameterColor}}}}"></span>{{{{H(chipDiameterText)}}}}</span>
        <span class="chip"><span class="chip-dot" style="background:{{{{CornerRColor}}}}"></span>{{{{H(chipCornerRText)}}}}</span>
        <span class="chip"><span class="chip-dot" style="background:{{{{PerimeterColor}}}}"></span>{{{{H(chipPerimeterText)}}}}</span>
      </div>
      <div class="stage"><canvas id="viewer-canvas"></canvas><div class="overlay" id="viewer-info"><strong>{{{{H(selectedResultHeading)}}}}</strong>{{{{H(clickHint)}}}}</div></div>
    </section>
    <section class="card results">
      <h2>{{{{H(resultsHeading)}}}}</h2><p class="hint">{{{{H(clickHint)}}}}</p>
      <div class="table-wrap"><table><thead><tr><th class="col-no">No.</th><th class="col-type">{{{{H(typeText)}}}}</th><th class="col-value">{{{{H(valueText)}}}}</th><th>{{{{H(targetText)}}}}</th><th>{{{{H(memoText)}}}}</th><th class="col-time">{{{{H(timeText)}}}}</th></tr></thead><tbody id="result-rows"><tr><td colspan="6" class="empty">{{{{H(noRecordsText)}}}}</td></tr></tbody></table></div>
      <section class="detail"><h3>{{{{H(selectedResultHeading)}}}}</h3><div class="detail-grid"><div class="label">{{{{H(typeText)}}}}</div><div id="detail-type">{{{{H(noSelectionText)}}}}</div><div class="label">{{{{H(valueText)}}}}</div><div id="detail-value"></div><div class="label">{{{{H(targetText)}}}}</div><div id="detail-target"></div><div class="label">{{{{H(memoText)}}}}</div><div id="detail-memo">{{{{H(noMemoText)}}}}</div><div class="label">{{{{H(timeText)}}}}</div><div id="detail-time"></div></div></section>
    </section>
  </div>
</div>
<script id="report-data" type="application/json">{{{{payloadJson}}}}</script>
<script>
(() => {
const data = JSON.parse(document.getElementById('report-data').textContent || '{}');
const mesh = data.mesh || null;
const records = Array.isArray(data.records) ? data.records : [];
const canvas = document.getElementById('viewer-canvas');
const ctx = canvas.getContext('2d');
const rowsHost = document.getElementById('result-rows');
const infoEl = document.getElementById('viewer-info');
const resetBtn = document.getElementById('reset-view');
const detailType = document.getElementById('detail-type');
const detailValue = document.getElementById('detail-value');
const detailTarget = document.getElementById('detail-target');
const detailMemo = document.getElementById('detail-memo');
const detailTime = document.getElementById('detail-time');
const noMemoText = {{{{System.Text.Json.JsonSerializer.Serialize(noMemoText)}}}};
const noSelectionText = {{{{System.Text.Json.JsonSerializer.Serialize(noSelectionText)}}}};
const noRecordsText = {{{{System.Text.Json.JsonSerializer.Serialize(noRecordsText)}}}};
const noViewerText = {{{{System.Text.Json.JsonSerializer.Serialize(viewerUnavailableHint)}}}};
const clickHintText = {{{{System.Text.Json.JsonSerializer.Serialize(clickHint)}}}};
const selectedText = {{{{System.Text.Json.JsonSerializer.Serialize(selectedResultHeading)}}}};
const defaultViewDir = normalize([1.16, 0.74, 1.0]);
const faceStats = new Map();
const camera = { yaw: -0.72, pitch: 0.52, distance: 1, pivot: [0,0,0], focus: [0,0,0], fov: Math.PI / 4.15 };
let activeRecord = null;
let activePrimary = new Set();
let activeSecondary = new Set();
let drag = null;
let renderPending = false;
let fastRender = false;
if (mesh) { buildFaceStats(); installViewerInteractions(); fitToModel(); } else { infoEl.innerHTML = '<strong>' + escapeHtml(selectedText) + '</strong>' + escapeHtml(noViewerText); canvas.style.opacity = '0.45'; }
renderRows();
if (records.length > 0) selectRecord(records[0].id); else { detailType.textContent = noSelectionText; detailMemo.textContent = noMemoText; }
scheduleRender();
resetBtn.addEventListener('click', () => { fitToModel(); scheduleRender(); });
window.addEventListener('resize', scheduleRender);
function renderRows(){rowsHost.innerHTML='';if(!records.length){const tr=document.createElement('tr');const td=document.createElement('td');td.colSpan=6;td.className='empty';td.textContent=noRecordsText;tr.appendChild(td);rowsHost.appendChild(tr);return;}for(const record of records){const tr=document.createElement('tr');tr.dataset.recordId=String(record.id);tr.innerHTML='<td>'+escapeHtml(String(record.id))+'</td><td>'+escapeHtml(record.typeText||'')+'</td><td>'+escapeHtml(record.valueText||'')+'</td><td>'+escapeHtml(record.targetText||'')+'</td><td>'+escapeHtml(record.memo||'')+'</td><td>'+escapeHtml(record.createdAt||'')+'</td>';tr.addEventListener('click',()=>selectRecord(record.id));rowsHost.appendChild(tr);}}
function selectRecord(recordId){const record=records.find(r=>r.id===recordId);if(!record)return;activeRecord=record;activePrimary=new Set(Array.isArray(record.primaryFaceIds)?record.primaryFaceIds:[]);activeSecondary=new Set(Array.isArray(record.secondaryFaceIds)?record.secondaryFaceIds:[]);for(const row of rowsHost.querySelectorAll('tr[data-record-id]'))row.classList.toggle('active',row.dataset.recordId===String(recordId));detailType.textContent=record.typeText||'';detailValue.textContent=record.valueText||'';detailTarget.textContent=record.targetText||'';detailMemo.textContent=record.memo&&record.memo.trim().length?record.memo:noMemoText;detailTime.textContent=record.createdAt||'';infoEl.innerHTML='<strong>'+escapeHtml(record.typeText||selectedText)+'</strong><div>'+escapeHtml(record.valueText||'')+'</div><div>'+escapeHtml(record.targetText||clickHintText)+'</div>';fitToRecord(record);scheduleRender();}
function installViewerInteractions(){canvas.addEventListener('pointerdown',(e)=>{drag={x:e.clientX,y:e.clientY,id:e.pointerId};fastRender=true;canvas.classList.add('dragging');canvas.setPointerCapture(e.pointerId);scheduleRender();});canvas.addEventListener('pointermove',(e)=>{if(!drag)return;const dx=e.clientX-drag.x;const dy=e.clientY-drag.y;drag.x=e.clientX;drag.y=e.clientY;camera.yaw-=dx*0.0082;camera.pitch=clamp(camera.pitch-dy*0.0082,-1.35,1.35);scheduleRender();});const stopDrag=(e)=>{if(!drag)return;drag=null;fastRender=false;canvas.classList.remove('dragging');try{canvas.releasePointerCapture(e.pointerId);}catch{}scheduleRender();};canvas.addEventListener('pointerup',stopDrag);canvas.addEventListener('pointercancel',stopDrag);canvas.addEventListener('wheel',(e)=>{e.preventDefault();fastRender=true;camera.distance=clamp(camera.distance*Math.exp(e.deltaY*0.0012),0.1,1e8);scheduleRender();clearTimeout(canvas._zoomTimer);canvas._zoomTimer=setTimeout(()=>{fastRender=false;scheduleRender();},90);},{passive:false});}
function fitToModel(){activeRecord=null;activePrimary=new Set();activeSecondary=new Set();const box=fullModelBounds();if(!box)return;applyCameraFit(box.center,box.radius,defaultViewDir,box.center);}
function fitToRecord(record){const box=buildRecordBounds(record)||fullModelBounds();const modelBox=fullModelBounds();if(!box||!modelBox)return;let preferredViewDir=null;if(Array.isArray(record.preferredViewDir)&&record.preferredViewDir.length>=3)preferredViewDir=normalize(record.preferredViewDir);if((!preferredViewDir||length(preferredViewDir)<=1e-6)&&box.normal&&length(box.normal)>1e-6)preferredViewDir=normalize(box.normal);if(!preferredViewDir||length(preferredViewDir)<=1e-6)preferredViewDir=defaultViewDir.slice();let preferredTarget=box.center;if(Array.isArray(record.preferredTarget)&&record.preferredTarget.length>=3)preferredTarget=record.preferredTarget.slice(0,3);applyCameraFit(preferredTarget,box.radius,preferredViewDir,modelBox.center);}
function applyCameraFit(focusTarget,radius,viewDir,orbitPivot){camera.pivot=orbitPivot.slice(0,3);camera.focus=orbitPivot.slice(0,3);const safeRadius=Math.max(radius,0.1);const selectionOffset=length(subtract(focusTarget,orbitPivot));const fitRadius=Math.max(safeRadius+selectionOffset,safeRadius*1.6);camera.distance=Math.max(fitRadius/Math.tan(camera.fov*0.5),fitRadius*1.46)*1.78;const dir=normalize(viewDir);camera.yaw=Math.atan2(dir[0],dir[2]);camera.pitch=clamp(Math.asin(clamp(dir[1],-0.98,0.98)),-1.2,1.2);}
function buildFaceStats(){const verts=mesh.vertices||[];const indices=mesh.indices||[];const triFaceIds=mesh.triFaceIds||[];for(let tri=0;tri<triFaceIds.length;tri++){const faceId=triFaceIds[tri];const a=vertexAt(verts,indices[tri*3+0]);const b=vertexAt(verts,indices[tri*3+1]);const c=vertexAt(verts,indices[tri*3+2]);let stat=faceStats.get(faceId);if(!stat){stat={min:a.slice(),max:a.slice(),normal:[0,0,0],ref:null};faceStats.set(faceId,stat);}updateBounds(stat.min,stat.max,a);updateBounds(stat.min,stat.max,b);updateBounds(stat.min,stat.max,c);let n=cross(subtract(b,a),subtract(c,a));const nLen=length(n);if(nLen>1e-6){n=[n[0]/nLen,n[1]/nLen,n[2]/nLen];if(!stat.ref)stat.ref=n;else if(dot(n,stat.ref)<0)n=[-n[0],-n[1],-n[2]];stat.normal[0]+=n[0];stat.normal[1]+=n[1];stat.normal[2]+=n[2];}}
}
function buildRecordBounds(record){const bounds=createBoundsAccumulator();addFaceBounds(bounds,uniqueFaces(record));addOverlayBounds(bounds,record.overlaySegments||[],record.overlayMarkers||[]);return finalizeBounds(bounds);}
function scheduleRender(){if(renderPending)return;renderPending=true;requestAnimationFrame(()=>{renderPending=false;render();});}
function render(){
const width=Math.max(1,canvas.clientWidth),height=Math.max(1,canvas.clientHeight),dpr=Math.max(1,window.devicePixelRatio||1),pw=Math.round(width*dpr),ph=Math.round(height*dpr);
if(canvas.width!==pw||canvas.height!==ph){canvas.width=pw;canvas.height=ph;}
ctx.setTransform(dpr,0,0,dpr,0,0);
ctx.clearRect(0,0,width,height);
drawBackground(width,height);
if(!mesh){ctx.fillStyle='rgba(255,255,255,.86)';ctx.font='600 18px Segoe UI';ctx.fillText(noViewerText,24,42);return;}
const verts=mesh.vertices||[],indices=mesh.indices||[],triFaceIds=mesh.triFaceIds||[],cam=buildCamera(width,height),projected=new Array(Math.floor(verts.length/3));
for(let i=0;i<projected.length;i++)projected[i]=project(vertexAt(verts,i),cam,width,height);
const buckets=new Map();
for(let tri=0;tri<triFaceIds.length;tri++){
const i0=indices[tri*3+0],i1=indices[tri*3+1],i2=indices[tri*3+2],p0=projected[i0],p1=projected[i1],p2=projected[i2];
if(!p0||!p1||!p2||p0.z<=0.01||p1.z<=0.01||p2.z<=0.01)continue;
const a=vertexAt(verts,i0),b=vertexAt(verts,i1),c=vertexAt(verts,i2),faceId=triFaceIds[tri];
let n=cross(subtract(b,a),subtract(c,a));
const nLen=length(n);
if(nLen<=1e-6)continue;
n=[n[0]/nLen,n[1]/nLen,n[2]/nLen];
const stat=faceStats.get(faceId);
if(stat&&stat.ref&&dot(n,stat.ref)<0)n=[-n[0],-n[1],-n[2]];
const center=[(a[0]+b[0]+c[0])/3,(a[1]+b[1]+c[1])/3,(a[2]+b[2]+c[2])/3],toCamera=subtract(cam.position,center);
if(dot(n,toCamera)<=0)continue;
let bucket=buckets.get(faceId);
if(!bucket){
bucket={faceId,depth:-Infinity,fill:baseShadeColor(faceId),isPrimary:activePrimary.has(faceId),isSecondary:activeSecondary.has(faceId),tris:[]};
buckets.set(faceId,bucket);
}
bucket.depth=Math.max(bucket.depth,Math.max(p0.z,p1.z,p2.z));
bucket.tris.push({p0,p1,p2});
}
const faces=Array.from(buckets.values());
faces.sort((a,b)=>b.depth-a.depth);
const seamStroke=!fastRender;
for(const face of faces){
for(const tri of face.tris){
ctx.beginPath();
ctx.moveTo(tri.p0.x,tri.p0.y);
ctx.lineTo(tri.p1.x,tri.p1.y);
ctx.lineTo(tri.p2.x,tri.p2.y);
ctx.closePath();
ctx.fillStyle=face.fill;
ctx.fill();
if(seamStroke){
ctx.strokeStyle=face.fill;
ctx.lineWidth=1.15;
ctx.lineJoin='round';
ctx.lineCap='round';
ctx.stroke();
}
}
}
const selectedFaces=faces.filter(face=>face.isPrimary||face.isSecondary);
if(selectedFaces.length){
ctx.save();
ctx.globalAlpha=0.94;
for(const face of selectedFaces){
for(const tri of face.tris){
ctx.beginPath();
ctx.moveTo(tri.p0.x,tri.p0.y);
ctx.lineTo(tri.p1.x,tri.p1.y);
ctx.lineTo(tri.p2.x,tri.p2.y);
ctx.closePath();
ctx.fillStyle=selectionFillColor(face);
ctx.fill();
}
}
ctx.restore();
}
if(activeRecord)drawRecordOverlay(activeRecord,cam,width,height,fastRender);
}
function drawBackground(width,height){const bg=ctx.createLinearGradient(0,0,0,height);bg.addColorStop(0,'#303944');bg.addColorStop(1,'#1f2630');ctx.fillStyle=bg;ctx.fillRect(0,0,width,height);ctx.save();ctx.strokeStyle='rgba(255,255,255,.03)';ctx.lineWidth=1;for(let x=-height;x<width+height;x+=42){ctx.beginPath();ctx.moveTo(x,0);ctx.lineTo(x-height,height);ctx.stroke();}ctx.restore();}
function drawRecordOverlay(record,cam,width,height,skipLabels){const labels=[];const segments=Array.isArray(record.overlaySegments)?record.overlaySegments:[];for(const segment of segments){const screenPoints=projectFlatPoints(segment.points||[],cam,width,height);if(screenPoints.length<2)continue;ctx.save();ctx.strokeStyle=segment.color||'#ffffff';ctx.lineWidth=segment.thickness||2;ctx.lineJoin='round';ctx.lineCap='round';ctx.beginPath();ctx.moveTo(screenPoints[0].x,screenPoints[0].y);for(let i=1;i<screenPoints.length;i++)ctx.lineTo(screenPoints[i].x,screenPoints[i].y);ctx.stroke();ctx.restore();if(!skipLabels&&segment.labelText){const anchor=computeLabelAnchor(screenPoints,!!segment.labelAtEnd);if(anchor)labels.push({text:segment.labelText,color:segment.color||'#fff',x:anchor.x,y:anchor.y,nx:anchor.nx,ny:anchor.ny});}}const markers=Array.isArray(record.overlayMarkers)?record.overlayMarkers:[];for(const marker of markers){if(!Array.isArray(marker.position)||marker.position.length<3)continue;const p=project(marker.position,cam,width,height);if(!p||p.z<=0.01)continue;ctx.save();ctx.beginPath();ctx.arc(p.x,p.y,marker.radius||4.5,0,Math.PI*2);ctx.fillStyle=marker.fillColor||'#ffffff';ctx.strokeStyle=marker.strokeColor||'#ffffff';ctx.lineWidth=1.7;ctx.fill();ctx.stroke();ctx.restore();}if(skipLabels)return;const occupied=[];for(const label of labels)drawOverlayLabel(label.text,label.color,label.x,label.y,label.nx,label.ny,occupied,width,height);}
function drawOverlayLabel(text,color,x,y,nx,ny,occupied,width,height){ctx.save();ctx.font='600 12px Segoe UI';const metrics=ctx.measureText(text),boxWidth=Math.ceil(metrics.width+18),boxHeight=24,offset=18;const candidates=[{x:x+nx*offset,y:y+ny*offset},{x:x-nx*offset,y:y-ny*offset},{x:x+nx*(offset+14),y:y+ny*(offset+14)},{x:x-nx*(offset+14),y:y-ny*(offset+14)}];let chosen=null;for(const candidate of candidates){const rect={x:clamp(candidate.x-boxWidth*0.5,8,width-boxWidth-8),y:clamp(candidate.y-boxHeight*0.5,8,height-boxHeight-8),w:boxWidth,h:boxHeight};if(!intersectsAny(rect,occupied)){chosen=rect;break;}}if(!chosen)chosen={x:clamp(candidates[0].x-boxWidth*0.5,8,width-boxWidth-8),y:clamp(candidates[0].y-boxHeight*0.5,8,height-boxHeight-8),w:boxWidth,h:boxHeight};occupied.push(chosen);ctx.shadowColor='rgba(9,18,26,.28)';ctx.shadowBlur=14;ctx.shadowOffsetY=4;roundedRect(chosen.x,chosen.y,chosen.w,chosen.h,8);ctx.fillStyle='rgba(255,255,255,.97)';ctx.fill();ctx.shadowColor='transparent';ctx.lineWidth=1.4;ctx.strokeStyle=color;ctx.stroke();ctx.fillStyle=color;ctx.textAlign='center';ctx.textBaseline='middle';ctx.fillText(text,chosen.x+chosen.w*0.5,chosen.y+chosen.h*0.5+0.5);ctx.restore();}
function roundedRect(x,y,w,h,r){ctx.beginPath();ctx.moveTo(x+r,y);ctx.arcTo(x+w,y,x+w,y+h,r);ctx.arcTo(x+w,y+h,x,y+h,r);ctx.arcTo(x,y+h,x,y,r);ctx.arcTo(x,y,x+w,y,r);ctx.closePath();}
function intersectsAny(rect,others){for(const other of others){if(!(rect.x+rect.w<other.x||other.x+other.w<rect.x||rect.y+rect.h<other.y||other.y+other.h<rect.y))return true;}return false;}
function computeLabelAnchor(points,labelAtEnd){if(!points||points.length<2)return null;if(labelAtEnd){const last=points[points.length-1],prev=points[points.length-2],dir=normalize2([last.x-prev.x,last.y-prev.y]),normal=perpendicular2(dir);return {x:last.x,y:last.y,nx:normal[0],ny:normal[1]};}let total=0;const lengths=[];for(let i=1;i<points.length;i++){const len=Math.hypot(points[i].x-points[i-1].x,points[i].y-points[i-1].y);lengths.push(len);total+=len;}if(total<=1e-6)return null;let target=total*0.5;for(let i=1;i<points.length;i++){const len=lengths[i-1];if(target<=len||i===points.length-1){const t=len<=1e-6?0:target/len,x=lerp(points[i-1].x,points[i].x,t),y=lerp(points[i-1].y,points[i].y,t),dir=normalize2([points[i].x-points[i-1].x,points[i].y-points[i-1].y]),normal=perpendicular2(dir);return {x,y,nx:normal[0],ny:normal[1]};}target-=len;}return null;}
function buildCamera(width,height){const dir=[Math.sin(camera.yaw)*Math.cos(camera.pitch),Math.sin(camera.pitch),Math.cos(camera.yaw)*Math.cos(camera.pitch)],position=[camera.pivot[0]+dir[0]*camera.distance,camera.pivot[1]+dir[1]*camera.distance,camera.pivot[2]+dir[2]*camera.distance],forward=normalize(subtract(camera.focus,position));let right=cross(forward,[0,1,0]);right=length(right)>1e-6?normalize(right):[1,0,0];const up=normalize(cross(right,forward));return {position,forward,right,up,focal:(height*0.5)/Math.tan(camera.fov*0.5)};}
function project(worldPoint,cam,width,height){const rel=subtract(worldPoint,cam.position),cx=dot(rel,cam.right),cy=dot(rel,cam.up),cz=dot(rel,cam.forward);if(cz<=0.0001)return {x:0,y:0,z:cz};return {x:width*0.5+(cx*cam.focal)/cz,y:height*0.5-(cy*cam.focal)/cz,z:cz};}
function projectFlatPoints(flatPoints,cam,width,height){const points=[];for(let i=0;i+2<flatPoints.length;i+=3){const p=project([flatPoints[i],flatPoints[i+1],flatPoints[i+2]],cam,width,height);if(p.z>0.01)points.push(p);}return points;}
function baseShadeColor(faceId){const light=normalize([0.42,0.84,0.35]);const stat=faceStats.get(faceId);const faceNormal=stat?normalize(stat.normal):[0,0,1];const intensity=0.38+0.62*Math.max(0,dot(faceNormal,light));const base=[216,222,230];return 'rgb('+Math.round(clamp(base[0]*intensity,0,255))+','+Math.round(clamp(base[1]*intensity,0,255))+','+Math.round(clamp(base[2]*intensity,0,255))+')';}
function selectionFillColor(tri){if(tri.isPrimary&&tri.isSecondary)return 'rgb(255,215,162)';if(tri.isPrimary)return 'rgb(156,221,165)';if(tri.isSecondary)return 'rgb(170,204,255)';return tri.fill;}
function uniqueFaces(record){const result=[],seen=new Set();for(const id of [...(record.primaryFaceIds||[]),...(record.secondaryFaceIds||[])]){if(!seen.has(id)){seen.add(id);result.push(id);}}return result;}
function createBoundsAccumulator(){return {valid:false,min:[Infinity,Infinity,Infinity],max:[-Infinity,-Infinity,-Infinity],normal:[0,0,0]};}
function addFaceBounds(bounds,faceIds){for(const faceId of faceIds){const stat=faceStats.get(faceId);if(!stat)continue;expandBounds(bounds,stat.min);expandBounds(bounds,stat.max);const n=normalize(stat.normal);bounds.normal[0]+=n[0];bounds.normal[1]+=n[1];bounds.normal[2]+=n[2];}}
function addOverlayBounds(bounds,segments,markers){for(const segment of segments){const pts=segment.points||[];for(let i=0;i+2<pts.length;i+=3)expandBounds(bounds,[pts[i],pts[i+1],pts[i+2]]);}for(const marker of markers){if(Array.isArray(marker.position)&&marker.position.length>=3)expandBounds(bounds,marker.position);}}
function expandBounds(bounds,point){bounds.valid=true;bounds.min[0]=Math.min(bounds.min[0],point[0]);bounds.min[1]=Math.min(bounds.min[1],point[1]);bounds.min[2]=Math.min(bounds.min[2],point[2]);bounds.max[0]=Math.max(bounds.max[0],point[0]);bounds.max[1]=Math.max(bounds.max[1],point[1]);bounds.max[2]=Math.max(bounds.max[2],point[2]);}
function finalizeBounds(bounds){if(!bounds.valid)return null;return {center:midpoint(bounds.min,bounds.max),radius:Math.max(length(subtract(bounds.max,bounds.min))*0.5,0.1),normal:bounds.normal};}
function fullModelBounds(){if(!mesh||!Array.isArray(mesh.boundsMin)||!Array.isArray(mesh.boundsMax))return null;return {center:midpoint(mesh.boundsMin,mesh.boundsMax),radius:Math.max(length(subtract(mesh.boundsMax,mesh.boundsMin))*0.5,0.1),normal:defaultViewDir.slice()};}
function vertexAt(verts,index){const i=index*3;return [verts[i+0],verts[i+1],verts[i+2]];}
function midpoint(a,b){return [(a[0]+b[0])*0.5,(a[1]+b[1])*0.5,(a[2]+b[2])*0.5];}
function updateBounds(min,max,p){min[0]=Math.min(min[0],p[0]);min[1]=Math.min(min[1],p[1]);min[2]=Math.min(min[2],p[2]);max[0]=Math.max(max[0],p[0]);max[1]=Math.max(max[1],p[1]);max[2]=Math.max(max[2],p[2]);}
function subtract(a,b){return [a[0]-b[0],a[1]-b[1],a[2]-b[2]];}
function dot(a,b){return a[0]*b[0]+a[1]*b[1]+a[2]*b[2];}
function cross(a,b){return [a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]];}
function length(v){return Math.hypot(v[0],v[1],v[2]);}
function normalize(v){const len=length(v);return len<=1e-8?[0,0,1]:[v[0]/len,v[1]/len,v[2]/len];}
function normalize2(v){const len=Math.hypot(v[0],v[1]);return len<=1e-8?[0,-1]:[v[0]/len,v[1]/len];}
function perpendicular2(v){return normalize2([-v[1],v[0]]);}
function lerp(a,b,t){return a+(b-a)*t;}
function clamp(v,min,max){return Math.min(max,Math.max(min,v));}
function escapeHtml(text){return String(text??'').replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;');}
})();
</script>
</body>
</html>
""";
    }

    private static string H(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
    }

    /// <summary>
    /// Root of the serialized JSON. Mesh is null when the mesh was rejected, and Records holds one
    /// entry per report row, not per input record.
    /// </summary>
    private sealed class ReportPayload
    {
        public required ReportMeta Meta { get; init; }
        public ViewerMeshPayload? Mesh { get; init; }
        public required List<ReportRecordPayload> Records { get; init; }
    }

    private sealed class ReportMeta
    {
        public string ModelName { get; init; } = string.Empty;
        public string ModelPath { get; init; } = string.Empty;
        public string StartedAt { get; init; } = string.Empty;
        public string ExportedAt { get; init; } = string.Empty;
        public bool UseJapanese { get; init; }
    }

    /// <summary>
    /// Vertices are flat x, y, z floats, Indices hold three vertex indices per triangle, and
    /// TriFaceIds give one face id per triangle. The bounds are two three-float corners.
    /// </summary>
    private sealed class ViewerMeshPayload
    {
        public float[] Vertices { get; init; } = Array.Empty<float>();
        public int[] Indices { get; init; } = Array.Empty<int>();
        public int[] TriFaceIds { get; init; } = Array.Empty<int>();
        public float[] BoundsMin { get; init; } = Array.Empty<float>();
        public float[] BoundsMax { get; init; } = Array.Empty<float>();
    }

    /// <summary>
    /// Id is the report row number starting at 1, not MeasureRecord.Id. The face-id arrays are what
    /// the report can highlight for this row.
    /// </summary>
    private sealed class ReportRecordPayload
    {
        public int Id { get; init; }
        public string Kind { get; init; } = string.Empty;
        public string TypeText { get; init; } = string.Empty;
        public string ValueText { get; init; } = string.Empty;
        public string TargetText { get; init; } = string.Empty;
        public string SummaryText { get; init; } = string.Empty;
        public string Memo { get; init; } = string.Empty;
        public string CreatedAt { get; init; } = string.Empty;
        public int[] PrimaryFaceIds { get; init; } = Array.Empty<int>();
        public int[] SecondaryFaceIds { get; init; } = Array.Empty<int>();
        /// <summary>
        /// These two are settable because the overlay code fills them after construction. They stay
        /// null, and serialize as null, when no camera hint could be derived.
        /// </summary>
        public float[]? PreferredViewDir { get; set; }
        public float[]? PreferredTarget { get; set; }
        public List<ReportOverlaySegmentPayload> OverlaySegments { get; init; } = new();
        public List<ReportOverlayMarkerPayload> OverlayMarkers { get; init; } = new();
    }

    /// <summary>
    /// Points are flat x, y, z triples: two points for a straight segment, any number for a
    /// polyline. A non-empty LabelText with LabelAtEnd set asks for the label at the final point.
    /// </summary>
    private sealed class ReportOverlaySegmentPayload
    {
        public float[] Points { get; init; } = Array.Empty<float>();
        public string Color { get; init; } = StraightColor;
        public float Thickness { get; init; } = 2f;
        public string LabelText { get; init; } = string.Empty;
        public bool LabelAtEnd { get; init; }
    }

    /// <summary>
    /// Position is one x, y, z triple. Radius is in pixels, as BuildViewOverlay passes it straight
    /// to RadiusPixels.
    /// </summary>
    private sealed class ReportOverlayMarkerPayload
    {
        public float[] Position { get; init; } = Array.Empty<float>();
        public float Radius { get; init; } = 4.5f;
        public string StrokeColor { get; init; } = StraightColor;
        public string FillColor { get; init; } = "#ffffff";
    }
}
