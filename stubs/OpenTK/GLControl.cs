// Stand-in for OpenTK 4 (OpenTK.GLControl), not the real library: OpenTK 4 is not served here and
// there is no GL context under Mono/Xvfb. GLControl is a plain WinForms UserControl, so the view
// still takes mouse and keyboard input, paints and invalidates; MakeCurrent and SwapBuffers do
// nothing.
using System;
using System.Windows.Forms;
using OpenTK.Windowing.Common;

namespace OpenTK.GLControl
{
    /// <summary>A WinForms control that would host an OpenGL context; here it has none.</summary>
    public class GLControl : UserControl
    {
        /// <summary>The API the context would be made for.</summary>
        public ContextAPI API { get; set; }

        /// <summary>The flags the context would be made with.</summary>
        public ContextFlags Flags { get; set; }

        /// <summary>The profile the context would be made with.</summary>
        public ContextProfile Profile { get; set; }

        /// <summary>The API version the context would be made for.</summary>
        public Version APIVersion { get; set; }

        /// <summary>Succeeds and does nothing: there is no context to make current.</summary>
        public void MakeCurrent() { }

        /// <summary>Succeeds and does nothing: nothing was drawn.</summary>
        public void SwapBuffers() { }
    }
}
