using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Windows.Forms;

namespace StepGeomChecker;

/// <summary>
/// Measurement records of the open model (its session, saved as it changes), their overlays in the
/// view, the results window, the HTML report and the close warning.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>The overlay last handed to the view: the active one plus the edge hover preview.</summary>
    private MeasurementOverlayData? _shownMeasurementOverlay;
    /// <summary>True while the faces of a record are highlighted in the view.</summary>
    private bool _measurementRecordHighlightActive;
    private bool _refreshingMeasurementOverlayLabels;

    // ---- Session ----

    /// <summary>
    /// Returns the measurement session of the loaded model, switching to it when another model was
    /// loaded: a session already met in this run, else the one stored for the model, else a new
    /// one. Null while no model is loaded. Called when a model opens and before every use.
    /// </summary>
    private MeasurementSession? EnsureMeasurementSessionForCurrentModel()
    {
        string modelPath = _loadedPath ?? "";
        string identity = GetMeasurementModelIdentity(modelPath);
        if (string.IsNullOrWhiteSpace(identity))
            return null;
        if (_measurementSession != null &&
            string.Equals(_measurementSessionModelIdentity, identity, StringComparison.OrdinalIgnoreCase))
            return _measurementSession;

        if (!_measurementSessionsByIdentity.TryGetValue(identity, out MeasurementSession? session))
        {
            if (MeasurementSessionJsonStore.TryLoad(identity, out MeasurementSession? loaded, out string detail) && loaded != null)
            {
                session = loaded;
                Log($"[MeasureSessionStore] restored model='{loaded.ModelName}' detail={detail}");
            }
            else
            {
                session = new MeasurementSession(identity, modelPath, GetMeasurementModelName(modelPath));
            }
            _measurementSessionsByIdentity[identity] = session;
        }

        _measurementSession = session;
        _measurementSessionModelIdentity = identity;
        SyncMeasurementResultsForm();
        return session;
    }

    private string GetMeasurementModelName(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            return "";
        return Path.GetFileName(modelPath.Trim());
    }

    /// <summary>
    /// Adds the record to the model's session (an equivalent record is replaced in place), saves
    /// the session and selects the record in the results window.
    /// </summary>
    private void AddMeasurementRecord(MeasureRecord record)
    {
        MeasurementSession? session = EnsureMeasurementSessionForCurrentModel();
        if (session == null)
        {
            Log("[Measure] not recorded: no model loaded");
            return;
        }

        MeasureRecord stored = session.AddOrUpdate(record, out bool replaced);
        Log($"[Measure] record {(replaced ? "replaced" : "added")} id={stored.Id} kind={stored.Kind} {stored.SummaryText}");
        PersistMeasurementSessionSnapshot(session);
        SyncMeasurementResultsForm(false, false, stored.Id);
    }

    /// <summary>
    /// Asks before closing while the session holds records not yet exported as HTML. They stay in
    /// the session file (saved at each change) either way; the answer decides whether the window
    /// closes.
    /// </summary>
    private bool ConfirmMeasurementSessionClose()
    {
        if (!HasUnsavedMeasurementSession())
            return true;

        DialogResult answer = MessageBox.Show(
            this,
            UiText(
                $"HTML出力していない計測結果が {_measurementSession!.Records.Count} 件あります。終了しますか？",
                $"There are {_measurementSession!.Records.Count} measurement results not exported as HTML. Close anyway?"),
            UiText("計測結果", "Measurement Results"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        return answer == DialogResult.Yes;
    }

    // ---- Records ----

    private int[] GetMeasurementScopePartIds()
    {
        // As in RecordLoopMeasurement: the hide-others part set while isolation is active, else
        // an empty scope.
        return _isHideOthersActive ? _hideOthersTargetPartIds ?? Array.Empty<int>() : Array.Empty<int>();
    }

    private MeasureRecord BuildDistanceRecord(int faceIdA, int faceIdB, MeasurementDistanceKind kind, float distanceMm, bool hasNormal, float normalDistanceMm,
        Vector3 pointA, Vector3 pointB, Vector3 normalPointA, Vector3 normalPointB, Vector3[]? edgePolylineA, Vector3[]? edgePolylineB,
        int[]? primaryFaceIds, int[]? secondaryFaceIds)
    {
        return new MeasureRecord
        {
            Kind = MeasurementKind.Distance,
            SummaryText = hasNormal ? $"{distanceMm:0.###} / {normalDistanceMm:0.###} mm" : $"{distanceMm:0.###} mm",
            TargetText = kind == MeasurementDistanceKind.EdgeToEdge
                ? $"face {faceIdA} edge -> face {faceIdB} edge"
                : $"face {faceIdA} -> {faceIdB}",
            CreatedAt = DateTime.Now,
            ScopePartIds = GetMeasurementScopePartIds(),
            PrimaryFaceIds = primaryFaceIds is { Length: > 0 } ? primaryFaceIds : new[] { faceIdA },
            SecondaryFaceIds = secondaryFaceIds is { Length: > 0 } ? secondaryFaceIds : new[] { faceIdB },
            Distance = new DistanceDetail
            {
                DistanceKind = kind,
                FaceIdA = faceIdA,
                FaceIdB = faceIdB,
                DistanceMm = distanceMm,
                PointA = pointA,
                PointB = pointB,
                HasNormalDistance = hasNormal,
                NormalDistanceMm = normalDistanceMm,
                NormalPointA = normalPointA,
                NormalPointB = normalPointB,
                EdgePolylineA = edgePolylineA,
                EdgePolylineB = edgePolylineB
            }
        };
    }

    /// <summary>
    /// primaryFaceIds / secondaryFaceIds default to the single faces A and B; circle centre
    /// distances pass the two coaxial face groups.
    /// </summary>
    private void RecordDistanceMeasurement(int faceIdA, int faceIdB, MeasurementDistanceKind kind, float distanceMm, bool hasNormal, float normalDistanceMm,
        Vector3 pointA, Vector3 pointB, Vector3 normalPointA, Vector3 normalPointB, Vector3[]? edgePolylineA, Vector3[]? edgePolylineB,
        int[]? primaryFaceIds = null, int[]? secondaryFaceIds = null)
    {
        AddMeasurementRecord(BuildDistanceRecord(faceIdA, faceIdB, kind, distanceMm, hasNormal, normalDistanceMm,
            pointA, pointB, normalPointA, normalPointB, edgePolylineA, edgePolylineB, primaryFaceIds, secondaryFaceIds));
    }

    private MeasureRecord BuildCircularRecord(int seedFaceId, int[] faceIds, float radiusMm, Vector3 axisPoint, Vector3 axisDir, Vector3? overlayAnchorPoint, bool isCornerR)
    {
        int[] ids = faceIds == null || faceIds.Length == 0 ? new[] { seedFaceId } : faceIds;
        var record = new MeasureRecord
        {
            Kind = isCornerR ? MeasurementKind.CornerR : MeasurementKind.Diameter,
            SummaryText = isCornerR ? $"R {radiusMm:0.###} mm" : $"Ø {radiusMm * 2f:0.###} mm",
            TargetText = $"face {seedFaceId}",
            CreatedAt = DateTime.Now,
            ScopePartIds = GetMeasurementScopePartIds(),
            PrimaryFaceIds = ids
        };
        if (isCornerR)
        {
            record.CornerR = new CornerRDetail
            {
                SeedFaceId = seedFaceId,
                FaceIds = ids,
                AxisPoint = axisPoint,
                AxisDir = axisDir,
                RadiusMm = radiusMm,
                HasOverlayAnchorPoint = overlayAnchorPoint.HasValue,
                OverlayAnchorPoint = overlayAnchorPoint ?? Vector3.Zero
            };
        }
        else
        {
            record.Diameter = new DiameterDetail
            {
                SeedFaceId = seedFaceId,
                CylinderFaceIds = ids,
                AxisPoint = axisPoint,
                AxisDir = axisDir,
                RadiusMm = radiusMm,
                DiameterMm = radiusMm * 2f,
                HasOverlayAnchorPoint = overlayAnchorPoint.HasValue,
                OverlayAnchorPoint = overlayAnchorPoint ?? Vector3.Zero
            };
        }
        return record;
    }

    /// <summary>The diameter twin of RecordCornerRMeasurement.</summary>
    private void RecordDiameterMeasurement(int seedFaceId, int[] faceIds, float radiusMm, Vector3 axisPoint, Vector3 axisDir, Vector3? overlayAnchorPoint = null)
    {
        AddMeasurementRecord(BuildCircularRecord(seedFaceId, faceIds, radiusMm, axisPoint, axisDir, overlayAnchorPoint, false));
    }

    private MeasureRecord BuildEdgeLengthRecord(int faceId, int[] faceIds, Vector3[] polyline, float lengthMm)
    {
        return new MeasureRecord
        {
            Kind = MeasurementKind.EdgeLength,
            SummaryText = $"L {lengthMm:0.###} mm",
            TargetText = $"face {faceId} edge",
            CreatedAt = DateTime.Now,
            ScopePartIds = GetMeasurementScopePartIds(),
            PrimaryFaceIds = faceIds is { Length: > 0 } ? faceIds : new[] { faceId },
            EdgeLength = new EdgeLengthDetail { LengthMm = lengthMm, EdgePolyline = polyline ?? Array.Empty<Vector3>() }
        };
    }

    private void RecordEdgeLengthMeasurement(int faceId, int[] faceIds, Vector3[] polyline, float lengthMm)
    {
        AddMeasurementRecord(BuildEdgeLengthRecord(faceId, faceIds, polyline, lengthMm));
    }

    /// <summary>
    /// With a circle remembered from the previous pick on another cylinder, records and shows the
    /// distance between the two axes from that circle to this one. False when there is no such
    /// circle, it is the same cylinder, or the axes give no distance.
    /// </summary>
    private bool TryRecordAndShowCircleCenterDistanceMeasurement(int faceId, int[] faceIds, Vector3 center, Vector3 axisDir, Vector3 hit)
    {
        if (!_measureHasPendingCircle)
            return false;
        int seedFaceId = _measurePendingCircleSeedFaceId;
        int[] seedFaceIds = _measurePendingCircleFaceIds;
        if (seedFaceId == faceId || Array.Exists(seedFaceIds, id => Array.IndexOf(faceIds ?? Array.Empty<int>(), id) >= 0))
            return false;
        if (!TryMeasureCircleCenterDistance(_measurePendingCircleAxisPoint, _measurePendingCircleAxisDir, _measurePendingCirclePickPoint,
                center, axisDir, hit, out float distanceMm, out Vector3 centerA, out Vector3 centerB))
            return false;

        Log($"[Measure] center-distance: face {seedFaceId} -> {faceId} = {distanceMm:0.###} mm");
        RecordDistanceMeasurement(seedFaceId, faceId, MeasurementDistanceKind.CenterToCenter, distanceMm, false, 0f,
            centerA, centerB, Vector3.Zero, Vector3.Zero, null, null, seedFaceIds, faceIds);
        ShowDistanceMeasurementOverlay(seedFaceId, faceId, MeasurementDistanceKind.CenterToCenter, distanceMm, false,
            centerA, centerB, 0f, Vector3.Zero, Vector3.Zero, null, null);
        SetStatus(BuildDistanceStatusText(MeasurementDistanceKind.CenterToCenter, distanceMm, false, 0f, seedFaceId, faceId));
        return true;
    }

    /// <summary>
    /// Records and shows the shortest distance from the pending edge to this one. False, with a
    /// failure status, when there is no pending edge or no distance.
    /// </summary>
    private bool TryRecordAndShowEdgeDistanceMeasurement(int faceId, int[] faceIds, Vector3[] polyline)
    {
        int firstFaceId = _measurePendingEdgeFaceId;
        Vector3[] firstPolyline = _measurePendingEdgePolyline;
        if (!_measureHasPendingEdge || !TryMeasureEdgeDistance(firstPolyline, polyline, out float distanceMm, out Vector3 pointA, out Vector3 pointB))
        {
            Log($"[Measure] edge-distance failed: face {firstFaceId} -> {faceId}");
            SetStatus(AppendMeasurementCancelHint(UiText("計測失敗: エッジ間距離を計算できません。", "Measure failed: could not compute the edge distance.")));
            return false;
        }

        Log($"[Measure] edge-distance: face {firstFaceId} -> {faceId} = {distanceMm:0.###} mm");
        RecordDistanceMeasurement(firstFaceId, faceId, MeasurementDistanceKind.EdgeToEdge, distanceMm, false, 0f,
            pointA, pointB, Vector3.Zero, Vector3.Zero, firstPolyline, polyline, _measurePendingEdgeFaceIds, faceIds);
        ShowDistanceMeasurementOverlay(firstFaceId, faceId, MeasurementDistanceKind.EdgeToEdge, distanceMm, false,
            pointA, pointB, 0f, Vector3.Zero, Vector3.Zero, firstPolyline, polyline);
        SetStatus(BuildDistanceStatusText(MeasurementDistanceKind.EdgeToEdge, distanceMm, false, 0f, firstFaceId, faceId));
        return true;
    }

    private float MeasurePolylineLength(Vector3[] poly)
    {
        float length = 0f;
        for (int i = 1; poly != null && i < poly.Length; i++)
            length += Vector3.Distance(poly[i - 1], poly[i]);
        return length;
    }

    /// <summary>The session's rule: the same points within tolerance, in either direction.</summary>
    private bool HaveSamePolyline(Vector3[] a, Vector3[] b, float tolerance)
        => MeasurementSession.HaveSamePolyline(a, b, tolerance);

    // ---- Status texts ----

    private string BuildMeasureSelectFirstTargetStatusText()
        => AppendMeasurementCancelHint(UiText(
            "計測: 面を選択してください。Shift+クリックでエッジ長さ。",
            "Measure: select a face. Shift+click measures an edge length."));

    private string BuildMeasureShiftEdgePickStatusText()
        => AppendMeasurementCancelHint(UiText(
            "計測: カーソル付近にエッジがありません。エッジの近くで Shift+クリックしてください。",
            "Measure: no edge near the cursor. Shift+click close to an edge."));

    private string BuildDistanceStatusText(MeasurementDistanceKind kind, float distance, bool hasNormal, float normalDistance, int faceIdA, int faceIdB)
    {
        string text = kind switch
        {
            MeasurementDistanceKind.CenterToCenter => UiText($"中心間距離: {distance:0.###} mm", $"Center distance: {distance:0.###} mm"),
            MeasurementDistanceKind.EdgeToEdge => UiText($"エッジ間距離: {distance:0.###} mm", $"Edge distance: {distance:0.###} mm"),
            // The labels follow the report's: the distance is the straight one, followed by the
            // normal one when it exists.
            _ when hasNormal => UiText($"距離: 直線 {distance:0.###} mm / 法線 {normalDistance:0.###} mm", $"Distance: straight {distance:0.###} mm / normal {normalDistance:0.###} mm"),
            _ => UiText($"距離: {distance:0.###} mm", $"Distance: {distance:0.###} mm"),
        };
        return AppendMeasurementCancelHint($"{text}  (face {faceIdA} -> {faceIdB})");
    }

    /// <summary>promptSecondEdge adds the hint that a click on a second edge measures the distance.</summary>
    private string BuildEdgeLengthStatusText(int faceId, float lengthMm, bool promptSecondEdge)
    {
        string text = UiText($"エッジ長さ: {lengthMm:0.###} mm  (face {faceId})", $"Edge length: {lengthMm:0.###} mm  (face {faceId})");
        if (promptSecondEdge)
            text += UiText("  2本目のエッジでエッジ間距離。", "  Click a second edge for the edge distance.");
        return AppendMeasurementCancelHint(text);
    }

    private string BuildLoopDimensionStatusText(int faceId, float perimeterMm, float areaMm2)
    {
        string area = areaMm2 > 0f ? $"{areaMm2:0.###} mm^2" : UiText("未取得", "N/A");
        return AppendMeasurementCancelHint(UiText(
            $"外周: {perimeterMm:0.###} mm / 面積: {area}  (face {faceId})",
            $"Perimeter: {perimeterMm:0.###} mm / Area: {area}  (face {faceId})"));
    }

    private string BuildLoopDimensionSummaryText(float perimeterMm, float areaMm2)
        => areaMm2 > 0f ? $"{perimeterMm:0.###} mm / {areaMm2:0.###} mm^2" : $"{perimeterMm:0.###} mm";

    // ---- Overlays ----

    /// <summary>Shows a record's overlay, drawn as the HTML report draws it.</summary>
    private void ShowMeasurementRecordOverlay(MeasureRecord record)
    {
        _activeMeasurementOverlay = MeasurementReportExporter.BuildViewOverlay(record, _sharedMesh, IsUiJapanese());
        ApplyMeasurementOverlayToView();
    }

    private void ShowDistanceMeasurementOverlay(int faceIdA, int faceIdB, MeasurementDistanceKind kind, float distanceMm, bool hasNormal, Vector3 pointA, Vector3 pointB,
        float normalDistanceMm, Vector3 normalPointA, Vector3 normalPointB, Vector3[]? edgePolylineA, Vector3[]? edgePolylineB)
    {
        ShowMeasurementRecordOverlay(BuildDistanceRecord(faceIdA, faceIdB, kind, distanceMm, hasNormal, normalDistanceMm,
            pointA, pointB, normalPointA, normalPointB, edgePolylineA, edgePolylineB, null, null));
    }

    /// <summary>isCornerR false shows a diameter, true a corner radius; anchor is the picked point.</summary>
    private void ShowCircularMeasurementOverlay(int faceId, int[] faceIds, float radiusMm, Vector3 center, Vector3 axisDir, bool isCornerR, Vector3 anchor)
    {
        ShowMeasurementRecordOverlay(BuildCircularRecord(faceId, faceIds, radiusMm, center, axisDir, anchor, isCornerR));
    }

    private void ShowSingleEdgeSelectionOverlay(int faceId, int[] faceIds, Vector3[] polyline, float lengthMm)
    {
        ShowMeasurementRecordOverlay(BuildEdgeLengthRecord(faceId, faceIds, polyline, lengthMm));
    }

    private void ShowLoopMeasurementOverlay(int faceId, int[] faceIds, Vector3[] loopPoints, float perimeterMm, float areaMm2)
    {
        ShowMeasurementRecordOverlay(new MeasureRecord
        {
            Kind = MeasurementKind.LoopDimension,
            PrimaryFaceIds = faceIds is { Length: > 0 } ? faceIds : new[] { faceId },
            LoopDimension = new LoopDimensionDetail { SeedFaceId = faceId, OuterLoopPolyline = loopPoints, PerimeterMm = perimeterMm, AreaMm2 = areaMm2 }
        });
    }

    private void ClearMeasurementOverlay()
    {
        _activeMeasurementOverlay = null;
        ApplyMeasurementOverlayToView();
    }

    /// <summary>
    /// Hands the active overlay, with the edge hover preview while measuring, to the DirectX view,
    /// which draws it over the model, and places its captions. The other views draw no overlay.
    /// </summary>
    private void ApplyMeasurementOverlayToView()
    {
        MeasurementOverlayData? overlay = _activeMeasurementOverlay;
        if (_measureMode && _measurePreviewEdgePolyline is { Length: >= 2 } preview)
        {
            var combined = new MeasurementOverlayData();
            if (overlay != null)
            {
                combined.Lines.AddRange(overlay.Lines);
                combined.Points.AddRange(overlay.Points);
            }
            for (int i = 1; i < preview.Length; i++)
                combined.Lines.Add(new Line3D { Start = preview[i - 1], End = preview[i], Color = Color.Gold, Thickness = 2.5f });
            overlay = combined;
        }
        _shownMeasurementOverlay = overlay;

        if (_meshView?.ViewControl is MeshViewDirectX dx)
        {
            if (overlay != null)
                dx.SetMeasurementOverlay(overlay);
            else
                dx.ClearMeasurementOverlay();
        }
        // The see-through canvas projects only through the DirectX view, which draws the overlay
        // itself, so it stays hidden; the captions are label controls on the view.
        if (_measurementOverlayCanvas != null)
            _measurementOverlayCanvas.Overlay = null;
        RefreshMeasurementOverlayLabels();
    }

    /// <summary>
    /// Places one caption per labelled overlay line beside the line's projected middle, on the
    /// DirectX view; captions left over are hidden.
    /// </summary>
    private void RefreshMeasurementOverlayLabels()
    {
        if (_refreshingMeasurementOverlayLabels)
            return;
        _refreshingMeasurementOverlayLabels = true;
        try
        {
            int used = 0;
            if (_meshView?.ViewControl is MeshViewDirectX dx && !dx.IsDisposed && _shownMeasurementOverlay is { } overlay)
            {
                foreach (Line3D line in overlay.Lines)
                {
                    if (string.IsNullOrWhiteSpace(line.LabelText) ||
                        !dx.TryProjectWorldToClient(line.Start, out PointF p0) ||
                        !dx.TryProjectWorldToClient(line.End, out PointF p1))
                        continue;

                    // The captions live on the view; SwitchRenderer disposes them before the view.
                    if (used == _measurementOverlayLabels.Count)
                    {
                        var created = new MeasurementOverlayLabel { Visible = false, Font = new Font(UiTheme.UiFont, FontStyle.Bold) };
                        dx.Controls.Add(created);
                        _measurementOverlayLabels.Add(created);
                    }
                    MeasurementOverlayLabel label = _measurementOverlayLabels[used++];
                    label.Text = line.LabelText;
                    label.AccentColor = line.Color;
                    Size text = TextRenderer.MeasureText(line.LabelText, label.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                    int width = text.Width + 14;
                    int height = text.Height + 8;
                    // Offset 14 px from the line's middle along its normal, kept 2 px inside the view.
                    float dxPx = p1.X - p0.X, dyPx = p1.Y - p0.Y;
                    float len = MathF.Max(0.001f, MathF.Sqrt(dxPx * dxPx + dyPx * dyPx));
                    float x = (p0.X + p1.X) * 0.5f - dyPx / len * 14f - width * 0.5f;
                    float y = (p0.Y + p1.Y) * 0.5f + dxPx / len * 14f - height * 0.5f;
                    x = MathF.Max(2f, MathF.Min(dx.ClientSize.Width - width - 2f, x));
                    y = MathF.Max(2f, MathF.Min(dx.ClientSize.Height - height - 2f, y));
                    label.SetBounds((int)MathF.Round(x), (int)MathF.Round(y), width, height);
                    if (!label.Visible)
                    {
                        label.Visible = true;
                        label.BringToFront();
                    }
                }
            }
            for (int i = used; i < _measurementOverlayLabels.Count; i++)
            {
                if (!_measurementOverlayLabels[i].IsDisposed && _measurementOverlayLabels[i].Visible)
                    _measurementOverlayLabels[i].Visible = false;
            }
        }
        finally
        {
            _refreshingMeasurementOverlayLabels = false;
        }
    }

    private void HideMeasurementOverlayLabels()
    {
        foreach (MeasurementOverlayLabel label in _measurementOverlayLabels)
        {
            if (!label.IsDisposed)
                label.Visible = false;
        }
    }

    /// <summary>Disposes the captions, before the view that holds them goes away.</summary>
    private void ClearMeasurementOverlayLabelControls()
    {
        foreach (MeasurementOverlayLabel label in _measurementOverlayLabels)
        {
            try { label.Dispose(); } catch { }
        }
        _measurementOverlayLabels.Clear();
    }

    private void ClearMeasureEdgeHoverPreview()
    {
        if (_measurePreviewEdgeFaceId < 0 && _measurePreviewEdgePolyline.Length == 0)
            return;
        _measurePreviewEdgeFaceId = -1;
        _measurePreviewEdgePolyline = Array.Empty<Vector3>();
        ApplyMeasurementOverlayToView();
    }

    /// <summary>Highlights a record's faces in the DirectX view.</summary>
    private void ApplyMeasurementRecordSelection(int[] primaryFaceIds, int[] secondaryFaceIds)
    {
        if (_meshView?.ViewControl is not MeshViewDirectX d3d)
            return;
        var ids = new List<int>();
        foreach (int id in (primaryFaceIds ?? Array.Empty<int>()).Concat(secondaryFaceIds ?? Array.Empty<int>()))
        {
            if (id >= 0 && !ids.Contains(id))
                ids.Add(id);
        }
        d3d.ClearFaceHighlight();
        if (ids.Count > 0)
            d3d.SetTreeSelectionFaces(ids.ToArray());
        else
            d3d.ClearTreeSelection();
        _measurementRecordHighlightActive = ids.Count > 0;
    }

    /// <summary>Takes a shown record off the view: its overlay and its face highlight.</summary>
    private void ClearMeasurementRecordDisplay()
    {
        ClearMeasurementOverlay();
        if (!_measurementRecordHighlightActive)
            return;
        _measurementRecordHighlightActive = false;
        if (_meshView?.ViewControl is MeshViewDirectX d3d)
            d3d.ClearTreeSelection();
    }

    // ---- Results window ----

    private void OpenMeasurementResultsForm()
    {
        EnsureMeasurementSessionForCurrentModel();
        if (_measurementResultsForm == null || _measurementResultsForm.IsDisposed)
        {
            var form = new MeasurementResultsForm(IsUiJapanese());
            form.RecordSelected += record =>
            {
                ApplyMeasurementRecordSelection(record.PrimaryFaceIds, record.SecondaryFaceIds);
                ShowMeasurementRecordOverlay(record);
                SetStatus($"{MeasurementReportExporter.GetKindText(record, IsUiJapanese())}: {record.SummaryText}  ({record.TargetText})");
            };
            form.MemoEdited += (record, memo) =>
            {
                MeasurementSession? session = _measurementSession;
                if (session == null || !session.UpdateMemo(record, memo))
                    return;
                PersistMeasurementSessionSnapshot(session);
                SyncMeasurementResultsForm(false, false, record.Id);
            };
            form.DeleteRequested += record =>
            {
                MeasurementSession? session = _measurementSession;
                if (session == null)
                    return;
                session.Remove(record);
                Log($"[Measure] record deleted id={record.Id}");
                PersistMeasurementSessionSnapshot(session);
                ClearMeasurementRecordDisplay();
                SyncMeasurementResultsForm(false, true, -1);
            };
            form.FormClosed += (_, __) =>
            {
                if (_measurementResultsForm == form)
                    _measurementResultsForm = null;
            };
            _measurementResultsForm = form;
            form.Show(this);
        }
        SyncMeasurementResultsForm(true, false, -1);
    }

    /// <summary>
    /// Shows the current session's records in the results window when it is open. activate brings
    /// the window forward; clearSelection drops its selection; otherwise selectRecordId, when 0 or
    /// more, is selected, else the selection is kept.
    /// </summary>
    private void SyncMeasurementResultsForm(bool activate = false, bool clearSelection = false, int selectRecordId = -1)
    {
        MeasurementResultsForm? form = _measurementResultsForm;
        if (form == null || form.IsDisposed)
            return;
        int select = clearSelection ? -1 : selectRecordId >= 0 ? selectRecordId : form.SelectedRecord?.Id ?? -1;
        MeasurementSession? session = _measurementSession;
        form.SetRecords(session?.ModelName ?? "", session?.Records ?? new List<MeasureRecord>(), select);
        if (activate)
            form.Activate();
    }

    // ---- HTML report ----

    private void ExportMeasurementHtmlFromUi()
    {
        MeasurementSession? session = EnsureMeasurementSessionForCurrentModel();
        if (session == null || session.Records.Count == 0)
        {
            MessageBox.Show(this, UiText("出力する計測結果がありません。", "There are no measurement results to export."),
                UiText("計測HTML出力", "Measurement HTML Export"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string modelName = Path.GetFileNameWithoutExtension(session.ModelName);
        using var dialog = new SaveFileDialog
        {
            Filter = "HTML (*.html)|*.html",
            DefaultExt = "html",
            FileName = (string.IsNullOrWhiteSpace(modelName) ? "measurement" : modelName) + "_measurements.html",
            InitialDirectory = Path.GetDirectoryName(_lastMeasurementHtmlPath ?? _loadedPath ?? "") ?? "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        TryExportMeasurementHtml(dialog.FileName);
    }

    /// <summary>
    /// Writes the session's report (with the configured and the hide-others scope weights when
    /// known) and marks the session saved. False, after telling the user, when writing fails.
    /// </summary>
    private bool TryExportMeasurementHtml(string outputPath)
    {
        MeasurementSession? session = EnsureMeasurementSessionForCurrentModel();
        if (session == null)
            return false;

        PartWeightProfile? profile = _partWeightProfile;
        string? configuredWeightText = null;
        string? scopeWeightText = null;
        if (profile != null)
        {
            var configured = ComputeConfiguredPartWeightTotal(profile);
            if (configured.computedCount > 0)
                configuredWeightText = $"{configured.totalKg:0.###} kg";
            PartWeightSummary scope = _isHideOthersActive ? ComputeNodeWeightSummary(_hideOthersSourceNode, profile) : default;
            if (scope.ComputedCount > 0)
                scopeWeightText = $"{scope.TotalKg:0.###} kg";
        }

        try
        {
            MeasurementReportExporter.ExportHtml(outputPath, session, _sharedMesh, IsUiJapanese(), session.Records, configuredWeightText, scopeWeightText);
        }
        catch (Exception ex)
        {
            Log("[MeasureHtml] export failed: " + ex.Message);
            MessageBox.Show(this, ex.Message, UiText("計測HTML出力", "Measurement HTML Export"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        _lastMeasurementHtmlPath = outputPath;
        session.MarkSaved();
        PersistMeasurementSessionSnapshot(session);
        Log($"[MeasureHtml] exported '{outputPath}' records={session.Records.Count}");
        SetStatus(UiText("計測HTMLを出力しました: ", "Measurement HTML exported: ") + outputPath);
        return true;
    }
}
