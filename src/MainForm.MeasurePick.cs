/*
 * Turns viewer clicks in measure mode into measurements: an outside click or double-click clears
 * or keeps the selection, a first face pick is resolved off the UI thread into a diameter or
 * corner radius, a Shift pick takes an edge length, and a second pick yields an edge-to-edge or
 * face-to-face distance. A shared counter, _measureRequestSeq, is bumped by most picks, so a
 * background result that returns after a newer pick is dropped. Fields such as
 * _measureHasFirstFace, _measureFirstFaceId and the group id arrays carry the selection from one
 * click to the next. The rest keeps trackbars and numeric boxes in sync for angle, opacity and
 * explode, builds exploded vertex positions, and supplies geometry helpers for planar offsets, ray
 * picks, the native coaxial cylinder query, range growth and unique face id collection.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Acts as a state machine over successive picks: a null pick is a click off the mesh, a
        /// negative FaceId is a hit with no face, and after that the branch depends on whether a
        /// first target, and whether a pending edge, is already held. After each await it checks
        /// again that the form, the mode, the request number and the selection are unchanged before
        /// it applies a result.
        /// </summary>
        private async void HandleMeasurePick(MeshPickInfo? info)
        {
            // Outside measure mode a pick changes nothing, not even the request counter.
            if (_measureMode == false)
            {
                return;
            }

            if (info.HasValue == false)
            {
                // Bumping the counter makes any cylinder or distance resolution still running in
                // the background drop its result.
                Interlocked.Increment(ref _measureRequestSeq);
                ForceSmokeOffForMeasure();
                long nowMs = Environment.TickCount64;
                // Two outside clicks count as a double-click when the second comes 0 to 450 ms
                // after the first. For example, clicks at 10000 and 10300 ms give 300 and clear
                // the selection, but 10000 and 10500 give 500 and only update the status. The
                // long.MinValue check comes first and short-circuits, so nowMs minus the sentinel
                // is never computed.
                bool isDoubleOutside = _measureLastNullPickMs != long.MinValue
                    && (nowMs - _measureLastNullPickMs) >= 0
                    && (nowMs - _measureLastNullPickMs) <= 450;
                // The time is stored after a detected double-click as well, so a third quick click
                // counts as another double-click.
                _measureLastNullPickMs = nowMs;
                if (isDoubleOutside)
                {
                    ResetCurrentMeasurementInteraction(BuildMeasureSelectFirstTargetStatusText(), true);
                    Log("[Measure] selection cleared by outside double-click");
                    return;
                }
                // A single outside click keeps an active highlight and only reminds the user how
                // to cancel it.
                if (HasMeasureSelection())
                {
                    SetStatus(AppendMeasurementCancelHint(UiText("計測: ハイライト中です。", "Measure: highlight active.")));
                    return;
                }
                SetStatus(BuildMeasureSelectFirstTargetStatusText());
                return;
            }

            MeshPickInfo p = info.Value;
            // Any hit on the mesh ends the outside-click pairing, so the next outside click starts
            // a new pair.
            _measureLastNullPickMs = long.MinValue;
            // A triangle with no face id cancels pending background work but leaves the
            // first-target fields as they were.
            if (p.FaceId < 0)
            {
                Interlocked.Increment(ref _measureRequestSeq);
                Log($"[Measure] ignored non-face pick tri={p.Tri}");
                SetStatus(BuildMeasureSelectFirstTargetStatusText());
                ApplyMeasureSelectionVisual(false);
                return;
            }

            if (_measureHasFirstFace == false)
            {
                // This number is compared after the await, so a later pick invalidates this one's
                // cylinder result.
                int requestSeq = Interlocked.Increment(ref _measureRequestSeq);
                // Control.ModifierKeys reads the keyboard state when this code runs, not when the
                // click happened.
                bool shiftEdgeRequested = ((Control.ModifierKeys & Keys.Shift) == Keys.Shift);
                if (shiftEdgeRequested)
                {
                    // For an edge the pick points stay zero because the edge is described by its
                    // polyline. The edge is also stored as the candidate for a following
                    // edge-to-edge pick.
                    if (TryResolveEdgePick(p, true, out int edgeFaceId, out int[] edgeFaceIds, out Vector3[] edgePolyline))
                    {
                        _measureHasFirstFace = true;
                        _measureFirstFaceId = edgeFaceId;
                        _measureSecondFaceId = -1;
                        _measureFirstPickPoint = Vector3.Zero;
                        _measureSecondPickPoint = Vector3.Zero;
                        _measureFirstFaceGroupIds = Array.Empty<int>();
                        _measureSecondFaceGroupIds = Array.Empty<int>();
                        ClearPendingCircularMeasurementCandidate();
                        RememberPendingEdgeMeasurementCandidate(edgeFaceId, edgeFaceIds, edgePolyline);
                        float edgeLength = MeasurePolylineLength(edgePolyline);
                        // A zero length, such as a one-point or collapsed polyline, is not
                        // recorded, but the overlay and status are still shown.
                        if (edgeLength > 0f)
                        {
                            RecordEdgeLengthMeasurement(edgeFaceId, edgeFaceIds, edgePolyline, edgeLength);
                        }
                        // The start and end are logged only when the polyline has at least two
                        // points, so it has distinct ends.
                        if (edgePolyline.Length >= 2)
                        {
                            Vector3 start = edgePolyline[0];
                            Vector3 end = edgePolyline[edgePolyline.Length - 1];
                            Log($"[Measure] first edge face={edgeFaceId} start=({start.X:0.###},{start.Y:0.###},{start.Z:0.###}) end=({end.X:0.###},{end.Y:0.###},{end.Z:0.###}) pts={edgePolyline.Length}");
                        }
                        ShowSingleEdgeSelectionOverlay(edgeFaceId, edgeFaceIds, edgePolyline, edgeLength);
                        SetStatus(BuildEdgeLengthStatusText(edgeFaceId, edgeLength, true));
                        ApplyMeasureSelectionVisual(false);
                        return;
                    }
                    // With Shift held and no edge resolved, no selection state is changed.
                    SetStatus(BuildMeasureShiftEdgePickStatusText());
                    ApplyMeasureSelectionVisual(false);
                    return;
                }

                // The plain face is selected and shown at once, before the cylinder check, so the
                // UI does not wait for the background work.
                _measureHasFirstFace = true;
                _measureFirstFaceId = p.FaceId;
                _measureSecondFaceId = -1;
                _measureFirstPickPoint = p.HitWorld;
                _measureSecondPickPoint = Vector3.Zero;
                _measureFirstFaceGroupIds = new[] { p.FaceId };
                _measureSecondFaceGroupIds = Array.Empty<int>();
                ClearPendingEdgeMeasurementCandidate();
                Log($"[Measure] first face={p.FaceId} hit=({p.HitWorld.X:0.###},{p.HitWorld.Y:0.###},{p.HitWorld.Z:0.###})");
                SetStatus(AppendMeasurementCancelHint(UiText($"計測: 1面目 faceId={p.FaceId}。2面目を選択してください。", $"Measure: first face {p.FaceId}. Select the second face.")));
                ApplyMeasureSelectionVisual(false);
                // After the background call, the result is dropped if the form is disposed,
                // measure mode is off, a newer pick bumped the counter, or the first-face
                // selection has changed. For example, picking face 12 and then quickly face 30
                // bumps the counter, so face 12's result is discarded.
                var resolved = await Task.Run(() => ResolveMeasureCylinderPick(p));
                if (IsDisposed)
                {
                    return;
                }
                if (_measureMode == false)
                {
                    return;
                }
                if (requestSeq != Volatile.Read(ref _measureRequestSeq))
                {
                    return;
                }
                // This check also catches selection changes made by paths that do not bump the
                // counter.
                if (_measureHasFirstFace == false || _measureFirstFaceId != p.FaceId || _measureSecondFaceId >= 0)
                {
                    return;
                }
                // When the face is not cylindrical it stays selected as a plain face, and only a
                // stale circular candidate is cleared.
                if (resolved.ok == false)
                {
                    ClearPendingCircularMeasurementCandidate();
                    return;
                }
                ResetMeasureSelectionState();
                // An empty or null coaxial group falls back to the single resolved face. The group
                // later makes the second-pick branch reject any face of the same cylinder.
                int[] ids = (resolved.groupIds == null || resolved.groupIds.Length == 0) ? new[] { resolved.faceId } : resolved.groupIds;
                _measureFirstFaceId = resolved.faceId;
                _measureFirstFaceGroupIds = ids;
                if (resolved.isCircularDiameter)
                {
                    // The pending seed is read before the calls below. If a center-to-center
                    // distance is recorded, the selection is rewritten as that seed followed by
                    // the current cylinder.
                    int seedFaceId = _measurePendingCircleSeedFaceId;
                    int[] seedFaceIds = _measurePendingCircleFaceIds;
                    Log($"[Measure] cylinder-DIA: face={resolved.faceId} dia={resolved.diameter:0.###} mm groupFaces={ids.Length}");
                    RecordDiameterMeasurement(resolved.faceId, ids, resolved.radius, resolved.center, resolved.axisDir, p.HitWorld);
                    if (TryRecordAndShowCircleCenterDistanceMeasurement(resolved.faceId, ids, resolved.center, resolved.axisDir, p.HitWorld))
                    {
                        _measureFirstFaceId = seedFaceId;
                        _measureSecondFaceId = resolved.faceId;
                        _measureFirstFaceGroupIds = seedFaceIds;
                        _measureSecondFaceGroupIds = ids;
                    }
                    else
                    {
                        // When no center distance is available, only the diameter overlay and
                        // status are shown. The false flag marks this as the diameter form of the
                        // overlay, and the corner-R path below passes true.
                        ShowCircularMeasurementOverlay(resolved.faceId, ids, resolved.radius, resolved.center, resolved.axisDir, false, p.HitWorld);
                        SetStatus(AppendMeasurementCancelHint(UiText($"直径: {resolved.diameter:0.###} mm  (face {resolved.faceId})", $"Diameter: {resolved.diameter:0.###} mm  (face {resolved.faceId})")));
                    }
                    // The current cylinder is stored as the circular candidate in both outcomes,
                    // so it is there for the next circular pick.
                    RememberPendingCircularMeasurementCandidate(resolved.faceId, ids, resolved.center, resolved.axisDir, p.HitWorld);
                }
                else
                {
                    ClearPendingCircularMeasurementCandidate();
                    Log($"[Measure] corner-R: face={resolved.faceId} r={resolved.radius:0.###} mm groupFaces={_measureFirstFaceGroupIds.Length}");
                    RecordCornerRMeasurement(resolved.faceId, ids, resolved.radius, resolved.center, resolved.axisDir, p.HitWorld);
                    ShowCircularMeasurementOverlay(
                        resolved.faceId,
                        ids,
                        resolved.radius,
                        resolved.center,
                        resolved.axisDir,
                        true,
                        p.HitWorld);
                    SetStatus(AppendMeasurementCancelHint(UiText($"角R: {resolved.radius:0.###} mm  (face {resolved.faceId})", $"Corner R: {resolved.radius:0.###} mm  (face {resolved.faceId})")));
                }

                ApplyMeasureSelectionVisual(false);
                return;
            }

            // While an edge is pending, the next pick must resolve to a second edge. Shift is not
            // checked here, and a failed resolve keeps the pending edge.
            if (_measureHasPendingEdge)
            {
                if (!TryResolveEdgePick(p, true, out int secondEdgeFaceId, out int[] secondEdgeFaceIds, out Vector3[] secondEdgePolyline))
                {
                    SetStatus(AppendMeasurementCancelHint(UiText("計測: 2本目のエッジを選択してください。", "Measure: select the second edge.")));
                    ApplyMeasureSelectionVisual(false);
                    return;
                }
                // The same face together with a polyline matching within 0.001 counts as the same
                // edge and is refused.
                if (_measurePendingEdgeFaceId == secondEdgeFaceId
                    && HaveSamePolyline(_measurePendingEdgePolyline, secondEdgePolyline, 0.001f))
                {
                    SetStatus(AppendMeasurementCancelHint(UiText("計測: 別のエッジを選択してください。", "Measure: select a different edge.")));
                    ApplyMeasureSelectionVisual(false);
                    return;
                }
                // The second edge is measured first, and then every selection and candidate is
                // cleared, so the next pick starts over.
                _measureSecondFaceId = secondEdgeFaceId;
                _measureHasFirstFace = false;
                _measureSecondFaceGroupIds = Array.Empty<int>();
                TryRecordAndShowEdgeDistanceMeasurement(secondEdgeFaceId, secondEdgeFaceIds, secondEdgePolyline);
                ResetMeasureSelectionState();
                ClearPendingEdgeMeasurementCandidate();
                ClearPendingCircularMeasurementCandidate();
                ApplyMeasureSelectionVisual(false);
                return;
            }

            int firstFaceId = _measureFirstFaceId;
            // A second pick on the first face or any face of its coaxial group is refused. For
            // example, with a group of 12 and 13, picking 13 only asks for a different face and
            // leaves the first selection in place.
            if (firstFaceId == p.FaceId
                || (_measureFirstFaceGroupIds != null && Array.IndexOf(_measureFirstFaceGroupIds, p.FaceId) >= 0))
            {
                SetStatus(AppendMeasurementCancelHint(UiText("計測: 別の面を選択してください。", "Measure: select a different face.")));
                ApplyMeasureSelectionVisual(false);
                return;
            }
            // Unlike the refused case above, an accepted second face bumps the counter and clears
            // both candidates before the distance work starts.
            int secondRequestSeq = Interlocked.Increment(ref _measureRequestSeq);
            ClearPendingCircularMeasurementCandidate();
            ClearPendingEdgeMeasurementCandidate();
            _measureSecondFaceId = p.FaceId;
            _measureSecondPickPoint = p.HitWorld;
            _measureHasFirstFace = false;
            _measureSecondFaceGroupIds = new[] { p.FaceId };
            Log($"[Measure] second face={p.FaceId} hit=({p.HitWorld.X:0.###},{p.HitWorld.Y:0.###},{p.HitWorld.Z:0.###})");
            SetStatus(AppendMeasurementCancelHint(UiText($"計測: face {firstFaceId} -> {p.FaceId} を計算中...", $"Measure: calculating face {firstFaceId} -> {p.FaceId} ...")));
            ApplyMeasureSelectionVisual(false);
            // The pick points are copied into locals so the background lambda does not read fields
            // that the UI thread may change meanwhile.
            Vector3 firstPickPoint = _measureFirstPickPoint;
            Vector3 secondPickPoint = p.HitWorld;
            var measured = await Task.Run(() => ResolveMeasureDistancePick(firstFaceId, p.FaceId, firstPickPoint, secondPickPoint));
            if (IsDisposed)
            {
                return;
            }
            if (_measureMode == false)
            {
                return;
            }
            if (secondRequestSeq != Volatile.Read(ref _measureRequestSeq))
            {
                return;
            }
            // This adds to the counter check: a result is applied only while the second face is
            // still the one this call measured.
            if (_measureSecondFaceId != p.FaceId)
            {
                return;
            }
            // On success the same distance values go to the measurement record, the overlay and
            // the status text. The normal distance is passed along with hasNormal so each of them
            // can tell whether it applies.
            if (measured.ok)
            {
                Log($"[Measure] face-distance: face {measured.firstFaceId} -> {measured.secondFaceId} = {measured.distance:0.###} mm normal={measured.normalDistance:0.###} hasNormal={measured.hasNormal} p1=({measured.fullP1.X:0.###},{measured.fullP1.Y:0.###},{measured.fullP1.Z:0.###}) p2=({measured.fullP2.X:0.###},{measured.fullP2.Y:0.###},{measured.fullP2.Z:0.###}) np1=({measured.normalP1.X:0.###},{measured.normalP1.Y:0.###},{measured.normalP1.Z:0.###}) np2=({measured.normalP2.X:0.###},{measured.normalP2.Y:0.###},{measured.normalP2.Z:0.###})");
                RecordDistanceMeasurement(measured.firstFaceId, measured.secondFaceId, MeasurementDistanceKind.Straight, measured.distance, measured.hasNormal, measured.normalDistance, measured.fullP1, measured.fullP2, measured.normalP1, measured.normalP2, null, null);
                ShowDistanceMeasurementOverlay(measured.firstFaceId, measured.secondFaceId, MeasurementDistanceKind.Straight, measured.distance, measured.hasNormal, measured.fullP1, measured.fullP2, measured.normalDistance, measured.normalP1, measured.normalP2, null, null);
                SetStatus(BuildDistanceStatusText(MeasurementDistanceKind.Straight, measured.distance, measured.hasNormal, measured.normalDistance, measured.firstFaceId, measured.secondFaceId));
            }
            else
            {
                Log($"[Measure] face-distance failed: face {measured.firstFaceId} -> {measured.secondFaceId}");
                SetStatus("計測失敗: face-face 距離を計算できません。");
            }
        }

        /// <summary>
        /// Runs through Task.Run from the first-pick branch. A failed query still returns
        /// isCircularDiameter true and a UnitX axis as fillers, and the caller ignores them because
        /// ok is false. The diameter is twice the radius, so r = 4.5 gives 9.
        /// </summary>
        private (bool ok, bool isCircularDiameter, int faceId, int[] groupIds, float radius, float diameter, Vector3 center, Vector3 axisDir) ResolveMeasureCylinderPick(MeshPickInfo pick)
        {
            if (!TryGetCoaxialCylinderFacesDetailed(pick.FaceId, pick.Tri, pick.HitWorld, out var coaxialIds, out var radius, out var center, out var axisDir))
            {
                return (false, true, pick.FaceId, Array.Empty<int>(), 0f, 0f, Vector3.Zero, Vector3.UnitX);
            }
            // An empty or null coaxial list falls back to the picked face, so the coverage
            // estimate always gets at least one face.
            int[] ids = coaxialIds == null || coaxialIds.Length == 0 ? new[] { pick.FaceId } : coaxialIds;
            bool isRound = true;
            if (TryEstimateCylinderCoverageByMesh(ids, center, axisDir, out float coverageRad))
            {
                // Faces covering at least 5.6 rad (about 321 degrees) of the circle are reported
                // as a hole or shaft diameter; anything lower is reported as a corner radius. When
                // the coverage cannot be estimated the face is treated as round.
                isRound = coverageRad >= 5.6f;
            }
            return (true, isRound, pick.FaceId, ids, radius, radius * 2f, center, axisDir);
        }

        /// <summary>
        /// Tries the fast parallel-plane check on the two pick points first and, if that fails, a
        /// general face-to-face distance. Either success also tries an extra normal distance, which
        /// may be absent. totalSw is stopped before the normal estimate, so it times only the
        /// straight distance. The planar path logs timing at 100 ms straight or 250 ms normal, and
        /// the general path at 250 ms for either.
        /// </summary>
        private (bool ok, int firstFaceId, int secondFaceId, float distance, bool hasNormal, float normalDistance,
            Vector3 fullP1, Vector3 fullP2, Vector3 normalP1, Vector3 normalP2)
            ResolveMeasureDistancePick(int firstFaceId, int secondFaceId, Vector3 firstPickPoint, Vector3 secondPickPoint)
        {
            Stopwatch totalSw = Stopwatch.StartNew();
            if (TryMeasureParallelPlanarFaceDistanceFromPickPoints(firstFaceId, secondFaceId, firstPickPoint, secondPickPoint,
                    out float planarDistance, out Vector3 planarP1, out Vector3 planarP2))
            {
                totalSw.Stop();
                Stopwatch planarNormalSw = Stopwatch.StartNew();
                bool hasPlanarNormal = TryEstimateAdditionalNormalDistance(firstFaceId, secondFaceId, planarDistance, planarP1, planarP2, out float planarNormalDistance, out Vector3 planarNormalP1, out Vector3 planarNormalP2);
                planarNormalSw.Stop();
                Log($"[Measure] planar-fast: face {firstFaceId}->{secondFaceId} dist={planarDistance:0.###} mm");
                if (totalSw.ElapsedMilliseconds >= 100L || planarNormalSw.ElapsedMilliseconds >= 250L)
                {
                    Log($"[Measure] timing: face {firstFaceId}->{secondFaceId} straight={totalSw.ElapsedMilliseconds}ms normal={planarNormalSw.ElapsedMilliseconds}ms hasNormal={hasPlanarNormal}");
                }
                return (true, firstFaceId, secondFaceId, planarDistance, hasPlanarNormal, planarNormalDistance, planarP1, planarP2, planarNormalP1, planarNormalP2);
            }
            if (TryMeasureFaceDistance(firstFaceId, secondFaceId, out float dist, out Vector3 fullP1, out Vector3 fullP2))
            {
                totalSw.Stop();
                Stopwatch normalSw = Stopwatch.StartNew();
                bool hasNormal = TryEstimateAdditionalNormalDistance(firstFaceId, secondFaceId, dist, fullP1, fullP2, out float normalDistance, out Vector3 normalP1, out Vector3 normalP2);
                normalSw.Stop();
                if (totalSw.ElapsedMilliseconds >= 250L || normalSw.ElapsedMilliseconds >= 250L)
                {
                    Log($"[Measure] timing: face {firstFaceId}->{secondFaceId} straight={totalSw.ElapsedMilliseconds}ms normal={normalSw.ElapsedMilliseconds}ms hasNormal={hasNormal}");
                }
                return (true, firstFaceId, secondFaceId, dist, hasNormal, normalDistance, fullP1, fullP2, normalP1, normalP2);
            }
            totalSw.Stop();
            if (totalSw.ElapsedMilliseconds >= 250L)
            {
                Log($"[Measure] timing: face {firstFaceId}->{secondFaceId} straight={totalSw.ElapsedMilliseconds}ms failed");
            }
            // On failure ok is false and every distance and point is zero. The caller then logs
            // the failure and changes only the status.
            return (false, firstFaceId, secondFaceId, 0f, false, 0f, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero);
        }

        /// <summary>
        /// _syncAngle blocks re-entry: if writing the numeric box raises a change event that leads
        /// back here, the echo returns at once. The finally block clears the flag even when a step
        /// throws, so syncing does not stay blocked.
        /// </summary>
        private void ApplyAngleFromTrack()
        {
            if (_syncAngle)
            {
                return;
            }
            _syncAngle = true;
            try
            {
                int v = _trkAngle.Value;
                // Writing only when the values differ avoids an extra change event.
                if (_numAngle.Value != v)
                {
                    _numAngle.Value = v;
                }
                ApplyAngleToMeshView(v);
            }
            finally
            {
                _syncAngle = false;
            }
        }

        private void ApplyAngleFromNumeric()
        {
            if (_syncAngle)
            {
                return;
            }
            _syncAngle = true;
            try
            {
                // NumericUpDown.Value is a decimal, and the cast truncates, so 12.7 becomes 12.
                // Assigning a trackbar value outside its Minimum and Maximum throws, and the
                // finally block still releases the flag.
                int v = (int)_numAngle.Value;
                if (_trkAngle.Value != v)
                {
                    _trkAngle.Value = v;
                }
                ApplyAngleToMeshView(v);
            }
            finally
            {
                _syncAngle = false;
            }
        }

        private void ApplyAngleToMeshView(int deg)
        {
            // The label is updated even when no mesh is applied, so it always matches the
            // controls.
            UpdateAngleLabel(deg);
            if (_viewMeshApplied == false)
            {
                return;
            }
            _meshView.PatchGrowAngleDeg = deg;
            // Any exception from the rebuild is discarded, so FocusView still runs.
            try
            {
                _meshView.RebuildSelectionPatch(true);
            }
            catch
            {
            }
            _meshView.FocusView();
        }

        private void UpdateAngleLabel(int deg)
        {
            _lblAngle.Text = $"{deg}°";
        }

        private void ApplyOpacityFromTrack()
        {
            // Uses the same guard pattern as angle syncing with its own flag, so angle, opacity
            // and explode edits never block each other.
            if (_syncOpacity) return;
            _syncOpacity = true;
            try
            {
                int v = _trkOpacity.Value;
                if (_numOpacity.Value != v) _numOpacity.Value = v;
                ApplyViewVisualOptions();
            }
            finally
            {
                _syncOpacity = false;
            }
        }
        private void ApplyOpacityFromNumeric()
        {
            if (_syncOpacity) return;
            _syncOpacity = true;
            try
            {
                int v = (int)_numOpacity.Value;
                if (_trkOpacity.Value != v) _trkOpacity.Value = v;
                ApplyViewVisualOptions();
            }
            finally
            {
                _syncOpacity = false;
            }
        }

        /// <summary>
        /// Exploding needs an idle UI and native side, an applied mesh and at least two parts. The
        /// slider and the numeric box also need the checkbox ticked. Export ignores the native busy
        /// flag and the part count.
        /// </summary>
        private void UpdateExplodeControlsEnabled()
        {
            bool canExplode = !_uiBusy && !_nativeBusy && _viewMeshApplied && _meshParts != null && _meshParts.PartCount >= 2;
            _chkExplode.Enabled = canExplode;
            _trkExplode.Enabled = canExplode && _chkExplode.Checked;
            _numExplode.Enabled = canExplode && _chkExplode.Checked;
            bool canExport = !_uiBusy && _viewMeshApplied;
            _btnExportSelected.Enabled = canExport;
        }

        private void ApplyExplodeFromTrack()
        {
            if (_syncExplode) return;
            _syncExplode = true;
            try
            {
                int v = _trkExplode.Value;
                if (_numExplode.Value != v) _numExplode.Value = v;
                ApplyExplodeToView();
            }
            finally
            {
                _syncExplode = false;
            }
        }
        private void ApplyExplodeFromNumeric()
        {
            if (_syncExplode) return;
            _syncExplode = true;
            try
            {
                int v = (int)_numExplode.Value;
                if (_trkExplode.Value != v) _trkExplode.Value = v;
                ApplyExplodeToView();
            }
            finally
            {
                _syncExplode = false;
            }
        }

        private void ApplyExplodeToView()
        {
            if (_viewMeshApplied == false) return;
            if (_meshParts == null) return;
            // Explode is active only when the box is ticked, there are two or more parts, and the
            // percentage is above 1e-6. For example, 0 out of 100 with the box ticked still counts
            // as off.
            bool wantOn = _chkExplode.Checked && _meshParts.PartCount >= 2;
            float pct = (float)_numExplode.Value / 100f;
            bool nextOn = wantOn && pct > 1e-6f;
            // structuralChange is true only when explode turns on or off. Moving from 30 to 40
            // while it is on rebuilds the display mesh but is not structural.
            bool structuralChange = nextOn != _explodeActive;
            _explodeActive = nextOn;
            _sharedMesh = BuildCurrentDisplayMeshForView();
            ApplySharedMeshToView(_sharedMesh, structuralChange);
        }

        /// <summary>
        /// Returns a shifted copy of the vertices, leaving mp.Verts untouched. Each part moves
        /// along the unit direction from the assembly center to its own center by diag*0.25*pct,
        /// with pct clamped to 0..1. For example, a bounds diagonal of 200 at pct 0.5 moves each
        /// part 25 units. The base bounds are used when known, and a diagonal below 1e-6 becomes 1.
        /// </summary>
        private float[] BuildExplodedVerts(StepBridgeNative.MeshParts mp, float pct01)
        {
            float[] positions = mp.Verts;
            float[] outV = new float[positions.Length];
            Array.Copy(positions, outV, positions.Length);
            Vector3 globalMin;
            Vector3 globalMax;
            if (_hasBaseBounds)
            {
                globalMin = _baseMeshMin;
                globalMax = _baseMeshMax;
            }
            else
            {
                ComputeBoundsFromVerts(positions, out globalMin, out globalMax);
            }
            Vector3 ext = globalMax - globalMin;
            float diag = ext.Length();
            if (diag < 1e-6f)
            {
                diag = 1f;
            }
            float scale = diag * 0.25f * MathF.Max(0f, MathF.Min(1f, pct01));
            Vector3 asm = mp.AssemblyCenter;
            StepBridgeNative.PartRange[] ranges = mp.Parts;
            for (int pi = 0; pi < ranges.Length; pi++)
            {
                StepBridgeNative.PartRange pr = ranges[pi];
                Vector3 dir = pr.Center - asm;
                // A part centred on the assembly gets a fixed direction derived from its index.
                // For example, pi = 1 gives 97%11-5 = 4, 57%11-5 = -3 and 33%11-5 = -5, so
                // (4,-3,-5). UnitX is used only if all three components are zero.
                if (dir.LengthSquared() < 1e-10f)
                {
                    int h = pi * 97 % 11 - 5;
                    int k = pi * 57 % 11 - 5;
                    int m = pi * 33 % 11 - 5;
                    dir = new Vector3(h, k, m);
                    if (dir.LengthSquared() < 1e-10f)
                    {
                        dir = Vector3.UnitX;
                    }
                }
                dir = Vector3.Normalize(dir);
                Vector3 off = dir * scale;
                // The vertex range is clamped to the array, so a range that runs past the end
                // shifts only the vertices that exist. When start is at or above end, nothing
                // moves.
                int vs = Math.Clamp(pr.VertexStart, 0, outV.Length / 3);
                int ve = Math.Clamp(pr.VertexStart + pr.VertexCount, 0, outV.Length / 3);
                for (int vi = vs; vi < ve; vi++)
                {
                    int j = vi * 3;
                    outV[j] += off.X;
                    outV[j + 1] += off.Y;
                    outV[j + 2] += off.Z;
                }
            }
            return outV;
        }

        /// <summary>
        /// Per-triangle face ids are returned only when there is exactly one per triangle,
        /// otherwise an empty array. For example, 300 indices make 100 triangles, so TriFaceIds
        /// must have length 100.
        /// </summary>
        private int[] GetSafeTriFaceIds(StepBridgeNative.MeshParts mp)
        {
            int triCount = mp.Indices.Length / 3;
            if (mp.TriFaceIds == null)
            {
                return Array.Empty<int>();
            }
            if (mp.TriFaceIds.Length != triCount)
            {
                return Array.Empty<int>();
            }
            return mp.TriFaceIds;
        }

        private static readonly Color PartsHighlightOrange = Color.Orange;
        /// <summary>
        /// This value is computed once, when the type is initialized.
        /// </summary>
        private static readonly bool s_preferClassicStepLoadForWin10Xeon = ComputePreferClassicStepLoadForWin10Xeon();

        /// <summary>
        /// Centers the first child of the busy overlay panel. Negative offsets are clamped to 0, so
        /// content larger than the panel stays at the top-left: a 500-wide child in a 400-wide
        /// panel gives -50, which becomes 0. Any exception is discarded.
        /// </summary>
        private void CenterBusyOverlayContent()
        {
            try
            {
                Control panel = FindBusyOverlayPanel(this);
                if (panel == null)
                {
                    return;
                }
                if (panel.Controls.Count <= 0)
                {
                    return;
                }
                Control c = panel.Controls[0];
                if (c == null)
                {
                    return;
                }
                int left = (panel.ClientSize.Width - c.Width) / 2;
                int top = (panel.ClientSize.Height - c.Height) / 2;
                if (left < 0)
                {
                    left = 0;
                }
                if (top < 0)
                {
                    top = 0;
                }
                c.Left = left;
                c.Top = top;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Projects the candidate onto face A's plane and requires the projection to lie inside
        /// face A. It then steps planeOffset along the normal and requires that point to lie inside
        /// face B. The reported distance is state.planeOffset itself, not a recomputed length. On
        /// failure startPoint still holds the projection.
        /// </summary>
        private bool TryMeasurePlanarOffsetFromFaceA(Vector3 candidatePoint, out float dist, out Vector3 startPoint, out Vector3 hitPoint, ref PlanarOffsetState state)
        {
            dist = 0f;
            hitPoint = Vector3.Zero;
            startPoint = ProjectPointToPlane(candidatePoint, state.centroidA, state.planeNormal);
            if (!IsPointInsideFaceMesh(state.faceIdA, startPoint, state.faceContainPlaneTolerance, state.faceContainEdgeTolerance))
                return false;
            Vector3 end = startPoint + state.planeNormal * state.planeOffset;
            if (!IsPointInsideFaceMesh(state.faceIdB, end, state.faceContainPlaneTolerance, state.faceContainEdgeTolerance))
                return false;
            dist = state.planeOffset;
            hitPoint = end;
            return true;
        }

        /// <summary>
        /// Mirrors the face A version. It starts on face B's plane and steps back against the
        /// normal onto face A, so hitPointA is the point on A.
        /// </summary>
        private bool TryMeasurePlanarOffsetFromFaceB(Vector3 candidatePoint, out float dist, out Vector3 hitPointA, out Vector3 startPointB, ref PlanarOffsetState state)
        {
            dist = 0f;
            hitPointA = Vector3.Zero;
            startPointB = ProjectPointToPlane(candidatePoint, state.centroidB, state.planeNormal);
            if (!IsPointInsideFaceMesh(state.faceIdB, startPointB, state.faceContainPlaneTolerance, state.faceContainEdgeTolerance))
                return false;
            Vector3 end = startPointB - state.planeNormal * state.planeOffset;
            if (!IsPointInsideFaceMesh(state.faceIdA, end, state.faceContainPlaneTolerance, state.faceContainEdgeTolerance))
                return false;
            dist = state.planeOffset;
            hitPointA = end;
            return true;
        }

        /// <summary>
        /// Casts from several start offsets along dir. A hit on the source face moves on to the
        /// next offset, and the first hit on any other face decides the result. That face must be
        /// the target, otherwise the ray is blocked and the method returns false. The distance is
        /// measured from startPoint, so an offset of 0.01 plus a hit at 9.99 gives 10.
        /// </summary>
        private bool TryRayHitTargetFace(Vector3 dir, out float dist, out Vector3 hit, ref RayPickState state)
        {
            dist = 0f; hit = Vector3.Zero;
            for (int t = 0; t < state.rayStartOffsets.Length; t++)
            {
                float offset = state.rayStartOffsets[t];
                Vector3 rayOrigin = state.startPoint + dir * offset;
                if (TryBRepPick(rayOrigin, dir, out int pickedFaceId, out Vector3 pickedPoint, out float pickedDistFromOrigin) && pickedFaceId != state.sourceFaceId)
                {
                    if (pickedFaceId != state.targetFaceId)
                        return false;
                    dist = pickedDistFromOrigin + offset;
                    hit = pickedPoint;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The native query runs under _nativeLock, taken and released in a try/finally, so a
        /// failing call cannot leave the lock held. A non-zero return code fails, and so does a
        /// radius that is not above zero, including NaN, because the test is negated. Failed calls
        /// keep the default outputs.
        /// </summary>
        private bool TryGetCoaxialCylinderFacesFromNative(int faceId, out int[] ids, out float rad, out Vector3 axisPoint, out Vector3 axisDir)
        {
            ids = Array.Empty<int>();
            rad = 0f;
            axisPoint = Vector3.Zero;
            axisDir = Vector3.UnitX;
            Monitor.Enter(_nativeLock);
            try
            {
                var tuple = StepBridgeNative.GetCoaxialCylinderFaces(_shape, faceId, 1024);
                int rc = tuple.Item1;
                int[] groupIds = tuple.Item3;
                float radVal = tuple.Item4;
                Vector3 axPoint = tuple.Item5;
                Vector3 axDir = tuple.Item6;
                if (rc != 0)
                {
                    return false;
                }
                if (!(radVal > 0f))
                {
                    return false;
                }
                ids = (groupIds == null || groupIds.Length == 0) ? new[] { faceId } : groupIds;
                rad = radVal;
                axisPoint = axPoint;
                axisDir = axDir;
                return true;
            }
            finally
            {
                Monitor.Exit(_nativeLock);
            }
        }

        /// <summary>
        /// The first sample sets both the axial range and the radial range to that value. Later
        /// samples only widen them.
        /// </summary>
        private static void ExtendAxialRadialRange(float t, float r, ref AxialRadialRange range)
        {
            if (!range.inited)
            {
                range.inited = true;
                range.minT = range.maxT = t;
                range.minR = range.maxR = r;
                return;
            }
            if (t < range.minT)
            {
                range.minT = t;
            }
            if (t > range.maxT)
            {
                range.maxT = t;
            }
            if (r < range.minR)
            {
                range.minR = r;
            }
            if (r > range.maxR)
            {
                range.maxR = r;
            }
        }

        /// <summary>
        /// The unsigned compare rejects negative and too-large indices in one test: -1 becomes a
        /// huge uint. A trailing partial triple in arr is not counted as a vertex.
        /// </summary>
        internal static bool TryReadVertex(float[] arr, int vi, out Vector3 p)
        {
            p = Vector3.Zero;
            int n = arr.Length / 3;
            if ((uint)vi >= (uint)n)
            {
                return false;
            }
            int o = vi * 3;
            p = new Vector3(arr[o], arr[o + 1], arr[o + 2]);
            return true;
        }

        /// <summary>
        /// The two spans must first overlap within axialTol, and then the actual overlap must reach
        /// the larger of 20% of the shorter span and ClipMarginRatio. For example, 0..10 against
        /// 8..20 overlap by 2, which is 20% of the shorter span of 10. A pair that only touches
        /// within tolerance has a negative overlap and fails the second test.
        /// </summary>
        private static bool HasSufficientAxialOverlap(in FaceAxisAccum referenceAcc, in FaceAxisAccum candidateAcc, ref AxialOverlapState state)
        {
            float referenceSpan = MathF.Max(0f, referenceAcc.MaxT - referenceAcc.MinT);
            float candidateSpan = MathF.Max(0f, candidateAcc.MaxT - candidateAcc.MinT);
            float overlapSpan = MathF.Min(referenceAcc.MaxT, candidateAcc.MaxT) - MathF.Max(referenceAcc.MinT, candidateAcc.MinT);
            float minOverlap = MathF.Max(MathF.Min(referenceSpan, candidateSpan) * 0.2f, ClipMarginRatio);
            if (!RangeOverlaps(referenceAcc.MinT, referenceAcc.MaxT, candidateAcc.MinT, candidateAcc.MaxT, state.axialTol))
            {
                return false;
            }
            return overlapSpan >= minOverlap;
        }

        /// <summary>
        /// Searches depth-first in preorder and returns the first node whose part id set matches.
        /// The root node is never matched itself, but its children are searched.
        /// </summary>
        private TreeNode FindNodeWithPartIds(TreeNode node, ref PartNodeSearchState state)
        {
            if (!ReferenceEquals(node, _partsRootNode))
            {
                var nodePartIds = GetPartIdsForNode(node);
                if (HaveSamePartIdSet(nodePartIds, state.target))
                {
                    return node;
                }
            }
            foreach (TreeNode child in node.Nodes)
            {
                TreeNode found = FindNodeWithPartIds(child, ref state);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Negative ids are skipped. HashSet.Add returns false for a repeat, so the list keeps each
        /// id once, in first-seen order.
        /// </summary>
        private static void AddUniqueFaceId(int fid, ref UniqueFaceIdState state)
        {
            if (fid < 0)
            {
                return;
            }
            if (state.seen.Add(fid))
            {
                state.list.Add(fid);
            }
        }

        /// <summary>
        /// Does the same for an array of ids, and a null array adds nothing.
        /// </summary>
        private static void AddUniqueFaceIds(int[] ids, ref FaceCollectState state)
        {
            if (ids == null)
            {
                return;
            }
            for (int i = 0; i < ids.Length; i++)
            {
                int fid = ids[i];
                if (fid < 0)
                {
                    continue;
                }
                if (state.seen.Add(fid))
                {
                    state.faces.Add(fid);
                }
            }
        }
    }
}
