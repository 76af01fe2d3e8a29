/*
 * Draws measurement geometry from a 3D view onto a transparent control laid over that view, and
 * places caption boxes next to labelled lines. The Overlay data and the ProjectWorldToClient
 * callback must both be set before anything is drawn; each setter triggers a repaint. During
 * OnPaint every line and point is projected to client pixels, line strokes and point markers are
 * painted, and then a pool of MeasurementOverlayLabel child controls is filled and positioned.
 * Mouse hit-testing is passed through, so the view underneath keeps receiving clicks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;

namespace StepGeomChecker
{
    internal sealed class MeasurementOverlayCanvas : Control
    {
        private const int WmNcHitTest = 0x0084;
        private static readonly IntPtr HtTransparent = new IntPtr(-1);

        private MeasurementOverlayData? _overlay;
        /// <summary>
        /// Returns null for a point it cannot place; a line with either end null, or a marker with
        /// a null centre, is skipped whole rather than drawn partly.
        /// </summary>
        private Func<Vector3, PointF?>? _projectWorldToClient;
        private bool _showGeometry = true;
        private bool _showLabels = true;
        /// <summary>
        /// Caption controls are reused across paints; the pool only grows, and surplus entries are
        /// hidden rather than removed.
        /// </summary>
        private readonly List<MeasurementOverlayLabel> _labelControls = new();

        public MeasurementOverlayCanvas()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.UserPaint |
                ControlStyles.SupportsTransparentBackColor,
                true);

            BackColor = Color.Transparent;
            TabStop = false;
        }

        /// <summary>
        /// Null hides the canvas and its captions at once; a non-null value shows it, and the
        /// repaint rebuilds geometry and captions.
        /// </summary>
        internal MeasurementOverlayData? Overlay
        {
            get => _overlay;
            set
            {
                _overlay = value;
                Visible = value != null;
                if (value == null)
                {
                    HideLabelControls();
                }
                Invalidate();
            }
        }

        internal Func<Vector3, PointF?>? ProjectWorldToClient
        {
            get => _projectWorldToClient;
            set
            {
                _projectWorldToClient = value;
                Invalidate();
            }
        }

        internal bool ShowGeometry
        {
            get => _showGeometry;
            set
            {
                _showGeometry = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Captions are child controls that stay on screen until hidden, so turning them off hides
        /// them here instead of waiting for a paint.
        /// </summary>
        internal bool ShowLabels
        {
            get => _showLabels;
            set
            {
                _showLabels = value;
                if (!value)
                {
                    HideLabelControls();
                }
                Invalidate();
            }
        }

        /// <summary>
        /// WS_EX_TRANSPARENT lets the windows beneath paint first, and with the empty background
        /// pass the view shows through between the drawn shapes.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x20; // WS_EX_TRANSPARENT
                return cp;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Intentionally empty.
        }

        /// <summary>
        /// Answering WM_NCHITTEST with HTTRANSPARENT (-1) sends mouse input to the window
        /// underneath, so the overlay never takes clicks meant for the view.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNcHitTest)
            {
                m.Result = HtTransparent;
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Copying to locals keeps one overlay and one projector for the whole paint, even if a
            // setter runs during it.
            MeasurementOverlayData? overlay = _overlay;
            Func<Vector3, PointF?>? projector = _projectWorldToClient;
            if (overlay == null || projector == null)
            {
                // Captions are child controls; with nothing to place them they would stay where
                // they were.
                HideLabelControls();
                return;
            }

            // The previous mode is restored in finally, so later drawing on this Graphics is
            // unaffected even if the projector throws.
            SmoothingMode previousSmoothing = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            try
            {
                if (_showGeometry)
                {
                    for (int i = 0; i < overlay.Lines.Count; i++)
                    {
                        Line3D line = overlay.Lines[i];
                        PointF? p0 = projector(line.Start);
                        PointF? p1 = projector(line.End);
                        if (p0 == null || p1 == null)
                        {
                            continue;
                        }

                        // A thickness of 0.5 becomes 1 px, with a 3.5 px white halo.
                        float thickness = Math.Max(1f, line.Thickness);
                        using Pen halo = new Pen(Color.FromArgb(220, 255, 255, 255), thickness + 2.5f)
                        {
                            StartCap = LineCap.Round,
                            EndCap = LineCap.Round
                        };
                        using Pen stroke = new Pen(line.Color, thickness)
                        {
                            StartCap = LineCap.Round,
                            EndCap = LineCap.Round
                        };

                        // The wider halo goes down first so the coloured stroke sits on it and
                        // stays readable on any background.
                        e.Graphics.DrawLine(halo, p0.Value, p1.Value);
                        e.Graphics.DrawLine(stroke, p0.Value, p1.Value);
                    }
                }

                if (_showGeometry)
                {
                    for (int i = 0; i < overlay.Points.Count; i++)
                    {
                        PointMarker3D marker = overlay.Points[i];
                        PointF? c = projector(marker.Position);
                        if (c == null)
                        {
                            continue;
                        }

                        // Radius is at least 2, so the smallest marker is a 4 px circle centred on
                        // the projected point.
                        float radius = Math.Max(2f, marker.RadiusPixels);
                        float diameter = radius * 2f;
                        RectangleF rect = new RectangleF(c.Value.X - radius, c.Value.Y - radius, diameter, diameter);
                        using SolidBrush fill = new SolidBrush(marker.FillColor);
                        using Pen stroke = new Pen(marker.StrokeColor, Math.Max(1f, marker.StrokeWidth));
                        e.Graphics.FillEllipse(fill, rect);
                        e.Graphics.DrawEllipse(stroke, rect);
                    }
                }

                // Caption positions depend on the projector, which can change between paints, so
                // they are recomputed on every paint.
                if (_showLabels)
                {
                    UpdateLabelControls(projector, overlay);
                }
                else
                {
                    HideLabelControls();
                }
            }
            finally
            {
                e.Graphics.SmoothingMode = previousSmoothing;
            }
        }

        private void UpdateLabelControls(Func<Vector3, PointF?> projector, MeasurementOverlayData overlay)
        {
            // Only lines with text and two projectable ends take a slot; with three lines where
            // the second has blank text, slots 0 and 1 are used and slot 2 onward is hidden.
            int required = 0;
            for (int i = 0; i < overlay.Lines.Count; i++)
            {
                Line3D line = overlay.Lines[i];
                if (string.IsNullOrWhiteSpace(line.LabelText))
                {
                    continue;
                }

                PointF? p0 = projector(line.Start);
                PointF? p1 = projector(line.End);
                if (p0 == null || p1 == null)
                {
                    continue;
                }

                // Grows the pool by at most one control per placed caption.
                EnsureLabelControls(required + 1);
                MeasurementOverlayLabel label = _labelControls[required++];
                LayoutLabel(label, line.LabelText!, line.Color, p0.Value, p1.Value);
            }

            for (int i = required; i < _labelControls.Count; i++)
            {
                _labelControls[i].Visible = false;
            }
        }

        private void EnsureLabelControls(int count)
        {
            while (_labelControls.Count < count)
            {
                // New captions start hidden until LayoutLabel places them, in a bold font of at
                // least 8.5 pt taken from the canvas font family.
                MeasurementOverlayLabel label = new MeasurementOverlayLabel
                {
                    Visible = false,
                    Font = new Font(Font.FontFamily, Math.Max(8.5f, Font.Size), FontStyle.Bold)
                };
                Controls.Add(label);
                // Keeps captions above the canvas surface and any earlier children.
                label.BringToFront();
                _labelControls.Add(label);
            }
        }

        private void HideLabelControls()
        {
            for (int i = 0; i < _labelControls.Count; i++)
            {
                _labelControls[i].Visible = false;
            }
        }

        private void LayoutLabel(MeasurementOverlayLabel label, string text, Color accentColor, PointF p0, PointF p1)
        {
            label.Text = text;
            label.AccentColor = accentColor;

            PointF midpoint = new PointF((p0.X + p1.X) * 0.5f, (p0.Y + p1.Y) * 0.5f);
            float dx = p1.X - p0.X;
            float dy = p1.Y - p0.Y;
            float len = MathF.Sqrt((dx * dx) + (dy * dy));
            // A line shorter than 0.001 px has no direction for the perpendicular offset, so its
            // caption is hidden.
            if (len < 0.001f)
            {
                label.Visible = false;
                return;
            }

            Size textSize = TextRenderer.MeasureText(
                text,
                label.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding);

            // Adds 7 px left and right and 4 px top and bottom, which leaves room for the label's
            // own 6 by 3 text inset.
            int width = textSize.Width + 14;
            int height = textSize.Height + 8;

            // Offset perpendicular to the line so the text does not sit on top of it.
            float nx = -dy / len;
            float ny = dx / len;
            // For a horizontal line from (0,0) to (100,0), the normal is (0,1), so a 74 by 23
            // caption is centred 14 px below the midpoint at x 13, y 2.5.
            float offset = 14f;
            float x = midpoint.X + (nx * offset) - (width * 0.5f);
            float y = midpoint.Y + (ny * offset) - (height * 0.5f);

            // Clamping keeps a 2 px margin; if the canvas is narrower than the caption plus 4, Min
            // goes below 2 and Max pins the caption at 2.
            x = MathF.Max(2f, MathF.Min(Width - width - 2f, x));
            y = MathF.Max(2f, MathF.Min(Height - height - 2f, y));

            label.SetBounds((int)MathF.Round(x), (int)MathF.Round(y), width, height);
            label.Visible = true;
            // Each placed caption is raised in turn, so where captions overlap, the later one is
            // on top.
            label.BringToFront();
        }
    }
}
