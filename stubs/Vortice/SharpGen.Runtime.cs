// Stand-in, not the real SharpGen.Runtime: there is no Direct3D device here, and the served
// SharpGen.Runtime 2.4.2-beta would pull System.Text.Json 9 over the project's 8.0.5. Written from
// the callers (MeshViewDXRenderer): only what they use.
using System;

namespace SharpGen.Runtime
{
    /// <summary>An HRESULT: negative codes are failures.</summary>
    public readonly struct Result
    {
        private readonly int _code;

        internal Result(int code) => _code = code;

        public bool Success => _code >= 0;
        public bool Failure => _code < 0;

        public override string ToString() => $"HRESULT = 0x{_code:X8}";
    }

    /// <summary>Base of every native object of the stand-in; it holds nothing to release.</summary>
    public class CppObject : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
