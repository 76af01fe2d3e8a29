// Stand-in for OpenTK 4 (OpenTK.Graphics.OpenGL4), not the real library: OpenTK 4 is not served
// here and there is no GL context under Mono/Xvfb. Every call succeeds and draws nothing; Gen* and
// Create* return new distinct handles, shader compile and program link report success, and
// GetUniformLocation returns a location. Nothing here yields a result that the view reports.
using System;
using System.Threading;
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL4
{
    public enum BlendingFactor { SrcAlpha, OneMinusSrcAlpha }
    public enum BufferTarget { ArrayBuffer, ElementArrayBuffer }
    public enum BufferUsageHint { StaticDraw, DynamicDraw }

    [Flags]
    public enum ClearBufferMask { DepthBufferBit = 0x100, ColorBufferBit = 0x4000 }

    /// <summary>Only its name is used (an alias in MainForm).</summary>
    public enum CullFaceMode { }

    public enum DepthFunction { Lequal, Greater }
    public enum DrawElementsType { UnsignedInt }
    public enum EnableCap { Blend, CullFace, DepthTest, FramebufferSrgb, PolygonOffsetFill, ScissorTest }
    public enum FrontFaceDirection { Ccw }
    public enum GetProgramParameterName { LinkStatus }
    public enum PolygonMode { Line, Fill }
    public enum PrimitiveType { Lines, Triangles }
    public enum ShaderParameter { CompileStatus }
    public enum ShaderType { FragmentShader, VertexShader }
    public enum TriangleFace { Back, FrontAndBack }
    public enum VertexAttribPointerType { Float }

    /// <summary>The OpenGL calls the view makes; none of them touches a device.</summary>
    public static class GL
    {
        private static int _lastHandle;

        /// <summary>A new handle, never 0 and never given out before.</summary>
        private static int NewHandle() => Interlocked.Increment(ref _lastHandle);

        public static int CreateProgram() => NewHandle();
        public static int CreateShader(ShaderType type) => NewHandle();
        public static int GenBuffer() => NewHandle();
        public static int GenVertexArray() => NewHandle();

        /// <summary>A distinct non-negative location, so the caller treats the uniform as present.</summary>
        public static int GetUniformLocation(int program, string name) => NewHandle();

        /// <summary>Reports success (1) for the status asked.</summary>
        public static void GetProgram(int program, GetProgramParameterName pname, out int value) => value = 1;

        /// <summary>Reports success (1) for the status asked.</summary>
        public static void GetShader(int shader, ShaderParameter pname, out int value) => value = 1;

        public static string GetProgramInfoLog(int program) => string.Empty;
        public static string GetShaderInfoLog(int shader) => string.Empty;

        public static void AttachShader(int program, int shader) { }
        public static void DetachShader(int program, int shader) { }
        public static void ShaderSource(int shader, string source) { }
        public static void CompileShader(int shader) { }
        public static void LinkProgram(int program) { }
        public static void UseProgram(int program) { }
        public static void DeleteProgram(int program) { }
        public static void DeleteShader(int shader) { }

        public static void BindBuffer(BufferTarget target, int buffer) { }
        public static void BindVertexArray(int array) { }
        public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) { }
        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
        public static void DeleteBuffer(int buffer) { }
        public static void DeleteVertexArray(int array) { }
        public static void EnableVertexAttribArray(int index) { }
        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }

        public static void Uniform1(int location, float v) { }
        public static void Uniform1(int location, int v) { }
        public static void Uniform3(int location, float x, float y, float z) { }
        public static void Uniform4(int location, float x, float y, float z, float w) { }
        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }

        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { }
        public static void Clear(ClearBufferMask mask) { }
        public static void ClearColor(float red, float green, float blue, float alpha) { }
        public static void ColorMask(bool red, bool green, bool blue, bool alpha) { }
        public static void CullFace(TriangleFace mode) { }
        public static void DepthFunc(DepthFunction func) { }
        public static void DepthMask(bool flag) { }
        public static void DepthRange(double near, double far) { }
        public static void Disable(EnableCap cap) { }
        public static void Enable(EnableCap cap) { }
        public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int offset) { }
        public static void FrontFace(FrontFaceDirection mode) { }
        public static void LineWidth(float width) { }
        public static void PolygonMode(TriangleFace face, PolygonMode mode) { }
        public static void PolygonOffset(float factor, float units) { }
        public static void Viewport(int x, int y, int width, int height) { }
    }
}
