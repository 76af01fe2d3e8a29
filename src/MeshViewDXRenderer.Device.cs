using System;
using System.Collections.Generic;
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace StepGeomChecker
{
    public sealed partial class MeshViewDXRenderer
    {
        /// <summary>
        /// Creates the device on hardware, falling back to WARP when that fails, or on WARP first
        /// when preferWarp is set. The swap chain has the two B8G8R8A8 buffers that Resize keeps.
        /// </summary>
        private void CreateDeviceAndSwapChain(IntPtr hwnd, int width, int height, bool preferWarp)
        {
            // vs_5_0 and ps_5_0 shaders need feature level 11_0.
            var levels = new[] { FeatureLevel.Level_11_0 };

            bool created = false;
            ID3D11Device? device = null;
            ID3D11DeviceContext? context = null;
            Result result = default;

            if (!preferWarp)
                created = TryCreateDevice(DriverType.Hardware, DeviceCreationFlags.None, levels, out device, out context, out result);

            if (created)
            {
                CurrentBackend = DeviceBackend.Hardware;
            }
            else
            {
                if (!TryCreateDevice(DriverType.Warp, DeviceCreationFlags.None, levels, out device, out context, out result))
                    throw new InvalidOperationException($"D3D11CreateDevice failed: {result}");
                CurrentBackend = DeviceBackend.Warp;
            }

            _device = device;
            _context = context;

            var desc = new SwapChainDescription1
            {
                Width = (uint)Math.Max(1, width),
                Height = (uint)Math.Max(1, height),
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                SwapEffect = SwapEffect.FlipDiscard,
                Flags = SwapChainFlags.None
            };

            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            _swapChain = factory.CreateSwapChainForHwnd(_device!, hwnd, desc);
        }

        /// <summary>
        /// Replaces the cap buffers with the section of the mesh by the clip plane. Without a device
        /// or a mesh, or when the plane misses the mesh, no cap is left.
        /// </summary>
        private void RebuildClipCapIfPossible()
        {
            DisposeCapBuffers();
            if (!IsInitialized) return;
            if (!TryBuildClipCap(out float[] packedPosNrm, out int[] indices)) return;

            _capVb = CreateBufferFromArray(packedPosNrm, BindFlags.VertexBuffer);
            _capIb = CreateBufferFromArray(indices, BindFlags.IndexBuffer);
            _capIndexCount = indices.Length;
        }

        /// <summary>
        /// Builds the cap: the triangles cut by the clip plane give segments, the segments are joined
        /// on a grid into loops, and each loop is triangulated on its own. The vertices are packed
        /// position then normal, as for the mesh. Holes are loops of their own; the stencil pass
        /// cancels their overlap, so they need no joining to the outer loop.
        /// </summary>
        internal bool TryBuildClipCap(out float[] packedPosNrm, out int[] indices)
        {
            packedPosNrm = Array.Empty<float>();
            indices = Array.Empty<int>();
            if (_cpuPos == null || _cpuIndices == null || _cpuIndices.Length < 3)
                return false;

            Vector4 plane = NormalizePlane(ClipPlane);
            var n = new Vector3(plane.X, plane.Y, plane.Z);
            float d = plane.W;
            if (n.LengthSquared() < 1e-20f)
                return false;

            // (u, v, n) is a right-handed frame; u is taken across the axis that n is farthest from.
            Vector3 helper = MathF.Abs(n.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            Vector3 u = Vector3.Normalize(Vector3.Cross(helper, n));
            Vector3 v = Vector3.Cross(n, u);

            Vector3 min = _cpuPos[0];
            Vector3 max = _cpuPos[0];
            for (int i = 1; i < _cpuPos.Length; i++)
            {
                min = Vector3.Min(min, _cpuPos[i]);
                max = Vector3.Max(max, _cpuPos[i]);
            }
            float diag = (max - min).Length();

            if (!TryComputeAdaptiveCapParams(n, d, u, v, diag,
                    out Vector3 origin3, out float epsOn, out float tol, out float q, out float closeDist))
                return false;

            // 1) triangles cut by the plane -> segments in a graph keyed by grid cell
            var adj = new Dictionary<long, List<long>>();
            var keyToP3 = new Dictionary<long, Vector3>();
            Span<Vector3> ip = stackalloc Vector3[3];
            int triCount = _cpuIndices.Length / 3;
            for (int tri = 0; tri < triCount; tri++)
            {
                int ia = _cpuIndices[tri * 3 + 0];
                int ib = _cpuIndices[tri * 3 + 1];
                int ic = _cpuIndices[tri * 3 + 2];
                if ((uint)ia >= (uint)_cpuPos.Length || (uint)ib >= (uint)_cpuPos.Length || (uint)ic >= (uint)_cpuPos.Length)
                    continue;

                Vector3 p0 = _cpuPos[ia];
                Vector3 p1 = _cpuPos[ib];
                Vector3 p2 = _cpuPos[ic];
                float s0 = Vector3.Dot(n, p0) + d;
                float s1 = Vector3.Dot(n, p1) + d;
                float s2 = Vector3.Dot(n, p2) + d;

                // A triangle wholly on one side is not cut.
                int c0 = ClassifySide(s0, epsOn), c1 = ClassifySide(s1, epsOn), c2 = ClassifySide(s2, epsOn);
                if ((c0 > 0 && c1 > 0 && c2 > 0) || (c0 < 0 && c1 < 0 && c2 < 0))
                    continue;

                int ipCount = 0;
                AddEdgeIntersection(p0, p1, s0, s1, epsOn, tol, ip, ref ipCount);
                AddEdgeIntersection(p1, p2, s1, s2, epsOn, tol, ip, ref ipCount);
                AddEdgeIntersection(p2, p0, s2, s0, epsOn, tol, ip, ref ipCount);
                if (ipCount == 2)
                    AddSegmentToGraph(ip[0], ip[1], origin3, u, v, q, adj, keyToP3);
            }

            var keyToP2 = new Dictionary<long, Vector2>(keyToP3.Count);
            foreach (var kv in keyToP3)
            {
                Vector3 rel = kv.Value - origin3;
                keyToP2[kv.Key] = new Vector2(Vector3.Dot(u, rel), Vector3.Dot(v, rel));
            }

            // 2) close small gaps, then walk the loops
            BridgeDanglingEndpoints(adj, keyToP2, closeDist, q);
            var loopKeys = ExtractLoopsByAngle(adj, keyToP2);

            // 3) clean and triangulate each loop; the cap faces the cut-away side
            var packed = new List<float>();
            var capIdx = new List<int>();
            Vector3 capN = -n;
            foreach (var keys in loopKeys)
            {
                var p2 = new List<Vector2>(keys.Count);
                var p3 = new List<Vector3>(keys.Count);
                foreach (long k in keys)
                {
                    p2.Add(keyToP2[k]);
                    p3.Add(keyToP3[k]);
                }

                CleanupLoop(p2, p3, tol);
                if (p2.Count < 3) continue;

                var loop = new CapLoop(p2, p3);
                // Walks back along a path with no loop in it enclose no area.
                if (MathF.Abs(loop.Area2) <= q * q) continue;

                var tris = TriangulateEarClipping(loop.P2);
                if (tris == null) continue;

                int baseVertex = packed.Count / 6;
                foreach (Vector3 p in loop.P3)
                {
                    packed.Add(p.X); packed.Add(p.Y); packed.Add(p.Z);
                    packed.Add(capN.X); packed.Add(capN.Y); packed.Add(capN.Z);
                }
                foreach (int t in tris)
                    capIdx.Add(baseVertex + t);
            }

            if (capIdx.Count < 3)
                return false;

            packedPosNrm = packed.ToArray();
            indices = capIdx.ToArray();
            return true;
        }
    }
}
