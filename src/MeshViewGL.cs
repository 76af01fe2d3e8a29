/*
 * A WinForms OpenGL control that shows a triangle mesh through an orbit camera, lets the mouse
 * rotate, pan and zoom it, and selects a face or a patch of triangles on a left click. SetMesh
 * keeps the arrays on the CPU, builds bounds, normals, triangle adjacency and feature edges from
 * them, and only raises pending-upload flags. GPU buffers are filled by UploadPendingIfNeeded once
 * the renderer is initialized and the context is current, which happens in EnsureGl or OnPaint.
 * The camera fields (_target, _distance, _rot) feed ComputeViewProj, which serves both drawing and
 * ScreenPointToRay. A click asks the optional BRepPick delegate first, falls back to ray-triangle
 * tests, flags the selection for upload and raises Picked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using OpenTK.Graphics.OpenGL4;
using OpenTK.GLControl;
using OpenTK.Windowing.Common;

namespace StepGeomChecker
{
    public sealed class MeshViewGL : GLControl
    {
        /// <summary>
        /// Chooses between orthographic and perspective matrices in ComputeViewProj; in
        /// orthographic mode _distance also sets the visible size.
        /// </summary>
        private bool _isOrtho = false;

        /// <summary>
        /// EnsureGl stops retrying after three failed initializations; _glInitError keeps the last
        /// failure, and a paint-time exception also lands here.
        /// </summary>
        private bool _glInitAttempted = false;
        private int _glInitTries = 0;
        private Exception? _glInitError = null;

        /// <summary>
        /// Set by CPU-side changes and cleared by UploadPendingIfNeeded once a GL context is
        /// current; a mesh upload also forces the selection and edge uploads, because those index
        /// the new vertices.
        /// </summary>
        private bool _pendingUploadMesh = false;
        private bool _pendingUploadSelection = false;
        private bool _pendingUploadEdges = false;

        /// <summary>
        /// Each flag makes its message box appear at most once for the life of the control.
        /// </summary>
        private bool _shownInitError = false;
        private bool _shownRuntimeError = false;

        /// <summary>
        /// The ShowWireOverlayInShaded property reads and writes this same field.
        /// </summary>
        private bool _showEdges = true;
        private float _opacity = 1.0f;

        // 双面/背面裁剪 + 标准工程模式选项
        private bool _twoSided = true;                // 默认双面渲染
        /// <summary>
        /// Read only by TryPickMesh when TwoSided is off; it is not passed to the renderer, which
        /// is why its setter does not Invalidate.
        /// </summary>
        private float _backfaceCullEps = 0.03f;       // 轻度背面过滤 epsilon
        private MeshRenderMode _mode = MeshRenderMode.Shaded; // 默认工程着色

        /// <summary>
        /// Largest angle between the seed triangle's normal and any triangle added to the selection
        /// patch; PatchGrowAngleDeg clamps it to 1..89.
        /// </summary>
        private int _patchGrowAngleDeg = 35;

        // 自定义 CAD 相机参数
        private Vector3 _target = Vector3.Zero;
        /// <summary>
        /// The eye sits _distance behind _target along the rotated -Z axis, and _rot orients both
        /// the viewing direction and screen-up.
        /// </summary>
        private float _distance = 5.0f;
        private Quaternion _rot = Quaternion.Identity;

        /// <summary>
        /// After a pick, at most one of _pickedFaceId and _pickedTri is non-negative; _patchTris
        /// holds the triangle indices grown from _pickedTri.
        /// </summary>
        private int _pickedFaceId = -1;
        private int _pickedTri = -1;
        private readonly HashSet<int> _patchTris = new();

        private readonly MeshViewGLRenderer _renderer = new();

        public event Action<MeshPickInfo?>? Picked;
        public MeshBRepPickDelegate? BRepPick { get; set; }

        private enum DragMode { None, Rotate, Pan, Dolly }
        private DragMode _dragMode = DragMode.None;

        // 左键延后拾取
        private bool _pendingPick = false;
        /// <summary>
        /// The press position, used to tell a click from a drag; _lastMouse below is the previous
        /// move position, used for drag deltas.
        /// </summary>
        private Point _mouseDown;
        private bool _movedSinceDown = false;
        /// <summary>
        /// Moving more than 3 pixels on either axis since the press turns a left click into a drag
        /// and suppresses the pick.
        /// </summary>
        private const int ClickSlopPx = 3;

        private Point _lastMouse;
        /// <summary>
        /// Kept so RebuildSelectionPatch can raise Picked again with the same hit point and
        /// distance.
        /// </summary>
        private Vector3 _lastHitWorld;
        private float _lastHitDist;

        private bool _hasMesh = false;
        /// <summary>
        /// Flat layouts: three floats per vertex in _verts, three vertex indices per triangle in
        /// _indices, and an optional face id per triangle in _triFaceIds.
        /// </summary>
        private float[]? _verts;
        private int[]? _indices;
        private int[]? _triFaceIds;

        private Vector3[]? _vtxNormals;
        private Vector3[]? _triNormals;

        /// <summary>
        /// For each triangle, the triangles that share one of its edges; patch growing walks this
        /// graph.
        /// </summary>
        private List<int>[]? _triNeighbors;

        private Vector3 _boundsCenter;
        private float _boundsRadius;

        /// <summary>
        /// Pairs of vertex indices, one pair per line segment drawn as a feature or boundary edge.
        /// </summary>
        private int[]? _edgeIndices;

        public bool ShowEdges { get => _showEdges; set { _showEdges = value; Invalidate(); } }
        /// <summary>
        /// A value of 1.5 is stored as 1, and -0.2 as 0.
        /// </summary>
        public float Opacity { get => _opacity; set { _opacity = Math.Clamp(value, 0f, 1f); Invalidate(); } }

        // 兼容旧代码
        public bool ShowWireOverlayInShaded { get => _showEdges; set { _showEdges = value; Invalidate(); } }

        // 双面开关
        public bool TwoSided { get => _twoSided; set { _twoSided = value; Invalidate(); } }

        // 背面裁剪 eps
        public float BackfaceCullEps { get => _backfaceCullEps; set => _backfaceCullEps = Math.Max(0f, value); }

        public bool IsOrthographic => _isOrtho;
        public MeshRenderMode Mode => _mode;

        /// <summary>
        /// The setter does not regrow an existing patch; RebuildSelectionPatch does. The upper
        /// bound 89 keeps the cosine threshold above zero, so triangles with a zero normal never
        /// join a patch.
        /// </summary>
        public int PatchGrowAngleDeg { get => _patchGrowAngleDeg; set => _patchGrowAngleDeg = Math.Clamp(value, 1, 89); }

        public MeshViewGL()
        {
            // Requests an OpenGL 3.3 core-profile context for the renderer's shaders.
            this.API = ContextAPI.OpenGL;
            this.APIVersion = new Version(3, 3, 0, 0);
            this.Profile = ContextProfile.Core;
            this.Flags = ContextFlags.Default;

            this.BackColor = Color.Black;

            // Handle creation is the earliest point at which a context exists, so initialization
            // is tried here and again on each paint.
            this.HandleCreated += (_, __) => EnsureGl();
            this.Resize += (_, __) => Invalidate();

            this.MouseDown += OnMouseDown;
            this.MouseUp += OnMouseUp;
            this.MouseMove += OnMouseMove;
            this.MouseWheel += OnMouseWheel;

            this.DoubleClick += (_, __) => FitToView(); // 双击适应视图

            // Together with the empty OnPaintBackground, WinForms does not erase the control
            // first; each GL clear covers the whole client area.
            this.SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }

        // ── CAD 工程相机 UI ──
        public void ToggleProjection() { _isOrtho = !_isOrtho; Invalidate(); }
        /// <summary>
        /// Any mode other than Shaded becomes Shaded.
        /// </summary>
        public void ToggleRenderMode() { _mode = (_mode == MeshRenderMode.Shaded) ? MeshRenderMode.Wireframe : MeshRenderMode.Shaded; Invalidate(); }

        /// <summary>
        /// Example: a bounds radius of 1.5 puts the eye 3.3 from the box centre; the rotation is
        /// left unchanged.
        /// </summary>
        public void FitToView()
        {
            if (!_hasMesh) return;
            _target = _boundsCenter;
            _distance = MathF.Max(_boundsRadius * 2.2f, 0.001f);
            Invalidate();
        }

        /// <summary>
        /// With the eye behind the target along rotated -Z, ViewFront puts it on +Z, ViewRight on
        /// +X looking along -X, and ViewTop on +Y looking down with -Z as screen-up.
        /// </summary>
        public void ViewFront() { _rot = Quaternion.Identity; Invalidate(); }
        public void ViewRight() { _rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)Math.PI / 2f); Invalidate(); }
        public void ViewTop() { _rot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -(float)Math.PI / 2f); Invalidate(); }

        public void ViewIsometric()
        {
            var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)Math.PI / 4f);
            // Pitched down by atan(1/sqrt 2) about the camera's X, then turned about Y, so the view
            // runs along a cube diagonal.
            var pitch = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.Atan(1f / MathF.Sqrt(2f)));
            _rot = Quaternion.Normalize(yaw * pitch);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Initialization is retried here, so a control whose handle came before a usable
            // context still gets drawn.
            EnsureGl();

            // Without a renderer the frame is cleared so stale pixels don't show, and the stored
            // error is reported once.
            if (!_renderer.IsInitialized)
            {
                TryClearAndSwapForFailure();
                if (_glInitError != null && !_shownInitError)
                {
                    _shownInitError = true;
                    MessageBox.Show(_glInitError.ToString(), "OpenGL init/Shader failed");
                }
                return;
            }

            try
            {
                // GL calls act on the current context, so it is made current before the viewport
                // and any upload.
                MakeCurrent();
                int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
                GL.Viewport(0, 0, w, h);
                // Scissoring and sRGB conversion are switched off so leftover GL state cannot clip
                // the clear or change the output colors.
                GL.Disable(EnableCap.ScissorTest);
                GL.Disable(EnableCap.FramebufferSrgb);

                // Uploads queued by SetMesh or picking are done here, where the context is known
                // to be current.
                UploadPendingIfNeeded();

                // With no mesh only a dark gray clear is shown.
                if (!_hasMesh || _verts == null || _indices == null)
                {
                    GL.ClearColor(0.08f, 0.08f, 0.09f, 1.0f);
                    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                    SwapBuffers();
                    return;
                }

                var (view, proj) = ComputeViewProj();
                // The smoke density is inversely proportional to the model size. For example, a
                // radius of 4 gives 0.5.
                float smokeDensity = _hasMesh ? (2.0f / MathF.Max(_boundsRadius, 0.001f)) : 0f;

                // 传入 twoSided 给渲染器做背面裁剪
                _renderer.Render(view, proj, w, h, _isOrtho, 0.01f, 100000f,
                                 _mode, _twoSided, _showEdges, _opacity, smokeDensity);

                SwapBuffers();
            }
            catch (Exception ex)
            {
                // The renderer stays initialized, so later paints still try to draw; only the
                // first runtime error is shown.
                _glInitError = ex;
                if (!_shownRuntimeError)
                {
                    _shownRuntimeError = true;
                    MessageBox.Show(ex.ToString(), "OpenGL runtime error");
                }
                TryClearAndSwapForFailure();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (IsHandleCreated)
                    {
                        // The context must be current for DeleteGlResources to free this control's
                        // buffers and programs; any failure during teardown is swallowed.
                        EnsureGl();
                        if (_renderer.IsInitialized)
                        {
                            MakeCurrent();
                            _renderer.DeleteGlResources();
                        }
                    }
                }
                catch { /* ignore */ }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Clears to a darker color than the empty-scene clear; every exception is swallowed, as it
        /// runs in failure paths.
        /// </summary>
        private void TryClearAndSwapForFailure()
        {
            try
            {
                if (!IsHandleCreated) return;
                MakeCurrent();
                int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
                GL.Viewport(0, 0, w, h);
                GL.Disable(EnableCap.ScissorTest);
                GL.Disable(EnableCap.FramebufferSrgb);
                GL.ClearColor(0.02f, 0.02f, 0.03f, 1.0f);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                SwapBuffers();
            }
            catch { }
        }

        private void EnsureGl()
        {
            if (_renderer.IsInitialized) return;
            if (!IsHandleCreated) return;
            // At most three initialization attempts across HandleCreated, OnPaint and Dispose.
            if (_glInitAttempted && _glInitTries >= 3) return;

            _glInitAttempted = true;
            _glInitTries++;

            try
            {
                MakeCurrent();
                _renderer.Initialize();
                _glInitError = null;
                // Uploads anything SetMesh queued before the renderer existed, then repaints.
                UploadPendingIfNeeded();
                Invalidate();
            }
            catch (Exception ex)
            {
                _glInitError = ex;
                if (!_shownInitError)
                {
                    _shownInitError = true;
                    MessageBox.Show(ex.ToString(), "OpenGL init/Shader failed");
                }
            }
        }

        private void UploadPendingIfNeeded()
        {
            if (!_renderer.IsInitialized) return;
            // The mesh goes first; selection and edge index buffers refer to its vertices, so they
            // are re-sent after it.
            if (_pendingUploadMesh) { UploadMeshNow(); _pendingUploadMesh = false; _pendingUploadSelection = true; _pendingUploadEdges = true; }
            if (_pendingUploadSelection) { UploadSelectionNow(); _pendingUploadSelection = false; }
            if (_pendingUploadEdges) { UploadEdgesNow(); _pendingUploadEdges = false; }
        }

        /// <summary>
        /// The arrays are kept by reference. Input that is null or shorter than three entries
        /// clears the view: UploadMeshNow then does nothing, but painting draws nothing while
        /// _hasMesh is false, and the selection and edge buffers are emptied.
        /// </summary>
        public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null)
        {
            if (verts == null || verts.Length < 3 || indices == null || indices.Length < 3)
            {
                _hasMesh = false;
                ClearCpuMesh();
                _pendingUploadMesh = true;
                _pendingUploadSelection = true;
                _pendingUploadEdges = true;
                Invalidate();
                return;
            }

            _verts = verts;
            _indices = indices;
            _triFaceIds = triFaceIds;
            // The old pick's triangles don't refer to the new mesh.
            _pickedFaceId = -1; _pickedTri = -1; _patchTris.Clear();

            // BuildNormals must precede BuildFeatureEdges and patch growing, which read
            // _triNormals; BuildBounds must precede FitToView.
            BuildBounds();
            BuildNormals();
            BuildAdjacency();
            BuildFeatureEdges();

            _hasMesh = true;
            _pendingUploadMesh = true;
            _pendingUploadSelection = true;
            _pendingUploadEdges = true;

            FitToView();
            Invalidate();
        }

        private void UploadMeshNow()
        {
            if (_verts == null || _indices == null || _vtxNormals == null) return;
            int vtxCount = _verts.Length / 3;
            // Interleaves position and normal, six floats per vertex; vertex 2, for example, fills
            // entries 12 to 17.
            float[] vertexAttrs = new float[vtxCount * 6];
            for (int v = 0; v < vtxCount; v++)
            {
                vertexAttrs[v * 6 + 0] = _verts[v * 3 + 0];
                vertexAttrs[v * 6 + 1] = _verts[v * 3 + 1];
                vertexAttrs[v * 6 + 2] = _verts[v * 3 + 2];
                var n = _vtxNormals[v];
                vertexAttrs[v * 6 + 3] = n.X;
                vertexAttrs[v * 6 + 4] = n.Y;
                vertexAttrs[v * 6 + 5] = n.Z;
            }
            _renderer.UploadMesh(vertexAttrs, _indices);
        }

        private void UploadSelectionNow()
        {
            if (_indices == null) { _renderer.UploadSelection(Array.Empty<int>()); return; }
            int[] sel = Array.Empty<int>();
            // A picked face takes priority over a patch; both send index triples into the already
            // uploaded vertex buffer. A face pick without _triFaceIds sends nothing, as the patch
            // was cleared.
            if (_pickedFaceId >= 0 && _triFaceIds != null)
            {
                var faceIndices = new List<int>();
                int triCount = _indices.Length / 3;
                for (int t = 0; t < triCount; t++) if (_triFaceIds[t] == _pickedFaceId) { faceIndices.Add(_indices[t * 3 + 0]); faceIndices.Add(_indices[t * 3 + 1]); faceIndices.Add(_indices[t * 3 + 2]); }
                sel = faceIndices.ToArray();
            }
            else if (_patchTris.Count > 0)
            {
                // A HashSet has no fixed order, so the triangle order in the buffer can differ
                // from pick to pick.
                int[] patchIndices = new int[_patchTris.Count * 3];
                int k = 0;
                foreach (var t in _patchTris) { patchIndices[k++] = _indices[t * 3 + 0]; patchIndices[k++] = _indices[t * 3 + 1]; patchIndices[k++] = _indices[t * 3 + 2]; }
                sel = patchIndices;
            }
            _renderer.UploadSelection(sel);
        }

        private void UploadEdgesNow()
        {
            // An empty array is sent rather than nothing, so edges of a previous mesh are
            // replaced.
            if (_edgeIndices == null || _edgeIndices.Length == 0) { _renderer.UploadEdges(Array.Empty<int>()); return; }
            _renderer.UploadEdges(_edgeIndices);
        }

        // ═════════════════════════════════════════════════════════════════
        // 标准 CAD 相机交互
        // ═════════════════════════════════════════════════════════════════
        private void OnMouseDown(object? sender, MouseEventArgs e)
        {
            // Focus lets the control receive wheel and key input; Capture keeps move and release
            // events coming while the cursor leaves the control.
            Focus();
            Capture = true;
            _lastMouse = e.Location;
            _mouseDown = e.Location;
            _movedSinceDown = false;

            // 1. 标准模式：中键压住旋转，Shift+中键平移，Ctrl+中键缩放
            if (e.Button == MouseButtons.Middle)
            {
                // Shift is checked before Ctrl, so holding both pans.
                if ((ModifierKeys & Keys.Shift) != 0) _dragMode = DragMode.Pan;
                else if ((ModifierKeys & Keys.Control) != 0) _dragMode = DragMode.Dolly;
                else _dragMode = DragMode.Rotate;
                _pendingPick = false;
                return;
            }

            // 2. 左键 + Alt -> CAD 旋转（再加 Shift 平移，加 Ctrl 缩放）
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Alt) != 0)
            {
                // Same mapping as the middle button, so a mouse without one can still orbit.
                if ((ModifierKeys & Keys.Shift) != 0) _dragMode = DragMode.Pan;
                else if ((ModifierKeys & Keys.Control) != 0) _dragMode = DragMode.Dolly;
                else _dragMode = DragMode.Rotate;
                _pendingPick = false;
                return;
            }

            // 3. 左键：直接点击，松手时处理拾取
            if (e.Button == MouseButtons.Left)
            {
                // The pick waits for release, so a press that turns into a drag selects nothing.
                _dragMode = DragMode.None;
                _pendingPick = true;
                return;
            }

            // 4. 右键常规：平移
            if (e.Button == MouseButtons.Right)
            {
                // Right drag always pans, whatever modifiers are held.
                _dragMode = DragMode.Pan;
                _pendingPick = false;
                return;
            }
        }

        private void OnMouseUp(object? sender, MouseEventArgs e)
        {
            Capture = false;

            if (e.Button == MouseButtons.Left && _pendingPick)
            {
                _pendingPick = false;
                // A pick happens only if the cursor stayed within the click slop and neither Shift
                // nor Ctrl is held at release.
                if (!_movedSinceDown && (ModifierKeys & (Keys.Shift | Keys.Control)) == 0)
                    DoPick(e.Location);
            }

            // Other buttons leave the drag mode as it is.
            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right || e.Button == MouseButtons.Left)
                _dragMode = DragMode.None;
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            // _lastMouse is still tracked with no mesh, so the first drag after a mesh arrives
            // doesn't jump.
            if (!_hasMesh) { _lastMouse = e.Location; return; }

            int dx = e.X - _lastMouse.X;
            int dy = e.Y - _lastMouse.Y;

            // Once set, the flag stays set until the next press, even if the cursor returns near
            // the start.
            if (!_movedSinceDown)
            {
                int adx = e.X - _mouseDown.X, ady = e.Y - _mouseDown.Y;
                if (Math.Abs(adx) > ClickSlopPx || Math.Abs(ady) > ClickSlopPx) _movedSinceDown = true;
            }

            switch (_dragMode)
            {
                case DragMode.Rotate:
                    {
                        // 用户向右移动，模型向右转动。
                        float yaw = dx * 0.01f;
                        // 0.01 rad per pixel: a 157-pixel drag turns about 90 degrees.
                        float pitch = dy * 0.01f;

                        // 方向一致
                        var qYaw = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
                        var qPitch = Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch);
                        // The increments are applied after the current orientation, so they turn
                        // about the fixed world Y and X axes rather than the camera's own axes.
                        _rot = Quaternion.Normalize(qPitch * qYaw * _rot);
                        Invalidate();
                        break;
                    }
                case DragMode.Pan:
                    {
                        // Pan speed scales with distance: at distance 10 in perspective, a
                        // 20-pixel drag moves the target 0.3 units against the camera's right; a
                        // downward drag moves it along camera-up.
                        float panScale = _isOrtho ? _distance * 0.002f : _distance * 0.0015f;
                        var camRight = Vector3.Transform(Vector3.UnitX, _rot);
                        var camUp = Vector3.Transform(Vector3.UnitY, _rot);
                        // 鼠标向左拖拽时，视野向右平移（拖拽物体）
                        _target += (-camRight * dx + camUp * dy) * panScale;
                        Invalidate();
                        break;
                    }
                case DragMode.Dolly:
                    {
                        // 鼠标向上拉近，向下远离
                        float dolly = MathF.Pow(1.01f, dy);
                        // Dragging 10 pixels down multiplies distance by about 1.105; 10 up by
                        // about 0.905. The floor keeps the distance positive.
                        _distance = MathF.Max(_distance * dolly, 0.0001f);
                        Invalidate();
                        break;
                    }
            }

            // Updated after every case so the next move measures from here.
            _lastMouse = e.Location;
        }

        private void OnMouseWheel(object? sender, MouseEventArgs e)
        {
            if (!_hasMesh) return;
            // Only the sign of Delta counts: each notch scales distance by 0.9 or 1.1, however
            // large the delta.
            float s = e.Delta > 0 ? 0.9f : 1.1f;
            _distance = MathF.Max(_distance * s, 0.0001f);
            Invalidate();
        }

        // ── 拾取逻辑 ──
        private void DoPick(Point pt)
        {
            if (!_hasMesh || _verts == null || _indices == null) return;
            var (ro, rd) = ScreenPointToRay(pt);
            // Skips a ray whose direction came out degenerate.
            if (rd.LengthSquared() < 1e-20f) return;

            // A true result from the delegate wins over mesh triangles; its face id selects every
            // triangle carrying that id.
            if (BRepPick != null && BRepPick(ro, rd, out int brepFaceId, out var brepHit, out float brepDist))
            {
                _pickedFaceId = brepFaceId; _pickedTri = -1; _patchTris.Clear();
                _lastHitWorld = brepHit; _lastHitDist = brepDist;
                _pendingUploadSelection = true;
                RaisePickEventForFace(brepHit, brepDist);
                Invalidate(); return;
            }

            // A mesh hit seeds a patch from the nearest triangle.
            if (TryPickMesh(ro, rd, out int tri, out var hit, out float dist))
            {
                _pickedFaceId = -1; _pickedTri = tri; _lastHitWorld = hit; _lastHitDist = dist;
                BuildPatchFromSeedTri(tri);
                _pendingUploadSelection = true;
                RaisePickEventForTri(tri, hit, dist);
                Invalidate(); return;
            }
            // A miss clears the selection and raises Picked with null.
            ClearSelection();
        }

        /// <summary>
        /// Also called from outside; the GPU selection is emptied on the next paint.
        /// </summary>
        public void ClearSelection()
        {
            _pickedFaceId = -1; _pickedTri = -1; _patchTris.Clear();
            _pendingUploadSelection = true;
            Picked?.Invoke(null); Invalidate();
        }

        /// <summary>
        /// Regrows the patch from the stored seed, for example after PatchGrowAngleDeg changes; a
        /// face selection only needs re-uploading.
        /// </summary>
        public void RebuildSelectionPatch(bool raiseEvent)
        {
            if (!_hasMesh) return;
            if (_pickedFaceId >= 0) { _pendingUploadSelection = true; if (raiseEvent) RaisePickEventForFace(_lastHitWorld, _lastHitDist); Invalidate(); return; }
            if (_pickedTri >= 0) { BuildPatchFromSeedTri(_pickedTri); _pendingUploadSelection = true; if (raiseEvent) RaisePickEventForTri(_pickedTri, _lastHitWorld, _lastHitDist); Invalidate(); }
        }

        private void RaisePickEventForFace(Vector3 hitW, float dist)
        {
            // Counts triangles carrying the picked face id; this is 0 when no face ids were
            // supplied.
            int triCount = 0;
            if (_triFaceIds != null && _indices != null)
                for (int t = 0; t < _indices.Length / 3; t++) if (_triFaceIds[t] == _pickedFaceId) triCount++;
            Picked?.Invoke(new MeshPickInfo(_pickedFaceId, triCount, -1, 0, hitW, dist));
        }

        /// <summary>
        /// Reports the seed triangle and the patch size, with face id -1 and a face triangle count
        /// of 0.
        /// </summary>
        private void RaisePickEventForTri(int tri, Vector3 hitW, float dist) => Picked?.Invoke(new MeshPickInfo(-1, 0, tri, _patchTris.Count, hitW, dist));

        private void BuildPatchFromSeedTri(int seed)
        {
            _patchTris.Clear();
            if (_triNeighbors == null || _triNormals == null) return;
            if (seed < 0 || seed >= _triNormals.Length) return;

            // At 35 degrees cosTh is about 0.819, so a neighbour 40 degrees off the seed (cos
            // about 0.766) is rejected.
            float cosTh = MathF.Cos(_patchGrowAngleDeg * (MathF.PI / 180f));
            // Every candidate is compared with the seed's normal, not its neighbour's, so the
            // patch cannot creep around a gentle curve past the angle limit.
            var n0 = _triNormals[seed];

            var q = new Queue<int>();
            q.Enqueue(seed); _patchTris.Add(seed);

            while (q.Count > 0)
            {
                int t = q.Dequeue();
                var neigh = _triNeighbors[t];
                for (int i = 0; i < neigh.Count; i++)
                {
                    int nb = neigh[i];
                    if (_patchTris.Contains(nb)) continue;
                    var nn = _triNormals[nb];
                    // The absolute value lets triangles with reversed winding join: one at 150
                    // degrees to the seed gives 0.866 and is accepted at 35 degrees.
                    if (MathF.Abs(Vector3.Dot(n0, nn)) >= cosTh) { _patchTris.Add(nb); q.Enqueue(nb); }
                }
            }
        }

        /// <summary>
        /// Tests every triangle and keeps the nearest hit with positive t, which is a distance
        /// along the unit ray from its origin on the near plane.
        /// </summary>
        private bool TryPickMesh(Vector3 ro, Vector3 rd, out int bestTri, out Vector3 bestHit, out float bestT)
        {
            bestTri = -1; bestHit = default; bestT = float.MaxValue;
            if (_verts == null || _indices == null) return false;
            int triCount = _indices.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                int ia = _indices[t * 3 + 0], ib = _indices[t * 3 + 1], ic = _indices[t * 3 + 2];
                var a = GetV(ia); var b = GetV(ib); var c = GetV(ic);
                // With one-sided display, only triangles facing the ray by more than the epsilon
                // are kept; with eps 0.03 a normal at dot -0.02 is skipped.
                if (!_twoSided && _triNormals != null && Vector3.Dot(_triNormals[t], rd) > -_backfaceCullEps) continue;
                if (RayTri(ro, rd, a, b, c, out float thit, out _, out _) && thit > 0f && thit < bestT)
                {
                    bestT = thit; bestTri = t; bestHit = ro + rd * thit;
                }
            }
            return bestTri >= 0;
        }

        /// <summary>
        /// 从屏幕坐标投射射线
        /// </summary>
        private (Vector3 ro, Vector3 rd) ScreenPointToRay(Point pt)
        {
            // System.Numerics uses row vectors, so view is applied before proj and their product
            // is inverted.
            var (view, proj) = ComputeViewProj();
            Matrix4x4.Invert(view * proj, out var invViewProj);

            // On an 800-pixel-wide control, x = 400 gives ndcX = 0; y = 0 gives ndcY = 1 at the
            // top.
            float ndcX = 2f * pt.X / Math.Max(1, ClientSize.Width) - 1f;
            float ndcY = 1f - 2f * pt.Y / Math.Max(1, ClientSize.Height); // Y轴从上到下 -> 从下到上

            // 4D 齐次坐标
            var nearPt = new Vector4(ndcX, ndcY, 0f, 1f); // Z = 0 近裁剪面
            var farPt = new Vector4(ndcX, ndcY, 1f, 1f); // Z = 1 远裁剪面

            // 反投影
            nearPt = Vector4.Transform(nearPt, invViewProj);
            farPt = Vector4.Transform(farPt, invViewProj);

            // Dividing by W turns homogeneous points back into world positions; in orthographic
            // mode W stays 1.
            if (MathF.Abs(nearPt.W) > 1e-20f) nearPt /= nearPt.W;
            if (MathF.Abs(farPt.W) > 1e-20f) farPt /= farPt.W;

            var ro = new Vector3(nearPt.X, nearPt.Y, nearPt.Z);
            var end = new Vector3(farPt.X, farPt.Y, farPt.Z);
            // The origin lies on the near plane, so ray distances start there, not at the eye.
            var rd = Vector3.Normalize(end - ro);

            return (ro, rd);
        }

        private (Matrix4x4 view, Matrix4x4 proj) ComputeViewProj()
        {
            // Sizes are at least 1 so a minimized control doesn't divide by zero.
            float cw = Math.Max(1, ClientSize.Width), ch = Math.Max(1, ClientSize.Height);
            float aspect = cw / ch;

            // 标准 CAD 工程视角相机
            var fwd = Vector3.Transform(-Vector3.UnitZ, _rot);
            // Screen-up is the rotated +Y axis, so the view can roll with _rot.
            var up = Vector3.Transform(Vector3.UnitY, _rot);
            // In orthographic projection the eye stays at least the fitted 2.2 × radius back, so
            // zooming in does not pull it into the model.
            var eye = _target - fwd * (_isOrtho ? MathF.Max(_distance, _boundsRadius * 2.2f) : _distance);
            // In orthographic mode the eye is the fitted 2.2 times the radius back or further,
            // never closer.
            var view = Matrix4x4.CreateLookAt(eye, _target, up);

            Matrix4x4 proj;
            if (_isOrtho)
            {
                // The orthographic half-height follows _distance, so zooming changes it: 1.2 ×
                // radius at the fitted distance of 2.2 × radius. When the control is narrower than
                // tall, that is the half-width, so a fit keeps the whole model.
                float top = MathF.Max(_distance * (1.2f / 2.2f) / MathF.Min(aspect, 1f), 0.001f);
                float right = top * aspect;
                proj = Matrix4x4.CreateOrthographicOffCenter(-right, right, -top, top, 0.01f, 100000f);
            }
            else
            {
                // 45-degree vertical field of view; near and far match the values OnPaint passes
                // to the renderer.
                proj = Matrix4x4.CreatePerspectiveFieldOfView((float)Math.PI * 0.25f, aspect, 0.01f, 100000f);
            }
            return (view, proj);
        }

        /// <summary>
        /// Dropping the CPU arrays also drops the selection, whose triangle indices belong to them.
        /// </summary>
        private void ClearCpuMesh()
        {
            _verts = null; _indices = null; _triFaceIds = null;
            _vtxNormals = null; _triNormals = null; _triNeighbors = null; _edgeIndices = null;
            _pickedFaceId = -1; _pickedTri = -1; _patchTris.Clear();
        }

        private void BuildBounds()
        {
            if (_verts == null) return;
            int vtxCount = _verts.Length / 3;
            var mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < vtxCount; i++)
            {
                var v = new Vector3(_verts[i * 3], _verts[i * 3 + 1], _verts[i * 3 + 2]);
                mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v);
            }
            _boundsCenter = 0.5f * (mn + mx);
            // Half the box diagonal: a box from (0,0,0) to (2,2,1) gives centre (1,1,0.5) and
            // radius 1.5. The floor keeps a single-point mesh from giving zero.
            _boundsRadius = MathF.Max((mx - _boundsCenter).Length(), 0.001f);
        }

        private void BuildNormals()
        {
            if (_verts == null || _indices == null) return;
            int vtxCount = _verts.Length / 3, triCount = _indices.Length / 3;
            _vtxNormals = new Vector3[vtxCount];
            _triNormals = new Vector3[triCount];

            for (int t = 0; t < triCount; t++)
            {
                int ia = _indices[t * 3 + 0], ib = _indices[t * 3 + 1], ic = _indices[t * 3 + 2];
                var a = GetV(ia); var b = GetV(ib); var c = GetV(ic);
                // With counter-clockwise winding seen from outside, the cross product points
                // outward; a degenerate triangle keeps a zero normal.
                var n = Vector3.Cross(b - a, c - a);
                if (n.LengthSquared() > 1e-20f) n = Vector3.Normalize(n);
                _triNormals[t] = n;
                // Unit normals are summed, so each triangle adds equally to its corners whatever
                // its area.
                _vtxNormals[ia] += n; _vtxNormals[ib] += n; _vtxNormals[ic] += n;
            }
            for (int i = 0; i < vtxCount; i++)
            {
                var n = _vtxNormals[i];
                // A vertex used by no triangle, or whose normals cancel, gets +Z.
                _vtxNormals[i] = n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.UnitZ;
            }
        }

        private void BuildAdjacency()
        {
            if (_indices == null) return;
            int triCount = _indices.Length / 3;
            _triNeighbors = new List<int>[triCount];
            for (int t = 0; t < triCount; t++) _triNeighbors[t] = new List<int>(8);

            // An undirected edge is keyed by its two vertex indices, smaller first: vertices 9 and
            // 5 give (5 << 32) | 9.
            var edgeToTris = new Dictionary<ulong, List<int>>(triCount * 2);

            void AddEdge(int tri, int a, int b)
            {
                if (a > b) { int tmp = a; a = b; b = tmp; }
                ulong key = ((ulong)(uint)a << 32) | (uint)b;
                if (!edgeToTris.TryGetValue(key, out var list)) { list = new List<int>(2); edgeToTris[key] = list; }
                list.Add(tri);
            }

            for (int t = 0; t < triCount; t++)
            {
                int ia = _indices[t * 3 + 0], ib = _indices[t * 3 + 1], ic = _indices[t * 3 + 2];
                AddEdge(t, ia, ib); AddEdge(t, ib, ic); AddEdge(t, ic, ia);
            }

            foreach (var kv in edgeToTris)
            {
                var list = kv.Value;
                // An edge used by three or more triangles links every pair of them.
                if (list.Count <= 1) continue;
                for (int i = 0; i < list.Count; i++) for (int j = i + 1; j < list.Count; j++)
                    {
                        int t0 = list[i], t1 = list[j];
                        _triNeighbors[t0].Add(t1); _triNeighbors[t1].Add(t0);
                    }
            }
        }

        private void BuildFeatureEdges()
        {
            _edgeIndices = Array.Empty<int>();
            if (_indices == null || _triNormals == null) return;

            // An edge is drawn when the two triangles bend by 30 degrees or more, that is when
            // their normals' dot is at most about 0.866.
            float thresholdDeg = 30.0f;
            float cosThresh = MathF.Cos(thresholdDeg * (MathF.PI / 180f));

            // Only the first two triangles on an edge are recorded; any further ones are ignored.
            var map = new Dictionary<ulong, EdgeRec>(_indices.Length);

            void AddEdge(int a, int b, int tri)
            {
                if (a > b) { int tmp = a; a = b; b = tmp; }
                ulong key = ((ulong)(uint)a << 32) | (uint)b;
                if (!map.TryGetValue(key, out var rec))
                {
                    map[key] = new EdgeRec(a, b, tri);
                    return;
                }
                // EdgeRec is a struct, so the changed copy has to be written back to the
                // dictionary.
                if (rec.T1 < 0) { rec.T1 = tri; map[key] = rec; }
            }

            int triCount = _indices.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                int ia = _indices[t * 3 + 0], ib = _indices[t * 3 + 1], ic = _indices[t * 3 + 2];
                AddEdge(ia, ib, t); AddEdge(ib, ic, t); AddEdge(ic, ia, t);
            }

            var outList = new List<int>(map.Count * 2);
            foreach (var rec in map.Values)
            {
                // An edge with one triangle is a boundary and is always drawn.
                if (rec.T1 < 0) { outList.Add(rec.A); outList.Add(rec.B); continue; }
                var n0 = _triNormals[rec.T0];
                var n1 = _triNormals[rec.T1];
                float dot = Vector3.Dot(n0, n1);
                if (dot > 1f) dot = 1f;
                if (dot < -1f) dot = -1f;
                // Unlike patch growing, the dot is signed here, so neighbours with reversed
                // winding show as a sharp edge.
                if (dot <= cosThresh) { outList.Add(rec.A); outList.Add(rec.B); }
            }
            _edgeIndices = outList.ToArray();
        }

        /// <summary>
        /// Reads the coordinate triple of vertex idx; callers have already checked _verts for null.
        /// </summary>
        private Vector3 GetV(int idx) { var v = _verts!; return new Vector3(v[idx * 3 + 0], v[idx * 3 + 1], v[idx * 3 + 2]); }

        /// <summary>
        /// Möller-Trumbore ray-triangle intersection; u and v are barycentric weights, so the hit
        /// is a + u*e1 + v*e2.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool RayTri(Vector3 ro, Vector3 rd, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            var e1 = b - a; var e2 = c - a;
            var pvec = Vector3.Cross(rd, e2);
            float det = Vector3.Dot(e1, pvec);
            const float EPS = 1e-8f;
            // A determinant near zero means the ray runs parallel to the triangle's plane. Its
            // sign is not tested, so both windings are hit.
            if (MathF.Abs(det) < EPS) return false;
            float invDet = 1.0f / det;
            var tvec = ro - a;
            u = Vector3.Dot(tvec, pvec) * invDet;
            if (u < 0f || u > 1f) return false;
            var qvec = Vector3.Cross(tvec, e1);
            v = Vector3.Dot(rd, qvec) * invDet;
            if (v < 0f || u + v > 1f) return false;
            // Hits behind the ray origin return false.
            t = Vector3.Dot(e2, qvec) * invDet;
            return t > 0f;
        }

        /// <summary>
        /// Edge endpoints A and B with the first two triangles using it; T1 stays -1 until a second
        /// triangle appears.
        /// </summary>
        private struct EdgeRec
        {
            public int A, B, T0, T1;
            public EdgeRec(int a, int b, int t0) { A = a; B = b; T0 = t0; T1 = -1; }
        }
    }
}
