/*
 * Wraps a WinForms MeshView control behind the IMeshView interface. The constructor creates the
 * control to fill its parent. It re-raises the control's pick results as MeshPickInfo values. It
 * also installs a pick callback on the control that forwards to whatever delegate BRepPick holds
 * at pick time. Most property setters clamp their value where needed and invalidate the control so
 * it repaints. Dispose disposes the control and ignores any exception.
 */
using System;
using System.Numerics;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed class MeshViewLegacyAdapter : IMeshView, IDisposable
    {
        private readonly MeshView _v;
        private MeshBRepPickDelegate? _brep;

        public MeshViewLegacyAdapter()
        {
            _v = new MeshView { Dock = DockStyle.Fill };

            // Map MeshView.PickInfo? -> MeshPickInfo?
            _v.Picked += info =>
            {
                // A null pick means there was no hit, and it is passed on unchanged as null.
                if (info is null) { Picked?.Invoke(null); return; }
                var p = info.Value;
                Picked?.Invoke(new MeshPickInfo(p.FaceId, p.FaceTriCount, p.Tri, p.PatchTriCount, p.HitWorld, p.Distance));
            };

            // Adapt the BRep pick delegate
            _v.BRepPick = (Vector3 o, Vector3 d, out int fid, out Vector3 hit, out float dist) =>
            {
                // Out parameters must be assigned on every path, so they get defaults first. With
                // no delegate set, the callback returns false, with fid -1 and dist 0.
                fid = -1; hit = default; dist = 0f;
                // The delegate field is read at pick time, so BRepPick can be set or replaced
                // after construction.
                return _brep != null && _brep(o, d, out fid, out hit, out dist);
            };
        }

        public Control ViewControl => _v;
        public event Action<MeshPickInfo?>? Picked;

        /// <summary>
        /// This only stores the delegate; the callback installed in the constructor reads it.
        /// </summary>
        public MeshBRepPickDelegate? BRepPick { get => _brep; set => _brep = value; }

        // --- Properties: forward/cast to MeshView ---
        public bool TwoSided { get => _v.TwoSided; set { _v.TwoSided = value; _v.Invalidate(); } }
        /// <summary>
        /// Negative values are stored as 0; for example, -0.1 becomes 0.
        /// </summary>
        public float BackfaceCullEps { get => _v.BackfaceCullEps; set { _v.BackfaceCullEps = Math.Max(0f, value); _v.Invalidate(); } }
        public bool ShowEdges { get => _v.ShowEdges; set { _v.ShowEdges = value; _v.Invalidate(); } }
        /// <summary>
        /// The value is clamped to 0.05..1, so 0 becomes 0.05 and 1.5 becomes 1.
        /// </summary>
        public float Opacity { get => _v.Opacity; set { _v.Opacity = Math.Clamp(value, 0.05f, 1f); _v.Invalidate(); } }
        public bool ShowWireOverlayInShaded { get => ShowEdges; set => ShowEdges = value; } // same meaning as ShowEdges in MeshView

        public bool IsOrthographic => _v.IsOrthographic;
        /// <summary>
        /// Every mode other than Wireframe is reported as Shaded.
        /// </summary>
        public MeshRenderMode Mode => _v.Mode == MeshView.RenderMode.Wireframe ? MeshRenderMode.Wireframe : MeshRenderMode.Shaded;
        public int PatchGrowAngleDeg { get => _v.PatchGrowAngleDeg; set { _v.PatchGrowAngleDeg = value; _v.Invalidate(); } }
        // NO ShowWireOverlayInShaded in MeshView: we emulate with ShowEdges.

        // --- Geometry & selection ---
        public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null)
        {
            // Face ids are used only when there is exactly one per triangle. For example, 36
            // indices need 12 ids. Otherwise the ids are dropped and the mesh is set without them.
            if (triFaceIds != null && triFaceIds.Length == indices.Length / 3)
                _v.SetMesh(verts, indices, triFaceIds);
            else
                _v.SetMesh(verts, indices);
        }

        // --- View controls: map to MeshView methods/properties ---
        public void FitToView() => _v.FitToView();
        public void ToggleProjection() => _v.ToggleProjection();
        public void ToggleRenderMode() => _v.ToggleRenderMode();

        // Standard views
        public void ViewFront() => _v.ViewFront();
        public void ViewRight() => _v.ViewRight();
        public void ViewTop() => _v.ViewTop();
        public void ViewIsometric() => _v.ViewIsometric();

        // Selection helpers
        public void ClearSelection() => _v.ClearSelection();
        public void RebuildSelectionPatch(bool raiseEvent) => _v.RebuildSelectionPatch(raiseEvent);

        public void InvalidateView() => _v.Invalidate();
        public void FocusView() => _v.Focus();
        public void Dispose()
        {
            // Any exception thrown while disposing the control is swallowed.
            try { _v.Dispose(); } catch { }
        }
    }
}
