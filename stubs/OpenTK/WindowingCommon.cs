// Stand-in for OpenTK 4 (OpenTK.Windowing.Common), not the real library: OpenTK 4 is not served
// here. Only the values that GLControl's settings are given.
namespace OpenTK.Windowing.Common
{
    /// <summary>The graphics API a context is made for.</summary>
    public enum ContextAPI { OpenGL }

    /// <summary>Flags a context is made with.</summary>
    public enum ContextFlags { Default }

    /// <summary>The OpenGL profile a context is made with.</summary>
    public enum ContextProfile { Core }
}
