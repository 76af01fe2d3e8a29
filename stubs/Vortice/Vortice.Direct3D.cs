// Stand-in, not the real Vortice.Direct3D (Vortice 3.x does not target net48, and there is no
// Direct3D device here). Written from the callers (MeshViewDXRenderer): only what they use.
using SharpGen.Runtime;

namespace Vortice.Direct3D
{
    public enum DriverType
    {
        Hardware,
        Warp
    }

    public enum FeatureLevel
    {
        Level_11_0
    }

    public enum PrimitiveTopology
    {
        LineList,
        TriangleList
    }

    /// <summary>A preprocessor define for the shader compiler; the callers pass none.</summary>
    public struct ShaderMacro
    {
    }

    /// <summary>Compiled shader code or compiler messages, kept here as text.</summary>
    public sealed class Blob : CppObject
    {
        private readonly string _text;

        internal Blob(string text) => _text = text;

        public string AsString() => _text;
    }
}
