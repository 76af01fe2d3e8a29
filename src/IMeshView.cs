using System;
using System.Windows.Forms;

namespace StepGeomChecker
{
    /// <summary>
    /// The 3D view as MainForm sees it; each renderer (Legacy, OpenGL, DirectX) has an adapter
    /// that implements it, made by MeshViewFactory.
    /// </summary>
    public interface IMeshView : IDisposable
    {
        Control ViewControl { get; }
        event Action<MeshPickInfo?>? Picked;
        MeshBRepPickDelegate? BRepPick { get; set; }

        bool TwoSided { get; set; }
        float BackfaceCullEps { get; set; }
        bool ShowEdges { get; set; }
        float Opacity { get; set; }
        bool ShowWireOverlayInShaded { get; set; }
        bool IsOrthographic { get; }
        MeshRenderMode Mode { get; }
        int PatchGrowAngleDeg { get; set; }

        void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null);
        void FitToView();
        void ToggleProjection();
        void ToggleRenderMode();
        void ViewFront();
        void ViewRight();
        void ViewTop();
        void ViewIsometric();
        void ClearSelection();
        void RebuildSelectionPatch(bool raiseEvent);
        void InvalidateView();
        void FocusView();
    }

    /// <summary>
    /// Asks the B-Rep kernel for the first face hit by a world-space ray; the same shape as
    /// MeshView.BRepPickDelegate.
    /// </summary>
    public delegate bool MeshBRepPickDelegate(Vector3 originW, Vector3 dirW, out int faceId, out Vector3 hitW, out float dist);

    /// <summary>
    /// How a view draws the mesh; Wireframe and Shaded keep MeshView.RenderMode's values.
    /// </summary>
    public enum MeshRenderMode
    {
        Wireframe = 0,
        Shaded = 1,
        WireOverlay = 2
    }

    /// <summary>
    /// The renderers a user can choose; stored by name in AppSettings.
    /// </summary>
    public enum RendererKind
    {
        Legacy,
        OpenGL,
        DirectX
    }
}
