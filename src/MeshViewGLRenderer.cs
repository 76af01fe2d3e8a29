/*
 * Keeps one GLSL program and three vertex arrays that share a single interleaved vertex buffer:
 * the full triangle mesh, a selection triangle index list and an edge line index list. Initialize
 * must run first on a current GL context. UploadMesh fills the shared vertex buffer and sets the
 * selection and edge counts to zero, so UploadSelection and UploadEdges have to be called again
 * after every mesh upload. Render clears the frame and draws either a flat wireframe or a shaded
 * mesh, then adds optional highlight and edge overlays and resets GL state to defaults.
 * DeleteGlResources frees every handle so Initialize can run again.
 */
using System;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace StepGeomChecker
{
    public sealed class MeshViewGLRenderer
    {
        /// <summary>
        /// Zero means no program; every handle below is also zero until Initialize and again after
        /// DeleteGlResources.
        /// </summary>
        private int _prog;
        /// <summary>
        /// Locations start at -1 and stay -1 if the linked program has no such active uniform;
        /// every uniform setter in Render and SetMat4 checks for a location of zero or more first.
        /// </summary>
        private int _uView = -1, _uProj = -1, _uColor = -1, _uLightDir = -1, _uUseLighting = -1;
        private int _uOpacity = -1;
        private int _uSmokeDensity = -1;
        private int _uSmokePass = -1;

        /// <summary>
        /// _vbo holds interleaved position and normal floats and _ebo holds triangle indices;
        /// _indexCount is the gate for every mesh draw in Render.
        /// </summary>
        private int _vao, _vbo, _ebo;
        private int _indexCount;

        /// <summary>
        /// The selection array reuses _vbo with its own element buffer, so its indices address the
        /// same vertices and are drawn as triangles.
        /// </summary>
        private int _vaoSel, _eboSel;
        private int _selIndexCount;

        /// <summary>
        /// The edge array also reuses _vbo; its indices are read in pairs and drawn as line
        /// segments.
        /// </summary>
        private int _vaoEdge, _eboEdge;
        private int _edgeIndexCount;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// The normal is passed through with no normal matrix, so the lighting direction acts in
        /// model space. vViewZ is the distance in front of the camera, clamped to zero behind it: a
        /// view-space z of -5 gives 5.
        /// </summary>
        private const string VS = @"#version 330 core
layout(location=0) in vec3 aPos;
layout(location=1) in vec3 aNrm;
uniform mat4 uView;
uniform mat4 uProj;
out vec3 vNrm;
out float vViewZ;
void main(){
    vec4 vpos = uView * vec4(aPos, 1.0);
    vViewZ = max(0.0, -vpos.z);
    vNrm = aNrm;
    gl_Position = uProj * vpos;
}
";

        /// <summary>
        /// Lit colour scales by 0.28 ambient plus 0.72 times N·L, so a face toward the light gets
        /// 1.0 and a face away gets 0.28. In the smoke pass alpha = (1 - opacity) * (1 -
        /// exp(-density * z)): opacity 0.4, density 0.1, z 10 gives 0.6 * 0.632 ≈ 0.38.
        /// </summary>
        private const string FS = @"#version 330 core
in vec3 vNrm;
in float vViewZ;
uniform vec4 uColor;
uniform vec3 uLightDir;
uniform int  uUseLighting;
uniform float uOpacity;
uniform float uSmokeDensity;
uniform int  uSmokePass;
out vec4 FragColor;
void main(){
    vec3 base = uColor.rgb;
    if(uUseLighting!=0){
        vec3 N = normalize(vNrm);
        vec3 L = normalize(uLightDir);
        float ndl = max(dot(N,L), 0.0);
        float amb = 0.28;
        float dif = 0.72 * ndl;
        base *= (amb + dif);
    }
    if(uSmokePass!=0){
        float t = clamp(1.0 - uOpacity, 0.0, 1.0);
        float fog = 1.0 - exp(-uSmokeDensity * vViewZ);
        float a = clamp(t * fog, 0.0, 1.0);
        FragColor = vec4(base, a);
    } else {
        FragColor = vec4(base, uColor.a);
    }
}
";

        /// <summary>
        /// Does nothing once initialized. CreateProgram throws on a compile or link failure, which
        /// leaves IsInitialized false. Buffers only get names here and hold no data until
        /// UploadMesh.
        /// </summary>
        public void Initialize()
        {
            if (IsInitialized) return;

            _prog = CreateProgram(VS, FS);
            _uView = GL.GetUniformLocation(_prog, "uView");
            _uProj = GL.GetUniformLocation(_prog, "uProj");
            _uColor = GL.GetUniformLocation(_prog, "uColor");
            _uLightDir = GL.GetUniformLocation(_prog, "uLightDir");
            _uUseLighting = GL.GetUniformLocation(_prog, "uUseLighting");
            _uOpacity = GL.GetUniformLocation(_prog, "uOpacity");
            _uSmokeDensity = GL.GetUniformLocation(_prog, "uSmokeDensity");
            _uSmokePass = GL.GetUniformLocation(_prog, "uSmokePass");

            // Depth testing uses Lequal so that passes redrawing the same triangles at equal depth
            // still pass.
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.ScissorTest);

            _vao = GL.GenVertexArray();
            _vbo = GL.GenBuffer();
            _ebo = GL.GenBuffer();

            _vaoSel = GL.GenVertexArray();
            _eboSel = GL.GenBuffer();

            _vaoEdge = GL.GenVertexArray();
            _eboEdge = GL.GenBuffer();

            IsInitialized = true;
        }

        /// <summary>
        /// Each handle is set to zero once it is deleted, so calling this twice does nothing the
        /// second time. Exceptions from the GL calls are caught and discarded.
        /// </summary>
        public void DeleteGlResources()
        {
            try
            {
                if (_prog != 0) { GL.DeleteProgram(_prog); _prog = 0; }

                if (_vbo != 0) { GL.DeleteBuffer(_vbo); _vbo = 0; }
                if (_ebo != 0) { GL.DeleteBuffer(_ebo); _ebo = 0; }
                if (_vao != 0) { GL.DeleteVertexArray(_vao); _vao = 0; }

                if (_eboSel != 0) { GL.DeleteBuffer(_eboSel); _eboSel = 0; }
                if (_vaoSel != 0) { GL.DeleteVertexArray(_vaoSel); _vaoSel = 0; }

                if (_eboEdge != 0) { GL.DeleteBuffer(_eboEdge); _eboEdge = 0; }
                if (_vaoEdge != 0) { GL.DeleteVertexArray(_vaoEdge); _vaoEdge = 0; }

                // Zero counts make Render stop after clearing the screen if it is called before a
                // new Initialize.
                _indexCount = 0;
                _selIndexCount = 0;
                _edgeIndexCount = 0;
                IsInitialized = false;
            }
            catch { }
        }

        /// <summary>
        /// packed holds 6 floats per vertex (x, y, z, nx, ny, nz), and indices holds 3 vertex
        /// numbers per triangle. Null or empty input sets all counts to zero and leaves the GPU
        /// buffers as they were, so nothing is drawn.
        /// </summary>
        public void UploadMesh(float[] packed, int[] indices)
        {
            if (!IsInitialized) return;

            _indexCount = indices != null ? indices.Length : 0;
            if (packed == null || packed.Length == 0 || _indexCount == 0)
            {
                _indexCount = 0;
                _selIndexCount = 0;
                _edgeIndexCount = 0;
                return;
            }

            // The vertex array is bound before the element buffer so that the element buffer
            // binding is stored in _vao.
            GL.BindVertexArray(_vao);

            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, packed.Length * sizeof(float), packed, BufferUsageHint.StaticDraw);

            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _ebo);
            GL.BufferData(BufferTarget.ElementArrayBuffer, indices.Length * sizeof(int), indices, BufferUsageHint.StaticDraw);

            // A stride of 24 bytes puts each normal at byte offset 12, right after its position.
            int stride = 6 * sizeof(float);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));

            GL.BindVertexArray(0);

            // Attribute pointers belong to each vertex array, so the layout is set again here.
            // ArrayBuffer is rebound because VertexAttribPointer records whichever array buffer is
            // bound at that moment.
            GL.BindVertexArray(_vaoSel);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));

            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _eboSel);
            // A selection made for the old mesh refers to its vertices, so its buffer and count
            // are emptied here.
            GL.BufferData(BufferTarget.ElementArrayBuffer, 0, IntPtr.Zero, BufferUsageHint.DynamicDraw);

            GL.BindVertexArray(0);

            GL.BindVertexArray(_vaoEdge);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));

            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _eboEdge);
            GL.BufferData(BufferTarget.ElementArrayBuffer, 0, IntPtr.Zero, BufferUsageHint.DynamicDraw);

            GL.BindVertexArray(0);

            _selIndexCount = 0;
            _edgeIndexCount = 0;
        }

        /// <summary>
        /// Each group of three indices is a triangle in the current mesh; null or empty clears the
        /// highlight. The element buffer is bound while _vaoSel is bound so the link is kept. A
        /// later UploadMesh resets this count to zero.
        /// </summary>
        public void UploadSelection(int[] selIndices)
        {
            if (!IsInitialized) return;

            _selIndexCount = selIndices != null ? selIndices.Length : 0;

            GL.BindVertexArray(_vaoSel);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _eboSel);
            if (_selIndexCount == 0)
            {
                GL.BufferData(BufferTarget.ElementArrayBuffer, 0, IntPtr.Zero, BufferUsageHint.DynamicDraw);
            }
            else
            {
                GL.BufferData(BufferTarget.ElementArrayBuffer, selIndices.Length * sizeof(int), selIndices, BufferUsageHint.DynamicDraw);
            }
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// Each pair of indices is a line segment between mesh vertices; null or empty hides the
        /// edge overlay. A later UploadMesh resets this count to zero.
        /// </summary>
        public void UploadEdges(int[] edgeIndices)
        {
            if (!IsInitialized) return;

            _edgeIndexCount = edgeIndices != null ? edgeIndices.Length : 0;
            GL.BindVertexArray(_vaoEdge);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _eboEdge);
            if (_edgeIndexCount == 0)
            {
                GL.BufferData(BufferTarget.ElementArrayBuffer, 0, IntPtr.Zero, BufferUsageHint.DynamicDraw);
            }
            else
            {
                GL.BufferData(BufferTarget.ElementArrayBuffer, edgeIndices.Length * sizeof(int), edgeIndices, BufferUsageHint.DynamicDraw);
            }
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// Reads the counts and handles set by the upload methods. It only draws when Initialize
        /// has run and the uploaded mesh has indices.
        /// </summary>
        public void Render(
            Matrix4x4 view, Matrix4x4 proj, int width, int height,
            bool isOrtho, float nearZ, float farZ, MeshRenderMode mode,
            bool twoSided,
            bool showWireOverlayInShaded,
            float opacity,
            float smokeDensity)
        {
            if (!IsInitialized) return;

            // GLControl 与 WinForms 中的 D3D11 预览器在同一父控件内时，若沿用残留的 GL 状态，
            // 可能导致 GLControl 帧缓冲几乎只画到视口一小块，其余区域露出 WinForms 背景（表现为灰/黑）。
            GL.Disable(EnableCap.Blend);
            // These resets run before the clear so that a leftover mask or scissor cannot limit
            // which pixels the clear reaches.
            GL.Disable(EnableCap.PolygonOffsetFill);
            GL.Disable(EnableCap.ScissorTest);
            GL.DepthMask(true);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.ColorMask(true, true, true, true);
            GL.DepthRange(0, 1);

            // 必须每帧全量清屏：否则大区域易呈现为未初始化背景色（看似灰色块）
            GL.ClearColor(0.08f, 0.08f, 0.09f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            // With no mesh the frame is only the clear colour.
            if (_indexCount <= 0)
            {
                return;
            }

            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);

            // Single-sided mode culls back faces, meaning triangles that wind clockwise on screen;
            // two-sided draws both windings.
            if (twoSided)
                GL.Disable(EnableCap.CullFace);
            else
            {
                GL.Enable(EnableCap.CullFace);
                GL.CullFace(TriangleFace.Back);
                GL.FrontFace(FrontFaceDirection.Ccw);
            }

            // Wireframe draws the same triangle indices in Line mode, so an edge shared by two
            // triangles is drawn twice.
            GL.PolygonMode(TriangleFace.FrontAndBack, mode == MeshRenderMode.Wireframe ? PolygonMode.Line : PolygonMode.Fill);

            GL.UseProgram(_prog);
            SetMat4(_uView, view);
            SetMat4(_uProj, proj);
            // The direction is normalized in the shader, so only its direction matters.
            if (_uLightDir >= 0) GL.Uniform3(_uLightDir, 0.3f, 0.7f, 0.6f);
            // A negative density is clamped to zero, which makes the fog term zero and the smoke
            // pass fully clear.
            if (_uSmokeDensity >= 0) GL.Uniform1(_uSmokeDensity, MathF.Max(0f, smokeDensity));

            // Wireframe
            if (mode == MeshRenderMode.Wireframe)
            {
                if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 0);
                if (_uUseLighting >= 0) GL.Uniform1(_uUseLighting, 0);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.72f, 0.72f, 0.75f, 1f);
                GL.BindVertexArray(_vao);
                GL.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, 0);
                GL.BindVertexArray(0);
                GL.UseProgram(0);
                // Line mode is reset before the early return so it does not carry into other GL
                // drawing.
                GL.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
                return;
            }

            // Shaded: real opaque & smoke transparency using shader fog
            opacity = Math.Clamp(opacity, 0f, 1f);
            bool transparent = opacity < 0.999f;
            bool wireOverlay = showWireOverlayInShaded && _edgeIndexCount > 0;

            if (_uUseLighting >= 0) GL.Uniform1(_uUseLighting, 1);


            // The same positive offset applies to both the prepass and the colour pass, so their
            // depths still match under Lequal. The later edge lines, which get no offset, then win
            // against coplanar faces.
            if (wireOverlay)
            {
                // Push filled faces slightly back before the wire pass so depth tie does not pull glass in front.
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(1f, 1f);
            }


            // 1) depth prepass (depth only)
            GL.ColorMask(false, false, false, false);
            GL.DepthMask(true);
            GL.Disable(EnableCap.Blend);
            GL.DepthFunc(DepthFunction.Lequal);
            if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 0);
            if (_uColor >= 0) GL.Uniform4(_uColor, 0.72f, 0.72f, 0.75f, 1f);
            GL.BindVertexArray(_vao);
            GL.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, 0);
            GL.BindVertexArray(0);
            GL.ColorMask(true, true, true, true);

            // 2) smoke/back pass (only when transparent)
            if (transparent)
            {
                GL.Enable(EnableCap.Blend);
                // Standard straight alpha: premultiplied (ONE, INV_SRC_ALPHA) here made faint fog
                // look overly white once GL blend state interacted with the host layout.
                GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                GL.DepthMask(false);
                // With Greater and depth writes off, only fragments behind the front surface are
                // drawn. Their fog alpha grows with view depth, so hidden geometry farther away
                // shows as thicker smoke.
                GL.DepthFunc(DepthFunction.Greater);

                if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 1);
                if (_uOpacity >= 0) GL.Uniform1(_uOpacity, opacity);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.72f, 0.72f, 0.75f, 1f);
                GL.BindVertexArray(_vao);
                GL.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, 0);
                GL.BindVertexArray(0);
            }

            // 3) normal colored pass (depth test on existing depth)
            if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 0);

            // An opaque surface overwrites the colour. A transparent front surface is blended with
            // alpha equal to opacity over the smoke and leaves the prepass depth unchanged.
            if (opacity >= 0.999f)
            {
                GL.Disable(EnableCap.Blend);
                GL.DepthMask(true);
                GL.DepthFunc(DepthFunction.Lequal);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.72f, 0.72f, 0.75f, 1f);
            }
            else
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                GL.DepthMask(false);
                GL.DepthFunc(DepthFunction.Lequal);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.72f, 0.72f, 0.75f, opacity);
            }

            GL.BindVertexArray(_vao);
            GL.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, 0);
            GL.BindVertexArray(0);

            // restore
            GL.Disable(EnableCap.Blend);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.DepthMask(true);
            GL.ColorMask(true, true, true, true);
            GL.Disable(EnableCap.PolygonOffsetFill);

            // The negative offset pulls the highlight toward the camera so it beats the coplanar
            // shaded surface. It is unlit orange and does not write depth, so the edge pass still
            // tests against the mesh depth. Lighting is switched back on afterwards.
            if (_selIndexCount > 0 && mode == MeshRenderMode.Shaded)
            {
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(-1f, -1f);
                GL.DepthMask(false);
                GL.Disable(EnableCap.Blend);
                GL.DepthFunc(DepthFunction.Lequal);
                if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 0);
                if (_uUseLighting >= 0) GL.Uniform1(_uUseLighting, 0);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.86f, 0.63f, 0.3f, 1f);
                GL.BindVertexArray(_vaoSel);
                GL.DrawElements(PrimitiveType.Triangles, _selIndexCount, DrawElementsType.UnsignedInt, 0);
                GL.BindVertexArray(0);
                GL.DepthMask(true);
                GL.Disable(EnableCap.PolygonOffsetFill);
                if (_uUseLighting >= 0) GL.Uniform1(_uUseLighting, 1);
            }

            // The dark unlit lines sit at true surface depth and pass Lequal against the faces
            // that were pushed back. Depth writes stay off while they draw.
            if (showWireOverlayInShaded && mode == MeshRenderMode.Shaded && _edgeIndexCount > 0)
            {
                GL.Disable(EnableCap.Blend);
                GL.DepthMask(false);
                GL.DepthFunc(DepthFunction.Lequal);
                if (_uSmokePass >= 0) GL.Uniform1(_uSmokePass, 0);
                if (_uUseLighting >= 0) GL.Uniform1(_uUseLighting, 0);
                if (_uColor >= 0) GL.Uniform4(_uColor, 0.07f, 0.07f, 0.08f, 1f);
                GL.LineWidth(1f);
                GL.BindVertexArray(_vaoEdge);
                GL.DrawElements(PrimitiveType.Lines, _edgeIndexCount, DrawElementsType.UnsignedInt, 0);
                GL.BindVertexArray(0);
                GL.DepthMask(true);
                GL.DepthFunc(DepthFunction.Lequal);
            }

            // The final reset leaves default blend, depth, mask and fill state for any other GL
            // user of the context.
            GL.UseProgram(0);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.PolygonOffsetFill);
            GL.Disable(EnableCap.ScissorTest);
            GL.DepthMask(true);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.ColorMask(true, true, true, true);
            GL.DepthRange(0, 1);
            GL.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Copies the System.Numerics matrix element by element into an OpenTK Matrix4 and uploads
        /// it with transpose false. GL reads each stored row as a column, so in GLSL uView * v
        /// gives the same result as v * M with System.Numerics row vectors.
        /// </summary>
        private static void SetMat4(int loc, Matrix4x4 m)
        {
            if (loc < 0) return;
            // Matrix4x4: row-major (M11..M44), translation in row 4
            // OpenTK row-major constructor: (row0, row1, row2, row3)
            var mt = new Matrix4(
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34,
                m.M41, m.M42, m.M43, m.M44
            );
            GL.UniformMatrix4(loc, false, ref mt);
        }

        /// <summary>
        /// After a good link the shaders are detached and deleted, because the program keeps the
        /// linked result. On a link failure the program and both shaders are deleted and the info
        /// log goes into the exception.
        /// </summary>
        private static int CreateProgram(string vs, string fs)
        {
            int v = Compile(ShaderType.VertexShader, vs);
            int f = Compile(ShaderType.FragmentShader, fs);
            int p = GL.CreateProgram();
            GL.AttachShader(p, v);
            GL.AttachShader(p, f);
            GL.LinkProgram(p);
            GL.GetProgram(p, GetProgramParameterName.LinkStatus, out int ok);
            if (ok == 0)
            {
                var log = GL.GetProgramInfoLog(p);
                GL.DeleteProgram(p);
                GL.DeleteShader(v);
                GL.DeleteShader(f);
                throw new Exception("GL link failed:\n" + log);
            }
            GL.DetachShader(p, v);
            GL.DetachShader(p, f);
            GL.DeleteShader(v);
            GL.DeleteShader(f);
            return p;
        }

        /// <summary>
        /// On a compile failure the shader object is deleted and the exception message names the
        /// shader type and includes the compiler log.
        /// </summary>
        private static int Compile(ShaderType type, string src)
        {
            int s = GL.CreateShader(type);
            GL.ShaderSource(s, src);
            GL.CompileShader(s);
            GL.GetShader(s, ShaderParameter.CompileStatus, out int ok);
            if (ok == 0)
            {
                var log = GL.GetShaderInfoLog(s);
                GL.DeleteShader(s);
                throw new Exception($"GL compile failed ({type}):\n{log}");
            }
            return s;
        }
    }
}
