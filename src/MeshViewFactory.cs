/*
 * Returns a newly created IMeshView adapter for the Legacy, OpenGL or DirectX RendererKind.
 */
using System;

namespace StepGeomChecker
{
    public static class MeshViewFactory
    {
        /// <summary>
        /// Each call builds a new adapter; any other value, such as a cast integer, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static IMeshView Create(RendererKind kind)
            => kind switch
            {
                RendererKind.Legacy  => new MeshViewLegacyAdapter(),
                RendererKind.OpenGL  => new MeshViewOpenGLAdapter(),
                RendererKind.DirectX => new MeshViewDirectXAdapter(),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            };
    }
}
