/*
 * Fills in for the DirectX renderer with a placeholder control that meets IMeshView but draws no
 * mesh. It paints only a centred message on a dark background. Settings are held in fields, and
 * several are clamped into a range on write. Most calls just repaint the control. Selection calls
 * raise Picked with null, because there is never anything to pick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed class MeshViewDirectXStub : UserControl, IMeshView
    {
        public event Action<MeshPickInfo?>? Picked;
        public MeshBRepPickDelegate? BRepPick { get; set; }

        /// <summary>
        /// These defaults are what the getters return until a caller assigns a value.
        /// </summary>
        bool _twoSided = true;
        float _backfaceCullEps = 0.03f;
        bool _isOrtho;
        MeshRenderMode _mode = MeshRenderMode.Shaded;
        int _patchGrowAngleDeg = 35;
        bool _showWireOverlayInShaded = true;
        bool _showEdges = true;
        float _opacity = 1.0f;

        public MeshViewDirectXStub()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(18, 18, 20);
            ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 10.0f);
            // UserPaint routes all drawing through OnPaint, and double buffering with
            // AllPaintingInWmPaint avoids flicker when the message is redrawn.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        public Control ViewControl => this;

        public bool TwoSided
        {
            get => _twoSided;
            set { _twoSided = value; Invalidate(); }
        }

        public float BackfaceCullEps
        {
            get => _backfaceCullEps;
            // Negative values are raised to zero, so -0.1 becomes 0; unlike the other setters this
            // one does not repaint.
            set { _backfaceCullEps = MathF.Max(0.0f, value); }
        }

        public bool ShowWireOverlayInShaded
        {
            get => _showWireOverlayInShaded;
            set { _showWireOverlayInShaded = value; Invalidate(); }
        }

        public bool ShowEdges
        {
            get => _showEdges;
            set { _showEdges = value; Invalidate(); }
        }

        public float Opacity
        {
            get => _opacity;
            // Clamped to the range 0.05 to 1.0, so 0 becomes 0.05 and 1.5 becomes 1.0.
            set { _opacity = Math.Clamp(value, 0.05f, 1.0f); Invalidate(); }
        }

        public bool IsOrthographic => _isOrtho;
        public MeshRenderMode Mode => _mode;
        public int PatchGrowAngleDeg
        {
            get => _patchGrowAngleDeg;
            // Clamped to the range 1 to 89 degrees, so 0 becomes 1 and 120 becomes 89.
            set { _patchGrowAngleDeg = Math.Clamp(value, 1, 89); }
        }

        /// <summary>
        /// The mesh arrays are ignored and never stored; only a repaint is requested.
        /// </summary>
        public void SetMesh(float[] verts, int[] indices, int[]? triFaceIds = null)
        {
            Invalidate();
        }

        public void FitToView() => Invalidate();

        public void ToggleProjection()
        {
            _isOrtho = !_isOrtho;
            Invalidate();
        }

        public void ToggleRenderMode()
        {
            // Shaded switches to Wireframe; any other mode, Wireframe included, switches to
            // Shaded.
            _mode = _mode == MeshRenderMode.Shaded ? MeshRenderMode.Wireframe : MeshRenderMode.Shaded;
            Invalidate();
        }

        public void ViewFront() => Invalidate();
        public void ViewRight() => Invalidate();
        public void ViewTop() => Invalidate();
        public void ViewIsometric() => Invalidate();

        public void ClearSelection()
        {
            // Subscribers always receive null here, meaning no pick.
            Picked?.Invoke(null);
            Invalidate();
        }

        public void RebuildSelectionPatch(bool raiseEvent)
        {
            // Picked fires only when the caller asks for it, and then always with null.
            if (raiseEvent)
                Picked?.Invoke(null);
            Invalidate();
        }

        public void InvalidateView() => Invalidate();
        public void FocusView() => Focus();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The whole client area is cleared to BackColor before the text is drawn.
            g.Clear(BackColor);

            string msg = "DirectX renderer is not implemented yet.\nPlease select Legacy or OpenGL.";
            TextRenderer.DrawText(g, msg, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
