/*
 * Supplies the main form's themed control builders, busy and enable bookkeeping, status and log
 * output, and the mesh view's lifecycle. Three flags decide busyness: `_uiBusy` for UI operations,
 * `_viewBusyNative` for the DirectX view's own BusyChanged events and `_viewBusyLocal` for
 * view-side steps. Every setter of these flags recomputes the overlay, cursor and control
 * enablement, so they stay in step. SwitchRenderer disposes the old view, builds a new one through
 * MeshViewFactory, wires picks and busy events, and later hands the loaded mesh to
 * ApplySharedMeshToView. ApplySharedMeshToView computes bounds that set the clip range, which the
 * clip slider and number box then edit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        #region UI helpers

        /// <summary>
        /// Builds a top-docked, left-to-right row that grows and shrinks with its contents. `wrap`
        /// decides whether children move onto a new line when the row is too narrow. Margin and
        /// padding are zero, so nested rows add no spacing of their own.
        /// </summary>
        private static FlowLayoutPanel MakeModernFlowRow(bool wrap)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = wrap,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = UiTheme.PanelBackground
            };
        }

        /// <summary>
        /// The 40 px minimum height and 14/9 padding match the Configure*ActionButton helpers, so
        /// buttons built here line up with them. The 8 px right and bottom margin spaces buttons
        /// within wrapping rows. `kind` defaults to Secondary and is passed to UiTheme for colours.
        /// </summary>
        private static Button MakeModernButton(string text, UiButtonKind kind = UiButtonKind.Secondary)
        {
            UiButton button = new UiButton
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 40),
                Margin = new Padding(0, 0, 8, 8),
                Padding = new Padding(14, 9, 14, 9)
            };
            UiTheme.ApplyButtonVisual(button, kind);
            return button;
        }

        /// <summary>
        /// Builds a grouped section that is top-docked, auto-sizing, filled and bordered from the
        /// theme, with no shadow. The caller chooses the inner padding and the outer margin.
        /// </summary>
        private static UiCardPanel MakeModernCardPanel(Padding padding, Padding margin)
        {
            return new UiCardPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = margin,
                Padding = padding,
                FillColor = UiTheme.PanelBackground,
                BorderColor = UiTheme.Border,
                DrawShadow = false
            };
        }

        /// <summary>
        /// AutoSize is turned off so the fixed width of 126 and ViewRailButtonHeight hold. Top
        /// docking stacks rail buttons vertically, with 6 px below each one.
        /// </summary>
        private void ConfigureModernRailButton(Button button)
        {
            button.AutoSize = false;
            button.Dock = DockStyle.Top;
            button.Width = 126;
            button.Height = ViewRailButtonHeight;
            button.Margin = new Padding(6, 0, 6, 6);
            button.Padding = new Padding(12, 8, 12, 8);
            UiTheme.ApplyButtonVisual(button, UiButtonKind.Rail);
        }

        /// <summary>
        /// Main action buttons have no bottom margin. ConfigureSecondaryActionButton is identical
        /// except that it leaves 8 px below.
        /// </summary>
        private static void ConfigureMainActionButton(Button button, int minWidth, int rightMargin = 8)
        {
            button.MinimumSize = new Size(minWidth, 40);
            button.Padding = new Padding(14, 9, 14, 9);
            button.Margin = new Padding(0, 0, rightMargin, 0);
        }

        private static void ConfigureSecondaryActionButton(Button button, int minWidth, int rightMargin = 8)
        {
            button.MinimumSize = new Size(minWidth, 40);
            button.Padding = new Padding(14, 9, 14, 9);
            button.Margin = new Padding(0, 0, rightMargin, 8);
        }

        /// <summary>
        /// Uses the same size, padding and zero bottom margin as ConfigureMainActionButton.
        /// </summary>
        private static void ConfigurePaneTabButton(Button button, int minWidth, int rightMargin = 8)
        {
            button.MinimumSize = new Size(minWidth, 40);
            button.Padding = new Padding(14, 9, 14, 9);
            button.Margin = new Padding(0, 0, rightMargin, 0);
        }

        /// <summary>
        /// Invalidates the box whenever its Checked or Enabled value changes, so its painting
        /// follows the new state. The last call repaints once for the state the box already has.
        /// </summary>
        private static void WireModernToggleState(CheckBox box)
        {
            void Repaint()
            {
                box.Invalidate();
            }

            box.CheckedChanged += (_, __) => Repaint();
            box.EnabledChanged += (_, __) => Repaint();
            Repaint();
        }

        /// <summary>
        /// Centres the label inside the overlay but keeps it at least 8 px from the top and left
        /// edges. For example, a 300-wide overlay with a 400-wide label gives (300-400)/2 = -50,
        /// which is raised to x = 8. Any exception is ignored.
        /// </summary>
        private void LayoutBusyOverlay()
        {
            try
            {
                // Does nothing until both overlay controls exist.
                if (_busyOverlayLabel == null || _busyOverlay == null) return;
                const int Padding = 8;
                int x = Math.Max(Padding, (_busyOverlay.Width - _busyOverlayLabel.Width) / 2);
                int y = Math.Max(Padding, (_busyOverlay.Height - _busyOverlayLabel.Height) / 2);
                _busyOverlayLabel.Location = new Point(x, y);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-centres the label after setting the text, because a different string can change the
        /// label's size.
        /// </summary>
        private void UpdateBusyOverlayText(string s)
        {
            try
            {
                if (_busyOverlayLabel == null) return;
                _busyOverlayLabel.Text = s;
                LayoutBusyOverlay();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The overlay is shown while any of the three busy sources is set. When all are idle it is
        /// only hidden, and the z-order is left unchanged.
        /// </summary>
        private void UpdateBusyOverlayVisibility()
        {
            bool busy = _uiBusy || _viewBusyNative || _viewBusyLocal;
            try
            {
                if (_busyOverlay != null)
                {
                    _busyOverlay.Visible = busy;
                    // Raising the overlay and lowering the view control keeps the overlay drawn
                    // above the view while busy.
                    if (busy) _busyOverlay.BringToFront();
                }
                if (_meshView?.ViewControl != null)
                {
                    if (busy) _meshView.ViewControl.SendToBack();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Busy / cursor / enable state

        /// <summary>
        /// Unsubscribes from the view stored in `_dxBusyView` and clears `_viewBusyNative`. A
        /// detached view can no longer report that it finished, so a stale busy flag would
        /// otherwise keep the overlay up.
        /// </summary>
        private void DetachViewBusyHandler()
        {
            try
            {
                if (_dxBusyView != null)
                    _dxBusyView.BusyChanged -= OnViewBusyChanged;
            }
            catch
            {
            }
            // Runs outside the try, so the reference and flag are cleared even if unsubscribing
            // throws.
            _dxBusyView = null;
            _viewBusyNative = false;
            UpdateBusyOverlayVisibility();
        }

        /// <summary>
        /// Only a MeshViewDirectX view is subscribed. Other renderers leave `_dxBusyView` null, so
        /// `_viewBusyNative` stays false for them. Detaching first means repeated calls never leave
        /// a double subscription.
        /// </summary>
        private void AttachViewBusyHandlerForCurrentView()
        {
            DetachViewBusyHandler();

            try
            {
                var dx = _meshView?.ViewControl as MeshViewDirectX;
                if (dx != null)
                {
                    _dxBusyView = dx;
                    dx.BusyChanged += OnViewBusyChanged;
                }
            }
            catch
            {
            }

            UpdateBusyOverlayVisibility();
        }

        /// <summary>
        /// Raised by the DirectX view while it builds its data. The overlay text is changed only
        /// when no UI busy phase owns it, and "Ready." only when no local view-side phase is still
        /// active. A close that was deferred is retried once the view is idle.
        /// </summary>
        private void OnViewBusyChanged(bool busy)
        {
            // The flag is stored before any overlay update, because UpdateBusyOverlayVisibility
            // reads it. When work starts, any mouse capture held by the form or view is dropped.
            _viewBusyNative = busy;
            if (busy)
                ReleaseMouseCapture();

            if (!_uiBusy)
            {
                if (busy)
                    UpdateBusyOverlayText("Building view data...");
                else if (!_viewBusyLocal)
                    UpdateBusyOverlayText("Ready.");
            }

            UpdateBusyOverlayVisibility();
            UpdateBusyCursor();
            // The STEP colour menu is enabled only while the view is idle, so it is refreshed here
            // too; otherwise it would stay disabled after a load.
            UpdateStepColorUiState();
            if (!busy)
                TryCloseIfRequested();
        }

        /// <summary>
        /// Local counterpart of OnViewBusyChanged. Busy text that is empty or whitespace leaves the
        /// current overlay text unchanged. "Ready." is shown only when neither the UI nor the
        /// native view is still busy. A requested close is retried once the local phase ends.
        /// </summary>
        private void SetLocalViewBusy(bool busy, string text)
        {
            _viewBusyLocal = busy;
            if (busy)
            {
                ReleaseMouseCapture();
                if (!string.IsNullOrWhiteSpace(text))
                    UpdateBusyOverlayText(text);
            }
            else if (!_uiBusy && !_viewBusyNative)
            {
                UpdateBusyOverlayText("Ready.");
            }

            UpdateBusyOverlayVisibility();
            UpdateBusyCursor();
            if (!busy)
                TryCloseIfRequested();
        }

        /// <summary>
        /// Passing true starts a UI busy phase and false ends it. Input controls are enabled only
        /// when neither `_uiBusy` nor `_nativeBusy` is set. View controls also need
        /// `_viewMeshApplied`, and the explode slider and number box also need the explode box
        /// checked.
        /// </summary>
        private void DisableUi(bool busy)
        {
            if (busy)
                ReleaseMouseCapture();

            // Set before the Update* calls below, which read `_uiBusy` themselves.
            _uiBusy = busy;
            bool enable = !busy && !_nativeBusy;

            _btnBrowse.Enabled = enable;
            _btnAnalyze.Enabled = enable;
            _txtPath.ReadOnly = !enable;
            _numDeflection.Enabled = enable;
            _cmbRenderer.Enabled = enable;

            SetViewButtonsEnabled(enable && _viewMeshApplied);
            _btnMode.Enabled = enable && _viewMeshApplied;
            _trkAngle.Enabled = enable && _viewMeshApplied;
            _numAngle.Enabled = enable && _viewMeshApplied;
            _chkTwoSided.Enabled = enable && _viewMeshApplied;
            _chkEdges.Enabled = enable && _viewMeshApplied;
            _trkOpacity.Enabled = enable && _viewMeshApplied;
            _numOpacity.Enabled = enable && _viewMeshApplied;
            // These three buttons may be null and also require a loaded `_shape`. The export
            // button needs only an applied mesh.
            if (_btnMeasure != null)
                _btnMeasure.Enabled = enable && _viewMeshApplied && _shape != null;
            if (_btnLoop != null)
                _btnLoop.Enabled = enable && _viewMeshApplied && _shape != null;
            if (_btnMass != null)
                _btnMass.Enabled = enable && _viewMeshApplied && _shape != null;
            if (_btnExportSelected != null)
                _btnExportSelected.Enabled = enable && _viewMeshApplied;
            _chkExplode.Enabled = enable && _viewMeshApplied;
            _trkExplode.Enabled = enable && _viewMeshApplied && _chkExplode.Checked;
            _numExplode.Enabled = enable && _viewMeshApplied && _chkExplode.Checked;
            UpdateBusyOverlayVisibility();

            UpdateClipControlsEnabled();
            UpdatePartsTreeEnabledState();
            UpdateExplodeControlsEnabled();
            UpdateMassButtonEnabled();
            UpdateCancelEnabled();
            UpdateStepColorUiState();
            UpdateBusyCursor();
        }

        /// <summary>
        /// Records whether a mesh exists and reapplies DisableUi's enable rules without changing
        /// `_uiBusy`. The view controls depend on `_viewMeshApplied`, not on `hasMesh`. Losing the
        /// mesh also leaves measure and loop-measure modes, while gaining one only refreshes their
        /// button visuals.
        /// </summary>
        private void SetHasMesh(bool hasMesh)
        {
            _hasMesh = hasMesh;
            bool uiEnabled = !_uiBusy && !_nativeBusy;

            SetViewButtonsEnabled(uiEnabled && _viewMeshApplied);
            _btnMode.Enabled = uiEnabled && _viewMeshApplied;
            _trkAngle.Enabled = uiEnabled && _viewMeshApplied;
            _numAngle.Enabled = uiEnabled && _viewMeshApplied;
            _chkTwoSided.Enabled = uiEnabled && _viewMeshApplied;
            _chkEdges.Enabled = uiEnabled && _viewMeshApplied;
            _trkOpacity.Enabled = uiEnabled && _viewMeshApplied;
            _numOpacity.Enabled = uiEnabled && _viewMeshApplied;
            if (_btnMeasure != null)
                _btnMeasure.Enabled = uiEnabled && _viewMeshApplied && _shape != null;
            if (_btnLoop != null)
                _btnLoop.Enabled = uiEnabled && _viewMeshApplied && _shape != null;
            if (_btnMass != null)
                _btnMass.Enabled = uiEnabled && _viewMeshApplied && _shape != null;

            if (!hasMesh)
            {
                SetMeasureMode(false);
                SetLoopMeasureMode(false);
            }
            else
            {
                UpdateMeasureButtonVisual();
                UpdateLoopMeasureButtonVisual();
            }

            UpdateClipControlsEnabled();
            UpdatePartsTreeEnabledState();
            UpdateExplodeControlsEnabled();
            UpdateMassButtonEnabled();
            UpdateCancelEnabled();
            UpdateStepColorUiState();
            UpdateBusyCursor();
            UpdateBusyOverlayVisibility();
        }

        /// <summary>
        /// Enables or disables the projection toggle and the four camera preset buttons together.
        /// </summary>
        private void SetViewButtonsEnabled(bool enabled)
        {
            _btnOrtho.Enabled = enabled;
            _btnFront.Enabled = enabled;
            _btnRight.Enabled = enabled;
            _btnTop.Enabled = enabled;
            _btnIso.Enabled = enabled;
        }

        /// <summary>
        /// Cancel is available for any UI busy phase. During native work it is available only while
        /// the fast first draw is shown and parts are not ready. For example, with `_nativeBusy`
        /// true, `_isFastFirstDraw` true and `_partsReady` false it is enabled, and once
        /// `_partsReady` becomes true it is disabled.
        /// </summary>
        private void UpdateCancelEnabled()
        {
            _btnCancel.Enabled = _uiBusy || (_nativeBusy && _isFastFirstDraw && !_partsReady);
        }

        /// <summary>
        /// Every call resets the form, the split container and both panels, the view host and the
        /// Cancel button to the default cursor, with UseWaitCursor off. Each group has its own try,
        /// so a failure on one control does not skip the rest.
        /// </summary>
        private void UpdateBusyCursor()
        {
            try
            {
                UseWaitCursor = false;
                Cursor = Cursors.Default;
            }
            catch
            {
            }

            try
            {
                if (_split != null)
                {
                    _split.UseWaitCursor = false;
                    _split.Cursor = Cursors.Default;
                    _split.Panel2.UseWaitCursor = false;
                    _split.Panel2.Cursor = Cursors.Default;
                }
            }
            catch
            {
            }

            try
            {
                if (_split != null)
                {
                    _split.Panel1.UseWaitCursor = false;
                    _split.Panel1.Cursor = Cursors.Default;
                }
                if (_viewHost != null)
                {
                    _viewHost.UseWaitCursor = false;
                    _viewHost.Cursor = Cursors.Default;
                }
            }
            catch
            {
            }

            try
            {
                if (_btnCancel != null)
                {
                    _btnCancel.UseWaitCursor = false;
                    _btnCancel.Cursor = Cursors.Default;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears mouse capture on the form and on the current view control, each in its own try,
        /// so either one can fail alone.
        /// </summary>
        private void ReleaseMouseCapture()
        {
            try { Capture = false; } catch { }
            try
            {
                var vc = _meshView?.ViewControl;
                if (vc != null) vc.Capture = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tears down all state tied to the loaded model. `_measureRequestSeq` and `_partFocusSeq`
        /// are incremented, so anything holding the earlier values sees that they changed. With
        /// `preserveMeasurementSession` true, only pending picks, on-screen results and labels are
        /// cleared, and the results form is synced. Otherwise the whole measurement session is
        /// reset.
        /// </summary>
        private void SafeReleaseShape(bool preserveMeasurementSession = false)
        {
            CloseAllPartDetailForms();
            Interlocked.Increment(ref _measureRequestSeq);
            ResetMeasureSelectionState();
            if (preserveMeasurementSession)
            {
                ClearPendingCircularMeasurementCandidate();
                ClearPendingEdgeMeasurementCandidate();
                ResetLoopMeasureInteractionState();
                ClearMeasurementRecordDisplay();
                HideMeasurementOverlayLabels();
                SyncMeasurementResultsForm(false, true, -1);
            }
            else
            {
                ResetMeasurementSession(true);
            }
            ResetHideOthersStateCore();

            // The shape is disposed under `_nativeLock`, so this cannot overlap other code that
            // takes the same lock. Exceptions are ignored, and the reference is cleared either
            // way.
            lock (_nativeLock)
            {
                try { _shape?.Dispose(); } catch { }
                _shape = null;
            }
            _meshParts = null;
            _partNamesCatalog = null;
            _isFastFirstDraw = false;
            _partsListReady = false;
            _partsReady = false;
            _loadedPath = "";
            _hasBaseBounds = false;
            _partColors = null;
            _faceColors = null;
            _faceToPart = null;
            _partToFaceIds = null;
            // Resets the selection id to -2, the same value SwitchRenderer and
            // ApplySharedMeshToView set.
            _dxSelectionPartId = -2;
            _focusedPartId = -1;
            _focusedPartIds = Array.Empty<int>();
            _partVolumeCacheMm3.Clear();
            _partWeightProfile = null;
            _partWeightProfileModelIdentity = string.Empty;
            _statusBaseText = string.Empty;
            _statusPersistentSuffix = string.Empty;
            // The tree is refreshed after every field above is cleared, so it is rebuilt from the
            // emptied state.
            RefreshPartsTree();
            Interlocked.Increment(ref _partFocusSeq);
        }

        #endregion

        #region Utility

        /// <summary>
        /// Sets the width of Panel2 by moving SplitterDistance, because Panel2's width is clientW
        /// minus the distance minus the splitter width. For example, with clientW 1000, a splitter
        /// of 4, Panel1MinSize 300, Panel2MinSize 200 and a desired width of 900, the width is
        /// clamped to 696 and newDist = 1000-696-4 = 300.
        /// </summary>
        private void ApplyLogWidth(int desiredWidth)
        {
            if (_split == null || _split.IsDisposed)
                return;

            int clientW = _split.ClientSize.Width;
            // The width is zero or less before layout or while minimized, so there is nothing to
            // fit.
            if (clientW <= 0)
                return;

            // Skipped when both minimum sizes cannot fit, because the Math.Clamp calls below throw
            // when their minimum exceeds their maximum.
            if (clientW - _split.SplitterWidth < _split.Panel1MinSize + _split.Panel2MinSize)
                return;

            desiredWidth = Math.Clamp(
                desiredWidth,
                _split.Panel2MinSize,
                clientW - _split.Panel1MinSize - _split.SplitterWidth
            );

            int newDist = clientW - desiredWidth - _split.SplitterWidth;
            int maxDist = clientW - _split.Panel2MinSize - _split.SplitterWidth;
            // The Math.Max keeps the upper bound at or above Panel1MinSize, so this clamp cannot
            // throw.
            newDist = Math.Clamp(newDist, _split.Panel1MinSize, Math.Max(_split.Panel1MinSize, maxDist));

            _split.SplitterDistance = newDist;
        }

        /// <summary>
        /// Queues the action to run later on the form's thread. It is dropped without running if
        /// the form is disposed or has no handle yet, because BeginInvoke needs a handle.
        /// Exceptions from queuing are ignored.
        /// </summary>
        private void PostUi(Action a)
        {
            try
            {
                if (IsDisposed)
                    return;

                if (!IsHandleCreated)
                    return;

                BeginInvoke(a);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the file only if it exists, and ignores any error.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls from other threads re-post themselves through PostUi, so the label is touched only
        /// on its own thread. Only the base text is stored; the persistent suffix is added when the
        /// label is drawn.
        /// </summary>
        private void SetStatus(string s)
        {
            if (_lblStatus == null || _lblStatus.IsDisposed)
                return;

            if (_lblStatus.InvokeRequired)
            {
                PostUi(() => SetStatus(s));
                return;
            }

            _statusBaseText = s ?? string.Empty;
            ApplyStatusLabel();
        }

        /// <summary>
        /// Joins the base text and `_statusPersistentSuffix`. For example, "Loaded" and "3 parts"
        /// give "Loaded / 3 parts". A base that already contains the suffix is returned unchanged,
        /// so the suffix never appears twice, and an empty base yields the suffix alone.
        /// </summary>
        private string ComposeStatusText(string s)
        {
            string baseText = s ?? string.Empty;
            string suffix = _statusPersistentSuffix ?? string.Empty;
            if (string.IsNullOrWhiteSpace(suffix))
                return baseText;
            if (string.IsNullOrWhiteSpace(baseText))
                return suffix;
            if (baseText.Contains(suffix, StringComparison.Ordinal))
                return baseText;
            return baseText + " / " + suffix;
        }

        private void ApplyStatusLabel()
        {
            if (_lblStatus == null || _lblStatus.IsDisposed)
                return;
            _lblStatus.Text = ComposeStatusText(_statusBaseText);
        }

        /// <summary>
        /// Marshals like SetStatus and appends one line per call. When the text exceeds
        /// MaxLogChars, the first half is removed before appending, so the box keeps the most
        /// recent lines.
        /// </summary>
        private void Log(string s)
        {
            if (_txtLog == null || _txtLog.IsDisposed)
                return;

            if (_txtLog.InvokeRequired)
            {
                PostUi(() => Log(s));
                return;
            }

            if (_txtLog.TextLength > MaxLogChars)
            {
                int remove = _txtLog.TextLength / 2;
                // Removing text by selecting it and replacing it with an empty string keeps the
                // rest of the box intact.
                _txtLog.Select(0, remove);
                _txtLog.SelectedText = "";
            }

            _txtLog.AppendText(s + Environment.NewLine);
        }

        #endregion

        #region View wiring

        private void AttachViewHandlers()
        {
            // Picks go first to loop measuring and then to measuring, when either mode is on.
            // Otherwise the pick is logged and shown in the status. A null pick clears the status
            // and any part-focus smoke by selecting the whole assembly.
            _meshView.Picked += (MeshPickInfo? info) =>
            {
                if (_loopMeasureMode)
                {
                    HandleLoopMeasurePick(info);
                    return;
                }
                if (_measureMode)
                {
                    HandleMeasurePick(info);
                    return;
                }

                if (info == null)
                {
                    Log("[Pick] none");
                    SetStatus("Pick cleared");
                    if (HasPartFocusSmokeToClear())
                    {
                        ClearNormalSmokeBySelectingAssembly();
                    }
                    return;
                }

                MeshPickInfo pick = info.Value;
                // A non-negative FaceId means the hit resolved to a face. Otherwise only the
                // triangle and patch counts are reported.
                if (pick.FaceId >= 0)
                {
                    Log($"[Pick] faceId={pick.FaceId} faceTris={pick.FaceTriCount} hit=({pick.HitWorld.X:0.###},{pick.HitWorld.Y:0.###},{pick.HitWorld.Z:0.###}) dist={pick.Distance:0.###}");
                    SetStatus($"Picked faceId={pick.FaceId}");
                }
                else
                {
                    Log($"[Pick] tri={pick.Tri} patchTris={pick.PatchTriCount} hit=({pick.HitWorld.X:0.###},{pick.HitWorld.Y:0.###},{pick.HitWorld.Z:0.###})");
                    SetStatus($"Picked tri={pick.Tri} patch={pick.PatchTriCount}");
                }

                // Both the triangle and the face id are passed, so the parts tree can follow
                // either kind of pick.
                TrySyncPartsTreeFromPick(pick.Tri, pick.FaceId);
            };

            _meshView.BRepPick = TryBRepPickForCurrentView;
            _meshView.ViewControl.MouseMove += (_, e) => HandleMeasureHoverMove(e.Location);
            _meshView.ViewControl.MouseLeave += (_, __) => ClearMeasureEdgeHoverPreview();
            // Releasing Shift ends the Shift-driven hover preview, but not while an edge is
            // pending. This matches the allowHover rule in HandleMeasureHoverMove.
            _meshView.ViewControl.KeyUp += (_, e) =>
            {
                if (e.KeyCode == Keys.ShiftKey && !_measureHasPendingEdge)
                    ClearMeasureEdgeHoverPreview();
            };
            UpdateMeasurePickRouting();
        }

        /// <summary>
        /// Previews the edge under the cursor while measuring. Hover is allowed while an edge is
        /// pending, or while Shift is held before a first face has been picked. Every rejected case
        /// clears any preview already shown.
        /// </summary>
        private void HandleMeasureHoverMove(Point clientPoint)
        {
            if (!_measureMode)
            {
                ClearMeasureEdgeHoverPreview();
                return;
            }

            bool allowHover = _measureHasPendingEdge || ((Control.ModifierKeys & Keys.Shift) == Keys.Shift && !_measureHasFirstFace);
            if (!allowHover)
            {
                ClearMeasureEdgeHoverPreview();
                return;
            }

            // Only the DirectX view can build pick info at a client point, so other renderers
            // always clear the preview here.
            var dx = _meshView?.ViewControl as MeshViewDirectX;
            MeshPickInfo info;
            if (dx == null || !dx.TryBuildPickInfoAtClient(clientPoint, out info))
            {
                ClearMeasureEdgeHoverPreview();
                return;
            }

            int faceId;
            Vector3[] poly;
            int[] vertexIds;
            if (!TryResolveEdgePick(info, true, out faceId, out vertexIds, out poly))
            {
                ClearMeasureEdgeHoverPreview();
                return;
            }

            // Skipped when the face and polyline match the current preview within ClipMinMargin,
            // so plain mouse movement does not redraw the overlay.
            if (_measurePreviewEdgeFaceId == faceId && HaveSamePolyline(_measurePreviewEdgePolyline, poly, ClipMinMargin))
                return;

            _measurePreviewEdgeFaceId = faceId;
            // A null polyline is stored as an empty array.
            _measurePreviewEdgePolyline = poly ?? Array.Empty<Vector3>();
            ApplyMeasurementOverlayToView();
        }

        /// <summary>
        /// A call made while a switch is running returns at once. The finally block clears the
        /// guard on every path, including the early return when a view of the same kind already
        /// exists.
        /// </summary>
        private void SwitchRenderer(RendererKind kind, bool save)
        {
            if (_switchingRenderer) return;
            _switchingRenderer = true;

            try
            {
                if (_meshView != null && _rendererKind == kind) return;

                // Leaving DirectX while hide-others is active resets that state. When parts are
                // loaded, it also rebuilds `_sharedMesh` so the new view receives the current
                // display mesh.
                if (kind != RendererKind.DirectX && _isHideOthersActive)
                {
                    ResetHideOthersStateCore();
                    if (_meshParts != null)
                        _sharedMesh = BuildCurrentDisplayMeshForView();
                }

                _rendererKind = kind;

                if (save)
                {
                    AppSettings.Default.RendererKind = kind;
                    AppSettings.Default.Save();
                }

                // ---- Remove and dispose the old view safely ----
                try
                {
                    // Detaches the busy handler and overlay labels, empties the host and disposes
                    // the old view. Failures are ignored, so a new view is still created.
                    DetachViewBusyHandler();
                    ClearMeasurementOverlayLabelControls();
                    _viewHost.Controls.Clear();

                    _meshView?.Dispose();
                }
                catch
                {
                }

                // ---- Create a new view for the selected renderer ----
                _dxSelectionPartId = -2;
                _meshView = MeshViewFactory.Create(kind);
                _meshView.ViewControl.Dock = DockStyle.Fill;
                _meshView.ViewControl.BackColor = UiTheme.ViewChromeBackground;
                _viewHost.Controls.Add(_meshView.ViewControl);
                // The measurement canvas and then the busy overlay are added after the view
                // control and brought to front. This leaves the busy overlay on top of everything.
                if (_measurementOverlayCanvas != null)
                {
                    _viewHost.Controls.Add(_measurementOverlayCanvas);
                    _measurementOverlayCanvas.BringToFront();
                }
                if (_busyOverlay != null)
                {
                    _viewHost.Controls.Add(_busyOverlay);
                    _busyOverlay.BringToFront();
                }

                // For OpenGL controls, force early creation (harmless for WinForms)
                _meshView.ViewControl.CreateControl();
                // The measurement canvas and its labels are redrawn on every invalidate and resize
                // of the view, so they track the 3D image.
                _meshView.ViewControl.Invalidated += (_, __) =>
                {
                    _measurementOverlayCanvas?.Invalidate();
                    RefreshMeasurementOverlayLabels();
                };
                _meshView.ViewControl.Resize += (_, __) =>
                {
                    _measurementOverlayCanvas?.Invalidate();
                    RefreshMeasurementOverlayLabels();
                };
                AttachViewHandlers();
                AttachViewBusyHandlerForCurrentView();
                // The new view has no mesh yet, so view controls stay disabled until
                // ApplySharedMeshToView sets `_viewMeshApplied` again.
                _viewMeshApplied = false;
                SetHasMesh(false);

                // ---- Apply current app state to the new view ----
                ApplyTwoSidedToView();
                ApplyViewVisualOptions();
                ApplyClipToView();
                ApplyMeasurementOverlayToView();

                _meshView.PatchGrowAngleDeg = (int)_numAngle.Value;

                // ---- Re-apply the opened model if one is already loaded ----
                if (_sharedMesh != null)
                {
                    // The mesh is re-applied through BeginInvoke, so it runs after this switch
                    // finishes. `_sharedMesh` is checked again in case it was released before the
                    // posted call runs.
                    BeginInvoke(new Action(() =>
                    {
                        if (_sharedMesh != null)
                            ApplySharedMeshToView(_sharedMesh, true);
                    }));
                }

                UpdateOrthoButtonText();
                UpdateModeButtonText();
                _meshView.InvalidateView();
                _meshView.FocusView();

                UpdateClipControlsEnabled();
                UpdateExplodeControlsEnabled();
                UpdateCancelEnabled();
                UpdateStepColorUiState();
                UpdateBusyCursor();
                UpdateBusyOverlayVisibility();

                Log($"[Renderer] switched -> {kind}");
            }
            finally
            {
                _switchingRenderer = false;
            }
        }

        /// <summary>
        /// The steps run in order: clear the selection, upload vertices, indices and per-triangle
        /// face ids, then part ids (DirectX only) and STEP colours, and optionally fit the camera.
        /// SetHasMesh then enables the view controls. After that, the bounds computed from the
        /// vertices set the clip range before clip, overlay and part focus are reapplied.
        /// </summary>
        private void ApplySharedMeshToView(ISharedMesh m, bool fitToView)
        {
            try { _meshView.ClearSelection(); } catch { }
            _dxSelectionPartId = -2;
            _meshView.SetMesh(m.Verts, m.Indices, m.TriFaceIds);
            MeshViewDirectX dxView = _meshView.ViewControl as MeshViewDirectX;
            if (dxView != null)
                dxView.SetTrianglePartIds(m.TriPartIds);
            ApplyStepColorStateToView();
            if (fitToView)
            {
                _meshView.FitToView();
                _fitDoneForCurrentMesh = true;
            }
            _meshView.InvalidateView();
            _viewMeshApplied = true;
            SetHasMesh(true);

            ComputeBounds(m.Verts);
            UpdateClipRangeFromBounds();

            // With DirectX clipping switched on, SnapClipToShowAll runs before ApplyClipToView
            // below.
            if (_rendererKind == RendererKind.DirectX && _chkClip.Checked)
                SnapClipToShowAll();

            ApplyViewVisualOptions();
            ApplyClipToView();
            ApplyMeasurementOverlayToView();
            ApplyPartFocusToView(true);

            UpdateOrthoButtonText();
            UpdateModeButtonText();
            UpdateExplodeControlsEnabled();
            UpdateBusyCursor();
            UpdateBusyOverlayVisibility();

            // The base bounds are captured only while explode is off, so exploded geometry never
            // replaces the assembled bounds.
            if (!_explodeActive)
            {
                _baseMeshMin = _meshMin;
                _baseMeshMax = _meshMax;
                _hasBaseBounds = _hasBounds;
            }
        }

        /// <summary>
        /// Convenience overload that always fits the camera to the mesh.
        /// </summary>
        private void ApplySharedMeshToView(ISharedMesh m)
        {
            ApplySharedMeshToView(m, true);
        }


        /// <summary>
        /// `enabled` is constant, so the view is always two-sided and BackfaceCullEps is always 0.
        /// An unchecked box is re-checked to match.
        /// </summary>
        private void ApplyTwoSidedToView()
        {
            if (_meshView == null) return;
            bool enabled = true;
            if (_chkTwoSided != null && !_chkTwoSided.Checked)
                _chkTwoSided.Checked = true;
            _meshView.TwoSided = enabled;
            _meshView.BackfaceCullEps = enabled ? 0.0f : 0.03f;
            _meshView.InvalidateView();
        }

        /// <summary>
        /// Edges and the shaded wire overlay are always on, and the edges box is re-checked to
        /// match. Opacity comes from a percentage, so 75 becomes 0.75. Part-focus opacity is then
        /// reapplied on top.
        /// </summary>
        private void ApplyViewVisualOptions()
        {
            if (_meshView == null) return;
            bool showEdges = true;
            if (_chkEdges != null && !_chkEdges.Checked)
                _chkEdges.Checked = true;
            _meshView.ShowEdges = showEdges;
            _meshView.ShowWireOverlayInShaded = showEdges;
            _meshView.Opacity = (float)_numOpacity.Value / 100.0f;
            ApplyPartFocusOpacityOnly();
            _meshView.InvalidateView();
        }

        private void ApplyClipToView()
        {
            if (_meshView == null)
                return;

            // Clipping exists only on MeshViewDirectX. Other views are just redrawn and their clip
            // controls refreshed.
            var dx = _meshView.ViewControl as MeshViewDirectX;
            if (dx == null)
            {
                _meshView.InvalidateView();
                UpdateClipControlsEnabled();
                return;
            }

            bool enabled = _viewMeshApplied && _chkClip.Checked;
            dx.ClipEnabled = enabled;
            if (enabled)
            {
                // Falls back to the X axis when the combo's selection is not a ClipAxis, for
                // example when nothing is selected.
                MeshViewDirectX.ClipAxis axis = (_cmbClipAxis.SelectedItem is MeshViewDirectX.ClipAxis sel) ? sel : MeshViewDirectX.ClipAxis.X;
                float offset = (float)_numClip.Value;
                bool keepPositive = _chkClipKeepPos.Checked;
                dx.SetClipAxisPlane(axis, offset, keepPositive, true);
            }

            _meshView.InvalidateView();
            UpdateClipControlsEnabled();
        }

        /// <summary>
        /// Clip controls require an idle UI, an applied mesh, the DirectX renderer and known
        /// bounds. The slider and number box also need clipping checked.
        /// </summary>
        private void UpdateClipControlsEnabled()
        {
            bool enabled = !_uiBusy && !_nativeBusy && _viewMeshApplied && _rendererKind == RendererKind.DirectX && _hasBounds;
            _chkClip.Enabled = enabled;
            _cmbClipAxis.Enabled = enabled;
            _chkClipKeepPos.Enabled = enabled;
            _trkClip.Enabled = enabled && _chkClip.Checked;
            _numClip.Enabled = enabled && _chkClip.Checked;
        }

        /// <summary>
        /// Both clip handlers share `_syncClip`. Setting `_numClip.Value` here can lead back into
        /// either method, and the nested call returns at once instead of looping.
        /// </summary>
        private void ApplyClipFromTrack()
        {
            if (_syncClip) return;
            _syncClip = true;
            try
            {
                // Without bounds there is no range to map onto, so the existing clip is only
                // reapplied.
                if (!_hasBounds) { ApplyClipToView(); return; }

                float min = (float)_numClip.Minimum;
                float max = (float)_numClip.Maximum;
                // Maps the track linearly onto the number box's range. For example, with a range
                // of -10 to 110 and the track at half of ClipTrackMax, t = 0.5 and v = 50. The
                // decimal clamp absorbs float rounding just past the ends.
                float t = _trkClip.Value / (float)ClipTrackMax;
                decimal v = (decimal)(min + (max - min) * t);
                if (v < _numClip.Minimum) v = _numClip.Minimum;
                if (v > _numClip.Maximum) v = _numClip.Maximum;
                if (_numClip.Value != v) _numClip.Value = v;
                ApplyClipToView();
            }
            finally
            {
                _syncClip = false;
            }
        }

        /// <summary>
        /// The reverse direction of ApplyClipFromTrack: the number box drives the slider, and then
        /// the clip is applied.
        /// </summary>
        private void ApplyClipFromNumeric()
        {
            if (_syncClip) return;
            _syncClip = true;
            try
            {
                if (!_hasBounds) { ApplyClipToView(); return; }
                SyncClipTrackFromNumeric();
                ApplyClipToView();
            }
            finally
            {
                _syncClip = false;
            }
        }

        /// <summary>
        /// Sets the number box's range to the current axis extent plus ComputeClipMargin on each
        /// side. For example, with lo 0, hi 100 and margin m, the range is -m to 100+m. The current
        /// value is clamped into the new range and the slider is resynced. `_syncClip` is held
        /// meanwhile, so these changes do not apply the clip themselves.
        /// </summary>
        private void UpdateClipRangeFromBounds()
        {
            if (!_hasBounds)
            {
                UpdateClipControlsEnabled();
                return;
            }

            var mm = GetAxisMinMax();
            float lo = mm.min;
            float hi = mm.max;
            float margin = ComputeClipMargin(lo, hi);

            float nMin = lo - margin;
            float nMax = hi + margin;

            _syncClip = true;
            try
            {
                _numClip.Minimum = (decimal)nMin;
                _numClip.Maximum = (decimal)nMax;

                decimal v = _numClip.Value;
                if (v < _numClip.Minimum) v = _numClip.Minimum;
                if (v > _numClip.Maximum) v = _numClip.Maximum;
                if (_numClip.Value != v) _numClip.Value = v;

                SyncClipTrackFromNumeric();
            }
            finally
            {
                _syncClip = false;
            }

            UpdateClipControlsEnabled();
        }

        #endregion
    }
}
