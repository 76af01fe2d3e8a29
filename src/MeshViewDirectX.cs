/*
 * Hosts a Direct3D mesh viewer as a WinForms control. Callers hand it vertex and index arrays, a
 * background task derives bounds, normals and packed vertices, and only then does the UI thread
 * publish them and mark uploads as pending. State set before the device exists is stored on the
 * control and replayed by EnsureDx, UploadMeshNow or the WARP fallback, while pending flags hold
 * published data until paint or device initialization uploads it. Every frame, pick and projection
 * builds one ViewProjectionState from the orbit camera and from depth limits fitted to the
 * bounding box. Mouse input orbits, pans, zooms and picks, trying a B-Rep hit delegate before the
 * renderer's triangle pick, and generation counters stop superseded background builds from
 * publishing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    /// <summary>
    /// A UserControl that owns one MeshViewDXRenderer together with all CPU-side mesh, camera, clip
    /// and selection state. Most setters store their value here first and forward it to the
    /// renderer only once it is initialized, so the values survive until the device exists.
    /// </summary>
    public sealed class MeshViewDirectX : UserControl
    {
        /// <summary>
        /// Passed to the renderer on each Render call; the TwoSided setter only invalidates.
        /// </summary>
        private bool _twoSided = true;
        // --- Settings ---
        private float _backfaceCullEps = 0.03f;


        // --- Mode/view state ---
        private MeshRenderMode _mode = MeshRenderMode.Shaded;
        /// <summary>
        /// Stored in degrees and clamped to 1..89 by its property.
        /// </summary>
        private int _patchGrowAngleDeg = 35;
        /// <summary>
        /// When false, picks still report hits but clear the highlight instead of setting one.
        /// </summary>
        private bool _autoPickHighlightEnabled = true;

        private bool _showEdges = true;
        /// <summary>
        /// Clamped to 0..1 by Opacity and sent with every Render call.
        /// </summary>
        private float _opacity = 1.0f;
        /// <summary>
        /// Tracks the last value raised through BusyChanged, so repeated SetBusy calls with the
        /// same value raise nothing.
        /// </summary>
        private bool _isBusy = false;
        // --- Clip (DX renderer supports shader clip) ---
        private bool _isOrtho;
        /// <summary>
        /// These clip fields are the source of truth; they are copied into the renderer before
        /// every render and pick.
        /// </summary>
        private bool _clipEnabled;
        /// <summary>
        /// The default keeps the half-space x &gt;= 0 (A = 1, D = 0).
        /// </summary>
        private Vector4 _clipPlane = new Vector4(1f, 0f, 0f, 0f); // Ax+By+Cz+D>=0 keeps
        /// <summary>
        /// Side of the axis plane: true keeps coordinates at or above the offset, false keeps those
        /// at or below it.
        /// </summary>
        private bool _clipKeepPositive = true;
        /// <summary>
        /// True only while the plane came from SetClipAxisPlane or SnapClipAxisToShowAll; setting
        /// an explicit plane turns it off, which also stops the automatic offset.
        /// </summary>
        private bool _clipIsAxisMode;
        /// <summary>
        /// False means the axis offset is still automatic, so EnsureAxisClipStartsUncut may move it
        /// outside the bounds; any explicit plane or offset sets it true.
        /// </summary>
        private bool _clipOffsetTouched;
        /// <summary>
        /// Signed coordinate along _clipAxis where the axis plane sits, kept in step with
        /// _clipPlane by the axis setters.
        /// </summary>
        private float _clipOffsetWorld;
        private ClipAxis _clipAxis;
        public enum ClipAxis { X, Y, Z }
        /// <summary>
        /// Position and ray distance of the latest successful pick, re-sent by
        /// RebuildSelectionPatch.
        /// </summary>
        private Vector3 _lastHitWorld = Vector3.Zero;
        private float _lastHitDist;
        /// <summary>
        /// Tree selection held either as face IDs or as raw indices; the setters keep at most one
        /// of the two non-null, and indices win if both are set.
        /// </summary>
        private int[] _treeSelFaceIds;
        private int[] _treeSelIndices;
        /// <summary>
        /// Held here so it can be replayed when the renderer is initialized, reinitialized or
        /// receives a new mesh.
        /// </summary>
        private MeasurementOverlayData _measurementOverlay;
        /// <summary>
        /// -1 means no pick. A B-Rep hit sets only the face ID and leaves the triangle at -1.
        /// </summary>
        private int _pickedTri = -1;
        private int _pickedFaceId = -1;

        // --- Mesh CPU data ---
        private bool _hasMesh;
        /// <summary>
        /// Flat xyz array with three floats per vertex, stored as the caller passed it.
        /// </summary>
        private float[] _verts;
        /// <summary>
        /// Three entries per triangle, each indexing a vertex in _verts; also the input to the
        /// feature-edge pass.
        /// </summary>
        private int[] _indices;          // shared triangle indices
        /// <summary>
        /// One face ID per triangle, uploaded when non-empty; may be null.
        /// </summary>
        private int[] _triFaceIds;

        // Optional normals (for overlay flag display).
        private Vector3[] _vtxNormals;
        /// <summary>
        /// One unit normal per triangle (near zero for degenerate triangles), read by the
        /// feature-edge pass.
        /// </summary>
        private Vector3[] _triNormals;

        // Camera
        private Vector3 _boundsMin = Vector3.Zero;
        /// <summary>
        /// Axis-aligned bounds of the published mesh, reset to zero by ClearCpuMesh. Until a new
        /// build publishes, they still describe the previous mesh.
        /// </summary>
        private Vector3 _boundsMax = Vector3.Zero;
        private Vector3 _boundsCenter = Vector3.Zero;
        /// <summary>
        /// Half the box diagonal, never below NearFarMinSpan; sizes the camera in FitToView and
        /// ToggleProjection.
        /// </summary>
        private float _boundsRadius = 1f;
        /// <summary>
        /// Used as the near and far planes when there is no mesh or no finite corner depth.
        /// </summary>
        private const float DefaultNearPlane = 0.01f;
        private const float DefaultFarPlane = 100000f;
        /// <summary>
        /// Depth-fitting constants, traced with numbers in ComputeDepthRange.
        /// </summary>
        private const float NearFarMarginRatio = 0.10f;
        private const float NearFarMinMarginRatioOfDiagonal = 0.01f;
        private const float NearFarMinMarginAbs = 0.05f;
        private const float NearFarMinSpan = 0.001f;
        private const float NearFarMinLimit = 0.01f;
        /// <summary>
        /// Orbit camera: the eye sits _distance from _target along the view axis given by _rot, and
        /// _orthoSize is the orthographic half-extent.
        /// </summary>
        private Vector3 _target = Vector3.Zero;
        private float _distance = 5f;
        private float _orthoSize = 1f;
        private Quaternion _rot = Quaternion.Identity;

        // Interaction
        private const int DragThresholdPx = 3;
        private const float OrbitPitchRadPerPixel = 0.0045f; // LMB up/down
        private const float OrbitYawRadPerPixel = 0.0060f;   // LMB left/right
        /// <summary>
        /// Button state, plus whether the current press has moved DragThresholdPx or more; a press
        /// that never reaches the threshold is a click and picks on left release.
        /// </summary>
        private bool _lDown, _mDown, _rDown, _dragged;
        /// <summary>
        /// _downMouse is the press point used for the threshold test; _lastMouse is the previous
        /// move position used for deltas.
        /// </summary>
        private Point _downMouse, _lastMouse;

        // Edge indices for wire overlay mode
        private int[] _edgeIndices;

        // Packed verts for renderer upload: pos.xyz + normal.xyz
        private float[] _packedVerts6;

        // Triangle -> part id map
        private int[] _triPartIds;
        /// <summary>
        /// Colour tables cloned from callers and forwarded whole to the renderer; null when empty.
        /// </summary>
        private StepBridgeNative.PartColorInfo[] _faceColors;
        private StepBridgeNative.PartColorInfo[] _partColors;

        // Events
        public event Action<MeshPickInfo?> Picked;
        /// <summary>
        /// Optional exact-surface pick, tried before the renderer's triangle pick and only with a
        /// non-zero ray direction; returning false falls through to the mesh pick.
        /// </summary>
        public MeshBRepPickDelegate BRepPick { get; set; }

        // D3D renderer
        private readonly MeshViewDXRenderer _renderer = new MeshViewDXRenderer();
        /// <summary>
        /// Set when published CPU data has not reached the GPU; cleared by UploadPendingIfNeeded
        /// after a successful upload.
        /// </summary>
        private bool _pendingUploadMesh;
        private bool _pendingUploadEdges;
        /// <summary>
        /// When true, the next UploadMeshNow keeps the current highlight and pick indices instead
        /// of clearing them.
        /// </summary>
        private bool _preserveHighlightOnNextMeshUpload;
        /// <summary>
        /// Generation counters. Each new build increments one and captures the value, and its
        /// results are published only while the counter still matches, so a newer SetMesh silently
        /// discards older work.
        /// </summary>
        private int _meshBuildSeq;
        private int _edgeBuildSeq;
        /// <summary>
        /// Volatile because background tasks clear these flags while the UI thread reads them to
        /// decide when busy ends.
        /// </summary>
        private volatile bool _meshBuildRunning;
        private volatile bool _edgeBuildRunning;
        /// <summary>
        /// Lets EnsureDx try initialization once; after a failure it does not retry, and paint only
        /// shows the stored error.
        /// </summary>
        private bool _dxInitAttempted;
        private Exception _dxInitError;
        /// <summary>
        /// Each error dialog appears at most once per control.
        /// </summary>
        private bool _shownInitError;
        private bool _shownRuntimeError;
        /// <summary>
        /// Limits the runtime switch to WARP to a single attempt; already true when initialization
        /// itself chose WARP.
        /// </summary>
        private bool _warpRuntimeRecoveryAttempted;
        /// <summary>
        /// Evaluated once per process, when the type is first used.
        /// </summary>
        private static readonly bool s_preferWarpByDefault = ComputePreferWarpDefault();
        /// <summary>
        /// Kept here as well so it can be reapplied to the renderer when it is initialized or
        /// reinitialized.
        /// </summary>
        private Action<string> _debugLogSink;

        /// <summary>
        /// Raised with true when a mesh or edge build starts, and with false once neither is
        /// running.
        /// </summary>
        public event Action<bool> BusyChanged;
        private void SetBusy(bool busy)
        {
            if (_isBusy == busy) return;
            _isBusy = busy;
            BusyChanged?.Invoke(busy);
        }

        // ---------- Public API ----------
        public bool TwoSided
        {
            get => _twoSided;
            set { _twoSided = value; Invalidate(); }
        }

        /// <summary>
        /// Negative values become 0. Unlike most setters this writes to the renderer immediately;
        /// OnPaint and picking write it again anyway.
        /// </summary>
        public float BackfaceCullEps
        {
            get => _backfaceCullEps;
            set
            {
                _backfaceCullEps = Math.Max(0f, value);
                _renderer.BackfaceCullEps = _backfaceCullEps;
            }
        }

        public bool IsOrthographic => _isOrtho;

        public MeshRenderMode Mode => _mode;

        /// <summary>
        /// Values outside 1..89 are clamped: 0 becomes 1 and 120 becomes 89.
        /// </summary>
        public int PatchGrowAngleDeg
        {
            get => _patchGrowAngleDeg;
            set => _patchGrowAngleDeg = Math.Clamp(value, 1, 89);
        }

        /// <summary>
        /// Turning it off clears any existing highlight at once; turning it on has no immediate
        /// effect.
        /// </summary>
        public bool AutoPickHighlightEnabled
        {
            get => _autoPickHighlightEnabled;
            set
            {
                _autoPickHighlightEnabled = value;
                if (!value) ClearFaceHighlight();
            }
        }

        /// <summary>
        /// Setting true starts a feature-edge build each time; that build returns early when there
        /// is no mesh yet or one is already running.
        /// </summary>
        public bool ShowEdges
        {
            get => _showEdges;
            set
            {
                _showEdges = value;
                if (_showEdges) EnsureEdgesBuiltAsync();
                Invalidate();
            }
        }

        public float Opacity
        {
            get => _opacity;
            set { _opacity = Math.Clamp(value, 0f, 1f); Invalidate(); }
        }

        /// <summary>
        /// Alias of ShowEdges: it uses the same field and has the same side effects.
        /// </summary>
        public bool ShowWireOverlayInShaded
        {
            get => _showEdges;
            set
            {
                _showEdges = value;
                if (_showEdges) EnsureEdgesBuiltAsync();
                Invalidate();
            }
        }

        /// <summary>
        /// Immutable record of camera, depth-range and display settings taken from one
        /// ViewProjectionState, for diagnostics.
        /// </summary>
        public readonly struct DebugSnapshot
        {
            public readonly string ProjectionMode;
            public readonly int ViewportWidth;
            public readonly int ViewportHeight;
            public readonly float Aspect;
            public readonly Vector3 CameraPosition;
            public readonly Vector3 Target;
            public readonly float Distance;
            public readonly float OrthoSize;
            public readonly Vector3 WorldBoundsMin;
            public readonly Vector3 WorldBoundsMax;
            public readonly float WorldBoundsDiagonal;
            public readonly float ViewDepthMin;
            public readonly float ViewDepthMax;
            public readonly float ComputedNear;
            public readonly float ComputedFar;
            public readonly float DepthSpan;
            public readonly float AppliedMargin;
            public readonly bool ClipEnabled;
            public readonly Vector4 ClipPlane;
            public readonly float Opacity;
            public readonly MeshRenderMode RenderMode;
            public readonly bool ShowEdgesInShaded;

            public DebugSnapshot(
                string projectionMode,
                int viewportWidth,
                int viewportHeight,
                float aspect,
                Vector3 cameraPosition,
                Vector3 target,
                float distance,
                float orthoSize,
                Vector3 worldBoundsMin,
                Vector3 worldBoundsMax,
                float worldBoundsDiagonal,
                float viewDepthMin,
                float viewDepthMax,
                float computedNear,
                float computedFar,
                float depthSpan,
                float appliedMargin,
                bool clipEnabled,
                Vector4 clipPlane,
                float opacity,
                MeshRenderMode renderMode,
                bool showEdgesInShaded)
            {
                ProjectionMode = projectionMode;
                ViewportWidth = viewportWidth;
                ViewportHeight = viewportHeight;
                Aspect = aspect;
                CameraPosition = cameraPosition;
                Target = target;
                Distance = distance;
                OrthoSize = orthoSize;
                WorldBoundsMin = worldBoundsMin;
                WorldBoundsMax = worldBoundsMax;
                WorldBoundsDiagonal = worldBoundsDiagonal;
                ViewDepthMin = viewDepthMin;
                ViewDepthMax = viewDepthMax;
                ComputedNear = computedNear;
                ComputedFar = computedFar;
                DepthSpan = depthSpan;
                AppliedMargin = appliedMargin;
                ClipEnabled = clipEnabled;
                ClipPlane = clipPlane;
                Opacity = opacity;
                RenderMode = renderMode;
                ShowEdgesInShaded = showEdgesInShaded;
            }

            /// <summary>
            /// Formats numbers with up to three decimals and shows the clip flag as on or off.
            /// </summary>
            public override string ToString()
            {
                return $"proj={ProjectionMode} viewport={ViewportWidth}x{ViewportHeight} aspect={Aspect:0.###} " +
                       $"cam=({CameraPosition.X:0.###},{CameraPosition.Y:0.###},{CameraPosition.Z:0.###}) " +
                       $"target=({Target.X:0.###},{Target.Y:0.###},{Target.Z:0.###}) dist={Distance:0.###} ortho={OrthoSize:0.###} " +
                       $"bboxMin=({WorldBoundsMin.X:0.###},{WorldBoundsMin.Y:0.###},{WorldBoundsMin.Z:0.###}) " +
                       $"bboxMax=({WorldBoundsMax.X:0.###},{WorldBoundsMax.Y:0.###},{WorldBoundsMax.Z:0.###}) diag={WorldBoundsDiagonal:0.###} " +
                       $"viewDepth=[{ViewDepthMin:0.###},{ViewDepthMax:0.###}] near={ComputedNear:0.###} far={ComputedFar:0.###} span={DepthSpan:0.###} margin={AppliedMargin:0.###} " +
                       $"clip={(ClipEnabled ? "on" : "off")} opacity={Opacity:0.###} mode={RenderMode} edges={ShowEdgesInShaded}";
            }
        }

        /// <summary>
        /// One frame's matrices plus the depth values that produced them. BuildViewProjectionState
        /// makes a fresh one for every paint, pick, projection and snapshot, so all of them use the
        /// same numbers.
        /// </summary>
        private readonly struct ViewProjectionState
        {
            public readonly Matrix4x4 View;
            public readonly Matrix4x4 Proj;
            public readonly Vector3 CameraPosition;
            public readonly float Aspect;
            public readonly float Near;
            public readonly float Far;
            public readonly float ViewDepthMin;
            public readonly float ViewDepthMax;
            public readonly float DepthSpan;
            public readonly float AppliedMargin;

            public ViewProjectionState(
                Matrix4x4 view,
                Matrix4x4 proj,
                Vector3 cameraPosition,
                float aspect,
                float nearPlane,
                float farPlane,
                float viewDepthMin,
                float viewDepthMax,
                float depthSpan,
                float appliedMargin)
            {
                View = view;
                Proj = proj;
                CameraPosition = cameraPosition;
                Aspect = aspect;
                Near = nearPlane;
                Far = farPlane;
                ViewDepthMin = viewDepthMin;
                ViewDepthMax = viewDepthMax;
                DepthSpan = depthSpan;
                AppliedMargin = appliedMargin;
            }
        }

        /// <summary>
        /// Builds a new view state from the current camera rather than reusing the one from the
        /// last paint.
        /// </summary>
        public DebugSnapshot GetDebugSnapshot()
        {
            return BuildDebugSnapshot(BuildViewProjectionState());
        }

        public void SetDebugRenderMask(MeshViewDXRenderer.DebugRenderPassMask mask)
        {
            _renderer.DebugRenderMask = mask;
            Invalidate();
        }

        /// <summary>
        /// Stored for later reinitialization as well as passed to the renderer now.
        /// </summary>
        public void SetDebugLogSink(Action<string> sink)
        {
            _debugLogSink = sink;
            _renderer.SetDebugLogSink(sink);
        }

        /// <summary>
        /// Clones the array, so later changes by the caller have no effect. Null or empty clears
        /// the part IDs, and the renderer then receives an empty array.
        /// </summary>
        public void SetTrianglePartIds(int[] triPartIds)
        {
            _triPartIds = (triPartIds != null && triPartIds.Length > 0) ? (int[])triPartIds.Clone() : null;
            ApplyPartColoringToRenderer();
            Invalidate();
        }

        /// <summary>
        /// Follows the same copy-and-forward rule as SetTrianglePartIds.
        /// </summary>
        internal void SetFaceColors(StepBridgeNative.PartColorInfo[] faceColors)
        {
            _faceColors = (faceColors != null && faceColors.Length > 0)
                ? (StepBridgeNative.PartColorInfo[])faceColors.Clone()
                : null;
            ApplyPartColoringToRenderer();
            Invalidate();
        }

        /// <summary>
        /// Follows the same copy-and-forward rule as SetTrianglePartIds.
        /// </summary>
        internal void SetPartColors(StepBridgeNative.PartColorInfo[] partColors)
        {
            _partColors = (partColors != null && partColors.Length > 0)
                ? (StepBridgeNative.PartColorInfo[])partColors.Clone()
                : null;
            ApplyPartColoringToRenderer();
            Invalidate();
        }

        /// <summary>
        /// Only the off-to-on transition runs the automatic axis offset; setting true again keeps
        /// whatever plane is current.
        /// </summary>
        public bool ClipEnabled
        {
            get => _clipEnabled;
            set
            {
                bool wasEnabled = _clipEnabled;
                _clipEnabled = value;
                if (!wasEnabled && _clipEnabled)
                    EnsureAxisClipStartsUncut();
                Invalidate();
            }
        }

        /// <summary>
        /// Setting a raw plane leaves axis mode and marks the offset as chosen, so the automatic
        /// uncut offset never replaces it.
        /// </summary>
        public Vector4 ClipPlane
        {
            get => _clipPlane;
            set { _clipPlane = value; _clipIsAxisMode = false; _clipOffsetTouched = true; Invalidate(); }
        }

        /// <summary>
        /// A near-zero normal falls back to +X. D = -n·point puts the point on the plane: for
        /// normal (0,0,2) and point (0,0,5), n = (0,0,1) and D = -5, so points with z &gt;= 5 are
        /// kept.
        /// </summary>
        public void SetClipPlaneFromPointNormal(Vector3 normal, Vector3 point, bool enabled = true)
        {
            if (normal.LengthSquared() < 1e-20f) normal = Vector3.UnitX;
            normal = Vector3.Normalize(normal);
            float d = -Vector3.Dot(normal, point);
            _clipPlane = new Vector4(normal, d);
            _clipEnabled = enabled;
            _clipIsAxisMode = false;
            _clipOffsetTouched = true;
            Invalidate();
        }

        /// <summary>
        /// Builds an axis plane and records its axis, side and offset so EnsureAxisClipStartsUncut
        /// can rebuild it. Example: axis Y with offset 3 and keepPositive gives (0,1,0,-3), keeping
        /// y &gt;= 3; keepPositive false gives (0,-1,0,3), keeping y &lt;= 3.
        /// </summary>
        public void SetClipAxisPlane(ClipAxis axis, float offsetWorld, bool keepPositive = true, bool enabled = true)
        {
            // Plane: N·P + D = 0
            // keep: N·P + D >= 0
            Vector3 n0 = axis switch
            {
                ClipAxis.X => Vector3.UnitX,
                ClipAxis.Y => Vector3.UnitY,
                _ => Vector3.UnitZ,
            };

            // keepPositive=true  -> keep +n : (+n)·P - offset >= 0
            // keepPositive=false -> keep -n : (-n)·P + offset >= 0
            Vector3 n = keepPositive ? n0 : -n0;
            float d = keepPositive ? -offsetWorld : offsetWorld;

            _clipPlane = new Vector4(n, d);
            _clipEnabled = enabled;
            _clipIsAxisMode = true;
            _clipAxis = axis;
            _clipKeepPositive = keepPositive;
            _clipOffsetWorld = offsetWorld;
            _clipOffsetTouched = true;

            Invalidate();
            
        }

        /// <summary>
        /// Returns an axis offset just outside the bounds, so the plane cuts nothing. The margin is
        /// the span times |marginRatio|, at least minMargin. With x in [0,10] and the defaults the
        /// margin is 0.2, giving -0.2 when keeping the positive side and 10.2 otherwise. A flat
        /// extent uses 1e-6 as its span, so the margin becomes minMargin.
        /// </summary>
        public float GetRecommendedClipOffsetToShowAll(ClipAxis axis, bool keepPositive, float marginRatio = 0.02f, float minMargin = 0.001f)
        {
            (float min, float max) = GetAxisBounds(axis);
            float span = MathF.Max(MathF.Max(max - min, 1e-6f) * MathF.Abs(marginRatio), minMargin);
            if (!keepPositive)
            {
                // keep x <= offset
                return max + span;
            }

            // keep x >= offset
            return min - span;
        }

        /// <summary>
        /// Resets the offset to automatic and recomputes it now. Without a mesh, or when clipping
        /// is disabled, the plane stays as it was until a later paint, pick or mesh publish runs
        /// the automatic step.
        /// </summary>
        public void SnapClipAxisToShowAll(ClipAxis axis, bool keepPositive = true, bool enabled = true)
        {
            _clipIsAxisMode = true;
            _clipAxis = axis;
            _clipKeepPositive = keepPositive;
            _clipEnabled = enabled;
            _clipOffsetTouched = false;
            EnsureAxisClipStartsUncut();
            Invalidate();
        }

        /// <summary>
        /// Reads the stored bounds, so before any mesh has been published it returns zeros; an
        /// unknown enum value is treated as X.
        /// </summary>
        public (float min, float max) GetAxisBounds(ClipAxis axis)
        {
            switch (axis)
            {
                case ClipAxis.X:
                    return (_boundsMin.X, _boundsMax.X);
                case ClipAxis.Y:
                    return (_boundsMin.Y, _boundsMax.Y);
                case ClipAxis.Z:
                    return (_boundsMin.Z, _boundsMax.Z);
                default:
                    return (_boundsMin.X, _boundsMax.X);
            }
        }

        /// <summary>
        /// Moves the axis plane outside the model while the offset is still automatic. It never
        /// marks the offset as touched, so it reruns on every paint, pick and mesh publish and
        /// follows new bounds until a caller sets an offset or plane explicitly.
        /// </summary>
        private void EnsureAxisClipStartsUncut()
        {
            if (!_clipEnabled) return;
            if (!_clipIsAxisMode) return;
            if (_clipOffsetTouched) return;
            if (!_hasMesh) return;

            // "웹" 같은 방식: 처음 적용될 때 실루엣에 걸리지 않도록 한 번 계산해서
            // axis clip offset을 전체 최대점 바깥으로 밀어 둔다.
            float safeOffset = GetRecommendedClipOffsetToShowAll(_clipAxis, _clipKeepPositive, 0.02f, NearFarMinSpan);
            _clipOffsetWorld = safeOffset;

            // Uses the same normal and sign rules as SetClipAxisPlane.
            Vector3 n0 = _clipAxis switch
            {
                ClipAxis.X => Vector3.UnitX,
                ClipAxis.Y => Vector3.UnitY,
                _ => Vector3.UnitZ,
            };
            Vector3 n = _clipKeepPositive ? n0 : -n0;
            float d = _clipKeepPositive ? -safeOffset : safeOffset;
            _clipPlane = new Vector4(n, d);
        }

        /// <summary>
        /// When switching to orthographic with a mesh, the distance is raised to at least 2.2 times
        /// the radius and the ortho size is set to 1.2 times it: radius 10 gives a distance of at
        /// least 22 and a size of 12. Switching back keeps these values.
        /// </summary>
        public void ToggleProjection()
        {
            _isOrtho = !_isOrtho;
            if (_isOrtho && _hasMesh)
            {
                _distance = MathF.Max(_distance, _boundsRadius * 2.2f);
                _orthoSize = MathF.Max(_boundsRadius * 1.2f, NearFarMinSpan);
            }
            Invalidate();
        }

        /// <summary>
        /// Flips between Shaded and WireOverlay; any other mode goes to Shaded.
        /// </summary>
        public void ToggleRenderMode()
        {
            _mode = (_mode == MeshRenderMode.Shaded) ? MeshRenderMode.WireOverlay : MeshRenderMode.Shaded;
            Invalidate();
        }

        /// <summary>
        /// Recentres on the bounds without changing rotation or projection; radius 5 gives distance
        /// 11 and ortho size 6.
        /// </summary>
        public void FitToView()
        {
            if (!_hasMesh) return;
            _target = _boundsCenter;
            _distance = MathF.Max(_boundsRadius * 2.2f, NearFarMinSpan);
            _orthoSize = MathF.Max(_boundsRadius * 1.2f, NearFarMinSpan);
            Invalidate();
        }

        /// <summary>
        /// Identity rotation: the camera looks along -Z, so the eye sits on the +Z side of the
        /// target.
        /// </summary>
        public void ViewFront()
        {
            _rot = Quaternion.Identity;
            Invalidate();
        }

        /// <summary>
        /// A quarter turn about Y: the camera looks along -X from the +X side.
        /// </summary>
        public void ViewRight()
        {
            _rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2f);
            Invalidate();
        }

        /// <summary>
        /// A quarter turn about X: the camera looks down -Y from above, and the screen's up vector
        /// becomes -Z.
        /// </summary>
        public void ViewTop()
        {
            _rot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2f);
            Invalidate();
        }

        /// <summary>
        /// An eighth turn about Y combined with a 0.35π tilt about X, normalized to keep the
        /// quaternion unit length.
        /// </summary>
        public void ViewIsometric()
        {
            var qYaw = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 4f);
            var qPitch = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI * 0.35f);
            _rot = Quaternion.Normalize(qPitch * qYaw);
            Invalidate();
        }

        public void FocusView() => Focus();
        public void InvalidateView() => Invalidate();
        /// <summary>
        /// Raw indices take precedence over face IDs; with neither present, the renderer's
        /// selection is cleared.
        /// </summary>
        private void ApplyTreeSelectionToRenderer()
        {
            if (!_renderer.IsInitialized) return;

            if (_treeSelIndices != null && _treeSelIndices.Length > 0)
            {
                _renderer.SetSelectionIndices(_treeSelIndices);
            }
            else if (_treeSelFaceIds != null && _treeSelFaceIds.Length > 0)
            {
                _renderer.SetSelectionFaces(_treeSelFaceIds);
            }
            else
            {
                _renderer.ClearSelection();
            }
        }

        /// <summary>
        /// A null overlay clears the renderer's overlay; otherwise the stored object is handed over
        /// as is.
        /// </summary>
        private void ApplyMeasurementOverlayToRenderer()
        {
            if (!_renderer.IsInitialized) return;

            if (_measurementOverlay == null)
            {
                _renderer.ClearMeasurementOverlay();
                return;
            }

            _renderer.SetMeasurementOverlay(_measurementOverlay);
        }

        /// <summary>
        /// Switches selection to face-ID form and drops any index selection. Before initialization
        /// only the stored copy changes; EnsureDx and every mesh upload apply it later.
        /// </summary>
        public void SetTreeSelectionFaces(int[] faceIds)
        {
            _treeSelIndices = null;
            _treeSelFaceIds = (faceIds != null && faceIds.Length > 0) ? (int[])faceIds.Clone() : null;
            if (_renderer.IsInitialized) ApplyTreeSelectionToRenderer();
            Invalidate();
        }

        /// <summary>
        /// Index counterpart of SetTreeSelectionFaces; it clears the face-ID form.
        /// </summary>
        public void SetTreeSelectionIndices(int[] indices)
        {
            _treeSelFaceIds = null;
            _treeSelIndices = (indices != null && indices.Length > 0) ? (int[])indices.Clone() : null;
            if (_renderer.IsInitialized) ApplyTreeSelectionToRenderer();
            Invalidate();
        }
        public void ClearTreeSelection()
        {
            _treeSelFaceIds = null;
            _treeSelIndices = null;
            if (_renderer.IsInitialized) _renderer.ClearSelection();
            Invalidate();
        }

        /// <summary>
        /// Stores the overlay by reference and pushes it now only if the renderer exists.
        /// </summary>
        internal void SetMeasurementOverlay(MeasurementOverlayData overlay)
        {
            _measurementOverlay = overlay;
            if (_renderer.IsInitialized) ApplyMeasurementOverlayToRenderer();
            Invalidate();
        }

        internal void ClearMeasurementOverlay()
        {
            _measurementOverlay = null;
            if (_renderer.IsInitialized) _renderer.ClearMeasurementOverlay();
            Invalidate();
        }

        /// <summary>
        /// Forwarded directly to the renderer; the control keeps no copy.
        /// </summary>
        public void SetSelectionOverlayColors(Vector4 visibleColor, Vector4 occludedColor)
        {
            _renderer.SetSelectionColors(visibleColor, occludedColor);
            Invalidate();
        }

        public void ResetSelectionOverlayColors()
        {
            _renderer.ResetSelectionColors();
            Invalidate();
        }

        public void SetSelectionOverlayBehavior(bool showOccluded, bool twoSided)
        {
            _renderer.SetSelectionBehavior(showOccluded, twoSided);
            Invalidate();
        }
        public void ResetSelectionOverlayBehavior()
        {
            _renderer.ResetSelectionBehavior();
            Invalidate();
        }
        /// <summary>
        /// Drops the pick indices and highlight without raising Picked, unlike ClearSelection.
        /// </summary>
        public void ClearFaceHighlight()
        {
            _pickedTri = -1;
            _pickedFaceId = -1;
            if (_renderer.IsInitialized) _renderer.ClearHighlight();
            Invalidate();
        }
        /// <summary>
        /// Like ClearFaceHighlight, but also raises Picked with null so listeners drop their
        /// selection; tree selection is left alone.
        /// </summary>
        public void ClearSelection()
        {
            _pickedTri = -1;
            _pickedFaceId = -1;

            if (_renderer.IsInitialized)
            {
                // 하이라이트 제거
                _renderer.ClearHighlight();
            }

            // 선택 패치/하이라이트 "정보"를 상위로 알려 clear
            Picked?.Invoke(null);

            Invalidate();
        }

        /// <summary>
        /// Re-raises the last pick, if any, from stored values without querying the renderer. With
        /// raiseEvent false it does nothing.
        /// </summary>
        public void RebuildSelectionPatch(bool raiseEvent)
        {
            if (!raiseEvent) return;

            // 마지막 피킹 정보가 있으면 다시 올려줌
            if (_pickedTri >= 0 || _pickedFaceId >= 0)
            {
                Picked?.Invoke(new MeshPickInfo(
                    _pickedFaceId, 0,
                    _pickedTri, 0,
                    _lastHitWorld, _lastHitDist
                ));
            }
        }

        /// <summary>
        /// Applies the view and then the projection, divides by W and maps NDC to pixels with Y
        /// flipped. A W at or below 1e-6 (behind the eye in perspective) or any non-finite value
        /// fails. On 800x600, NDC (0,0) maps to (400,300) and (1,1) to (800,0).
        /// </summary>
        private bool TryProjectWorldToScreen(Vector3 world, ViewProjectionState viewState, out PointF screen)
        {
            screen = default;

            Vector4 p = Vector4.Transform(Vector4.Transform(new Vector4(world, 1f), viewState.View), viewState.Proj);
            if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsNaN(p.W)) return false;
            if (float.IsInfinity(p.X) || float.IsInfinity(p.Y) || float.IsInfinity(p.W)) return false;
            if (p.W <= 1e-6f) return false;

            float invW = 1f / p.W;
            float ndcX = p.X * invW;
            float ndcY = p.Y * invW;
            if (float.IsNaN(ndcX) || float.IsNaN(ndcY) || float.IsInfinity(ndcX) || float.IsInfinity(ndcY)) return false;

            // Sizes are at least 1, so a collapsed control still yields finite coordinates.
            float w = Math.Max(1, ClientSize.Width);
            float h = Math.Max(1, ClientSize.Height);

            float sx = (ndcX * 0.5f + 0.5f) * w;
            float sy = (1f - (ndcY * 0.5f + 0.5f)) * h;
            if (float.IsNaN(sx) || float.IsNaN(sy) || float.IsInfinity(sx) || float.IsInfinity(sy)) return false;

            screen = new PointF(sx, sy);
            return true;
        }



        /// <summary>
        /// Sets opaque painting so WinForms never erases the background, and hooks up input; the
        /// Direct3D device is created on HandleCreated, not here.
        /// </summary>
        public MeshViewDirectX()
        {
            BackColor = Color.Black;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
            TabStop = true;

            HandleCreated += (_, __) =>
            {
                // Do NOT initialize D3D during Control ctor (designer/layout may host us early).
                EnsureDx();
            };

            Resize += (_, __) =>
            {
                if (_renderer.IsInitialized)
                {
                    // Resize errors are swallowed; the next paint still renders or reports through
                    // its own error path.
                    try { _renderer.Resize(ClientSize.Width, ClientSize.Height); } catch { }
                }
                Invalidate();
            };

            MouseDown += HandleMouseDown;
            MouseUp += HandleMouseUp;
            MouseMove += HandleMouseMove;
            MouseWheel += HandleMouseWheel;
            DoubleClick += (_, __) => FitToView();
        }

        /// <summary>
        /// When disabled, drops mouse capture and button state so a later enable does not continue
        /// a stale drag.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!Enabled)
            {
                // 숨김으로 인해 Capture가 살아남아 WinForms state가 꼬이는 케이스 방지
                try { Capture = false; } catch { }
                _lDown = _mDown = _rDown = false;
                _dragged = false;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Prevent flicker: D3D draws the full frame.
        }

        /// <summary>
        /// Each paint makes sure the device exists, flushes pending uploads, copies cull and clip
        /// settings, then renders with a freshly built view state.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureDx();

            if (!_renderer.IsInitialized)
            {
                // An init failure is shown once; after that, paint simply does nothing.
                if (_dxInitError != null && !_shownInitError)
                {
                    _shownInitError = true;
                    MessageBox.Show(_dxInitError.ToString(), "DirectX init failed");
                }
                return;
            }

            try
            {
                UploadPendingIfNeeded();

                _renderer.BackfaceCullEps = _backfaceCullEps;
                EnsureAxisClipStartsUncut();
                _renderer.ClipEnabled = _clipEnabled;
                _renderer.ClipPlane = _clipPlane;

                ViewProjectionState viewState = BuildViewProjectionState();
                _renderer.Render(viewState.View, viewState.Proj, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                    _mode, _twoSided, _showEdges, _opacity);
            }
            catch (Exception ex)
            {
                // The first runtime failure on hardware triggers one rebuild on WARP and another
                // paint; if that rebuild fails, both exceptions are kept together. Later failures,
                // or any failure already on WARP, are only recorded and shown once.
                if (!_renderer.IsUsingWarp && !_warpRuntimeRecoveryAttempted)
                {
                    try
                    {
                        ReinitializeRendererWithWarp("runtime-recovery", ex);
                        Invalidate();
                        return;
                    }
                    catch (Exception warpEx)
                    {
                        _dxInitError = new AggregateException(ex, warpEx);
                    }
                }
                else
                {
                    _dxInitError = ex;
                }

                if (!_shownRuntimeError)
                {
                    _shownRuntimeError = true;
                    MessageBox.Show(_dxInitError.ToString(), "DirectX runtime error");
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the renderer only on explicit disposal, ignoring its errors so that
                // base cleanup still runs.
                try { _renderer.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Needs a window handle and makes one attempt only. After success it replays state stored
        /// while the renderer was absent: cull, clip, pending uploads, colours, selection and
        /// measurement overlay.
        /// </summary>
        private void EnsureDx()
        {
            if (_renderer.IsInitialized) return;
            if (!IsHandleCreated) return;
            if (_dxInitAttempted) return; // avoid spamming attempts

            _dxInitAttempted = true;
            try
            {
                _renderer.SetDebugLogSink(_debugLogSink);
                _renderer.Initialize(Handle, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                    preferWarp: s_preferWarpByDefault);
                _dxInitError = null;
                // If initialization already chose WARP, there is nothing to fall back to at
                // runtime.
                _warpRuntimeRecoveryAttempted = _renderer.IsUsingWarp;
                _renderer.BackfaceCullEps = _backfaceCullEps;
                EnsureAxisClipStartsUncut();
                _renderer.ClipEnabled = _clipEnabled;
                _renderer.ClipPlane = _clipPlane;

                UploadPendingIfNeeded();
                ApplyPartColoringToRenderer();
                ApplyTreeSelectionToRenderer();
                ApplyMeasurementOverlayToRenderer();
                Invalidate();
            }
            catch (Exception ex)
            {
                _dxInitError = ex;
            }
        }

        /// <summary>
        /// Exceptions propagate to OnPaint. Unlike EnsureDx, this uploads mesh and edges
        /// immediately instead of through the pending flags, so the new device gets all current
        /// data; the mesh upload clears the highlight unless preservation was requested.
        /// </summary>
        private void ReinitializeRendererWithWarp(string reason, Exception rootCause = null)
        {
            _renderer.Reinitialize(Handle, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), preferWarp: true);
            _renderer.SetDebugLogSink(_debugLogSink);
            _dxInitError = null;
            _warpRuntimeRecoveryAttempted = true;
            _renderer.BackfaceCullEps = _backfaceCullEps;
            EnsureAxisClipStartsUncut();
            _renderer.ClipEnabled = _clipEnabled;
            _renderer.ClipPlane = _clipPlane;

            UploadMeshNow();
            UploadEdgesNow();
            ApplyPartColoringToRenderer();
            ApplyTreeSelectionToRenderer();
            ApplyMeasurementOverlayToRenderer();

            if (rootCause != null)
            {
                _debugLogSink?.Invoke($"[DirectX] {reason} root={rootCause.GetType().Name}: {rootCause.Message}");
            }
            _debugLogSink?.Invoke("[DirectX] switched backend=WARP");
        }

        /// <summary>
        /// Decides once whether to start on WARP. The checks run in this order: force-WARP variable
        /// equal to "1", force-hardware variable equal to "1", non-Windows, Windows build 22000 or
        /// later, then a substring test on the first CPU's name read from the registry. Other
        /// variable values are ignored, a missing CPU name means hardware, and any exception means
        /// hardware.
        /// </summary>
        private static bool ComputePreferWarpDefault()
        {
            try
            {
                var forceWarp = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_WARP") ?? string.Empty).Trim();
                if (forceWarp == "1")
                {
                    return true;
                }

                var forceHardware = (Environment.GetEnvironmentVariable("STEPGEOMCHECKER_FORCE_HARDWARE") ?? string.Empty).Trim();
                if (forceHardware == "1")
                {
                    return false;
                }

                if (!OperatingSystem.IsWindows())
                {
                    return false;
                }

                // Windows Server 2022 is reported as Windows 10.0.20348 on current .NET.
                // If the version API says we are below Windows 11 21H2 (22000), check the CPU
                // and start on WARP immediately on Xeon hosts.
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
                {
                    return false;
                }

                using var cpuKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                var cpuName = cpuKey?.GetValue("ProcessorNameString") as string;
                if (string.IsNullOrWhiteSpace(cpuName))
                {
                    return false;
                }

                return cpuName.IndexOf("Xeon", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each flag is cleared only after its upload returns, so an exception leaves it set and
        /// the next paint retries.
        /// </summary>
        private void UploadPendingIfNeeded()
        {
            if (!_renderer.IsInitialized) return;

            if (_pendingUploadMesh)
            {
                UploadMeshNow();
                _pendingUploadMesh = false;
            }

            if (_pendingUploadEdges)
            {
                UploadEdgesNow();
                _pendingUploadEdges = false;
            }
        }

        /// <summary>
        /// Fewer than one packed vertex or one triangle resets every renderer buffer, colour,
        /// highlight, selection and overlay. Otherwise the mesh and face IDs are uploaded first,
        /// and colours, selection and overlay are reapplied after every mesh upload.
        /// </summary>
        private void UploadMeshNow()
        {
            if (_packedVerts6 == null || _indices == null || _packedVerts6.Length < 6 || _indices.Length < 3)
            {
                _renderer.UploadMesh(Array.Empty<float>(), Array.Empty<int>());
                _renderer.UploadTriFaceIds(Array.Empty<int>());
                _renderer.UploadTriPartIds(Array.Empty<int>());
                _renderer.SetFaceColors(Array.Empty<StepBridgeNative.PartColorInfo>());
                _renderer.SetPartColors(Array.Empty<StepBridgeNative.PartColorInfo>());
                _renderer.ClearHighlight();
                _renderer.ClearSelection();
                _renderer.ClearMeasurementOverlay();
                _preserveHighlightOnNextMeshUpload = false;
                return;
            }

            _renderer.UploadMesh(_packedVerts6, _indices);
            if (_triFaceIds != null && _triFaceIds.Length > 0)
                _renderer.UploadTriFaceIds(_triFaceIds);
            else
                _renderer.UploadTriFaceIds(Array.Empty<int>());
            ApplyPartColoringToRenderer();
            ApplyTreeSelectionToRenderer();
            ApplyMeasurementOverlayToRenderer();

            if (_preserveHighlightOnNextMeshUpload)
            {
                _preserveHighlightOnNextMeshUpload = false;
                // Keep existing highlight state mapped to same face IDs.
            }
            else
            {
                // Unless preservation was requested, the highlight and pick indices are dropped
                // with each new mesh.
                _renderer.ClearHighlight();
                _pickedTri = -1;
                _pickedFaceId = -1;
            }
        }

        private void UploadEdgesNow()
        {
            if (_edgeIndices == null || _edgeIndices.Length == 0)
            {
                _renderer.UploadEdges(Array.Empty<int>());
                return;
            }
            _renderer.UploadEdges(_edgeIndices);
        }

        /// <summary>
        /// When initialized, pushes all three tables, using empty arrays where nothing is stored,
        /// so colours from earlier calls are replaced.
        /// </summary>
        private void ApplyPartColoringToRenderer()
        {
            if (!_renderer.IsInitialized) return;

            if (_triPartIds != null && _triPartIds.Length > 0)
            {
                _renderer.UploadTriPartIds(_triPartIds);
            }
            else
            {
                _renderer.UploadTriPartIds(Array.Empty<int>());
            }

            if (_faceColors != null && _faceColors.Length > 0)
                _renderer.SetFaceColors(_faceColors);
            else
                _renderer.SetFaceColors(Array.Empty<StepBridgeNative.PartColorInfo>());

            if (_partColors != null && _partColors.Length > 0)
            {
                _renderer.SetPartColors(_partColors);
            }
            else
            {
                _renderer.SetPartColors(Array.Empty<StepBridgeNative.PartColorInfo>());
            }
        }

        // ---------- Mesh upload ----------
        public void SetMesh(float[] verts, int[] indices, int[] triFaceIds = null)
        {
            // Every call claims a new mesh generation first, so any build already in flight will
            // discard its results.
            int seq = Interlocked.Increment(ref _meshBuildSeq);
            // An edge build still running works on the old indices: it is superseded the same
            // way, so it publishes nothing and the new mesh starts its own.
            Interlocked.Increment(ref _edgeBuildSeq);
            _edgeBuildRunning = false;

            // Fewer than three floats or three indices counts as no mesh: CPU data is dropped, and
            // both uploads are marked pending so the next paint empties the GPU buffers.
            if (verts == null || verts.Length < 3 || indices == null || indices.Length < 3)
            {
                _hasMesh = false;
                ClearCpuMesh();
                _pendingUploadMesh = true;
                _pendingUploadEdges = true;
                _preserveHighlightOnNextMeshUpload = false;
                // A build still running is now stale and no longer clears the running flag, so
                // this call does.
                _meshBuildRunning = false;
                Invalidate();
                return;
            }

            // CPU 데이터 먼저 보관(피킹/스냅은 렌더러 없이도 가능)
            _verts = verts;
            // The arrays are kept by reference, not copied.
            _indices = indices;
            _triFaceIds = triFaceIds;

            // _hasMesh stays false until the background build publishes bounds. Until then input,
            // fitting and picking ignore the new arrays, and no paint uploads the new indices
            // with the previous packed vertices.
            _hasMesh = false;
            _pendingUploadMesh = false;
            _pickedTri = -1;
            _pickedFaceId = -1;
            _preserveHighlightOnNextMeshUpload = false;

            // Set before the task starts, so busy cannot end before this build has finished.
            _meshBuildRunning = true;
            UI(() => SetBusy(true));


            // 무거운 바운딩/법선/패킹은 백그라운드에서
            Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // The generation is checked before the heavy work, after it, and once more on
                    // the UI thread, since a newer SetMesh can arrive at any of those points.
                    if (seq != Volatile.Read(ref _meshBuildSeq)) return;

                    BuildBoundsNormalsPacked(verts, indices,
                        out var bmin, out var bmax, out var bcenter, out var bradius,
                        out var vtxNormals, out var triNormals, out var packed6);

                    if (seq != Volatile.Read(ref _meshBuildSeq)) return;

                    UI(() =>
                    {
                        if (IsDisposed) return;
                        if (seq != Volatile.Read(ref _meshBuildSeq)) return;

                        // Bounds, normals and packed vertices are published together with
                        // _hasMesh, so every reader sees one consistent mesh.
                        _boundsMin = bmin;
                        _boundsMax = bmax;
                        _boundsCenter = bcenter;
                        _boundsRadius = bradius;
                        _vtxNormals = vtxNormals;
                        _triNormals = triNormals;
                        _packedVerts6 = packed6;

                        _hasMesh = true;

                        // Order matters here: the automatic clip offset needs _hasMesh and the new
                        // bounds, and FitToView needs _hasMesh.
                        EnsureAxisClipStartsUncut();
                        _pendingUploadMesh = true;

                        FitToView();
                        Invalidate();

                        if (_showEdges) EnsureEdgesBuiltAsync();
                    });
                }
                finally
                {
                    sw.Stop();
                    // Only the current generation may clear the flag; a superseded build leaves
                    // that to the newer one.
                    if (seq == Volatile.Read(ref _meshBuildSeq))
                        _meshBuildRunning = false;

                    // Busy ends only when neither the mesh build nor the edge build is running,
                    // checked on the UI thread.
                    UI(() =>
                    {
                        if (!_meshBuildRunning && !_edgeBuildRunning)
                            SetBusy(false);
                    });
                }
            });
        }

        private void EnsureEdgesBuiltAsync()
        {
            if (!_showEdges) return;
            if (!_hasMesh) return;
            if (_indices == null) return;
            if (_triNormals == null) return;

            // While an edge build is running, a new request is dropped rather than queued. A new
            // mesh supersedes a running build (SetMesh), so it still gets its own edges.
            if (_edgeBuildRunning) return;

            int seq = Interlocked.Increment(ref _edgeBuildSeq);
            _edgeBuildRunning = true;
            UI(() => SetBusy(true));


            // Takes the current arrays on the calling thread, so the task never sees a later
            // mesh's arrays.
            var indices = _indices;
            var triNormals = _triNormals;

            Task.Run(() =>
            {
                try
                {
                    // Uses the same three-point generation check as the mesh build.
                    if (seq != Volatile.Read(ref _edgeBuildSeq)) return;
                    int[] edges = BuildFeatureEdgesSorted(indices, triNormals);
                    if (seq != Volatile.Read(ref _edgeBuildSeq)) return;

                    UI(() =>
                    {
                        if (IsDisposed) return;
                        if (seq != Volatile.Read(ref _edgeBuildSeq)) return;

                        _edgeIndices = edges;
                        _pendingUploadEdges = true;
                        Invalidate();
                    });
                }
                finally
                {
                    if (seq == Volatile.Read(ref _edgeBuildSeq))
                        _edgeBuildRunning = false;

                    UI(() =>
                    {
                        if (!_meshBuildRunning && !_edgeBuildRunning)
                            SetBusy(false);
                    });
                }
            });
        }

        /// <summary>
        /// Computes bounds, per-triangle and per-vertex normals and the interleaved upload buffer.
        /// It touches no control state, so it runs on a pool thread.
        /// </summary>
        private static void BuildBoundsNormalsPacked(
            float[] verts, int[] indices,
            out Vector3 boundsMin, out Vector3 boundsMax, out Vector3 boundsCenter, out float boundsRadius,
            out Vector3[] vtxNormals, out Vector3[] triNormals, out float[] packed6)
        {
            Vector3 GetV(int idx)
            {
                int p = idx * 3;
                return new Vector3(verts[p + 0], verts[p + 1], verts[p + 2]);
            }

            // Trailing floats beyond a multiple of three are ignored.
            int vertCount = verts.Length / 3;
            Vector3 bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 bmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            for (int i = 0; i < vertCount; i++)
            {
                Vector3 v = new Vector3(verts[i * 3 + 0], verts[i * 3 + 1], verts[i * 3 + 2]);
                bmin = Vector3.Min(bmin, v);
                bmax = Vector3.Max(bmax, v);
            }

            boundsMin = bmin;
            boundsMax = bmax;
            // Example: bounds (0,0,0)-(2,2,1) give center (1,1,0.5) and radius sqrt(1+1+0.25) =
            // 1.5.
            boundsCenter = (bmin + bmax) * 0.5f;
            boundsRadius = MathF.Max((bmax - boundsCenter).Length(), NearFarMinSpan);

            int triCount = indices.Length / 3;
            vtxNormals = new Vector3[vertCount];
            triNormals = new Vector3[triCount];


            for (int t = 0; t < triCount; t++)
            {
                int i0 = indices[t * 3 + 0];
                int i1 = indices[t * 3 + 1];
                int i2 = indices[t * 3 + 2];

                Vector3 p0 = GetV(i0);
                Vector3 p1 = GetV(i1);
                Vector3 p2 = GetV(i2);

                // The unit normal comes from the cross product of the two edges leaving p0: p0 =
                // (0,0,0), p1 = (1,0,0), p2 = (0,1,0) gives (0,0,1). Degenerate triangles keep
                // their tiny or zero vector.
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                if (n.LengthSquared() > 1e-20f) n = Vector3.Normalize(n);
                triNormals[t] = n;

                // Vertex normals sum the unit normals of the adjacent triangles, so each triangle
                // counts equally whatever its area.
                vtxNormals[i0] += n;
                vtxNormals[i1] += n;
                vtxNormals[i2] += n;
            }

            for (int i = 0; i < vertCount; i++)
            {
                Vector3 n = vtxNormals[i];
                // A vertex with no triangles, or with normals that cancel, falls back to +Z.
                vtxNormals[i] = (n.LengthSquared() > 1e-20f) ? Vector3.Normalize(n) : Vector3.UnitZ;
            }

            // Pack POS + NORMAL
            packed6 = new float[vertCount * 6];
            // Layout per vertex: x, y, z, nx, ny, nz.
            for (int i = 0; i < vertCount; i++)
            {
                packed6[i * 6 + 0] = verts[i * 3 + 0];
                packed6[i * 6 + 1] = verts[i * 3 + 1];
                packed6[i * 6 + 2] = verts[i * 3 + 2];

                Vector3 n = vtxNormals[i];
                packed6[i * 6 + 3] = n.X;
                packed6[i * 6 + 4] = n.Y;
                packed6[i * 6 + 5] = n.Z;
            }
        }

        /// <summary>
        /// Returns line-list pairs of vertex indices, one pair for each edge that is used by a
        /// single triangle or whose first two triangles meet at 30 degrees or more.
        /// </summary>
        private static int[] BuildFeatureEdgesSorted(int[] indices, Vector3[] triNormals)
        {
            // cos 30° is about 0.866; a dot product at or below it means the two normals differ by
            // at least 30 degrees.
            float cosThr = MathF.Cos((30.0f) * (MathF.PI / 180.0f));

            int triCount = indices.Length / 3;
            // Each triangle contributes three edge uses, and all of them are recorded before
            // sorting.
            int maxEdges = triCount * 3;

            // 1) 키/트라이스 배열 만들기
            var keys = new ulong[maxEdges];
            var tris = new int[maxEdges];
            int k = 0;

            // Orders the two endpoints so both windings of a shared edge give the same key: edges
            // 7-3 and 3-7 both put 3 in the high 32 bits and 7 in the low 32.
            void PushEdge(int a, int b, int t)
            {
                int mn = a < b ? a : b;
                int mx = a < b ? b : a;
                keys[k] = ((ulong)(uint)mn << 32) | (uint)mx;
                tris[k] = t;
                k++;
            }

            for (int t = 0; t < triCount; t++)
            {
                int i0 = indices[t * 3 + 0];
                int i1 = indices[t * 3 + 1];
                int i2 = indices[t * 3 + 2];
                PushEdge(i0, i1, t);
                PushEdge(i1, i2, t);
                PushEdge(i2, i0, t);
            }

            // 2) 키로 정렬 (같은 edge가 붙어서 나옴)
            Array.Sort(keys, tris);

            // 3) 같은 키 구간을 훑으며 경계/각도 판단
            var outList = new List<int>(Math.Max(1024, maxEdges / 6));

            // Sorting the keys together with their triangle IDs groups each edge's uses into one
            // run, and each run emits at most one pair.
            int p = 0;
            while (p < maxEdges)
            {
                ulong key = keys[p];
                int a = (int)(key >> 32);
                int b = (int)(key & 0xFFFFFFFFu);

                int t0 = tris[p];
                int t1 = -1;

                int q = p + 1;
                // 최대 2개 triangle만 가정 (manifold). 3개 이상(이상)도 혹시 들어오면 첫 2개로 판단.
                while (q < maxEdges && keys[q] == key)
                {
                    if (t1 < 0) t1 = tris[q];
                    q++;
                }

                // A run of one means only one triangle uses this edge.
                if (t1 < 0)
                {
                    // boundary
                    outList.Add(a);
                    outList.Add(b);
                }
                else
                {
                    // Only the first two triangles of a run are compared. A 90° fold gives a dot
                    // of 0 and is emitted; coplanar triangles give 1 and are skipped. A degenerate
                    // triangle's zero normal gives 0, so its edges are emitted.
                    float d = Vector3.Dot(triNormals[t0], triNormals[t1]);
                    d = Math.Clamp(d, -1f, 1f);
                    if (d <= cosThr)
                    {
                        outList.Add(a);
                        outList.Add(b);
                    }
                }

                p = q;
            }

            return outList.ToArray();
        }


        /// <summary>
        /// Returns to the no-mesh state; the radius goes back to its initial value of 1.
        /// </summary>
        private void ClearCpuMesh()
        {
            _verts = null;
            _indices = null;
            _triFaceIds = null;
            _vtxNormals = null;
            _triNormals = null;

            _edgeIndices = null;
            _packedVerts6 = null;

            _pickedTri = -1;
            _pickedFaceId = -1;

            _boundsMin = Vector3.Zero;
            _boundsMax = Vector3.Zero;
            _boundsCenter = Vector3.Zero;
            _boundsRadius = 1f;
        }
        /// <summary>
        /// Runs the action on the UI thread: directly when already there, otherwise queued with
        /// BeginInvoke without waiting. When the control is disposed or has no handle yet, the
        /// action is dropped, not queued.
        /// </summary>
        private void UI(Action a)
        {
            if (IsDisposed)
            {
                return;
            }

            if (!IsHandleCreated)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(a);
            }
            else
            {
                a();
            }
        }

        // ---------- Input ----------
        private void HandleMouseDown(object sender, MouseEventArgs e)
        {
            // Disabled controls ignore presses; otherwise the control takes focus and capture, so
            // drags that leave it still arrive.
            if (!Enabled) return;
            Focus();
            Capture = true;
            _downMouse = _lastMouse = e.Location;
            _dragged = false;

            if (e.Button == MouseButtons.Left) _lDown = true;
            if (e.Button == MouseButtons.Middle) _mDown = true;
            if (e.Button == MouseButtons.Right) _rDown = true;
        }

        private void HandleMouseUp(object sender, MouseEventArgs e)
        {
            // A left release counts as a click only if the press never crossed the drag threshold.
            if (e.Button == MouseButtons.Left && _lDown && !_dragged)
                DoPick(e.Location);

            if (e.Button == MouseButtons.Left) _lDown = false;
            if (e.Button == MouseButtons.Middle) _mDown = false;
            if (e.Button == MouseButtons.Right) _rDown = false;

            // Capture is released only once every tracked button is up.
            if (!_lDown && !_mDown && !_rDown)
                Capture = false;
        }

        private void HandleMouseMove(object sender, MouseEventArgs e)
        {
            // Mesh 없으면 입력 무시
            if (!_hasMesh)
            {
                _lastMouse = e.Location;
                return;
            }

            if (!_lDown && !_mDown && !_rDown)
            {
                _lastMouse = e.Location;
                return;
            }

            // Drag threshold: from a press at (100,100), a move to (102,101) is still a click,
            // while (103,100) starts a drag. The crossing event only records the position, so
            // movement begins with the next event.
            if (!_dragged)
            {
                int dx = Math.Abs(e.X - _downMouse.X);
                int dy = Math.Abs(e.Y - _downMouse.Y);
                if (dx >= DragThresholdPx || dy >= DragThresholdPx)
                {
                    _dragged = true;
                    _lastMouse = e.Location;
                    return;
                }
                _lastMouse = e.Location;
                return;
            }

            int deltaX = e.X - _lastMouse.X;
            int deltaY = e.Y - _lastMouse.Y;

            bool shift = (ModifierKeys & Keys.Shift) != 0;
            // Left or middle drag orbits; right drag, or any drag with Shift held, pans.
            bool orbit = !_rDown && !shift;

            if (orbit && (_mDown || _lDown))
            {
                // 100 px to the right gives 0.6 rad of yaw; 100 px down gives 0.45 rad of pitch.
                float yawRad = deltaX * OrbitYawRadPerPixel;
                float pitchRad = deltaY * OrbitPitchRadPerPixel;

                // The axes come from the current rotation, so yaw turns about the screen's up and
                // pitch about the screen's right; the result is combined with the current rotation
                // and renormalized to stop drift.
                Vector3 upAxis = Vector3.Transform(Vector3.UnitY, _rot);
                if (upAxis.LengthSquared() < 1e-10f) upAxis = Vector3.UnitY;
                else upAxis = Vector3.Normalize(upAxis);

                Vector3 rightAxis = Vector3.Transform(Vector3.UnitX, _rot);
                if (rightAxis.LengthSquared() < 1e-10f) rightAxis = Vector3.UnitX;
                else rightAxis = Vector3.Normalize(rightAxis);

                Quaternion yaw = Quaternion.CreateFromAxisAngle(upAxis, yawRad);
                Quaternion pitch = Quaternion.CreateFromAxisAngle(rightAxis, pitchRad);
                _rot = Quaternion.Normalize(pitch * yaw * _rot);
                Invalidate();
            }
            else
            {
                // The pan step scales with zoom: in perspective, distance 10 gives 0.015 world
                // units per pixel; in orthographic, size 12 gives 0.024.
                float sensitivity = _isOrtho
                    ? MathF.Max(_orthoSize, 1e-6f) * 0.002f
                    : MathF.Max(_distance, 1e-6f) * 0.0015f;

                Vector3 rightAxis = Vector3.Transform(Vector3.UnitX, _rot);
                Vector3 upAxis = Vector3.Transform(Vector3.UnitY, _rot);

                // The target moves against the mouse in X and with it in screen Y, so the model
                // follows the cursor.
                _target += (-rightAxis * deltaX + upAxis * deltaY) * sensitivity;
                Invalidate();
            }

            _lastMouse = e.Location;
        }

        private void HandleMouseWheel(object sender, MouseEventArgs e)
        {
            if (!_hasMesh) return;

            // Each wheel event zooms by a fixed 10% step whatever the delta size: distance 10
            // becomes 9 on a forward roll and 11 on a backward one, and values never drop below
            // 1e-6.
            float zoomFactor = e.Delta > 0 ? 0.9f : 1.1f;
            if (_isOrtho)
                _orthoSize = MathF.Max(_orthoSize * zoomFactor, 1e-6f);
            else
                _distance = MathF.Max(_distance * zoomFactor, 1e-6f);

            Invalidate();
        }

        // ---------- Picking ----------
        private void DoPick(Point pt)
        {
            if (!_hasMesh) return;
            if (!_renderer.IsInitialized) return;


            // Renderer cull and clip settings are refreshed first, so the pick uses the same
            // settings as the last paint.
            _renderer.BackfaceCullEps = _backfaceCullEps;
            EnsureAxisClipStartsUncut();
            _renderer.ClipEnabled = _clipEnabled;
            _renderer.ClipPlane = _clipPlane;

            ViewProjectionState viewState = BuildViewProjectionState();
            var (ro, rd) = ScreenPointToRay(pt, viewState.View, viewState.Proj);

            _pickedTri = -1;
            _pickedFaceId = -1;

            // Prefer exact B-Rep surface hit when available.
            if (rd.LengthSquared() >= 1e-20f &&
                BRepPick != null &&
                BRepPick(ro, rd, out int brepFace, out Vector3 brepPos, out float brepT))
            {
                // A B-Rep hit carries no triangle, so _pickedTri stays -1.
                _pickedFaceId = brepFace;
                _lastHitWorld = brepPos;
                _lastHitDist = brepT;

                if (_autoPickHighlightEnabled)
                    _renderer.SetHighlightFace(brepFace);
                else
                    _renderer.ClearHighlight();

                Picked?.Invoke(new MeshPickInfo(
                    brepFace, 0,
                    -1, 0,
                    brepPos, brepT));

                Invalidate();
                return;
            }

            bool ok;
            MeshViewDXRenderer.PickResult hit;
            // The highlight follows AutoPickHighlightEnabled; a plain pick that succeeds clears
            // any earlier highlight.
            if (_autoPickHighlightEnabled)
                ok = _renderer.TryPickAndHighlight(pt.X, pt.Y, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                                                   viewState.View, viewState.Proj, _twoSided, out hit);
            else
            {
                ok = _renderer.TryPick(pt.X, pt.Y, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                                       viewState.View, viewState.Proj, _twoSided, out hit);
                if (ok) _renderer.ClearHighlight();
            }

            if (ok)
            {
                _pickedTri = hit.TriIndex;
                _pickedFaceId = hit.FaceId;
                _lastHitWorld = hit.Position;
                _lastHitDist = hit.T;

                Picked?.Invoke(new MeshPickInfo(
                    hit.FaceId, 0,
                    hit.TriIndex, 0,
                    hit.Position, hit.T
                ));

                Invalidate();
                return;
            }

            // A miss clears the highlight and raises Picked with null.
            ClearSelection();
        }

        /// <summary>
        /// Uses the same lookup order as DoPick but leaves the highlight, the stored pick and
        /// events untouched; only the renderer's cull and clip settings are refreshed.
        /// </summary>
        internal bool TryBuildPickInfoAtClient(Point pt, out MeshPickInfo pick)
        {
            pick = default;
            if (!_hasMesh || !_renderer.IsInitialized) return false;

            _renderer.BackfaceCullEps = _backfaceCullEps;
            EnsureAxisClipStartsUncut();
            _renderer.ClipEnabled = _clipEnabled;
            _renderer.ClipPlane = _clipPlane;

            ViewProjectionState viewState = BuildViewProjectionState();
            var (ro, rd) = ScreenPointToRay(pt, viewState.View, viewState.Proj);

            if (rd.LengthSquared() >= 1e-20f &&
                BRepPick != null &&
                BRepPick(ro, rd, out int brepFace, out Vector3 brepPos, out float brepT))
            {
                pick = new MeshPickInfo(
                    brepFace, 0,
                    -1, 0,
                    brepPos, brepT);
                return true;
            }

            bool ok = _renderer.TryPick(pt.X, pt.Y, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                                        viewState.View, viewState.Proj, _twoSided, out var hit);
            if (!ok) return false;

            pick = new MeshPickInfo(
                hit.FaceId, 0,
                hit.TriIndex, 0,
                hit.Position, hit.T
            );
            return true;
        }

        /// <summary>
        /// Unprojects the pixel centre at NDC depths 0 and 1, which System.Numerics projections map
        /// to the near and far planes, and returns a ray starting at the near point. A singular
        /// matrix or a zero W returns a zero direction, which callers treat as no ray. For width
        /// 800 and x = 399, ndcX = 2*399.5/800 - 1 = -0.00125.
        /// </summary>
        private (Vector3 origin, Vector3 direction) ScreenPointToRay(Point pt, Matrix4x4 view, Matrix4x4 proj)
        {
            if (!Matrix4x4.Invert(view * proj, out Matrix4x4 invViewProj))
                return (default, Vector3.Zero);

            float w = Math.Max(1, ClientSize.Width);
            float h = Math.Max(1, ClientSize.Height);

            // Pixel center convention (+0.5) to better match rasterization sampling.
            float ndcX = ((2.0f * (pt.X + 0.5f) / w) - 1.0f);
            float ndcY = (1.0f - (2.0f * (pt.Y + 0.5f) / h));

            Vector4 nearClip = new Vector4(ndcX, ndcY, 0f, 1f);
            Vector4 farClip = new Vector4(ndcX, ndcY, 1f, 1f);

            Vector4 nearWorld = Vector4.Transform(nearClip, invViewProj);
            Vector4 farWorld = Vector4.Transform(farClip, invViewProj);

            if (MathF.Abs(nearWorld.W) > 1e-20f)
                nearWorld /= nearWorld.W;
            else
                return (default, Vector3.Zero);

            if (MathF.Abs(farWorld.W) > 1e-20f)
                farWorld /= farWorld.W;
            else
                return (default, Vector3.Zero);

            Vector3 origin = new Vector3(nearWorld.X, nearWorld.Y, nearWorld.Z);
            Vector3 direction = Vector3.Normalize(new Vector3(
                farWorld.X - nearWorld.X,
                farWorld.Y - nearWorld.Y,
                farWorld.Z - nearWorld.Z));

            return (origin, direction);
        }



        // ---------- View-projection ----------
        private (Matrix4x4 view, Matrix4x4 proj) ComputeViewProj()
        {
            // Takes the matrices from the same builder that paint and picking use.
            ViewProjectionState state = BuildViewProjectionState();
            return (state.View, state.Proj);
        }

        /// <summary>
        /// Projects with the current camera, built the same way paint builds it.
        /// </summary>
        internal bool TryProjectWorldToClient(Vector3 world, out PointF screen)
        {
            return TryProjectWorldToScreen(world, BuildViewProjectionState(), out screen);
        }

        /// <summary>
        /// Builds the frame from target, distance and rotation, refitting the depth range for this
        /// exact view on every call.
        /// </summary>
        private ViewProjectionState BuildViewProjectionState()
        {
            float w = Math.Max(1, ClientSize.Width);
            float h = Math.Max(1, ClientSize.Height);
            float aspect = w / h;

            Vector3 camLocal = new Vector3(0f, 0f, -1f);
            Vector3 upLocal = new Vector3(0f, 1f, 0f);
            Vector3 camForward = Vector3.Transform(camLocal, _rot);
            Vector3 camUp = Vector3.Transform(upLocal, _rot);
            // The eye sits _distance behind the target along the rotated -Z. In ortho mode the
            // distance still places the eye, and _orthoSize sets the visible half-height, or the
            // half-width when the control is narrower than tall, so a fit keeps the whole model.
            Vector3 eye = _target - (camForward * _distance);

            Matrix4x4 view = Matrix4x4.CreateLookAt(eye, _target, camUp);
            ComputeDepthRange(view, out float viewDepthMin, out float viewDepthMax, out float depthSpan, out float appliedMargin, out float nearPlane, out float farPlane);
            Matrix4x4 proj;

            if (_isOrtho)
            {
                // Example: 800x400 (aspect 2) gives halfH = orthoSize and halfW = 2*orthoSize;
                // 400x800 (aspect 0.5) gives halfH = 2*orthoSize and halfW = orthoSize. The
                // shorter side always spans 2*orthoSize.
                float halfH = MathF.Max(_orthoSize, 1e-6f) / MathF.Min(aspect, 1f);
                float halfW = halfH * aspect;
                proj = Matrix4x4.CreateOrthographicOffCenter(-halfW, halfW, -halfH, halfH, nearPlane, farPlane);
            }
            else
            {
                // Perspective uses a 45° vertical field of view.
                proj = Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 4f, aspect, nearPlane, farPlane);
            }

            return new ViewProjectionState(view, proj, eye, aspect, nearPlane, farPlane, viewDepthMin, viewDepthMax, depthSpan, appliedMargin);
        }

        private DebugSnapshot BuildDebugSnapshot(ViewProjectionState state)
        {
            float worldDiagonal = (_boundsMax - _boundsMin).Length();
            return new DebugSnapshot(
                _isOrtho ? "Orthographic" : "Perspective",
                Math.Max(1, ClientSize.Width),
                Math.Max(1, ClientSize.Height),
                state.Aspect,
                state.CameraPosition,
                _target,
                _distance,
                _orthoSize,
                _boundsMin,
                _boundsMax,
                worldDiagonal,
                state.ViewDepthMin,
                state.ViewDepthMax,
                state.Near,
                state.Far,
                state.DepthSpan,
                state.AppliedMargin,
                _clipEnabled,
                _clipPlane,
                _opacity,
                _mode,
                _showEdges);
        }

        /// <summary>
        /// Fits near and far to the eight bounding-box corners in view space; the view looks down
        /// -Z, so each corner's depth is its negated Z.
        /// </summary>
        private unsafe void ComputeDepthRange(Matrix4x4 view, out float viewDepthMin, out float viewDepthMax, out float depthSpan, out float appliedMargin, out float nearPlane, out float farPlane)
        {
            viewDepthMin = DefaultNearPlane;
            viewDepthMax = DefaultFarPlane;
            depthSpan = DefaultFarPlane - DefaultNearPlane;
            appliedMargin = 0f;
            nearPlane = DefaultNearPlane;
            farPlane = DefaultFarPlane;

            // Without a published mesh, the fixed defaults stand.
            if (!_hasMesh)
            {
                return;
            }

            Vector3 min = _boundsMin;
            Vector3 max = _boundsMax;

            Vector3* corners = stackalloc Vector3[8];
            corners[0] = new Vector3(min.X, min.Y, min.Z);
            corners[1] = new Vector3(max.X, min.Y, min.Z);
            corners[2] = new Vector3(min.X, max.Y, min.Z);
            corners[3] = new Vector3(max.X, max.Y, min.Z);
            corners[4] = new Vector3(min.X, min.Y, max.Z);
            corners[5] = new Vector3(max.X, min.Y, max.Z);
            corners[6] = new Vector3(min.X, max.Y, max.Z);
            corners[7] = new Vector3(max.X, max.Y, max.Z);

            Span<Vector3> cornerSpan = new Span<Vector3>(corners, 8);

            bool hasDepth = false;
            float minDepth = float.MaxValue;
            float maxDepth = float.MinValue;

            for (int i = 0; i < cornerSpan.Length; i++)
            {
                Vector3 viewPos = Vector3.Transform(cornerSpan[i], view);
                float depth = -viewPos.Z;
                if (float.IsNaN(depth) || float.IsInfinity(depth))
                {
                    continue;
                }

                if (!hasDepth)
                {
                    minDepth = depth;
                    maxDepth = depth;
                    hasDepth = true;
                    continue;
                }

                if (depth < minDepth) minDepth = depth;
                if (depth > maxDepth) maxDepth = depth;
            }

            if (!hasDepth)
            {
                return;
            }

            float worldSpan = (_boundsMax - _boundsMin).Length();
            float measuredSpan = MathF.Max(maxDepth - minDepth, 0f);
            // Example: diagonal 10 and corner depths 15..25 give span 10 and margin max(1,
            // max(0.1, 0.05)) = 1, so near is 14 and far is max(14 + 12, 26) = 26. With the camera
            // inside the box the minimum depth is negative, and near clamps to 0.01.
            depthSpan = MathF.Max(measuredSpan, MathF.Max(worldSpan * NearFarMinMarginRatioOfDiagonal, NearFarMinSpan));
            appliedMargin = MathF.Max(depthSpan * NearFarMarginRatio, MathF.Max(worldSpan * NearFarMinMarginRatioOfDiagonal, NearFarMinMarginAbs));

            nearPlane = MathF.Max(NearFarMinLimit, minDepth - appliedMargin);
            farPlane = MathF.Max(nearPlane + MathF.Max(depthSpan + appliedMargin * 2f, NearFarMinSpan), maxDepth + appliedMargin);

            viewDepthMin = minDepth;
            viewDepthMax = maxDepth;
            // The reported span is reset to the measured one, while the planes were computed from
            // the padded span.
            depthSpan = MathF.Max(maxDepth - minDepth, 0f);
        }

        // ---------- Ray-triangle ----------
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool RayTri(Vector3 ro, Vector3 rd, Vector3 a, Vector3 b, Vector3 c,
        out float t, out float u, out float v)
        {
            // Ray-triangle test. A det near zero means the ray is parallel to the triangle. u and
            // v are barycentric weights that must fall inside the triangle, and t is the distance
            // along rd, so only hits in front of the origin count. The sign of det is not checked,
            // so hits from either side count.
            const float EPS = 1e-8f;

            t = u = v = 0f;

            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;

            Vector3 pvec = Vector3.Cross(rd, edge2);
            float det = Vector3.Dot(edge1, pvec);
            if (MathF.Abs(det) < EPS) return false;

            float invDet = 1.0f / det;

            Vector3 tvec = ro - a;
            u = Vector3.Dot(tvec, pvec) * invDet;
            if (u < 0f || u > 1f) return false;

            Vector3 qvec = Vector3.Cross(tvec, edge1);
            v = Vector3.Dot(rd, qvec) * invDet;
            if (v < 0f || (u + v) > 1f) return false;

            t = Vector3.Dot(edge2, qvec) * invDet;
            return t > 0f;
        }
    }
}
