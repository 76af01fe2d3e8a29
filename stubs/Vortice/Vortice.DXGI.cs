// Stand-in, not the real Vortice.DXGI (Vortice 3.x does not target net48, and there is no
// Direct3D device here). Written from the callers (MeshViewDXRenderer): only what they use.
// A swap chain presents nothing.
using System;
using SharpGen.Runtime;

namespace Vortice.DXGI
{
    public enum Format
    {
        R32G32B32_Float,
        R32_UInt,
        D24_UNorm_S8_UInt,
        B8G8R8A8_UNorm
    }

    public enum SwapChainFlags
    {
        None
    }

    public enum Usage
    {
        RenderTargetOutput
    }

    public enum SwapEffect
    {
        FlipDiscard
    }

    public readonly struct SampleDescription
    {
        public SampleDescription(uint count, uint quality)
        {
            Count = count; Quality = quality;
        }

        public uint Count { get; }
        public uint Quality { get; }
    }

    public struct SwapChainDescription1
    {
        public uint Width;
        public uint Height;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage BufferUsage;
        public uint BufferCount;
        public SwapEffect SwapEffect;
        public SwapChainFlags Flags;
    }

    /// <summary>The adapter to create a device on; the callers pass null, the default one.</summary>
    public class IDXGIAdapter : CppObject
    {
    }

    public class IDXGISwapChain : CppObject
    {
        public Result Present(uint syncInterval) => new Result(0);

        public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, SwapChainFlags swapChainFlags)
            => new Result(0);

        /// <summary>A new, empty back buffer of the asked type.</summary>
        public T GetBuffer<T>(uint index) where T : CppObject, new() => new T();
    }

    public class IDXGISwapChain1 : IDXGISwapChain
    {
    }

    public class IDXGIFactory2 : CppObject
    {
        public IDXGISwapChain1 CreateSwapChainForHwnd(CppObject device, IntPtr hwnd, SwapChainDescription1 desc)
            => new IDXGISwapChain1();
    }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory2, new() => new T();
    }
}
