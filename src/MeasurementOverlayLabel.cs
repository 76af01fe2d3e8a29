/*
 * Shows one caption over the measurement canvas as a white box with a frame and centred
 * single-line text, both in the accent colour. The canvas sets its text, accent, font and bounds,
 * and mouse hit-testing passes through to the window below.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace StepGeomChecker
{
    internal sealed class MeasurementOverlayLabel : Control
    {
        private const int WmNcHitTest = 0x0084;
        private Color _accentColor = Color.RoyalBlue;

        public MeasurementOverlayLabel()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.Opaque |
                ControlStyles.UserPaint,
                true);
            TabStop = false;
            BackColor = Color.White;
            ForeColor = Color.RoyalBlue;
        }

        /// <summary>
        /// With the Opaque style and OnPaint filling the whole client area, a separate background
        /// pass is not needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        /// <summary>
        /// Same HTTRANSPARENT answer as the canvas, so clicks on a caption reach the view
        /// underneath.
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

        internal Color AccentColor
        {
            get => _accentColor;
            set
            {
                // The canvas reassigns the accent on every layout, so an unchanged colour skips
                // the repaint.
                if (_accentColor == value)
                {
                    return;
                }

                _accentColor = value;
                ForeColor = value;
                Invalidate();
            }
        }

        private static readonly IntPtr HtTransparent = new IntPtr(-1);

        /// <summary>
        /// NoPrefix shows '&amp;' literally instead of treating it as a mnemonic marker.
        /// </summary>
        internal const TextFormatFlags LabelTextFlags =
            TextFormatFlags.SingleLine |
            TextFormatFlags.NoPadding |
            TextFormatFlags.NoPrefix |
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.HorizontalCenter;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Rectangle rect = ClientRectangle;
            // A client area of 1 px or less in either direction leaves no room for a frame, so
            // nothing is painted.
            if (rect.Width <= 1 || rect.Height <= 1)
            {
                return;
            }

            using SolidBrush fillBrush = new SolidBrush(Color.White);
            e.Graphics.FillRectangle(fillBrush, rect);

            using Pen framePen = new Pen(_accentColor, 1.1f);
            // Width and height minus 1 keep the right and bottom frame edges inside the client
            // area.
            e.Graphics.DrawRectangle(framePen, 0, 0, rect.Width - 1, rect.Height - 1);

            // The 6 by 3 inset leaves 1 px per side spare inside the 7 by 4 padding the canvas
            // adds to the measured text.
            Rectangle textRect = Rectangle.Inflate(rect, -6, -3);
            TextRenderer.DrawText(e.Graphics, Text, Font, textRect, _accentColor, LabelTextFlags);
        }
    }
}
