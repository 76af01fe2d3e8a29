/*
 * Drives the mesh viewer's clip slider, bounding box, view buttons and two measuring modes: a
 * face-to-face measure mode and a perimeter/area mode that works on one face. SetMeasureMode and
 * SetLoopMeasureMode turn each other off. Both reset selection state and re-route picking away
 * from BRep picking, and each switches the view to full opacity when the combined measurement
 * state turns on, then restores the saved opacity when it turns off. Clip and opacity controls are
 * written by code only while _syncClip or _syncOpacity is set, and a finally block always clears
 * the flag. Clicks in perimeter mode arrive at HandleLoopMeasurePick, which records, selects and
 * overlays the face's outer loop.
 */
using System.Numerics;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Maps the numeric clip value to a track position: q = (v - lo) / span, clamped to 0..1,
        /// then scaled to ClipTrackMax and rounded. For example lo = -10, hi = 30 and v = 0 give q
        /// = 0.25, so the track sits a quarter of the way to ClipTrackMax.
        /// </summary>
        private void SyncClipTrackFromNumeric()
        {
            if (!_hasBounds)
                return;
            float lo = (float)_numClip.Minimum;
            float hi = (float)_numClip.Maximum;
            float v = (float)_numClip.Value;
            float span = hi - lo;
            // A range narrower than 1e-20 would divide by almost zero, so the track is put at the
            // middle instead.
            float q = MathF.Abs(span) < 1e-20f ? 0.5f : (v - lo) / span;
            q = MathF.Min(1f, MathF.Max(0f, q));
            int t = (int)MathF.Round(q * ClipTrackMax);
            t = Math.Clamp(t, 0, ClipTrackMax);
            // The track is written only when its position differs from the computed one.
            if (_trkClip.Value != t)
                _trkClip.Value = t;
        }

        /// <summary>
        /// The span is floored at 1e-6 so a flat model still gives a positive span. The margin is
        /// span × ClipMarginRatio but never less than ClipMinMargin.
        /// </summary>
        private float ComputeClipMargin(float min, float max)
        {
            float span = MathF.Max(max - min, 1e-6f);
            return MathF.Max(span * ClipMarginRatio, ClipMinMargin);
        }

        /// <summary>
        /// Moves the clip value past the model's extent on the current axis by the margin. It only
        /// acts with known bounds, the DirectX renderer and an applied mesh.
        /// </summary>
        private void SnapClipToShowAll()
        {
            if (!_hasBounds)
                return;
            if (_rendererKind != RendererKind.DirectX)
                return;
            if (!_viewMeshApplied)
                return;
            bool keepPos = _chkClipKeepPos.Checked;
            var (min, max) = GetAxisMinMax();
            float margin = ComputeClipMargin(min, max);
            // With _chkClipKeepPos checked the value goes below the axis minimum. Otherwise it
            // goes above the axis maximum.
            float v = keepPos ? min - margin : max + margin;
            _syncClip = true;
            try
            {
                // NumericUpDown.Value throws outside Minimum..Maximum, so the converted value is
                // clamped into that range before it is assigned.
                decimal dv = (decimal)v;
                if (dv < _numClip.Minimum) dv = _numClip.Minimum;
                if (dv > _numClip.Maximum) dv = _numClip.Maximum;
                _numClip.Value = dv;
                // The track is synced inside the same _syncClip window so both controls agree when
                // the flag drops.
                SyncClipTrackFromNumeric();
            }
            finally
            {
                _syncClip = false;
            }
        }

        /// <summary>
        /// Scans the flat x,y,z array for the axis-aligned box and stores it in _meshMin/_meshMax.
        /// For example {1,2,3, -1,5,0} gives min (-1,2,0) and max (1,5,3). Floats beyond the last
        /// whole triple are ignored.
        /// </summary>
        private void ComputeBounds(float[] verts)
        {
            // _hasBounds is cleared first, so null or too-short input leaves the form without
            // bounds and the clip methods return early.
            _hasBounds = false;
            if (verts == null || verts.Length < 3)
                return;

            // Starting at the extreme float values lets the first point replace both corners.
            Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = new(float.MinValue, float.MinValue, float.MinValue);
            int n = verts.Length / 3;
            for (int i = 0; i < n; i++)
            {
                float x = verts[i * 3 + 0];
                float y = verts[i * 3 + 1];
                float z = verts[i * 3 + 2];
                var p = new Vector3(x, y, z);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }

            _meshMin = min;
            _meshMax = max;
            _hasBounds = true;
        }

        /// <summary>
        /// Same scan as ComputeBounds, but results go out through parameters and no form state is
        /// touched. Null or fewer than three floats give a zero box instead of the inverted
        /// starting values.
        /// </summary>
        private static void ComputeBoundsFromVerts(float[] verts, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (verts == null || verts.Length < 3)
            {
                min = Vector3.Zero;
                max = Vector3.Zero;
                return;
            }

            int n = verts.Length / 3;
            for (int i = 0; i < n; i++)
            {
                float x = verts[i * 3 + 0];
                float y = verts[i * 3 + 1];
                float z = verts[i * 3 + 2];
                var p = new Vector3(x, y, z);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }

        /// <summary>
        /// Runs a camera action only when a mesh is applied, then returns keyboard focus to the
        /// view.
        /// </summary>
        private void ViewAction(Action act)
        {
            if (!_viewMeshApplied)
                return;
            act();
            _meshView.FocusView();
        }

        /// <summary>
        /// After the label changes, the rail highlight is refreshed so text and colour agree.
        /// </summary>
        private void UpdateOrthoButtonText()
        {
            _btnOrtho.Text = _meshView.IsOrthographic ? UiText("平行投影 (O)", "Ortho (O)") : UiText("透視投影 (O)", "Persp (O)");
            RefreshViewRailButtonStates();
        }

        private void UpdateModeButtonText()
        {
            _btnMode.Text = _meshView.Mode == MeshRenderMode.Wireframe
                ? UiText("ワイヤー (W)", "Wire (W)")
                : UiText("シェーディング (W)", "Shaded (W)");
            RefreshViewRailButtonStates();
        }

        /// <summary>
        /// Highlights each rail button whose state is active. The null checks let it run before the
        /// buttons exist. A missing view counts as neither orthographic nor wireframe. Of the four
        /// quick-view buttons, only the one matching _activeQuickViewPreset is highlighted.
        /// </summary>
        private void RefreshViewRailButtonStates()
        {
            if (_btnOrtho != null)
                UiTheme.ApplyButtonVisual(_btnOrtho, UiButtonKind.Rail, _meshView?.IsOrthographic ?? false);
            if (_btnMode != null)
                UiTheme.ApplyButtonVisual(_btnMode, UiButtonKind.Rail, _meshView?.Mode == MeshRenderMode.Wireframe);
            if (_btnFront != null)
                UiTheme.ApplyButtonVisual(_btnFront, UiButtonKind.Rail, _activeQuickViewPreset == QuickViewPreset.Front);
            if (_btnRight != null)
                UiTheme.ApplyButtonVisual(_btnRight, UiButtonKind.Rail, _activeQuickViewPreset == QuickViewPreset.Right);
            if (_btnTop != null)
                UiTheme.ApplyButtonVisual(_btnTop, UiButtonKind.Rail, _activeQuickViewPreset == QuickViewPreset.Top);
            if (_btnIso != null)
                UiTheme.ApplyButtonVisual(_btnIso, UiButtonKind.Rail, _activeQuickViewPreset == QuickViewPreset.Iso);
        }

        private void MeasureMass()
        {
            OpenPartWeightDialog();
        }

        /// <summary>
        /// Shows a modal picker over four fixed materials and their specific gravities. It returns
        /// true only on OK with a valid index.
        /// </summary>
        private bool TrySelectMassMaterial(out string materialName, out double specificGravity)
        {
            var materials = new (string Name, double Gravity)[]
            {
                ("SUS304", 7.93),
                ("A7075", 2.81),
                ("SCM420", 7.85),
                ("ABS", 1.04)
            };

            // The outputs are set before the dialog so they hold "" and 0 whenever false is
            // returned.
            materialName = "";
            specificGravity = 0;

            using var dlg = new Form
            {
                Text = "質量測定 - 素材選択",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(360, 150)
            };

            var lbl = new Label
            {
                AutoSize = true,
                Text = "素材を選択してください（比重）",
                Location = new Point(12, 14)
            };

            var cmb = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(14, 42),
                Width = 330
            };

            for (int i = 0; i < materials.Length; i++)
            {
                // Items are added in array order, e.g. "SUS304  (比重 7.93)", so the combo index
                // maps directly back into materials.
                cmb.Items.Add($"{materials[i].Name}  (比重 {materials[i].Gravity:0.###})");
            }
            // Preselecting the first item means OK always has a selection.
            cmb.SelectedIndex = 0;

            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(188, 94),
                Width = 75
            };
            var cancel = new Button
            {
                Text = "キャンセル",
                DialogResult = DialogResult.Cancel,
                Location = new Point(269, 94),
                Width = 75
            };

            dlg.Controls.Add(lbl);
            dlg.Controls.Add(cmb);
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            // Enter triggers OK and Esc triggers Cancel.
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return false;

            int idx = cmb.SelectedIndex;
            if (idx < 0 || idx >= materials.Length)
                return false;

            materialName = materials[idx].Name;
            specificGravity = materials[idx].Gravity;
            return true;
        }

        /// <summary>
        /// Collects the face ids to overlay in measure mode, and returns none while an edge
        /// candidate is pending. Group ids from the first and then the second pick are merged in
        /// order, skipping negatives and repeats. For example {3,5} and {5,-1,8} give {3,5,8}.
        /// </summary>
        private int[] BuildMeasureOverlayFaceIds()
        {
            if (_measureHasPendingEdge)
                return [];
            var list = new List<int>(16);
            var seen = new HashSet<int>();
            void AddIds(int[] ids)
            {
                if (ids == null)
                    return;
                for (int i = 0; i < ids.Length; i++)
                {
                    int id = ids[i];
                    if (id < 0 || !seen.Add(id))
                        continue;
                    list.Add(id);
                }
            }

            AddIds(_measureFirstFaceGroupIds);
            AddIds(_measureSecondFaceGroupIds);
            // The single face ids are used only when neither group contributed an id.
            if (list.Count == 0)
            {
                AddIds(_measureFirstFaceId >= 0 ? new[] { _measureFirstFaceId } : Array.Empty<int>());
                AddIds(_measureSecondFaceId >= 0 ? new[] { _measureSecondFaceId } : Array.Empty<int>());
            }

            return list.Count > 0 ? list.ToArray() : [];
        }

        /// <summary>
        /// Only acts on the DirectX view. In measure mode both overlay colours use the same green,
        /// the first at alpha 0.30 and the second at 0. Occluded faces are not shown, and the
        /// overlay holds only the measured faces. Leaving the mode resets both overlay settings and
        /// can restore the part focus with a fit.
        /// </summary>
        private void ApplyMeasureSelectionVisual(bool restorePartSelectionWhenOff)
        {
            if (_meshView?.ViewControl is not MeshViewDirectX d3d)
                return;

            if (_measureMode)
            {
                d3d.SetSelectionOverlayColors(
                    new Vector4(0.18f, 0.95f, 0.2f, 0.30f),
                    new Vector4(0.18f, 0.95f, 0.2f, 0.0f));
                // showOccluded is false so hidden faces do not light up through the model.
                d3d.SetSelectionOverlayBehavior(showOccluded: false, true);
                // The hover highlight is cleared first so only the measured faces remain marked.
                d3d.ClearFaceHighlight();
                int[] measureOverlayIds = BuildMeasureOverlayFaceIds();
                if (measureOverlayIds.Length > 0)
                    d3d.SetTreeSelectionFaces(measureOverlayIds);
                else
                    d3d.ClearTreeSelection();
                return;
            }

            d3d.ResetSelectionOverlayColors();
            d3d.ResetSelectionOverlayBehavior();
            d3d.ClearFaceHighlight();
            if (restorePartSelectionWhenOff)
                ApplyPartFocusToView(fitView: true);
        }

        /// <summary>
        /// The status and log follow the mode state after SetMeasureMode, which may refuse to turn
        /// it on.
        /// </summary>
        private void ToggleMeasureMode()
        {
            SetMeasureMode(!_measureMode);
            if (_measureMode)
            {
                Log("[Measure] mode=ON");
                SetStatus(BuildMeasureSelectFirstTargetStatusText());
            }
            else
            {
                Log("[Measure] mode=OFF");
                SetStatus("計測: OFF");
            }
        }

        private void ToggleLoopMeasureMode()
        {
            SetLoopMeasureMode(!_loopMeasureMode);
            if (_loopMeasureMode)
            {
                Log("[Loop] mode=ON");
                SetStatus(UiText("外周計測: 面を選択してください。", "Perimeter: select a face."));
            }
            else
            {
                Log("[Loop] mode=OFF");
                SetStatus(UiText("外周計測: OFF", "Perimeter: OFF"));
            }
        }

        /// <summary>
        /// The mode turns on only with an applied mesh and a view, so a request without them turns
        /// it off. Whenever the call ends with the mode off, _measureRequestSeq is incremented
        /// atomically. Turning it on clears perimeter mode, so at most one of the two stays on.
        /// </summary>
        private void SetMeasureMode(bool enabled)
        {
            bool previous = _measureMode;
            // Captured before any change, so the visual enter/exit below runs only when
            // IsMeasurementInteractionModeActive differs across the call.
            bool wasMeasurementMode = IsMeasurementInteractionModeActive();
            bool enable = enabled && _viewMeshApplied && _meshView != null;
            if (!enable)
                Interlocked.Increment(ref _measureRequestSeq);
            _measureMode = enable;
            if (enable)
                _loopMeasureMode = false;
            ResetMeasureSelectionState();
            ResetLoopMeasureInteractionState();
            // Pending circular and edge candidates are dropped only when turning off, unlike
            // SetLoopMeasureMode, which always drops them.
            if (!enable)
            {
                ClearPendingCircularMeasurementCandidate();
                ClearPendingEdgeMeasurementCandidate();
            }
            ClearMeasurementRecordDisplay();

            // Automatic pick highlighting is turned off whenever a measuring interaction is
            // active.
            if (_meshView?.ViewControl is MeshViewDirectX d3d)
                d3d.AutoPickHighlightEnabled = !IsMeasurementInteractionModeActive();
            UpdateMeasurePickRouting();

            if (!wasMeasurementMode && IsMeasurementInteractionModeActive())
                EnterMeasureVisualMode();
            else if (wasMeasurementMode && !IsMeasurementInteractionModeActive())
                ExitMeasureVisualMode();

            UpdateMeasureButtonVisual();
            UpdateLoopMeasureButtonVisual();

            // When on, the measure overlay is applied and the part focus is left alone. When off,
            // the part focus is restored only if measure mode was on before the call.
            if (_measureMode)
            {
                ApplyMeasureSelectionVisual(restorePartSelectionWhenOff: false);
                return;
            }

            if (previous)
                ApplyMeasureSelectionVisual(restorePartSelectionWhenOff: true);
        }

        /// <summary>
        /// Mirrors SetMeasureMode for perimeter mode, but always clears pending candidates. On
        /// turning off it restores the part focus directly instead of through
        /// ApplyMeasureSelectionVisual.
        /// </summary>
        private void SetLoopMeasureMode(bool enabled)
        {
            bool previous = _loopMeasureMode;
            bool wasMeasurementMode = IsMeasurementInteractionModeActive();
            bool enable = enabled && _viewMeshApplied && _meshView != null;
            if (!enable)
                Interlocked.Increment(ref _measureRequestSeq);
            _loopMeasureMode = enable;
            if (enable)
                _measureMode = false;
            ResetMeasureSelectionState();
            ClearPendingCircularMeasurementCandidate();
            ClearPendingEdgeMeasurementCandidate();
            ResetLoopMeasureInteractionState();
            ClearMeasurementRecordDisplay();

            if (_meshView?.ViewControl is MeshViewDirectX d3d)
                d3d.AutoPickHighlightEnabled = !IsMeasurementInteractionModeActive();
            UpdateMeasurePickRouting();

            if (!wasMeasurementMode && IsMeasurementInteractionModeActive())
                EnterMeasureVisualMode();
            else if (wasMeasurementMode && !IsMeasurementInteractionModeActive())
                ExitMeasureVisualMode();

            UpdateMeasureButtonVisual();
            UpdateLoopMeasureButtonVisual();

            if (!enable && previous)
                ApplyPartFocusToView(fitView: true);
        }

        /// <summary>
        /// 計測モード中は BRepPick を止める。
        /// </summary>
        private void UpdateMeasurePickRouting()
        {
            if (_meshView == null)
                return;
            // Setting BRepPick to null disables that pick path. Otherwise
            // TryBRepPickForCurrentView handles picks.
            _meshView.BRepPick = IsMeasurementInteractionModeActive()
                ? null
                : TryBRepPickForCurrentView;
        }

        /// <summary>
        /// Saves the current opacity and marks a restore only when it was below OpacityMax. It then
        /// raises both controls to the maximum, sets the mesh to full opacity and redraws.
        /// </summary>
        private void EnterMeasureVisualMode()
        {
            if (_meshView == null)
                return;
            int current = (int)_numOpacity.Value;
            _measureOpacityBeforeMode = current;
            _measureRestoreOpacity = current < OpacityMax;

            // The controls are touched only when the value is not already at the maximum, and each
            // is written only when it differs.
            if (current != OpacityMax)
            {
                _syncOpacity = true;
                try
                {
                    if (_trkOpacity.Value != OpacityMax) _trkOpacity.Value = OpacityMax;
                    if (_numOpacity.Value != OpacityMax) _numOpacity.Value = OpacityMax;
                }
                finally
                {
                    _syncOpacity = false;
                }
            }

            _meshView.Opacity = 1f;
            _meshView.InvalidateView();
        }

        /// <summary>
        /// Forces full opacity like EnterMeasureVisualMode, but leaves the saved opacity and
        /// restore flag as they were.
        /// </summary>
        private void ForceSmokeOffForMeasure()
        {
            if (_meshView == null)
                return;
            if ((int)_numOpacity.Value != OpacityMax)
            {
                _syncOpacity = true;
                try
                {
                    if (_trkOpacity.Value != OpacityMax) _trkOpacity.Value = OpacityMax;
                    if (_numOpacity.Value != OpacityMax) _numOpacity.Value = OpacityMax;
                }
                finally
                {
                    _syncOpacity = false;
                }
            }
            _meshView.Opacity = 1f;
            _meshView.InvalidateView();
        }

        /// <summary>
        /// 通常選択smokeの解除対象があるかを判定する。
        /// </summary>
        private bool HasPartFocusSmokeToClear()
        {
            // 計測モード中は Assembly 根へスモークを戻さない。
            if (IsMeasurementInteractionModeActive())
                return false;

            // HideOthers 中はスモーク対象外。
            if (_isHideOthersActive)
                return false;

            return _focusedPartIds != null && _focusedPartIds.Length > 0;
        }

        /// <summary>
        /// Does nothing unless HasPartFocusSmokeToClear reports focused parts outside measure and
        /// HideOthers modes.
        /// </summary>
        private void ClearNormalSmokeBySelectingAssembly()
        {
            if (!HasPartFocusSmokeToClear())
                return;

            // 通常の部品ツリー選択経路で Assembly 根へ戻す。
            SelectPartsTreeNode(-1, suppressSolo: false);
        }

        /// <summary>
        /// If nothing was saved, only the view options are reapplied. For example, entering at 40
        /// sets both controls back to 40 here.
        /// </summary>
        private void ExitMeasureVisualMode()
        {
            if (!_measureRestoreOpacity)
            {
                ApplyViewVisualOptions();
                return;
            }

            // The saved value is clamped into OpacityMin..OpacityMax before it is written to the
            // controls, since they reject values out of range. The flag is cleared first so a
            // second exit does not restore again.
            int restore = Math.Clamp(_measureOpacityBeforeMode, OpacityMin, OpacityMax);
            _measureRestoreOpacity = false;
            _syncOpacity = true;
            try
            {
                if (_trkOpacity.Value != restore) _trkOpacity.Value = restore;
                if (_numOpacity.Value != restore) _numOpacity.Value = restore;
            }
            finally
            {
                _syncOpacity = false;
            }

            ApplyViewVisualOptions();
        }

        /// <summary>
        /// Returns the two-pick state to empty: face ids -1, pick points at the origin, empty
        /// groups, and long.MinValue as the "no previous outside click" marker.
        /// </summary>
        private void ResetMeasureSelectionState()
        {
            _measureHasFirstFace = false;
            _measureFirstFaceId = -1;
            _measureSecondFaceId = -1;
            _measureFirstPickPoint = Vector3.Zero;
            _measureSecondPickPoint = Vector3.Zero;
            _measureFirstFaceGroupIds = [];
            _measureSecondFaceGroupIds = [];
            _measureLastNullPickMs = long.MinValue;
        }

        /// <summary>
        /// A selection exists if either single face id is set or either group has any id.
        /// </summary>
        private bool HasMeasureSelection()
        {
            if (_measureFirstFaceId >= 0 || _measureSecondFaceId >= 0)
                return true;
            if (_measureFirstFaceGroupIds is { Length: > 0 })
                return true;
            if (_measureSecondFaceGroupIds is { Length: > 0 })
                return true;
            return false;
        }

        /// <summary>
        /// The button text and its active look both follow _measureMode.
        /// </summary>
        private void UpdateMeasureButtonVisual()
        {
            if (_btnMeasure is null)
                return;

            if (_measureMode)
                _btnMeasure.Text = UiText("計測終了", "Stop Measure");
            else
                _btnMeasure.Text = UiText("計測開始", "Measure");

            UiTheme.ApplyButtonVisual(_btnMeasure, UiButtonKind.Secondary, _measureMode);
        }

        /// <summary>
        /// Same as UpdateMeasureButtonVisual, driven by _loopMeasureMode.
        /// </summary>
        private void UpdateLoopMeasureButtonVisual()
        {
            if (_btnLoop is null)
                return;
            if (_loopMeasureMode)
                _btnLoop.Text = UiText("外周面積終了", "Stop Perim/Area");
            else
                _btnLoop.Text = UiText("外周面積計測", "Perimeter/Area");
            UiTheme.ApplyButtonVisual(_btnLoop, UiButtonKind.Secondary, _loopMeasureMode);
        }

        /// <summary>
        /// A null pick means a click off the model. Two such clicks within 450 ms clear the
        /// display. For example, clicks at 1000 ms and 1300 ms clear, and a third at 2000 ms does
        /// not. A face pick measures that face's outer loop and area.
        /// </summary>
        private void HandleLoopMeasurePick(MeshPickInfo? info)
        {
            if (!_loopMeasureMode)
                return;
            if (!info.HasValue)
            {
                // 面の外を 450ms 以内に続けてクリックしたときだけ表示をクリアする。
                long nowMs = Environment.TickCount64;
                // long.MinValue marks no earlier outside click. The non-negative check rejects a
                // stored time later than now.
                bool isLikelyUserDoubleClick =
                    _loopMeasureLastNullPickMs != long.MinValue
                    && nowMs - _loopMeasureLastNullPickMs >= 0
                    && nowMs - _loopMeasureLastNullPickMs <= 450;
                // The time is stored on every outside click, so a third quick outside click clears
                // again.
                _loopMeasureLastNullPickMs = nowMs;
                if (isLikelyUserDoubleClick)
                {
                    ClearMeasurementRecordDisplay();
                    SetStatus(UiText("外周計測: 表示をクリアしました。面を選択してください。", "Perimeter: cleared. Select a face."));
                    Log("[Loop] selection cleared by outside double-click");
                }
                else
                {
                    SetStatus(UiText("外周計測: 面を選択してください。", "Perimeter: select a face."));
                }
                return;
            }

            var pick = info.Value;
            // A hit on the model resets the marker, so the sequence outside, model, outside is not
            // treated as a double click.
            _loopMeasureLastNullPickMs = long.MinValue;
            // A pick with a negative FaceId hit no face, so the prompt is repeated.
            if (pick.FaceId < 0)
            {
                SetStatus(UiText("外周計測: 面を選択してください。", "Perimeter: select a face."));
                return;
            }

            // The old record is cleared before the lookup, so a failed lookup leaves nothing from
            // the previous face on screen.
            ClearMeasurementRecordDisplay();
            if (!TryGetFaceOuterBoundaryLoop(
                    pick.FaceId,
                    out Vector3[] loopPoints,
                    out float perimeter))
            {
                Log($"[Loop] failed: outer boundary not found for face={pick.FaceId}");
                SetStatus(UiText($"外周計測失敗: face {pick.FaceId} の外周を取得できません。", $"Perimeter failed: could not resolve outer boundary for face {pick.FaceId}."));
                return;
            }

            // If the area measurement fails, the area is recorded as 0 and the perimeter is still
            // shown.
            float area = TryMeasureFaceAreaMesh(pick.FaceId, out float measuredArea)
                ? measuredArea
                : 0f;
            // The record is stored before the selection, overlay and status are updated, and all
            // of them use the same face id, perimeter and area.
            RecordLoopMeasurement(pick.FaceId, loopPoints, perimeter, area);
            ApplyMeasurementRecordSelection(new[] { pick.FaceId }, Array.Empty<int>());
            ShowLoopMeasurementOverlay(pick.FaceId, new[] { pick.FaceId }, loopPoints, perimeter, area);
            SetStatus(BuildLoopDimensionStatusText(pick.FaceId, perimeter, area));
            Log($"[Loop] face={pick.FaceId} perimeter={perimeter:0.###} mm area={area:0.###} mm^2 points={loopPoints.Length}");
        }
    }
}
