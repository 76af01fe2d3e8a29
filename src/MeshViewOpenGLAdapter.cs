/*
 * Exposes a MeshViewGL control through IMeshView by forwarding events, properties and methods
 * straight to it. The adapter keeps no state besides the control, and setters do not invalidate
 * the view themselves. Only BackfaceCullEps and Opacity adjust values before passing them on.
 */
using System;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed class MeshViewOpenGLAdapter : IMeshView, IDisposable
    {
        private readonly MeshViewGL _v;

        public MeshViewOpenGLAdapter()
        {
            _v = new MeshViewGL { Dock = DockStyle.Fill };
        }

        public Control ViewControl => _v;

        /// <summary>
        /// Handlers attach directly to the control's own event, so the adapter does no mapping or
        /// null handling for picks.
        /// </summary>
        public event Action<MeshPickInfo?>? Picked {
            add { _v.Picked += value; }
            remove { _v.Picked -= value; }
        }

        /// <summary>
        /// The delegate lives on the control itself rather than in an adapter field.
        /// </summary>
        public MeshBRepPickDelegate? BRepPick { get => _v.BRepPick; set => _v.BRepPick = value; }

        public bool TwoSided { get => _v.TwoSided; set => _v.TwoSided = value; }
        /// <summary>
        /// Negative values are stored as 0.
        /// </summary>
        public float BackfaceCullEps { get => _v.BackfaceCullEps; set => _v.BackfaceCullEps = Math.Max(0, value); }
        public bool IsOrthographic => _v.IsOrthographic;
        public MeshRenderMode Mode => _v.Mode;
        public int PatchGrowAngleDeg { get => _v.PatchGrowAngleDeg; set => _v.PatchGrowAngleDeg = value; }

        public bool ShowEdges {
            get => _v.ShowEdges;
            set => _v.ShowEdges = value;
        }

        public float Opacity
        {
            get => _v.Opacity;
            // The value is clamped to 0..1, so fully transparent 0 is accepted and 1.3 becomes 1.
            set => _v.Opacity = Math.Clamp(value, 0f, 1f);
        }

        // keep alias matching old API
        public bool ShowWireOverlayInShaded
        {
            // This reads and writes the same ShowEdges property, so the two properties always
            // agree.
            get => _v.ShowEdges;
            set => _v.ShowEdges = value;
        }

        public void ToggleProjection() => _v.ToggleProjection();
        public void ToggleRenderMode() => _v.ToggleRenderMode();
        public void FitToView() => _v.FitToView();
        public void ViewFront() => _v.ViewFront();
        public void ViewRight() => _v.ViewRight();
        public void ViewTop() => _v.ViewTop();
        public void ViewIsometric() => _v.ViewIsometric();

        public void FocusView() => _v.Focus();
        public void InvalidateView() => _v.Invalidate();

        // Ensure the adapter matches the IMeshView SetMesh signature.
        public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null) => _v.SetMesh(verts, indices, triFaceIds);

        public void ClearSelection() => _v.ClearSelection();
        public void RebuildSelectionPatch(bool raiseEvent) => _v.RebuildSelectionPatch(raiseEvent);

        public void Dispose()
        {
            // Any exception thrown while disposing the control is swallowed.
            try { _v.Dispose(); } catch { }
        }
    }
}
