/*
 * Puts the DirectX mesh view behind the IMeshView interface by forwarding each property, method
 * and event to one privately owned MeshViewDirectX instance. The adapter keeps no state of its
 * own, so every value read back comes from the wrapped view. Callers host the view through
 * ViewControl, and Dispose releases the wrapped control.
 */
using System;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed class MeshViewDirectXAdapter : IMeshView
    {
        /// <summary>
        /// Created with the adapter and owned by it; ViewControl hands out this same instance, so
        /// the host lays out and shows the wrapped control directly.
        /// </summary>
        readonly MeshViewDirectX _view = new MeshViewDirectX();

        public MeshViewDirectXAdapter()
        {
            _view.Dock = DockStyle.Fill;
            // TabStop lets the view receive focus by keyboard navigation as well as from the mouse
            // handlers below.
            _view.TabStop = true;
            // Pointer entry and any mouse press both call FocusView.
            _view.MouseEnter += (_, __) => _view.FocusView();
            _view.MouseDown += (_, __) => _view.FocusView();
        }

        public Control ViewControl => _view;

        /// <summary>
        /// Handlers are attached to the wrapped view's event itself, so they are invoked by that
        /// view and removing one needs the same delegate that was added.
        /// </summary>
        public event Action<MeshPickInfo?>? Picked
        {
            add => _view.Picked += value;
            remove => _view.Picked -= value;
        }

        public MeshBRepPickDelegate? BRepPick
        {
            get => _view.BRepPick;
            set => _view.BRepPick = value;
        }

        public bool TwoSided
        {
            get => _view.TwoSided;
            set => _view.TwoSided = value;
        }
        public float BackfaceCullEps
        {
            get => _view.BackfaceCullEps;
            set => _view.BackfaceCullEps = value;
        }
        public bool IsOrthographic => _view.IsOrthographic;
        public MeshRenderMode Mode => _view.Mode;
        public int PatchGrowAngleDeg
        {
            get => _view.PatchGrowAngleDeg;
            set => _view.PatchGrowAngleDeg = value;
        }

        public void ToggleProjection() => _view.ToggleProjection();
        public void ToggleRenderMode() => _view.ToggleRenderMode();
        public void FitToView() => _view.FitToView();
        public void ViewFront() => _view.ViewFront();
        public void ViewRight() => _view.ViewRight();
        public void ViewTop() => _view.ViewTop();
        public void ViewIsometric() => _view.ViewIsometric();
        public void FocusView() => _view.FocusView();
        public void InvalidateView() => _view.InvalidateView();
        public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null)
            => _view.SetMesh(verts, indices, triFaceIds);
        public void ClearSelection() => _view.ClearSelection();
        public void RebuildSelectionPatch(bool raiseEvent) => _view.RebuildSelectionPatch(raiseEvent);

        public bool ShowEdges
        {
            get => _view.ShowEdges;
            set => _view.ShowEdges = value;
        }

        public float Opacity
        {
            get => _view.Opacity;
            set => _view.Opacity = value;
        }

        public bool ShowWireOverlayInShaded
        {
            get => _view.ShowWireOverlayInShaded;
            set => _view.ShowWireOverlayInShaded = value;
        }

        public void Dispose()
        {
            // Any exception thrown while disposing the wrapped view is swallowed, so Dispose never
            // throws from here.
            try { _view.Dispose(); } catch { }
        }
    }
}
