// Stand-in, not the real Vortice.D3DCompiler (Vortice 3.x does not target net48, and there is no
// Direct3D device here). Written from the callers (MeshViewDXRenderer): only what they use.
using SharpGen.Runtime;
using Vortice.Direct3D;

namespace Vortice.D3DCompiler
{
    public enum ShaderFlags
    {
        OptimizationLevel3
    }

    public enum EffectFlags
    {
        None
    }

    public static class Compiler
    {
        /// <summary>
        /// Always succeeds: the blob holds the source text itself, since no device runs it, and there
        /// are no error messages.
        /// </summary>
        public static Result Compile(string shaderSource, ShaderMacro[] defines, object? include,
            string entryPoint, string sourceName, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags,
            out Blob blob, out Blob? errorBlob)
        {
            blob = new Blob(shaderSource);
            errorBlob = null;
            return new Result(0);
        }
    }
}
